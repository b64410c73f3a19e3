/*
 * Fieldless class usable as a task payload type argument.
 */
namespace Terminal.Sdk.Models
{
    public class EmptyTaskPayload
    {
    }
}

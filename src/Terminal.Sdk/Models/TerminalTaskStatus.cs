/*
 * Task states that callers pass to TaskCompleteAsync when reporting a task's result.
 */
namespace Terminal.Sdk.Models
{
    public enum TerminalTaskStatus
    {
        InProcess,
        Success,
        Failed
    }
}

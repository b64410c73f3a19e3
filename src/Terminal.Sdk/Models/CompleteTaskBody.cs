/*
 * Typed JSON shape for finishing a task: a TerminalTaskStatus under "status" and the result under
 * "result".
 */
using Newtonsoft.Json;

namespace Terminal.Sdk.Models
{
    public class CompleteTaskBody<TResult>
                where TResult : class
    {
        [JsonProperty("status")]
        public TerminalTaskStatus Status { get; set; }

        [JsonProperty("result")]
        public TResult Result { get; set; }
    }
}

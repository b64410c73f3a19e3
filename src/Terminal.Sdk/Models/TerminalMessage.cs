/*
 * Envelope of queue messages: the plain form reads only "method" for routing, the generic form
 * adds typed "data".
 */
using Newtonsoft.Json;

namespace Terminal.Sdk.Models
{
    public class TerminalMessage
    {
        [JsonProperty("method")]
        public string Method { get; set; }
    }

    public class TerminalMessage<TData> : TerminalMessage
        where TData : class
    {
        [JsonProperty("data")]
        public TData Data { get; set; }
    }
}

/*
 * Task record exchanged with the server; Status starts as Success. CreatedAt plus
 * RelativeExpiration seconds (3600 by default) is the deadline checked before a handler runs:
 * created 10:00 with 3600 expires 11:00. The generic form adds a typed payload.
 */
using Newtonsoft.Json;
using System;

namespace Terminal.Sdk.Models
{
    public class TerminalTask
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }

        [JsonProperty("created_at")]
        public DateTimeOffset CreatedAt { get; set; }

        [JsonProperty("relative_expiration")]
        public int RelativeExpiration { get; set; } = (int)TimeSpan.FromHours(1).TotalSeconds;

        [JsonProperty("method")]
        public string Method { get; set; } = string.Empty;

        [JsonProperty("status")]
        public TerminalTaskStatus Status { get; set; } = TerminalTaskStatus.Success;
    }

    public class TerminalTask<TPayload> : TerminalTask
        where TPayload : class
    {
        [JsonProperty("payload")]
        public TPayload Payload { get; set; }
    }
}

/*
 * Server-sent config entry for one component; TerminalService forwards it as update_config only
 * when Key equals the connecting component's name.
 */
using Newtonsoft.Json;
using System;

namespace Terminal.Sdk.Models
{
    public class ComponentConfig
    {
        [JsonProperty("terminal_id")]
        public Guid? TerminalId { get; set; }

        [JsonProperty("key")]
        public string Key { get; set; }

        [JsonProperty("data")]
        public object Data { get; set; }

        [JsonProperty("updated_at")]
        public DateTimeOffset? UpdatedAt { get; set; }
    }
}

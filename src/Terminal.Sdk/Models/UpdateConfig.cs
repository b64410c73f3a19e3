/*
 * Component key plus typed data, used in incoming update_config messages and outgoing config
 * updates.
 */
using Newtonsoft.Json;

namespace Terminal.Sdk.Models
{
    public class UpdateConfig<TData>
                where TData : class
    {
        [JsonProperty("key")]
        public string Key { get; set; }

        [JsonProperty("data")]
        public TData Data { get; set; }
    }
}

/*
 * One attribute pair of the connect body; pairs with null values never become one of these.
 */
using Newtonsoft.Json;

namespace Terminal.Sdk.Models
{
    public class UpdateAttributeBody
    {
        [JsonProperty("key")]
        public string Key { get; set; } = string.Empty;

        [JsonProperty("value")]
        public string Value { get; set; } = string.Empty;
    }
}

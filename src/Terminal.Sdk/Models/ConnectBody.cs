/*
 * Request body of the connect call, carrying the terminal's attribute pairs.
 */
using Newtonsoft.Json;

namespace Terminal.Sdk.Models
{
    public class ConnectBody
    {
        [JsonProperty("attributes")]
        public UpdateAttributeBody[] Attributes { get; set; }
    }
}

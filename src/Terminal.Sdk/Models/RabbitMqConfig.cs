/*
 * Broker settings from the connect reply, copied field by field into a RabbitMQ ConnectionFactory;
 * strings start empty, so a key missing from the JSON leaves an empty string.
 */
using Newtonsoft.Json;

namespace Terminal.Sdk.Models
{
    public class RabbitMqConfig
    {
        [JsonProperty("port")]
        public int Port { get; set; }

        [JsonProperty("user")]
        public string User { get; set; } = string.Empty;

        [JsonProperty("password")]
        public string Password { get; set; } = string.Empty;

        [JsonProperty("vhost")]
        public string Vhost { get; set; } = string.Empty;

        [JsonProperty("host")]
        public string Host { get; set; } = string.Empty;
    }
}

/*
 * Server reply to connect: terminal id, broker settings for the RabbitMQ queue, the component
 * config and pending tasks; Tasks starts as an empty array.
 */
using Newtonsoft.Json;
using System;

namespace Terminal.Sdk.Models
{
    public class ConnectDTO
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }

        [JsonProperty("rabbit_mq_config")]
        public RabbitMqConfig RabbitMqConfig { get; set; }

        [JsonProperty("config")]
        public ComponentConfig Config { get; set; }

        [JsonProperty("tasks")]
        public TerminalTask<object>[] Tasks { get; set; } = Array.Empty<TerminalTask<object>>();
    }
}

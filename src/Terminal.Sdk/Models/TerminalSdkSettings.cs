/*
 * Values TerminalService reads to build its URLs and queue name: server base URL, terminal id,
 * component key, and attributes reported on connect.
 */
using System;
using System.Collections.Generic;

namespace Terminal.Sdk.Models
{
    public class TerminalSdkSettings
    {
        public string Server { get; set; } = "http://203.0.113.10:5341";

        public Guid TerminalId { get; set; } = Guid.Empty;

        public string ComponentKey { get; set; } = string.Empty;

        public Dictionary<string, string> Attributes { get; set; } = new Dictionary<string, string>();
    }
}

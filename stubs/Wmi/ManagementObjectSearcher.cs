// Стенд-ин для WMI Windows: ищет экземпляры класса WMI в JSON-файле, названном переменной окружения WMI_INSTANCES.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    /// <summary>
    /// Выполняет запрос вида SELECT ... FROM Класс [WHERE Свойство='значение'] по описанию машины из файла WMI_INSTANCES
    /// </summary>
    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex QueryPattern = new Regex(
            @"\bFROM\s+(?<class>\w+)(\s+WHERE\s+(?<property>\w+)\s*=\s*'(?<value>[^']*)')?",
            RegexOptions.IgnoreCase);

        private readonly string _query;

        public ManagementObjectSearcher(string query)
        {
            _query = query;
        }

        public IEnumerable<ManagementObject> Get()
        {
            var match = QueryPattern.Match(_query);
            var path = Environment.GetEnvironmentVariable("WMI_INSTANCES");

            // A query this stub cannot parse, or an unset or missing WMI_INSTANCES file, gives an
            // empty result here, whereas real WMI reports an invalid query with a
            // ManagementException.
            if (!match.Success || string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return Enumerable.Empty<ManagementObject>();
            }

            var instances = JObject.Parse(File.ReadAllText(path))[match.Groups["class"].Value] as JArray;
            var property = match.Groups["property"];

            return (instances ?? new JArray())
                .OfType<JObject>()
                .Where(instance => !property.Success ||
                    instance[property.Value]?.ToString() == match.Groups["value"].Value)
                .Select(instance => new ManagementObject(instance))
                .ToList();
        }

        public void Dispose()
        {
        }
    }
}

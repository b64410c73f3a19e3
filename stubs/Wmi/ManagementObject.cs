// Стенд-ин для WMI Windows: один экземпляр класса WMI из файла WMI_INSTANCES.
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    /// <summary>
    /// Экземпляр класса WMI: свойства по имени
    /// </summary>
    public class ManagementObject : IDisposable
    {
        private readonly JObject _properties;

        public ManagementObject(JObject properties)
        {
            _properties = properties;
        }

        public object this[string propertyName]
        {
            get
            {
                if (!_properties.TryGetValue(propertyName, out var value))
                {
                    // A missing property throws KeyNotFoundException in this stub, unlike
                    // System.Management, which throws ManagementException.
                    throw new KeyNotFoundException($"Not found: {propertyName}");
                }

                return value.ToObject<object>();
            }
        }

        public void Dispose()
        {
        }
    }
}

using Serilog;
using System.Management;

namespace Terminal.Sdk.Models
{
    /// <summary>
    /// Объект
    /// </summary>
    public class DeviceObject
    {
        /// <summary>Внутренний объект, предостовляемый операционной системой</summary>
        public ManagementObject ManagementObject { get; set; }

        /// <summary>
        /// Получить значение
        /// </summary>
        /// <param name="key">Ключ</param>
        /// <param name="logger">Логер</param>
        /// <returns>Значение</returns>
        public string TryGetValue(string key, ILogger logger)
        {
            // Returns null when the property exists but holds null, and an empty string when
            // reading it throws, so callers see two different empty results.
            try
            {
                return ManagementObject[key]?.ToString();
            }
            catch (System.Exception ex)
            {
                logger.Warning(ex.Message);

                return string.Empty;
            }
        }
    }
}

using System;

namespace Terminal.Sdk.Models
{
    /// <summary>
    /// BIOS
    /// </summary>
    public class DeviceBIOS
    {
        /// <summary>
        /// BIOS-версия, хранящаяся в стандарте SMBIOS
        /// </summary>
        public string SMBIOSBIOSVersion { get; set; }

        /// <summary>
        /// Изготовитель BIOS
        /// </summary>
        public string Manufacturer { get; set; }

        /// <summary>
        /// Имя программного объекта
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Серийный номер
        /// </summary>
        public string SerialNumber { get; set; }

        /// <summary>
        /// Версия BIOS
        /// </summary>
        public string Version { get; set; }
    }
}

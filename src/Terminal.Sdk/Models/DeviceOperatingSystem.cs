using System;

namespace Terminal.Sdk.Models
{
    /// <summary>
    /// Операционная система
    /// </summary>
    public class DeviceOperatingSystem
    {
        /// <summary>
        /// Операционная система
        /// </summary>
        public string OperatingSystem { get; set; }

        /// <summary>
        /// Название организации, которой принадлежит операционная система
        /// </summary>
        public string Organization { get; set; }

        /// <summary>
        /// Номер сборки операционной системы (версия 4.0)
        /// </summary>
        public string BuildNumber { get; set; }

        /// <summary>
        /// Имя, которое зарегистрировано в операционной системе
        /// </summary>
        public string RegisteredUser { get; set; }

        /// <summary>
        /// Серийный номер продукта операционной системы
        /// </summary>
        public string SerialNumber { get; set; }

        /// <summary>
        /// Номер версии операционной системы
        /// </summary>
        public string Version { get; set; }
    }
}

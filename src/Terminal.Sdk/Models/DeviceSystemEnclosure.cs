namespace Terminal.Sdk.Models
{
    /// <summary>
    /// Корпус системной платы устройства
    /// </summary>
    public class DeviceSystemEnclosure
    {
        /// <summary>
        /// Название производителя корпуса
        /// </summary>
        public string Manufacturer { get; set; }

        /// <summary>
        /// Модель шасси
        /// </summary>
        public string Model { get; set; }

        /// <summary>
        /// Передняя панель, задняя панель и боковые панели корпуса - закрыты и запираются
        /// </summary>
        public string LockPresent { get; set; }

        /// <summary>
        /// Заводской (серийный) номер корпуса
        /// </summary>
        public string SerialNumber { get; set; }

        /// <summary>
        /// Тег инвентаризации
        /// </summary>
        public string SMBIOSAssetTag { get; set; }

        /// <summary>
        /// Состояние безопасности для устройства с корпусом
        /// </summary>
        public string SecurityStatus { get; set; }
    }
}

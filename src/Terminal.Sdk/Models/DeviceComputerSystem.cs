namespace Terminal.Sdk.Models
{
    /// <summary>
    /// Компьютерная система
    /// </summary>
    public class DeviceComputerSystem
    {
        /// <summary>
        /// Полное доменное имя последнего домена, к которому подключен компьютер
        /// </summary>
        public string Domain { get; set; }

        /// <summary>
        /// Устанавливает наименование изготовителя данного персонального компьютера
        /// </summary>
        public string Manufacturer { get; set; }

        /// <summary>
        /// Устанавливает название модели, например, Optiplex GX400.
        /// </summary>
        public string Model { get; set; }

        /// <summary>
        /// Имя программного объекта
        /// <para>Для многих управляемых объектов это свойство является индексированным ключом</para>
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Имя основного пользователя компьютерной системы
        /// </summary>
        public string PrimaryOwnerName { get; set; }

        /// <summary>
        /// Общий размер физической памяти в соответствии с SMBIOS
        /// </summary>
        public string TotalPhysicalMemory { get; set; }
    }
}

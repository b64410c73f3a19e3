namespace Terminal.Sdk.Models
{
    /// <summary>
    /// Информация о дисковом накопителе, определенном для компьютера
    /// </summary>
    public class DeviceDiskDrive
    {
        /// <summary>Количество разделов данного дискового накопителя, определенных на компьютере</summary>
        public string Partitions { get; set; }

        /// <summary>Уникальный идентификатор дискового буфера данного дискового накопителя–устройства</summary>
        public string DeviceID { get; set; }

        /// <summary>Наименование модели физического дискового накопителя, управляемого дисковым контроллером</summary>
        public string Model { get; set; }

        /// <summary>Размер дискового накопителя</summary>
        public string Size { get; set; }

        /// <summary>Производитель</summary>
        public string Caption { get; set; }

        /// <summary>
        /// Serial number of the drive. Kept as a string like every other field here, so values
        /// reach callers as text without parsing.
        /// </summary>
        public string SerialNumber { get; set; }
    }
}

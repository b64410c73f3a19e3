namespace Terminal.Sdk.Models
{
    /// <summary>
    /// Процессор
    /// </summary>
    public class DeviceProcessor
    {
        /// <summary>
        /// Краткое описание объекта
        /// </summary>
        public string Caption { get; set; }

        /// <summary>
        /// Уникальный идентификатор микропроцессора данного персонального компьютера
        /// </summary>
        public string DeviceID { get; set; }

        /// <summary>
        /// Изготовитель микропроцессора
        /// </summary>
        public string Manufacturer { get; set; }

        /// <summary>
        /// Максимальная тактовая частота (в МГц) микропроцессора
        /// </summary>
        public string MaxClockSpeed { get; set; }

        /// <summary>
        /// Имя микропроцессора.
        /// <para>Обычно это поле содержит информацию об изготовителе: тип микропроцессора, в котором указывается только серия микропроцессора.</para>
        /// <para>Например, в строке Intel(r) Pentuim(r) III CPU-S 1400MHz название серии - Pentuim.</para>
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Установка центрального процессора (сокет), к которой система может присоединить данный процессор.
        /// </summary>
        public string SocketDesignation { get; set; }
    }
}

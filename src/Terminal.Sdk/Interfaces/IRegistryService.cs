using Microsoft.Win32;

namespace Terminal.Sdk.Interfaces
{
    /// <summary>
    /// Интерфейс, описывающий методы сервиса, отвечающего за взаимодействие с реестром
    /// </summary>
    public interface IRegistryService
    {
        object Read(string key, object value);

        string Read(string key, string value);

        /// <summary>
        /// This overload lets callers choose the stored registry type; the string overload gives no
        /// such choice.
        /// </summary>
        void Write(string key, object value, RegistryValueKind kind);

        void Write(string key, string value);
    }
}

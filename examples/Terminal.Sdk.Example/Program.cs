/*
 * Prints this machine's identifiers and an indented JSON dump of its hardware inventory from
 * DeviceService. It then starts a TerminalService for component "example", using the device GUID
 * as terminal id and the MAC address as an attribute. Config updates are printed, and "echo" tasks
 * are completed as Success with their payload sent back as the result. The component pushes its
 * own config once, and Main blocks on Console.ReadLine so the process stays up until Enter.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using Terminal.Sdk.Models;
using Terminal.Sdk.Services;

namespace Terminal.Sdk.Example
{
    /// <summary>
    /// Пример компонента терминала: определяет устройство, читает оборудование, подключается к серверу управления,
    /// печатает полученные конфиги, выполняет задачи "echo" и один раз отправляет свой конфиг.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            ILogger logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();
            var registryService = new RegistryService();
            var deviceService = new DeviceService(logger, registryService);
            // Used below as TerminalId; DeviceServiceTests expect it to change when the BIOS
            // serial changes and to be Guid.Empty when no processor data is found.
            var deviceGuid = deviceService.TryGetDeviceGuid();
            var macAddress = deviceService.TryGetMacAddress();

            Console.WriteLine($"Device hash: {deviceService.GetDeviceHash()}");
            Console.WriteLine($"MAC address: {macAddress}");
            Console.WriteLine($"BIOS serial: {deviceService.TryGetBIOSSerialNumber()}, hash: {deviceService.TryGetDeviceHashByBIOSS()}");
            Console.WriteLine($"Fixed disk serial: {deviceService.TryGetDiskDriveSerialNumber()}");
            Console.WriteLine($"Device GUID: {deviceGuid}");
            Console.WriteLine(JsonConvert.SerializeObject(new
            {
                Processor = deviceService.GetDeviceProcessor(),
                SystemEnclosure = deviceService.GetDeviceSystemEnclosure(),
                ComputerSystem = deviceService.GetDeviceComputerSystem(),
                OperatingSystem = deviceService.GetDeviceOperatingSystem(),
                DiskDrive = deviceService.GetDeviceDiskDrive(),
                BIOS = deviceService.GetDeviceBIOS()
            }, Formatting.Indented));

            var settings = new TerminalSdkSettings
            {
                Server = args.Length > 0 ? args[0] : "http://127.0.0.1:5341",
                TerminalId = deviceGuid,
                ComponentKey = "example",
                Attributes = new Dictionary<string, string>
                {
                    ["mac_address"] = macAddress,
                    ["version"] = "1.0.0"
                }
            };
            var terminalService = new TerminalService(logger, settings);

            terminalService.OnConfigUpdated<JObject>(config => Console.WriteLine($"Config received: {config}"));
            // Wait blocks the handler until the completion has been sent, so the echoed payload
            // reaches the server as the task's result before the handler returns.
            terminalService.OnTaskCreated<JObject>("echo", task =>
                terminalService.TaskCompleteAsync(task.Id, TerminalTaskStatus.Success, task.Payload).Wait());
            terminalService.UpdateConfigAsync(new { greeting = "hello", started_at = DateTimeOffset.UtcNow }).Wait();

            Console.WriteLine($"Component {settings.TerminalId}/{settings.ComponentKey} runs; press Enter to stop.");
            Console.ReadLine();
        }
    }
}

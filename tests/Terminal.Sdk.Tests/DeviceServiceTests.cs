/*
 * Tests DeviceService against a fake machine. Each instance points WMI_INSTANCES at its own temp
 * file, and WriteMachine fills it with a JSON object mapping WMI class names to instance arrays,
 * which the searcher rereads on every query. The registry and MAC tests instead use the real
 * RegistryService and network interfaces, plus a registry that always throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Newtonsoft.Json;
using Serilog;
using Terminal.Sdk.Interfaces;
using Terminal.Sdk.Services;
using Xunit;

namespace Terminal.Sdk.Tests
{
    public class DeviceServiceTests
    {
        private readonly string _machineFile = Path.GetTempFileName();
        private readonly RegistryService _registryService = new RegistryService();
        private readonly DeviceService _deviceService;

        public DeviceServiceTests()
        {
            Environment.SetEnvironmentVariable("WMI_INSTANCES", _machineFile);
            _deviceService = new DeviceService(Log.Logger, _registryService);
        }

        /// <summary>
        /// The removable disk is listed before the fixed one so the tests can tell the first disk
        /// from the fixed disk.
        /// </summary>
        private void WriteMachine(string biosSerial, bool withProcessor = true)
        {
            var machine = new Dictionary<string, object[]>
            {
                ["Win32_SystemEnclosure"] = new object[] { new { Manufacturer = "Kiosk Works", SerialNumber = "ENC-1" } },
                ["Win32_ComputerSystem"] = new object[] { new { Manufacturer = "Kiosk Works", Model = "KW-200", TotalPhysicalMemory = 8589934592 } },
                ["Win32_OperatingSystem"] = new object[] { new { Caption = "Windows 10 IoT", SerialNumber = "OS-1", BuildNumber = "19044" } },
                ["Win32_DiskDrive"] = new object[]
                {
                    new { MediaType = "Removable Media", SerialNumber = "USB-1", Model = "Flash" },
                    new { MediaType = "Fixed hard disk media", SerialNumber = "SSD-1", Model = "SSD" }
                },
                ["Win32_BIOS"] = new object[] { new { SerialNumber = biosSerial, Manufacturer = "KW BIOS" } }
            };

            // Without it Win32_Processor is absent, so a query on that class yields no instances
            // rather than an instance with empty values.
            if (withProcessor)
            {
                machine["Win32_Processor"] = new object[] { new { Name = "Neoverse-N1", Manufacturer = "ARM", MaxClockSpeed = 2000 } };
            }

            File.WriteAllText(_machineFile, JsonConvert.SerializeObject(machine));
        }

        /// <summary>A registry that a process without the rights to it sees.</summary>
        private class FailingRegistryService : IRegistryService
        {
            public object Read(string key, object value) => throw new UnauthorizedAccessException();

            public string Read(string key, string value) => throw new UnauthorizedAccessException();

            public void Write(string key, object value, RegistryValueKind kind) => throw new UnauthorizedAccessException();

            public void Write(string key, string value) => throw new UnauthorizedAccessException();
        }

        /// <summary>
        /// Computes the expected hash for any text as UTF-8 bytes, SHA-256, Base64, so the 32-byte
        /// digest always gives a 44-character string.
        /// </summary>
        private static string Sha256Base64(string text)
        {
            using (var sha256 = SHA256.Create())
            {
                return Convert.ToBase64String(sha256.ComputeHash(Encoding.UTF8.GetBytes(text)));
            }
        }

        [Fact]
        public void DeviceGuidIsStableForTheSameMachineAndChangesWithTheBiosSerial()
        {
            WriteMachine("BIOS-1");
            var first = _deviceService.TryGetDeviceGuid();

            Assert.NotEqual(Guid.Empty, first);
            Assert.Equal(first, _deviceService.TryGetDeviceGuid());

            // Only the BIOS serial differs from the first machine, so the GUID must be derived
            // from it and not cached between calls.
            WriteMachine("BIOS-2");
            Assert.NotEqual(first, _deviceService.TryGetDeviceGuid());
        }

        [Fact]
        public void InventoryGettersReturnTheMachineValues()
        {
            WriteMachine("BIOS-1");

            Assert.Equal("Neoverse-N1", _deviceService.GetDeviceProcessor().Name);
            // MaxClockSpeed was written as the number 2000 and is expected back as the string
            // "2000"; TotalPhysicalMemory, 8589934592 and beyond Int32, likewise as a string.
            Assert.Equal("2000", _deviceService.GetDeviceProcessor().MaxClockSpeed);
            Assert.Equal("ENC-1", _deviceService.GetDeviceSystemEnclosure().SerialNumber);
            Assert.Equal("8589934592", _deviceService.GetDeviceComputerSystem().TotalPhysicalMemory);
            Assert.Equal("19044", _deviceService.GetDeviceOperatingSystem().BuildNumber);
            Assert.Equal("Windows 10 IoT", _deviceService.GetDeviceOperatingSystem().OperatingSystem);
            // GetDeviceDiskDrive is expected to give the first instance, the removable "Flash"
            // disk, while TryGetDiskDriveSerialNumber picks SSD-1 by its fixed media type.
            Assert.Equal("Flash", _deviceService.GetDeviceDiskDrive().Model);
            Assert.Equal("KW BIOS", _deviceService.GetDeviceBIOS().Manufacturer);
        }

        [Fact]
        public void DiskDriveSerialNumberIsTheFixedDisks()
        {
            WriteMachine("BIOS-1");

            Assert.Equal("SSD-1", _deviceService.TryGetDiskDriveSerialNumber());
        }

        [Fact]
        public void BiosHashIsTheSha256OfTheBiosSerial()
        {
            WriteMachine("BIOS-9F3A");

            Assert.Equal("BIOS-9F3A", _deviceService.TryGetBIOSSerialNumber());
            Assert.Equal(Sha256Base64("BIOS-9F3A"), _deviceService.TryGetDeviceHashByBIOSS());
        }

        [Fact]
        public void MissingClassGivesNullAndMissingPropertyGivesEmpty()
        {
            WriteMachine("BIOS-1", withProcessor: false);

            Assert.Null(_deviceService.GetDeviceProcessor());
            // Without processor data the GUID is expected to be Guid.Empty, and BIOS Version,
            // absent from the written instance, to read as an empty string rather than the
            // KeyNotFoundException the ManagementObject indexer throws.
            Assert.Equal(Guid.Empty, _deviceService.TryGetDeviceGuid());
            Assert.Equal(string.Empty, _deviceService.GetDeviceBIOS().Version);
        }

        [Fact]
        public void DeviceHashIsTheSha256OfTheRegistryDeviceKey()
        {
            var hash = _deviceService.GetDeviceHash();

            Assert.Equal(hash, _deviceService.GetDeviceHash());
            // Runs against the real registry: the hash must equal the Base64 SHA-256 of whatever
            // DeviceKey reads back, and be the same on both calls.
            Assert.Equal(Sha256Base64(_registryService.Read("DeviceKey", string.Empty)), hash);
        }

        [Fact]
        public void DeviceHashIsEmptyWhenTheRegistryFails()
        {
            var deviceService = new DeviceService(Log.Logger, new FailingRegistryService());

            // Every registry call throws UnauthorizedAccessException, which GetDeviceHash is
            // expected to turn into an empty string.
            Assert.Equal(string.Empty, deviceService.GetDeviceHash());
        }

        [Fact]
        public void MacAddressIsThatOfAnInterfaceThatIsUp()
        {
            // Upper-case hex octets joined by colons, at least two, such as "00:1A:2B:3C:4D:5E";
            // this needs a real network interface that is up.
            Assert.Matches(new Regex("^[0-9A-F]{2}(:[0-9A-F]{2})+$"), _deviceService.TryGetMacAddress());
        }
    }
}

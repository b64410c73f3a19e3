/*
 * Builds device identifiers for a Windows machine from WMI hardware queries, the active network
 * adapter's address and a key kept in the registry. TryGetDeviceGuid reads the first instance of
 * six WMI classes through TryGetDevice, joins selected properties with the MAC address, hashes the
 * text and turns the result into a Guid. GetDeviceHash instead hashes a random key that
 * TryGetRegestryDeviceKey creates once and stores through IRegistryService. Failures are logged
 * and turned into empty results (Guid.Empty, string.Empty or null) rather than thrown.
 */
using System;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using Serilog;
using Terminal.Sdk.Interfaces;
using Terminal.Sdk.Models;

namespace Terminal.Sdk.Services
{
    /// <inheritdoc />
    public class DeviceService : IDeviceService
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Persists the per-device key; only the "DeviceKey" value is read or written here.
        /// </summary>
        private readonly IRegistryService _registryService;

        public DeviceService(ILogger logger, IRegistryService registryService)
        {
            _logger = logger;
            _registryService = registryService;
        }

        /// <summary>
        /// Derives a Guid purely from hardware and OS properties, so it is recomputed on each call
        /// and nothing is stored.
        /// </summary>
        public Guid TryGetDeviceGuid()
        {
            try
            {
                var deviceProcessor = GetDeviceProcessor();
                var deviceSystemEnclosure = GetDeviceSystemEnclosure();
                var deviceComputerSystem = GetDeviceComputerSystem();
                var deviceOperatingSystem = GetDeviceOperatingSystem();
                var deviceDiskDrive = GetDeviceDiskDrive();
                var deviceBios = GetDeviceBIOS();

                // If any Get* method returned null, the member access here throws
                // NullReferenceException, which the catch turns into Guid.Empty; null string
                // properties are concatenated as empty text.
                var rawDeviceId =
                    deviceProcessor.Name + deviceProcessor.Manufacturer +
                    deviceSystemEnclosure.SerialNumber + deviceSystemEnclosure.Manufacturer +
                    deviceComputerSystem.Model + deviceComputerSystem.Manufacturer +
                    deviceOperatingSystem.SerialNumber +
                    deviceDiskDrive.SerialNumber +
                    deviceBios.SerialNumber +
                    TryGetMacAddress();

                var bytes = Encoding.UTF8.GetBytes(rawDeviceId);
                var sha256 = new SHA256Managed();
                var hashString = Convert.ToBase64String(sha256.ComputeHash(bytes));

                // The Guid is not the digest itself: the Base64 text is reduced to a 32-bit seed
                // via GetHashCode, and Random with that seed fills the 16 bytes, so equal seeds
                // give equal Guids.
                int seed = hashString.GetHashCode();
                var rand = new Random(seed);
                var guidBytes = new byte[16];
                rand.NextBytes(guidBytes);

                return new Guid(guidBytes);
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
                // Guid.Empty tells callers that no identifier could be built.
                return Guid.Empty;
            }
        }

        /// <summary>
        /// Uses only the registry-based key, not the hardware or BIOS routes.
        /// </summary>
        public string GetDeviceHash()
        {
            return TryGetDeviceHashByRegistry();
        }

        public string TryGetDeviceHashByRegistry()
        {
            try
            {
                // The empty-Guid string is a sentinel: it is passed as the default and compared
                // with the result to detect failure.
                var emptyRegDeveceKey = Guid.Empty;
                var regestryDeviceKey = TryGetRegestryDeviceKey(emptyRegDeveceKey.ToString());

                // TryGetRegestryDeviceKey hands back the sentinel only when reading or writing the
                // registry threw, since a missing value is replaced by a new key.
                if (regestryDeviceKey == emptyRegDeveceKey.ToString())
                {
                    return string.Empty;
                }

                var bytes = Encoding.UTF8.GetBytes(regestryDeviceKey);
                var sha256 = new SHA256Managed();
                // A SHA-256 digest is 32 bytes, so the Base64 text is 44 characters (11 groups of
                // 3 bytes, each giving 4 characters, the last padded).
                var hashString = Convert.ToBase64String(sha256.ComputeHash(bytes));
                return hashString;
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
                return string.Empty;
            }
        }

        public string TryGetDeviceHashByBIOSS()
        {
            try
            {
                // A failed lookup gives string.Empty, which is still hashed, so this returns the
                // hash of empty text rather than an empty string.
                var bios = TryGetBIOSSerialNumber();

                var bytes = Encoding.UTF8.GetBytes(bios);
                var sha256 = new SHA256Managed();
                var hash = sha256.ComputeHash(bytes);
                return Convert.ToBase64String(hash);
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
                return string.Empty;
            }
        }

        public string TryGetBIOSSerialNumber()
        {
            try
            {
                var queryString = "SELECT SerialNumber FROM Win32_BIOS";

                // TryGetSerialNumber already catches and logs its own errors, so this catch only
                // covers failures outside that call.
                return TryGetSerialNumber(queryString);
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
                return string.Empty;
            }
        }

        public string TryGetMacAddress()
        {
            try
            {
                // Picks the first interface that is up and not loopback, in the order the OS lists
                // them; each address byte becomes two uppercase hex digits joined by colons, e.g.
                // 0x0A, 0x1B becomes "0A:1B". With no such interface FirstOrDefault yields null,
                // and an interface without a physical address yields "".
                return NetworkInterface
                    .GetAllNetworkInterfaces()
                    .Where(nic =>
                        nic.OperationalStatus == OperationalStatus.Up &&
                        nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Select(item => item.GetPhysicalAddress()
                        .GetAddressBytes()
                        .Select(address => address.ToString("X2")).ToArray())
                    .Select(item => string.Join(":", item))
                    .FirstOrDefault();
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
                return string.Empty;
            }
        }

        [Obsolete(
            "Не безопасно цепляться, есть кейсы неудачного получения.")]
        public string TryGetDiskDriveSerialNumber()
        {
            try
            {
                // Unlike GetDeviceDiskDrive, only drives whose MediaType is fixed hard disk media
                // are considered, and the first match's serial is returned.
                var queryString = "SELECT SerialNumber FROM Win32_DiskDrive WHERE MediaType='Fixed hard disk media'";

                return TryGetSerialNumber(queryString);
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// The caller's default doubles as the "absent" marker: when the stored value equals it, a
        /// fresh random Guid string is written so later calls return the same key. Any exception,
        /// including one from Write, returns the default instead.
        /// </summary>
        public string TryGetRegestryDeviceKey(string emptyRegestryDeviceKey)
        {
            try
            {
                var regDeviceKey = "DeviceKey";
                var regestryDeviceKey = _registryService.Read(regDeviceKey, emptyRegestryDeviceKey);

                if (regestryDeviceKey == emptyRegestryDeviceKey)
                {
                    regestryDeviceKey = Guid.NewGuid().ToString();
                    _registryService.Write(regDeviceKey, regestryDeviceKey);
                }

                return regestryDeviceKey;
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
                return emptyRegestryDeviceKey;
            }
        }

        /// <summary>
        /// Each Get* method maps named properties of the first WMI instance; every value goes
        /// through TryGetValue with the logger, and the whole result is null when the class has no
        /// instance or the query fails.
        /// </summary>
        public DeviceProcessor GetDeviceProcessor()
        {
            return TryGetDevice("Win32_Processor", device => new DeviceProcessor
            {
                Caption = device.TryGetValue("Caption", _logger),
                DeviceID = device.TryGetValue("DeviceID", _logger),
                Manufacturer = device.TryGetValue("Manufacturer", _logger),
                MaxClockSpeed = device.TryGetValue("MaxClockSpeed", _logger),
                Name = device.TryGetValue("Name", _logger),
                SocketDesignation = device.TryGetValue("SocketDesignation", _logger),
            });
        }

        public DeviceSystemEnclosure GetDeviceSystemEnclosure()
        {
            return TryGetDevice("Win32_SystemEnclosure", device => new DeviceSystemEnclosure
            {
                Manufacturer = device.TryGetValue("Manufacturer", _logger),
                Model = device.TryGetValue("Model", _logger),
                LockPresent = device.TryGetValue("LockPresent", _logger),
                SerialNumber = device.TryGetValue("SerialNumber", _logger),
                SMBIOSAssetTag = device.TryGetValue("SMBIOSAssetTag", _logger),
                SecurityStatus = device.TryGetValue("SecurityStatus", _logger),
            });
        }

        public DeviceComputerSystem GetDeviceComputerSystem()
        {
            return TryGetDevice("Win32_ComputerSystem", device => new DeviceComputerSystem
            {
                Domain = device.TryGetValue("Domain", _logger),
                Manufacturer = device.TryGetValue("Manufacturer", _logger),
                Model = device.TryGetValue("Model", _logger),
                Name = device.TryGetValue("Name", _logger),
                PrimaryOwnerName = device.TryGetValue("PrimaryOwnerName", _logger),
                TotalPhysicalMemory = device.TryGetValue("TotalPhysicalMemory", _logger)
            });
        }

        public DeviceOperatingSystem GetDeviceOperatingSystem()
        {
            return TryGetDevice("Win32_OperatingSystem", device => new DeviceOperatingSystem
            {
                OperatingSystem = device.TryGetValue("Caption", _logger),
                Organization = device.TryGetValue("Organization", _logger),
                BuildNumber = device.TryGetValue("BuildNumber", _logger),
                RegisteredUser = device.TryGetValue("RegisteredUser", _logger),
                SerialNumber = device.TryGetValue("SerialNumber", _logger),
                Version = device.TryGetValue("Version", _logger)
            });
        }

        public DeviceDiskDrive GetDeviceDiskDrive()
        {
            // Takes whichever Win32_DiskDrive instance WMI returns first, with no media-type
            // filter.
            return TryGetDevice("Win32_DiskDrive", device => new DeviceDiskDrive
            {
                Partitions = device.TryGetValue("Partitions", _logger),
                DeviceID = device.TryGetValue("DeviceID", _logger),
                Model = device.TryGetValue("Model", _logger),
                Size = device.TryGetValue("Size", _logger),
                Caption = device.TryGetValue("Caption", _logger),
                SerialNumber = device.TryGetValue("SerialNumber", _logger)
            });
        }

        public DeviceBIOS GetDeviceBIOS()
        {
            return TryGetDevice("Win32_BIOS", device => new DeviceBIOS
            {
                SMBIOSBIOSVersion = device.TryGetValue("SMBIOSBIOSVersion", _logger),
                Manufacturer = device.TryGetValue("Manufacturer", _logger),
                Name = device.TryGetValue("Name", _logger),
                SerialNumber = device.TryGetValue("SerialNumber", _logger),
                Version = device.TryGetValue("Version", _logger)
            });
        }

        /// <summary>
        /// Queries all properties of the class, takes only the first instance and projects it
        /// through func. The projection runs inside the using block, so values are read before the
        /// object is disposed. No instance raises an exception inside the try, which the catch
        /// turns into default(TResult), null given the class constraint.
        /// </summary>
        private TResult TryGetDevice<TResult>(string className, Func<DeviceObject, TResult> func) where TResult: class
        {
            try
            {
                var queryString = $"SELECT * FROM {className}";
                using (var searcher = new ManagementObjectSearcher(queryString))
                using (var obj = searcher.Get().OfType<ManagementObject>().FirstOrDefault())
                {
                    if (obj != null)
                    {
                        var device = func.Invoke(new DeviceObject {ManagementObject = obj});
                        _logger.Information("[Debug] Найдено устройство: {@Device}.\n  Для поиска использован запрос: {Query}",
                            device, queryString);
                        return device;
                    }

                    throw new Exception("Unable to generate device ID");
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
                return default(TResult);
            }
        }
        
        /// <summary>
        /// Returns the SerialNumber of the first row of the query; a null property makes ToString
        /// throw, and that, like an empty result, ends in string.Empty.
        /// </summary>
        private string TryGetSerialNumber(string queryString)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher(queryString))
                using (var obj = searcher.Get().OfType<ManagementObject>().FirstOrDefault())
                {
                    if (obj != null)
                    {
                        _logger.Information("[Debug] Найдено устройство: {@Device}. Для поиска использован запрос: {Query}",
                            obj, queryString);
                        return obj["SerialNumber"].ToString();
                    }

                    throw new Exception("Unable to generate device ID");
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
                return string.Empty;
            }
        }
    }
}

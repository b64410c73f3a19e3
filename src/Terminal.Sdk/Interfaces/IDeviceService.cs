/*
 * Declares the device queries an implementation supplies: string identifiers such as hash, serial
 * numbers, registry key and MAC address, a device Guid, and hardware and operating-system
 * description models.
 */
using System;
using Terminal.Sdk.Models;

namespace Terminal.Sdk.Interfaces
{
    public interface IDeviceService
    {
        string GetDeviceHash();

        string TryGetBIOSSerialNumber();

        string TryGetDeviceHashByBIOSS();

        string TryGetDeviceHashByRegistry();

        string TryGetDiskDriveSerialNumber();

        string TryGetRegestryDeviceKey(string emptyRegestryDeviceKey);

        string TryGetMacAddress();

        Guid TryGetDeviceGuid();

        DeviceProcessor GetDeviceProcessor();

        DeviceSystemEnclosure GetDeviceSystemEnclosure();

        DeviceComputerSystem GetDeviceComputerSystem();

        DeviceOperatingSystem GetDeviceOperatingSystem();

        DeviceDiskDrive GetDeviceDiskDrive();

        DeviceBIOS GetDeviceBIOS();
    }
}

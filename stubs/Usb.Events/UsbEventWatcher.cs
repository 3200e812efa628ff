// Stand-in for the Usb.Events library (USB device watcher, a device that can't be had here):
// it sees no USB devices; the system serial number is the OS machine id where one exists.
using System;
using System.Collections.Generic;
using System.IO;

namespace Usb.Events
{
    public class UsbDevice
    {
        public string DeviceName { get; set; } = "";
        public string Type { get; set; } = "";
        public string SerialNumber { get; set; } = "";
        public string Vendor { get; set; } = "";
        public string Product { get; set; } = "";
    }

    public class SystemSerialNumber
    {
        public string SerialNumber { get; set; } = "";
        public bool IsAvailable { get; set; }
    }

    public class UsbEventWatcher
    {
        private static UsbEventWatcher _Instance;
        public static UsbEventWatcher Instance => _Instance ??= new UsbEventWatcher();

        public IList<UsbDevice> GetUsbDevices()
        {
            return new List<UsbDevice>();
        }

        public SystemSerialNumber GetSystemSerialNumber(bool includeMachineId = true)
        {
            string serial = "";
            try
            {
                if (includeMachineId && OperatingSystem.IsLinux() && File.Exists("/etc/machine-id"))
                    serial = File.ReadAllText("/etc/machine-id").Trim();
            }
            catch (Exception)
            {
            }
            return new SystemSerialNumber { SerialNumber = serial, IsAvailable = serial.Length > 0 };
        }
    }
}

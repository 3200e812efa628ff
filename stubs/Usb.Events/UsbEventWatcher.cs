// Stand-in for the Usb.Events library (USB device watcher, a device that can't be had here):
// it sees no USB devices.
using System.Collections.Generic;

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
        public bool IsAvailable { get; set; }
        public string SerialNumber { get; set; } = "";
    }

    public class UsbEventWatcher
    {
        private static UsbEventWatcher _Instance;
        public static UsbEventWatcher Instance => _Instance ??= new UsbEventWatcher();

        /// <summary>The machine's serial number as the OS reports it (Linux: the DMI product serial, readable by root).</summary>
        public SystemSerialNumber GetSystemSerialNumber(bool includeRaw)
        {
            try
            {
                var serial = System.IO.File.ReadAllText("/sys/class/dmi/id/product_serial").Trim();
                return new SystemSerialNumber { IsAvailable = serial.Length > 0, SerialNumber = serial };
            }
            catch (System.Exception)
            {
                return new SystemSerialNumber();
            }
        }

        public IList<UsbDevice> GetUsbDevices()
        {
            return new List<UsbDevice>();
        }
    }
}

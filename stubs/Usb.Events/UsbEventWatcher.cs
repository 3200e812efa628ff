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

    public class UsbEventWatcher
    {
        private static UsbEventWatcher _Instance;
        public static UsbEventWatcher Instance => _Instance ??= new UsbEventWatcher();

        public IList<UsbDevice> GetUsbDevices()
        {
            return new List<UsbDevice>();
        }
    }
}

namespace elvezo.Models.NodeTree
{
    /// <summary>
    /// Represents a MIDI input device with its display name and device index.
    /// Used in ComboBox for selecting MIDI input device.
    /// </summary>
    public class MidiInputDevice
    {
        public int DeviceIndex { get; set; }
        /// <summary>
        /// Defaults to empty so ToString gives the ComboBox text, not null, until assigned.
        /// </summary>
        public string DeviceName { get; set; } = string.Empty;

        /// <summary>
        /// Returns the device name as string for ComboBox display.
        /// </summary>
        public override string ToString() => DeviceName;
    }
}

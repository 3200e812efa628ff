/*
 * Pairs a device number with a name that is shown wherever the object is converted to text.
 */
namespace elvezo.Model
{
    public class AudioDevice
    {
        public int DeviceID;
        public string DeviceName;

        /// <summary>
        /// Returns null if DeviceName is unset.
        /// </summary>
        public override string ToString()
        {
            return DeviceName;
        }
    }
}

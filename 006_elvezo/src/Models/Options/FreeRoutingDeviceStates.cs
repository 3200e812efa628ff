using System.Collections.ObjectModel;

namespace elvezo.Models.Options
{
    /// <summary>
    /// Output channel states of one audio device, in a serializable form
    /// </summary>
    public class FreeRoutingDeviceStates
    {
        public string DeviceName { get; set; }

        public ObservableCollection<bool> States { get; set; }

        public FreeRoutingDeviceStates()
        {
            States = new ObservableCollection<bool>();
        }
    }
}

/*
 * Presents license and device data for a license window. DeviceViewModel holds a device's
 * observable fields and derives a display label from them, then an icon path from that label.
 * LicenseViewModel wraps a License: it copies the license's status, device type, serial, end date
 * and version into observable properties, and writes status changes back to the license. Every
 * property change on it asks the shared LicenseWindowViewModel instance to recolor the grid cell
 * stored in StatusCell. Update re-reads the wrapped license, and SetLicense replaces it before
 * re-reading.
 */
using Avalonia.Controls;
using elvezo.License;
using ReactiveUI;
using System;
using System.Linq;
using static System.Reflection.Metadata.BlobBuilder;

namespace elvezo.ViewModels
{
    public class DeviceViewModel : ReactiveObject
    {
        public DeviceViewModel() { }
        private string _Name = "";
        public string Name
        {
            get => _Name;
            set => this.RaiseAndSetIfChanged(ref _Name, value);
        }
        private string _Serial = "";
        public string Serial
        {
            get => _Serial;
            set => this.RaiseAndSetIfChanged(ref _Serial, value);

        }
        private string _VendorName = "";
        public string VendorName
        {
            get => _VendorName;
            set => this.RaiseAndSetIfChanged(ref _VendorName, value);
        }
        private string _ProductName = "";
        public string ProductName
        {
            get => _ProductName;
            set => this.RaiseAndSetIfChanged(ref _ProductName, value);

        }
        private double _Opacity = 1;
        public double Opacity
        {
            get => _Opacity;
            set => this.RaiseAndSetIfChanged(ref _Opacity, value);
        }
        /// <summary>
        /// Builds the label in steps. "iLok" is returned unchanged. Other names get " (VendorName)"
        /// appended, except "System" or an empty vendor. Results from the PACE driver's USB naming
        /// become one fixed label. For example, Name "USB" with VendorName "Compatible" gives "USB
        /// (Compatible)", which starts with "USB" and contains "Compatible", so it becomes "USB
        /// (Compatible Device)". Name "USB" with an empty vendor reaches the same label through the
        /// second check.
        /// </summary>
        public string DisplayString
        {
            get
            {
                var result = Name;
                if (Name == "iLok") return result;

                if (Name != "System" && VendorName.Length > 0)
                {
                    result += " (";
                    result += VendorName;
                    result += ")";
                }
                if (result.StartsWith("USB") && result.Contains("Compatible"))
                {
                    result = "USB (Compatible Device)"; // Typical format by Steinberg PACE driver
                }
                if(result == "USB")
                {
                    result = "USB (Compatible Device)"; // Typical format by Steinberg PACE driver
                }

                return result;
            }
        }
        /// <summary>
        /// Matches lowercased keywords in the label in a fixed order, and the first match wins. A
        /// label containing both "cloud" and "usb" gets the cloud icon. With no match it returns an
        /// empty path.
        /// </summary>
        public string IconImage
        {
            get
            {
                if (DisplayString.ToLower().Contains("cloud"))
                    return "/Assets/License/BHCloudDevice.svg";
                if (DisplayString.ToLower().Contains("system"))
                    return "/Assets/License/BHSystemDevice.svg";
                if (DisplayString.ToLower().Contains("ilok"))
                    return "/Assets/License/BHiLokDevice.svg";
                if (DisplayString.ToLower().Contains("usb"))
                    return "/Assets/License/BHUSBDevice.svg";
                if (DisplayString.ToLower().Contains("trial"))
                    return "/Assets/License/BHTrialDevice.svg";

                return "";
            }
        }
        /// <summary>
        /// Plain auto-property, so setting it raises no change notification.
        /// </summary>
        public bool IsAvailable { get; set; }
    }
    public class LicenseViewModel : ReactiveObject
    {

        public LicenseViewModel(License.License license)
        {
            // _license must be assigned before Status is set, so the setter's expiry check sees
            // the license. The other values go straight to their backing fields without
            // notifications. The handler is attached last, so construction never triggers a
            // recolor.
            _license = license;

            Status = license.LicenseStatus;
            _Type = license.DeviceType;
            _Serial = license.DeviceSerial;
            _DateEnded = license.SubscriptionEndString;
            _Version = license.Version;
            PropertyChanged += LicenseViewModel_PropertyChanged;
        }

        /// <summary>
        /// Runs for every property name, not only Status. StatusCell is null until the grid
        /// supplies it.
        /// </summary>
        private void LicenseViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // This triggers when any property on LicenseViewModel changes.
            // Forward to the wpfDataGrid formatter:

            LicenseWindowViewModel.Instance.RefreshStatusColor(this, StatusCell);
        }

        public BHDataGridCell? StatusCell; // DataGrid passes its own CELL into here, so we can change the color when the Status changes

        License.License _license;
        /// <summary>
        /// Every value goes through its setter, so only fields that actually differ raise
        /// notifications. Status also passes through the expiry check and is written back to the
        /// license.
        /// </summary>
        public void Update()
        {
            Status = _license.LicenseStatus;
            Type = _license.DeviceType;
            Serial = _license.DeviceSerial;
            DateEnded = _license.SubscriptionEndString;
            Version = _license.Version;
        }
        public void SetLicense(License.License license)
        {
            _license = license;
            Update();
        }
        public License.License GetLicense()
        {
            return _license;
        }
        /// <summary>
        /// Read live from the wrapped license on each access, so it follows SetLicense without a
        /// change notification.
        /// </summary>
        public string ID
        {
            get
            {
                return _license.LicenseID;
            }
        }
        string _Status = LICENSE_STATUS.UnKnown;
        public string Status
        {
            get => _Status;
            // An expired subscription (SubscriptionEnd earlier than the current time) always
            // stores UpdateDisabled. In that case the incoming value is discarded and nothing is
            // written back to the license. Otherwise the value is stored and also copied into
            // _license.LicenseStatus, even when it is unchanged.
            set
            {
                if(_license != null && _license.SubscriptionType == SUBSCRIPTION_TYPE.Subscription && _license.SubscriptionEnd < DateTime.Now)
                {
                    this.RaiseAndSetIfChanged(ref _Status, LICENSE_STATUS.UpdateDisabled);
                    return;
                }

                this.RaiseAndSetIfChanged(ref _Status, value);

                // set/re-set to the underlying Flags for logic sake (Instead of _license.Status.Clear; _license.Status.Set(.....)
                if(_license != null)
                    _license.LicenseStatus = value;
            }
        }
        DEVICE_TYPE _Type;
        public DEVICE_TYPE Type
        {
            get => _Type;
            set => this.RaiseAndSetIfChanged(ref _Type, value);
        }
        private string _Serial = "";
        public string Serial
        {
            get => _Serial;
            set => this.RaiseAndSetIfChanged(ref _Serial, value);

        }
        string _DateEnded = "";
        public string DateEnded
        {
            get => _DateEnded;
            set => this.RaiseAndSetIfChanged(ref _DateEnded, value);
        }
        LICENSE_VERSION _Version;
        public LICENSE_VERSION Version
        {
            get => _Version;
            set => this.RaiseAndSetIfChanged(ref _Version, value);
        }
        public string VersionString
        {
            get
            {
                return License.License.GetVersionString(Version);
            }
        }
        public string LicensePath
        {
            get
            {
                return _license.LicensePath;
            }
        }
    }
}

/*
 * Presents licence data for display. DeviceViewModel turns a device's name and vendor into a label
 * and an icon path. LicenseViewModel mirrors one License object's status, device type, serial, end
 * date and version as observable properties. LicenseViewModel copies these values from its License
 * when it is constructed and on Update. It writes status changes back to the License and asks
 * LicenseWindowViewModel to recolour its status cell whenever any of its properties changes.
 */
using Avalonia.Controls;
using Avalonia.Media;
using elvezo.License;
using elvezo.ViewModels;
using ReactiveUI;
using System;
using System.Linq;
using static elvezo.License.License;

namespace elvezo.ViewModels;

public class DeviceViewModel : ReactiveObject
{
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

    public bool IsAvailable { get; set; }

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
    /// "iLok" is returned bare, and "System" never gets a vendor suffix. Any label that starts with
    /// "USB" and contains "Compatible" collapses to one generic label. For example, Name "USB" with
    /// VendorName "X Compatible" gives "USB (X Compatible)", which becomes "USB (Compatible
    /// Device)". A bare "USB" with no vendor is mapped to the same label.
    /// </summary>
    public string DisplayString
    {
        get
        {
            string str = Name;

            if (Name == "iLok") return str;

            if (Name != "System")
            {
                if (VendorName.Length > 0)
                {
                    str += " (";
                    str += VendorName;
                    str += ")";
                }
            }

            if (str.StartsWith("USB") && str.Contains("Compatible"))
            {
                str = "USB (Compatible Device)";
            }

            if (str == "USB")
            {
                str = "USB (Compatible Device)";
            }

            return str;
        }
    }

    /// <summary>
    /// The checks are case-insensitive and run in a fixed order, so the first match wins. A label
    /// containing both "system" and "usb" gets the system icon. The result is an empty string when
    /// no keyword matches.
    /// </summary>
    public string IconImage
    {
        get
        {
            if (DisplayString.ToLower().Contains("cloud")) return "/Assets/License/BHCloudDevice.svg";
            if (DisplayString.ToLower().Contains("system")) return "/Assets/License/BHSystemDevice.svg";
            if (DisplayString.ToLower().Contains("ilok")) return "/Assets/License/BHiLokDevice.svg";
            if (DisplayString.ToLower().Contains("usb")) return "/Assets/License/BHUSBDevice.svg";
            if (DisplayString.ToLower().Contains("trial")) return "/Assets/License/BHTrialDevice.svg";
            return "";
        }
    }

}

public class LicenseViewModel : ReactiveObject
{

    public BHDataGridCell? StatusCell = null;

    /// <summary>
    /// _license is assigned before Status so the Status setter can apply the expired-trial rule and
    /// write the value back. The other fields are set through their backing fields, so no
    /// notifications fire before the handler is attached.
    /// </summary>
    public LicenseViewModel(License.License license)
    {
        _license = license;
        Status = license.LicenseStatus;
        _Type = license.DeviceType;
        _Serial = license.DeviceSerial;

        _DateEnded = license.SubscriptionEndString;
        _Version = license.Version;
        this.PropertyChanged += LicenseViewModel_PropertyChanged;
    }

    /// <summary>
    /// Runs on every property change, not only on Status, so each Update can trigger several
    /// recolours.
    /// </summary>
    private void LicenseViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        LicenseWindowViewModel.Instance.RefreshStatusColor(this, StatusCell);
    }

    /// <summary>
    /// Re-reads every field from the held License through the public setters, raising notifications
    /// for changed values and writing the status back through the Status setter.
    /// </summary>
    public void Update()
    {
        Status = _license.LicenseStatus;
        Type = _license.DeviceType;
        Serial = _license.DeviceSerial;

        DateEnded = _license.SubscriptionEndString;
        Version = _license.Version;
    }

    private License.License? _license;

    public void SetLicense(License.License license)
    {
        _license = license;
        Update();
    }

    public License.License? GetLicense()
    {
        return _license;
    }

    public string ID => _license.LicenseID;

    private string _Status = License.LICENSE_STATUS.UnKnown;
    /// <summary>
    /// An expired trial always shows UpdateDisabled, whatever value is assigned, and that forced
    /// value is not written back to the License. Any other value is stored and copied into the
    /// License's status.
    /// </summary>
    public string Status
    {
        get => _Status;
        set
        {
            if (_license != null)
            {
                if (_license.SubscriptionType == License.SUBSCRIPTION_TYPE.TRIAL && _license.SubscriptionEnd < DateTime.Now)
                {
                    this.RaiseAndSetIfChanged(ref _Status, License.LICENSE_STATUS.UpdateDisabled);
                    return;
                }
            }
            this.RaiseAndSetIfChanged(ref _Status, value);
            if (_license != null)
            {
                _license.LicenseStatus = value;
            }
        }
    }

    private License.DEVICE_TYPE _Type;
    public License.DEVICE_TYPE Type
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

    private string _DateEnded = "";
    public string DateEnded
    {
        get => _DateEnded;
        set => this.RaiseAndSetIfChanged(ref _DateEnded, value);
    }

    private License.LICENSE_VERSION _Version;
    public License.LICENSE_VERSION Version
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
        get => _license.LicensePath;
    }

}

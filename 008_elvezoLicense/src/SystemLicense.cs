namespace elvezo.License;

/// <summary>A licence bound to one computer (its serial is the machine's).</summary>
public class SystemLicense : License
{
    public SystemLicense() => DeviceType = DEVICE_TYPE.Machine;

    protected override string KeyFileDeviceType => "System";
}

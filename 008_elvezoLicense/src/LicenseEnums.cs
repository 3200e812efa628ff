namespace elvezo.License;

/// <summary>
/// The kind of device or account a licence is bound to. Names that different parts of the code
/// spell differently for the same kind share one value. Licences are sorted by this value.
/// </summary>
public enum DEVICE_TYPE
{
    UNKNOWN = 0,
    USB,
    USB_LICENSE = USB,
    VIRTUAL_USB,
    iLok,
    ILOK_LICENSE = iLok,
    Machine,
    SYSTEM_LICENSE = Machine,
    Cloud,
    CLOUD = Cloud,
    CLOUD_LICENSE = Cloud,
    CHILD_CLOUD,
    Child_Client_Cloud = CHILD_CLOUD,
    LAN,
    HOST_LICENSE = LAN,
    LAN_HID,
    Teams,
    EPIDEMIC,
    F2,
    IOS,
    IPADOS,
    ANDROID,
    DESKTOP_NOLICENSE,
    DESKTOP_TRIAL,
    Trial,
    TRIAL_LICENSE = Trial,
    Free,
    FREE = Free,
    FREE_LICENSE = Free,
    Circle,
    EMPTY_CONTAINER,
    Debug
}

/// <summary>
/// How a licence is sold; decides how its end date is read (see License.IsExpired).
/// </summary>
public enum SUBSCRIPTION_TYPE
{
    Perpetual = 0,
    perpetual = Perpetual,
    Lifetime,
    Maintenance,
    Standard,
    Subscription,
    subscription = Subscription,
    Monthly,
    Yearly,
    Infinite,
    Terminal,
    EDU,
    EduSubscription = EDU,
    Timely,
    Process,
    Floating,
    Trial,
    TRIAL = Trial,
    trial = Trial
}

/// <summary>
/// Server add-on level carried in a key's flags field; compared by order (higher includes lower).
/// </summary>
public enum SERVER_ADDON
{
    NO = 0,
    Base = NO,
    YES = 1,
    RemoteAddon = YES,
    Pro_1 = YES,
    LOCK = 2,
    ServerAddon = LOCK,
    Enterprise = 4
}

/// <summary>
/// Product version of a licence. Version_Third..Version_Sixth carry their version number as value.
/// </summary>
public enum LICENSE_VERSION
{
    Version_Third = 3,
    Version_Forth = 4,
    Version_Fifth = 5,
    Version_Sixth = 6,
    Standard = 7,
    Pro = 8,
    StudioPro = 9,
    Ultra = 10,
    Trial = 11,
    TRIAL = Trial
}

/// <summary>
/// Offline state set by the LAN licence server's admin for the server and its clients.
/// </summary>
public enum OFFLINE_TYPE
{
    Online = 0,
    ClientsOfflineOnly = 1,
    ONLY_CLIENTS = ClientsOfflineOnly,
    OfflineAll = 2,
    SERVER_AND_CLIENTS = OfflineAll,
    FORCE_OFFLINE_ADMIN = 3
}

/// <summary>
/// Status codes in the LAN licence server's replies (the app compares them with 200 etc.).
/// </summary>
public enum RESPONSE_CODE
{
    SUCCESS = 200,
    BAD_REQUEST = 400,
    NOT_FOUND = 404
}

/*
 * Sets DeviceType to Debug when constructed; otherwise identical to License.
 */
using elvezo.Helper;
namespace elvezo.License;
public class DebugLicense : License
{
    public DebugLicense() => DeviceType = DEVICE_TYPE.Debug;
}

/*
 * Tests the licence classes against a temp folder. The constructor sets Utils' external-settings
 * hooks to a new folder, and Dispose clears them and deletes the folder. The tests cover the
 * folder scan, key files that fail to decrypt, certificates, expiry by subscription kind, whole
 * trial days, grace periods, and reading versions and subscription kinds from key fields.
 */
using System;
using System.IO;
using elvezo.Helper;
using elvezo.License;

namespace License.Tests;

/// <summary>
/// Licence folder scan, licence dates and certificates. The app's folders are pointed at a temp
/// folder (external settings), so the user's own Documents are never touched.
/// </summary>
public class LicenseTests : IDisposable
{
    private readonly string _root;

    public LicenseTests()
    {
        _root = Path.Combine(Path.GetTempPath(), "elvezo-license-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(_root);
        Utils.GetExternalSettingsPath = () => _root;
        Utils.IsUsingExternalSettings = () => true;
    }

    public void Dispose()
    {
        // The hooks are static, so they are set back to null and the redirect does not carry into
        // other tests.
        Utils.IsUsingExternalSettings = null;
        Utils.GetExternalSettingsPath = null;
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }

    /// <summary>
    /// Writes a small key file into the licence folder with the given device type and key, plus
    /// fixed LicenseID, UserID and Serial, and returns its path.
    /// </summary>
    private static string WriteKeyFile(string name, string deviceType, string key)
    {
        string path = Path.Combine(Utils.GetLicenseFolder(), name);
        File.WriteAllText(path,
            "<User><DeviceType>" + deviceType + "</DeviceType><Key>" + key + "</Key>" +
            "<LicenseID>1</LicenseID><UserID>2</UserID><Serial>ABC</Serial></User>");
        return path;
    }

    [Fact]
    public void EmptyLicenseFolderGivesNoLicence()
    {
        Assert.Empty(LicenseManager.Instance.RescanAllKeyFile());
        Assert.StartsWith(_root, Utils.GetLicenseFolder());
    }

    [Fact]
    public void KeyFileThatDoesNotDecryptIsRejected()
    {
        // Well-formed XML and Base64, but no licence key decrypts it.
        string key = Convert.ToBase64String(new byte[256]);
        string usb = WriteKeyFile("Lic-(PC)[5]-USB_ABC.key", "USB", key);
        WriteKeyFile("Lic-(PC)[5]-SYS_ABC.xml", "System", key);
        WriteKeyFile("Lic-(PC)[5]-Trial_ABC.key", "Trial", key);

        Assert.Null(LicenseManager.Instance.RescanKeyFile(usb));
        // Passing the USB file to RescanAllKeyFile still yields no licence.
        Assert.Empty(LicenseManager.Instance.RescanAllKeyFile(usb));
        // The .xml key file was renamed to .key by the scan.
        Assert.True(File.Exists(Path.Combine(Utils.GetLicenseFolder(), "Lic-(PC)[5]-SYS_ABC.key")));
    }

    [Fact]
    public void CertificatesCanNeitherBeWrittenNorForged()
    {
        var license = new SystemLicense { DeviceSerial = "ABC", SubscriptionEnd = DateTime.Now.AddYears(1) };
        // WriteCertKey returns false and leaves no certificate behind, so ExistCertKey is false.
        Assert.False(license.WriteCertKey(license.GetCertFilePath()));
        Assert.False(license.ExistCertKey());

        // A hand-made certificate is not read, so it grants nothing.
        var free = new FreeLicense();
        // The hand-written certificate carries this machine's address. Scan still fails with
        // NotFound, and ReadCertKey returns null.
        File.WriteAllText(free.GetCertFilePath(), "{\"DeviceSerial\":\"" + Utils.GetMACAddress() + "\"}");
        Assert.False(free.Scan());
        Assert.Equal(LICENSE_STATUS.NotFound, free.LicenseStatus);
        Assert.Null(elvezo.License.License.ReadCertKey(free.GetCertFilePath()));
    }

    [Fact]
    public void ExpiryFollowsTheSubscriptionKind()
    {
        var monthly = new SystemLicense { SubscriptionType = SUBSCRIPTION_TYPE.Monthly, SubscriptionEnd = DateTime.Now.AddDays(-1) };
        // For a monthly licence, an end one day in the past is expired and one day ahead is not.
        Assert.True(monthly.IsExpired());
        monthly.SubscriptionEnd = DateTime.Now.AddDays(1);
        Assert.False(monthly.IsExpired());

        // A perpetual licence covers the builds made before its end date, even after that date.
        DateTime build = Utils.GetBuildDate();
        var perpetual = new SystemLicense { SubscriptionType = SUBSCRIPTION_TYPE.Perpetual, SubscriptionEnd = build.AddDays(1) };
        Assert.False(perpetual.IsExpired());
        perpetual.SubscriptionEnd = build.AddDays(-1);
        Assert.True(perpetual.IsExpired());
        // With the end one day before the build, maintenance has also ended.
        Assert.True(perpetual.IsMaintenaceEnded());
    }

    [Fact]
    public void TrialCountsWholeDaysLeft()
    {
        var trial = new TrialLicense { DeviceSerial = "OTHER", SubscriptionEnd = DateTime.Now.AddDays(2.9) };
        Assert.False(trial.Scan());
        // An end 2.9 days ahead gives "2", so the partial day is dropped. With the serial OTHER,
        // the status is NotForDevice.
        Assert.Equal("2", trial.RemainDays);
        Assert.Equal(LICENSE_STATUS.NotForDevice, trial.LicenseStatus);
        Assert.Equal(SUBSCRIPTION_TYPE.Trial, trial.SubscriptionType);
    }

    [Fact]
    public void OfflineCertificatesEndWithTheirGracePeriod()
    {
        var offline = new OfflineLicense
        {
            SubscriptionType = SUBSCRIPTION_TYPE.Yearly,
            SubscriptionEnd = DateTime.Now.AddDays(30),
            GracePeriodEnd = DateTime.Now.AddMinutes(5)
        };
        Assert.False(offline.IsExpired());
        offline.GracePeriodEnd = DateTime.Now.AddMinutes(-1);
        // The subscription still has 30 days left, but once GracePeriodEnd has passed the offline
        // licence counts as expired.
        Assert.True(offline.IsExpired());

        var lanSeat = new CertLANLicense
        {
            SubscriptionType = SUBSCRIPTION_TYPE.Yearly,
            SubscriptionEnd = DateTime.Now.AddDays(30),
            AbsoluteExpiration = DateTime.Now.AddHours(-1)
        };
        // Likewise, a LAN seat certificate expires at AbsoluteExpiration, even inside its
        // subscription.
        Assert.True(lanSeat.IsExpired());
    }

    [Fact]
    public void VersionsAndSubscriptionKindsAreReadFromKeyFields()
    {
        // "5.1" and "5" both map to the fifth version, and GetNumberFromVersion turns it back into
        // "5".
        Assert.Equal(LICENSE_VERSION.Version_Fifth, elvezo.License.License.GetVersionFromNumber("5.1"));
        Assert.True(elvezo.License.License.Is5xVersion("5"));
        Assert.Equal("5", elvezo.License.License.GetNumberFromVersion(LICENSE_VERSION.Version_Fifth));
        Assert.Equal(LICENSE_VERSION.Ultra, elvezo.License.License.GetVersionFromNumber("Ultra"));

        // Lower-case "trial", upper-case "EDU" and the enum's number as text are all accepted.
        Assert.Equal(SUBSCRIPTION_TYPE.Trial, elvezo.License.License.GetSubscriptionType("trial"));
        Assert.Equal(SUBSCRIPTION_TYPE.EduSubscription, elvezo.License.License.GetSubscriptionType("EDU"));
        Assert.Equal(SUBSCRIPTION_TYPE.Maintenance, elvezo.License.License.GetSubscriptionType(((int)SUBSCRIPTION_TYPE.Maintenance).ToString()));
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using elvezo.Helper;

namespace elvezo.License;

/// <summary>
/// A licence: the fields read from its key file (LicenseManager) or sent by the licence servers,
/// its status (LICENSE_STATUS text) and the rules on its dates. Each kind decides in Scan() whether
/// it may be used on this machine. Certificates (the offline copy of an activated licence) are
/// RSA-encrypted with RSACrypto, so only an activated licence can leave one.
/// </summary>
public partial class License
{
    /// <summary>The vendor's online licence service (a placeholder host, as the code names it).</summary>
    public const string LicenseServiceUrl = "https://licensing.example/trial-license/check";

    public DEVICE_TYPE DeviceType { get; set; } = DEVICE_TYPE.UNKNOWN;
    public string DeviceSerial { get; set; } = "";
    public LICENSE_VERSION Version { get; set; }
    public SUBSCRIPTION_TYPE SubscriptionType { get; set; }
    public DateTime SubscriptionEnd { get; set; } = DateTime.MinValue;
    public LICENSE_FLAGS LicenseFlags { get; set; } = LICENSE_FLAGS.None;
    public SERVER_ADDON ServerAddOn { get; set; } = SERVER_ADDON.NO;
    public OFFLINE_TYPE IsOffline { get; set; } = OFFLINE_TYPE.Online;
    public string LicenseStatus { get; set; } = LICENSE_STATUS.UnKnown;

    public string LicenseID { get; set; } = "";
    public string UserID { get; set; } = "";
    public string UserName { get; set; } = "";
    public string Email { get; set; } = "";
    public string LicenseName { get; set; } = "";
    public string MachineName { get; set; } = "";
    public string Os { get; set; } = "";
    /// <summary>The encrypted key text as it stands in the key file.</summary>
    public string License_Key { get; set; } = "";
    /// <summary>The plain key of LAN licence files.</summary>
    public string Key { get; set; } = "";
    public string LicensePath { get; set; } = "";
    public string Certification { get; set; } = "";
    public string Notes { get; set; } = "";
    public string SearchString { get; set; } = "";
    public string Tag { get; set; } = "";
    /// <summary>Seats free now and seats bought (LAN licences).</summary>
    public int Quantity { get; set; }
    public int TotalQuantity { get; set; }

    /// <summary>Offline certificate: when the licence last reached its server, and until when it may run without it.</summary>
    public DateTime LastConnected { get; set; } = DateTime.MinValue;
    public DateTime GracePeriodEnd { get; set; } = DateTime.MinValue;

    public string SubscriptionEndString => SubscriptionEnd.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    public License()
    {
    }

    #region Versions and subscription kinds

    /// <summary>
    /// The version from a key's version field or the shop's "license" value: a number (its major
    /// part for "5.1") or a LICENSE_VERSION name.
    /// </summary>
    public static LICENSE_VERSION GetVersionFromNumber(string number)
    {
        if (string.IsNullOrWhiteSpace(number))
            return default;
        string value = number.Trim();
        string major = value.Split('.')[0];
        if (int.TryParse(major, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
        {
            return Enum.IsDefined(typeof(LICENSE_VERSION), n) ? (LICENSE_VERSION)n : default;
        }
        return Enum.TryParse(value, true, out LICENSE_VERSION version) ? version : default;
    }

    /// <summary>The number of a version, as used in key file names ("Lic-(machine)[5]-...").</summary>
    public static string GetNumberFromVersion(LICENSE_VERSION version)
    {
        return ((int)version).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>The version's name shown to the user.</summary>
    public static string GetVersionString(LICENSE_VERSION version)
    {
        switch (version)
        {
            case LICENSE_VERSION.Version_Third: return "Version 3";
            case LICENSE_VERSION.Version_Forth: return "Version 4";
            case LICENSE_VERSION.Version_Fifth: return "Version 5";
            case LICENSE_VERSION.Version_Sixth: return "Version 6";
            case LICENSE_VERSION.StudioPro: return "Studio Pro";
            default: return version.ToString();
        }
    }

    /// <summary>Whether a shop "license" value names a version 5 licence.</summary>
    public static bool Is5xVersion(string number)
    {
        return GetVersionFromNumber(number) == LICENSE_VERSION.Version_Fifth;
    }

    /// <summary>The subscription kind from a key field or a sent name: a number or a SUBSCRIPTION_TYPE name.</summary>
    public static SUBSCRIPTION_TYPE GetSubscriptionType(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return default;
        value = value.Trim();
        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
        {
            return Enum.IsDefined(typeof(SUBSCRIPTION_TYPE), n) ? (SUBSCRIPTION_TYPE)n : default;
        }
        return Enum.TryParse(value, true, out SUBSCRIPTION_TYPE type) ? type : default;
    }

    #endregion

    #region Dates

    /// <summary>
    /// Perpetual, Lifetime and Maintenance licences cover the builds made up to their end date, so
    /// they are expired for a build made after it; every other kind is expired once its end date
    /// has passed.
    /// </summary>
    public virtual bool IsExpired()
    {
        switch (SubscriptionType)
        {
            case SUBSCRIPTION_TYPE.Perpetual:
            case SUBSCRIPTION_TYPE.Lifetime:
            case SUBSCRIPTION_TYPE.Maintenance:
                return SubscriptionEnd < Utils.GetBuildDate();
            default:
                return SubscriptionEnd < DateTime.Now;
        }
    }

    /// <summary>Whether the updates and support period (the end date) is over.</summary>
    public bool IsMaintenaceEnded()
    {
        return SubscriptionEnd < DateTime.Now;
    }

    #endregion

    #region Scan

    /// <summary>
    /// Checks that the licence may run here: the serial it is bound to must be this machine's.
    /// Returns whether it is Available.
    /// </summary>
    public virtual bool Scan()
    {
        LicenseStatus = DeviceSerial == GetMachineSerial() ? LICENSE_STATUS.Available : LICENSE_STATUS.NotForDevice;
        return LicenseStatus == LICENSE_STATUS.Available;
    }

    /// <summary>The serial that machine-bound licences carry: this machine's MAC address.</summary>
    protected static string GetMachineSerial()
    {
        return Utils.GetMACAddress().Replace(":", "").Replace("-", "");
    }

    #endregion

    #region Key file and certificate

    /// <summary>The DeviceType text of the key file (the names LicenseManager reads).</summary>
    protected virtual string KeyFileDeviceType => DeviceType.ToString();

    /// <summary>
    /// Writes the licence's key file (XML /User) at path. The key, when given, becomes License_Key.
    /// </summary>
    public void WriteLicenseInfo(string path, string key = null)
    {
        if (key != null)
        {
            License_Key = key;
        }
        LicensePath = path;
        var doc = new XmlDocument();
        XmlElement user = doc.CreateElement("User");
        doc.AppendChild(user);
        void Add(string name, string value)
        {
            XmlElement e = doc.CreateElement(name);
            e.InnerText = value ?? "";
            user.AppendChild(e);
        }
        Add("DeviceType", KeyFileDeviceType);
        Add("Key", License_Key);
        Add("LicenseID", LicenseID);
        Add("UserID", UserID);
        Add("Serial", DeviceSerial);
        doc.Save(path);
    }

    /// <summary>The certificate file of this licence in the certificates folder.</summary>
    public virtual string GetCertFilePath() => CertFilePath(DeviceType.ToString());

    protected string CertFilePath(string kind)
    {
        return Path.Combine(Utils.GetCertificatesFolder(), kind + "_" + DeviceSerial.Replace("/", "") + ".cert");
    }

    public bool ExistCertKey()
    {
        return File.Exists(GetCertFilePath());
    }

    /// <summary>
    /// Writes the certificate: the licence's fields, RSA-encrypted. A licence that is not itself a
    /// certificate marks now as its last connection. Returns false when it could not be written.
    /// </summary>
    public bool WriteCertKey(string path)
    {
        try
        {
            if (!(this is OfflineLicense))
            {
                LastConnected = DateTime.Now;
                if (GracePeriodEnd < LastConnected)
                {
                    GracePeriodEnd = LastConnected;
                }
            }
            var fields = new CertFields
            {
                Type = GetType().Name,
                DeviceType = DeviceType,
                DeviceSerial = DeviceSerial,
                Version = Version,
                SubscriptionType = SubscriptionType,
                SubscriptionEnd = SubscriptionEnd,
                LicenseFlags = LicenseFlags,
                ServerAddOn = ServerAddOn,
                IsOffline = IsOffline,
                LicenseID = LicenseID,
                UserID = UserID,
                UserName = UserName,
                Email = Email,
                LicenseName = LicenseName,
                License_Key = License_Key,
                Key = Key,
                Quantity = Quantity,
                TotalQuantity = TotalQuantity,
                LastConnected = LastConnected,
                GracePeriodEnd = GracePeriodEnd
            };
            string data = RSACrypto.Encrypt(JsonConvert.SerializeObject(fields));
            File.WriteAllText(path, data);
            return true;
        }
        catch (Exception ex)
        {
            Utils.LogWrite(LogEventType.Warning, "WriteCertKey: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Reads this licence's certificate as an OfflineLicense; null when there is none or it does
    /// not decrypt. A period (minutes) above 0 extends the grace period to now plus the period.
    /// </summary>
    public OfflineLicense GetCertKey(double periodMinutes = 0)
    {
        OfflineLicense offline = ReadCertKey(GetCertFilePath());
        if (offline == null)
            return null;
        offline.OriginalLicense = this;
        offline.IsFromCloud = this is CloudLicense || this is ChildCloudLicense;
        if (periodMinutes > 0)
        {
            offline.GracePeriodEnd = DateTime.Now.AddMinutes(periodMinutes);
        }
        return offline;
    }

    /// <summary>Reads a certificate file; null when it is missing or does not decrypt.</summary>
    public static OfflineLicense ReadCertKey(string path)
    {
        try
        {
            if (!File.Exists(path))
                return null;
            var fields = JsonConvert.DeserializeObject<CertFields>(RSACrypto.Decrypt(File.ReadAllText(path).Trim()));
            if (fields == null)
                return null;
            var offline = new OfflineLicense();
            fields.CopyTo(offline);
            offline.LicensePath = path;
            offline.LicenseStatus = LICENSE_STATUS.Offline;
            return offline;
        }
        catch (Exception ex)
        {
            Utils.LogWrite(LogEventType.Warning, "ReadCertKey: " + ex.Message);
            return null;
        }
    }

    /// <summary>The fields a certificate holds.</summary>
    protected class CertFields
    {
        public string Type;
        public DEVICE_TYPE DeviceType;
        public string DeviceSerial;
        public LICENSE_VERSION Version;
        public SUBSCRIPTION_TYPE SubscriptionType;
        public DateTime SubscriptionEnd;
        public LICENSE_FLAGS LicenseFlags;
        public SERVER_ADDON ServerAddOn;
        public OFFLINE_TYPE IsOffline;
        public string LicenseID;
        public string UserID;
        public string UserName;
        public string Email;
        public string LicenseName;
        public string License_Key;
        public string Key;
        public int Quantity;
        public int TotalQuantity;
        public DateTime LastConnected;
        public DateTime GracePeriodEnd;

        public void CopyTo(License l)
        {
            l.DeviceType = DeviceType;
            l.DeviceSerial = DeviceSerial ?? "";
            l.Version = Version;
            l.SubscriptionType = SubscriptionType;
            l.SubscriptionEnd = SubscriptionEnd;
            l.LicenseFlags = LicenseFlags;
            l.ServerAddOn = ServerAddOn;
            l.IsOffline = IsOffline;
            l.LicenseID = LicenseID ?? "";
            l.UserID = UserID ?? "";
            l.UserName = UserName ?? "";
            l.Email = Email ?? "";
            l.LicenseName = LicenseName ?? "";
            l.License_Key = License_Key ?? "";
            l.Key = Key ?? "";
            l.Quantity = Quantity;
            l.TotalQuantity = TotalQuantity;
            l.LastConnected = LastConnected;
            l.GracePeriodEnd = GracePeriodEnd;
        }
    }

    #endregion

    #region Online licence service

    /// <summary>
    /// Sends an action about this licence to the online licence service and returns the status it
    /// gives: Available when the service grants it, In Use with the holder in UsedBy, Expired or
    /// Not Authorized when it refuses, No Internet / No License Server when it can't be reached.
    /// </summary>
    protected string AskLicenseService(string action, IDictionary<string, string> extra = null)
    {
        var form = new Dictionary<string, string>
        {
            { "action", action },
            { "serial", DeviceSerial },
            { "key", Key.Length > 0 ? Key : License_Key },
            { "license_id", LicenseID },
            { "user_id", UserID },
            { "mac_address", Utils.GetMACAddress() },
            { "machine_name", Environment.MachineName },
            { "user_name", Environment.UserName }
        };
        if (extra != null)
        {
            foreach (var kv in extra)
                form[kv.Key] = kv.Value;
        }

        string text;
        try
        {
            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
            using (var response = client.PostAsync(LicenseServiceUrl, new FormUrlEncodedContent(form)).Result)
            {
                if (!response.IsSuccessStatusCode)
                    return LICENSE_STATUS.NoLicenseServer;
                text = response.Content.ReadAsStringAsync().Result;
            }
        }
        catch (Exception ex)
        {
            Utils.LogWrite(LogEventType.Warning, "License service (" + action + "): " + ex.Message);
            return Utils.CheckInternetAsync(false).Result ? LICENSE_STATUS.NoLicenseServer : LICENSE_STATUS.NoInternet;
        }

        try
        {
            JObject result = JObject.Parse(text);
            int status = (int?)result["status"] ?? 0;
            ReadServiceFields(result);
            switch (status)
            {
                case LicenseManager.TrialRequest_Success:
                    return LICENSE_STATUS.Available;
                case LicenseManager.TrialRequest_InUse:
                    return LICENSE_STATUS.InUse;
                case LicenseManager.TrialRequest_TrialExpired:
                    return LICENSE_STATUS.Expired;
                case LicenseManager.TrialRequest_MachineMismatch:
                    return LICENSE_STATUS.NotForDevice;
                default:
                    return LICENSE_STATUS.NotAuthorized;
            }
        }
        catch (Exception ex)
        {
            Utils.LogWrite(LogEventType.Warning, "License service (" + action + ") answer: " + ex.Message);
            return LICENSE_STATUS.NoLicenseServer;
        }
    }

    /// <summary>Takes the licence fields that the service's answer carries.</summary>
    protected virtual void ReadServiceFields(JObject result)
    {
        if (result["license"] != null)
            Version = GetVersionFromNumber((string)result["license"]);
        if (result["subscription"] != null)
            SubscriptionType = GetSubscriptionType((string)result["subscription"]);
        if (result["end_date"] != null
            && DateTime.TryParseExact((string)result["end_date"], "MM-dd-yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime end))
            SubscriptionEnd = end.AddHours(23.9);
        if (result["flags"] != null && int.TryParse((string)result["flags"], out int flags))
            LicenseFlags = (LICENSE_FLAGS)flags;
        if (result["quantity"] != null)
            Quantity = (int)result["quantity"];
        if (result["total_quantity"] != null)
            TotalQuantity = (int)result["total_quantity"];
        if (result["user_id"] != null)
            UserID = (string)result["user_id"];
        if (result["email"] != null)
            Email = (string)result["email"];
        if (result["user_name"] != null)
            UserName = (string)result["user_name"];
    }

    #endregion
}

/*
 * Finds licence key files in the licence folder or on a removable drive, reads each file's XML
 * User record and builds the matching License subclass from its DeviceType element. For most
 * device types the Key element is passed to RSACrypto.Decrypt and split on ':', with fields 1 to 5
 * giving version, device serial, subscription type, end date and flags. Cloud and Child Cloud
 * records take their serial from a plain Serial element instead. RescanAllKeyFile drives
 * RescanKeyFile over GetFiles and keeps the result in the Licenses list of the shared Instance,
 * while ScanOnlyUSBLicense and ScanKeyFileOnUSB each build a separate list.
 */
using System;
using System.Net.Sockets;
using System.Xml;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

using System.Net.NetworkInformation;
using System.Globalization;
using Newtonsoft.Json;
using System.Net.Http;
using elvezo.Helper;

namespace elvezo.License;
public class LicenseManager
{
    /// <summary>
    /// Backing field for Instance, filled on its first read.
    /// </summary>
    private static LicenseManager _Instance;

    /// <summary>
    /// Result codes for trial-licence requests: 200 is success, 201 to 210 are the failures named
    /// by each constant, and 301 and 302 cover login and authorisation.
    /// </summary>
    public const int TrialRequest_Success = 200;
    public const int TrialRequest_WrongFormat = 201;
    public const int TrialRequest_MachineDouble = 202;
    public const int TrialRequest_GeneralError = 203;
    public const int TrialRequest_NoEmail = 204;
    public const int TrialRequest_NoTrialLicense = 205;
    public const int TrialRequest_MachineMismatch = 206;
    public const int TrialRequest_TrialExpired = 207;
    public const int TrialRequest_EmailDouble = 208;
    public const int TrialRequest_InUse = 209;
    public const int TrialRequest_EmailMismatch = 210;
    public const int TrialRequest_NotLoggedIn = 301;
    public const int TrialRequest_NotAuthorized = 302;

    public static LicenseManager Instance
    {
        get
        {
            // Created lazily on first access and reused afterwards; the public constructor still
            // allows other instances, each with its own Licenses list.
            if (_Instance == null)
            {
                _Instance = new LicenseManager();
            }

            return _Instance;
        }
    }

    /// <summary>
    /// Result of RescanAllKeyFile; each call clears and refills this same list, so callers holding
    /// a reference see the new contents.
    /// </summary>
    public List<License> Licenses = new List<License>();
    public LicenseManager()
    {
    }
    /// <summary>
    /// Returns key file paths from one folder and renames files along the way. searchPattern may
    /// join several patterns with '|', e.g. "*.key|*.xml" runs Directory.GetFiles twice and merges
    /// the results before filtering.
    /// </summary>
    public string[] GetFiles(string path, string searchPattern, SearchOption searchOption)
    {
        string[] searchPatterns = searchPattern.Split('|');
        List<string> files = new List<string>();
        List<string> keys = new List<string>();

        foreach (string sp in searchPatterns)
        {
            files.AddRange(Directory.GetFiles(path, sp, searchOption));
        }

        foreach (string file in files)
        {
            string filename = Path.GetFileName(file);
            // The "Lic-" prefix test is case-sensitive, while the extension test ignores case.
            if (filename.StartsWith("Lic-") && filename.ToLower().EndsWith(".xml"))
            {
                try
                {
                    // Only the extension text changes, so the base name is kept, e.g. Lic-A.xml
                    // becomes Lic-A.key, and the new path is what gets listed.
                    string keyPath = file.Replace(".xml", ".key");
                    File.Move(file, keyPath);
                    keys.Add(keyPath);
                    continue;
                }
                catch
                {
                    // If the move throws, for example because a file with the target name already
                    // exists, this file is left out of the result.
                    continue;
                }
            }
            else if (file.ToLower().EndsWith(".key"))
            {
                // .key files pass through unchanged; .xml files without the Lic- prefix are
                // dropped.
                keys.Add(file);
            }
        }

        return keys.ToArray();
    }
    /// <summary>
    /// Reads one key file and returns a scanned License subclass chosen by DeviceType. Null comes
    /// back when there is no User root or the type is unknown, and also when any step throws: bad
    /// XML, a missing element, failed decryption, too few key fields or an unparsable date.
    /// </summary>
    public License RescanKeyFile(string licPath)
    {
        try
        {
            Utils.LogWrite(LogEventType.Info, $"Boot (RescanKeyFile) - 01 - Start {Environment.NewLine}{licPath}");
            XmlDocument loadXML = new XmlDocument();

           
            loadXML.Load(licPath);
            Utils.LogWrite(LogEventType.Info, $"Boot (RescanKeyFile) - 02");
            // "/User" matches only a root element named User, so at most one node is found and the
            // first is used.
            var nodes = loadXML.SelectNodes("/User");

            if (nodes.Count == 0)
            {
                Utils.LogWrite(LogEventType.Info, $"Boot (RescanKeyFile) - 03 - End");
                return null;
            }

           
            Utils.LogWrite(LogEventType.Info, $"Boot (RescanKeyFile) - 04");
            XmlNode node = nodes[0];

            // The USB, System and iLok branches fill the same fields in the same way and differ
            // only in the subclass they create.
            if (Convert.ToString(node["DeviceType"].InnerText) == "USB")
            {
                Utils.LogWrite(LogEventType.Info, $"Boot (RescanKeyFile) - 05 + USB");

                UsbLicense license = new UsbLicense();
                // Decrypted key fields after splitting on ':' are [1] version number, [2] device
                // serial, [3] subscription type, [4] end date as MM-dd-yyyy and [5] flags; index 0
                // is not read.
                string[] Values = RSACrypto.Decrypt(node["Key"].InnerText).Split(':');

                license.License_Key = node["Key"].InnerText;
                license.LicenseID = node["LicenseID"].InnerText;
                license.UserID = node["UserID"].InnerText;

                license.Version = License.GetVersionFromNumber(Values[1]);
                license.LicensePath = licPath;
                // Slashes are stripped from the serial, e.g. "AB/12/CD" becomes "AB12CD".
                license.DeviceSerial = Values[2].Replace("/", "");
                license.SubscriptionType = License.GetSubscriptionType(Values[3]);
                // ParseExact yields midnight at the start of the day; adding 23.9 hours moves the
                // end to 23:54 that same day, so the licence stays valid through its last day.
                license.SubscriptionEnd = DateTime.ParseExact((String)Values[4], "MM-dd-yyyy", CultureInfo.InvariantCulture).AddHours(23.9);
                license.LicenseFlags = ParseLicenseFlags(Values[5]);

                // Scan runs last, once every field above has been filled in.
                license.Scan();

                Utils.LogWrite(LogEventType.Info, $"Boot (RescanKeyFile) - 06");
                return license;
            }
            else if (Convert.ToString(node["DeviceType"].InnerText) == "System")
            {
                Utils.LogWrite(LogEventType.Info, $"Boot (RescanKeyFile) - 07 + System");
                SystemLicense license = new SystemLicense();
                string[] Values = RSACrypto.Decrypt(node["Key"].InnerText).Split(':');


                license.License_Key = node["Key"].InnerText;
                license.LicenseID = node["LicenseID"].InnerText;
                license.UserID = node["UserID"].InnerText;

                license.Version = License.GetVersionFromNumber(Values[1]);
                license.LicensePath = licPath;
                license.DeviceSerial = Values[2].Replace("/", "");
                license.SubscriptionType = License.GetSubscriptionType(Values[3]);
                license.SubscriptionEnd = DateTime.ParseExact((String)Values[4], "MM-dd-yyyy", CultureInfo.InvariantCulture).AddHours(23.9);

                license.LicenseFlags = ParseLicenseFlags(Values[5]);

                license.Scan();

                Utils.LogWrite(LogEventType.Info, $"Boot (RescanKeyFile) - 08");
                return license;
            }
            else if (Convert.ToString(node["DeviceType"].InnerText) == "iLok")
            {
                Utils.LogWrite(LogEventType.Info, $"Boot (RescanKeyFile) - 09 + iLok");
                iLokLicense license = new iLokLicense();
                string[] Values = RSACrypto.Decrypt(node["Key"].InnerText).Split(':');

                license.License_Key = node["Key"].InnerText;
                license.LicenseID = node["LicenseID"].InnerText;
                license.UserID = node["UserID"].InnerText;

                license.Version = License.GetVersionFromNumber(Values[1]);
                license.LicensePath = licPath;
                license.DeviceSerial = Values[2].Replace("/", "");
                license.SubscriptionType = License.GetSubscriptionType(Values[3]);
                license.SubscriptionEnd = DateTime.ParseExact((String)Values[4], "MM-dd-yyyy", CultureInfo.InvariantCulture).AddHours(23.9);

                license.LicenseFlags = ParseLicenseFlags(Values[5]);

                license.Scan();

                Utils.LogWrite(LogEventType.Info, $"Boot (RescanKeyFile) - 10");
                return license;

            }
            else if (Convert.ToString(node["DeviceType"].InnerText) == "Cloud")
            {
                Utils.LogWrite(LogEventType.Info, $"Boot (RescanKeyFile) - 11 + Cloud");
                // Cloud records are not decrypted here; only the path and the plain Serial element
                // are set before Scan.
                CloudLicense license = new CloudLicense();

                license.LicensePath = licPath;


                license.DeviceSerial = Convert.ToString(node["Serial"].InnerText);

                license.Scan();

                Utils.LogWrite(LogEventType.Info, $"Boot (RescanKeyFile) - 12");
                return license;
            }
            else if (Convert.ToString(node["DeviceType"].InnerText) == "Child Cloud")
            {
                Utils.LogWrite(LogEventType.Info, $"Boot (RescanKeyFile) - 13 + License Pool");
                ChildCloudLicense license = new ChildCloudLicense();

                license.LicensePath = licPath;

                license.DeviceSerial = Convert.ToString(node["Serial"].InnerText);

                // The raw, undecrypted Key text is kept in Tag.
                license.Tag = Convert.ToString(node["Key"].InnerText);
                license.Scan();
                Utils.LogWrite(LogEventType.Info, $"Boot (RescanKeyFile) - 14");
                return license;
            }
            else if (Convert.ToString(node["DeviceType"].InnerText) == "Trial")
            {
                Utils.LogWrite(LogEventType.Info, $"Boot (RescanKeyFile) - 15 + Trial");

                TrialLicense license = new TrialLicense { 
                    LicensePath = licPath
                };
                // Trial keys use the same field layout plus [6], the user email; fields [1] to [3]
                // are not read, because version and subscription type are fixed below.
                string[] Values = RSACrypto.Decrypt(node["Key"].InnerText).Split(':');


                license.License_Key = node["Key"].InnerText;
                license.LicenseID = node["LicenseID"].InnerText;
                license.UserID = node["UserID"].InnerText;

                license.UserEmail = Values[6];       

                license.Version = LICENSE_VERSION.Ultra;
                license.LicensePath = licPath;
                // Unlike the USB, System and iLok branches, the trial serial comes from the plain
                // Serial element rather than from the decrypted key.
                license.DeviceSerial = Convert.ToString(node["Serial"].InnerText);

                license.SubscriptionType = SUBSCRIPTION_TYPE.Trial;

                license.SubscriptionEnd = DateTime.ParseExact((String)Values[4], "MM-dd-yyyy", CultureInfo.InvariantCulture).AddHours(23.9);
                // TimeSpan.Days truncates toward zero, so an end 2 days 20 hours away gives "2",
                // and after the end has passed the value is 0 or negative.
                license.RemainDays = license.SubscriptionEnd.Subtract(DateTime.Now).Days.ToString();
                license.LicenseFlags = ParseLicenseFlags(Values[5]);
               


                license.Scan();


                Utils.LogWrite(LogEventType.Info, $"Boot (RescanKeyFile) - 16");
                return license;
            }

        }
        catch (Exception err)
        {
            // Every failure above is logged at Info level and falls through to the null return
            // below.
            Utils.LogWrite(LogEventType.Info, $"Boot (RescanKeyFile) - 17 {err.Message}");
        }

        Utils.LogWrite(LogEventType.Info, $"Boot (RescanKeyFile) - 18 - End");
        return null;
    }

    /// <summary>
    /// Rebuilds the shared Licenses list. A file at defaultPath is read first, and if it is still
    /// Available after the expiry check the method returns at once with that one licence, skipping
    /// the folder scan and the sort.
    /// </summary>
    public IList<License> RescanAllKeyFile(string defaultPath = "")
    {
        Utils.LogWrite(LogEventType.Info, $"Boot (RescanAllKeyFile) - 01 - Start");

        String LicensesPath = Utils.GetLicenseFolder();
        try
        {
            Utils.LogWrite(LogEventType.Info, $"Boot (RescanAllKeyFile) - 02");
            Licenses.Clear();
            // An empty defaultPath, the default, goes straight to the folder scan.
            if (defaultPath.Length > 0 && File.Exists(defaultPath))
            {
                Utils.LogWrite(LogEventType.Info, $"Boot (RescanAllKeyFile) - 03");

                License l = RescanKeyFile(defaultPath);

                Utils.LogWrite(LogEventType.Info, $"Boot (RescanAllKeyFile) - 04");
                if (l != null)
                {
                    Utils.LogWrite(LogEventType.Info, $"Boot (RescanAllKeyFile) - 05");
                    // Only licences that Scan left Available are relabelled: Maintenance
                    // subscriptions become Ended and every other type becomes Expired, while any
                    // other status set by Scan is kept.
                    if (l.IsExpired() && l.LicenseStatus == LICENSE_STATUS.Available)
                    {
                        Utils.LogWrite(LogEventType.Info, $"Boot (RescanAllKeyFile) - 06");
                        if (l.SubscriptionType == SUBSCRIPTION_TYPE.Maintenance)
                        {
                            l.LicenseStatus = LICENSE_STATUS.Ended;
                        }
                        else
                        {
                            l.LicenseStatus = LICENSE_STATUS.Expired;
                        }                        
                    }
                    // The default licence stays in the list even when it is not Available, and the
                    // folder scan then adds the rest.
                    Licenses.Add(l);
                    Utils.LogWrite(LogEventType.Info, $"Boot (RescanAllKeyFile) - 07");
                    if (l.LicenseStatus == LICENSE_STATUS.Available)
                    {
                        Utils.LogWrite(LogEventType.Info, $"Boot (RescanAllKeyFile) - 08");
                        return Licenses;
                    }
                    Utils.LogWrite(LogEventType.Info, $"Boot (RescanAllKeyFile) - 09");
                }
            }
            Utils.LogWrite(LogEventType.Info, $"Boot (RescanAllKeyFile) - 10");
            // GetFiles also renames Lic-*.xml files to .key as part of this call.
            List<string> dirs = new List<string>(GetFiles(LicensesPath, "*.key|*.xml", SearchOption.TopDirectoryOnly));
            if (dirs.Count == 0)
            {
                Utils.LogWrite(LogEventType.Info, $"Boot (RescanAllKeyFile) -  KeyFiles NOT Found!");
            }
            foreach (string licPath in dirs)
            {
                // Files whose names begin with "LAN-" are never read by this method.
                if (Path.GetFileName(licPath).StartsWith("LAN-"))
                    continue;
                Utils.LogWrite(LogEventType.Info, $"Boot (RescanAllKeyFile) - 11");
                // Prevents reading the default file twice; the check is an exact string
                // comparison, so the same file written as a different path string is read again.
                if (licPath == defaultPath)
                {
                    continue;
                }

                License l = RescanKeyFile(licPath);
                if (l != null)
                {
                    Utils.LogWrite(LogEventType.Info, $"Boot (RescanAllKeyFile) - 12");
                    if (l.IsExpired() && l.LicenseStatus == LICENSE_STATUS.Available)
                    {
                        Utils.LogWrite(LogEventType.Info, $"Boot (RescanAllKeyFile) - 13");
                        if (l.SubscriptionType == SUBSCRIPTION_TYPE.Maintenance)
                        {
                            l.LicenseStatus = LICENSE_STATUS.Ended;
                        }
                        else
                        {
                            l.LicenseStatus = LICENSE_STATUS.Expired;
                        }
                    }
                    Licenses.Add(l);
                }
            }
        }
        catch (Exception err)
        {
            // An exception ends the scan but keeps every licence added so far, and the list is
            // still sorted and returned.
            Utils.LogWrite(LogEventType.Info, $"Boot (RescanAllKeyFile) - Exception: {err.Message}");
        }

        Utils.LogWrite(LogEventType.Info, $"Boot (RescanAllKeyFile) - 15");
        // Sorts by DeviceType ascending; List.Sort is not stable, so licences with equal
        // DeviceType can come out in any order.
        Licenses.Sort((x, y) => x.DeviceType > y.DeviceType ? 1 : x.DeviceType < y.DeviceType ? -1 : 0);
        Utils.LogWrite(LogEventType.Info, $"Boot (RescanAllKeyFile) - 16 - End<<<<<<<");
        return Licenses;
    }

    /// <summary>
    /// Builds a new list from the USB and iLok records that ScanUSBLicenseFile accepts, leaving the
    /// shared Licenses list untouched.
    /// </summary>
    public List<License> ScanOnlyUSBLicense()
    {
        // Get License Folder Path
        List<License> licenses = new List<License>();

        String LicensesPath = Utils.GetLicenseFolder();

        try
        {
            // Search All Key Files at License Folder
            foreach (var file in GetFiles(LicensesPath, "*.key|*.xml", SearchOption.TopDirectoryOnly))
            {
                License l = ScanUSBLicenseFile(file);
                if (l != null)
                {
                    if (l.IsExpired () && l.LicenseStatus == LICENSE_STATUS.Available)
                    {
                        // The labels run the other way from RescanAllKeyFile: Terminal and EDU
                        // become Expired, and every other subscription type becomes Ended.
                        if (l.SubscriptionType == SUBSCRIPTION_TYPE.Terminal || l.SubscriptionType == SUBSCRIPTION_TYPE.EDU)
                        {
                            l.LicenseStatus = LICENSE_STATUS.Expired;
                        }
                        else
                        {
                            l.LicenseStatus = LICENSE_STATUS.Ended;
                        }
                    }
                    licenses.Add(l);
                }
            }
        }
        catch (Exception)
        {
        }

        // Reached after a normal finish or after an exception, which is swallowed silently; either
        // way the licences collected so far are sorted and returned.
        licenses.Sort((x, y) => x.DeviceType > y.DeviceType ? 1 : x.DeviceType < y.DeviceType ? -1 : 0);
        return licenses;
    }


    /// <summary>
    /// Works like RescanKeyFile but accepts only USB and iLok records; System, Cloud and any other
    /// type give null, as does any exception. UserID is not set on the result.
    /// </summary>
    public License ScanUSBLicenseFile(String licPath)
    {
        try
        {
            XmlDocument loadXML = new XmlDocument();
            loadXML.Load(licPath);

            var nodes = loadXML.SelectNodes("/User");

            if (nodes.Count == 0)
                return null;

            XmlNode node = nodes[0];

            if (Convert.ToString(node["DeviceType"].InnerText) == "USB")
            {
                UsbLicense license = new UsbLicense();
                string[] Values = RSACrypto.Decrypt(node["Key"].InnerText).Split(':');
                license.Version = License.GetVersionFromNumber(Values[1]);
                license.LicenseID = node["LicenseID"].InnerText;
                license.License_Key = node["Key"].InnerText;

                license.LicensePath = licPath;
                license.DeviceSerial = Values[2].Replace("/", "");
                license.SubscriptionType = License.GetSubscriptionType(Values[3]);
                // There is no 23.9-hour extension here, so the end is midnight at the start of the
                // stated day, earlier than the value RescanKeyFile gives for the same file.
                license.SubscriptionEnd = DateTime.ParseExact((String)Values[4], "MM-dd-yyyy", CultureInfo.InvariantCulture);
                license.LicenseFlags = ParseLicenseFlags(Values[5]);
                license.Scan();
                               
                return license;
            }
            else if (Convert.ToString(node["DeviceType"].InnerText) == "System")
            {
                return null;
            }
            else if (Convert.ToString(node["DeviceType"].InnerText) == "iLok")
            {
                iLokLicense license = new iLokLicense();

                string[] Values = RSACrypto.Decrypt(node["Key"].InnerText).Split(':');
                license.License_Key = node["Key"].InnerText;

                license.Version = License.GetVersionFromNumber(Values[1]);
                license.LicenseID = node["LicenseID"].InnerText;
                license.LicensePath = licPath;
                license.DeviceSerial = Values[2].Replace("/", "");
                license.SubscriptionType = License.GetSubscriptionType(Values[3]);
                license.SubscriptionEnd = DateTime.ParseExact((String)Values[4], "MM-dd-yyyy", CultureInfo.InvariantCulture);
                license.LicenseFlags = ParseLicenseFlags(Values[5]);
                license.Scan();
                               
                return license;
               
            }  
            else if (Convert.ToString(node["DeviceType"].InnerText) == "Cloud")
            {
                return null;
            }

        }
        catch (Exception)
        {
        }

        return null;
    }

    /// <summary>
    /// The path is the drive root. Key files are searched in its ElveZo folder and all
    /// subfolders.
    /// </summary>
    public List<License> ScanKeyFileOnUSB(string path, string serial) {

        // Status here comes only from the serial comparison below, because Scan is not called;
        // LicenseID, License_Key and UserID stay unset. Exceptions from loading or decrypting are
        // not caught and reach the caller.
        List<License> licenses = new List<License>();

        string keyPath = Path.Combine(path, "ElveZo");
        if (!Directory.Exists(keyPath)) { 
            return licenses;
        }
        // search .key files
        var keys = Directory.GetFiles(keyPath, "*.key", System.IO.SearchOption.AllDirectories);
        if (keys.Length == 0) { 
            return licenses;
        }

        foreach (var licPath in keys) {
            XmlDocument loadXML = new XmlDocument();
            loadXML.Load(licPath);

            var nodes = loadXML.SelectNodes("/User");

            if (nodes.Count == 0)
                return null;

            XmlNode node = nodes[0];

            if (Convert.ToString(node["DeviceType"].InnerText) == "USB")
            {
                UsbLicense license = new UsbLicense();
                string[] Values = RSACrypto.Decrypt(node["Key"].InnerText).Split(':');
                
                license.Version = License.GetVersionFromNumber(Values[1]);
                license.LicensePath = licPath;
                license.DeviceSerial = Values[2].Replace("/", "");
                license.SubscriptionType = License.GetSubscriptionType(Values[3]);
                license.SubscriptionEnd = DateTime.ParseExact((String)Values[4], "MM-dd-yyyy", CultureInfo.InvariantCulture);            
                license.LicenseFlags = ParseLicenseFlags(Values[5]);
                // The licence is Available only when its decrypted serial, with slashes removed,
                // equals the given serial exactly, e.g. a stored "AB/12" matches "AB12"; otherwise
                // it is marked DeviceMissing.
                if (license.DeviceSerial == serial)
                {
                    license.LicenseStatus = LICENSE_STATUS.Available;
                }
                else
                {
                    license.LicenseStatus = LICENSE_STATUS.DeviceMissing;
                }

                licenses.Add(license);

            }
            else if (Convert.ToString(node["DeviceType"].InnerText) == "iLok")
            {
                iLokLicense license = new iLokLicense();

                string[] Values = RSACrypto.Decrypt(node["Key"].InnerText).Split(':');
               
                license.Version = License.GetVersionFromNumber(Values[1]);              
                license.LicensePath = licPath;
                license.DeviceSerial = Values[2].Replace("/", "");
                license.SubscriptionType = License.GetSubscriptionType(Values[3]);
                license.SubscriptionEnd = DateTime.ParseExact((String)Values[4], "MM-dd-yyyy", CultureInfo.InvariantCulture);
                license.LicenseFlags = ParseLicenseFlags(Values[5]);

                if (license.DeviceSerial == serial)
                {
                    license.LicenseStatus = LICENSE_STATUS.Available;
                }
                else {
                    license.LicenseStatus = LICENSE_STATUS.DeviceMissing;
                }
               
                licenses.Add(license);
            }
        }
        // Records of any DeviceType other than USB or iLok add nothing to the list.
        return licenses;
    }


    /// <summary>
    /// Converts the flags field into LICENSE_FLAGS. Null or empty gives None. A whole number is
    /// cast directly, e.g. "3" becomes (LICENSE_FLAGS)3. Text is compared after upper-casing: YES,
    /// REMOTE and BOTH give DSS, and anything else gives None.
    /// </summary>
    private static LICENSE_FLAGS ParseLicenseFlags(String value)
    {
        
        if (string.IsNullOrEmpty(value))
        {
            return LICENSE_FLAGS.None;
        }

        if (int.TryParse(value, out int code))
        {
            return (LICENSE_FLAGS)code;
        }

        switch (value.ToUpper())
        {
            case "NO":
                return LICENSE_FLAGS.None;
            case "NONE":
                return LICENSE_FLAGS.None;
            case "YES":
                return LICENSE_FLAGS.DSS;
            case "REMOTE":
                return LICENSE_FLAGS.DSS;
            case "BOTH":
                return LICENSE_FLAGS.DSS;
            default:
                return LICENSE_FLAGS.None;
        }

    }
}

/*
 * Loads licence key files from disk and turns each into a typed License object, with the right
 * class picked by the DeviceType element of a "/User" XML document. RescanAllKeyFile drives the
 * main path: it tries a preferred file first, then lists the licence folder through GetFiles
 * (which also renames "Lic-*.xml" files to ".key"), parses each file with RescanKeyFile, marks
 * past-end licences, and sorts the result by device type into the shared Licenses list.
 * ScanOnlyUSBLicense and ScanUSBLicenseFile repeat this for USB and iLok keys only.
 * ScanKeyFileOnUSB reads keys from a drive and checks them against a device serial.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using elvezo.Helper;
using System.Linq;

namespace elvezo.License
{
    public class LicenseManager
    {
        /// <summary>
        /// Result codes for trial requests: 200 to 210 are outcomes of the request itself, and 301
        /// and 302 are login and authorization failures.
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



        private static LicenseManager _Instance = null;
        /// <summary>
        /// Created on first access. The constructor stays public, so other code can still make
        /// separate instances, each with its own Licenses list.
        /// </summary>
        public static LicenseManager Instance
        {
            get
            {
                if (_Instance == null)
                    _Instance = new LicenseManager();
                return _Instance;
            }
        }

        /// <summary>
        /// Filled only by RescanAllKeyFile, which clears it on every call and returns this same
        /// list object, so a caller holding the result sees the next rescan's contents.
        /// </summary>
        public List<License> Licenses = new List<License>();

        public LicenseManager()
        {            
        }

        public string[] GetFiles(string path, string searchPattern, SearchOption searchOption)
        {
            // Several patterns are joined with '|', for example "*.key|*.xml", and each one is run
            // as its own Directory.GetFiles query.
            string[] searchPatterns = searchPattern.Split('|');
            List<string> files = new List<string>();
            List<string> allow_files = new List<string>();
            foreach (string sp in searchPatterns)
                files.AddRange(Directory.GetFiles(path, sp, searchOption));

            // Only two kinds of file are kept: "Lic-*.xml" files, which are renamed on disk, and
            // files ending in ".key". Everything else found by the patterns is dropped.
            foreach (string file in files)
            {
                string file_name = System.IO.Path.GetFileName(file);
                if (file_name.StartsWith("Lic-") && file_name.ToLower().EndsWith(".xml"))
                {
                    // The file is renamed in place, so the ".xml" copy no longer exists
                    // afterwards. If the move throws, the exception is swallowed and that file is
                    // left out of the result.
                    try
                    {
                        string new_file_name = file.Replace(".xml", ".key");
                        File.Move(file, new_file_name);
                        allow_files.Add(new_file_name);
                    }
                    catch
                    {
                    }
                }
                else if (file.ToLower().EndsWith(".key"))
                {
                    allow_files.Add(file);
                }
            }
            return allow_files.ToArray();
        }

        /// <summary>
        /// Parses one key file and returns a licence whose subclass depends on the DeviceType text.
        /// It returns null when there is no "/User" root, when the type is not one of the six
        /// handled here, or when anything throws. A missing element, a decrypt failure, too few ':'
        /// fields or a bad date are all caught and logged.
        /// </summary>
        public License RescanKeyFile(string licPath)
        {
            try
            {
                Utils.LogWrite(LogEventType.Information, "Boot (RescanKeyFile) - 01 - Start " + Environment.NewLine + licPath);
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(licPath);
                Utils.LogWrite(LogEventType.Information, "Boot (RescanKeyFile) - 02");
                XmlNodeList nodeList = xmlDoc.SelectNodes("/User");
                if (nodeList.Count == 0)
                {
                    Utils.LogWrite(LogEventType.Information, "Boot (RescanKeyFile) - 03 - End");
                    return null;
                }
                Utils.LogWrite(LogEventType.Information, "Boot (RescanKeyFile) - 04");
                XmlNode userNode = nodeList[0];
                if (Convert.ToString(userNode["DeviceType"].InnerText) == "USB")
                {
                    Utils.LogWrite(LogEventType.Information, "Boot (RescanKeyFile) - 05 + USB");
                    UsbLicense lic = new UsbLicense();
                    // The decrypted Key is a ':'-separated record. Field 1 is the version, 2 the
                    // device serial, 3 the subscription type, 4 the end date in MM-dd-yyyy and 5
                    // the server add-on flag.
                    string[] decrypted = RSACrypto.Decrypt(userNode["Key"].InnerText).Split(':');
                    lic.License_Key = userNode["Key"].InnerText;
                    lic.LicenseID = userNode["LicenseID"].InnerText;
                    lic.UserID = userNode["UserID"].InnerText;
                    lic.Version = License.GetVersionFromNumber(decrypted[1]);
                    lic.LicensePath = licPath;
                    // Every '/' is stripped from the serial so that it compares equal to a serial
                    // written without slashes.
                    lic.DeviceSerial = decrypted[2].Replace("/", "");
                    lic.SubscriptionType = License.GetSubscriptionType(decrypted[3]);
                    // The parsed day starts at midnight. Adding 23.9 hours moves the end to 23:54
                    // of that same day, so the licence stays valid through its last day.
                    lic.SubscriptionEnd = DateTime.ParseExact(decrypted[4], "MM-dd-yyyy", CultureInfo.InvariantCulture).AddHours(23.9);
                    // "NO" gives None, "YES" gives Remote, and any other text, including an empty
                    // field, gives Both.
                    lic.ServerAddOn = (decrypted[5] == "NO" ? SERVER_ADDON.None : (decrypted[5] == "YES" ? SERVER_ADDON.Remote : SERVER_ADDON.Both));
                    // Scan runs last, after every field above has been set.
                    lic.Scan();
                    Utils.LogWrite(LogEventType.Information, "Boot (RescanKeyFile) - 06");
                    return lic;
                }
                else if (Convert.ToString(userNode["DeviceType"].InnerText) == "System")
                {
                    Utils.LogWrite(LogEventType.Information, "Boot (RescanKeyFile) - 07 + System");
                    // Filled exactly like the USB branch. Only the created class differs.
                    SystemLicense lic = new SystemLicense();
                    string[] decrypted = RSACrypto.Decrypt(userNode["Key"].InnerText).Split(':');
                    lic.License_Key = userNode["Key"].InnerText;
                    lic.LicenseID = userNode["LicenseID"].InnerText;
                    lic.UserID = userNode["UserID"].InnerText;
                    lic.Version = License.GetVersionFromNumber(decrypted[1]);
                    lic.LicensePath = licPath;
                    lic.DeviceSerial = decrypted[2].Replace("/", "");
                    lic.SubscriptionType = License.GetSubscriptionType(decrypted[3]);
                    lic.SubscriptionEnd = DateTime.ParseExact(decrypted[4], "MM-dd-yyyy", CultureInfo.InvariantCulture).AddHours(23.9);
                    lic.ServerAddOn = (decrypted[5] == "NO" ? SERVER_ADDON.None : (decrypted[5] == "YES" ? SERVER_ADDON.Remote : SERVER_ADDON.Both));
                    lic.Scan();
                    Utils.LogWrite(LogEventType.Information, "Boot (RescanKeyFile) - 08");
                    return lic;
                }
                else if (Convert.ToString(userNode["DeviceType"].InnerText) == "iLok")
                {
                    Utils.LogWrite(LogEventType.Information, "Boot (RescanKeyFile) - 09 + iLok");
                    // Filled exactly like the USB branch. Only the created class differs.
                    iLokLicense lic = new iLokLicense();
                    string[] decrypted = RSACrypto.Decrypt(userNode["Key"].InnerText).Split(':');
                    lic.License_Key = userNode["Key"].InnerText;
                    lic.LicenseID = userNode["LicenseID"].InnerText;
                    lic.UserID = userNode["UserID"].InnerText;
                    lic.Version = License.GetVersionFromNumber(decrypted[1]);
                    lic.LicensePath = licPath;
                    lic.DeviceSerial = decrypted[2].Replace("/", "");
                    lic.SubscriptionType = License.GetSubscriptionType(decrypted[3]);
                    lic.SubscriptionEnd = DateTime.ParseExact(decrypted[4], "MM-dd-yyyy", CultureInfo.InvariantCulture).AddHours(23.9);
                    lic.ServerAddOn = (decrypted[5] == "NO" ? SERVER_ADDON.None : (decrypted[5] == "YES" ? SERVER_ADDON.Remote : SERVER_ADDON.Both));
                    lic.Scan();
                    Utils.LogWrite(LogEventType.Information, "Boot (RescanKeyFile) - 10");
                    return lic;
                }
                else if (Convert.ToString(userNode["DeviceType"].InnerText) == "Cloud")
                {
                    Utils.LogWrite(LogEventType.Information, "Boot (RescanKeyFile) - 11 + Cloud");
                    // Cloud keys are not decrypted here. Only the path and the plain Serial
                    // element are set before Scan.
                    CloudLicense lic = new CloudLicense();
                    lic.LicensePath = licPath;
                    lic.DeviceSerial = Convert.ToString(userNode["Serial"].InnerText);
                    lic.Scan();
                    Utils.LogWrite(LogEventType.Information, "Boot (RescanKeyFile) - 12");
                    return lic;
                }
                else if (Convert.ToString(userNode["DeviceType"].InnerText) == "Child Cloud")
                {
                    Utils.LogWrite(LogEventType.Information, "Boot (RescanKeyFile) - 13 + License Pool");
                    ChildCloudLicense lic = new ChildCloudLicense();
                    lic.LicensePath = licPath;
                    lic.DeviceSerial = Convert.ToString(userNode["Serial"].InnerText);
                    // For a child cloud licence the raw Key element is kept as Tag and is not
                    // decrypted.
                    lic.Tag = Convert.ToString(userNode["Key"].InnerText);
                    lic.Scan();
                    Utils.LogWrite(LogEventType.Information, "Boot (RescanKeyFile) - 14");
                    return lic;
                }
                else if (Convert.ToString(userNode["DeviceType"].InnerText) == "Trial")
                {
                    Utils.LogWrite(LogEventType.Information, "Boot (RescanKeyFile) - 15 + Trial");
                    TrialLicense lic = new TrialLicense();
                    lic.LicensePath = licPath;
                    // Trial records use field 4 for the end date, field 5 for a numeric add-on
                    // code and field 6 for the user e-mail. Version and subscription type are
                    // fixed rather than read from the record.
                    string[] decrypted = RSACrypto.Decrypt(userNode["Key"].InnerText).Split(':');
                    lic.License_Key = userNode["Key"].InnerText;
                    lic.LicenseID = userNode["LicenseID"].InnerText;
                    lic.UserID = userNode["UserID"].InnerText;
                    lic.UserEmail = decrypted[6];
                    lic.Version = LICENSE_VERSION.Ultra;
                    lic.LicensePath = licPath;
                    // Unlike USB, System and iLok keys, the serial comes from the plain Serial
                    // element, not from the decrypted record.
                    lic.DeviceSerial = Convert.ToString(userNode["Serial"].InnerText);
                    lic.SubscriptionType = SUBSCRIPTION_TYPE.Trial;
                    lic.SubscriptionEnd = DateTime.ParseExact(decrypted[4], "MM-dd-yyyy", CultureInfo.InvariantCulture).AddHours(23.9);
                    // TimeSpan.Days truncates toward zero. With 2.5 days left RemainDays is "2",
                    // and 10 hours after the end it is still "0"; it only turns negative a full
                    // day after the end.
                    TimeSpan daySpan = lic.SubscriptionEnd.Subtract(DateTime.Now);
                    lic.RemainDays = daySpan.Days.ToString();
                    // The add-on code here is numeric: "2" gives Both, "1" gives Remote, and
                    // anything else gives None.
                    if (decrypted[5] == "2")
                        lic.ServerAddOn = SERVER_ADDON.Both;
                    else if (decrypted[5] == "1")
                        lic.ServerAddOn = SERVER_ADDON.Remote;
                    else
                        lic.ServerAddOn = SERVER_ADDON.None;
                    lic.Scan();
                    Utils.LogWrite(LogEventType.Information, "Boot (RescanKeyFile) - 16");
                    return lic;
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Information, "Boot (RescanKeyFile) - 17 " + ex.Message);
            }
            Utils.LogWrite(LogEventType.Information, "Boot (RescanKeyFile) - 18 - End");
            return null;
        }

        /// <summary>
        /// Rebuilds Licenses from disk. If defaultPath names an existing file that parses and is
        /// still Available after the expiry check, the method returns at once with only that
        /// licence. Otherwise it also scans the licence folder and collects every other file that
        /// parses. The folder lookup runs outside the try block, so an exception from it reaches
        /// the caller.
        /// </summary>
        public IList<License> RescanAllKeyFile(string defaultPath = "")
        {
            Utils.LogWrite(LogEventType.Information, "Boot (RescanAllKeyFile) - 01 - Start");
            string file_path = Utils.GetLicenseFolder();
            try
            {
                Utils.LogWrite(LogEventType.Information, "Boot (RescanAllKeyFile) - 02");
                Licenses.Clear();
                if (defaultPath.Length > 0 && File.Exists(defaultPath))
                {
                    Utils.LogWrite(LogEventType.Information, "Boot (RescanAllKeyFile) - 03");
                    License license = RescanKeyFile(defaultPath);
                    Utils.LogWrite(LogEventType.Information, "Boot (RescanAllKeyFile) - 04");
                    if (license != null)
                    {
                        Utils.LogWrite(LogEventType.Information, "Boot (RescanAllKeyFile) - 05");
                        // Only licences still marked Available are downgraded when past their end.
                        // Maintenance subscriptions become Ended and every other type becomes
                        // Expired. A status already set by Scan is kept.
                        if (license.IsExpired() && license.LicenseStatus == LICENSE_STATUS.Available)
                        {
                            Utils.LogWrite(LogEventType.Information, "Boot (RescanAllKeyFile) - 06");
                            if (license.SubscriptionType == SUBSCRIPTION_TYPE.Maintenance)
                                license.LicenseStatus = LICENSE_STATUS.Ended;
                            else
                                license.LicenseStatus = LICENSE_STATUS.Expired;
                        }
                        // A default licence that is not Available is still kept in the list, and
                        // the folder scan then adds the rest.
                        Licenses.Add(license);
                        Utils.LogWrite(LogEventType.Information, "Boot (RescanAllKeyFile) - 07");
                        if (license.LicenseStatus == LICENSE_STATUS.Available)
                        {
                            Utils.LogWrite(LogEventType.Information, "Boot (RescanAllKeyFile) - 08");
                            return Licenses;
                        }
                        else
                        {
                            Utils.LogWrite(LogEventType.Information, "Boot (RescanAllKeyFile) - 09");
                        }
                    }
                }
                Utils.LogWrite(LogEventType.Information, "Boot (RescanAllKeyFile) - 10");
                // GetFiles also renames "Lic-*.xml" files on disk, so a rescan can change the
                // folder contents.
                List<string> allFiles = new List<string>(GetFiles(file_path, "*.key|*.xml", SearchOption.TopDirectoryOnly));
                if (allFiles.Count == 0)
                {
                    Utils.LogWrite(LogEventType.Information, "Boot (RescanAllKeyFile) -  KeyFiles NOT Found!");
                }

                foreach (string licFile in allFiles)
                {
                    // Files whose name starts with "LAN-" are never loaded by this scan.
                    if (System.IO.Path.GetFileName(licFile).StartsWith("LAN-"))
                    {
                        continue;
                    }

                    Utils.LogWrite(LogEventType.Information, "Boot (RescanAllKeyFile) - 11");
                    // This is an exact string comparison. The default file is only skipped when
                    // defaultPath is spelled the same way GetFiles returns the path; otherwise it
                    // is parsed and added a second time.
                    if (licFile == defaultPath)
                    {
                        continue;
                    }

                    License license = RescanKeyFile(licFile);
                    if (license != null)
                    {
                        Utils.LogWrite(LogEventType.Information, "Boot (RescanAllKeyFile) - 12");
                        if (license.IsExpired() && license.LicenseStatus == LICENSE_STATUS.Available)
                        {
                            Utils.LogWrite(LogEventType.Information, "Boot (RescanAllKeyFile) - 13");
                            if (license.SubscriptionType == SUBSCRIPTION_TYPE.Maintenance)
                                license.LicenseStatus = LICENSE_STATUS.Ended;
                            else
                                license.LicenseStatus = LICENSE_STATUS.Expired;
                        }
                        Licenses.Add(license);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the folder scan, but the licences collected so far are kept
                // and are still sorted below.
                Utils.LogWrite(LogEventType.Information, "Boot (RescanAllKeyFile) - Exception: " + ex.Message);
            }

            Utils.LogWrite(LogEventType.Information, "Boot (RescanAllKeyFile) - 15");
            // Sorts by the integer value of DeviceType, lowest first. List.Sort is not stable, so
            // licences with the same device type can come back in any order.
            Licenses.Sort((x, y) => x.DeviceType == y.DeviceType ? 0 : ((int)x.DeviceType > (int)y.DeviceType ? 1 : -1));

            Utils.LogWrite(LogEventType.Information, "Boot (RescanAllKeyFile) - 16 - End<<<<<<<");
            return Licenses;
        }

        /// <summary>
        /// Builds a new list rather than touching Licenses, holding only the USB and iLok keys from
        /// the licence folder. Any exception ends the scan silently, and the partial list is sorted
        /// and returned.
        /// </summary>
        public List<License> ScanOnlyUSBLicense()
        {
            List<License> licenses = new List<License>();
            string file_path = Utils.GetLicenseFolder();
            try
            {
                foreach (string file in GetFiles(file_path, "*.key|*.xml", SearchOption.TopDirectoryOnly))
                {
                    License license = ScanUSBLicenseFile(file);
                    if (license == null)
                        continue;
                    if (license.IsExpired() && license.LicenseStatus == LICENSE_STATUS.Available)
                    {
                        // The expiry mapping is the reverse of RescanAllKeyFile's. Here Terminal
                        // subscriptions become Expired and every other type becomes Ended.
                        if (license.SubscriptionType == SUBSCRIPTION_TYPE.Terminal)
                            license.LicenseStatus = LICENSE_STATUS.Expired;
                        else
                            license.LicenseStatus = LICENSE_STATUS.Ended;
                    }
                    licenses.Add(license);
                }
            }
            catch (Exception)
            {
            }
            licenses.Sort((x, y) => x.DeviceType == y.DeviceType ? 0 : ((int)x.DeviceType > (int)y.DeviceType ? 1 : -1));
            return licenses;
        }

        /// <summary>
        /// A reduced form of RescanKeyFile that returns a licence only for USB and iLok keys.
        /// System, Cloud and any other type return null, as does any exception. UserID is not set
        /// here.
        /// </summary>
        public License ScanUSBLicenseFile(string licPath)
        {
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(licPath);
                XmlNodeList nodeList = xmlDoc.SelectNodes("/User");
                if (nodeList.Count == 0)
                    return null;
                XmlNode userNode = nodeList[0];
                if (Convert.ToString(userNode["DeviceType"].InnerText) == "USB")
                {
                    UsbLicense lic = new UsbLicense();
                    string[] decrypted = RSACrypto.Decrypt(userNode["Key"].InnerText).Split(':');
                    lic.Version = License.GetVersionFromNumber(decrypted[1]);
                    lic.LicenseID = userNode["LicenseID"].InnerText;
                    lic.License_Key = userNode["Key"].InnerText;
                    lic.LicensePath = licPath;
                    lic.DeviceSerial = decrypted[2].Replace("/", "");
                    lic.SubscriptionType = License.GetSubscriptionType(decrypted[3]);
                    // Unlike RescanKeyFile, the end date is not extended by 23.9 hours, so the
                    // licence ends at midnight at the start of that day.
                    lic.SubscriptionEnd = DateTime.ParseExact(decrypted[4], "MM-dd-yyyy", CultureInfo.InvariantCulture);
                    lic.ServerAddOn = (decrypted[5] == "NO" ? SERVER_ADDON.None : (decrypted[5] == "YES" ? SERVER_ADDON.Remote : SERVER_ADDON.Both));
                    lic.Scan();
                    return lic;
                }
                else if (Convert.ToString(userNode["DeviceType"].InnerText) == "System")
                {
                    return null;
                }
                else if (Convert.ToString(userNode["DeviceType"].InnerText) == "iLok")
                {
                    iLokLicense lic = new iLokLicense();
                    string[] decrypted = RSACrypto.Decrypt(userNode["Key"].InnerText).Split(':');
                    lic.License_Key = userNode["Key"].InnerText;
                    lic.Version = License.GetVersionFromNumber(decrypted[1]);
                    lic.LicenseID = userNode["LicenseID"].InnerText;
                    lic.LicensePath = licPath;
                    lic.DeviceSerial = decrypted[2].Replace("/", "");
                    lic.SubscriptionType = License.GetSubscriptionType(decrypted[3]);
                    lic.SubscriptionEnd = DateTime.ParseExact(decrypted[4], "MM-dd-yyyy", CultureInfo.InvariantCulture);
                    lic.ServerAddOn = (decrypted[5] == "NO" ? SERVER_ADDON.None : (decrypted[5] == "YES" ? SERVER_ADDON.Remote : SERVER_ADDON.Both));
                    lic.Scan();
                    return lic;
                }
                else if (Convert.ToString(userNode["DeviceType"].InnerText) == "Cloud")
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
        /// Looks under a "ElveZo" folder on the drive, including subfolders. A licence counts as
        /// Available only when its decrypted serial equals the given serial; otherwise it is
        /// DeviceMissing.
        /// </summary>
        public List<License> ScanKeyFileOnUSB(string path,string serial)
        {
            List<License> licenses = new List<License>();
            string file_path = System.IO.Path.Combine(path, "ElveZo");
            if (Directory.Exists(file_path) == false)
                return licenses;
            // Only ".key" files are read here. "Lic-*.xml" files are neither renamed nor loaded.
            string[] files = Directory.GetFiles(file_path, "*.key", SearchOption.AllDirectories);
            if (files.Length == 0)
                return licenses;
            // There is no try block in this loop, so an unreadable file, a missing element or a
            // failed decrypt ends the whole scan with an exception to the caller.
            foreach (string licPath in files)
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(licPath);
                XmlNodeList nodeList = xmlDoc.SelectNodes("/User");
                if (nodeList.Count == 0)
                    continue;
                XmlNode userNode = nodeList[0];
                // Only USB and iLok keys are collected. Any other DeviceType is skipped.
                if (Convert.ToString(userNode["DeviceType"].InnerText) == "USB")
                {
                    UsbLicense lic = new UsbLicense();
                    string[] decrypted = RSACrypto.Decrypt(userNode["Key"].InnerText).Split(':');
                    lic.Version = License.GetVersionFromNumber(decrypted[1]);
                    lic.LicensePath = licPath;
                    lic.DeviceSerial = decrypted[2].Replace("/", "");
                    lic.SubscriptionType = License.GetSubscriptionType(decrypted[3]);
                    lic.SubscriptionEnd = DateTime.ParseExact(decrypted[4], "MM-dd-yyyy", CultureInfo.InvariantCulture);
                    lic.ServerAddOn = (decrypted[5] == "NO" ? SERVER_ADDON.None : (decrypted[5] == "YES" ? SERVER_ADDON.Remote : SERVER_ADDON.Both));
                    // The status is set here and Scan is never called. The comparison is ordinal
                    // and case-sensitive, made after the '/' characters have been stripped.
                    if (lic.DeviceSerial == serial)
                        lic.LicenseStatus = LICENSE_STATUS.Available;
                    else
                        lic.LicenseStatus = LICENSE_STATUS.DeviceMissing;
                    licenses.Add(lic);
                }
                else if (Convert.ToString(userNode["DeviceType"].InnerText) == "iLok")
                {
                    iLokLicense lic = new iLokLicense();
                    string[] decrypted = RSACrypto.Decrypt(userNode["Key"].InnerText).Split(':');
                    lic.Version = License.GetVersionFromNumber(decrypted[1]);
                    lic.LicensePath = licPath;
                    lic.DeviceSerial = decrypted[2].Replace("/", "");
                    lic.SubscriptionType = License.GetSubscriptionType(decrypted[3]);
                    lic.SubscriptionEnd = DateTime.ParseExact(decrypted[4], "MM-dd-yyyy", CultureInfo.InvariantCulture);
                    lic.ServerAddOn = (decrypted[5] == "NO" ? SERVER_ADDON.None : (decrypted[5] == "YES" ? SERVER_ADDON.Remote : SERVER_ADDON.Both));
                    if (lic.DeviceSerial == serial)
                        lic.LicenseStatus = LICENSE_STATUS.Available;
                    else
                        lic.LicenseStatus = LICENSE_STATUS.DeviceMissing;
                    licenses.Add(lic);
                }
            }
            return licenses;
        }
    }
}

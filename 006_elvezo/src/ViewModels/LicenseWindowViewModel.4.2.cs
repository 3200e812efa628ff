/*
 * Decides whether the current license has been revoked and pushes the license state into the main
 * window and the log. The first check posts the license identity to a server and saves any
 * positive verdict in a small per-user isolated-storage file for offline reuse. The second
 * downloads a whole list, stores it encrypted with a key derived from the MAC address, and matches
 * the license search string. Both checks limit network calls to one per 24 hours using the shared
 * LastKillDate option. The display methods run on the UI thread, set labels and flags on
 * MainWindowViewModel and NodeTreeViewModel, then log those labels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using System.Xml.Linq;
using Avalonia.Media;
using elvezo.Helper;
using elvezo.License;
using elvezo.Models;
using elvezo.ViewModels.Tools;
using Newtonsoft.Json.Linq;
using ReactiveUI;

namespace elvezo.ViewModels;

public partial class LicenseWindowViewModel : ReactiveObject
{
    /// <summary>
    /// Returns true only when the license is found on the kill list, either from the server reply
    /// or from the locally stored verdict. Every failure path is logged and falls through to false,
    /// so errors never count as a kill.
    /// </summary>
    private async Task<bool> CheckKillList(LicenseViewModel license, bool isForceTest = false)
    {
        Utils.LogWrite(LogEventType.Info, "CheckingKillList Start>>>>");

        // Both tick counts become hours on the same scale, and a gap of more than 24 hours makes
        // the check due. For example, a LastKillDate of 0 gives a gap of hundreds of thousands of
        // hours, so isExpired is true.
        var nowSpan = TimeSpan.FromTicks(DateTime.Now.Ticks);
        var lastSpan = TimeSpan.FromTicks(elvezoOptions.Instance.MainOption.LastKillDate);
        var isExpired = nowSpan.TotalHours - lastSpan.TotalHours > 24;
        var isInternet = await Utils.CheckInternetAsync();

        // There are three outcomes: an online check when one is due and the network is up, a local
        // file check when one is due but the network is down, and otherwise a skip that returns
        // false.
        if ((isForceTest || isExpired) && isInternet)
        {
            try
            {
                Utils.LogWrite(LogEventType.Info, "Checking Online KillList...");

                var url = "https://licensing.example/wp-json/license/checkkilllist";

                // These four form fields identify the license and device to the server. They are
                // sent URL-encoded in the POST body.
                var data = new List<KeyValuePair<string, string>>
                {
                    new("licenses_id", license.GetLicense().LicenseID),
                    new("search_string", license.GetLicense().SearchString),
                    new("device_type", license.GetLicense().DeviceType.ToString()),
                    new("device_serial", license.GetLicense().DeviceSerial)
                };

                var client = new HttpClient(new HttpClientHandler());

                var response = await client.PostAsync(url, new FormUrlEncodedContent(data));
                // A non-success HTTP status throws here. The outer catch then logs it and the
                // method returns false without updating LastKillDate, so the next call tries
                // again.
                response.EnsureSuccessStatusCode();

                var responseText = response.Content.ReadAsStringAsync().Result;
                try
                {
                    // The timestamp is updated before parsing, so a reply that cannot be parsed
                    // still postpones the next online check by 24 hours.
                    elvezoOptions.Instance.MainOption.LastKillDate = DateTime.Now.Ticks;
                    var jData = JObject.Parse(responseText);
                    var status = Convert.ToInt32(jData.GetValue("status"));
                    // Any status other than 200 skips the return below and reaches the final
                    // false, leaving the stored file unchanged.
                    if (status == 200)
                    {
                        var isKill = Convert.ToBoolean(jData.GetValue("iskilled"));
                        // A kill verdict saves the license id, type and serial so the offline
                        // branch can reproduce it. A non-kill overwrites the file with three empty
                        // lines, which the offline branch treats as no kill.
                        if (isKill)
                            WriteStoreData(license.GetLicense().LicenseID, license.GetLicense().DeviceType.ToString(), license.GetLicense().DeviceSerial);
                        else WriteStoreData("", "", "");

                        Utils.LogWrite(LogEventType.Info, "Checking KillList Finished");
                        return isKill;
                    }
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Error, ex.Message);
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }
        else if ((isForceTest || isExpired) && !isInternet)
        {
            Utils.LogWrite(LogEventType.Info, "Checking Local KillList...");

            try
            {
                // The offline check also resets the 24-hour timer, so a later online check waits a
                // full day even though only local data was consulted.
                elvezoOptions.Instance.MainOption.LastKillDate = DateTime.Now.Ticks;
                var (licenseId, deviceStype, deviceSerial) = ReadStoreData();
                // A kill requires all three stored values to be non-empty and to equal the current
                // license id, device type and serial exactly (case-sensitive string equality). A
                // file cleared earlier with empty strings therefore yields false.
                if (licenseId != "" && deviceStype != "" && deviceSerial != "" && license.GetLicense().LicenseID == licenseId)
                    if (license.GetLicense().DeviceType.ToString() == deviceStype && license.GetLicense().DeviceSerial == deviceSerial)
                    {
                        Utils.LogWrite(LogEventType.Info, "Checking KillList Finished");
                        return true;
                    }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }
        else
        {
            Utils.LogWrite(LogEventType.Info, "Skip KillList Check!");
        }

        Utils.LogWrite(LogEventType.Info, "Checking KillList Finished");
        return false;
    }

    /// <summary>
    /// Returns (licenseId, deviceType, deviceSerial) in the same line order that WriteStoreData
    /// writes. A missing file, or a file with fewer than three lines, produces empty strings for
    /// the missing values.
    /// </summary>
    private (string, string, string) ReadStoreData()
    {
        using (var isf = IsolatedStorageFile.GetUserStoreForAssembly())
        {
            if (!isf.FileExists("store.dat"))
                return ("", "", "");

            using (var stream = new IsolatedStorageFileStream("store.dat", FileMode.Open, isf))
            {
                using (var reader = new StreamReader(stream))
                {
                    var licenseId = reader.ReadLine() ?? "";
                    var deviceStype = reader.ReadLine() ?? "";
                    var deviceSerial = reader.ReadLine() ?? "";
                    return (licenseId, deviceStype, deviceSerial);
                }
            }
        }
    }

    /// <summary>
    /// FileMode.Create truncates any existing file, so each call replaces all three lines.
    /// Disposing the writer on return flushes the text to storage.
    /// </summary>
    private void WriteStoreData(string licenseId, string deviceType, string deviceSerial)
    {
        using (var isf = IsolatedStorageFile.GetUserStoreForAssembly())
        {
            using (var stream = new IsolatedStorageFileStream("store.dat", FileMode.Create, isf))
            {
                using (var writer = new StreamWriter(stream))
                {
                    writer.WriteLine(licenseId);
                    writer.WriteLine(deviceType);
                    writer.WriteLine(deviceSerial);
                    return;
                }
            }
        }
    }


    /// <summary>
    /// A second kill check that matches on SearchString instead of license id. It returns true, and
    /// sets LicenseStatus to Killed, when any User element has a SearchString equal to the
    /// license's (ignoring case) and Enable equal to "1". Any exception, including in the online
    /// step, is logged and gives false.
    /// </summary>
    private async Task<bool> CheckKillList2(LicenseViewModel license, bool isForceTest = false)
    {
        Utils.LogWrite(LogEventType.Info, "CheckingKillList Start>>>>");

        var checkResult = false;

        try
        {
            var unserDir = IsolatedStorageFile.GetStore(IsolatedStorageScope.User | IsolatedStorageScope.Assembly, null, null);
            var nowSpan = TimeSpan.FromTicks(DateTime.Now.Ticks);
            var lastSpan = TimeSpan.FromTicks(elvezoOptions.Instance.MainOption.LastKillDate);
            var isInternet = await Utils.CheckInternetAsync();
            // If the cached list file is missing, an online fetch is forced even when the 24-hour
            // interval has not passed.
            var isUserDir = unserDir.FileExists("elvezo_data0.xml");
            var isExpired = nowSpan.TotalHours - lastSpan.TotalHours > 24;
            var isOnline = false;

            // The list is fetched only when connected and when it is due, has no cache, or is
            // forced. Otherwise the cached copy is used below.
            if (isInternet)
                if (isExpired || !isUserDir || isForceTest)
                {
                    Utils.LogWrite(LogEventType.Info, "Checking Online KillList...");

                    var url = "https://licensing.example/wp-json/license/getkilllist";

                    // 핸들러를 생성하고 프록시 미사용 설정
                    var handler = new HttpClientHandler();
                    // With the proxy cleared and disabled, the request goes straight to the server
                    // and ignores any system proxy setting.
                    handler.Proxy = null;
                    handler.UseProxy = false;

                    // 위 핸들러를 이용해 HttpClient 생성
                    var httpClient = new HttpClient(handler);
                    var task = httpClient.GetStringAsync(url);
                    var xmlString = task.Result;

                    // 원하는 부분만 추출
                    var cropedString = xmlString.Substring(8, xmlString.Length - 8 - 2);
                    // The Substring above dropped the first 8 and last 2 characters. For example,
                    // a 50-character reply keeps the 40 characters starting at index 8, and a
                    // reply shorter than 10 characters throws and is caught, giving false. This
                    // line then removes every backslash and puts a line break between adjacent
                    // tags.
                    cropedString = cropedString.Replace("\\", "").Replace("><", ">" + Environment.NewLine + "<");

                    // 데이터를 암호화하여 저장
                    var encrString = Encryption.EncryptWithEncryptedString(cropedString, Utils.GetMACAddress());
                    // The cached copy holds the encrypted form, keyed by the MAC address. The
                    // plain text is kept only in memory for matching.
                    var buff = Encoding.UTF8.GetBytes(encrString);
                    using (var ms = new MemoryStream(buff))
                    {
                        using (var stream = new IsolatedStorageFileStream("elvezo_data0.xml", FileMode.OpenOrCreate, unserDir))
                        {
                            // OpenOrCreate keeps any existing content, so truncating to zero stops
                            // a shorter new list from leaving old trailing bytes in the file.
                            stream.SetLength(0);

                            var bytes = ms.ToArray();
                            stream.Write(bytes, 0, bytes.Length);
                            // The timestamp is set after the cache is written but before the XML
                            // is parsed, so a parse failure still postpones the next fetch.
                            elvezoOptions.Instance.MainOption.LastKillDate = DateTime.Now.Ticks;

                            var buff1 = Encoding.UTF8.GetBytes(cropedString);
                            using (var ms1 = new MemoryStream(buff1))
                            {
                                // The plain cropped text is parsed, not the encrypted bytes. A
                                // User element without a SearchString or Enable child throws, and
                                // the outer catch turns that into false.
                                var doc = XDocument.Load(ms1);
                                var isKilled = doc.Descendants("User")
                                    .Where(x => x.Element("SearchString").Value.ToString().ToLower().Equals(license.GetLicense().SearchString.ToLower()) &&
                                                x.Element("Enable").Value.Equals("1"))
                                    .Any();
                                // This marks the online result as final whether or not the license
                                // matched, so the local branch below is skipped.
                                isOnline = true;
                                if (isKilled)
                                {
                                    license.GetLicense().LicenseStatus = LICENSE_STATUS.Killed;
                                    checkResult = true;
                                }

                                Utils.LogWrite(LogEventType.Info, "Checking Online KillList Finished");
                            }
                        }
                    }
                }

            // The cached copy is read only when no online fetch was attempted. An exception during
            // the fetch goes straight to the catch and never reaches this branch.
            if (!isOnline && unserDir.FileExists("elvezo_data0.xml"))
            {
                Utils.LogWrite(LogEventType.Info, "Checking Local KillList...");

                using (var stream =
                       new IsolatedStorageFileStream("elvezo_data0.xml", FileMode.Open, unserDir))
                {
                    var reader = new StreamReader(stream);
                    var encryptedContents = reader.ReadToEnd();
                    // The "Encrypted - " marker is added when the stored text lacks it, so
                    // DecryptWithAvailableKey always receives the marked form.
                    if (!encryptedContents.StartsWith("Encrypted -"))
                        encryptedContents = "Encrypted - " + encryptedContents;

                    // If decryption fails, the exception reaches the outer catch and the method
                    // returns false.
                    var contents = Encryption.DecryptWithAvailableKey(encryptedContents);

                    var buff1 = Encoding.UTF8.GetBytes(contents);
                    using (var ms1 = new MemoryStream(buff1))
                    {
                        var doc = XDocument.Load(ms1);
                        var isKilled = doc.Descendants("User")
                            .Where(x => x.Element("SearchString").Value.ToString().ToLower().Equals(license.GetLicense().SearchString.ToLower()) &&
                                        x.Element("Enable").Value.Equals("1"))
                            .Any();
                        if (isKilled)
                        {
                            license.GetLicense().LicenseStatus = LICENSE_STATUS.Killed;
                            checkResult = true;
                        }

                        Utils.LogWrite(LogEventType.Info, "Checking Local KillList Finished");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Utils.LogWrite(LogEventType.Error, ex.Message);
        }

        return checkResult;
    }


    /// <summary>
    /// Writes a block of license details to the log. isDebug sends every line through
    /// DeepLogWriteSimple. Otherwise UserLogWrite is used, except for the "Free Version" line,
    /// which uses DeepLogWriteSimple in both modes. The labels are read from MainWindowViewModel,
    /// so call this after they are set.
    /// </summary>
    public void WriteLicenseInfoToLogFile(bool isDebug = false)
    {
        if (!isDebug)
        {
            Utils.UserLogWrite(LogEventType.Info, "============= License Info =================");

            if (ActivatedLicense == null)
            {
                Utils.DeepLogWriteSimple("Free Version");
            }
            else
            {
                Utils.UserLogWrite(LogEventType.Info, MainWindowViewModel.Instance.LicenseLabel2);
                Utils.UserLogWrite(LogEventType.Info, MainWindowViewModel.Instance.LicenseLabel3);
                Utils.UserLogWrite(LogEventType.Info, MainWindowViewModel.Instance.LicenseLabel4);
                Utils.UserLogWrite(LogEventType.Info, "Device Type: " + ActivatedLicense.Type);
                Utils.UserLogWrite(LogEventType.Info, "Serial Number: " + ActivatedLicense.Serial);
                Utils.UserLogWrite(LogEventType.Info, "Server AddOn: " + ActivatedLicense.GetLicense().ServerAddOn);
            }

            Utils.UserLogWrite(LogEventType.Info, "============================================");
        }
        else
        {
            Utils.DeepLogWriteSimple("============= License Info =================");

            if (ActivatedLicense == null)
            {
                Utils.DeepLogWriteSimple("Free Version");
            }
            else
            {
                Utils.DeepLogWriteSimple(MainWindowViewModel.Instance.LicenseLabel2);
                Utils.DeepLogWriteSimple(MainWindowViewModel.Instance.LicenseLabel3);
                Utils.DeepLogWriteSimple(MainWindowViewModel.Instance.LicenseLabel4);
                Utils.DeepLogWriteSimple("Device Type: " + ActivatedLicense.Type);
                Utils.DeepLogWriteSimple("Serial Number: " + ActivatedLicense.Serial);
                Utils.DeepLogWriteSimple("Server AddOn: " + ActivatedLicense.GetLicense().ServerAddOn);
            }

            Utils.DeepLogWriteSimple("============================================");
        }
    }

    /// <summary>
    /// Deletes every file in the Documents "Licenses" folder whose name contains "trial", ignoring
    /// case. A file that fails to delete is logged as a warning and the loop continues. The outer
    /// catch covers errors while listing the folder.
    /// </summary>
    private void CleanUpTrialLicenseFiles()
    {
        try
        {
            var licDir = Path.Combine(Utils.GetDocumentFolder(), "Licenses");
            if (Directory.Exists(licDir))
            {
                var trialFiles = Directory.GetFiles(licDir)
                    .Where(f => Path.GetFileName(f).ToLower().Contains("trial"));

                foreach (var file in trialFiles)
                {
                    try
                    {
                        // This re-check skips files that disappeared after the directory listing
                        // was taken.
                        if (File.Exists(file))
                        {
                            File.Delete(file);
                            Utils.LogWrite(LogEventType.Info, $"Deleted trial license file: {file}");
                        }
                    }
                    catch (Exception ex)
                    {
                        Utils.LogWrite(LogEventType.Warning, $"Failed to delete trial license file {file}: {ex.Message}");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Utils.LogWrite(LogEventType.Error, $"Error cleaning up trial licenses: {ex.Message}");
        }
    }

    /// <summary>
    /// Sets LicenseLabel5 from the add-on type; any other value clears the label. ActivatedLicense
    /// must be non-null.
    /// </summary>
    private void UpdateServerAddonInfo()
    {
        if (ActivatedLicense.GetLicense().ServerAddOn == SERVER_ADDON.RemoteAddon)
        {
            MainWindowViewModel.Instance.LicenseLabel5 = "Remote DB Addon";
        }
        else if (ActivatedLicense.GetLicense().ServerAddOn == SERVER_ADDON.ServerAddon)
        {
            MainWindowViewModel.Instance.LicenseLabel5 = "Server DB Addon";
        }
        else
        {
            MainWindowViewModel.Instance.LicenseLabel5 = "";
        }
    }

    private void ShowLicenseInfo(License.License license)
    {
        // All view-model updates run in one action scheduled on the UI thread, so the log call at
        // the end sees the labels this action has just set.
        RxApp.MainThreadScheduler.Schedule(() =>
        {
            var buildDate = Utils.GetBuildDate();
            // Paid licenses take this branch, which also deletes leftover trial license files.
            if (license is not TrialLicense && license is not FreeLicense)
            {
                // Clean up trial licenses when real license is detected
                CleanUpTrialLicenseFiles();

                // Perpetual licenses are checked in this order. First, a build date later than
                // SubscriptionEnd means "too old" and offers an extension. Next, an end date
                // already past means support ended, and the three node groups are marked expired.
                // Otherwise updates are still active and the node groups are re-enabled.
                if (license.SubscriptionType == SUBSCRIPTION_TYPE.perpetual)
                    if (buildDate > license.SubscriptionEnd)
                    {
                        MainWindowViewModel.Instance.LicenseLabel2 = "License Too Old";
                        MainWindowViewModel.Instance.LicenseLabel3 = "Use an Older BH Version";
                        MainWindowViewModel.Instance.LicenseLabel4 = "OR 'Extend' the License";
                        UpdateServerAddonInfo();
                        MainWindowViewModel.Instance.LicenseForeground = new SolidColorBrush(Color.FromUInt32(0xffd0c09a));
                        MainWindowViewModel.Instance.IsVisibleExtendNow = true;
                    }
                    else if (license.SubscriptionEnd < DateTime.Now)
                    {
                        NodeTreeViewModel.Instance.CloudPacks.IsExpired = true;
                        NodeTreeViewModel.Instance.Stores.IsExpired = true;
                        NodeTreeViewModel.Instance.PSELibrary.IsExpired = true;
                        MainWindowViewModel.Instance.LicenseLabel2 = "Perpetual License";
                        MainWindowViewModel.Instance.LicenseLabel3 = "Support and Streaming Ended";
                        MainWindowViewModel.Instance.LicenseLabel4 = license.SubscriptionEndString;
                        UpdateServerAddonInfo();
                        MainWindowViewModel.Instance.LicenseForeground = new SolidColorBrush(Color.FromUInt32(0xffd0c09a));
                        MainWindowViewModel.Instance.IsVisibleExtendNow = true;
                    }
                    else
                    {
                        NodeTreeViewModel.Instance.CloudPacks.IsExpired = false;
                        NodeTreeViewModel.Instance.Stores.IsExpired = false;
                        NodeTreeViewModel.Instance.PSELibrary.IsExpired = false;
                        MainWindowViewModel.Instance.LicenseLabel2 = "Perpetual License";
                        MainWindowViewModel.Instance.LicenseLabel3 = "Updates Active until";
                        MainWindowViewModel.Instance.LicenseLabel4 = license.SubscriptionEndString;
                        UpdateServerAddonInfo();
                        MainWindowViewModel.Instance.LicenseForeground = new SolidColorBrush(Color.FromUInt32(0xffb3b6a9));
                        MainWindowViewModel.Instance.IsVisibleExtend = true;
                    }
                else if (license.SubscriptionType == SUBSCRIPTION_TYPE.subscription)
                {
                    // Days is truncated toward zero. For example, 1.9 days left shows "1 day", and
                    // 0.5 days past the end also gives 0, which still shows as active with "0
                    // day". Only from a full day past the end does days become negative and show
                    // Expired.
                    var timeSpan = license.SubscriptionEnd.Subtract(DateTime.Now);
                    var days = timeSpan.Days;
                    if (days >= 0)
                    {
                        MainWindowViewModel.Instance.LicenseLabel2 = "Subscription License";
                        MainWindowViewModel.Instance.LicenseLabel3 = "Expiration: " + license.SubscriptionEndString;
                        MainWindowViewModel.Instance.LicenseLabel4 = "Days Remaining: " + days + (days > 1 ? " days" : " day");
                        UpdateServerAddonInfo();
                        MainWindowViewModel.Instance.LicenseForeground = new SolidColorBrush(Color.FromUInt32(0xffb3b6a9));
                        MainWindowViewModel.Instance.IsVisibleExtend = true;
                    }
                    else
                    {
                        MainWindowViewModel.Instance.LicenseLabel2 = "Subscription License";
                        MainWindowViewModel.Instance.LicenseLabel3 = "Expired!";
                        MainWindowViewModel.Instance.LicenseLabel4 = "Expiration: " + license.SubscriptionEndString;
                        UpdateServerAddonInfo();
                        MainWindowViewModel.Instance.LicenseForeground = new SolidColorBrush(Color.FromUInt32(0xffd0c09a));
                        MainWindowViewModel.Instance.IsVisibleBuyNow = true;
                    }
                }

                // For paid licenses the title is cleared and the demo marker hidden. IsEnded comes
                // from the license's own maintenance check.
                MainWindowViewModel.Instance.TitleInfo = "";
                MainWindowViewModel.Instance.IsVisibleDemoVersion = false;
                MainWindowViewModel.Instance.IsEnded = license.IsMaintenaceEnded();
            }
            else
            {
                if (license.SubscriptionType == SUBSCRIPTION_TYPE.trial)
                {
                    var timeSpan = license.SubscriptionEnd.Subtract(DateTime.Now);
                    var days = timeSpan.Days;
                    // For a TrialLicense, the parsed RemainDays replaces the computed days. If it
                    // does not parse, TryParse sets days to 0, not to the computed value.
                    if (license is TrialLicense trialLicense) int.TryParse(trialLicense.RemainDays, out days);

                    MainWindowViewModel.Instance.LicenseLabel1 = string.Format("build: {0} Trial", Utils.GetBuildDate().ToString("yyyy.MM.dd"));
                    MainWindowViewModel.Instance.LicenseLabel2 = "Trial Mode";
                    MainWindowViewModel.Instance.LicenseLabel3 = "Expiration: " + license.SubscriptionEndString;
                    MainWindowViewModel.Instance.LicenseLabel4 = "Days Remaining: " + days + (days > 1 ? " days" : " day");
                    MainWindowViewModel.Instance.LicenseLabel5 = "";
                    // The trial branch sets IsEnded only to true, so a value left over from an
                    // earlier call is not reset here.
                    if (days < 0) MainWindowViewModel.Instance.IsEnded = true;
                    MainWindowViewModel.Instance.IsVisibleDemoVersion = true;
                    MainWindowViewModel.Instance.LicenseForeground = new SolidColorBrush(Color.FromUInt32(0xffb3b6a9));
                    MainWindowViewModel.Instance.IsVisibleBuyNow = true;
                }
                else
                {
                    // Free licenses show a fixed placeholder user name and an upgrade prompt. A
                    // build date later than SubscriptionEnd marks the cloud packs, stores and
                    // library as expired and ends the session state.
                    MainWindowViewModel.Instance.UserName = "xxxxxxx";
                    MainWindowViewModel.Instance.LicenseLabel1 = string.Format("build: {0} FREE Edition", Utils.GetBuildDate().ToString("yyyy.MM.dd"));
                    MainWindowViewModel.Instance.LicenseLabel2 = "Support Only Available for 'Premium' Users";
                    if (buildDate > license.SubscriptionEnd)
                    {
                        MainWindowViewModel.Instance.LicenseLabel3 = "CloudPacks Ended";
                        NodeTreeViewModel.Instance.CloudPacks.IsExpired = true;
                        NodeTreeViewModel.Instance.Stores.IsExpired = true;
                        NodeTreeViewModel.Instance.PSELibrary.IsExpired = true;
                        MainWindowViewModel.Instance.IsEnded = true;
                        MainWindowViewModel.Instance.LicenseForeground = new SolidColorBrush(Color.FromUInt32(0xffd0c09a));
                    }
                    else
                    {
                        MainWindowViewModel.Instance.LicenseLabel3 = "CloudPacks Active until...";
                        NodeTreeViewModel.Instance.CloudPacks.IsExpired = false;
                        NodeTreeViewModel.Instance.Stores.IsExpired = false;
                        NodeTreeViewModel.Instance.PSELibrary.IsExpired = false;
                        MainWindowViewModel.Instance.IsEnded = false;
                        MainWindowViewModel.Instance.LicenseForeground = new SolidColorBrush(Color.FromUInt32(0xffb3b6a9));
                    }

                    MainWindowViewModel.Instance.LicenseLabel4 = license.SubscriptionEndString;
                    MainWindowViewModel.Instance.LicenseLabel5 = "";
                    MainWindowViewModel.Instance.IsVisibleDemoVersion = false;
                    MainWindowViewModel.Instance.IsVisibleUpgradeNow = true;
                }
            }

            // This runs for every license kind, and the log is written inside the same scheduled
            // action after all labels are set.
            MainWindowViewModel.Instance.LicenseInfoButtonText = "View Licenses";
            WriteLicenseInfoToLogFile();
        });
    }

    /// <summary>
    /// Shows the remaining offline grace time on the UI thread. Whole hours and minutes are
    /// truncated and then rounded up by one. For example, 2.5 hours left gives "3 hours", 0.5 hours
    /// gives 0 hours and then "31 minutes", and 30 seconds gives "1 minute". Ten minutes past the
    /// end gives hours 0 and minutes -9, which shows "Cert. Expired!".
    /// </summary>
    private void ShowOfflineLicenseInfo(License.License license)
    {
        RxApp.MainThreadScheduler.Schedule(() =>
        {
            var timeSpan = license.GracePeriodEnd.Subtract(DateTime.Now);
            var hours = (int)timeSpan.TotalHours;
            var mins = (int)timeSpan.TotalMinutes;
            var remainTimeMessage = "";
            if (hours >= 1)
            {
                hours++;
                if (hours > 1)
                    remainTimeMessage = $"Cert. Expires in {hours} hours";
                else
                    remainTimeMessage = $"Cert. Expires in {hours} hour";
            }
            else
            {
                mins++;
                if (mins > 1)
                    remainTimeMessage = $"Cert. Expires in {mins} minutes";
                else if (mins == 1)
                    remainTimeMessage = $"Cert. Expires in {mins} minute";
                else
                    remainTimeMessage = "Cert. Expired!";
            }


            MainWindowViewModel.Instance.LicenseLabel2 = "License Server CheckIn Failed";
            MainWindowViewModel.Instance.LicenseLabel3 = "Using Offline Certificate";
            MainWindowViewModel.Instance.LicenseLabel4 = remainTimeMessage;
            MainWindowViewModel.Instance.LicenseLabel5 = "";
            MainWindowViewModel.Instance.LicenseInfoButtonText = "View Offline License";
            // This brush value is used only by the offline display, unlike the two brushes used in
            // ShowLicenseInfo.
            MainWindowViewModel.Instance.LicenseForeground = new SolidColorBrush(Color.FromUInt32(0xfff7da9b));

            WriteLicenseInfoToLogFile();
        });
    }
}

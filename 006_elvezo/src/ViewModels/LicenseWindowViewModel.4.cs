/*
 * Checks whether a license is on a kill list and publishes the license state to the main window's
 * view model. CheckKillList posts the license identity to a server at most once per 24 hours (or
 * when forced) and keeps the last answer in a three-line isolated-storage record, which it reads
 * when offline. CheckKillList2 instead downloads a whole list, caches a transformed copy in
 * isolated storage, and matches the license's SearchString against enabled User entries. Both
 * share LastKillDate in the main options as their throttle. ShowLicenseInfo runs on the UI
 * scheduler, sets labels, colours, buttons and expiry flags by license class and subscription
 * type, calls UpdateServerAddonInfo for paid licenses, and ends with WriteLicenseInfoToLogFile,
 * which reads back the labels it just set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net.Http;
using System.Reactive.Concurrency;
using System.Threading.Tasks;
using System.Xml.Linq;
using ReactiveUI;
using Avalonia.Media;
using Avalonia.Threading;
using elvezo.Helper;
using elvezo.License;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using elvezo.Models;
using elvezo.ViewModels.Options;
using elvezo.ViewModels.Tools;
using elvezo.Model.Services;

namespace elvezo.ViewModels;

public partial class LicenseWindowViewModel : ReactiveObject
{
    /// <summary>
    /// device혹은 searchstring이 있으면
    /// killlist에 등록된 라이선스인지 체크함.
    /// </summary>
    /// <param name="license"></param>
    /// <param name="isForceTest">강제로 테스트하려면 true</param>
    /// <returns>true:등록됨,false:등록안됨(또는 넷 연결실패 등)</returns>
    async Task<bool> CheckKillList(LicenseViewModel  license,bool isForceTest = false)
    {
        Utils.LogWrite(LogEventType.Debug,"CheckingKillList Start>>>>");

        // Both times are read as hours since DateTime ticks zero. A LastKillDate of 0 (never
        // checked) gives a huge difference, so isExpired is true; a check 30 hours ago gives 30 >
        // 24, so the check is due; one exactly 24 hours ago is not.
        TimeSpan nowSpan = TimeSpan.FromTicks(DateTime.Now.Ticks);
        TimeSpan lastSpan = TimeSpan.FromTicks(elvezoOptions.Instance.MainOption.LastKillDate);
        bool isExpired = ((nowSpan.TotalHours - lastSpan.TotalHours) > 24) ? true : false;
        // The connectivity probe picks the branch: the server query when online, the stored record
        // when offline, with the same due-or-forced condition for both.
        bool isinet = await Utils.CheckInternetAsync();


        //위 상황에서 인터넷이 연결되었고, forceTest이면 killList 체크함
        if((isForceTest || (isExpired)) && isinet)
        {
            // Any network, HTTP or body-read failure lands in the outer catch. It is logged,
            // LastKillDate is left unchanged so the next call retries, and the method falls
            // through to false.
            try
            {
                Utils.LogWrite(LogEventType.Debug, "Checking Online KillList...");

                string url = "https://licensing.example/wp-json/license/checkkilllist";
                
                // Sends the four license identity values as form fields. DeviceType is sent as its
                // enum ToString text, which is also the form WriteStoreData stores and the local
                // branch compares.
                List<KeyValuePair<string, string>> paramList = new List<KeyValuePair<string, string>>()
                {
                    new KeyValuePair<string, string>("licenses_id", license.GetLicense().LicenseID),
                    new KeyValuePair<string, string>("search_string", license.GetLicense().SearchString),
                    new KeyValuePair<string, string>("device_type", license.GetLicense().DeviceType.ToString()),
                    new KeyValuePair<string, string>("device_serial", license.GetLicense().DeviceSerial)
                };

                var httpClientHandler = new HttpClientHandler();
                HttpClient client = new HttpClient(httpClientHandler);

                HttpResponseMessage httpResponse = await client.PostAsync(url,new FormUrlEncodedContent(paramList));
                // A non-success status throws here into the outer catch, before LastKillDate is
                // touched.
                httpResponse.EnsureSuccessStatusCode();
                string response = httpResponse.Content.ReadAsStringAsync().Result;
                
                try{
                    // The timestamp is stamped before parsing. A malformed body or a status other
                    // than 200 therefore still suppresses the next online check for 24 hours.
                    elvezoOptions.Instance.MainOption.LastKillDate = DateTime.Now.Ticks;
                            
                    // Parse JSON response
                    var jsonResponse = JObject.Parse(response);
                    
                    // The JSON "status" field must convert to 200. Any other value skips the
                    // stored record and the method returns false.
                    int status = Convert.ToInt32(jsonResponse.GetValue("status"));
                    
                    if( status == 200) {
                        
                        bool isKilled = Convert.ToBoolean(jsonResponse.GetValue("iskilled"));

                        if (isKilled)
                        {
                            // Records the killed identity so that a later offline call can still
                            // answer true for this exact license, device type and serial.
                            WriteStoreData( license.GetLicense().LicenseID,license.GetLicense().DeviceType.ToString(), license.GetLicense().DeviceSerial);
                        }
                        else
                        {
                            // A clean answer writes three empty lines. The local branch treats
                            // that as "no record", so a license cleared by the server stops
                            // matching offline.
                            WriteStoreData("","","");
                        }
                        
                        Utils.LogWrite(LogEventType.Debug,"Checking KillList Finished");
                        
                        return isKilled;
                    }
                }
                catch (Exception e){
                    // Catches JSON parse and conversion errors, for example a missing or
                    // non-boolean "iskilled". The error is logged and the method ends with false.
                    Utils.LogWrite(LogEventType.Error,e.Message);
                }

            }
            catch (Exception e)
            {
                Utils.LogWrite(LogEventType.Error,e.Message);
            }
            
        }
        else if((isForceTest || (isExpired)) && !isinet)
        {
            // Offline and due: answers from the record the last online check left in isolated
            // storage.
            Utils.LogWrite(LogEventType.Debug, "Checking Local KillList...");
            try
            {
                // Stamped even offline, so after an offline check the server is not asked again
                // until 24 hours have passed.
                elvezoOptions.Instance.MainOption.LastKillDate = DateTime.Now.Ticks;
                var storeData = ReadStoreData();
                // All three stored values must be non-empty. A record cleared by
                // WriteStoreData("","","") or missing entirely reads back as three empty strings
                // and never matches.
                if (storeData.licenseId != "" && storeData.deviceType != "" && storeData.deviceSerial != "")
                {
                    // The license ID, device type text and serial must all match exactly and
                    // case-sensitively. For example, the same license on a different serial
                    // returns false.
                    if (license.GetLicense().LicenseID == storeData.licenseId)
                    {
                        if (license.GetLicense().DeviceType.ToString() == storeData.deviceType &&
                            license.GetLicense().DeviceSerial == storeData.deviceSerial)
                        {
                            Utils.LogWrite(LogEventType.Debug, "Checking KillList Finished");
                            return true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Utils.LogWrite(LogEventType.Error, e.Message);
            }
        }
        else
        {
            // Checked within the last 24 hours and not forced: neither the server nor the stored
            // record is consulted, and the result is false.
            Utils.LogWrite(LogEventType.Debug,"Skip KillList Check!");
        }

        Utils.LogWrite(LogEventType.Debug, "Checking KillList Finished");

        // Every path that did not return a definite kill, including errors, ends here with false.
        return false;
    }

    (string licenseId, string deviceType, string deviceSerial) ReadStoreData()
    {
        // Reads from the user-and-assembly isolated store, the same store WriteStoreData writes
        // to, so both see the same store.dat.
        using (var isolatedStorage = IsolatedStorageFile.GetUserStoreForAssembly())
        {
            if (!isolatedStorage.FileExists("store.dat"))
            {
                // A missing file returns the same empty triple as a cleared record, which the
                // caller treats as not killed.
                return ("", "", "");
            }

            using (var isoStream = new IsolatedStorageFileStream("store.dat", FileMode.Open, isolatedStorage))
            using (var reader = new StreamReader(isoStream))
            {
                // ReadLine returns null past the end of the file, so a short file still yields a
                // full triple. For example, a one-line file gives (line1, "", ""), which the
                // caller's non-empty check rejects.
                string line1 = reader.ReadLine() ?? "";
                string line2 = reader.ReadLine() ?? "";
                string line3 = reader.ReadLine() ?? "";

                return (line1, line2, line3);
            }
        }
    }

    /// <summary>
    /// Writes the record read by ReadStoreData, one value per line. The order here (ID, device
    /// type, serial) must stay the same as the order ReadStoreData reads in.
    /// </summary>
    void WriteStoreData(string licenseId, string deviceType, string deviceSerial)
    {
        using (var isolatedStorage = IsolatedStorageFile.GetUserStoreForAssembly())
        {
            // FileMode.Create truncates an existing store.dat, so each write fully replaces the
            // previous record.
            using (var isoStream = new IsolatedStorageFileStream("store.dat", FileMode.Create, isolatedStorage))
            using (var writer = new StreamWriter(isoStream))
            {
                writer.WriteLine(licenseId);
                writer.WriteLine(deviceType);
                writer.WriteLine(deviceSerial);
            }
        }
    }
    
    
    /// <summary>
    /// Returns true, and marks the license Killed, when an enabled User entry matches its
    /// SearchString. The kill list is cached in elvezo_data0.xml.
    /// </summary>
    async Task<bool> CheckKillList2(LicenseViewModel  license,bool isForceTest = false)
    {
        Utils.LogWrite(LogEventType.Debug,"CheckingKillList Start>>>>");

        // Only set true on a match. Any exception leaves it false, so failures read as "not
        // killed".
        bool checkResult = false;
        try
        {
            // The isolated store that holds the cached list file elvezo_data0.xml, used by both
            // the online and local paths below.
            var Store = IsolatedStorageFile.GetStore(IsolatedStorageScope.User | IsolatedStorageScope.Assembly, null, null);

            TimeSpan nowSpan = TimeSpan.FromTicks(DateTime.Now.Ticks);
            TimeSpan lastSpan = TimeSpan.FromTicks(elvezoOptions.Instance.MainOption.LastKillDate);
            
            bool isinet = await Utils.CheckInternetAsync();
            bool existXmlFile = Store.FileExists("elvezo_data0.xml");
            // Same 24-hour rule as CheckKillList. A zero LastKillDate always makes it true.
            bool checkDate = ((nowSpan.TotalHours - lastSpan.TotalHours) > 24) ? true : false;
            // Becomes true only after the online list has been fetched, cached and searched.
            // Otherwise the local cache is searched instead.
            bool finished = false;

            if (isinet)
            {
                // Online and either due, forced, or with no cached file yet. Otherwise, even when
                // online, the cached file is used.
                if (checkDate || !existXmlFile || isForceTest)
                {
                    Utils.LogWrite(LogEventType.Debug,"Checking Online KillList...");
                    string url = "https://licensing.example/wp-json/license/getkilllist";
                
                    using var client = new HttpClient(new HttpClientHandler(){
                        Proxy = null,
                        UseProxy = false
                    });
                    // The whole list is fetched synchronously. An HTTP failure throws to the outer
                    // catch, which also skips the local cache search for this call.
                    string response1 = client.GetStringAsync(url).Result;
                    // Drops the first 8 and the last 2 characters of the body. For example, a
                    // 110-character body keeps the 100 characters from index 8. A body shorter
                    // than 10 characters throws and is caught.
                    string response = response1.Substring(8, response1.Length - 8 - 2);
                    // Removes every backslash and puts a line break between adjacent tags. For
                    // example, "<a><b>" becomes "<a>", a newline, then "<b>".
                    response = response.Replace("\\","").Replace(@"><",">"+Environment.NewLine+"<");
                    // The cleaned text is transformed with a key derived from the machine's MAC
                    // address. This transformed text is what gets cached, while the search below
                    // uses the untransformed response.
                    string decrypt = Encryption.EncryptWithEncryptedString(response, Utils.GetMACAddress());
            
                    using (MemoryStream m = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(decrypt)))
                    {
                        {
                            // OpenOrCreate followed by SetLength(0) discards any previous cache
                            // content before the new bytes are written.
                            using (var stream = new IsolatedStorageFileStream("elvezo_data0.xml", FileMode.OpenOrCreate, Store))
                            {
                                stream.SetLength(0);
                                var bytes = m.ToArray();
                                stream.Write(bytes, 0, bytes.Length);

                                // Stamped after the cache write but before the XML is parsed. A
                                // parse failure after this point still holds off online fetching
                                // for 24 hours.
                                elvezoOptions.Instance.MainOption.LastKillDate = DateTime.Now.Ticks;

                                using (MemoryStream xmlStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(response)))
                                {
                                    // Matches any User element whose SearchString equals the
                                    // license's SearchString ignoring case (via ToLower) and whose
                                    // Enable text is exactly "1". A User with Enable "0" does not
                                    // count. A User without a SearchString element casts to null,
                                    // so ToLower throws and the outer catch returns false.
                                    bool check = XDocument.Load(xmlStream)
                                        .Descendants("User")
                                        .Where(x => ((string)x.Element("SearchString")).ToLower().Equals(license.GetLicense().SearchString.ToLower()) && ((string)x.Element("Enable")).Equals("1"))
                                        .Any();
                    
                                    // Prevents the local branch below from re-reading the file
                                    // just written.
                                    finished = true;
                                    if (check)
                                    {
                                        // This account has been marked as Killed
                                        license.GetLicense().LicenseStatus = LICENSE_STATUS.Killed;
                                        checkResult = true;
                                    }
                                    Utils.LogWrite(LogEventType.Debug,"Checking Online KillList Finished");
                                }
                            }
                        }
                
                    }

                }
            }
      
            // Reached when offline, when not due and a cache exists, or when the online path did
            // not finish. With no cached file and no internet, the result stays false.
            if ( !finished && Store.FileExists("elvezo_data0.xml"))
            {
                Utils.LogWrite(LogEventType.Debug, "Checking Local KillList...");
                using (var stream = new IsolatedStorageFileStream("elvezo_data0.xml", FileMode.Open, Store))
                {
                    string contents1 = new StreamReader(stream).ReadToEnd();
                    // After this check, the text always carries the "Encrypted -" prefix, whether
                    // the cached file had it or not.
                    if (!contents1.StartsWith("Encrypted -"))
                    {
                        // It's an early set up.
                        contents1 = "Encrypted - " + contents1;
                    }
                    // The decrypted text must be the same XML form the online path searched, or
                    // the Load below throws and the result is false.
                    string contents = elvezo.Helper.Encryption.DecryptWithAvailableKey(contents1);
                    using (MemoryStream xmlStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(contents)))
                    {
                        // Same predicate as the online search. Both must be changed together or
                        // online and offline answers will differ.
                        bool check = XDocument.Load(xmlStream)
                            .Descendants("User")
                            .Where(x => ((string)x.Element("SearchString")).ToLower().Equals(license.GetLicense().SearchString.ToLower()) && ((string)x.Element("Enable")).Equals("1"))
                            .Any();
                        if (check)
                        {
                            // This account has been marked as Killed
                            license.GetLicense().LicenseStatus = LICENSE_STATUS.Killed;
                            checkResult = true;
                        }
                        Utils.LogWrite(LogEventType.Debug,"Checking Local KillList Finished");
                    }
                }
            }
        }

        catch (Exception e)
        {
            Utils.LogWrite(LogEventType.Error,e.Message);
        }
        
        return checkResult;
    }   

    /// <summary>
    /// isDebug selects the sink: false writes through UserLogWrite at Debug level, and true writes
    /// through DeepLogWriteSimple.
    /// </summary>
    public void WriteLicenseInfoToLogFile(bool isDebug = false)
    {
        if (!isDebug)
        {
            Utils.UserLogWrite(LogEventType.Debug, "============= License Info =================");


            // A null ActivatedLicense is reported as the free version, and no labels are read.
            if (ActivatedLicense == null)
            {
                Utils.DeepLogWriteSimple("Free Version");
            }
            else
            {
                // These labels are whatever ShowLicenseInfo last set. ShowLicenseInfo calls this
                // method at its end, so they match the license just shown.
                Utils.UserLogWrite(LogEventType.Debug, MainWindowViewModel.Instance.LicenseLabel2);
                Utils.UserLogWrite(LogEventType.Debug, MainWindowViewModel.Instance.LicenseLabel3);
                Utils.UserLogWrite(LogEventType.Debug, MainWindowViewModel.Instance.LicenseLabel4);

                Utils.UserLogWrite(LogEventType.Debug, "Device Type: " + ActivatedLicense.Type);
                Utils.UserLogWrite(LogEventType.Debug, "Serial Number: " + ActivatedLicense.Serial);
                // Flags are rendered by FormatLicenseFlags, for example "DSS, TEAMS", or "None".
                Utils.UserLogWrite(LogEventType.Debug, "License Flags: " + FormatLicenseFlags(ActivatedLicense.GetLicense().LicenseFlags));
            }
            Utils.UserLogWrite(LogEventType.Debug, "============================================");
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
                Utils.DeepLogWriteSimple("License Flags: " + FormatLicenseFlags(ActivatedLicense.GetLicense().LicenseFlags));
            }
            Utils.DeepLogWriteSimple("============================================");
        }

    }

    /// <summary>
    /// Trial 라이선스가 유료 라이선스 전환 후에도 남아있는 파일을 삭제
    /// (Trial 파일들이 남아있으면 다음 시작 시 Trial로 오인될 수 있음)
    /// </summary>
    private void CleanUpTrialLicenseFiles()
    {
        try
        {
            // Only files directly inside the Licenses folder under the document folder are
            // scanned; subfolders are not.
            string licensePath = Path.Combine(Utils.GetDocumentFolder(), "Licenses");
            if (System.IO.Directory.Exists(licensePath))
            {
                // A case-insensitive substring match on the file name. For example, "MyTrial.lic"
                // and "TRIAL_key.dat" both qualify.
                var trialFiles = System.IO.Directory.GetFiles(licensePath)
                    .Where(f => Path.GetFileName(f).ToLower().Contains("trial"));

                foreach (string file in trialFiles)
                {
                    // Each delete has its own try, so one locked file is logged as a warning and
                    // the remaining files are still processed.
                    try
                    {
                        // Guards against a file removed between the directory listing and the
                        // delete.
                        if (File.Exists(file))
                        {
                            File.Delete(file);
                            Utils.LogWrite(LogEventType.Debug,
                                "Deleted trial license file: " + file);
                        }
                    }
                    catch (Exception ex)
                    {
                        Utils.LogWrite(LogEventType.Warning,
                            "Failed to delete trial license file " + file + ": " + ex.Message);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Utils.LogWrite(LogEventType.Error,
                "Error cleaning up trial licenses: " + ex.Message);
        }
    }

    /// <summary>
    /// Joins the three known flags in the fixed order DSS, TEAMS, TWEAKER. For example, DSS|TWEAKER
    /// gives "DSS, TWEAKER". A value carrying only other bits also yields "None" through the final
    /// check.
    /// </summary>
    private string FormatLicenseFlags(LICENSE_FLAGS flags)
    {
        if (flags == LICENSE_FLAGS.NONE)
            return "None";

        var parts = new List<string>();
        if (flags.HasFlag(LICENSE_FLAGS.DSS)) parts.Add("DSS");
        if (flags.HasFlag(LICENSE_FLAGS.TEAMS)) parts.Add("TEAMS");
        if (flags.HasFlag(LICENSE_FLAGS.TWEAKER)) parts.Add("TWEAKER");

        return parts.Count > 0 ? string.Join(", ", parts) : "None";
    }

    /// <summary>
    /// ShowLicenseInfo에서 최종 LicenseFlags를 의존성 기반으로 계산하여 표시
    /// </summary>
    private void UpdateServerAddonInfo()
    {
        // Reads ActivatedLicense, not the license passed to ShowLicenseInfo, and requires it to be
        // non-null. The paid-license branches of ShowLicenseInfo are the callers here.
        var license = ActivatedLicense.GetLicense();
        Utils.DeepLogWrite($"UpdateServerAddonInfo: LicenseFlags={(int)license.LicenseFlags} ({license.LicenseFlags}), HasDss={license.HasDss}, HasTeams={license.HasTeams}, HasTweaker={license.HasTweaker}, LicenseType={license.GetType().Name}");

        // Copies the three addon flags to the main view model, then raises HasAnyAddon explicitly
        // so bindings re-read it after the flags change.
        MainWindowViewModel.Instance.HasDss = license.HasDss;
        MainWindowViewModel.Instance.HasTeams = license.HasTeams;
        MainWindowViewModel.Instance.HasTweaker = license.HasTweaker;
        MainWindowViewModel.Instance.RaisePropertyChanged(nameof(MainWindowViewModel.Instance.HasAnyAddon));

        var labels = new List<string>();
        if (license.HasDss) labels.Add("DSS");
        if (license.HasTeams) labels.Add("Teams");
        if (license.HasTweaker) labels.Add("Tweaker");

        // Joins the enabled addons with " + ". For example, DSS and Tweaker give "DSS + Tweaker",
        // and no addons gives an empty label.
        MainWindowViewModel.Instance.LicenseLabel5 = labels.Count > 0
            ? string.Join(" + ", labels)
            : "";
    }

    private void ShowLicenseInfo(elvezo.License.License license)
    {
        // All UI-bound view-model writes are queued on the main-thread scheduler. ShowLicenseInfo
        // returns before any of this runs.
        RxApp.MainThreadScheduler.Schedule(() => 
        {
            // LAN 라이선스 여부 설정
            MainWindowViewModel.Instance.IsLANLicense = license is LANLicense || license is CertLANLicense;

            // LAN 라이선스가 아니면 라이센스 서버 상태 UI + 모든 라이센스 서버 권한 비활성화
            if (!(license is LANLicense) && !(license is CertLANLicense))
            {
                // For every non-LAN license, permissions and the Teams addon are turned off in
                // both the session manager and the Teams options view model.
                UserSessionManager.Instance.SetPermissionsEnabled(false);
                UserSessionManager.Instance.SetTeamsAddonEnabled(false);
                TeamsOptionViewModel.Instance.PermissionsEnabled = false;
                TeamsOptionViewModel.Instance.TeamsAddonEnabled = false;
                Utils.DeepLogWrite($"ShowLicenseInfo: Non-LAN license detected ({license.GetType().Name}), resetting permissions");
            }

            // The build date is compared against SubscriptionEnd to decide whether this build is
            // newer than the license covers.
            var buildday = Utils.GetBuildDate();
            // Paid branch: any license class other than TrialLicense and FreeLicense, whatever its
            // subscription type.
            if (!(license is TrialLicense)
                && !(license is FreeLicense))
            {
                // Trial 시절 파일 정리 (유료 라이선스로 전환 시)
                CleanUpTrialLicenseFiles();

                // Perpetual licenses have three cases, checked in order: the build is newer than
                // SubscriptionEnd; SubscriptionEnd has passed; or updates are still active.
                if (license.SubscriptionType == SUBSCRIPTION_TYPE.Perpetual)
                {
                    if (buildday > license.SubscriptionEnd)
                    {
                        MainWindowViewModel.Instance.LicenseLabel2 = "License Too Old";
                        MainWindowViewModel.Instance.LicenseLabel3 = "Use an Older BH Version";
                        MainWindowViewModel.Instance.LicenseLabel4 = "OR 'Extend' the License";
                        UpdateServerAddonInfo();
                        // One brush colour is used for ended or warning states and another for
                        // active ones. The same pair recurs in the branches below.
                        MainWindowViewModel.Instance.LicenseForeground = new SolidColorBrush(Color.FromUInt32(0xFFD0C09A));
                        MainWindowViewModel.Instance.IsVisibleExtendNow = true;
                    }
                    else if (license.SubscriptionEnd < DateTime.Now)
                    {
                
                        // Support has ended: cloud packs, stores and the library are marked
                        // expired, and cloud packs are also excluded from search.
                        NodeTreeViewModel.Instance.CloudPacks.IsExpired = true;
                        NodeTreeViewModel.Instance.CloudPacks.IsExcludeSearch = true;
                        NodeTreeViewModel.Instance.Stores.IsExpired = true;
                        NodeTreeViewModel.Instance.PSELibrary.IsExpired = true;
                        
                        MainWindowViewModel.Instance.LicenseLabel2 = "Perpetual License";
                        MainWindowViewModel.Instance.LicenseLabel3 = "Support and Streaming Ended";
                        MainWindowViewModel.Instance.LicenseLabel4 = license.SubscriptionEndString;
                        UpdateServerAddonInfo();
                        MainWindowViewModel.Instance.LicenseForeground = new SolidColorBrush(Color.FromUInt32(0xFFD0C09A));
                        MainWindowViewModel.Instance.IsVisibleExtendNow = true;
                    }
                    else
                    {
                        // Active perpetual license: the three content sources are marked not
                        // expired and the Extend button is shown.
                        NodeTreeViewModel.Instance.CloudPacks.IsExpired = false;
                        NodeTreeViewModel.Instance.Stores.IsExpired = false;
                        NodeTreeViewModel.Instance.PSELibrary.IsExpired = false;
                        MainWindowViewModel.Instance.LicenseLabel2 = "Perpetual License";
                        MainWindowViewModel.Instance.LicenseLabel3 = "Updates Active until";
                        MainWindowViewModel.Instance.LicenseLabel4 = license.SubscriptionEndString;
                        UpdateServerAddonInfo();
                        MainWindowViewModel.Instance.LicenseForeground = new SolidColorBrush(Color.FromUInt32(0xFFB3B6A9));
                        MainWindowViewModel.Instance.IsVisibleExtend = true;
                    }
                }
                else if (license.SubscriptionType == SUBSCRIPTION_TYPE.Subscription || license.SubscriptionType == SUBSCRIPTION_TYPE.EduSubscription)
                {
                    // Subscription and EDU subscriptions share this branch and differ only in the
                    // label and, once expired, in which button is shown.
                    string subLabel = (license.SubscriptionType == SUBSCRIPTION_TYPE.EduSubscription) ? "EDU Subscription" : "Subscription License";
                    TimeSpan remainTS = license.SubscriptionEnd.Subtract(DateTime.Now);
                    // TimeSpan.Days truncates toward zero. With 1.9 days left, this gives 1, shown
                    // as "1 day". With half a day past the end, it gives 0, so the license is
                    // still shown as active until a full day has passed.
                    int remainDays = remainTS.Days;

                    if (remainDays >= 0)
                    {
                        MainWindowViewModel.Instance.LicenseLabel2 = subLabel;
                        MainWindowViewModel.Instance.LicenseLabel3 = "Expiration: " + license.SubscriptionEndString;
                        // The suffix is "days" only above 1, so 0 and 1 both read as "day".
                        MainWindowViewModel.Instance.LicenseLabel4 = "Days Remaining: " + remainDays + ((remainDays > 1) ? " days" : " day");
                        UpdateServerAddonInfo();
                        MainWindowViewModel.Instance.LicenseForeground = new SolidColorBrush(Color.FromUInt32(0xFFB3B6A9));
                        MainWindowViewModel.Instance.IsVisibleExtend = true;
                    }
                    else
                    {
                        MainWindowViewModel.Instance.LicenseLabel2 = subLabel;
                        MainWindowViewModel.Instance.LicenseLabel3 = "Expired!";
                        MainWindowViewModel.Instance.LicenseLabel4 = "Expiration: " + license.SubscriptionEndString;
                        UpdateServerAddonInfo();
                        MainWindowViewModel.Instance.LicenseForeground = new SolidColorBrush(Color.FromUInt32(0xFFD0C09A));
                        // An expired EDU subscription offers Extend; an expired regular
                        // subscription offers Buy.
                        if (license.SubscriptionType == SUBSCRIPTION_TYPE.EduSubscription)
                        {
                            MainWindowViewModel.Instance.IsVisibleExtendNow = true;
                        }
                        else
                        {
                            MainWindowViewModel.Instance.IsVisibleBuyNow = true;
                        }
                    }
                }
                // For every paid license, the title text is cleared, the demo marker hidden, and
                // IsEnded taken from IsMaintenaceEnded, whichever case above applied.
                MainWindowViewModel.Instance.TitleInfo = "";
                MainWindowViewModel.Instance.IsVisibleDemoVersion = false;
                MainWindowViewModel.Instance.IsEnded = license.IsMaintenaceEnded();
            }
            else if (license.SubscriptionType == SUBSCRIPTION_TYPE.Trial)
            {
                // Reached only by TrialLicense or FreeLicense objects whose subscription type is
                // Trial. Remaining days start from SubscriptionEnd, truncated as in the
                // subscription branch.
                TimeSpan subtTS = license.SubscriptionEnd.Subtract(DateTime.Now);
                int remainDate = subtTS.Days;
                
                if(license is TrialLicense)
                {
                    TrialLicense trial = license as TrialLicense;   
                    // For a TrialLicense, the count comes from its RemainDays text. If that does
                    // not parse, TryParse sets remainDate to 0, which shows "0 day" and does not
                    // end the trial.
                    int.TryParse(trial.RemainDays, out remainDate);
                }
                MainWindowViewModel.Instance.LicenseLabel1 = String.Format("build: {0} Trial",buildday.ToString("yyyy.MM.dd"));
                MainWindowViewModel.Instance.LicenseLabel2 = "Trial Mode";
                MainWindowViewModel.Instance.LicenseLabel3 = "Expiration: " + license.SubscriptionEndString;
                MainWindowViewModel.Instance.LicenseLabel4 = "Days Remaining: " + remainDate + ((remainDate > 1) ? " days" : " day");
                MainWindowViewModel.Instance.LicenseLabel5 = "";
                // IsEnded is only ever set true here, never cleared, and only once the count is
                // negative.
                if (remainDate < 0) MainWindowViewModel.Instance.IsEnded = true;
                MainWindowViewModel.Instance.IsVisibleDemoVersion = true;
                MainWindowViewModel.Instance.LicenseForeground = new SolidColorBrush(Color.FromUInt32(0xFFB3B6A9));
                MainWindowViewModel.Instance.IsVisibleBuyNow = true;
            }
            else
            {

                // Every remaining case (a TrialLicense or FreeLicense without a Trial
                // subscription) is shown as the free edition.
                MainWindowViewModel.Instance.UserName = "xxxxxxx";

                MainWindowViewModel.Instance.LicenseLabel1 = String.Format("build: {0} FREE Edition",buildday.ToString("yyyy.MM.dd"));
                MainWindowViewModel.Instance.LicenseLabel2 = "Support Only Available for 'Premium' Users";
                // A build newer than the free SubscriptionEnd marks cloud packs, stores and the
                // library as expired, with the free-edition text, and sets IsEnded.
                if (buildday > license.SubscriptionEnd)
                {
                    MainWindowViewModel.Instance.LicenseLabel3 = "CloudPacks Ended";
                    NodeTreeViewModel.Instance.CloudPacks.IsExpired = true;
                    NodeTreeViewModel.Instance.CloudPacks.IsExcludeSearch = true;
                    NodeTreeViewModel.Instance.CloudPacks.ExpiredText = "Not Available in FREE Edition";
                    
                    NodeTreeViewModel.Instance.Stores.IsExpired = true;
                    NodeTreeViewModel.Instance.Stores.ExpiredText = "Not Available in FREE Edition";
                    
                    NodeTreeViewModel.Instance.PSELibrary.IsExpired = true;
                    NodeTreeViewModel.Instance.PSELibrary.ExpiredText = "Not Available in FREE Edition";
                
                    MainWindowViewModel.Instance.IsEnded = true;
                    MainWindowViewModel.Instance.LicenseForeground = new SolidColorBrush(Color.FromUInt32(0xFFD0C09A));
                }                
                else
                {
                    // The build is still within SubscriptionEnd, so the three sources are marked
                    // available and IsEnded is cleared.
                    MainWindowViewModel.Instance.LicenseLabel3 = "CloudPacks Active until...";
                    NodeTreeViewModel.Instance.CloudPacks.IsExpired = false;
                    NodeTreeViewModel.Instance.Stores.IsExpired = false;
                    NodeTreeViewModel.Instance.PSELibrary.IsExpired = false;

                    MainWindowViewModel.Instance.IsEnded = false;
                    MainWindowViewModel.Instance.LicenseForeground = new SolidColorBrush(Color.FromUInt32(0xFFB3B6A9));
                }

                MainWindowViewModel.Instance.LicenseLabel4 = license.SubscriptionEndString;
                MainWindowViewModel.Instance.LicenseLabel5 = "";
                MainWindowViewModel.Instance.IsVisibleDemoVersion = false;
                MainWindowViewModel.Instance.IsVisibleUpgradeNow = true;
            }
            MainWindowViewModel.Instance.LicenseInfoButtonText = "View Licenses";

            // Runs last, so the user log records the labels set above for this license.
            WriteLicenseInfoToLogFile();
        });
    }    
}

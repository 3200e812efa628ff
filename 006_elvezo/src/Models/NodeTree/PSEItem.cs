/*
 * Manages the store's root node: login state, the saved user key, searches and the purchased
 * libraries shown as PSEChildItem children. Each public entry point except OnReLogin first checks
 * NodeTreeViewModel.AvailablePSENode, and when it fails, it empties and saves the stored key
 * before returning. Login fetches an authorize URL on the task pool, opens it and starts clipboard
 * polling on the UI thread. OnEnable takes a user key, saves it encrypted with the license login
 * id and loads libraries on the task pool, adding them on the UI thread. The three search methods
 * share _continuationToken, which OnNextSearch uses for later pages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using elvezo.CPM;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Model.Interface;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;
using FluentAvalonia.UI.Controls;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using DynamicData;
using System.Windows.Input;
using System.Reactive.Concurrency;

namespace elvezo.Models.NodeTree;

public class PSEItem : StoreItem
{
    private bool _IsIdentify;
    /// <summary>
    /// OnEnable sets this once it accepts a key, and OnReLogin and OnAuthenticateUrl then log out
    /// instead of logging in.
    /// </summary>
    public bool IsIdentify
    {
        get => _IsIdentify;
        set => this.RaiseAndSetIfChanged(ref _IsIdentify, value);
    }
    
    private bool _IsExpired;
    public bool IsExpired
    {
        get => _IsExpired;
        set => this.RaiseAndSetIfChanged(ref _IsExpired, value);
    }
    
    private string _ExpiredText = "Store Streaming Ended";
    public string ExpiredText
    {
        get => _ExpiredText;
        set => this.RaiseAndSetIfChanged(ref _ExpiredText, value);
    }

    public ICommand ReLoginCommand { get; set; }

    public void GetPSEAuthorizeUrl()
    {
        CPManager.GetPSEAuthorizeUrl(ApiKey);
    }
    
    /// <summary>
    /// Only a visible node takes part in search; OnEnable sets IsShowHide and every logout path
    /// clears it.
    /// </summary>
    public bool IsExcludeSearch => !IsShowHide;
    
    private string _ButtonToolTips = "Login of PSE Account";
    public string ButtonToolTips
    {
        get => _ButtonToolTips;
        set => this.RaiseAndSetIfChanged(ref _ButtonToolTips, value);
    }

    /// <summary>
    /// EnableDisableCommand drives the login/logout toggle in OnAuthenticateUrl, and ReLoginCommand
    /// runs OnReLogin.
    /// </summary>
    public PSEItem()
    {
        EnableDisableCommand = ReactiveCommand.Create(OnAuthenticateUrl);
        ReLoginCommand = ReactiveCommand.Create(OnReLogin);
    }

    /// <summary>
    /// Works as a three-way toggle: an identified node logs out and forgets the saved key, a node
    /// still authorizing goes back to idle, and otherwise authorization starts.
    /// </summary>
    public void OnReLogin()
    {
        if (IsIdentify)
        {
            ClearStatus();
            // The key is saved as empty here, so a later Init has nothing to reconnect with.
            Children.Clear();
            elvezoOptions.Instance.StoreOption.PSE_USER_API = "";
            elvezoOptions.Instance.SaveStoreOption();
            return;
        }
        // IsProcessing means an earlier authorization is still waiting for the browser, so a
        // second press only resets the display.
        if (IsProcessing)
        {
            ClearStatus();
            return;
        }
        IsProcessing = true;
        ProcessingTitle = "Authorizing...";
        ButtonToolTips = "Cancel for Authorizing";
        // The URL is fetched off the UI thread. An empty URL or one outside the expected identity
        // host opens nothing and leaves the node showing Authorizing.
        RxApp.TaskpoolScheduler.Schedule(() =>
        {
            var url = CPManager.GetPSEAuthorizeUrl(ApiKey);
            if (url.Length > 0 && url.StartsWith("https://identity.prosoundeffects.com"))
            {
                Utils.OpenUrl(url);
                
                RxApp.MainThreadScheduler.Schedule(() => {
                    MainWindowViewModel.Instance.StartPSEClipboardPolling();
                });
            }
        });
    }

    /// <summary>
    /// Resets the bound display properties to the logged-out state but leaves the saved key and
    /// Children alone; OnReLogin clears those itself.
    /// </summary>
    public void ClearStatus()
    {
        Title = "Pro Sound Effects";
        IsShowHide = false;
        IsIdentify = false;
        ToolTip = "Pro Sound Effects";
        ButtonToolTips = "Login of PSE Account";
        ProcessingTitle = "World Class SFX from Award-Winning Artists";
        IsProcessing = false;
        Description = "DEACTIVATED";
    }
    
    /// <summary>
    /// Restores a saved session. A stored key that decrypts to a non-empty string goes to OnEnable
    /// with isFirstLaunch left true, so no connected message is shown.
    /// </summary>
    public void Init()
    {
        ClearStatus();

        if (!NodeTreeViewModel.Instance.AvailablePSENode()) {
            elvezoOptions.Instance.StoreOption.PSE_USER_API = "";
            elvezoOptions.Instance.SaveStoreOption();
            return;
        }
        
        if (IsIdentify == false)
        {
            if (!string.IsNullOrEmpty(elvezoOptions.Instance.StoreOption.PSE_USER_API))
            {
                try
                {
                    var decrypted = Encryption.DecryptWithoutPrefix(
                        elvezoOptions.Instance.StoreOption.PSE_USER_API,
                        LicenseWindowViewModel.Instance.LoginId);

                    if (!string.IsNullOrEmpty(decrypted))
                    {
                        OnEnable(decrypted);
                    }
                }
                catch (Exception err)
                {
                    Utils.DeepLogWrite(err.Message);
                }
            }
        }
    }

    /// <summary>
    /// Wraps both ids in one-element lists for a single lookup and returns an empty string, not
    /// null, when the node is unavailable.
    /// </summary>
    public string OnSearchSound(string soundId, string libId)
    {
        if (!NodeTreeViewModel.Instance.AvailablePSENode()) {
            elvezoOptions.Instance.StoreOption.PSE_USER_API = "";
            elvezoOptions.Instance.SaveStoreOption();
            return "";
        }
        
        return CPManager.GetPSESoundsFromId(new List<string>() { soundId }, new List<string>() { libId },
            ApiKey, ClientId);
    }

    public string? OnSearch(CancellationTokenSource cts, string searchWord, int limits, List<KeyValuePair<string, string>>? extraValuePairs = null)
    {
        if (!NodeTreeViewModel.Instance.AvailablePSENode()) {
            elvezoOptions.Instance.StoreOption.PSE_USER_API = "";
            elvezoOptions.Instance.SaveStoreOption();
            return null;
        }
        
        // The token is cleared before anything can fail, so a rejected or failed search never
        // leaves OnNextSearch continuing an older query.
        _continuationToken = "";
        // ClientId is filled only by OnEnable, so before a login every search returns null.
        if (ApiKey.Length == 0 || ClientId.Length == 0) return null;
        var json = CPManager.GetSearchForPSE(cts, searchWord, ApiKey, ClientId, limits, extraValuePairs);
        if (json != null)
        {
            // JToken.Parse throws on a body that is not JSON, and no handler here catches it.
            var tokens = JToken.Parse(json);
            // A response without a continuationToken field leaves it empty. OnNextSearch sends it
            // back for the next page.
            _continuationToken = tokens["continuationToken"]?.ToString() ?? "";
        }

        return json;
    }

    /// <summary>
    /// Fetches the next page, 100 results, for whichever search last set the token. An empty token
    /// gives null, and each response replaces the token, so a page without the field ends paging.
    /// </summary>
    public string? OnNextSearch(CancellationTokenSource cts)
    {
        if (!NodeTreeViewModel.Instance.AvailablePSENode()) {
            elvezoOptions.Instance.StoreOption.PSE_USER_API = "";
            elvezoOptions.Instance.SaveStoreOption();
            return null;
        }
        
        if (ApiKey.Length == 0 || ClientId.Length == 0) return null;
        if (_continuationToken == "") return null;
            
        var json = CPManager.GetNextSearchForPSE(cts, ApiKey, ClientId, 100, _continuationToken);
        if (json != null)
        {
            var tokens = JToken.Parse(json);
            _continuationToken = tokens["continuationToken"]?.ToString() ?? "";
        }

        return json;
    }

    /// <summary>
    /// Same flow as OnSearch but scoped to one library id; PSEChildItem.OnSearch calls it with a
    /// limit of 100. It writes the shared token, so a later OnNextSearch continues from this
    /// response.
    /// </summary>
    public dynamic? OnSearchForLibrary(CancellationTokenSource cts, string searchWord, string libId, int limits,
        List<KeyValuePair<string, string>>? extraFieldValuePairs)
    {
        if (!NodeTreeViewModel.Instance.AvailablePSENode()) {
            elvezoOptions.Instance.StoreOption.PSE_USER_API = "";
            elvezoOptions.Instance.SaveStoreOption();
            return null;
        }
        
        _continuationToken = "";
        if (ApiKey.Length == 0 || ClientId.Length == 0) return null;
        
        var json = CPManager.GetPSESearchForLibrary(cts, searchWord, libId, limits, extraFieldValuePairs, ApiKey, ClientId);
        if (json != null)
        {
            var tokens = JToken.Parse(json);
            _continuationToken = tokens["continuationToken"]?.ToString() ?? "";
        }

        return json;
    }

    /// <summary>
    /// Paging state shared by all three search methods, so only the latest search can be continued.
    /// </summary>
    private string _continuationToken = "";

    private string ApiKey = "YOUR_PSE_API_KEY";
    /// <summary>
    /// Holds the user key given to OnEnable and is sent with every CPManager call alongside ApiKey.
    /// </summary>
    private string ClientId = "";

    /// <summary>
    /// Bound to EnableDisableCommand. A saved key that decrypts reconnects without prompting and
    /// shows the connected message. With no usable key, the user is asked to sign in on the store
    /// site. When already identified, it logs out and clears the saved key, as OnReLogin does.
    /// </summary>
    public async void OnAuthenticateUrl()
    {
        if (!NodeTreeViewModel.Instance.AvailablePSENode()) {
            elvezoOptions.Instance.StoreOption.PSE_USER_API = "";
            elvezoOptions.Instance.SaveStoreOption();
            return;
        }

        if (!IsIdentify)
        {
            if (!string.IsNullOrEmpty(elvezoOptions.Instance.StoreOption.PSE_USER_API))
            {
                try
                {
                    var decrypted = Encryption.DecryptWithoutPrefix(
                        elvezoOptions.Instance.StoreOption.PSE_USER_API,
                        LicenseWindowViewModel.Instance.LoginId);

                    if (!string.IsNullOrEmpty(decrypted))
                    {
                        OnEnable(decrypted, false);
                        return;
                    }
                }
                catch (Exception err)
                {
                    Utils.DeepLogWrite(err.Message);
                }
            }
        }

        // Reached when there was no saved key, it decrypted to nothing, or decryption threw;
        // OnEnable has not run, so IsIdentify is still false.
        if (!IsIdentify)
        {
            IsProcessing = true;
            ProcessingTitle = "Authorizing...";

            // IsProcessing stays true while the dialog is open and after Primary. A later
            // OnReLogin press therefore takes it as a pending authorization and cancels it.
            var result = await Utils.ShowQuestion("Pro Sound Effects Store NOT Authorized:",
                "We will take you to the PSE site to Login into your Account now.");
            if (result == ContentDialogResult.Primary) { 
                RxApp.TaskpoolScheduler.Schedule(() =>
                {
                    var url = CPManager.GetPSEAuthorizeUrl(ApiKey);
                    if (url.Length > 0 && url.StartsWith("https://identity.prosoundeffects.com"))
                    {
                        Utils.OpenUrl(url);
                        
                        RxApp.MainThreadScheduler.Schedule(() => {
                            MainWindowViewModel.Instance.StartPSEClipboardPolling();
                        });
                    }
                });
                return;
            }
            
            // Any answer other than Primary goes back to idle and shows Description again.
            IsProcessing = false;
            ProcessingTitle = Description;
        }
        else
        {
            // Unlike the logout in OnReLogin, this path skips ClearStatus, so Title and
            // Description stay as OnEnable set them and ToolTip becomes empty.
            IsProcessing = false;
            ProcessingTitle = Description;
            IsIdentify = false;
            elvezoOptions.Instance.StoreOption.PSE_USER_API = "";
            elvezoOptions.Instance.SaveStoreOption();
            IsShowHide = false;
            ToolTip = "";
            ButtonToolTips = "Login of PSE Account";
            RefreshToolTip();
            Children.Clear();
        }
    }

    /// <summary>
    /// Runs when the library fetch in OnEnable reports failure and is online. The work is scheduled
    /// on the UI thread because it shows a message and changes bound properties. It keeps the saved
    /// key, so Init or OnAuthenticateUrl will try that key again.
    /// </summary>
    private void ShowReloginNotification() {
        RxApp.MainThreadScheduler.Schedule(() =>
        {
            Utils.ShowInfoMessage(LogEventType.Error, "Need To Relogin Pro Sound Effects Store: ", "Your API might be Expired or Unavailable." + Environment.NewLine + "Please re-login in there.");

            IsProcessing = false;
            IsIdentify = false;
            IsShowHide = false;
            ToolTip = "";
            ButtonToolTips = "Login of PSE Account";
            RefreshToolTip();
            Children.Clear();
            ProcessingTitle = "Try to Re-Login!";
        });
    }
    
    /// <summary>
    /// Hands off to OnReLogin on Primary; if the node is already identified, that call logs out
    /// rather than logging in.
    /// </summary>
    public async void OnLogin() {
        if (!NodeTreeViewModel.Instance.AvailablePSENode()) {
            elvezoOptions.Instance.StoreOption.PSE_USER_API = "";
            elvezoOptions.Instance.SaveStoreOption();
            return;
        }
        
        var result = await Utils.ShowQuestion("Pro Sound Effects Store NOT Authorized:",
            "We will take you to the PSE site to Login into your Account now.");
        if (result == ContentDialogResult.Primary) {
                OnReLogin();
        }
    }
    
    public void OnEnable(string apiKey, bool isFirstLaunch = true)
    {
        if (!NodeTreeViewModel.Instance.AvailablePSENode()) {
            elvezoOptions.Instance.StoreOption.PSE_USER_API = "";
            elvezoOptions.Instance.SaveStoreOption();
            return;
        }
        
        // ClientId carries this user key in every later CPManager call made by this node.
        ClientId = apiKey;

        // The encrypted form is what Init and OnAuthenticateUrl later pass to DecryptWithoutPrefix
        // with the same LoginId.
        elvezoOptions.Instance.StoreOption.PSE_USER_API = Encryption.Encrypt(apiKey, LicenseWindowViewModel.Instance.LoginId, false);
        elvezoOptions.Instance.SaveStoreOption();
        
        Title = "Pro Sound Effects";
        IsShowHide = true;
        ButtonToolTips = "Logout of PSE Account";
        IsIdentify = true;
        ToolTip = "Pro Sound Effects";
        ProcessingTitle = "Getting Libraries...";

        // IsProcessing is cleared at once, so the library load shows only through ProcessingTitle,
        // which the final UI-thread step resets.
        IsProcessing = false;

        // Init relies on the true default to reconnect silently, while OnAuthenticateUrl passes
        // false to show this message.
        if (!isFirstLaunch)
        {
            Utils.ShowInfoMessage(LogEventType.Information, "Pro Sound Effects Store Connected:",
                "Search results will now be populated by PSE store purchases.");
        }

        RxApp.TaskpoolScheduler.Schedule(async () =>
        { 
            var result = CPManager.GetPSELibraries(ApiKey, ClientId);
            // A failed fetch prompts for relogin only when the internet check passes; offline, the
            // node stays identified and keeps its key.
            if (result.Item1 == false)
            { 
                if (await Utils.CheckInternetAsync())
                {
                    ShowReloginNotification();
                }
                else
                {
                    Utils.DeepLogWrite("PSEItem: Skipping relogin notification - no internet connection");
                }
                return;
            }

            List<PSEChildItem> childItems = new List<PSEChildItem>();
            
            // Each array entry is expected to hold a library object. Entries without one are
            // skipped, and an entry that throws is logged and skipped, so one bad entry does not
            // drop the rest.
            foreach (var token in JArray.Parse(result.Item2)) {
                     
                try
                { 
                    // Tokens that are not objects are converted with JObject.FromObject; a token
                    // that cannot become an object throws into the catch below.
                    var raw = token as JObject ?? JObject.FromObject(token);
                    var lib = raw["library"];
                    if (lib == null) continue;

                    // Missing text fields become empty strings, and descriptions lose their line
                    // breaks so they stay on one line. totalSounds falls back to 0 when absent,
                    // while a non-numeric value throws and skips the entry.
                    var libItem = new PSEChildItem
                    {
                        Id = lib["id"]?.ToString() ?? "",
                        Title = lib["name"]?.ToString() ?? "",
                        Company = lib["vendor"]?.ToString() ?? "",
                        Description = lib["description"]?.ToString().Replace("\n", "").Replace("\r", "") ?? "",
                        ProcessingTitle = lib["description"]?.ToString().Replace("\n", "").Replace("\r", "") ?? "",
                        ImgUrl = "",
                        ArtworkUrl = lib["artworkUrl"]?.ToString() ?? "",
                        ArtworkPath = lib["artworkPath"]?.ToString() ?? "",
                        TotalSounds = lib["totalSounds"] != null ? (int)lib["totalSounds"] : 0,
                        Parent = this,
                        IsStayingOnSelect = false
                    };
                    // The nullable fields are joined as strings, so a missing field leaves its
                    // label with nothing after it.
                    libItem.ToolTip = "Vendor: " + lib["vendor"]?.ToString() + Environment.NewLine +
                                      "Created: " + lib["created"]?.ToString() + Environment.NewLine +
                                      "Last Modified: " + lib["lastModified"]?.ToString() + Environment.NewLine +
                                      "Total Sounds: " + lib["totalSounds"]?.ToString() + Environment.NewLine +
                                      "Total File Size: " + lib["humanTotalFileSize"]?.ToString();
                    // ImgUrl first points at the expected local file; ReadImageFromPSE replaces it
                    // later once a file is found or downloaded.
                    libItem.ImgUrl = Path.Combine(Utils.GetAppPSEImagesPath(), libItem.ArtworkPath);

                    // The item is added before its nested libraries are read. If reading them
                    // throws into the outer catch, it stays in the list without children.
                    childItems.Add(libItem);
                    
                    // Nested libraries become grandchildren with the same field mapping and the
                    // same Parent, so their searches also go through this node.
                    List<PSEChildItem> subChildItems = new List<PSEChildItem>();
                    var childLibs = lib["childLibraries"];
                    if (childLibs != null)
                    {
                        foreach (var childToken in childLibs as JArray)
                        { 
                            try
                            { 
                                var raw2 = childToken as JObject ?? JObject.FromObject(childToken);

                                var childItem = new PSEChildItem
                                {
                                    Id = raw2["id"]?.ToString() ?? "",
                                    Title = raw2["name"]?.ToString() ?? "",
                                    Company = raw2["vendor"]?.ToString() ?? "",
                                    Description = raw2["description"]?.ToString().Replace("\n", "").Replace("\r", "") ?? "",
                                    ProcessingTitle = raw2["description"]?.ToString().Replace("\n", "").Replace("\r", "") ?? "",
                                    ImgUrl = "",
                                    ArtworkUrl = raw2["artworkUrl"]?.ToString() ?? "",
                                    ArtworkPath = raw2["artworkPath"]?.ToString() ?? "",
                                    TotalSounds = raw2["totalSounds"] != null ? (int)raw2["totalSounds"] : 0,
                                    Parent = this,
                                    IsStayingOnSelect = false
                                };
                                childItem.ToolTip = "Vendor: " + raw2["vendor"]?.ToString() + Environment.NewLine +
                                                    "Created: " + raw2["created"]?.ToString() + Environment.NewLine +
                                                    "Last Modified: " + raw2["lastModified"]?.ToString() + Environment.NewLine +
                                                    "Total Sounds: " + raw2["totalSounds"]?.ToString() + Environment.NewLine +
                                                    "Total File Size: " + raw2["humanTotalFileSize"]?.ToString();
                                childItem.ImgUrl = Path.Combine(Utils.GetAppPSEImagesPath(), childItem.ArtworkPath);
                                
                                subChildItems.Add(childItem);
                            }
                            catch (Exception err)
                            {
                                // A bad nested entry is logged and skipped without affecting its
                                // siblings or the library that holds it.
                                Utils.DeepLogWrite(err.Message);
                                continue;
                            }
                        }
                        
                        libItem.Children.AddRange(subChildItems);
                        libItem.IsShowExpander = subChildItems.Count > 0;
                    }
                }
                catch (Exception err)
                {
                    Utils.DeepLogWrite(err.Message);
                    continue;
                }
            }
            
            // Children are bound to the UI, so they are added in one AddRange on the main thread
            // after all parsing is done.
            RxApp.MainThreadScheduler.Schedule(() =>
            {
                // With no parsed libraries nothing is added and the expansion flag and free pack
                // are left alone; only the subtitle is reset.
                if (childItems.Count > 0)
                {
                    Children.AddRange(childItems);
                    IsShowExpander = Children.Count > 0;
                    
                    foreach (PSEChildItem childItem in childItems)
                    {
                        // Each image loads on the task pool and its callback goes back to the UI
                        // thread. A null path leaves the ImgUrl set during parsing.
                        ReadImageFromPSE(childItem, (imgPath =>
                        {
                            if (imgPath != null)
                            {
                                RxApp.MainThreadScheduler.Schedule(() =>
                                {
                                    // Setting null first makes the final assignment a real change,
                                    // even when imgPath equals the path set during parsing.
                                    childItem.ImgUrl = null;
                                    childItem.ImgUrl = imgPath;
                                });
                            }
                        }));
                        if (childItem.Children != null && childItem.Children.Count > 0)
                        {
                            foreach (PSEChildItem cChild in childItem.Children)
                            {
                                ReadImageFromPSE(cChild, (imgPath =>
                                {
                                    if (imgPath != null)
                                    {
                                        RxApp.MainThreadScheduler.Schedule(() =>
                                        {
                                            cChild.ImgUrl = null;
                                            cChild.ImgUrl = imgPath;
                                        });
                                    }
                                }));
                            }
                        }
                    }
                    
                    // Saved only after at least one library has loaded; AddPSEFreePack runs under
                    // the same condition.
                    elvezoOptions.Instance.CPMOption.HasPSEExpansion = true;
                    elvezoOptions.Instance.SaveCPMOption();
                    
                    NodeTreeViewModel.Instance.AddPSEFreePack();
                }

                ProcessingTitle = "World Class SFX from Award-Winning Artists";
            });
        });
    }

    /// <summary>
    /// Builds an absolute path for fileName inside the images folder, or inside the current
    /// directory when no folder is set. It returns null when the path resolves outside that folder.
    /// Example: base /data/img and name ../x.png resolve to /data/x.png, which lacks the /data/img/
    /// prefix, so the result is null. The trailing separator stops /data/img2/x.png from passing,
    /// and the Ordinal comparison is case-sensitive.
    /// </summary>
    private static string? ResolveImagePath(string fileName)
    {
        var imagesPath = Utils.GetAppPSEImagesPath();
        var basePath = string.IsNullOrEmpty(imagesPath)
            ? Directory.GetCurrentDirectory()
            : Path.GetFullPath(imagesPath);
        var fullPath = Path.GetFullPath(Path.Combine(basePath, fileName ?? ""));
        var basePrefix = Path.EndsInDirectorySeparator(basePath)
            ? basePath
            : basePath + Path.DirectorySeparatorChar;
        return fullPath.StartsWith(basePrefix, StringComparison.Ordinal) ? fullPath : null;
    }

    /// <summary>
    /// Runs on the task pool and ends by invoking completedAction. It passes the cached file when
    /// one exists, the newly written file after a download, or null for an empty URL, a path
    /// outside the folder or a failure.
    /// </summary>
    public void ReadImageFromPSE(PSEChildItem childItem, Action<string?> completedAction)
    {
        RxApp.TaskpoolScheduler.Schedule(async () =>
        {
            if (childItem.ArtworkUrl != null && childItem.ArtworkUrl.Length > 0)
            {
                try
                {
                    // The Uri is built first, so a malformed ArtworkUrl throws into the bare catch
                    // and leads to null before any file work.
                    Uri uriResult = new Uri(childItem.ArtworkUrl);
            
                    string fileName = childItem.ArtworkPath;
                    var savedFilePath = ResolveImagePath(fileName);
                    if (savedFilePath == null)
                    {
                        completedAction.Invoke(null);
                        return;
                    }
            
                    // An existing file is reused, so each ArtworkPath is downloaded once and then
                    // read from disk.
                    if (File.Exists(savedFilePath))
                    {
                        completedAction.Invoke(savedFilePath);
                        return;
                    }

                    using HttpClient httpClient = new HttpClient();

                    // Download or write errors are printed to the console and fall through to the
                    // null callback at the end.
                    try {
                        byte[] imageBytes = await httpClient.GetByteArrayAsync(uriResult);

                        // Save the file
                        await File.WriteAllBytesAsync(savedFilePath, imageBytes);
                                
                        // The path is reported only after checking that the written file exists.
                        if (File.Exists(savedFilePath))
                        {
                            completedAction.Invoke(savedFilePath);
                            return;
                        }
                    }
                    catch (Exception ex) { 
                        Console.WriteLine($"Failed to download image: {ex.Message}"); 
                    }
                }
                catch { }
            }
            
            completedAction.Invoke(null);
        });
    }
}

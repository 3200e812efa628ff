/*
 * Connects a store node in the tree to the Pro Sound Effects (SES) service, and fills it with the
 * user's libraries. A session starts in one of three ways. Init or OnAuthenticateUrl can decrypt a
 * saved token. OnReLogin can read a local credentials file and request an access token.
 * OnAuthenticateUrl can also send the user to the browser sign-in page. Every success path ends in
 * OnEnable, which stores the token in ClientId, saves it encrypted in the shared options, and
 * loads libraries and artwork on the task pool. Results come back to the main thread through
 * MainThreadScheduler. Most public entry points first check AvailableSESNode and wipe the saved
 * token when the node is unavailable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Reactive.Concurrency;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using elvezo.CPM;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Interface;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;
using DynamicData;
using FluentAvalonia.UI.Controls;
using Newtonsoft.Json.Linq;
using ReactiveUI;


namespace elvezo.Models.NodeTree;

/// <summary>
/// A store node whose children are SESChildItem libraries, each of which may hold nested child
/// libraries. ClientId and IsIdentify are the shared session state that every search and login
/// method reads.
/// </summary>
public class SESItem : StoreItem
{
    /// <summary>
    /// Holds what ReadCredentials pulls from the credentials file. The token is built from the
    /// file's lines and is not read as a literal.
    /// </summary>
    private class Credentials
    {
        public string? Token { get; set; }
        public string? Username { get; set; }
        public string? Password { get; set; }
    }
    /// <summary>
    /// Built from the first two lines of the credentials file on re-login, to ask for the access
    /// token; a session restored from the saved token leaves it empty.
    /// </summary>
    private string ApiKey = "";
    private string _continuationToken = "";
    /// <summary>
    /// The access token sent with searches and library requests. It is set only by OnEnable, so it
    /// stays empty until a session has started.
    /// </summary>
    private string ClientId = "";
    private bool _IsIdentify = false;
    /// <summary>
    /// True once OnEnable has run. OnReLogin and OnAuthenticateUrl both read it to decide between
    /// signing in and signing out.
    /// </summary>
    public bool IsIdentify { get => _IsIdentify; set => this.RaiseAndSetIfChanged(ref _IsIdentify,  value); }
    private bool _IsExpired = false;
    public bool IsExpired { get => _IsExpired; set => this.RaiseAndSetIfChanged(ref _IsExpired,  value); }
    public ICommand ReLoginCommand { get; set; }
    private string _ButtonToolTips = "Login of SES Account";
    public string ButtonToolTips { get => _ButtonToolTips; set => this.RaiseAndSetIfChanged(ref _ButtonToolTips, value); }

    /// <summary>
    /// The base StoreItem constructor runs first and binds EnableDisableCommand to its own
    /// show/hide toggle. Assigning it here replaces that binding, so the node's button runs the SES
    /// sign-in/sign-out flow instead.
    /// </summary>
    public SESItem()
    {
        EnableDisableCommand = ReactiveCommand.Create(OnAuthenticateUrl);
        ReLoginCommand = ReactiveCommand.Create(OnReLogin);
    }
    
    public void GetSESAuthorizeUrl()
    {
        string url = CPManager.GetPSEAuthorizeUrl(ApiKey);
    }
    
    public bool IsExcludeSearch => !IsShowHide;

    /// <summary>
    /// Returns null when the file is missing or has fewer than four lines. In that case OnReLogin
    /// shows the "Can't find the Credential Information" error and stops.
    /// </summary>
    private Credentials? ReadCredentials(string filePath)
    {
        if (!File.Exists(filePath))
        {
            return null;
        }
        
        string[] lines = File.ReadAllLines(filePath);
        
        if (lines.Length < 4)
        {
            return null;
        }
        // For example, lines "a" and "b" give "a:b", which is UTF-8 encoded and then Base64
        // encoded. Lines beyond the fourth are ignored.
        string combinedToken = lines[0] +":"+lines[1]; // Combine lines to construct the full Base64 token
        string token = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(combinedToken));
        string username = lines[2]; // Third line is the username
        string password = lines[3]; // Fourth line is the password

        return new Credentials{ 
            Token = token,
            Username = username,
            Password = password
        };
    }
    /// <summary>
    /// Acts as a three-way toggle. When signed in, it signs out and deletes the saved token so the
    /// next start does not restore the session. When a login is already running, it resets the
    /// visible status via ClearStatus. Otherwise it starts a credentials-file login on the task
    /// pool.
    /// </summary>
    public void OnReLogin()
    {
        if (IsIdentify)
        {
            ClearStatus();
            Children.Clear();
            elvezoOptions.Instance.StoreOption.SES_USER_API = "";
            elvezoOptions.Instance.SaveStoreOption();
        }
        else
        {
            if (IsProcessing)
            {
                ClearStatus();
            }
            else
            {
                IsProcessing = true;
                ProcessingTitle = "Authorizing...";
                ButtonToolTips = "Cancel for Authorizing";
                
                // The file read and network call run on the task pool. Every UI property change is
                // then posted back to the main thread.
                Scheduler.Schedule(RxApp.TaskpoolScheduler, async () =>
                {
                    try
                    {
                        Credentials? credentials = ReadCredentials(
                            Path.Combine(
                                Utils.GetDocumentFolder(),
                                "SES_account.txt"
                                )
                            );
                        
                        if(credentials == null)
                        {
                            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                            {
                                IsProcessing = false;
                                ProcessingTitle = "World Class SFX from Award-Winning Artists";
                                ButtonToolTips = "Login of SES Account";
                                
                                Utils.ShowInfoMessage(
                                    LogEventType.Error, 
                                    "Sound Effects Search Store Authorization Failed:",
                                    "Can't find the Credential Information. Ask the 'elvezo' team",
                                    0,
                                    false,
                                    true); 
                            });
                            return;
                        }
                        // Keeps the credentials token in ApiKey; OnSearchSound and the authorize
                        // URL read it later.
                        ApiKey = credentials.Token;
                        string result = await CPManager.LoginSES(credentials.Username ?? "", credentials.Password ?? "", ApiKey);
                        // Expects a JSON object. A non-JSON reply makes JToken.Parse throw, and
                        // the outer catch shows the generic network message.
                        JToken res = JToken.Parse(result);
                        ClientId = res["access_token"]?.ToString() ?? "";
                        
                        // A non-empty access_token hands off to OnEnable with isFirstLaunch false,
                        // so the "Connected" message appears. OnEnable also encrypts and saves the
                        // token.
                        if (!string.IsNullOrEmpty(ClientId))
                        {
                            Scheduler.Schedule(RxApp.MainThreadScheduler, () => { 
                                OnEnable(ClientId, false);
                            });
                        }
                        else
                        {
                            string error = res["error"]?.ToString() ?? "";
                            string errorDesc = res["error_description"]?.ToString() ?? "";
                            string extra_msg = "";
                            // The server's error_description text is shown when present; otherwise
                            // the generic network message is shown.
                            if (!string.IsNullOrEmpty(errorDesc))
                            {
                                extra_msg = errorDesc;
                            }
                            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                            {
                                IsProcessing = false;
                                ProcessingTitle = "World Class SFX from Award-Winning Artists";
                                ButtonToolTips = "Login of SES Account";
                                if(extra_msg == "")
                                {
                                Utils.ShowInfoMessage(
                                    LogEventType.Error, 
                                    "Sound Effects Search Store Authorization Failed:",
                                    "Please check your network status and try it again.",
                                    0,
                                    false,
                                    true); 
                                }
                                else
                                {
                                    Utils.ShowInfoMessage(
                                        LogEventType.Error, 
                                        "Sound Effects Search Store Authorization Failed:",
                                        extra_msg,
                                        0,
                                        false,
                                        true); 
                                }
                                    
                            });
                    
                        }
                    }
                    catch (Exception e)
                    {
                        Utils.LogWrite(e.Message);
                        Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                        {
                            IsProcessing = false;
                            ProcessingTitle = "World Class SFX from Award-Winning Artists";
                            ButtonToolTips = "Login of SES Account";

                            Utils.ShowInfoMessage(LogEventType.Error, "Sound Effects Search Store Authorization Failed:",
                                    "Please check your network status and try it again.", 0, false, true);
                        });
                    }
                });
                
            }
        }
    }
    
    /// <summary>
    /// Posts to the main thread because OnEnable calls it from the task pool when the library
    /// request fails. It drops the session flags and children but leaves the saved token in place.
    /// </summary>
    private void ShowReloginNotification()
    {
        Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
        {
            Utils.ShowInfoMessage(
                LogEventType.Warning, 
                "Need To Relogin Pro Sound Effects Store: ",
                "Your API might be Expired or Unavailable." + Environment.NewLine + 
                "Please re-login in there.",
                0,
                false,
                true);
            IsProcessing = false;
            IsIdentify = false;
            IsShowHide = false;
            ToolTip = "";
            ButtonToolTips = "Login of SES Account";
            RefreshToolTip();
            Children.Clear();
            ProcessingTitle =  "Try to Re-Login!";
        });
    }

    /// <summary>
    /// Resets the title, flags and texts to the signed-out look. It does not touch Children or the
    /// saved token.
    /// </summary>
    public void ClearStatus()
    {
        Title = "Pro Sound Effects";
        IsShowHide = false;
        IsIdentify = false;
        ToolTip = "Pro Sound Effects";
        ButtonToolTips = "Login of SES Account";
        ProcessingTitle = "World Class SFX from Award-Winning Artists";
        IsProcessing = false;
        Description = "DEACTIVATED";
    }

    /// <summary>
    /// Runs ClearStatus first, then restores a session from the saved encrypted token if one
    /// exists. OnEnable is called with its default isFirstLaunch of true, so no "Connected" message
    /// is shown at startup.
    /// </summary>
    public void Init()
    {
        ClearStatus();
        if(!NodeTreeViewModel.Instance.AvailableSESNode())
        {
            elvezoOptions.Instance.StoreOption.SES_USER_API = "";
            elvezoOptions.Instance.SaveStoreOption();
            return;
        }
        
        if (!IsIdentify && !string.IsNullOrEmpty(elvezoOptions.Instance.StoreOption.SES_USER_API))
        {
            string targetToken = "";
            try
            {
                // The saved token is decrypted with the license LoginId. A decryption exception is
                // logged and leaves the node signed out.
                targetToken = Encryption.DecryptWithoutPrefix(elvezoOptions.Instance.StoreOption.SES_USER_API,
                    LicenseWindowViewModel.Instance.LoginId);
                if(!string.IsNullOrEmpty(targetToken))
                    OnEnable(targetToken);
            }
            catch (Exception e)
            {
                Utils.DeepLogWrite(e.Message);
            }
        }
    }

    /// <summary>
    /// Passes both ApiKey and ClientId. In a session restored from the saved token, only ClientId
    /// is filled.
    /// </summary>
    public string OnSearchSound(string soundId, string libId)
    {
        if(!NodeTreeViewModel.Instance.AvailableSESNode())
        {
            elvezoOptions.Instance.StoreOption.SES_USER_API = "";
            elvezoOptions.Instance.SaveStoreOption();
            return "";
        }
        return CPManager.GetPSESoundsFromId(new List<string> { soundId }, new List<string> { libId }, ApiKey, ClientId);
    }

    /// <summary>
    /// Only cts, searchWord and ClientId reach the request; the other parameters are not passed on.
    /// </summary>
    public async Task<string> OnSearch(
        CancellationTokenSource cts, 
        string searchWord, 
        int limits, 
        List<KeyValuePair<string, string>>?
            extraValuePairs = null
        )
    {
        if(!NodeTreeViewModel.Instance.AvailableSESNode())
        {
            elvezoOptions.Instance.StoreOption.SES_USER_API = "";
            elvezoOptions.Instance.SaveStoreOption();
            // Returns null when the node is unavailable or when there is no ClientId, so callers
            // must check for null.
            return null;
        }
        // Cleared at the start of each new search.
        _continuationToken = "";
        if (ClientId.Length > 0)
        {
            return await CPManager.GetSearchForSES(
                cts, 
                searchWord,
                ClientId);
        }
        return null;
    }

    public string OnNextSearch(CancellationTokenSource cts)
    {
        if(!NodeTreeViewModel.Instance.AvailableSESNode())
        {
            elvezoOptions.Instance.StoreOption.SES_USER_API = "";
            elvezoOptions.Instance.SaveStoreOption();
            return null;
        }

        return null;
    }

    /// <summary>
    /// Sends an empty search word, so the request is driven only by libId and ClientId.
    /// </summary>
    public async Task<string> OnSearchForLibrary(CancellationTokenSource cts, string searchWord, string libId)
    {
     if(!NodeTreeViewModel.Instance.AvailableSESNode())
     {
         elvezoOptions.Instance.StoreOption.SES_USER_API = "";
         elvezoOptions.Instance.SaveStoreOption();
         return null;
     }
        _continuationToken = "";
        if (ClientId.Length > 0)
            return await CPManager.GetSoundsForSES(cts, "", libId, ClientId);
        return null;
    }

    /// <summary>
    /// The node button's command. It tries, in order: restoring the saved session, sending the user
    /// to browser sign-in, and signing out when already identified.
    /// </summary>
    public async void OnAuthenticateUrl()
    {
        
        if(!NodeTreeViewModel.Instance.AvailableSESNode())
        {
            elvezoOptions.Instance.StoreOption.SES_USER_API = "";
            elvezoOptions.Instance.SaveStoreOption();
            return;
        }
        
        if (!IsIdentify && !string.IsNullOrEmpty(elvezoOptions.Instance.StoreOption.SES_USER_API))
        {
            string targetToken = "";
            try
            {
                targetToken = Encryption.DecryptWithoutPrefix(elvezoOptions.Instance.StoreOption.SES_USER_API,
                    LicenseWindowViewModel.Instance.LoginId);
                if (!string.IsNullOrEmpty(targetToken))
                {
                    // Restores without asking the user. Passing false makes OnEnable show the
                    // "Connected" message.
                    OnEnable(targetToken, false);
                    return;
                }
            }
            catch (Exception e)
            {
                Utils.DeepLogWrite(e.Message);
            }
        }
            
        if (!IsIdentify)
        {
            IsProcessing = true;
            ProcessingTitle = "Authorizing...";
            // Awaits a confirmation dialog. On the Primary choice IsProcessing stays set, and the
            // authorize URL is built on the task pool.
            ContentDialogResult res = await Utils.ShowQuestion("Pro Sound Effects Store NOT Authorized:", "We will take you to the SES site to Login into your Account now." , false);
            if (res == ContentDialogResult.Primary)
            {
                Scheduler.Schedule(RxApp.TaskpoolScheduler, () => { 
                    string url = CPManager.GetPSEAuthorizeUrl(this.ApiKey);
                        // Opens the URL in the browser only when it is non-empty and starts with
                        // the expected identity host prefix. Any other value is silently dropped.
                        if (url.Length > 0 && url.StartsWith("https://identity.prosoundeffects.com"))
                        {
                            Utils.OpenUrl(url);
                        }

                    });
            }
            else
            {
                IsProcessing =  false; 
                // A declined dialog restores the title to the node's Description.
                ProcessingTitle = Description;
            }
        }
        else
        {
            // The sign-out here clears Children and the saved token, so neither the next click nor
            // the next start restores the session.
            IsProcessing = false;
            ProcessingTitle = Description;
            IsIdentify = false;
            elvezoOptions.Instance.StoreOption.SES_USER_API = "";
            elvezoOptions.Instance.SaveStoreOption();
            IsShowHide = false;
            ToolTip = "";
            ButtonToolTips = "Login of SES Account";
            RefreshToolTip();
            Children.Clear();
        }
    }

    /// <summary>
    /// Asks for confirmation, then defers to OnReLogin. If the node is already identified at that
    /// point, OnReLogin signs out instead of signing in.
    /// </summary>
    public async void OnLogin()
    {
        
        if(!NodeTreeViewModel.Instance.AvailableSESNode())
        {
            elvezoOptions.Instance.StoreOption.SES_USER_API = "";
            elvezoOptions.Instance.SaveStoreOption();
            return;
        }
        ContentDialogResult res = await Utils.ShowQuestion("Sound Effects Search Store NOT Authorized:", "We will take you to the SES site to Login into your Account now.", false);
        
        if (res == ContentDialogResult.Primary)
        {
            OnReLogin(); 
        }
        
    }

    /// <summary>
    /// Starts a session: it sets ClientId, saves the token encrypted with LoginId, and switches the
    /// node to its signed-in look. It then fetches the libraries on the task pool and appends them
    /// to Children on the main thread. It is called from the main thread in every caller shown.
    /// </summary>
    public void OnEnable(string apiKey, bool isFirstLaunch = true)
    {
        if(!NodeTreeViewModel.Instance.AvailableSESNode())
        {
            elvezoOptions.Instance.StoreOption.SES_USER_API = "";
            elvezoOptions.Instance.SaveStoreOption();
            return;
        }
        this.ClientId = apiKey;
        elvezoOptions.Instance.StoreOption.SES_USER_API = Encryption.Encrypt(apiKey, LicenseWindowViewModel.Instance.LoginId, false);
        elvezoOptions.Instance.SaveStoreOption();
        Title = "Sound Effects Search";
        IsShowHide = true;
        ButtonToolTips = "Logout of SES Account";
        
        IsIdentify = true;
        ToolTip = "Sound Effects Search";
        ProcessingTitle = "Getting Libraries...";
        IsProcessing = false;
        if(!isFirstLaunch)
            Utils.ShowInfoMessage(
                LogEventType.Information, 
                "Sound Effects Search Store Connected:", 
                "Search results will now be populated by SES store purchases.", 
                0,
                false,
                true);
        
        // Builds all child items off the UI thread. Only the finished list is handed to the main
        // thread for adding.
        Scheduler.Schedule(RxApp.TaskpoolScheduler, async () =>
        {
            List<SESChildItem> childItems = new List<SESChildItem>();
            JArray json = new JArray();
            try
            {
                var (isSuccess, strResult) = await CPManager.GetLibrariesForSES(ClientId);
                // A failed request tells the user to re-login and adds no children. In that case
                // the ProcessingTitle reset at the end is skipped.
                if (!isSuccess)
                {
                    ShowReloginNotification();
                    return;
                }

                json = JArray.Parse(strResult);
            }
            catch (Exception e)
            {
                // A request that throws or a response that is not a JSON array adds no children,
                // and the title is still reset below.
                Utils.DeepLogWrite(e.Message);
            }
            // Each entry has its own try, so a malformed entry is skipped and logged while the
            // others still load. A non-numeric totalSounds, for example, throws on the int cast.
            foreach (var item in json)
            {
                try
                {
                    var jObj = item as JObject ?? JObject.FromObject(item);
                    // Top-level entries wrap their data in a "library" object. Entries without it
                    // add nothing.
                    var obj = jObj["library"];
                    if (obj != null)
                    {
                        // artWorks is re-parsed as an array and only its first element is used. A
                        // missing artWorks becomes "[]", giving empty ArtworkUrl and ArtworkPath.
                        JObject? artworkInfo =
                            JArray.Parse(obj["artWorks"]?.ToString() ?? "[]").FirstOrDefault() as JObject;
                        SESChildItem childItem = new SESChildItem()
                        {
                            Id = obj["id"]?.ToString() ?? "",
                            Title = obj["name"]?.ToString() ?? "",
                            Company = obj["publisherName"]?.ToString() ?? "",
                            Description = obj["description"]?.ToString().Replace("\n", "").Replace("\r", "") ?? "",
                            ProcessingTitle = obj["description"]?.ToString().Replace("\n", "").Replace("\r", "") ?? "",
                            ImgUrl = "",
                            ArtworkUrl = artworkInfo != null ? artworkInfo["url"]?.ToString() : "",
                            ArtworkPath = artworkInfo != null ? artworkInfo["name"]?.ToString() : "",
                            TotalSounds = obj["totalSounds"] != null ? (int)obj["totalSounds"] : 0,
                            Parent = this,
                            IsStayingOnSelect = false
                        };
                        // Null fields simply become empty text in the concatenation. These
                        // top-level keys (publisherName, createdAt, updatedAt) differ from the
                        // nested ones used below.
                        childItem.ToolTip = "Vendor: " + obj["publisherName"]?.ToString() + Environment.NewLine +
                                            "Created: " + obj["createdAt"]?.ToString() + Environment.NewLine +
                                            "Last Modified: " + obj["updatedAt"]?.ToString() + Environment.NewLine +
#pragma warning disable CS8602
                                            "Total Sounds: " + obj["totalSounds"]?.ToString();
#pragma warning restore CS8602

                        // Points ImgUrl at the expected cached file before any download has
                        // happened. ReadImageFromSES later confirms or replaces it.
                        childItem.ImgUrl = Path.Combine(
                            Utils.GetAppSESImagesPath(),
                            childItem.ArtworkPath
                        );

                        childItems.Add(childItem);
                        
                        List<SESChildItem> cChildItems = new List<SESChildItem>();
                        // Nested libraries are read with a different key set: vendor, created,
                        // lastModified, artworkUrl and artworkPath. They become grandchildren,
                        // each with its own try.
                        var cObjs = obj["childLibraries"];
                        if (cObjs != null)
                        {
                            JArray itemsArray = cObjs as JArray;
                            if (itemsArray != null)
                            {
                                foreach (var cItem in itemsArray)
                                {
                                    try
                                    {
                                        var childjObj =  cItem as JObject ?? JObject.FromObject(cItem);
                                        SESChildItem childChildItem = new SESChildItem()
                                        {
                                            Id = childjObj["id"]?.ToString() ?? "",
                                            Title = childjObj["name"]?.ToString() ?? "",
                                            Company = childjObj["vendor"]?.ToString() ?? "",
                                            Description = childjObj["description"]?.ToString().Replace("\n", "").Replace("\r", "") ?? "",
                                            ProcessingTitle = childjObj["description"]?.ToString().Replace("\n", "").Replace("\r", "") ?? "",
                                            ImgUrl = "",
                                            ArtworkUrl = childjObj["artworkUrl"]?.ToString() ?? "",
                                            ArtworkPath = childjObj["artworkPath"]?.ToString() ?? "",
                                            TotalSounds = childjObj["totalSounds"] != null
                                                ? (int)childjObj["totalSounds"]
                                                : 0,
                                            Parent = this,
                                            IsStayingOnSelect = false
                                        };
                                        childChildItem.ToolTip =
                                            "Vendor: " + childjObj["vendor"]?.ToString() + Environment.NewLine +
                                            "Created: " + childjObj["created"]?.ToString() + Environment.NewLine +
                                            "Last Modified: " + childjObj["lastModified"]?.ToString() +
                                            Environment.NewLine +
                                            "Total Sounds: " + childjObj["totalSounds"]?.ToString() +
                                            Environment.NewLine +
                                            "Total File Size: " + childjObj["humanTotalFileSize"]?.ToString();


                                            childChildItem.ImgUrl = Path.Combine(
                                            Utils.GetAppSESImagesPath(),
                                        childChildItem.ArtworkPath
                                    );
                                        cChildItems.Add(childChildItem);
                                    }
                                    catch (Exception e)
                                    {
                                        Utils.DeepLogWrite(e.Message);
                                    }
                                }

                                childItem.Children.AddRange(cChildItems);
                                    // The expander is shown only when at least one nested library
                                    // parsed.
                                    childItem.IsShowExpander = cChildItems.Count > 0;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Utils.DeepLogWrite(e.Message);
                }
            }

            // Children is bound to the UI, so adding to it and starting image loads happen on the
            // main thread. Items are appended without clearing any children already present.
            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
            {
                if (childItems.Count > 0)
                {
                    Children.AddRange(childItems);
                    IsShowExpander = Children.Count > 0;

                    foreach (var childItem in childItems)
                    {
                        // The callback runs on the task pool, so the new path is posted back to
                        // the main thread.
                        ReadImageFromSES(childItem, (imgPath) =>
                        {
                            if (imgPath != null)
                            {
                                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                                {
                                    // ImgUrl is set to null before the path because
                                    // RaiseAndSetIfChanged raises no change when the value is
                                    // equal. The path may match the one set earlier, and the image
                                    // still has to reload.
                                    childItem.ImgUrl = null;
                                    childItem.ImgUrl = imgPath;
                                });
                            }
                        });

                        if (childItem.Children != null && childItem.Children.Count > 0)
                        {
                            foreach (var cChild in childItem.Children)
                            {
                                SESChildItem cBillObj = (SESChildItem)cChild;
                                ReadImageFromSES(cBillObj, (imgPath) =>
                                {
                                    if (imgPath != null)
                                    {
                                        Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                                        {
                                            cBillObj.ImgUrl = null;
                                            cBillObj.ImgUrl = imgPath;
                                        });
                                    }
                                });
                            }
                        }
                    }
                    // Set only when at least one library was added.
                    elvezoOptions.Instance.CPMOption.HasSESExpansion = true;
                }

                ProcessingTitle = "World Class SFX from Award-Winning Artists";
            });
        });
    }

    /// <summary>
    /// Both paths go through GetFullPath first, so ".." segments are resolved before comparing. For
    /// example, base "/app/img" with path "/app/img/../x.png" becomes "/app/x.png" and fails. The
    /// trailing separator stops "/app/img2/x.png" from matching base "/app/img". The length check
    /// rejects the folder itself. The comparison is ordinal, so it is case-sensitive.
    /// </summary>
    private static bool IsInsideFolder(string baseFolder, string path)
    {
        string basePath = Path.GetFullPath(baseFolder);
        if (!basePath.EndsWith(Path.DirectorySeparatorChar))
            basePath += Path.DirectorySeparatorChar;
        string fullPath = Path.GetFullPath(path);
        return fullPath.StartsWith(basePath, StringComparison.Ordinal) && fullPath.Length > basePath.Length;
    }

    /// <summary>
    /// Calls completedAction on a task-pool thread, passing either a local file path or null.
    /// Callers must post any UI change to the main thread themselves.
    /// </summary>
    public void ReadImageFromSES(SESChildItem childItem, Action<string?> completedAction)
    {
        Scheduler.Schedule(RxApp.TaskpoolScheduler, async () =>
        {
            if (childItem.ArtworkUrl != null && childItem.ArtworkUrl.Length > 0)
            {
                try
                {
                    // Checks that ArtworkUrl parses as a URI. A malformed URL throws into the
                    // empty outer catch and ends with null.
                    var uri = new Uri(childItem.ArtworkUrl);
                        string imagesFolder = Utils.GetAppSESImagesPath();
                        string savedFilePath = Path.Combine(
                            imagesFolder,
                            childItem.ArtworkPath
                        );

                        // ArtworkPath comes from the server response, so a path that resolves
                        // outside the images folder is rejected before anything is read or
                        // written.
                        if (!IsInsideFolder(imagesFolder, savedFilePath))
                        {
                            completedAction(null);
                            return;
                        }
                        
                        // A file already on disk is reused without downloading, so artwork is
                        // fetched once per ArtworkPath.
                        if (File.Exists(savedFilePath))
                        {
                            completedAction(savedFilePath);
                            return;
                        }
                        else
                        {
                            using (var httpClient = new HttpClient())
                            {
                                try
                                {
                                    // Download the image bytes
                                    byte[] imageBytes = await httpClient.GetByteArrayAsync(childItem.ArtworkUrl);

                                    // Save the file to local storage
                                    await File.WriteAllBytesAsync(savedFilePath, imageBytes);
                                    
                                    if (File.Exists(savedFilePath))
                                    {
                                        completedAction(savedFilePath);
                                        return;
                                    }
                                }
                                catch (Exception e)
                                {
                                    // A download or write failure is only written to the console,
                                    // then falls through to the final null callback.
                                    Console.WriteLine("Failed to download image: " + e.Message);
                                }
                            }
                        }
                }
                catch
                {
                }
            }

            completedAction(null);
        });
    }

}

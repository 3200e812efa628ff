/*
 * Drives the store root node: sign-in, the encrypted saved user key, the purchased library tree
 * and searches passed to CPManager. OnEnable takes a user key, either passed in directly or
 * decrypted from PSE_USER_API. It stores the key in ClientId and saves it. It then fetches
 * libraries on a pool thread and attaches PSEChildItem trees on the main thread. All searches
 * share _continuationToken: OnSearch and OnSearchForLibrary reset and refill it, and OnNextSearch
 * consumes it. Most entry points first check AvailablePSENode and wipe the saved key when the node
 * is unavailable.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Input;
using Avalonia;
using ReactiveUI;
using elvezo.Models;
using elvezo.CPM;
using elvezo.Model.Helper;
using elvezo.Model.Interface;
using elvezo.ViewModels.Tools;
using elvezo.ViewModels;
using System.Collections.Generic;
using System.Reactive.Concurrency;
using System.Threading;
using elvezo.Helper;
using Newtonsoft.Json.Linq;
using FluentAvalonia.UI.Controls;
using System.Net.Http;
using elvezo.ViewModels.Helper;
using DynamicData;

namespace elvezo.Models.NodeTree;

public class PSEItem : StoreItem
{
    /// <summary>
    /// Acts as the logged-in switch: while true, OnReLogin and OnAuthenticateUrl log out instead of
    /// starting a login.
    /// </summary>
    public bool IsIdentify
    {
        get => _IsIdentify;
        set
        {
            this.RaiseAndSetIfChanged(ref _IsIdentify, value);
        }
    }
    
    public bool IsExpired
    {
        get => _IsExpired;
        set
        {
            this.RaiseAndSetIfChanged(ref _IsExpired, value);
        }
    }
    
    public ICommand? ReLoginCommand { get; set; }
    
    public void GetPSEAuthorizeUrl()
    {
        string url = CPManager.GetPSEAuthorizeUrl(ApiKey);
    }
    
    /// <summary>
    /// The node is excluded from search while IsShowHide is false. ClearStatus and the logout paths
    /// set IsShowHide false, and OnEnable sets it true.
    /// </summary>
    public bool IsExcludeSearch
    {
        get
        {
            return !IsShowHide;
        }
    }
    
    public string ButtonToolTips
    {
        get => _ButtonToolTips;
        set
        {
            this.RaiseAndSetIfChanged(ref _ButtonToolTips, value);
        }
    }
    
    /// <summary>
    /// Passed with ClientId to each CPManager call; the search methods run only when both are
    /// non-empty.
    /// </summary>
    private string ApiKey = "PSE_API_KEY_PLACEHOLDER";
    /// <summary>
    /// Paging cursor shared by all searches on this node and its child items; an empty string means
    /// there is no further page.
    /// </summary>
    private string _continuationToken = "";
    
    private bool _IsIdentify = false;
    
    private bool _IsExpired = false;

    /// <summary>
    /// Holds the user key given to OnEnable; it stays empty until then, so searches return null
    /// before an enable.
    /// </summary>
    private string ClientId = "";
    
    private string _ButtonToolTips = "Login of PSE Account";
    
    /// <summary>
    /// EnableDisableCommand toggles login and logout through OnAuthenticateUrl. ReLoginCommand goes
    /// through OnReLogin, which skips both the saved-key retry and the confirmation dialog.
    /// </summary>
    public PSEItem() : base()
    {
        EnableDisableCommand = ReactiveCommand.Create(OnAuthenticateUrl);
        ReLoginCommand = ReactiveCommand.Create(OnReLogin);
    }
    
    /// <summary>
    /// Works as a three-way toggle. When logged in, it logs out and forgets the saved key. When a
    /// login is already in progress, it cancels by resetting status. Otherwise it fetches and opens
    /// the authorize URL in the background.
    /// </summary>
    public void OnReLogin()
    {
        if (IsIdentify == true)
        {
            ClearStatus();
            // Children are cleared here because ClearStatus resets only the header fields.
            Children.Clear();
            
            // Delete PSE_USER_API for False Working
            elvezoOptions.Instance.StoreOption.PSE_USER_API = "";
            elvezoOptions.Instance.SaveStoreOption();
            
            return;
        }
        
        if (IsProcessing == true)
        {
            ClearStatus();
            return;
        }
        
        IsProcessing = true;
        ProcessingTitle = "Authorizing...";
        ButtonToolTips = "Cancel for Authorizing";
        // The URL is fetched off the UI thread and opened only if it is non-empty and starts with
        // the expected identity host. Any other result opens nothing and leaves IsProcessing true
        // until the user cancels.
        RxApp.TaskpoolScheduler.Schedule(() =>
        {
            string url = CPManager.GetPSEAuthorizeUrl(ApiKey);
            if (url.Length > 0 && url.StartsWith("https://identity.prosoundeffects.com"))
            {
                Utils.OpenUrl(url);
            }
        });
    }
    
    /// <summary>
    /// Resets the node to its logged-out look but leaves Children, ClientId and the saved key
    /// untouched, so callers clear those where needed.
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
    /// Restores a session from storage: a saved key is decrypted with the license login id and
    /// passed to OnEnable with isFirstLaunch left true, so no connected notice is shown.
    /// </summary>
    public void Init()
    {
        ClearStatus();
        
        if (NodeTreeViewModel.Instance.AvailablePSENode() == false)
        {
            // Delete PSE_USER_API for False Working
            elvezoOptions.Instance.StoreOption.PSE_USER_API = "";
            elvezoOptions.Instance.SaveStoreOption();
            
            return;
        }
        
        // IsIdentify is false here because ClearStatus just ran, so only the presence of a saved
        // key decides.
        if (IsIdentify == false && string.IsNullOrEmpty(elvezoOptions.Instance.StoreOption.PSE_USER_API) == false)
        {
            try
            {
                string key = Encryption.DecryptWithoutPrefix(elvezoOptions.Instance.StoreOption.PSE_USER_API,
                    LicenseWindowViewModel.Instance.LoginId);
                if (string.IsNullOrEmpty(key) == false)
                {
                    OnEnable(key);
                }
            }
            catch (Exception e)
            {
                // A failed decrypt is only logged; the node stays logged out and the saved key is
                // kept.
                e.Message.DeepLogWrite();
            }
        }
    }
    
    /// <summary>
    /// Wraps soundId and libId into single-item lists for one lookup. Unlike the search methods, it
    /// returns an empty string rather than null when the node is unavailable. It neither checks
    /// ApiKey and ClientId nor touches the paging token.
    /// </summary>
    public string? OnSearchSound(string soundId, string libId)
    {
        if (NodeTreeViewModel.Instance.AvailablePSENode() == false)
        {
            // Delete PSE_USER_API for False Working
            elvezoOptions.Instance.StoreOption.PSE_USER_API = "";
            elvezoOptions.Instance.SaveStoreOption();
            
            return "";
        }
        return CPManager.GetPSESoundsFromId(new List<string>{ soundId }, new List<string>{libId}, ApiKey, ClientId);
    }
    
    /// <summary>
    /// Starts a fresh search. The token is cleared first, so a skipped or null request also ends
    /// paging for any earlier search.
    /// </summary>
    public string? OnSearch(CancellationTokenSource cts,string searchWord, int limits, List<KeyValuePair<string, string>>? extraValuePairs = null)
    {
        if (NodeTreeViewModel.Instance.AvailablePSENode() == false)
        {
            // Delete PSE_USER_API for False Working
            elvezoOptions.Instance.StoreOption.PSE_USER_API = "";
            elvezoOptions.Instance.SaveStoreOption();
            
            return null;
        }
        
        _continuationToken = "";
        // Before OnEnable, ClientId is empty, so this returns null without calling the server.
        if (ApiKey.Length > 0 && ClientId.Length > 0)
        {
            string? results = CPManager.GetSearchForPSE(cts, searchWord, ApiKey, ClientId, limits, extraValuePairs);

            // Set Paging Calc
            if (results != null)
            {
                // The token is read from every non-null response; a response without
                // continuationToken leaves it empty.
                JToken outputJson = JToken.Parse(results);
                _continuationToken = outputJson["continuationToken"]?.ToString() ?? "";
            }
            
            return results;
        }
        
        return null;
    }
    
    /// <summary>
    /// Fetches the next page of 100 using the token from the last response. An empty token returns
    /// null, so calling this before any search or after the last page yields null.
    /// </summary>
    public string? OnNextSearch(CancellationTokenSource cts)
    {
        if (NodeTreeViewModel.Instance.AvailablePSENode() == false)
        {
            // Delete PSE_USER_API for False Working
            elvezoOptions.Instance.StoreOption.PSE_USER_API = "";
            elvezoOptions.Instance.SaveStoreOption();
            
            return null;
        }
        
        if (ApiKey.Length > 0 && ClientId.Length > 0 && _continuationToken != "")
        {
            string? results = CPManager.GetNextSearchForPSE(cts, ApiKey, ClientId, 100, _continuationToken);
            
            // Set Paging Calc
            if (results != null)
            {
                JToken outputJson = JToken.Parse(results);
                _continuationToken = outputJson["continuationToken"]?.ToString() ?? "";
            }
            
            return results;
        }
        
        return null;
    }
    
    /// <summary>
    /// Uses the same reset-and-fill paging as OnSearch but is scoped to libId. The raw JSON string
    /// is returned typed as dynamic.
    /// </summary>
    public dynamic? OnSearchForLibrary(CancellationTokenSource cts,string searchWord, string libId, int limits, List<KeyValuePair<string, string>>? extraFieldValuePairs)
    {
        if (NodeTreeViewModel.Instance.AvailablePSENode() == false)
        {
            // Delete PSE_USER_API for False Working
            elvezoOptions.Instance.StoreOption.PSE_USER_API = "";
            elvezoOptions.Instance.SaveStoreOption();
            
            return null;
        }
        
        _continuationToken = "";
        if (ApiKey.Length > 0 && ClientId.Length > 0)
        {
            string? results = CPManager.GetPSESearchForLibrary(cts, searchWord, libId, limits, extraFieldValuePairs, ApiKey, ClientId);
            
            // Set Paging Calc
            if (results != null)
            {
                JToken outputJson = JToken.Parse(results);
                _continuationToken = outputJson["continuationToken"]?.ToString() ?? "";
            }
            
            return results;
        }
        
        return null;
    }
    
    /// <summary>
    /// When logged out, it first tries the saved key without asking. On success it enables with
    /// isFirstLaunch false, so the connected notice shows. Failing that, it asks for confirmation
    /// and opens the authorize page. When logged in, it logs out by resetting state and clearing
    /// children, but unlike OnReLogin it keeps the saved key.
    /// </summary>
    public async void OnAuthenticateUrl() 
    {
        if (NodeTreeViewModel.Instance.AvailablePSENode() == false)
        {
            // Delete PSE_USER_API for False Working
            elvezoOptions.Instance.StoreOption.PSE_USER_API = "";
            elvezoOptions.Instance.SaveStoreOption();
            
            return;
        }
        
        if (IsIdentify == false && string.IsNullOrEmpty(elvezoOptions.Instance.StoreOption.PSE_USER_API) == false)
        {
            try
            {
                string key = Encryption.DecryptWithoutPrefix(elvezoOptions.Instance.StoreOption.PSE_USER_API,
                    LicenseWindowViewModel.Instance.LoginId);
                if (string.IsNullOrEmpty(key) == false)
                {
                    OnEnable(key, false);
                    return;
                }
            }
            catch (Exception e)
            {
                e.Message.DeepLogWrite();
            }
        }
        
        if (IsIdentify == false)
        {
            // Progress is shown before the dialog. Declining restores ProcessingTitle from
            // Description, which ClearStatus leaves as DEACTIVATED.
            IsProcessing = true;
            ProcessingTitle = "Authorizing...";

            ContentDialogResult result = await Utils.ShowQuestion("Pro Sound Effects Store NOT Authorized:","We will take you to the PSE site to Login into your Account now.");
            
            if (result == ContentDialogResult.Primary)
            {
                RxApp.TaskpoolScheduler.Schedule(() =>
                {
                    string url = CPManager.GetPSEAuthorizeUrl(ApiKey);
                    if (url.Length > 0 && url.StartsWith("https://identity.prosoundeffects.com"))
                    {
                        Utils.OpenUrl(url);
                    }
                });
            }
            else
            {
                IsProcessing = false;
                ProcessingTitle = Description;
            }
        }
        else
        {
            IsProcessing = false;
            ProcessingTitle = Description;
            IsIdentify = false;
            IsShowHide = false;
            ToolTip = "";
            
            ButtonToolTips = "Login of PSE Account";
            RefreshToolTip();
            
            Children.Clear();
        }
    }
    
    /// <summary>
    /// Called from the pool thread when the library fetch fails, so it moves the message and the
    /// bound-property changes to the main thread. The saved key is not wiped, so Init will decrypt
    /// it again next time.
    /// </summary>
    private void ShowReloginNotification()
    {
        RxApp.MainThreadScheduler.Schedule(() =>
        {
            Utils.ShowInfoMessage(LogEventType.WARNING, "Need To Relogin Pro Sound Effects Store: ", "Your API might be Expired or Unavailable." + Environment.NewLine + "Please re-login in there.");
            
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
    /// Always asks first. On accept it goes through OnReLogin, which logs out instead if the node
    /// is already identified.
    /// </summary>
    public async void OnLogin()
    {
        if (NodeTreeViewModel.Instance.AvailablePSENode() == false)
        {
            // Delete PSE_USER_API for False Working
            elvezoOptions.Instance.StoreOption.PSE_USER_API = "";
            elvezoOptions.Instance.SaveStoreOption();
            
            return;
        }
        
        ContentDialogResult result = await Utils.ShowQuestion("Pro Sound Effects Store NOT Authorized:","We will take you to the PSE site to Login into your Account now.");
            
        if (result == ContentDialogResult.Primary)
        {
            OnReLogin();
        }
    }
    
    /// <summary>
    /// Marks the node logged in and saves the key before any server check. The library fetch is
    /// what confirms the key: a false first element in its result rolls the UI back through
    /// ShowReloginNotification.
    /// </summary>
    public void OnEnable(string apiKey, bool isFirstLaunch = true)
    {
        if (NodeTreeViewModel.Instance.AvailablePSENode() == false)
        {
            // Delete PSE_USER_API for False Working
            elvezoOptions.Instance.StoreOption.PSE_USER_API = "";
            elvezoOptions.Instance.SaveStoreOption();
            
            return;
        }
        
        ClientId = apiKey;
        
        // Save PSE_USER_API for Login
        elvezoOptions.Instance.StoreOption.PSE_USER_API =
            Encryption.Encrypt(apiKey, LicenseWindowViewModel.Instance.LoginId, false);
        // The key is encrypted with the current license login id, which Init and OnAuthenticateUrl
        // later use to decrypt it.
        elvezoOptions.Instance.SaveStoreOption();
        
        {
            Title = "Pro Sound Effects";

            IsShowHide = true;
            ButtonToolTips = "Logout of PSE Account";
            IsIdentify = true;
            ToolTip = "Pro Sound Effects";
            ProcessingTitle = "Getting Libraries...";
            IsProcessing = false;
            // IsProcessing is false while the title says libraries are loading; the title is reset
            // once the fetch finishes.
            if (isFirstLaunch == false)
            {
                // Show Notice
                Utils.ShowInfoMessage(LogEventType.INFORMATION, "Pro Sound Effects Store Connected:", "Search results will now be populated by PSE store purchases.");
            }
        }
        
        // Parsing fills a local list on the task pool. Items reach Children only on the main
        // thread below, so the bound collection is changed from one thread.
        RxApp.TaskpoolScheduler.Schedule(() =>
        {
            var result = CPManager.GetPSELibraries(ApiKey, ClientId);
            
            // Invalid API key
            if (result.Item1 == false)
            {
                ShowReloginNotification();
                return;
            }

            List<PSEChildItem> childItems = new List<PSEChildItem>();
            // Only per-library failures are caught below, so the whole result must parse as a JSON
            // array.
            JArray jsonOutput = JArray.Parse(result.Item2);
            foreach (JToken jsonLibrary in jsonOutput)
            {
                try
                {
                    // Non-object entries go through FromObject. An entry without a library
                    // property is skipped.
                    JObject jsonLibraryObject = jsonLibrary as JObject ?? JObject.FromObject(jsonLibrary);
                    JToken? library = jsonLibraryObject["library"];

                    if (library != null)
                    {
                        // Line breaks are stripped so the description stays on one line. A
                        // totalSounds value that cannot convert to int throws and drops this
                        // library through the catch below.
                        PSEChildItem itemParent = new PSEChildItem()
                        {
                            Id = library["id"]?.ToString() ?? "",
                            Title = library["name"]?.ToString() ?? "",
                            Company = library["vendor"]?.ToString() ?? "",
                            Description = library["description"]?
                                .ToString().Replace("\n","").Replace("\r","") ?? "",
                            ProcessingTitle = library["description"]?
                                .ToString().Replace("\n","").Replace("\r","") ?? "",
                            ImgUrl = "",
                            ArtworkUrl = library["artworkUrl"]?.ToString() ?? "",
                            ArtworkPath = library["artworkPath"]?.ToString() ?? "",
                            TotalSounds = library["totalSounds"] != null ? (int)library["totalSounds"]! : 0,
                            Parent = this,
                            IsStayingOnSelect = false
                        };
                        
                        // Missing fields concatenate as empty text, so every label stays in the
                        // tooltip even when its value is absent.
                        itemParent.ToolTip =
                            "Vendor: " + library["vendor"]?.ToString() + Environment.NewLine +
                            "Created: " + library["created"]?.ToString() + Environment.NewLine +
                            "Last Modified: " + library["lastModified"]?.ToString() + Environment.NewLine +
                            "Total Sounds: " + library["totalSounds"]?.ToString() + Environment.NewLine +
                            "Total File Size: " + library["humanTotalFileSize"]?.ToString();
                        
                        // ImgUrl starts as the expected local path even before the file exists, or
                        // as empty when artworkPath would leave the images folder.
                        itemParent.ImgUrl = GetArtworkFilePath(itemParent.ArtworkPath) ?? "";
                        childItems.Add(itemParent);

                        // This local list shadows the Children property inside this block;
                        // sub-libraries are attached to itemParent, not to this node.
                        List<PSEChildItem> Children = new List<PSEChildItem>();
                        
                        JToken? childLibraries = library["childLibraries"];
                        if (childLibraries != null)
                        {
                            // If childLibraries is not an array, the cast gives null and the loop
                            // throws into the outer catch. itemParent is already in childItems, so
                            // it stays listed without sub-libraries.
                            JArray jsonChildLibraries = childLibraries as JArray;
                            foreach (JToken jsonChildLibrary in jsonChildLibraries)
                            {
                                try
                                {
                                    JObject jsonChildLibraryObject =
                                        jsonChildLibrary as JObject ?? JObject.FromObject(jsonChildLibrary);
                                    
                                    // Parent is this root rather than itemParent, so sub-library
                                    // searches also use this node's shared token.
                                    PSEChildItem itemChild = new PSEChildItem()
                                    {
                                        Id = jsonChildLibraryObject["id"]?.ToString() ?? "", 
                                        Title = jsonChildLibraryObject["name"]?.ToString() ?? "",
                                        Company = jsonChildLibraryObject["vendor"]?.ToString() ?? "",
                                        Description = jsonChildLibraryObject["description"]?
                                            .ToString().Replace("\n","").Replace("\r","") ?? "",
                                        ProcessingTitle = jsonChildLibraryObject["description"]?
                                            .ToString().Replace("\n","").Replace("\r","") ?? "",
                                        ImgUrl = "", 
                                        ArtworkUrl = jsonChildLibraryObject["artworkUrl"]?.ToString() ?? "",
                                        ArtworkPath = jsonChildLibraryObject["artworkPath"]?.ToString() ?? "",
                                        TotalSounds = jsonChildLibraryObject["totalSounds"] != null ? (int)jsonChildLibraryObject["totalSounds"]! : 0,
                                        Parent = this,
                                        IsStayingOnSelect = false
                                    };
                                    
                                    itemChild.ToolTip =
                                        "Vendor: " + jsonChildLibraryObject["vendor"]?.ToString() + Environment.NewLine +
                                        "Created: " + jsonChildLibraryObject["created"]?.ToString() + Environment.NewLine +
                                        "Last Modified: " + jsonChildLibraryObject["lastModified"]?.ToString() + Environment.NewLine +
                                        "Total Sounds: " + jsonChildLibraryObject["totalSounds"]?.ToString() + Environment.NewLine +
                                        "Total File Size: " + jsonChildLibraryObject["humanTotalFileSize"]?.ToString();
                        
                                    itemChild.ImgUrl = GetArtworkFilePath(itemChild.ArtworkPath) ?? "";
                                    Children.Add(itemChild);
                                }
                                catch (Exception e)
                                {
                                    e.Message.DeepLogWrite();
                                }
                            }
                            
                            // IsShowExpander is set only when a childLibraries field exists;
                            // otherwise it keeps its default.
                            itemParent.Children.AddRange(Children);
                            itemParent.IsShowExpander = Children.Count > 0;
                        }
                    }
                }
                catch (Exception e)
                {
                    e.Message.DeepLogWrite();
                }
            }
            
            // Put items in the View, and call Image Reader
            RxApp.MainThreadScheduler.Schedule(() =>
            {
                // An empty list adds nothing and skips the expansion flag and free pack, but
                // ProcessingTitle is still reset below.
                if (childItems.Count > 0)
                {
                    Children.AddRange(childItems);
                    IsShowExpander = Children.Count > 0;
                    foreach (var childItem in childItems)
                    {
                        // Artwork is requested for each library and sub-library. Callbacks run off
                        // the main thread, so ImgUrl updates are scheduled back onto it.
                        ReadImageFromPSE(childItem, (string imgPath) =>
                        {
                            if (imgPath != null)
                            {
                                // Force UI refresh view
                                RxApp.MainThreadScheduler.Schedule(() =>
                                {
                                    // ImgUrl already holds this same path from GetArtworkFilePath,
                                    // so it is nulled first to make the second assignment a real
                                    // change.
                                    childItem.ImgUrl = null;
                                    childItem.ImgUrl = imgPath;
                                });
                            }
                        });
                        
                        if (childItem.Children != null && childItem.Children.Count > 0)
                        {
                            foreach (var Child in childItem.Children)
                            {
                                // The cast holds because the sub-items attached above are all
                                // PSEChildItem.
                                PSEChildItem cChild = (PSEChildItem)Child;
                                ReadImageFromPSE(cChild, (string imgPath) =>
                                {
                                    if (imgPath != null)
                                    {
                                        // Force UI refresh view
                                        RxApp.MainThreadScheduler.Schedule(() =>
                                        {
                                            cChild.ImgUrl = null;
                                            cChild.ImgUrl = imgPath;
                                        });
                                    }
                                });
                            }
                        }
                    }
                    
                    // Set only when at least one library was parsed.
                    elvezoOptions.Instance.CPMOption.HasPSEExpansion = true;

                    NodeTreeViewModel.Instance.AddPSEFreePack();
                }

                ProcessingTitle = "World Class SFX from Award-Winning Artists";
            });
        });
    }
    
    /// <summary>
    /// Resolves a library's artwork to a local file. The callback gets the cached file if present,
    /// otherwise the path after a download and save. It gets null for an empty or malformed URL, a
    /// path outside the images folder, or a failed download. Callbacks run off the main thread, so
    /// callers marshal UI updates themselves.
    /// </summary>
    public void ReadImageFromPSE(PSEChildItem childItem, Action<string> completedAction)
    {
        RxApp.TaskpoolScheduler.Schedule(async () =>
        {
            if (childItem.ArtworkUrl != null && childItem.ArtworkUrl.Length > 0)
            {
                try
                {
                    // Check if the URL is valid
                    Uri uri = new Uri(childItem.ArtworkUrl);

                    // The target path is checked against the images folder before any file is read
                    // or written.
                    string? savedFilePath = GetArtworkFilePath(childItem.ArtworkPath);
                    if (savedFilePath == null)
                    {
                        completedAction(null);
                        return;
                    }
                    
                    // If you already have local file
                    if (File.Exists(savedFilePath) == true)
                    {
                        completedAction(savedFilePath);
                        return;
                    }
                    
                    // If not, Need to Download from Artwork URL
                    using (HttpClient httpClient = new HttpClient())
                    {
                        try
                        {
                            // Download the image
                            byte[] imageBytes = await httpClient.GetByteArrayAsync(childItem.ArtworkUrl);

                            // Save the image locally
                            await File.WriteAllBytesAsync(savedFilePath, imageBytes);

                            // If the write did not produce a file, control falls through to the
                            // null callback at the end.
                            if (File.Exists(savedFilePath) == true)
                            {
                                completedAction(savedFilePath);
                                return;
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Failed to download image: " + ex.Message);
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
    
    /// <summary>
    /// Maps a server-supplied artworkPath into the images folder and returns null when the
    /// normalized result lands outside it. Example: base /imgs with a/b.jpg gives /imgs/a/b.jpg.
    /// With ../x.jpg it normalizes to /x.jpg, which lacks /imgs/, so the result is null. An
    /// absolute artworkPath replaces the base in Combine and passes only if it lies inside. The
    /// ordinal comparison is case-sensitive.
    /// </summary>
    private static string? GetArtworkFilePath(string artworkPath)
    {
        string baseDir = Path.GetFullPath(Utils.GetAppPSEImagesPath());
        string fullPath = Path.GetFullPath(Path.Combine(baseDir, artworkPath ?? ""));
        // Appending the separator stops a sibling folder such as /imgs2 from matching /imgs. It
        // also means an empty artworkPath gives null when the base has no trailing separator.
        string basePrefix = Path.EndsInDirectorySeparator(baseDir) ? baseDir : baseDir + Path.DirectorySeparatorChar;
        return fullPath.StartsWith(basePrefix, StringComparison.Ordinal) ? fullPath : null;
    }
}

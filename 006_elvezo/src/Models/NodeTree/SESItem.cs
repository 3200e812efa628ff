/*
 * Handles the SES store node's login and its tree of purchased libraries. A login reads a
 * four-line credential file from the documents folder and exchanges it for an access token on a
 * task-pool thread. The token goes to OnEnable, which encrypts and saves it, switches the node to
 * its identified state, and loads the libraries and their artwork into Children. Init restores a
 * saved token at startup, and the search methods reuse the token held in memory. Changes to
 * UI-facing state are scheduled back on RxApp.MainThreadScheduler. Most public entry points first
 * check AvailableSESNode and blank the saved key when that check fails.
 */
using FluentAvalonia.UI.Controls;
using elvezo.Database.Domain.Entities;
using elvezo.Model.Enum;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;
using DynamicData;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System;
using elvezo.Helper;
using System.Threading;
using elvezo.Model.Interface;
using elvezoUtils = elvezo.Helper.Utils;

namespace elvezo.Models.NodeTree
{
    public class SESItem : StoreItem
    {
        private bool _IsIdentify = false;
        /// <summary>
        /// True only between a successful OnEnable and a logout or relogin notice. Init, OnReLogin
        /// and OnAuthenticateUrl check it to choose between restoring, logging in and logging out.
        /// </summary>
        public bool IsIdentify
        {
            get => _IsIdentify;
            set => this.RaiseAndSetIfChanged(ref _IsIdentify, value);
        }

        private bool _IsExpired = false;
        public bool IsExpired
        {
            get => _IsExpired;
            set => this.RaiseAndSetIfChanged(ref _IsExpired, value);
        }
        /// <summary>
        /// Bound to the relogin button. The constructor points it at OnReLogin, which logs in,
        /// cancels or logs out depending on the current state.
        /// </summary>
        public System.Windows.Input.ICommand ReLoginCommand { get; set; }
        /// <summary>
        /// Asks CPManager for the authorize URL built from ApiKey, which stays empty until
        /// OnReLogin has read the credential file.
        /// </summary>
        public void GetSESAuthorizeUrl()
        {
            elvezo.CPM.CPManager.GetPSEAuthorizeUrl(ApiKey);
        }

        /// <summary>
        /// Base64 of the first two credential-file lines joined by a colon, set only in OnReLogin.
        /// It is sent with the login and sound-by-id requests.
        /// </summary>
        private string ApiKey = "";
        /// <summary>
        /// Cleared at the start of each new search.
        /// </summary>
        private string _continuationToken = "";
        /// <summary>
        /// Access token from the login response or from the decrypted saved key. The search methods
        /// return null while it is empty.
        /// </summary>
        private string ClientId = "";

        private string _ButtonToolTips = "Login of SES Account";
        /// <summary>
        /// True whenever the node is hidden, which includes the state after ClearStatus and after
        /// every logout path.
        /// </summary>
        public bool IsExcludeSearch => !IsShowHide;

        public string ButtonToolTips
        {
            get => _ButtonToolTips;
            set => this.RaiseAndSetIfChanged(ref _ButtonToolTips, value);
        }

        /// <summary>
        /// Replaces the base class binding of EnableDisableCommand, so the node's main button runs
        /// the SES authorize flow instead of a plain show/hide toggle.
        /// </summary>
        public SESItem()
        {
            EnableDisableCommand = ReactiveCommand.Create(OnAuthenticateUrl);
            ReLoginCommand = ReactiveCommand.Create(OnReLogin);
        }

        /// <summary>
        /// Expects at least four lines: two that form the token, then the username and the
        /// password; any further lines are ignored. The first two lines are joined with a colon and
        /// Base64-encoded as UTF-8, so "a" and "b" become "a:b" and then "YTpi". A missing file
        /// makes File.ReadAllLines throw, and OnReLogin's catch reports that as the network-failure
        /// message.
        /// </summary>
        private Credentials ReadCredentials(string filePath)
        {
            var lines = File.ReadAllLines(filePath);
            if (lines.Length < 4)
            {
                return null; // Invalid credential file
            }

            var token = lines[0] + ":" + lines[1];
            token = Convert.ToBase64String(Encoding.UTF8.GetBytes(token));
            var username = lines[2];
            var password = lines[3];
            return new Credentials
            {
                Token = token,
                Username = username,
                Password = password
            };
        }

        /// <summary>
        /// Holds the values parsed by ReadCredentials and is private to this class.
        /// </summary>
        private class Credentials
        {
            public string Token { get; set; }
            public string Username { get; set; }
            public string Password { get; set; }
        }

        /// <summary>
        /// Works as a three-way toggle. When identified it logs out and blanks the saved key; while
        /// a login is in progress it resets the processing state; otherwise it starts a login on
        /// the task pool. The login sends the username, password and ApiKey, and when it gets an
        /// access_token it calls OnEnable on the main thread with isFirstLaunch false, so the
        /// success message appears.
        /// </summary>
        public void OnReLogin()
        {
            if (IsIdentify)
            {
                // ClearStatus resets the display flags but leaves Children and the saved key
                // alone, so both are cleared here explicitly.
                ClearStatus();
                Children.Clear();
                elvezoOptions.Instance.StoreOption.SES_USER_API = "";
                elvezoOptions.Instance.SaveStoreOption();
                return;
            }

            if (IsProcessing)
            {
                ClearStatus();
                return;
            }

            // Set before scheduling, so a second click while the task runs takes the cancel branch
            // above.
            IsProcessing = true;
            ProcessingTitle = "Authorizing...";
            ButtonToolTips = "Cancel for Authorizing";
            RxApp.TaskpoolScheduler.Schedule(async () =>
            {
                try
                {
                    var userHome = elvezoUtils.GetDocumentFolder();
                    var credentialFilePath = Path.Combine(userHome, "SES_account.txt");
                    var credentials = ReadCredentials(credentialFilePath);
                    // A credential file with fewer than four lines ends here: the idle titles are
                    // restored on the UI thread and the missing-credentials warning is shown.
                    if (credentials == null)
                    {
                        RxApp.MainThreadScheduler.Schedule(() =>
                        {
                            IsProcessing = false;
                            ProcessingTitle = "World Class SFX from Award-Winning Artists";
                            ButtonToolTips = "Login of SES Account";
                            Utils.ShowInfoMessage(LogEventType.WARNING, "Sound Effects Search Store Authorization Failed:", "Can't find the Credential Information. Ask the 'elvezo' team", 0, false, true);
                        });
                        return;
                    }

                    // Stored before the login call, so the later authorize and sound-by-id
                    // requests reuse the same token.
                    ApiKey = credentials.Token;

                    var responseObject = JToken.Parse(await elvezo.CPM.CPManager.LoginSES(credentials.Username, credentials.Password, ApiKey));
                    // A missing access_token gives an empty string, which sends control to the
                    // error branch below.
                    ClientId = responseObject["access_token"]?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(ClientId))
                    {
                        RxApp.MainThreadScheduler.Schedule(() => OnEnable(ClientId, false));
                        return;
                    }
                    else
                    {
                        var tokenErr = responseObject["error"]?.ToString();
                        // When error_description is present it is shown as it stands; otherwise a
                        // generic network hint is used.
                        var tokenErrDesc = responseObject["error_description"]?.ToString() ?? "";
                        var extra_msg = "";
                        if (!String.IsNullOrEmpty(tokenErrDesc))
                        {
                            extra_msg = tokenErrDesc;
                        }
                        RxApp.MainThreadScheduler.Schedule(() =>
                        {
                            IsProcessing = false;
                            ProcessingTitle = "World Class SFX from Award-Winning Artists";
                            ButtonToolTips = "Login of SES Account";
                            if (extra_msg=="")
                                Utils.ShowInfoMessage(LogEventType.WARNING, "Sound Effects Search Store Authorization Failed:", "Please check your network status and try it again.", 0, false, true);
                            else
                                Utils.ShowInfoMessage(LogEventType.WARNING, "Sound Effects Search Store Authorization Failed:", extra_msg, 0, false, true);
                        });
                    }
                }
                catch (Exception ex)
                {   
                    // Any failure, including a missing file or a non-JSON response that
                    // JToken.Parse rejects, is logged and reported as a network problem.
                    elvezoUtils.LogWrite(ex.Message);
                    RxApp.MainThreadScheduler.Schedule(() =>
                    {
                        IsProcessing = false;
                        ProcessingTitle = "World Class SFX from Award-Winning Artists";
                        ButtonToolTips = "Login of SES Account";
                        Utils.ShowInfoMessage(LogEventType.WARNING, "Sound Effects Search Store Authorization Failed:", "Please check your network status and try it again.", 0, false, true);
                    });
                }
            });
        }
        /// <summary>
        /// Returns the node to its deactivated look: hidden, not identified, not processing, with
        /// the default titles. It does not touch Children or the saved key, so callers that log out
        /// clear those themselves.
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
        /// Startup entry point. It resets the display, then tries to restore a session from the
        /// saved encrypted key without asking the user.
        /// </summary>
        public void Init()
        {
            ClearStatus();
            // When the node is unavailable, the saved key is blanked and saved, so a later start
            // will not try to restore it. The same guard opens the other entry points below.
            if (!NodeTreeViewModel.Instance.AvailableSESNode())
            {
                elvezoOptions.Instance.StoreOption.SES_USER_API = "";
                elvezoOptions.Instance.SaveStoreOption();
                return;
            }
            // IsIdentify is always false here because ClearStatus has just run, so only a
            // non-empty saved key matters.
            if (!IsIdentify && !String.IsNullOrEmpty(elvezoOptions.Instance.StoreOption.SES_USER_API)) // 로컬에 키가 저장되어는 있으나 실제로 인증은 안한 상태
            {
                try
                {
                    // The key is decrypted with the current LoginId, the same id OnEnable encrypts
                    // it with. If decryption throws or returns an empty string, the node stays
                    // deactivated.
                    var decryptedString = Encryption.DecryptWithoutPrefix(elvezoOptions.Instance.StoreOption.SES_USER_API, LicenseWindowViewModel.Instance.LoginId);
                    if (!string.IsNullOrEmpty(decryptedString))
                    {
                        // isFirstLaunch true keeps the connected message hidden during this silent
                        // restore.
                        OnEnable(decryptedString, true);
                    }
                }
                catch (Exception ex)
                {
                    elvezoUtils.DeepLogWrite(ex.Message);
                }
            }
        }

        /// <summary>
        /// Looks up one sound by id within one library, passing each id as a single-element
        /// collection, and returns the raw response string, or an empty string when the node is
        /// unavailable. It sends both ApiKey and ClientId. ApiKey is filled only by OnReLogin, so
        /// after a restore through Init it is still empty.
        /// </summary>
        public string OnSearchSound(string soundId, string libId)
        {
            if (!NodeTreeViewModel.Instance.AvailableSESNode())
            {
                elvezoOptions.Instance.StoreOption.SES_USER_API = "";
                elvezoOptions.Instance.SaveStoreOption();
                return "";
            }
            return elvezo.CPM.CPManager.GetPSESoundsFromId([soundId], [libId], ApiKey, ClientId);
        }

        /// <summary>
        /// Starts a fresh search: clears the continuation token and, when an access token is held,
        /// returns the raw SES search result for searchWord. It returns null when the node is
        /// unavailable or no token is held, so callers must treat null as no results.
        /// </summary>
        public async Task<string> OnSearch(CancellationTokenSource cts, string searchWord, int limits, List<KeyValuePair<string, string>> extraValuePairs = null)
        {
            if (!NodeTreeViewModel.Instance.AvailableSESNode())
            {
                elvezoOptions.Instance.StoreOption.SES_USER_API = "";
                elvezoOptions.Instance.SaveStoreOption();
                return null;
            }
            _continuationToken = "";
            if (ClientId.Length > 0)
            {
                return await elvezo.CPM.CPManager.GetSearchForSES(cts, searchWord, ClientId);
            }
            return null;
        }

        public string OnNextSearch(CancellationTokenSource cts)
        {
            // Same availability guard as the other search methods, which blanks the saved key when
            // the node is unavailable.
            if (!NodeTreeViewModel.Instance.AvailableSESNode())
            {
                elvezoOptions.Instance.StoreOption.SES_USER_API = "";
                elvezoOptions.Instance.SaveStoreOption();
                return null;
            }
            return null;
        }

        /// <summary>
        /// Faceted lookup of the sounds in library libId using the held access token. The result
        /// comes back as object, and null means the node is unavailable or not logged in.
        /// </summary>
        public async Task<object> OnSearchForLibrary(CancellationTokenSource cts, string searchWord, string libId) // for faceted
        {
            if (!NodeTreeViewModel.Instance.AvailableSESNode())
            {
                elvezoOptions.Instance.StoreOption.SES_USER_API = "";
                elvezoOptions.Instance.SaveStoreOption();
                return null;
            }
            _continuationToken = "";
            if (ClientId.Length > 0)
            {
                return await elvezo.CPM.CPManager.GetSoundsForSES(cts, "", libId, ClientId);
            }
            return null;
        }

        /// <summary>
        /// Main button handler with three outcomes: restore a saved key, send the user to the web
        /// login, or log out. It is async void, so callers cannot await it.
        /// </summary>
        public async void OnAuthenticateUrl()
        {
            if (!NodeTreeViewModel.Instance.AvailableSESNode())
            {
                elvezoOptions.Instance.StoreOption.SES_USER_API = "";
                elvezoOptions.Instance.SaveStoreOption();
                return;
            }

            // Unlike in Init, IsIdentify can be true here. The restore passes isFirstLaunch false,
            // so the connected message is shown.
            if (!IsIdentify && !String.IsNullOrEmpty(elvezoOptions.Instance.StoreOption.SES_USER_API)) // 로컬에 키가 저장되어는 있으나 실제로 인증은 안한 상태
            {
                try
                {
                    var decryptedString = Encryption.DecryptWithoutPrefix(elvezoOptions.Instance.StoreOption.SES_USER_API, LicenseWindowViewModel.Instance.LoginId);
                    if (!string.IsNullOrEmpty(decryptedString))
                    {
                        OnEnable(decryptedString, false);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    elvezoUtils.DeepLogWrite(ex.Message);
                }
            }
            if (!IsIdentify)
            {
                // Processing is raised before the dialog so the node shows it is busy while the
                // question is open. Only the decline branch lowers it again.
                IsProcessing = true;
                ProcessingTitle = "Authorizing...";
                ContentDialogResult result = await Utils.ShowQuestion("Pro Sound Effects Store NOT Authorized:", "We will take you to the SES site to Login into your Account now.", false);
                if (result == ContentDialogResult.Primary)
                {
                    // The URL is fetched off the UI thread and opened only when it is non-empty
                    // and begins with the expected https identity-host prefix.
                    RxApp.TaskpoolScheduler.Schedule(() =>
                    {
                        var url = elvezo.CPM.CPManager.GetPSEAuthorizeUrl(ApiKey);
                        // ask user to Allow elvezo app
                        if (url.Length > 0 && url.StartsWith("https://identity.prosoundeffects.com"))
                        {
                            elvezoUtils.OpenUrl(url);
                        }
                    });
                }
                else
                {
                    IsProcessing = false;
                    // ProcessingTitle falls back to whatever Description currently holds.
                    ProcessingTitle = Description;
                }
            }
            else
            {
                // Logout branch: blanks and saves the stored key so Init will not restore it,
                // hides the node and removes the loaded libraries.
                IsProcessing = false;
                ProcessingTitle = Description;
                IsIdentify = false;
                elvezoOptions.Instance.StoreOption.SES_USER_API = "";
                elvezoOptions.Instance.SaveStoreOption();
                IsShowHide = false;
                ToolTip = "";
                ButtonToolTips = "Login of SES Account";
                // RefreshToolTip replaces the empty ToolTip set just above with a "Vendor: " line
                // built from Company.
                RefreshToolTip();
                Children.Clear();
            }
        }

        /// <summary>
        /// Called from the task pool, so the notice and all the state resets are scheduled on the
        /// main thread. The saved key is kept, so the next Init or button press tries it again
        /// before asking for a new login.
        /// </summary>
        private void ShowReloginNotification()
        {
            RxApp.MainThreadScheduler.Schedule(() =>
            {
                Utils.ShowInfoMessage(LogEventType.INFORMATION, "Need To Relogin Pro Sound Effects Store: ", "Your API might be Expired or Unavailable." + Environment.NewLine + "Please re-login in there.", 0, false, true);
                IsProcessing = false;
                IsIdentify = false;
                IsShowHide = false;
                ToolTip = "";
                ButtonToolTips = "Login of SES Account";
                RefreshToolTip();
                Children.Clear();
                ProcessingTitle = "Try to Re-Login!";
            });
        }

        /// <summary>
        /// Asks for confirmation and then runs OnReLogin. If the node is already identified,
        /// OnReLogin logs out instead of logging in.
        /// </summary>
        public async void OnLogin()
        {
            if (!NodeTreeViewModel.Instance.AvailableSESNode())
            {
                elvezoOptions.Instance.StoreOption.SES_USER_API = "";
                elvezoOptions.Instance.SaveStoreOption();
                return;
            }
            ContentDialogResult result = await Utils.ShowQuestion("Sound Effects Search Store NOT Authorized:", "We will take you to the SES site to Login into your Account now.", false);
            if (result == ContentDialogResult.Primary)
            {
                OnReLogin();
            }
        }

        /// <summary>
        /// Activates the node with an access token. It keeps the token in ClientId, saves it
        /// encrypted under the current LoginId and shows the identified state. It then loads
        /// libraries on the task pool and adds them to Children on the main thread. isFirstLaunch
        /// only decides whether the connected message appears.
        /// </summary>
        public void OnEnable(string apiKey, bool isFirstLaunch = true)
        {
            if (!NodeTreeViewModel.Instance.AvailableSESNode())
            {
                elvezoOptions.Instance.StoreOption.SES_USER_API = "";
                elvezoOptions.Instance.SaveStoreOption();
                return;
            }
            ClientId = apiKey; // Token
            // Encrypted with LoginId so that Init and OnAuthenticateUrl can decrypt it with the
            // same id on the next run.
            elvezoOptions.Instance.StoreOption.SES_USER_API = Encryption.Encrypt(apiKey, LicenseWindowViewModel.Instance.LoginId, false);
            elvezoOptions.Instance.SaveStoreOption();
            Title = "Sound Effects Search";
            IsShowHide = true;
            ButtonToolTips = "Logout of SES Account";
            IsIdentify = true;
            ToolTip = "Sound Effects Search";
            ProcessingTitle = "Getting Libraries...";
            // IsProcessing is lowered at once. From here on, only ProcessingTitle shows the
            // library load, until the main-thread step at the end resets it.
            IsProcessing = false;
            if (!isFirstLaunch)
            {
                Utils.ShowInfoMessage(LogEventType.SUCCESS, "Sound Effects Search Store Connected:", "Search results will now be populated by SES store purchases.", 0, false, true);
            }
            RxApp.TaskpoolScheduler.Schedule(async () =>
            {
                List<SESChildItem> childItems = new List<SESChildItem>();
                JArray libraries = new JArray();
                try
                {
                    (var isSuccess, var libraryJson) = await elvezo.CPM.CPManager.GetLibrariesForSES(ClientId);
                    if (!isSuccess) // 연동된 게정이 없다는 뜻
                    {
                        // Check for internet access
                        if (await elvezoUtils.CheckInternetAsync(true))
                        {
                            // A failed library call counts as an expired or unlinked login only
                            // when the internet check passes. When offline, the identified state
                            // is kept and nothing is shown.
                            ShowReloginNotification();
                        }
                        else
                        {
                            elvezoUtils.DeepLogWrite("SESItem: Skipping relogin notification - no internet connection");
                        }
                        return;
                    }

                    // A fetch or parse failure is logged and leaves libraries as the empty array,
                    // so the loop below adds nothing and only the final title reset runs.
                    libraries = JArray.Parse(libraryJson);
                }
                catch (Exception ex)
                {
                    elvezoUtils.DeepLogWrite(ex.Message);
                }
                foreach (var lib in libraries)
                {
                    try
                    {
                        // Each entry is expected to hold a nested library object; entries without
                        // one are skipped.
                        JObject obj = lib as JObject ?? JObject.FromObject(lib);
                        var library = obj["library"];
                        if (library != null)
                        {
                            // artWorks is parsed again from its string form. Only the first
                            // artwork supplies ArtworkUrl and the cache file name ArtworkPath.
                            var artworkArray = JArray.Parse(library["artWorks"]?.ToString() ?? "[]");
                            var artworkObj = artworkArray.FirstOrDefault() as JObject;

                            // A non-numeric totalSounds makes the int cast throw. The per-entry
                            // catch then skips that whole library.
                            var parentItem = new SESChildItem
                            {
                                Id = library["id"]?.ToString() ?? "",
                                Title = library["name"]?.ToString() ?? "",
                                Company = library["publisherName"]?.ToString() ?? "",
                                Description = library["description"]?.ToString().Replace("\n", "").Replace("\r", "") ?? "",
                                ProcessingTitle = library["description"]?.ToString().Replace("\n", "").Replace("\r", "") ?? "",
                                ImgUrl = "",
                                ArtworkUrl = artworkObj != null ? artworkObj["url"]?.ToString() : "",
                                ArtworkPath = artworkObj != null ? artworkObj["name"]?.ToString() : "",
                                TotalSounds = library["totalSounds"] != null ? (int)library["totalSounds"] : 0,
                                Parent = this,
                                IsStayingOnSelect = false
                            };
                            parentItem.ToolTip = "Vendor: " + library["publisherName"]?.ToString() +
                                Environment.NewLine + "Created: " + library["createdAt"]?.ToString() +
                                Environment.NewLine + "Last Modified: " + library["updatedAt"]?.ToString() +
                                Environment.NewLine + "Total Sounds: " + library["totalSounds"]?.ToString();
                            // ImgUrl points at the local cache path from the start, so an image
                            // downloaded on an earlier run shows before ReadImageFromSES confirms
                            // it.
                            parentItem.ImgUrl = Path.Combine(elvezoUtils.GetAppSESImagesPath(), parentItem.ArtworkPath);
                            childItems.Add(parentItem);

                            List<SESChildItem> tempChildItems = new List<SESChildItem>();
                            JToken childLibraries = library["childLibraries"];
                            if (childLibraries != null)
                            {
                                foreach (var child in childLibraries as JArray)
                                {
                                    // Each child is parsed in its own try, so one bad child is
                                    // logged and the rest still load.
                                    try
                                    {
                                        JObject childObj = child as JObject ?? JObject.FromObject(child);
                                        {
                                            // Child libraries use different field names from the
                                            // parent (vendor, artworkUrl, artworkPath, created,
                                            // lastModified) and carry their artwork path directly.
                                            var childItem = new SESChildItem
                                            {
                                                Id = childObj["id"]?.ToString() ?? "",
                                                Title = childObj["name"]?.ToString() ?? "",
                                                Company = childObj["vendor"]?.ToString() ?? "",
                                                Description = childObj["description"]?.ToString().Replace("\n", "").Replace("\r", "") ?? "",
                                                ProcessingTitle = childObj["description"]?.ToString().Replace("\n", "").Replace("\r", "") ?? "",
                                                ImgUrl = "",
                                                ArtworkUrl = childObj["artworkUrl"]?.ToString() ?? "",
                                                ArtworkPath = childObj["artworkPath"]?.ToString() ?? "",
                                                TotalSounds = childObj["totalSounds"] != null ? (int)childObj["totalSounds"] : 0,
                                                Parent = this,
                                                IsStayingOnSelect = false
                                            };
                                            childItem.ToolTip = "Vendor: " + childObj["vendor"]?.ToString() +
                                                Environment.NewLine + "Created: " + childObj["created"]?.ToString() +
                                                Environment.NewLine + "Last Modified: " + childObj["lastModified"]?.ToString() +
                                                Environment.NewLine + "Total Sounds: " + childObj["totalSounds"]?.ToString() +
                                                Environment.NewLine + "Total File Size: " + childObj["humanTotalFileSize"]?.ToString();
                                            childItem.ImgUrl = Path.Combine(elvezoUtils.GetAppSESImagesPath(), childItem.ArtworkPath);
                                            tempChildItems.Add(childItem);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        elvezoUtils.DeepLogWrite(ex.Message);
                                    }
                                }
                                // Children are attached here on the task pool while the parent is
                                // still outside the tree. The parent becomes visible only when it
                                // is added on the main thread below, and its expander shows only
                                // if at least one child parsed.
                                parentItem.Children.AddRange(tempChildItems);
                                parentItem.IsShowExpander = tempChildItems.Count > 0;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        elvezoUtils.DeepLogWrite(ex.Message);
                    }
                }
                RxApp.MainThreadScheduler.Schedule(() =>
                {
                    if (childItems.Count > 0)
                    {
                        // Libraries are appended to whatever Children already holds; the logout
                        // paths are the ones that clear it.
                        Children.AddRange(childItems);
                        IsShowExpander = Children.Count > 0;
                        foreach (var childItem in childItems)
                        {
                            ReadImageFromSES(childItem, (imgPath) =>
                            {
                                if (imgPath != null)
                                {
                                    RxApp.MainThreadScheduler.Schedule(() =>
                                    {
                                        // Setting null first forces a change notification, because
                                        // RaiseAndSetIfChanged ignores a value equal to the
                                        // current one and ImgUrl often already holds this same
                                        // cache path.
                                        childItem.ImgUrl = null;
                                        childItem.ImgUrl = imgPath;
                                    });
                                }
                            });
                            // process children
                            if (childItem.Children != null && childItem.Children.Count > 0)
                            {
                                foreach (var c in childItem.Children)
                                {
                                    SESChildItem cChild = (SESChildItem)c;
                                    ReadImageFromSES(cChild, (imgPath) =>
                                    {
                                        if (imgPath != null)
                                        {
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
                        // Set only when at least one library was loaded.
                        elvezoOptions.Instance.CPMOption.HasSESExpansion = true;
                    }
                    // Runs even when no libraries came back, ending the "Getting Libraries..."
                    // title.
                    ProcessingTitle = "World Class SFX from Award-Winning Artists";
                });
            });
        }
        /// <summary>
        /// Resolves a library's artwork to a local file on the task pool. It passes the file path
        /// to completedAction, or null when there is no URL, the URL does not parse, the file name
        /// cannot be used or the download fails. A cached file with the same name is reused without
        /// a request. completedAction runs on a task-pool thread, so callers move back to the main
        /// thread themselves.
        /// </summary>
        public void ReadImageFromSES(SESChildItem childItem, Action<string> completedAction)
        {
            RxApp.TaskpoolScheduler.Schedule(async () =>
            {
                if (childItem.ArtworkUrl != null && childItem.ArtworkUrl.Length > 0)
                {
                    try
                    {
                        // Building a Uri checks the URL. An invalid one throws into the outer
                        // empty catch and ends with a null callback.
                        _ = new Uri(childItem.ArtworkUrl);
                        // The cache file name comes from ArtworkPath, not from the URL, so two
                        // libraries with the same ArtworkPath share one file.
                        string savedFilePath = Path.Combine(elvezoUtils.GetAppSESImagesPath(), childItem.ArtworkPath);
                        if (File.Exists(savedFilePath))
                        {
                            completedAction.Invoke(savedFilePath);
                            return;
                        }
                        using (var httpClient = new HttpClient())
                        {
                            try
                            {
                                // A failed download or write is printed to the console and falls
                                // through to the null callback.
                                var bytes = await httpClient.GetByteArrayAsync(childItem.ArtworkUrl);
                                await File.WriteAllBytesAsync(savedFilePath, bytes);
                                if (File.Exists(savedFilePath))
                                {
                                    completedAction.Invoke(savedFilePath);
                                    return;
                                }
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine($"Failed to download image: {ex.Message}");
                            }
                        }
                    }
                    catch { }
                }
                completedAction.Invoke(null);
            });
        }
    }
}

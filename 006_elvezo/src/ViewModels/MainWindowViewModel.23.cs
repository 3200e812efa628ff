/*
 * Collects main-window actions that respond to the selected sound, the license state, the shared
 * database and deep-link logins. MSDecoderAndFieldRecorderCheck runs for a picked sound. It sets
 * the M/S flag from the selection's microphone text, then passes a channel count to
 * DetectFieldRecorder, which decides whether InfoStripViewModel folds the channels down. OnSyncDB
 * and CheckPSEUrl finish through callbacks and timers rather than return values. IsSyncingDB keeps
 * two syncs from overlapping. _PSEClipboardPoll repeats the clipboard check until a key is
 * accepted or three minutes pass, and _PSELoginTimeout clears a PSE login that never completes.
 * CanEditCell is the yes/no gate consulted before a metadata edit.
 */
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using elvezo;
using elvezo.Chunks.Writers;
using elvezo.Database;
using elvezo.Helper;
using elvezo.License;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Model.Services;
using elvezo.Models;
using elvezo.Models.Options;
using elvezo.Services;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Options;
using elvezo.ViewModels.Tools;
using elvezo.Views;
using elvezo.Views.Options;
using Dock.Model.Controls;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Un4seen.Bass;

namespace elvezo.ViewModels
{
    partial class MainWindowViewModel : ReactiveObject
    {
        #region [Recall Options]

        /// <summary>
        /// Restores the pitch, loop, playback-order and downmix settings saved in the ...ForRecall
        /// fields, but only once per opening of the tag view. Clearing isTagViewOpened at the end
        /// makes any further call do nothing until the flag is set again.
        /// </summary>
        public void RecallPitch_QAPState()
        {
            if (isTagViewOpened)
            {
                PitchSliderViewModel.Instance.IsPitchSliderMode = isPitchSliderModeForRecall;

                PitchSliderViewModel.Instance.sliderPitch = sliderPitchForRecall;

                InfoStripViewModel.Instance.LoopPlaybackOpacity = loopPlaybackOpacityForRecall;

                InfoStripViewModel.Instance.IsContinueEnabled = isContinueEnabledForRecall;
                InfoStripViewModel.Instance.IsShuffleEnabled = isShuffleEnabledForRecall;
                QAPViewModel.Instance.IsDmixMono = isDmixMonoForRecall;
                QAPViewModel.Instance.IsDmixStereo = isDmixStereoForRecall;
                QAPViewModel.Instance.IsMashed = isMashedForRecall;

                isTagViewOpened = false;
            }

        }//End
        #endregion


        #region [Public Buttons]

        /// <summary>
        /// Cloud-pack URLs (starting with http and containing the checked substrings) skip all
        /// detection. Their only effect is to clear a fold-down left on from the previous track.
        /// </summary>
        private void MSDecoderAndFieldRecorderCheck(SoundViewModel ritem)
        {
            if (ritem.sFolder.StartsWith("http"))
            {
                if (ritem.sFolder.Contains("wasabi"))
                {
                    if (ritem.sFolder.Contains("cloudpacks") || ritem.sFolder.Contains("bbc"))
                    {
                        if (InfoStripViewModel.Instance.IsDMixFold)  // From last track
                            InfoStripViewModel.Instance.IsDMixFold = false; // Reset Setting
                        
                        return;
                    }
                }
            } // Is CloudPack

            //auto toggle (M/S)Decoder if the Recorders above are MS
            if (TabState == TabStateEnum.Search && _AudioOption.IsAutoToggleMSDecoder)
            {
                // Each selected sound overwrites IsMS, so with several selected the last one that
                // has a microphone decides. For example, microphones "M/S pair" then "Stereo XY"
                // leave IsMS false. The Free version always gets false.
                for (int i = 0; i < ResultsViewModel.Instance.SelectedSounds.Count; i++)
                {
                    string? Microphone = ResultsViewModel.Instance.SelectedSounds[i].microphone;
                    if (Microphone == null) continue;
                    if (Microphone.ToLower().Contains(@"m/s") &&
                                        Instance.Version != VersionControl.Free)
                        InfoStripViewModel.Instance.IsMS = true;
                    else
                        InfoStripViewModel.Instance.IsMS = false;
                }
            }

            // The channel count stored with the sound is preferred. Otherwise it is read from the
            // first open playback stream, and a zero handle means no stream, so detection is
            // skipped.
            if (ritem.channels != null)
            {
                DetectFieldRecorder((int)ritem.channels);
            }
            else if (soundPlayer.Streams != null && soundPlayer.Streams.Length > 0 && soundPlayer.Streams[0] != 0)
            {
                bass.BASS_CHANNELINFO chInfo = new bass.BASS_CHANNELINFO();
                bass.BASS_ChannelGetInfo(soundPlayer.Streams[0], ref chInfo);
                DetectFieldRecorder((int)chInfo.chans);
            }
        }

        public void DetectFieldRecorder(int channels)
        {
            // IsDetectFR starts false on every call and is set true only by a TRK or F/R match in
            // the selection loop below.
            IsDetectFR = false;

            //Prevents Loading results + one-shots are NOT field recorder [forced]
            if (Instance.Version == VersionControl.Free)
                return;

            // Order matters here. A fold-down that is already on while field-recorder folding is
            // disabled keeps the player in field-recorder mode. Only after that check does the
            // disabled option, or an extracted waveform, turn field-recorder mode off.
            if (InfoStripViewModel.Instance.IsDMixFold && _AudioOption.IsFoldDownFieldRecorders == false)
            {
                soundPlayer._IsFieldRecorder = true;
                return;
            }
            if (WaveformViewModel.Instance.IsExtracted || _AudioOption.IsFoldDownFieldRecorders == false)
            {
                soundPlayer._IsFieldRecorder = false;
                return;
            }//Exited Condition

            // Fewer than three channels (or split parts) can't be a field recorder. For example, a
            // stereo file with channels = 2 turns the fold-down off and ends the method.
            if ((!soundPlayer._IsSplitFiles && channels < 3) ||
                (soundPlayer._IsSplitFiles && soundPlayer.SplitCount < 3))
            {
                InfoStripViewModel.Instance.IsDMixFold = false;
                return;
            }//Exited Condition

            // Outside the Search tab the fold-down flag is left as it was.
            if (TabState != TabStateEnum.Search) //Data Entry tab
                return;

            // Stops at the first selected sound that looks like a field recorder. A sound that
            // doesn't match clears IsDMixFold and the scan goes on, so a later match can still set
            // it.
            for (int i = 0; i < ResultsViewModel.Instance.SelectedSounds.Count; i++)
            {
                SoundViewModel svm = ResultsViewModel.Instance.SelectedSounds[i];

                //Detect TRKs
                bool IsTRKs = false;
                string? Microphone = svm.microphone;
                string? Description = svm.description;
                string? Track_Title = svm.track_title;
                // A description or title line counts as a TRK marker when it contains both "TRK"
                // and "=" and is longer than five characters, e.g. "TRK1=Boom" (nine characters).
                using (StringReader? reader = new StringReader(Description ?? string.Empty))
                {
                    string? line = string.Empty;
                    do
                    {
                        line = reader.ReadLine();
                        if (line != null)
                        {
                            if (line.Contains("TRK") && line.Contains("=") && line.Length > 5)
                                IsTRKs = true;

                        }
                    } while (line != null);
                }//End

                // A missing track title ends the whole method, not just this item, leaving
                // IsDMixFold as earlier items set it.
                if (Track_Title == null)
                    return;

                using (StringReader? reader = new StringReader(Track_Title))
                {
                    string? line = string.Empty;
                    do
                    {
                        line = reader.ReadLine();
                        if (line != null)
                        {
                            if (line.Contains("TRK") && line.Contains("=") && line.Length > 5)
                                IsTRKs = true;

                        }
                    } while (line != null);
                }//End

                // A null microphone without a TRK line ends the method for the rest of the
                // selection.
                if (Microphone == null && !IsTRKs)
                    return;

                // When IsTRKs is true the || short-circuits, so Microphone is dereferenced only
                // after it has passed the null check above.
                if (IsTRKs || Microphone.ToLower().Contains(@"f/r"))
                {
                    IsDetectFR = true;
                    InfoStripViewModel.Instance.IsDMixFold = true;
                    return;
                }
                else
                {
                    InfoStripViewModel.Instance.IsDMixFold = false;
                }

            }//End Loop

        }//End

        /// <summary>
        /// Posts the MAC address, machine name, user name, build and license details as form fields
        /// to the license log endpoint, then waits for the reply synchronously.
        /// </summary>
        public void New_Log(String user_id, String license_id, String buildDate)
        {
            string url = "https://www.vendor.example/trial-license/new-log";
            string mac = Utils.GetMACAddress();
            string username = Environment.UserName;
            string machine = Environment.MachineName;
            string os = "mac";

            var parms = new List<KeyValuePair<string, string>>();
            parms.Add(new KeyValuePair<string, string>("mac", mac));
            parms.Add(new KeyValuePair<string, string>("machine", machine));
            parms.Add(new KeyValuePair<string, string>("user", username));
            parms.Add(new KeyValuePair<string, string>("os", os));
            parms.Add(new KeyValuePair<string, string>("build", buildDate));
            parms.Add(new KeyValuePair<string, string>("license_id", license_id));

            // A user_id of "0" is left out of the form.
            if (user_id != "0")
                parms.Add(new KeyValuePair<string, string>("user_id", user_id));


            // Status is FREE or TRIAL for those license types and Start for any other license.
            if (LicenseWindowViewModel.Instance.ActivatedLicense.GetLicense() is FreeLicense)
            {
                parms.Add(new KeyValuePair<string, string>("status", "FREE"));
            }
            else if (LicenseWindowViewModel.Instance.ActivatedLicense.GetLicense() is TrialLicense)
            {
                parms.Add(new KeyValuePair<string, string>("status", "TRIAL"));
            }
            else
            {
                parms.Add(new KeyValuePair<string, string>("status", "Start"));
            }

            try
            {
                // .Result blocks the calling thread until the post completes. Any failure, network
                // or otherwise, is caught and ignored, so the caller never learns whether the log
                // was sent.
                using (var httpClient = new HttpClient(new HttpClientHandler()))
                {
                    var content = new FormUrlEncodedContent(parms);
                    var response = httpClient.PostAsync(url, content);
                    response.Result.EnsureSuccessStatusCode();
                    var result = response.Result.Content.ReadAsStringAsync().Result;
                }
            }
            catch (HttpRequestException) //Internet Is Off
            {

            }
            catch (Exception) //some other exception
            {
            }

        }//End

        /// <summary>
        /// IsSyncingDB makes overlapping calls return at once. It is cleared at the end of the
        /// server-check callback, or immediately when the connection string yields no address.
        /// </summary>
        private void OnSyncDB()
        {
            if (IsSyncingDB) return;
            IsSyncingDB = true;

            // For RemoteDB entries, always refresh connection string IP from LLS data
            // This ensures IP switching when the master DB host changes
            if (SelectedHotSwapDB.IsRemoteDB && UserSessionManager.Instance.TeamsAddonEnabled)
            {
                var sharedDBs = TeamsOptionViewModel.Instance?.SharedDatabases;
                if (sharedDBs != null)
                {
                    string dbName = SelectedHotSwapDB.Name;
                    // A shared database matches by name with or without the "(S)" prefix.
                    var match = sharedDBs.FirstOrDefault(d =>
                        d.DatabaseName == dbName || d.DatabaseName == "(S)" + dbName);
                    if (match != null && !string.IsNullOrEmpty(match.HostIP) && match.Port > 0)
                    {
                        string fileName = "file:" + SelectedHotSwapDB.FullPath;
                        string expectedConn = $"{fileName}?node=secondary&connect=tcp://{match.HostIP}:{match.Port}";
                        if (SelectedHotSwapDB.ConnectionString != expectedConn)
                        {
                            Utils.DeepLogWrite($"OnSyncDB: Updating connection string IP from LLS for '{dbName}': {match.HostIP}:{match.Port}");
                            SelectedHotSwapDB.ConnectionString = expectedConn;
                        }
                    }
                }
            }

            //Check Server, then Proceeds
            (string serveraddr, string port) = ManageDBOptionViewModel.Instance.GetIPPortFromConnectionString(SelectedHotSwapDB.ConnectionString);
            // An empty address from the connection string means there is no server to check, so
            // the sync ends here.
            if (serveraddr.Length > 0)
            {
                ManageDBOptionViewModel.Instance.CheckDSServer(serveraddr + ":" + port, (bool result) =>
                {

                    if (result)
                    {

                        // Once the server answers, imports, groups and cloud packs are reread and
                        // IsLiveDSServer is set.
                        NodeTreeViewModel.Instance.ReadImports();

                        NodeTreeViewModel.Instance.ReadGroups();
                        NodeTreeViewModel.Instance.ReadCloudPacks(); //IsStartup=false

                        Utils.ShowInfoMessage(
                                LogEventType.Success, //Success,
                                "(S)erver Database Online:",
                                $"The NodeTree items were just refreshed.",
                                0, false, true);

                        IsLiveDSServer = true;
                    }
                    else // Server Down
                    {
                        //Cannot Locate Server Database because NOT on Intranet nor VPN Protected
                        IsLiveDSServer = false;
                        Utils.ShowInfoMessage(
                                                LogEventType.Warning,
                                                "(S)erver Database Offline:",
                                                $"Cannot reach the database server at {serveraddr}:{port}\n" +
                                                $"Changes you make will sync when the server comes back online.", 0,
                                                false, true);
                    }
                    IsSyncingDB = false;

                });
            }
            else
                IsSyncingDB = false;
        }

        /// <summary>
        /// Calling Stop first keeps at most one poll timer alive. Elapsed fires on a pool thread,
        /// so each tick hands CheckPSEUrl("") to the UI thread, which makes it read the clipboard
        /// and then the callback file.
        /// </summary>
        public void StartPSEClipboardPolling()
        {
            StopPSEClipboardPolling();

            _PSEClipboardPoll = new System.Timers.Timer();
            _PSEClipboardPoll.AutoReset = true;
            _PSEClipboardPoll.Interval = 2000; // 2 seconds
            _PSEClipboardPoll.Elapsed += (ss, ee) =>
            {
                Dispatcher.UIThread.InvokeAsync(() => CheckPSEUrl(""));
            };
            _PSEClipboardPoll.Start();

            // Fallback: stop polling after 3 min
            var poll = _PSEClipboardPoll;
            System.Threading.Tasks.Task.Delay(TimeSpan.FromMinutes(3))
            .ContinueWith(_ => Dispatcher.UIThread.Post(() =>
            {
                if (_PSEClipboardPoll == poll)
                    StopPSEClipboardPolling();
            }));
        }

        public void StopPSEClipboardPolling()
        {
            // Nulling the field after disposal is how the restart and the delayed stop see that no
            // timer is running.
            if (_PSEClipboardPoll != null)
            {
                _PSEClipboardPoll.Stop();
                _PSEClipboardPoll.Dispose();
                _PSEClipboardPoll = null;
            }
        }

        /// <summary>
        /// Deep link handler for elvezo:// login URLs.
        /// Without a URL it reads the clipboard, then falls back to a temp callback file.
        /// </summary>
        public async void CheckPSEUrl(string tokenUrl = "")
        {
            // This method is async void, so callers, including the poll timer, can't await it or
            // observe its exceptions; the clipboard and file reads are wrapped in try/catch for
            // that reason. A URL passed in skips the clipboard read.
            if (tokenUrl == "")
            {
                TopLevel topLevel = TopLevel.GetTopLevel(MainWindow.Instance);
                IClipboard clipboard = topLevel?.Clipboard;
                if (clipboard is not null)
                {
                    try { tokenUrl = await clipboard.GetTextAsync(); }
                    catch (Exception) { }
                }
            }
            // Fallback: check temp file written by the URL callback
            if (string.IsNullOrEmpty(tokenUrl) || !tokenUrl.StartsWith("elvezo://"))
            {
                // The callback file is deleted after reading so the next poll tick doesn't process
                // the same URL again.
                try
                {
                    string tempFile = System.IO.Path.Combine(
                        System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                        "elvezo", "pse_url_callback.tmp");
                    if (System.IO.File.Exists(tempFile))
                    {
                        tokenUrl = System.IO.File.ReadAllText(tempFile).Trim();
                        System.IO.File.Delete(tempFile);
                        Utils.DeepLogWrite("CheckPSEUrl: read URL from temp file");
                    }
                }
                catch { }
            }
            if (tokenUrl != null && tokenUrl.Length > 0)
            {
                Utils.DeepLogWrite($"CheckPSEUrl: tokenUrl received ({tokenUrl.Length} chars)");
            }
            if (tokenUrl != null && tokenUrl.Length > 0)
            {
                // Only these two URL prefixes are acted on, and only while a PSE node is
                // available.
                if (tokenUrl.StartsWith("https://www.prosoundeffects.com/partner?partner=elvezo") ||
                    tokenUrl.StartsWith("elvezo://prosoundeffects/login/"))
                {
                    bool blCloudPack = NodeTreeViewModel.Instance.AvailablePSENode();
                    if (blCloudPack)
                    {
                        TopLevel topLevel2 = TopLevel.GetTopLevel(MainWindow.Instance);
                        IClipboard clipboard = topLevel2?.Clipboard;
                        if (clipboard is not null)
                        {
                            // Clearing the clipboard keeps the next poll tick from handling the
                            // same link a second time.
                            try { await clipboard.SetTextAsync(string.Empty); }
                            catch (Exception) { }
                        }

                        var tokens = tokenUrl.Split("/login/", System.StringSplitOptions.RemoveEmptyEntries);
                        if (tokens.Length == 2)
                        {
                            if (tokens[1] is string apiKey)
                            {
                                if (apiKey.EndsWith("/"))
                                    apiKey = apiKey.Substring(0, apiKey.Length - 1);

                                // Validate a PSE login attempt is actually in progress
                                // before accepting this deep link. Prevents malicious websites
                                // from programmatically opening elvezo:// URLs to inject API keys.
                                if (NodeTreeViewModel.Instance != null && NodeTreeViewModel.Instance.PSELibrary != null && NodeTreeViewModel.Instance.PSELibrary.IsProcessing)
                                {
                                    // An accepted key stops polling and returns before the timeout
                                    // code below, so a completed login never starts the 30-second
                                    // timer.
                                    if (apiKey.StartsWith("pse_api_"))
                                    {
                                        Utils.DeepLogWrite($"CheckPSEUrl: Enabling PSE with key");
                                        StopPSEClipboardPolling();
                                        NodeTreeViewModel.Instance.EnablePSEItem(apiKey);
                                        return;
                                    }
                                    else
                                    {
                                        Utils.DeepLogWrite($"CheckPSEUrl: apiKey doesn't start with pse_api_");
                                    }
                                }
                                else
                                {
                                    Utils.DeepLogWrite($"CheckPSEUrl: PSELibrary IsProcessing={NodeTreeViewModel.Instance?.PSELibrary?.IsProcessing}");
                                }
                            }
                        }
                        else
                        {
                            Utils.DeepLogWrite($"CheckPSEUrl: Split on /login/ gave {tokens.Length} tokens (expected 2)");
                        }
                    }
                }
            }

            // Timeout: if PSE is still processing but no deep link arrived,
            // start a 30-second window. If nothing arrives by then, reset.
            if (NodeTreeViewModel.Instance != null && NodeTreeViewModel.Instance.PSELibrary != null && NodeTreeViewModel.Instance.PSELibrary.IsProcessing)
            {
                // Only one timeout timer exists at a time. Later calls while it runs don't restart
                // it, so the 30 seconds count from the first call that found PSE processing.
                if (_PSELoginTimeout == null)
                {
                    _PSELoginTimeout = new System.Timers.Timer();
                    _PSELoginTimeout.AutoReset = false;
                    _PSELoginTimeout.Interval = 30000; // 30 seconds
                    // Elapsed runs on a pool thread, so ClearStatus is scheduled on the main
                    // thread. The timer then stops, disposes itself and clears the field so a
                    // later login can open a fresh window.
                    _PSELoginTimeout.Elapsed += (ss, ee) =>
                    {
                        if (NodeTreeViewModel.Instance != null && NodeTreeViewModel.Instance.PSELibrary != null && NodeTreeViewModel.Instance.PSELibrary.IsProcessing)
                        {
                            RxApp.MainThreadScheduler.Schedule(() =>
                            {
                                NodeTreeViewModel.Instance.PSELibrary.ClearStatus();
                            });
                        }
                        ((System.Timers.Timer)ss).Stop();
                        ((System.Timers.Timer)ss).Dispose();
                        _PSELoginTimeout = null;
                    };
                    _PSELoginTimeout.Start();
                }
            }
        }

        /// <summary>
        /// Gate for metadata editing. Call this FIRST before any edit operation.
        ///
        /// Checks (in order):
        ///   1. Version — metadata editing is blocked in the Free edition
        ///   2. Single file: cloud files, split files and missing files are blocked
        ///   3. Multi-select: blocked if any file is split or missing, if the file types differ,
        ///      or if the field is the filename
        ///   4. Field editability for the file type
        ///   5. Sync folder guard — block ID3 edits in Dropbox/OneDrive/Google Drive (prevents sync issues)
        /// </summary>
        public bool CanEditCell(string field, object value, SoundViewModel svm, bool isTabEvent)
        {
            // Every failed check returns false. isTabEvent suppresses the info and warning popups
            // but not the sync-folder message, and any exception is logged and also yields false.
            try
            {
                if (Instance.Version == VersionControl.Free)
                {
                    Instance.IsFreeEditionMessage("'Metadata Editing'");
                    return false;
                }

                var file = svm.GetFullPath();
                // The extension for svm.type is appended when the path doesn't already end with
                // it, so the existence and format checks below see the full file name.
                string ext = Utils.GetExtensionFromType(svm.type);
                if (!file.ToLower().EndsWith(ext))
                    file += ext;

                // Determine if we're editing a single file or multiple
                if (ResultsViewModel.Instance.SelectedSounds.Count == 1)
                {
                    // ── CLOUD FILES: cannot be edited (remote, no write access) ──
                    if (svm is PSESoundViewModel || svm is SESSoundViewModel)
                    {
                        if (!isTabEvent)
                            Utils.ShowInfoMessage(
                                LogEventType.Warning,
                                "Metadata Editing Issue:",
                                $"This is NOT allowed for CloudBased files.",
                                0, false, true);
                        return false;
                    }

                    // ── SPLIT FILES: blocked ──
                    if (svm.is_split != null && svm.is_split == (long)SplitType.HEAD_TAIL)
                    {
                        if (!isTabEvent)
                            Utils.ShowInfoMessage(
                                LogEventType.Warning,
                                "Metadata Editing Issue:",
                                $"This operation is NOT allowed for Split files currently.",
                                0, false, true);
                        return false;
                    }

                    // ── FILE EXISTENCE: file must be on disk (live online) to accept metadata writes ──
                    if (!File.Exists(file))
                    {
                        if (!isTabEvent)
                        {
                            if (file.StartsWith("http") || Encryption.IsEncrypt(file))
                                Utils.ShowInfoMessage(
                                    LogEventType.Information,
                                    "Metadata Editing:",
                                    $"http: files are readonly and NOT possible to edit.",
                                    0, false, true);
                            else
                                Utils.ShowInfoMessage(
                                    LogEventType.Information,
                                    "Metadata Editing:",
                                    $"This file do NOT exist to be able to write metadata to.",
                                    0, false, true);
                        }
                        return false;
                    }
                }
                else
                {
                    // Multi-select: blocks the entire batch if ANY selected file is split or missing
                    if (ResultsViewModel.Instance.SelectedSounds.Where(x => x.is_split != null && x.is_split == (long)SplitType.HEAD_TAIL).ToList().Count > 0)
                    {
                        if (!isTabEvent)
                            Utils.ShowInfoMessage(
                                LogEventType.Warning,
                                "Metadata Editing:",
                                $"This operation is NOT allowed for Split files currently.",
                                0, false, true);
                        return false;
                    }

                    // Each selected path gets its own type's extension, in the same way as the
                    // single-file path, before all of them are checked for existence.
                    var files = ResultsViewModel.Instance.SelectedSounds.Select(x =>
                    {
                        var path = x.GetFullPath();
                        var extension = Utils.GetExtensionFromType(x.type);
                        return path.ToLower().EndsWith(extension) ? path : path + extension;
                    }).ToList();
                    if (!Instance.DoAllFilesExist(files))
                    {
                        if (!isTabEvent)
                            Utils.ShowInfoMessage(
                                LogEventType.Information,
                                "Metadata Editing:",
                                $"Some files are NOT online or currently missing.",
                                0, false, true);
                        return false;
                    }

                    // All selected files must be of the same type
                    HashSet<string> setOfFileTypes = new HashSet<string>();
                    // Sounds with no type are ignored, so one typed file among untyped ones still
                    // counts as a single type.
                    foreach (var item in ResultsViewModel.Instance.SelectedSounds)
                        if (!String.IsNullOrEmpty(item.type) && !setOfFileTypes.Contains(item.type))
                            setOfFileTypes.Add(item.type);

                    if (setOfFileTypes.Count > 1)
                    {
                        if (!isTabEvent)
                            Utils.ShowInfoMessage(
                                LogEventType.Warning,
                                "Metadata Editing:",
                                $"This is NOT allowed with multiple file [types] selected.",
                                0, false, true);
                        return false;
                    }

                    // The filename can't be edited with multiple files selected
                    if (field == "filename")
                    {
                        if (!isTabEvent)
                            Utils.ShowInfoMessage(
                                LogEventType.Information,
                                "Metadata Editing:",
                                $"The [filename] can NOT changed with multiple selected files.",
                                0, false, true);
                        return false;
                    }
                }

                // ── FIELD EDITABILITY: underlying format determines which metadata chunks exist ──
                bool blEditable = DetailsViewModel.Instance.IsEditableField(field, value, file);
                // "groups" skips the editability message here, but it is still refused at the end,
                // after the sync-folder check.
                if (field != "groups" && blEditable == false)
                {
                    if (field == "track_title")
                    {
                        if (!isTabEvent)
                            Utils.ShowInfoMessage(
                                LogEventType.Warning,
                                "Metadata Editing:",
                                $"The [track_title] field is prevented from being edited if contains TRK= names.",
                                0, false, true);
                    }
                    else
                    {
                        if (!isTabEvent)
                            Utils.SetMark($"Non-Editable field for file type [{field}]", true, false);
                    }
                    return false;
                }

                // ── ID3 IN SYNC FOLDER: Dropbox/OneDrive/Google Drive trigger sync conflicts and locks ──
                if (elvezoOptions.Instance.MetadataUCSOption.IsID3Edit)
                {
                    // The sync-folder guard applies only when ID3 editing is on and the ID3 writer
                    // handles the field; the list it checks depends on whether the file is AIFF or
                    // WAVE. Dropbox and Google Drive paths are blocked only while their sync
                    // process is running, and a OneDrive path is blocked in all cases.
                    if (ID3ChunkWriter.CheckFieldInList(field, (Utils.isAiffFile(file) || Utils.isWaveFile(file))))
                    {
                        //files are NOT allowed in synced locations
                        if ((file.ToLower().Contains("dropbox") && Utils.IsProcessRunnning("Dropbox")) ||
                            (file.Contains("google drive") && Utils.IsProcessRunnning("googledrivesync")) ||
                            (file.ToLower().Contains("onedrive")))
                        {
                            Utils.ShowMessage(LogEventType.Warning, $"Editing the ID3 chunk is NOT allow for files in " +
                                        $"Dropbox OR Google Drive OR OneDrive currently to avoid sync issues.",
                                                            "TIP: Turn OFF 'Edit ID3 Chunk' in the Chunks Option Tab to be able to" +
                                                            $" edit this field in these locations OR shut off the Synced Folder Process.");
                            return false;
                        }
                    }
                }

                if (field == "groups")
                    return false;
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message + Environment.NewLine + ex.StackTrace);
                return false;
            }

            return true;
        }//End
        #endregion


    }//Class End
}//Namespace End

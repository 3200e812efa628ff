/*
 * Handles a change of the selected sound row. dgdGlobalRowChanged first clears what the previous
 * sound left behind: trigger and sampler modes, waveform markers, zoom and undo lists, player
 * positions and edit flags. It then picks the item to load (the passed row, or SelectedSound when
 * none is passed) and checks the account, license and file existence. It also resolves cloud,
 * cached and split-file paths, returning early with a waveform label or an info message when
 * something is missing. Finally it draws the waveform, decides whether playback must wait for the
 * draw, and calls PlayRecord unless a flag blocks it. The method is async void, so callers cannot
 * await it, and the code after each await resumes later on the captured context.
 */
using Avalonia.Controls;
using Avalonia.ReactiveUI;
using Avalonia.Styling;
using Avalonia.Threading;
using elvezo.Helper;
using elvezo.Models;
using elvezo.Models.NodeTree;
using elvezo.Models.Options;
using elvezo.Models.Tools;
using elvezo.Services;
using elvezo.Tcp;
using elvezo.Theme;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.NodeTree;
using elvezo.ViewModels.Tools;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dock.Model.Core;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ReactiveUI;
using Svg.Skia;
using MyWaveForm = elvezo.WPFSoundVisualizationLib.WaveformEngine;
using elvezo.WPFSoundVisualizationLib;
using elvezo.Views;
using Avalonia.Platform.Storage;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using elvezo.CPM;
using System.ServiceModel.Syndication;
using elvezo.License;
using System.Collections.Concurrent;
using Dock.Model.Avalonia;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using elvezo.Model;
using elvezo.Model.Enum;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace elvezo.ViewModels
{
    public partial class MainWindowViewModel : ReactiveObject
    {
        /// <summary>
        /// Runs on each grid selection change, and rItem may be null, in which case the current
        /// SelectedSound is used. Because the method is async void, a second call can begin while
        /// an earlier one is still waiting on a download or background task, and both use the same
        /// instance fields.
        /// </summary>
        public async void dgdGlobalRowChanged(SoundViewModel rItem)
        {
            // These three flags are set before the waveform check, so they change even when the
            // method returns straight away.
            bDownloadingCacheFile = false;
            IsHttp = false;
            IsResultsRowClicked = true;
            // Most later steps dereference WaveformViewModel.Instance, so without it nothing else
            // is reset or loaded.
            if (WaveformViewModel.Instance == null) return;

            // Exit Trigger Mode if active (because selecting new record)
            if (InfoStripViewModel.Instance.IsTriggerMode)
            {
                // Trigger and sampler modes belong to the previous sound, so both are switched off
                // and the new sound does not open in either mode.
                Utils.DeepLogWrite("dgdGlobalRowChanged: Exiting Trigger Mode due to new record selection");
                InfoStripViewModel.Instance.IsTriggerMode = false;
            }

            // Exit Sampler Mode if active (because selecting new record)
            if (InfoStripViewModel.Instance.IsSamplerMode)
            {
                Utils.DeepLogWrite("dgdGlobalRowChanged: Exiting Sampler Mode due to new record selection");
                InfoStripViewModel.Instance.IsSamplerMode = false;
            }

            // Hiding the trigger and MIDI playhead markers and zeroing _SkipSilencePos keeps
            // positions from the previous file from being applied to the new one.
            WaveformViewModel.Instance.mrkTriggerVisible = false;
            WaveformViewModel.Instance.mrkMidiPlayheadVisible = false;
            SoundPlayer.Instance._SkipSilencePos = 0;
            WaveformViewModel.Instance.IsCloudLoading = false;
            WaveformViewModel.Instance.IsRectCloudProgressVisible = false;
            Utils.ClearWaveformLabel();
            bIsDrawn = false;

            // Cancel any pending cloud stream from previous selection
            soundPlayer.CancelPendingCloudStream();
            soundPlayer.Stop();
            _WaveformOption.IsMnuTrimFileActive = false;
            QAPViewModel.Instance.IsMashBtnVisible = false;
            cloudTempFullPath = "";
            // The revision zoom bounds use -1 as the unset value, the same value given below to
            // _zoomStart, _zoomEnd and mrkEndTime.
            WaveformViewModel.Instance._zoomStartBytesForRev = -1;
            WaveformViewModel.Instance._zoomEndBytesForRev = -1;
            WaveformViewModel.Instance.bRegionPresent = false;

            // A reversed sound or region works from strTempReversedFile, so the path is cleared
            // together with both flags and the new sound starts unreversed.
            if (IsReversed)
            {
                IsReversed = false;
                IsReversedRegion = false;
                strTempReversedFile = "";
            }

            bIsEdited = false;

            // Clear SYNC marker when selecting different file
            if (MarkersViewModel.Instance != null)
            {
                MarkersViewModel.Instance.IsSyncExist = false;
            }

            // With the auto-toggle option on, IsMS is switched off for every new row. With the
            // option off, its state carries over from the previous sound.
            if (elvezoOptions.Instance.AudioOption.IsAutoToggleMSDecoder)
            {
                if (InfoStripViewModel.Instance.IsMS)
                {
                    InfoStripViewModel.Instance.IsMS = false;
                }
            }

            WaveformViewModel.Instance.bPreventPlayingUntilDraw = false;
            // isPreventPlaying takes the waveform view model's IsEditedFileSaved value as it
            // stands at this point of the reset.
            isPreventPlaying = WaveformViewModel.Instance.IsEditedFileSaved;

            // The player matrix, pitch ball, QAP label colour, solo buttons and the extract, merge
            // and sum-to-mono flags return to their defaults before the new item is looked at.
            soundPlayer.ResetMatrix();

            ProcessViewModel.Instance.ResetPitchBall();

            QAPViewModel.Instance.QAPLabelColor(4); //set buttons background: default
            WaveformViewModel.Instance.IsExtracted = false;
            QAPViewModel.Instance.SoloClear(0); //set buttons background: default
            WaveformViewModel.Instance.IsMerged = false;
            Instance.IsSummed2Mono = false;

            // The pitch slider is set from rItem only on the Results tab and only while it is
            // unlocked. A locked slider keeps its value across selections.
            if (!PitchSliderViewModel.Instance.IsPitchSliderLock && TabState == TabStateEnum.Results)
            {
                SetPitchSliderToDefault(rItem);
            }
            // IsContinue is copied from the main options on every selection, and SmartLoop(false)
            // turns smart looping off for the new sound.
            InfoStripViewModel.Instance.IsContinue = _MainOption.IsContinue;
            InfoStripViewModel.Instance.SmartLoop(false);
            bFirstIndex = false;

            {
                // The ClearWaveForm delegate can be unset, so both the timeline instance and the
                // delegate are checked before the call.
                if (WaveformTimelineViewModel.Instance != null && WaveformTimelineViewModel.Instance.ClearWaveForm != null)
                    WaveformTimelineViewModel.Instance.ClearWaveForm();
                WaveformViewModel.Instance.ClearSpectralAnalysis();
                extractedChansOld.Clear();
                // The temp file in sFileWithoutRegionName is deleted only when rItem is given and
                // its path differs from the temp path, compared case-insensitively. For example,
                // "C:\A\X.WAV" and "c:\a\x.wav" count as the same file, so that temp file is kept.
                if (sFileWithoutRegionName.Length > 0 && rItem != null)
                {
                    if (sFileWithoutRegionName.ToLower().CompareTo(rItem.sFullPath.ToLower()) != 0)
                    {
                        // Store the temp file path before clearing
                        string tempFileToDelete = sFileWithoutRegionName;

                        // Clean up temp file on a background thread to avoid blocking the UI thread
                        await Task.Run(() =>
                        {
                            try
                            {
                                if (File.Exists(tempFileToDelete))
                                {
                                    // KillBASS runs just before the delete and only when the file
                                    // exists. An exception from either call is logged and dropped,
                                    // so the selection continues.
                                    soundPlayer.KillBASS();
                                    File.Delete(tempFileToDelete);
                                    Utils.DeepLogWrite("Cleaned up temp file: " + Path.GetFileName(tempFileToDelete));
                                }
                            }
                            catch (Exception ex)
                            {
                                Utils.DeepLogWrite("Error cleaning temp file: " + ex.Message);
                            }
                        });
                    }
                }
            }

            // The temp path is cleared whether or not a file was deleted, so the next selection
            // does not compare against it again.
            sFileWithoutRegionName = "";
            WaveformViewModel.Instance.IsmrkStartVisible = false;
            WaveformViewModel.Instance.IsmrkEndVisible = false;

            WaveformViewModel.Instance.mrkInYellowVisible = false;
            WaveformViewModel.Instance.mrkOutYellowVisible = false;
            WaveformViewModel.Instance.mrkTriggerVisible = false;
            // zoomList and zoomLevel drive zoom undo and redo. Clearing them along with the
            // delete-region, revision, frame length, marker history and sync point lists drops the
            // undo state tied to the previous file.
            WaveformViewModel.Instance.zoomList.Clear();
            WaveformViewModel.Instance.zoomLevel = 0;                  //for redo/undo
            WaveformViewModel.Instance._zoomStart = -1;
            WaveformViewModel.Instance._zoomEnd = -1;
            WaveformViewModel.Instance.bRegionRemember = false;
            WaveformViewModel.Instance._zoomed = false;
            WaveformViewModel.Instance.mrkEndTime = -1;
            WaveformViewModel.Instance.delRgnList.Clear();
            WaveformViewModel.Instance.revisionList.Clear();               //for comparison
            WaveformViewModel.Instance.frameLengthList.Clear();
            WaveformViewModel.Instance.markerHistoryList.Clear();
            WaveformViewModel.Instance.syncPointList.Clear();
            oldScale = -1;

            // This runs after the marker and zoom fields above are reset, so it reads the cleared
            // values.
            InfoStripViewModel.Instance.MyWFUpdateStartEndLength(true);

            WaveformViewModel.Instance.selectionHighlightVisible = false;
            WaveformViewModel.Instance.selectionRangeVisible = false;
            WaveformViewModel.Instance.selectionBoxVisible = false;

            // The player restarts with no pause position, deactivation position -1, and split-file
            // and field recorder modes off; _IsSplitFiles is set again only by the split branch
            // below.
            soundPlayer._PausePos = 0;
            soundPlayer._DeActivePos = -1;

            soundPlayer._IsSplitFiles = false;

            soundPlayer._IsPaused = false;

            soundPlayer._IsFieldRecorder = false;


            bIsEdited = false;

            // postDLCmd is emptied so a value stored for the previous row does not carry over.
            postDLCmd = "";

            // The metadata panel is refreshed before the item is resolved, so it updates even when
            // one of the early returns below is taken.
            MetadataViewModel.Instance.DisplayMetaChunks(true);

            // ritem is the working item: the passed row when given, otherwise SelectedSound. The
            // split-file branch below may later replace it with the first split file.
            SoundViewModel ritem = null;
            bRendered = false;

            isLocalCloud = false;

            if (rItem == null)
            {
                ritem = SelectedSound;
            }
            else
            {
                ritem = rItem;
            }

            // With no row passed and nothing selected, the method ends here with all the state
            // above already reset.
            if (ritem == null)
            {
                return;
            }

            // For an item in an encrypted folder, a null or empty strUserID clears the waveform
            // data, shows "Wrong User Account" and stops. With a user ID, both Auth and UnAuth
            // cloud packs set IsUnPurchasedCP to false.
            if (Encryption.IsEncrypt(ritem.sFolder))
            {
                if (strUserID == null || strUserID.Length == 0)
                {
                    Utils.SetWaveformLabel("Wrong User Account");

                    MyWaveForm.Instance = null;
                    WaveformEngine.Instance.ClearWaveformData();
                    return;
                }
                else if (ritem.is_cloudpack == CloudPackType.Auth)
                {
                    IsUnPurchasedCP = false;
                }
                else if (ritem.is_cloudpack == CloudPackType.UnAuth)
                    IsUnPurchasedCP = false;
            }

            // The cloud temp path below is built from appDataCloud, the file name and the
            // extension, so a missing value stops the load; only the Tag tab shows a label for it.
            if (ritem == null || string.IsNullOrEmpty(appDataCloud) || string.IsNullOrEmpty(ritem.sFilenameOnly) || string.IsNullOrEmpty(ritem.sExtension) || string.IsNullOrEmpty(ritem.sFullPath))
            {
                if (TabState == TabStateEnum.Tag)
                    Utils.SetWaveformLabel("Taglist File Missing");
                return;
            }

            // Example: appDataCloud "/cache", sFilenameOnly "boom" and sExtension ".wav" give
            // "/cache/boom.wav".
            cloudTempFullPath = Path.Combine(appDataCloud, ritem.sFilenameOnly + ritem.sExtension);

            if (ritem.is_cloudpack != CloudPackType.Local)
            {
                // Example: a non-local item whose sFullPath "/cache/boom.wav" no longer exists
                // gives isHttp false, fileExists false and isLocalComplete false, so the reset
                // below runs. An "http..." path, or an encrypted path, skips the reset.
                string sFullPath = ritem.sFullPath;
                string sFolder = ritem.sFolder;
                bool isHttp = sFullPath.StartsWith("http");
                bool fileExists = !isHttp && File.Exists(sFullPath);
                bool isLocalComplete = !isHttp && fileExists && Utils.DetermineLocalCloud(sFullPath);
                bool isEncrypted = Encryption.IsEncrypt(sFullPath);

                Utils.DeepLogWrite($"Cloud path check: sFullPath='{sFullPath}', sFolder='{sFolder}', isHttp={isHttp}, fileExists={fileExists}, isLocalComplete={isLocalComplete}, isEncrypted={isEncrypted}");

                // If this is a cloud file but sFullPath is NOT a valid local path (not http, not encrypted, not complete locally),
                // reset sFolder so the cloud download/extract logic re-resolves it from the database.
                if (!isHttp && !isEncrypted && !isLocalComplete)
                {
                    Utils.DeepLogWrite("Cloud file sFullPath points to missing/incomplete local temp file, resetting sFolder to re-resolve from DB");
                    ritem.sFolder = "";
                    ritem.sFilename = "";
                    Utils.DeepLogWrite($"After reset: sFullPath='{ritem.sFullPath}', sFolder='{ritem.sFolder}'");
                }
            }

            if (ritem.sFullPath.StartsWith("http"))
            {
                if (string.IsNullOrEmpty(cloudTempFullPath))
                {
                    return;
                }

                // For http items, isLocalCloud records whether Utils.DetermineLocalCloud accepts
                // the temp copy at cloudTempFullPath. The empty check is a guard, since that path
                // was set just above.
                isLocalCloud = Utils.DetermineLocalCloud(cloudTempFullPath);
                Utils.DeepLogWrite($"HTTP file detected - cloudTempFullPath: {cloudTempFullPath}, isLocalCloud: {isLocalCloud}");
            }

            // PSE and SES items get their cache path here. The later CreateCachePath call skips
            // these two types, so this value stays in use for them.
            if (ritem.is_cloudpack == CloudPackType.PSE || ritem.is_cloudpack == CloudPackType.SES)
            {
                bool useWaveformCaching = _WaveformOption.IsUseWaveformCaching;
                sCachePath = CreateCachePath(ritem, false);
                // Skip re-download only if caching is ON and cache file exists
                bool skipDownload = useWaveformCaching && !string.IsNullOrEmpty(sCachePath) && File.Exists(sCachePath);
                // With caching off, or with no cache file present, the waveform data is downloaded
                // again on every selection of the item.
                if (!skipDownload)
                {
                    // Palettized PSE items need a waveformDataUrl, and SES items with a URL
                    // download straight to sCachePath. Any other PSE or SES item shows "CloudPack
                    // File Missing", clears the waveform and stops.
                    if (ritem is PSESoundViewModel psePal && !string.IsNullOrEmpty(psePal.waveformDataUrl))
                    {
                        // Palettized PSE: download the waveform data as json beside the cloud temp file.
                        string destPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(cloudTempFullPath),
                            System.IO.Path.GetFileNameWithoutExtension(cloudTempFullPath) + ".json");
                        // For cloudTempFullPath "/cache/boom.wav", destPath is "/cache/boom.json",
                        // and the stale file checked below is "/cache/boom.wf".
                        await elvezo.CPM.CPManager.DownloadWaveFormDataForPSE(psePal.waveformDataUrl, destPath);
                        // Delete stale cached .wf so it's rebuilt from the json on next draw.
                        string staleWf = System.IO.Path.ChangeExtension(destPath, ".wf");
                        if (System.IO.File.Exists(staleWf))
                        {
                            // A failed delete is ignored, and loading continues with the
                            // downloaded json.
                            try { System.IO.File.Delete(staleWf); } catch { }
                        }
                        // The loaded-waveform counter returns to 0 once it passes 100: 101 becomes
                        // 0, while 100 is kept. This happens only on the palettized PSE path.
                        if (elvezoOptions.Instance.GetWaveformsLoaded() > 100)
                        {
                            elvezoOptions.Instance.SetWaveformsLoaded(0);
                        }
                    }
                    else if (ritem is SESSoundViewModel ses && !string.IsNullOrEmpty(ses.waveformDataUrl))
                    {
                        await elvezo.CPM.CPManager.DownloadWaveFormDataForSES(ses.waveformDataUrl, sCachePath);
                    }
                    else
                    {
                        Utils.SetWaveformLabel("CloudPack File Missing");
                        MyWaveForm.Instance = null;
                        WaveformEngine.Instance.ClearWaveformData();
                        return;
                    }
                }
            }

            // bDrivePath tests sFolder, not sFullPath. An item whose sFolder was cleared above
            // therefore counts as non-http here even when its sFullPath starts with "http".
            bool bDrivePath = ritem.sFolder.StartsWith("http");
            IsHttp = bDrivePath;

            if (bDrivePath)
            {
                System.Console.WriteLine(ritem.sFullPath);
                // Streaming from an http folder stops when the activated license's maintenance has
                // ended, with a different label for FreeLicense. A null license lets streaming go
                // on.
                var license = LicenseWindowViewModel.Instance.ActivatedLicense.GetLicense();
                if (license != null && license.IsMaintenaceEnded())
                {
                    if (license is FreeLicense)
                    {
                        Utils.SetWaveformLabel("Free CloudPack Streaming Ended");
                    }
                    else
                    {
                        Utils.SetWaveformLabel("CloudPack Streaming Ended");
                    }
                    MyWaveForm.Instance = null;
                    WaveformEngine.Instance.ClearWaveformData();
                    return;
                }
            }

            // _ritem is stored before the existence checks, so it points at this row even when the
            // method returns because the file is missing.
            _ritem = ritem;

            // A missing non-http file is handled here unless is_split is -2. Those split groups
            // are checked file by file further down instead.
            if (!bDrivePath && !File.Exists(ritem.sFullPath))
            {
                if (ritem.is_split != -2)
                {
                    if (!ritem.sFullPath.StartsWith("http"))
                    {
                        // Paths that begin with "<" get remapping help only when Version is at
                        // least VersionControl.Standard. Otherwise they fall to the generic relink
                        // message below, which is not shown on the DAX tab.
                        if (ritem.sFullPath.StartsWith("<") && Version >= VersionControl.Standard)
                        {
                            if (!ritem.sFullPath.StartsWith("<Mac Volume"))
                            {
                                // PC paths detected
                                var pathParts = ritem.sFullPath.Split(new[] { "::" }, StringSplitOptions.RemoveEmptyEntries);
                                var driveName = pathParts[0].Substring(2, pathParts[0].Length - 3); // Extract drive name from <DRIVE>

                                // Paths that start with "<" but not "<Mac Volume" are reported as
                                // PC paths, and the message action opens the drive remapping page.
                                Utils.ShowInfoMessageWithAction(LogEventType.Error, "PC Paths Detected:",
                                   $"This file was scanned on PC. Try to Auto-Remap to Mac Paths on the Drive Remapping Page.",
                                   "Go to Drive Remapping", false, 0, false, false,
                                   () => GotoRemappingOptionPage(false)
                                );
                            }
                            else
                            {
                                // Example: "<Mac Volume>\Audio\SFX\boom.wav" becomes
                                // "/Volumes/Audio/SFX/boom.wav", whose first two segments give
                                // mountPoint "/Volumes/Audio". "<Mac Volume>\Users\me\boom.wav"
                                // becomes "/Users/me/boom.wav" with mountPoint "/Users".
                                string macPath = ritem.sFullPath.Replace("<Mac Volume>", "/Volumes").Replace("\\", "/");
                                bool isUsersPath = macPath.StartsWith("/Volumes/Users/");
                                if (isUsersPath)
                                    macPath = macPath.Replace("/Volumes/Users/", "/Users/");

                                var pathSegments = macPath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

                                // For Users paths, mountPoint is /Users (all user accounts reachable)
                                // For other paths, mountPoint is /<Volumes>/<volumeName>
                                string mountPoint = "";
                                if (isUsersPath)
                                {
                                    mountPoint = "/Users";
                                }
                                else if (pathSegments.Length >= 2)
                                {
                                    mountPoint = "/" + pathSegments[0] + "/" + pathSegments[1];
                                }


                                // An empty or absent mount point sends the user to drive
                                // remapping. When the mount point exists, only the file itself is
                                // missing, so a folder picker is offered for relinking.
                                if (!(!string.IsNullOrEmpty(mountPoint) && Directory.Exists(mountPoint)))
                                {
                                    Utils.ShowInfoMessageWithAction(LogEventType.Error, "Mac Volume Not Found:",
                                       $"The volume this file was scanned on may not be mounted. Try the Drive Remapping Page.",
                                       "Go to Drive Remapping", false, 0, false, false,
                                       () => GotoRemappingOptionPage(false)
                                    );
                                }
                                else
                                {
                                    Utils.ShowInfoMessageWithAction(LogEventType.Warning, "File Missing: ", ritem.sFullPath, "Relink in new Location", false, 0, true, false, async () =>
                                    {
                                        // The picker starts in the file's folder, or in its parent
                                        // when that folder cannot be opened. The chosen folder is
                                        // passed to RelinkMissingFile.
                                        var folder = await MainWindow.Instance.StorageProvider.TryGetFolderFromPathAsync(Path.GetDirectoryName(macPath));
                                        if (folder == null)
                                            folder = await MainWindow.Instance.StorageProvider.TryGetFolderFromPathAsync(Path.GetDirectoryName(Path.GetDirectoryName(macPath)));

                                        var folders = await MainWindow.Instance.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions() { AllowMultiple = false, SuggestedStartLocation = folder, Title = "Search In Folder" });

                                        if (folders != null && folders.Count > 0)
                                        {
                                            // For a plain local URI the unescaped AbsolutePath is
                                            // used. For a URI with a host name, such as a network
                                            // share, LocalPath keeps the host in the path.
                                            var folderPath = Utils.UnescapeDataString(folders[0].Path.AbsolutePath);
                                            if (folders[0].Path.HostNameType != UriHostNameType.Basic)
                                                folderPath = folders[0].Path.LocalPath;

                                            RelinkMissingFile(folderPath);
                                        }
                                    });
                                }

                            }
                        }
                        else
                        if (TabState != TabStateEnum.DAX)
                        {
                            // The generic message prefers ritem.path over sFullPath, both for the
                            // path shown and for the picker's starting folder.
                            var displayedPath = !string.IsNullOrEmpty(ritem.path) ? ritem.path : ritem.sFullPath;
                            var folderPath = !string.IsNullOrEmpty(ritem.path) ? Path.GetDirectoryName(ritem.path) : Path.GetDirectoryName(ritem.sFullPath);
                            Utils.ShowInfoMessageWithAction(LogEventType.Warning, "File Missing: ", displayedPath, "Relink in new Location", false, 0, true, false, async () =>
                            {
                                var folder = await MainWindow.Instance.StorageProvider.TryGetFolderFromPathAsync(folderPath);
                                if (folder == null)
                                    folder = await MainWindow.Instance.StorageProvider.TryGetFolderFromPathAsync(Path.GetDirectoryName(folderPath));

                                var folders = await MainWindow.Instance.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions() { AllowMultiple = false, SuggestedStartLocation = folder, Title = "Search In Folder" });

                                if (folders != null && folders.Count > 0)
                                {
                                    var selectedPath = Utils.UnescapeDataString(folders[0].Path.AbsolutePath);
                                    if (folders[0].Path.HostNameType != UriHostNameType.Basic)
                                        selectedPath = folders[0].Path.LocalPath;

                                    RelinkMissingFile(selectedPath);
                                }
                            });
                        }
                    }

                    // Whichever message was shown, if any, the label becomes "File Missing". The
                    // channel extract buttons and playhead are then hidden and the rename output
                    // is cleared before returning.
                    Utils.SetWaveformLabel("File Missing");
                    MyWaveForm.Instance = null;
                    foreach (ExtractChanButtonModel btn in WaveformViewModel.Instance.extractChanBtns)
                        btn.IsVisible = false;
                    WaveformViewModel.Instance.mrkPlayHeadVisible = false;
                    RenameViewModel.Instance.TxtRenameTransferOutput = "";
                    RenameViewModel.Instance.TxtRenameBatchOutput = "";
                    return;
                }
            }

            if (ritem != null && ritem.sFullPath != null)
            {
                // Cloud controls are shown when either the full path or the folder begins with
                // "http" in any letter case. Nothing here hides them for other items.
                if (ritem.sFullPath.StartsWith("http", StringComparison.OrdinalIgnoreCase) ||
                    (ritem.sFolder != null && ritem.sFolder.StartsWith("http", StringComparison.OrdinalIgnoreCase)))
                {
                    ShowCloudControls(true);
                }
            }
            isDownloading = false;

            if (TabState == TabStateEnum.Results)
            {
                var selectedItem = ResultsViewModel.Instance.SelectedSound;
                long iTimeCodeVal = 0;
                if (selectedItem != null && selectedItem.timecode != null)
                {
                    // A timecode that parses as a whole number is read as a sample count and
                    // rounded to seconds: "4800000" at 48000 Hz gives 100 + 0.5, truncated to 100.
                    if (long.TryParse(selectedItem.timecode, out iTimeCodeVal))
                    {
                        //csv data can be just the number of samples
                        dTimeCode = (long)((double)iTimeCodeVal / selectedItem.sample_rate.Value + 0.5);
                    }
                    else
                    {
                        // Otherwise an "hh:mm:ss" value is split on colons: "01:02:03" gives 3600
                        // + 120 + 3 = 3723 seconds. A value in neither form leaves dTimeCode as it
                        // was before the clamp.
                        string[] timecode = selectedItem.timecode.Split(":");
                        if (timecode.Count() == 3 && long.TryParse(timecode[0], out long tcHours) && long.TryParse(timecode[1], out long tcMinutes) && long.TryParse(timecode[2], out long tcSeconds))
                        {
                            dTimeCode = (tcHours * 3600) +
                                        (tcMinutes * 60) +
                                        (tcSeconds);
                        }
                    }
                }
                if (dTimeCode < 0)
                {
                    dTimeCode = 0;
                }
            }
            else
            {
                dTimeCode = 0;
            }
            if (ritem != null)
            {
                // Non-cloud-pack items are added to play history from SelectedSound. When nothing
                // is selected and the tree's previous selection was a history item, the current
                // history item's sound becomes the Results selection.
                if (ritem.is_cloudpack != CloudPackType.PSE && ritem.is_cloudpack != CloudPackType.SES)
                {
                    SoundViewModel selectViewModel = SelectedSound;
                    if (selectViewModel != null)
                        NodeTreeViewModel.Instance.AddPlayHistory(selectViewModel);
                    else
                    {
                        if (CommonTreeDataGridViewModel.Instance.PrevSelectedItem is HistoryItem)
                        {
                            var currentItem = CommonTreeDataGridViewModel.Instance.SelectedItem as HistoryItem;
                            if (currentItem != null)
                                ResultsViewModel.Instance.SelectedSound = currentItem.Sound as SoundViewModel;
                        }
                    }
                }
            }

            soundPlayer._IsSplitFiles = false;

            // In a split group, the player receives SplitCount, SplitPaths and an empty pathSplit.
            // On the Results and Tag tabs ritem becomes a new item built from the first split
            // file, and on DAX the first split sound object itself is used.
            if (ritem.is_split == -2)
            {
                string[] splitPath = null;
                if (TabState == TabStateEnum.Results)
                {
                    // On the Results tab the split list comes from ResultsViewModel's selected
                    // sound, not from ritem.
                    SoundViewModel rItemStart = ResultsViewModel.Instance.SelectedSound.SplitSounds[0];
                    splitPath = ResultsViewModel.Instance.SelectedSound.SplitSounds.Select(x => x.GetFullPath()).ToArray();
                    soundPlayer._IsSplitFiles = true;
                    soundPlayer.SplitCount = ResultsViewModel.Instance.SelectedSound.SplitSounds.Count;
                    soundPlayer.pathSplit = "";
                    soundPlayer.SplitPaths = splitPath;
                    if (rItemStart!=null)
                    ritem = CreateFromSoundViewModel(rItemStart); //  All of Split Files have the same startSample (no playmarkers)
                }
                else if (TabState == TabStateEnum.Tag)
                {
                    // On the Tag tab only the first selected tag supplies the split paths and
                    // count.
                    TagViewModel tag = TaglistViewModel.Instance.SelectedSounds[0];
                    splitPath = tag.TagModel.splitPaths;
                    TagModel rItemStart = GetFirstSplitFileForTag(tag);
                    soundPlayer._IsSplitFiles = true;
                    soundPlayer.SplitCount = tag.TagModel.splitCount;
                    soundPlayer.pathSplit = "";
                    soundPlayer.SplitPaths = tag.TagModel.splitPaths;
                    if (rItemStart != null)
                        ritem = CreateFromTagModel(rItemStart);
                }
                else if (TabState == TabStateEnum.DAX && ritem.SplitSounds != null && ritem.SplitSounds.Count > 0)
                {
                    SoundViewModel rItemStart = ritem.SplitSounds[0];
                    splitPath = ritem.SplitSounds.Select(x => x.GetFullPath()).ToArray();
                    soundPlayer._IsSplitFiles = true;
                    soundPlayer.SplitCount = ritem.SplitSounds.Count;
                    soundPlayer.pathSplit = "";
                    soundPlayer.SplitPaths = splitPath;
                    if (rItemStart != null)
                    {
                        // The DAX branch writes folder and filename back onto the first split
                        // sound object, so these fields change on that shared item.
                        string firstSplitPath = rItemStart.GetFullPath();
                        rItemStart.sFolder = Path.GetDirectoryName(firstSplitPath);
                        rItemStart.filename = Path.GetFileName(firstSplitPath);
                        rItemStart.folder = rItemStart.sFolder;
                        ritem = rItemStart;
                    }
                }

                // A null result from one of the item builders stops the load with a "Split File
                // Missing" mark.
                if (ritem == null)
                {
                    Utils.SetMark("Split File Missing", true);
                    return;
                }

                if (TabState == TabStateEnum.Results)
                {
                    // Only the Results tab checks that every split path exists. The first missing
                    // path shows a relink prompt for the whole group and ends the method.
                    foreach (string splitFilePath in splitPath)
                    {
                        if (!File.Exists(splitFilePath))
                        {
                            Utils.ShowInfoMessageWithAction(LogEventType.Warning, "Split File Missing: ", splitFilePath, "Relink in new Location", false, 0, true, false, async () =>
                            {
                                var folder = await MainWindow.Instance.StorageProvider.TryGetFolderFromPathAsync(Path.GetDirectoryName(splitFilePath));
                                if (folder == null)
                                    folder = await MainWindow.Instance.StorageProvider.TryGetFolderFromPathAsync(Path.GetDirectoryName(Path.GetDirectoryName(splitFilePath)));

                                var folders = await MainWindow.Instance.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions() { AllowMultiple = false, SuggestedStartLocation = folder, Title = "Search In Folder" });

                                if (folders != null && folders.Count > 0)
                                {
                                    var folderPath = Utils.UnescapeDataString(folders[0].Path.AbsolutePath);
                                    if (folders[0].Path.HostNameType != UriHostNameType.Basic)
                                        folderPath = folders[0].Path.LocalPath;

                                    RelinkMissingSplitFiles(ResultsViewModel.Instance.SelectedSound, folderPath);
                                }
                            });
                            return;
                        }
                    }
                }
            }
            // The Mash button follows the split state, and split files also get the save buttons
            // when Version is at least VersionControl.Standard.
            QAPViewModel.Instance.IsMashBtnVisible = soundPlayer._IsSplitFiles;

            if (soundPlayer._IsSplitFiles && Version >= VersionControl.Standard)
            {
                WaveformViewModel.Instance.bShowSaveBtns = true;
            }

            if (ritem != null && ritem.is_cloudpack != CloudPackType.PSE && ritem.is_cloudpack != CloudPackType.SES)
            {
                // Regular items get their cache path here, based on the split flag. A split group
                // on the DAX tab keeps whatever sCachePath already holds.
                if (TabState != TabStateEnum.DAX || !soundPlayer._IsSplitFiles)
                {
                    sCachePath = CreateCachePath(ritem, soundPlayer._IsSplitFiles);
                }
            }
            Utils.DeepLogWrite("sCachePath created: " + sCachePath);

            // bIsWaveformDataCreated starts true and is cleared only when a non-http file's cache
            // exists. For http items this step sets bExistCache alone.
            bool bIsWaveformDataCreated = true;
            bExistCache = !string.IsNullOrEmpty(sCachePath);
            if (bExistCache)
            {
                if (ritem.sFullPath.StartsWith("http"))
                {
                    bExistCache = File.Exists(sCachePath);
                    Utils.DeepLogWrite($"HTTP file - cache exists: {bExistCache}, path: {sCachePath}");
                }
                else
                {
                    bExistCache = File.Exists(sCachePath);
                    if (bExistCache)
                    {
                        // The modification-time comparison runs off the UI thread and only logs a
                        // stale cache. It changes neither bExistCache nor bIsWaveformDataCreated,
                        // and a file error is ignored.
                        await Task.Run(() =>
                        {
                            try
                            {
                                DateTime audioFileModifiedDate = File.GetLastWriteTime(ritem.sFullPath);
                                DateTime waveformFileModifiedDate = File.GetLastWriteTime(sCachePath);
                                if (audioFileModifiedDate >= waveformFileModifiedDate)
                                {
                                    Utils.DeepLogWrite("Cache file is stale for: " + ritem.sFilenameOnly);
                                }
                            }
                            catch { }
                        });
                        bIsWaveformDataCreated = false;
                    }
                }
            }


            // For non-http folders, playback waits for the draw only when the cache is not used,
            // no build is running, and the file is a small, uncompressed local file. With 2
            // channels the limit is 22,000,000 bytes, so a 15,000,000-byte stereo file sets the
            // flag.
            if (!ritem.sFolder.StartsWith("http"))
            {
                if (_WaveformOption.IsUseWaveformCaching && !bIsWaveformDataCreated)
                {
                    WaveformViewModel.Instance.bPreventPlayingUntilDraw = false;
                }
                else
                {

                    if (File.Exists(ritem.sFullPath))
                    {
                        FileInfo fi = new FileInfo(ritem.sFullPath);

                        if (!bIsBuilding && fi.Length < 11000000 * ritem.channels && Utils.isUnCompressedFile(ritem.filename) && ritem.is_cloudpack == CloudPackType.Local)
                        {
                            WaveformViewModel.Instance.bPreventPlayingUntilDraw = true;
                        }
                    }
                }
            }

            // With an explicit row, the timeline, markers and zoom are cleared before drawing.
            // With no row passed, a single selection is drawn without those resets, and a
            // multi-selection shows a count such as "3 Files Selected" instead.
            if (rItem != null)
            {
                WaveformTimelineViewModel.Instance?.ClearWaveForm?.Invoke();
                ClearAllMarkers();
                bRendered = false;
                WaveformViewModel.Instance.zoomList.Clear();
                WaveformViewModel.Instance.zoomLevel = 0;
                WaveformDraw(ritem);
                DoDimmed(SelectedSound);
            }
            else if (isSingleSelected())
            {
                WaveformDraw(ritem);
                DoDimmed(SelectedSound);
            }
            else
            {
                WaveformTimelineViewModel.Instance?.ClearWaveForm?.Invoke();
                ClearAllMarkers();
                switch (TabState)
                {
                    case TabStateEnum.Results:
                        if (ResultsViewModel.Instance.SelectedSounds != null)
                        {
                            int selCount = ResultsViewModel.Instance.SelectedSounds.Count();
                            Utils.SetWaveformLabel(selCount.ToString() + " Files Selected");
                            foreach (SoundViewModel item in ResultsViewModel.Instance.SelectedSounds)
                            {
                                // A selected item with is_split other than -1 makes the Mash
                                // button visible.
                                if (item.is_split != -1)
                                    QAPViewModel.Instance.IsMashBtnVisible = true;
                            }
                        }
                        break;
                    case TabStateEnum.Tag:
                        if (TaglistViewModel.Instance.SelectedSounds != null)
                        {
                            int selCount = TaglistViewModel.Instance.SelectedSounds.Count();
                            Utils.SetWaveformLabel(selCount.ToString() + " Files Selected");
                        }
                        break;
                }

                WaveformViewModel.Instance.mrkPlayHeadVisible = false;
            }
            // This check runs on every path that gets this far, multi-selections included, using
            // the resolved ritem.
            MSDecoderAndFieldRecorderCheck(ritem);

            // Debug logging for bPreventPlayingUntilDraw
            Utils.DeepLogWrite($"PlayRecord gate: bPreventPlayingUntilDraw={WaveformViewModel.Instance.bPreventPlayingUntilDraw}, bPreventPlay={ResultsViewModel.Instance?.bPreventPlay}");

            // When bPreventPlayingUntilDraw is true, nothing plays here and _ritem keeps the item
            // for later. bPreventPlay is tested with != true, so a null ResultsViewModel.Instance
            // still lets PlayRecord run.
            if (!WaveformViewModel.Instance.bPreventPlayingUntilDraw)
            {
                if (TabState == TabStateEnum.Tag)
                {
                    // On the Tag tab, a false result from RecallTaglistFile(true) resets direction
                    // and plays the item. A true result plays only non-local cloud items here.
                    if (!TaglistViewModel.Instance.RecallTaglistFile(true))
                    {
                        if (InfoStripViewModel.Instance.IsDirection)
                        {
                            InfoStripViewModel.Instance.IsDirection = false;
                        }
                        if (ResultsViewModel.Instance?.bPreventPlay != true)
                        {
                            await PlayRecord(ritem);
                        }
                    }
                    else
                    {
                        if (ritem != null && ritem.is_cloudpack != CloudPackType.Local)
                        {
                            if (ResultsViewModel.Instance?.bPreventPlay != true)
                            {
                                await PlayRecord(ritem);
                            }
                        }
                    }
                }
                else
                {
                    // On other tabs, direction is reset before playback as well.
                    if (InfoStripViewModel.Instance.IsDirection)
                    {
                        InfoStripViewModel.Instance.IsDirection = false;
                    }

                    if (ResultsViewModel.Instance?.bPreventPlay != true)
                    {
                        Utils.DeepLogWrite($"PlayRecord: calling PlayRecord for '{ritem.sFullPath}'");
                        await PlayRecord(ritem);
                    }
                }
            }
            else
            {
                _ritem = ritem;
            }
            // The rename output refreshes whichever playback path was taken.
            RenameViewModel.Instance.displayRenameOutput();

            // Update sampler if it's enabled (re-select effective sample to force reload)
            if (SamplerService.Instance.IsEnabled)
            {
                // When enabled, the sampler reloads the current sound so it follows the new
                // selection.
                SamplerService.Instance.ReloadCurrentSound();
            }
        }

    }
}

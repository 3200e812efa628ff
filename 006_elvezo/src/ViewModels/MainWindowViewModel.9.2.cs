/*
 * Handles a change of the selected sound row: it resets waveform, marker, zoom, player and tool
 * state left over from the previous file, then decides whether the new file can be shown and
 * played. It resolves the item to load, either the one passed in or the current selection, and
 * refuses it when an encrypted folder has no user account, when cloud streaming is no longer
 * licensed, or when a local file is missing; a missing file gets a relink or remapping prompt. For
 * CloudPack Lite items it downloads waveform data, and for split recordings it points playback at
 * the list of parts. It then works out the display timecode and whether a cached waveform can be
 * used, draws the waveform, and either starts playback at once or waits for the draw to finish.
 */
using Avalonia.Collections;
using Avalonia.Platform.Storage;
using Dock.Model.Controls;
using FlacLibSharp;
using FluentAvalonia.UI.Controls;
using FluentAvalonia.UI.Controls.Primitives;
using ReactiveUI;
using SharpHook;
using SharpHook.Data;
using SharpHook.Native;
using SharpHook.Reactive;
using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reactive.Subjects;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Timers;
using System.Web;
using System.Xml.Serialization;
using Avalonia.Threading;
using Avalonia.Controls;
using elvezo.CPM;
using elvezo.Database;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Services;
using elvezo.Theme;
using MonoMac.Foundation;
using Newtonsoft.Json;
using elvezo.Models;
using elvezo.Models.Options;
using elvezo.Models.NodeTree;
using NSFileManager = MonoMac.Foundation.NSFileManager;
using elvezo.Models.Tools;
using elvezo.Provider;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.NodeTree;
using Path = System.IO.Path;
using ResultsViewModel = elvezo.ViewModels.Documents.ResultsViewModel;
using TagViewModel = elvezo.ViewModels.Documents.TagViewModel;
using License = elvezo.License.License;
using elvezo.ViewModels.Tools;
using elvezo.ViewModels.Tools.Plugins;
using elvezo.Views;
using elvezo.WPFSoundVisualizationLib;
using Avalonia.Controls.ApplicationLifetimes;
using System.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using FreeLicense = elvezo.License.FreeLicense;
using BassAudio.WaveForm;
using elvezo.Services.Audio;
using Interpreter;

namespace elvezo.ViewModels
{
    public partial class MainWindowViewModel : ReactiveObject
    {
        /// <summary>
        /// Being async void, this cannot be awaited by callers: control goes back to the caller at
        /// the first await that does not finish at once, and the rest runs later on the captured
        /// context. A null rItem means the item comes from GetFileInfo. A non-null rItem also
        /// forces a full clear and redraw near the end, while a null one draws only for a single
        /// selection.
        /// </summary>
        public async void dgdGlobalRowChanged(SoundViewModel? rItem)
        {
            bDownloadingCacheFile = false;
            IsHttp = false;
            // These three flags are set before the early return below, so they change even when no
            // waveform view exists yet.
            IsResultsRowClicked = true;

            // Nearly every later step reads or writes the waveform view model singleton, so
            // without it nothing is reset and the method stops here.
            if (WaveformViewModel.Instance == null)
            {
                return;
            }
            
            Utils.ClearWaveformLabel();
            bIsDrawn = false;
            // Playback is stopped first so that the position, pause and split flags reset further
            // down are not changed again by a running stream.
            soundPlayer.Stop();
            _WaveformOption.IsMnuTrimFileActive = false;
            QAPViewModel.Instance.IsMashBtnVisible = false;
            cloudTempFullPath = "";
            // -1 is the "no range" value, the same one used for _zoomStart and _zoomEnd in the
            // marker reset below.
            WaveformViewModel.Instance._zoomStartBytesForRev = -1;
            WaveformViewModel.Instance._zoomEndBytesForRev = -1;

            // Clear binary sync data when changing files to prevent stale data from affecting new files
            if (MarkersViewModel.Instance != null)
            {
                MarkersViewModel.Instance.IsSyncExist = false;
            }

            // With the auto-toggle option on, the MS decoder is switched off for each new file.
            // MSDecoderAndFieldRecorderCheck near the end runs later, once the new item is known.
            if (elvezoOptions.Instance.AudioOption.IsAutoToggleMSDecoder)
            {
                if (InfoStripViewModel.Instance.IsMS == true)
                {
                    InfoStripViewModel.Instance.IsMS = false;
                }
            }

            WaveformViewModel.Instance.bPreventPlayingUntilDraw = false;
            // Copied from the waveform view before any of its per-file state is cleared below.
            isPreventPlaying = WaveformViewModel.Instance.IsEditedFileSaved;
            soundPlayer.ResetMatrix();

            ProcessViewModel.Instance.ResetPitchBall();

            QAPViewModel.Instance.QAPLabelColor(4);
            WaveformViewModel.Instance.IsExtracted = false;
            QAPViewModel.Instance.SoloClear();

            WaveformViewModel.Instance.IsMerged = false;

            Instance.IsSummed2Mono = false;


            // A locked pitch slider keeps its value across files; unlocked, it returns to the
            // item's default, but only on the Results tab.
            if (!PitchSliderViewModel.Instance.IsPitchSliderLock)
            {
                if (TabState == TabStateEnum.Results)
                {
                    SetPitchSliderToDefault(rItem);
                }
            }

            InfoStripViewModel.Instance.IsContinue = _MainOption.IsContinue;
                
            InfoStripViewModel.Instance.SmartLoop(false);

            bFirstIndex = false;

            // Both checks are needed: the timeline singleton may not exist yet, and ClearWaveForm
            // is a delegate that is only called when one has been assigned.
            if (WaveformTimelineViewModel.Instance != null)
            {
                if (WaveformTimelineViewModel.Instance.ClearWaveForm != null)
                {
                    WaveformTimelineViewModel.Instance.ClearWaveForm();
                }
            }

            extractedChansOld.Clear();

            // clean up previous temp region file
            if(sFileWithoutRegionName.Length > 0 && rItem != null)
            {
                if(!sFileWithoutRegionName.ToLower().CompareTo(rItem.sFullPath.ToLower()).Equals(0))
                {
                    // A local copy is captured so the background task still has the path after the
                    // field is cleared just after the deletion.
                    string tempFileToDelete = sFileWithoutRegionName;
                    // Clean up temp file asynchronously in background
                    await Task.Run(() =>
                    {
                        try
                        {
                            if (File.Exists(tempFileToDelete))
                            {
                                // Stop SoundPlayer before deleting temp file
                                soundPlayer.KillBASS();
                                File.Delete(tempFileToDelete);
                                elvezo.Helper.Utils.DeepLogWrite($"Cleaned up temp file: {Path.GetFileName(tempFileToDelete)}");
                            }
                        }
                        catch (Exception rex)
                        {
                            elvezo.Helper.Utils.DeepLogWrite($"Error cleaning temp file: {rex.Message}");
                        }
                    });
                }
            }
            // Cleared whether or not a delete was tried, so the next row change does not try the
            // same path again.
            sFileWithoutRegionName = "";

            #region ClearMarks

            // Hides every marker and the selection overlays, and empties the zoom, deleted-region,
            // revision, frame-length, marker-history and sync-point lists, so nothing from the
            // previous file is drawn over the new waveform.
            WaveformViewModel.Instance.IsmrkStartVisible = false;
            WaveformViewModel.Instance.IsmrkEndVisible = false;
            WaveformViewModel.Instance.mrkInYellowVisible = false;
            WaveformViewModel.Instance.mrkOutYellowVisible = false;
            WaveformViewModel.Instance.mrkTriggerVisible = false;
            WaveformViewModel.Instance.zoomList.Clear();
            WaveformViewModel.Instance.zoomLevel = 0;
            WaveformViewModel.Instance._zoomStart = -1;
            WaveformViewModel.Instance._zoomEnd = -1;
            WaveformViewModel.Instance.bRegionRemember = false;
            WaveformViewModel.Instance._zoomed = false;
            WaveformViewModel.Instance.mrkEndTime = -1;
            WaveformViewModel.Instance.delRgnList.Clear();
            WaveformViewModel.Instance.revisionList.Clear();
            WaveformViewModel.Instance.frameLengthList.Clear();
            WaveformViewModel.Instance.markerHistoryList.Clear();
            WaveformViewModel.Instance.syncPointList.Clear();
            oldScale = -1;

            InfoStripViewModel.Instance.MyWFUpdateStartEndLength(true);
            WaveformViewModel.Instance.selectionHighlightVisible = false;
            WaveformViewModel.Instance.selectionRangeVisible = false;
            WaveformViewModel.Instance.selectionBoxVisible = false;

            #endregion

            // The split flag is set false here and set again further down once the item is known
            // to be a split recording.
            soundPlayer._PausePos = 0;
            soundPlayer._IsSplitFiles = false;
            soundPlayer._IsPaused = false;
            soundPlayer._IsFieldRecorder = false;

            bIsEdited = false;

            postDLCmd = "";

            MetadataViewModel.Instance.DisplayMetaChunks(true);

            #region VaribleInitailize

            // ritem is the working item and can be replaced later, for example by the first part
            // of a split recording. The rItem parameter is kept unchanged because it decides how
            // the waveform is redrawn at the end.
            SoundViewModel ritem = null;
            
            bRendered = false;
            isLocalCloud = false;

            #endregion


            #region CloudPackCheck


            // When no item is passed, GetFileInfo supplies the current selection; if it finds
            // none, the method ends with the reset state only.
            if (rItem == null)
            {
                ritem = GetFileInfo();
            }
            else
            {
                ritem = rItem;
            }

            if (ritem == null)
            {
                return;
            }

            // Items in an encrypted folder need a logged-in account. A null strUserID and an empty
            // one both show "Wrong User Account", drop the waveform and its data, and stop.
            var bTemp = Encryption.IsEncrypt(ritem.sFolder);

            if (bTemp)
            {
                if (strUserID != null)
                {
                    if (strUserID.Length == 0)
                    {
                        Utils.SetWaveformLabel("Wrong User Account");
                        MyWaveForm.Instance = null;
                        WaveformEngine.Instance.ClearWaveformData();
                        return;
                    }
                }
                else
                {
                    Utils.SetWaveformLabel("Wrong User Account");
                    MyWaveForm.Instance = null;
                    WaveformEngine.Instance.ClearWaveformData();
                    return;
                }

                if(ritem!.is_cloudpack == CloudPackType.CloudPack)
                {
                    IsUnPurchasedCP = false;

                }
                else if(ritem!.is_cloudpack == CloudPackType.UnPurchasedCloudPack)
                {
                    IsUnPurchasedCP = false;

                }

            }


            // All of these values are needed to build the local cloud path on the next step. Only
            // the TagList tab shows a label; on other tabs the method returns without any message.
            if (ritem == null || String.IsNullOrEmpty(appDataCloud) || string.IsNullOrEmpty(ritem.sFilenameOnly) || String.IsNullOrEmpty(ritem.sExtension) || String.IsNullOrEmpty(ritem.sFullPath))
            {
                if (this.TabState == TabStateEnum.TagList)
                {
                    Utils.SetWaveformLabel("Taglist File Missing");
                }

                return;
            }


            // sExtension is appended straight after the name, so it is expected to carry its dot:
            // "kick" plus ".wav" under the cloud folder gives "<cloud folder>/kick.wav".
            cloudTempFullPath = Path.Combine(appDataCloud, ritem.sFilenameOnly + ritem.sExtension);

            // For a URL item, DetermineLocalCloud is given the local cloud path and its result is
            // stored in isLocalCloud; the decision is logged.
            if (ritem.sFullPath.StartsWith("http"))
            {
                if (string.IsNullOrEmpty(cloudTempFullPath))
                {
                    return;
                }
                isLocalCloud = elvezo.Helper.Utils.DetermineLocalCloud(cloudTempFullPath);
                elvezo.Helper.Utils.DeepLogWrite($"HTTP file detected - cloudTempFullPath: {cloudTempFullPath}, isLocalCloud: {isLocalCloud}");
            }
                


            // CloudPack Lite items are drawn from downloaded waveform data. A download is made
            // when caching is off, when no cache path could be built, or when the cache file does
            // not exist yet.
            if (ritem!.is_cloudpack == CloudPackType.CloudPackLite ||
                ritem!.is_cloudpack == CloudPackType.UnPurchasedCloudPackLite)
            {
                bTemp = _WaveformOption.IsUseWaveformCaching;

                sCachePath = CreateCachePath(ritem, false);

                if (bTemp == false || String.IsNullOrEmpty(sCachePath) || File.Exists(sCachePath) == false)
                {
                    if (ritem is PSESoundViewModel pseItem && !string.IsNullOrEmpty(pseItem.waveformDataUrl))
                    {
                        // PSE data is saved as JSON beside the cloud file: "<cloud
                        // folder>/kick.wav" gives "<cloud folder>/kick.json". Any "kick.wf" file
                        // there is deleted so that an older waveform file is not read instead, and
                        // a failed delete is ignored.
                        var destPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(cloudTempFullPath)!, System.IO.Path.GetFileNameWithoutExtension(cloudTempFullPath) + ".json");

                        await CPManager.DownloadWaveFormDataForPSE(pseItem.waveformDataUrl, destPath);
                        var oldWfPath = Path.ChangeExtension(destPath, ".wf");
                        if (File.Exists(oldWfPath))
                        {
                            try
                            {
                                File.Delete(oldWfPath);
                            }
                            catch
                            {
                                // ignore
                            }
                        }

                        // The loaded-waveform counter goes back to 0 once it passes 100; a value
                        // of 101 is reset, while a value of 100 is kept.
                        if (elvezoOptions.Instance.GetWaveformsLoaded() > 100)
                        {
                            elvezoOptions.Instance.SetWaveformsLoaded(0);
                        }
                    }
                    else
                    {
                        // SES data goes straight to the cache path. A Lite item that is neither
                        // PSE nor SES, or that has no waveform URL, cannot be drawn, so the method
                        // stops with "CloudPack File Missing".
                        if (ritem is SESSoundViewModel sesItem && !string.IsNullOrEmpty(sesItem.waveformDataUrl))
                        {
                            await CPManager.DownloadWaveFormDataForSES(sesItem.waveformDataUrl, sCachePath);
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
            }


            // From here on the item counts as streamed when its folder, rather than its full path,
            // starts with "http"; IsHttp shows the result.
            bTemp = ritem.sFolder.StartsWith("http");
            IsHttp = bTemp;

            if (bTemp)
            {
                // Check if it's a url
                Console.WriteLine(ritem.sFullPath);

                // Streaming needs a license whose maintenance has not ended. A free license and a
                // paid one get different labels. With no license object this check is skipped.
                var license = LicenseWindowViewModel.Instance.ActivatedLicense.GetLicense();

                if (license != null)
                {
                    if (license.IsMaintenaceEnded())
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
            }

            // Stored before the local existence check, so _ritem points at the new item even when
            // the missing-file branch below returns.
            _ritem = ritem;

            // Runs only for local, non-split items (is_split -1) whose file is missing. Paths
            // starting with "<" are treated as stored drive placeholders and only handled in the
            // Exclusive version or above; every other missing path gets a plain relink prompt.
            // Every branch except the unmounted-volume case ends in the shared "File Missing"
            // cleanup below.
            if (bTemp == false)
            {
                if (File.Exists(ritem.sFullPath) == false && ritem.is_split == -1)
                {

                    if (ritem.sFullPath.StartsWith("http") == false)
                    {
                        // The version check uses the ordering of VersionControl, so any version
                        // greater than or equal to Exclusive qualifies.
                        if (ritem.sFullPath.StartsWith("<") && Version >= VersionControl.Exclusive)
                        {
                            if (ritem.sFullPath.StartsWith("<Mac Volume") == true)
                            {
                                // Turns a stored Mac placeholder path into a real one: "<Mac
                                // Volume>\Drive\Folder\a.wav" becomes
                                // "/Volumes/Drive/Folder/a.wav".
                                var macPath = ritem.sFullPath
                                    .Replace("<Mac Volume>", "/Volumes")
                                    .Replace("\\", "/");

                                // Home folders are stored as if they were a volume named Users, so
                                // "/Volumes/Users/name/a.wav" is mapped back to
                                // "/Users/name/a.wav" and the root to check becomes "/Users".
                                bool usersFallback = false;
                                if (macPath.StartsWith("/Volumes/Users/"))
                                {
                                    macPath = macPath.Replace("/Volumes/Users/", "/Users/");
                                    usersFallback = true;
                                }

                                // Without the fallback, the first two path parts form the volume
                                // root: "/Volumes/Drive/Folder/a.wav" splits into Volumes, Drive,
                                // Folder and a.wav, giving "/Volumes/Drive". A path with fewer
                                // than two parts gets an empty root and counts as not mounted.
                                var parts = macPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
                                string volumeRoot = "";
                                if (usersFallback)
                                {
                                    volumeRoot = "/Users";
                                }
                                else if (parts.Length >= 2)
                                {
                                    volumeRoot = "/" + parts[0] + "/" + parts[1];
                                }
                                var volumeExists = !string.IsNullOrEmpty(volumeRoot) && Directory.Exists(volumeRoot);

                                // When the volume is not mounted, relinking cannot help, so the
                                // user is sent to drive remapping instead. This branch does its
                                // own cleanup and returns, so the relink prompt below is not
                                // shown.
                                if (!volumeExists)
                                {
                                    Utils.ShowInfoMessageWithAction(
                                        LogEventType.Warning,
                                        "Mac Volume Not Found:",
                                        "The volume this file was scanned on may not be mounted. Try the Drive Remapping Page.",
                                        "Go to Drive Remapping",
                                        false,
                                        0,
                                        false,
                                        false,
                                        async () =>
                                        {
                                            GotoRemappingOptionPage();
                                        });

                                    Utils.SetWaveformLabel("File Missing");
                                    MyWaveForm.Instance = null;

                                    foreach (var extractChanBtn in WaveformViewModel.Instance.extractChanBtns)
                                    {
                                        extractChanBtn.IsVisible = false;
                                    }

                                    WaveformViewModel.Instance.mrkPlayHeadVisible = false;
                                    RenameViewModel.Instance.TxtRenameTransferOutput = "";
                                    RenameViewModel.Instance.TxtRenameBatchOutput = "";
                                    return;
                                }

                                // The volume is mounted but the file is not there, so a relink
                                // prompt is offered. The shared cleanup after these branches still
                                // runs right away; the picker opens only when the user clicks the
                                // action.
                                Utils.ShowInfoMessageWithAction(LogEventType.Intermediate,
                                    "File Missing: ",
                                    ritem.sFullPath,
                                    "Relink in new Location",
                                    false,
                                    0, 
                                    true,
                                    false,
                                    async () =>
                                    {
                                        // The folder picker starts in the file's own folder, or in
                                        // its parent when that folder cannot be opened. A null
                                        // start location still opens the picker at its default
                                        // place.
                                        var startLocation = await MainWindow.Instance!.StorageProvider.TryGetFolderFromPathAsync(Path.GetDirectoryName(macPath));
                                        if (startLocation == null)
                                        {
                                            startLocation =
                                                await MainWindow.Instance!.StorageProvider
                                                    .TryGetFolderFromPathAsync(Path.GetDirectoryName(Path.GetDirectoryName(macPath)));
                                        }

                                        var folderPickerOptions = new FolderPickerOpenOptions
                                        {
                                            AllowMultiple = false,
                                            SuggestedStartLocation = startLocation,
                                            Title = "Search In Folder"
                                        };
                                        var fileResult =
                                            await MainWindow.Instance.StorageProvider.OpenFolderPickerAsync(folderPickerOptions);

                                        if (fileResult != null)
                                        {
                                            if (fileResult.Count > 0)
                                            {
                                                // The URI path is unescaped first. When the URI has
                                                // a host, its LocalPath is used instead, so a
                                                // network share keeps its host part.
                                                var tDir = elvezo.Helper.Utils.UnescapeDataString(fileResult[0].Path.AbsolutePath);

                                                if (fileResult[0].Path.HostNameType != UriHostNameType.Basic)
                                                {
                                                    tDir = fileResult[0].Path.LocalPath;
                                                }

                                                RelinkMissingFile(tDir);
                                            }
                                        }
                                    }
                                );
                            }
                            else
                            {
                                // A path in a PC drive format cannot be relinked here, so only a
                                // remapping hint is shown, and then the shared cleanup runs.
                                string[] strArr = ritem.sFullPath.Split("::", StringSplitOptions.RemoveEmptyEntries);
                                string newStr = strArr[0].Substring(2, strArr[0].Length - 3);

                                Utils.ShowInfoMessageWithAction(LogEventType.Warning, "PC Paths Detected:", "This file was scanned on PC. Try to Auto-Remap to Mac Paths on the Drive Remapping Page.",
                                    "Go to Drive Remapping", false, 0, false, false,
                                    async () =>
                                    {
                                        GotoRemappingOptionPage();
                                    }
                                );
                            }
                        }
                        else
                        {
                            // An ordinary local path gets the same relink flow, using the stored
                            // path to choose where the picker starts.
                            Utils.ShowInfoMessageWithAction(LogEventType.Intermediate,
                                "File Missing: ",
                                ritem.sFullPath,
                                "Relink in new Location",
                                false,
                                0, 
                                true,
                                false,
                                async () =>
                                {
                                    var startLocation = await MainWindow.Instance!.StorageProvider.TryGetFolderFromPathAsync(Path.GetDirectoryName(ritem.sFullPath));
                                    if (startLocation == null)
                                    {
                                        startLocation =
                                            await MainWindow.Instance!.StorageProvider
                                                .TryGetFolderFromPathAsync(Path.GetDirectoryName(Path.GetDirectoryName(ritem.sFullPath)));
                                    }

                                    var folderPickerOptions = new FolderPickerOpenOptions
                                    {
                                        AllowMultiple = false,
                                        SuggestedStartLocation = startLocation,
                                        Title = "Search In Folder"
                                    };
                                    var fileResult =
                                        await MainWindow.Instance.StorageProvider.OpenFolderPickerAsync(folderPickerOptions);

                                    if (fileResult != null)
                                    {
                                        if (fileResult.Count > 0)
                                        {
                                            var tDir = elvezo.Helper.Utils.UnescapeDataString(fileResult[0].Path.AbsolutePath);

                                            if (fileResult[0].Path.HostNameType != UriHostNameType.Basic)
                                            {
                                                tDir = fileResult[0].Path.LocalPath;
                                            }

                                            RelinkMissingFile(tDir);
                                        }
                                    }
                                }
                            );
                        }


                    }
                    // Shared end for every missing-file case that reaches it: the label is set,
                    // the waveform instance is dropped, the channel-extract buttons and playhead
                    // are hidden, and the rename previews are cleared.
                    Utils.SetWaveformLabel("File Missing");
                    MyWaveForm.Instance = null;
                    foreach (var extractChanBtn in WaveformViewModel.Instance.extractChanBtns)
                    {
                        extractChanBtn.IsVisible = false;
                    }
                    WaveformViewModel.Instance.mrkPlayHeadVisible = false;

                    RenameViewModel.Instance.TxtRenameTransferOutput = "";
                    RenameViewModel.Instance.TxtRenameBatchOutput = "";
                    return;
                }
            }


            // Reached only when the item streams over HTTP, is a split recording, or has a local
            // file that exists.
            ShowCloudControls(true);

            isDownloading = false;

            #endregion


            // display timecode
            if (this.TabState == TabStateEnum.Results)
            {
                SoundViewModel rirem = ResultsViewModel.Instance.SelectedSound;

                Int64 nTimeCode = 0;

                if (rirem != null && rirem.timecode != null)
                {
                    if (Int64.TryParse(rirem.timecode, out nTimeCode))
                    {
                        var lTCRate = (long)rirem.sample_rate!;
                        dTimeCode = (nTimeCode / (Double)lTCRate) + 0.5;
                        dTimeCode = (Int64)dTimeCode;
                    }
                    else
                    {
                        var strArray = rirem.timecode.Split(":");

                        if (strArray.Count() == 3)
                        {
                            dTimeCode = (Int64.Parse(strArray[0]) * 3600) + (Int64.Parse(strArray[1]) * 60) + (Int64.Parse(strArray[2]));
                        }
                    }
                }

                // Negative results are clamped to 0 so the display never shows a time before the
                // start.
                if (dTimeCode<0)
                {
                    dTimeCode = 0;
                }
            }
            else
            {
                dTimeCode = 0;
            }

            // Lite items never enter the play history. With a Results selection, that sound is
            // added to the history. Without one, when both the previous and the current grid items
            // are history entries, the current entry's sound becomes the Results selection.
            if (ritem != null && ritem.is_cloudpack != CloudPackType.CloudPackLite &&
                ritem.is_cloudpack != CloudPackType.UnPurchasedCloudPackLite)
            {
                if (ResultsViewModel.Instance.SelectedSound != null)
                {
                    // History - post the sound node to history for future node tree addition
                    NodeTreeViewModel.Instance.AddPlayHistory(ResultsViewModel.Instance.SelectedSound );
                }
                else
                {
                     HistoryItem? prevHistory = CommonTreeDataGridViewModel.Instance.PrevSelectedItem as HistoryItem;

                    if (prevHistory != null)
                    {
                        HistoryItem? existingHistory = CommonTreeDataGridViewModel.Instance.SelectedItem as HistoryItem;
                        if(existingHistory != null)
                        {
                            ResultsViewModel.Instance.SelectedSound = existingHistory.Sound;
                        }
                    }
                }
            }

            // split files, adjust path to first system to get wfm for first file
            soundPlayer._IsSplitFiles = false;

            // A split recording (is_split -2) plays as a list of part files. The paths and count
            // are handed to the player, and ritem becomes the first part, so the waveform and
            // cache refer to that part.
            if (ritem.is_split == -2)
            {
                string[] strArr = null!;


                if (this.TabState == TabStateEnum.Results)
                {
                    var sirem = ResultsViewModel.Instance.SelectedSound.SplitSounds[0];


                    strArr = ResultsViewModel.Instance.SelectedSound.SplitSounds.Select(x => x.GetFullPath() ).ToArray();
                    soundPlayer._IsSplitFiles = true;
                    soundPlayer.SplitCount = ResultsViewModel.Instance.SelectedSound.SplitSounds.Count;
                    soundPlayer.pathSplit = "";
                    soundPlayer.SplitPaths = strArr;

                    if(sirem != null)
                    {
                        ritem = CreateFromSoundViewModel(sirem!)!;    
                    }
                }
                else if (this.TabState == TabStateEnum.TagList)
                {
                    // On the TagList tab the part paths and count come from the tag model, and
                    // GetFirstSplitFileForTag finds the first part.
                    var sirtag = TaglistViewModel.Instance.SelectedSounds[0];
                    strArr = sirtag.TagModel.splitPaths;

                    var firstTagModel = GetFirstSplitFileForTag(sirtag);
                    soundPlayer._IsSplitFiles = true;
                    soundPlayer.SplitCount = sirtag.TagModel.splitCount;
                    soundPlayer.pathSplit = "";
                    soundPlayer.SplitPaths = sirtag.TagModel.splitPaths;
                    if(firstTagModel != null)
                    {
                        ritem = CreateFromTagModel(firstTagModel)!;
                    }
                }

                // When no first part could be built, the method stops with a "Split File Missing"
                // mark.
                if (ritem == null)
                {
                    Utils.SetMark("Split File Missing", true);
                    return;
                }

                // Only on the Results tab, each part path is checked in order. The first missing
                // part gets a relink prompt for the whole split sound, and the method returns, so
                // a later part that is also missing is reported only on a later attempt.
                if (this.TabState == TabStateEnum.Results)
                {
                    foreach (var splitFilePath in strArr)
                    {
                        if (File.Exists(splitFilePath) == false)
                        {
                            Utils.ShowInfoMessageWithAction(LogEventType.Intermediate,
                                "Split File Missing: ",
                                splitFilePath,
                                "Relink in new Location",
                                false,
                                0, 
                                true,
                                false,
                                async () =>
                                {
                                    var startLocation = await MainWindow.Instance!.StorageProvider.TryGetFolderFromPathAsync(Path.GetDirectoryName(splitFilePath));
                                    if (startLocation == null)
                                    {
                                        startLocation =
                                            await MainWindow.Instance!.StorageProvider
                                                .TryGetFolderFromPathAsync(Path.GetDirectoryName(Path.GetDirectoryName(splitFilePath)));
                                    }

                                    var folderPickerOptions = new FolderPickerOpenOptions
                                    {
                                        AllowMultiple = false,
                                        SuggestedStartLocation = startLocation,
                                        Title = "Search In Folder"
                                    };
                                    var fileResult =
                                        await MainWindow.Instance.StorageProvider.OpenFolderPickerAsync(folderPickerOptions);

                                    if (fileResult != null)
                                    {
                                        if (fileResult.Count > 0)
                                        {
                                            var tDir = elvezo.Helper.Utils.UnescapeDataString(fileResult[0].Path.AbsolutePath);

                                            if (fileResult[0].Path.HostNameType != UriHostNameType.Basic)
                                            {
                                                tDir = fileResult[0].Path.LocalPath;
                                            }

                                            RelinkMissingSplitFile(ResultsViewModel.Instance.SelectedSound, tDir);
                                        }
                                    }
                                }
                            );
                            return;
                        }
                    }
                }
            }

            //Common Mash Button Check
            QAPViewModel.Instance.IsMashBtnVisible = soundPlayer._IsSplitFiles;

            // Lite items already have their cache path from the download step; all other items
            // build it here, and split recordings pass the split flag.
            if (ritem != null && ritem.is_cloudpack != CloudPackType.CloudPackLite &&
                ritem.is_cloudpack != CloudPackType.UnPurchasedCloudPackLite)
            {
                sCachePath = CreateCachePath(ritem, soundPlayer._IsSplitFiles);
            }


            // Setup Waveform Localcache keys

            elvezo.Helper.Utils.DeepLogWrite("sCachePath created: " + sCachePath);
            // bTemp now means "no usable cached waveform". It becomes false only for a local item
            // whose cache file exists.
            bTemp = true;
                

            bExistCache = (String.IsNullOrEmpty(sCachePath) ? false : true);
            if (bExistCache)
            {
                // For streamed items, the cache counts as present only when the file exists.
                if (ritem.sFullPath.StartsWith("http"))
                {
                    bExistCache = File.Exists(sCachePath);
                    elvezo.Helper.Utils.DeepLogWrite($"HTTP file - cache exists: {bExistCache}, path: {sCachePath}");
                }
                else
                {
                    // For local files, check cache file exists and is newer than the original
                    bExistCache = File.Exists(sCachePath);
                    if (bExistCache)
                    {
                        // Check cache validity in background using async pattern
                        await Task.Run(() =>
                        {
                            try
                            {
                                DateTime originalModifierTime = File.GetLastWriteTime(ritem.sFullPath);
                                DateTime CacheModifierTime = File.GetLastWriteTime(sCachePath);
                                if (originalModifierTime >= CacheModifierTime)
                                {
                                    elvezo.Helper.Utils.DeepLogWrite($"Cache file is stale for: {ritem.sFilenameOnly}");
                                }
                            }
                            catch
                            {
                            }
                        });
                        
                        bTemp = false;
                    }
                }
            }
                

                
            // Decides whether playback must wait for the waveform to be drawn. It does not wait
            // when caching is on and a cache exists. Otherwise it waits only when no build is
            // running and the file is uncompressed, not from a CloudPack, and under 11,000,000
            // bytes per channel. A stereo file of 20,000,000 bytes is under 22,000,000, so it
            // waits; one of 30,000,000 bytes plays at once.
            if (!ritem.sFolder.StartsWith("http"))
            {

                if (_WaveformOption.IsUseWaveformCaching && bTemp == false)
                {
                    // no-wait for df-pcm
                    WaveformViewModel.Instance.bPreventPlayingUntilDraw = false;
                }
                else
                {
                    if (File.Exists(ritem.sFullPath))
                    {
                        FileInfo fl = new FileInfo(ritem.sFullPath);

                        if (!bIsBuilding)
                        {
                            if (fl.Length < 11000000 * ritem.channels && elvezo.Helper.Utils.isUnCompressedFile(ritem.filename) && ritem.is_cloudpack == CloudPackType.None)
                            {
                                WaveformViewModel.Instance.bPreventPlayingUntilDraw = true;
                            }
                        }
                    }
                }
            }

            //Common Update Waveforms Part
            if (rItem != null)
            {
                WaveformTimelineViewModel.Instance.ClearWaveForm();

                ClearAllMarkers();

                bRendered = false;
                WaveformViewModel.Instance.zoomList.Clear();
                WaveformViewModel.Instance.zoomLevel = 0;


                WaveformDraw(ritem);

                DoDimmed(ResultsViewModel.Instance.SelectedSound);
            }
            else
            {
                if (isSingleSelected())
                {
                    WaveformDraw(ritem);
                    DoDimmed(ResultsViewModel.Instance.SelectedSound);
                }
                else
                {
                    WaveformTimelineViewModel.Instance.ClearWaveForm();

                    ClearAllMarkers();


                    switch (TabState)
                    {
                        case TabStateEnum.Results:
                            {
                                if (ResultsViewModel.Instance.SelectedSounds != null)
                                {
                                    Utils.SetWaveformLabel(ResultsViewModel.Instance.SelectedSounds.Count + " Files Selected");   

                                    // Any selected row that is not a plain file (is_split other
                                    // than -1) makes the mash button visible.
                                    foreach (var item in ResultsViewModel.Instance.SelectedSounds)
                                    {
                                        if (!(item.is_split == -1))
                                        {
                                            QAPViewModel.Instance.IsMashBtnVisible = true;
                                        }
                                    }

                                }

                                break;
                            }
                        case TabStateEnum.TagList:
                            {
                                if (TaglistViewModel.Instance.SelectedSounds != null)
                                {
                                    Utils.SetWaveformLabel(TaglistViewModel.Instance.SelectedSounds.Count + " Files Selected");
                                }

                                break;
                            }
                    }

                    WaveformViewModel.Instance.mrkPlayHeadVisible = false;

                }

            }

            // Runs after drawing, on the resolved item, which for split recordings is the first
            // part.
            MSDecoderAndFieldRecorderCheck(ritem!);

            // When playback does not need to wait for the draw, reverse direction is turned off
            // and the item starts playing; otherwise only _ritem is updated with the resolved
            // item.
            if (WaveformViewModel.Instance.bPreventPlayingUntilDraw == false)
            {
                if (InfoStripViewModel.Instance.IsDirection)
                {
                    InfoStripViewModel.Instance.IsDirection = false;
                }

                await PlayRecord(ritem);
            }
            else
            {
                _ritem = ritem;
            }

            // The rename preview is refreshed for the new item. The sampler reloads its sound only
            // when it is enabled.
            RenameViewModel.Instance.displayRenameOutput();

            if (SamplerService.Instance.IsEnabled)
            {
                SamplerService.Instance.ReloadCurrentSound();
            }
        }
    }
}

/*
 * Resolves the sounds selected in the record, tag or import tab into SoundViewModel rows with
 * usable folder and file paths, and draws waveforms for them. It can also fetch a prebuilt cloud
 * waveform cache over HTTP when none exists locally. GetFilesInfo branches on TabState and, for
 * tag rows, decrypts the stored folder and picks folder and filename from the shared reversal,
 * extraction, HTTP-download and local-cloud state. WaveformDraw sends cloud rows to WaveformCloud
 * and local rows to WaveformCreate; WaveformCloud resets zoom and marker state, builds a cache URL
 * under a _wfCache folder next to the audio, and opens JSON waveform data, the local cache or the
 * audio itself in the shared WaveformEngine. DownloadCacheFile and DownloadWF fetch that cache
 * within five seconds and fall back to the audio path on failure, while bDownloadingCacheFile, set
 * for the length of a cache download, makes later WaveformCloud calls return early until it
 * clears.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net;
using System.Reactive.Concurrency;
using System.Threading.Tasks;
using System.Threading;
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using elvezo.Controls;
using elvezo.Core;
using elvezo.Dialogs;
using elvezo.Globals;
using elvezo.Helper;
using elvezo.Implementation;
using elvezo.Models.Http;
using elvezo.Models.NodeTree;
using elvezo.Models.Options;
using elvezo.Models.Shortcuts;
using elvezo.Models.UserControls;
using elvezo.Models;
using elvezo.Static;
using elvezo.ViewModels.Options;
using ReactiveUI;
using Bass.Net;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.NodeTree;
using elvezo.ViewModels.Subrow;
using elvezo.ViewModels.Tagwindow;
using elvezo.ViewModels.Tools;
using elvezo.WPFSoundVisualizationLib;
using elvezo.Model.Enum;
using elvezo.Model;
using elvezo.Database;
using Newtonsoft.Json.Linq;
namespace elvezo.ViewModels
{
    public partial class MainWindowViewModel : ReactiveObject
    {
        #region Common
        //isNoRecordSelected
        public bool isNoRecordSelected()
        {
            // Returns true only when the active tab is the record or tag tab and that tab's
            // selection is empty; on the import tab or in any other state it returns false, even
            // when nothing is selected.
            if (TabState == TabStateEnum.Record && ResultsViewModel.Instance.SelectedSounds.Count == 0)
                return true;
            else if (TabState == TabStateEnum.Tag && TaglistViewModel.Instance.SelectedSounds.Count == 0)
                return true;
            else
                return false;
        }
        /// <summary>
        /// Returns the first row GetFilesInfo yields for the current tab, or null when it yields
        /// none, so with a multi-selection only the first selected row is seen.
        /// </summary>
        public SoundViewModel GetFileInfo()
        {
            List<SoundViewModel> listRows = GetFilesInfo();
            if (listRows == null || listRows.Count == 0)
                return null;

            return listRows[0];

        }
        /// <summary>
        /// Record-tab rows are the grid's own objects with their real paths refreshed, tag rows are
        /// mostly new SoundViewModel objects assembled from tag data, and the import tab yields at
        /// most one row from the previously selected tree item. Any exception is logged as critical
        /// and the rows gathered up to that point are returned, so callers get a possibly partial
        /// list instead of an exception; the returned list itself is never null.
        /// </summary>
        public List<SoundViewModel> GetFilesInfo(bool isAllFiles = false)
        {
            var listRows = new List<SoundViewModel>();
            try
            {
                switch (TabState)
                {
                    case TabStateEnum.Record:
                        {
                            var ResultSounds = ResultsViewModel.Instance.SelectedSounds;
                            // With isAllFiles every row of the result table is used instead of
                            // only the selection; these are the same row objects, so
                            // UpdateRealPath changes them in place.
                            if (isAllFiles == true)
                                ResultSounds = ResultsViewModel.Instance.SoundTable.ToList();

                            foreach (var selectSOund in ResultSounds)
                            {
                                // The real path depends on the shared reversal flag, the temp
                                // reversed file name, the user ID and both extraction flags, so it
                                // is recomputed on every call.
                                selectSOund.UpdateRealPath(IsReversed, strTempReversedFile, strUserID, WaveformViewModel.Instance.IsExtracted, bExtractedHttp);
                                listRows.Add(selectSOund);
                            }
                        }
                        break;
                    case TabStateEnum.Tag:
                        {
                            foreach (var tag in TaglistViewModel.Instance.SelectedSounds)
                            {
                                // Tags of this cloud-pack type that already carry a SoundViewModel
                                // reuse it, taking over only the tag's library value, and skip all
                                // of the path rebuilding below.
                                if(tag.TagModel.is_cloudpack == (long)CloudPackType.Deezer && tag.SVM != null)
                                {
                                    tag.SVM.library = tag.TagModel.library;
                                    listRows.Add(tag.SVM);
                                    continue;
                                }

                                // Every other tag becomes a fresh row; is_split falls back to -1
                                // when the tag has none, and path starts as the stored folder
                                // combined with the stored file name, before any decryption.
                                SoundViewModel newSoundRow = new SoundViewModel
                                {
                                    id = tag.TagModel.id,
                                    description = tag.Description,
                                    channels = tag.Channels,
                                    sample_rate = tag.TagModel.sample_rate,
                                    sync_point = tag.TagModel.sync_point,
                                    is_split = tag.TagModel.is_split == null ? -1 : tag.TagModel.is_split.Value,
                                    track_title = tag.TagModel.trackTitle,
                                    is_cloudpack = (CloudPackType)(int)tag.TagModel.is_cloudpack.Value,
                                    path = Path.Combine(tag.TagModel.folder, tag.TagModel.sFilename),
                                    folder = tag.TagModel.folder,
                                    filename = tag.TagModel.sFilename,
                                };
                                // This filename choice is provisional, because every branch of the
                                // folder chain further down sets filename again.
                                if (tag.TagModel.isReversed)
                                {
                                    newSoundRow.filename = tag.TagModel.tempReversedFile;
                                }
                                else if (tag.TagModel.isExtracted)
                                {
                                    //in case of user extracting file, aka temp/cloud folder
                                    newSoundRow.filename = tag.TagModel.sFilename;
                                }

                                //Global Temp should be decrypted here for Cloud files.
                                var directory = "";
                                // The stored folder is decrypted with a fixed shared key for
                                // spliced cloud packs and with the current user ID for everything
                                // else; the decrypted directory feeds both the folder choice and
                                // the HTTP URL fix-up below.
                                if (newSoundRow.is_cloudpack == CloudPackType.Spliced)
                                {
                                    //Cloud Spliced always uses common key.
                                    directory = Encryption.Decrypt(tag.TagModel.folder, "COMMON_KEY_PLACEHOLDER");
                                }
                                else
                                {
                                    directory = Encryption.Decrypt(tag.TagModel.folder, strUserID);
                                }


                                // Folder and file come from the first matching shared state:
                                // reversal uses the reversed temp file in the app-data temp
                                // folder, waveform extraction uses the decrypted directory, an
                                // HTTP download uses the app-data cloud folder for a single
                                // selection and the decrypted directory otherwise, a local cloud
                                // with a single selection uses the app-data cloud folder, and
                                // anything else uses the decrypted directory.
                                if (IsReversed)
                                {
                                    //In case of reversing
                                    newSoundRow.folder = substPath(appDataTemp);
                                    newSoundRow.filename = strTempReversedFile;
                                }
                                else if (WaveformViewModel.Instance.IsExtracted)
                                {
                                    //In case of WF extraction.
                                    newSoundRow.folder = substPath(directory);
                                    newSoundRow.filename = tag.TagModel.sFilename;
                                }
                                else if (bExtractedHttp == true)
                                {
                                    newSoundRow.filename = tag.TagModel.sFilename;
                                    //In case of http download
                                    if (isSingleSelected())
                                        newSoundRow.folder = appDataCloud;
                                    else
                                        newSoundRow.folder = substPath(directory);

                                    // bExtractedHttp is a one-shot flag: it is cleared once the
                                    // first tag row consumes it, so later rows in this loop and
                                    // later calls fall through to the other branches.
                                    bExtractedHttp = false;
                                }
                                else if (isLocalCloud == true && isSingleSelected())
                                {
                                    //In case of cloud
                                    newSoundRow.folder = appDataCloud;
                                    newSoundRow.filename = tag.TagModel.sFilename;
                                }
                                else
                                {
                                    newSoundRow.filename = tag.TagModel.sFilename;
                                    newSoundRow.folder = substPath(directory);
                                }

                                // test is the decrypted directory normalized for URL use: an HTTP
                                // directory ending in \packs becomes one ending in /packs/, with
                                // every backslash turned into a forward slash and exactly one
                                // trailing slash, while non-HTTP directories stay unchanged.
                                var test = directory;
                                if (test.StartsWith("http"))
                                {
                                    //for HTTP links, use forward slashes and a trailing slash
                                    test = test.Replace(@"\", @"/");
                                    if (!test.EndsWith("/"))
                                    {
                                        test = test + "/";
                                    }
                                }

                                // An HTTP path or folder that ends with neither the file name nor
                                // a test ending in it is rebuilt as test plus the file name. For
                                // example, test ending /packs/ and file a.wav give a value ending
                                // /packs/a.wav, so folder, not only path, then ends with the file
                                // name.
                                if (newSoundRow.path.StartsWith("http"))
                                {
                                    if (!newSoundRow.path.EndsWith(newSoundRow.filename) && !test.EndsWith(newSoundRow.filename))
                                    {
                                        newSoundRow.path = test + newSoundRow.filename;
                                    }
                                }
                                if (newSoundRow.folder.StartsWith("http"))
                                {
                                    if (!newSoundRow.folder.EndsWith(newSoundRow.filename) && !test.EndsWith(newSoundRow.filename))
                                    {
                                        newSoundRow.folder = test + newSoundRow.filename;
                                    }
                                }

                                // Reversal and extraction were already applied to folder and
                                // filename above, so UpdateRealPath is called here with those
                                // states turned off.
                                newSoundRow.UpdateRealPath(false, "", strUserID, false, false);//real path,full path(drag out)
                                listRows.Add(newSoundRow);
                            }
                        }
                        break;
                    case TabStateEnum.Import:
                        {
                            //files from Import Tab
                            var selectedSound = CommonTreeDataGridViewModel.Instance.PrevSelectedItem;

                            // Only the previously selected tree item counts. A history or transfer
                            // item contributes its attached sound if it has one, and a collection
                            // file either reuses its attached row, for the same cloud-pack type as
                            // in the tag branch, or is converted into a new row. Any other item
                            // type leaves the list empty.
                            if (selectedSound is HistoryItem history)
                            {
                                //file from nodeTree-My History
                                if (history.Sound != null)
                                {
                                    listRows.Add(history.Sound);
                                }
                            }
                            else if (selectedSound is XferItem xfer)
                            {
                                if (xfer.Sound != null)
                                {
                                    listRows.Add(xfer.Sound);
                                }
                            }
                            else if (selectedSound is CollectionFileItem cfileItem)
                            {
                                //selected files from nodeTree-bases on NodeTree View
                                if (cfileItem.IsCloudPacks == (long)CloudPackType.Deezer && cfileItem.SVM != null)
                                {
                                    cfileItem.SVM.UpdateRealPath(IsReversed, strTempReversedFile, strUserID, WaveformViewModel.Instance.IsExtracted, bExtractedHttp);
                                    listRows.Add(cfileItem.SVM);
                                }
                                else
                                {
                                    // Converted rows get the same real-path update as record-tab
                                    // rows, using the shared reversal and extraction state.
                                    SoundViewModel svm = CommonTreeDataGridViewModel.Instance.ConvertCollectionFileToSelectedRow(cfileItem);
                                    svm.UpdateRealPath(IsReversed, strTempReversedFile, strUserID, WaveformViewModel.Instance.IsExtracted, bExtractedHttp);
                                    listRows.Add(svm);
                                }

                            }
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.CRITICAL, "GetFilesInfo: " + ex?.ToString());
            }

            return listRows;
        }
        #endregion

        #region Waveform Drawing
        /// <summary>
        /// Any cloud-pack value above zero is drawn through WaveformCloud, in preview mode when the
        /// full path is an HTTP URL, and local files through WaveformCreate. WaveformCloud is async
        /// void, so the drag button can be shown before its drawing has finished.
        /// </summary>
        public void WaveformDraw(SoundViewModel ritem)
        {
            if (ritem.is_cloudpack > 0)
            {
                if (ritem.sFullPath.StartsWith("http"))
                {
                    //Cloud File : Preview Button
                    WaveformCloud(ritem, true);
                }
                else
                {
                    WaveformCloud(ritem);
                }
            }
            else
            {
                //Local File
                WaveformCreate(ritem);
            }

            WaveformViewModel.Instance.IsVisibleDragButton = true;
        }
        /// <summary>
        /// Downloads the waveform cache at strCloudWF to strCachePath, creating the directory
        /// first. If checkCacheDrawing accepts the file at sCachePath, that cache is opened in
        /// WaveformEngine; otherwise the audio built from the row's folder, name and extension is
        /// opened. bDownloadingCacheFile stays true from just before the request until the finally
        /// block, which makes WaveformCloud ignore new selections in the meantime. Download
        /// failures do not propagate: they are logged and the row's full path is opened instead.
        /// </summary>
        private async Task DownloadCacheFile(string strCloudWF, string strCachePath, SoundViewModel ritem, bool bDynamicDrawing)
        {
            Utils.DeepLogWrite($"Downloading Cache File: START>> {strCloudWF}");

            // Check for directory from strCachePath
            try
            {
                string directoryPath = Path.GetDirectoryName(strCachePath);
                if (!string.IsNullOrEmpty(directoryPath) && !Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                    Utils.DeepLogWrite($"Created directory: {directoryPath}");
                }

                var WFE = WaveformEngine.Instance;
                bDownloadingCacheFile = true;
                using (var request = new HttpRequestMessage(HttpMethod.Get, strCloudWF))
                {
                    request.Headers.Add("Connection", "Keep-Alive");
                    // One five-second token covers both the request and copying the body to disk,
                    // so a slow transfer is cancelled the same way as a slow response.
                    using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(5)))
                    {
                        using var response = await _httpClient.SendAsync(request, cts.Token);
                        // A non-success status throws here and is handled by the general catch,
                        // which falls back to the full path.
                        response.EnsureSuccessStatusCode();
                        using (var fileStream = new FileStream(strCachePath, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            await response.Content.CopyToAsync(fileStream, cts.Token);
                        }

                        var c1 = Stopwatch.StartNew();
                        var bCacheDrawing = WFE.checkCacheDrawing(sCachePath, true);
                        c1.Stop();

                        // The color is gray for an unpurchased pack and the cloud color for a
                        // purchased one; the same pair of checks is repeated on each fallback path
                        // so the fallback drawing gets the same color.
                        if (IsUnPurchasedCP == true)
                            WFE.SetColor("Gray");//Gray
                        else if (IsUnPurchasedCP == false)
                            WFE.SetColor("Cloud");//Green

                        c1.Restart();
                        if (bCacheDrawing)
                        {
                            WFE.OpenFile(sCachePath, bCacheDrawing, false, _WaveformOption.IsAutoGainWavefrom, bDynamicDrawing);
                        }
                        else
                        {
                            var strPath = "";
                            // Without a drawable cache the audio is opened by URL or path. An HTTP
                            // folder is joined with a forward slash unless it already ends in one,
                            // so a folder ending /packs plus a and .wav gives a value ending
                            // /packs/a.wav; a local folder is joined with a backslash.
                            if (ritem.sFolder.StartsWith("http"))
                            {
                                strPath = $"{ritem.sFolder}{(ritem.sFolder.EndsWith("/") ? "" : "/")}{ritem.sFilenameOnly}{ritem.sExtension}";
                            }
                            else
                            {
                                strPath = $"{ritem.sFolder}\\{ritem.sFilenameOnly}{ritem.sExtension}";
                            }
                            WFE.OpenFile(strPath, bCacheDrawing, false, _WaveformOption.IsAutoGainWavefrom, bDynamicDrawing);
                        }
                        c1.Stop();
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Timeouts from the token arrive as OperationCanceledException, which this catch
                // takes before the general one; the row's full path is then opened instead of the
                // cache.
                Utils.DeepLogWrite($"DownloadCacheFile: Request timed out after 5 seconds for URL: {strCloudWF}");

                var strMessage2 = "WF Cache file download timed out.";

                if (IsUnPurchasedCP == true)
                    WaveformEngine.Instance.SetColor("Gray");//Gray
                else if (IsUnPurchasedCP == false)
                    WaveformEngine.Instance.SetColor("Cloud");//Green

                if (ritem != null && !string.IsNullOrEmpty(ritem.sFullPath))
                {
                    WaveformEngine.Instance.OpenFile(ritem.sFullPath, false, false, _WaveformOption.IsAutoGainWavefrom, bDynamicDrawing);
                }
            }
            catch (Exception ex)
            {
                var strMessage = "";
                if (ex.HResult == -2146233079)
                    strMessage = "WF Cache file missing.";// len:17;
                else
                    strMessage = "Problem Downloading or Writing Cache file";

                Utils.DeepLogWrite($"DownloadCacheFile: Error downloading from {strCloudWF} - {ex.Message}");

                if (IsUnPurchasedCP == true)
                    WaveformEngine.Instance.SetColor("Gray");//Gray
                else if (IsUnPurchasedCP == false)
                    WaveformEngine.Instance.SetColor("Cloud");//Green

                if (ritem != null && !string.IsNullOrEmpty(ritem.sFullPath))
                {
                    WaveformEngine.Instance.OpenFile(ritem.sFullPath, false, false, _WaveformOption.IsAutoGainWavefrom, bDynamicDrawing);
                }
            }
            finally
            {
                // Cleared in finally so that a failed download cannot leave WaveformCloud
                // returning early on every later call.
                bDownloadingCacheFile = false;
            }

            Utils.DeepLogWrite($"Downloading Cache File: END<<< {strCloudWF}");
        }

        /// <summary>
        /// After adjusting the cloud player controls and resetting waveform, marker and zoom state,
        /// derives the cache URL from the row's folder and picks one of three routes. Rows of the
        /// two API-backed pack types, or under two fixed HTTPS prefixes, open JSON data, a local
        /// cache or the audio. Other rows with no cache that are not reversed download the cache,
        /// and the rest open the existing cache or the audio. It is async void, so callers cannot
        /// await it.
        /// </summary>
        public async void WaveformCloud(SoundViewModel ritem, bool isPreview = false)
        {
            // Controls are toggled on the UI thread: a remote HTTP row without a local cloud hides
            // the waveform and shows the cloud controls, and any other row hides those controls.
            if (isLocalCloud == false && ritem.sFullPath.StartsWith("http"))
            {
                //if http, then hide waveform and hide player control
                //otherwise need to show Player Control
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    WaveformViewModel.Instance.IsWaveformVisible = false;
                    ShowCloudControls(true);
                });
            }
            else
            {
                //this is for preview button pressed. No need to show player control any more.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    ShowCloudControls(false);
                });
            }


            // isLocallyAvailable is true when the local cloud is active. It is also true when the
            // row is of either API-backed pack type or is a preview, and its full path lies under
            // the app-data temp or cloud folder. It is read only in the download failure path, to
            // decide whether the cloud controls are hidden.
            var isSpliced = ritem.is_cloudpack == CloudPackType.Deezer;
            var isSES = ritem.is_cloudpack == CloudPackType.SES;

            //Global Temp should be decrypted here for Cloud files.
            var isLocallyAvailable =
                (isLocalCloud || ((isSpliced && ritem.sFullPath.Contains(appDataTemp)) ||
                (isSpliced && ritem.sFullPath.Contains(appDataCloud))))
                ||
                (isSES && ritem.sFullPath.Contains(appDataTemp)) ||
                (isSES && ritem.sFullPath.Contains(appDataCloud)) ||
                ((isPreview && ritem.sFullPath.Contains(appDataTemp)) ||
                (isPreview && ritem.sFullPath.Contains(appDataCloud))); //support for preview


            // The check runs before anything is cleared, so while a cache download runs, this call
            // changes only the controls toggled above and leaves the current waveform as it is.
            if (bDownloadingCacheFile)
            {
                //if another selection comes from user, then cancel the current item drawing
                return;
            }

            //need to clear it since the file will be cloud file and not cache file
            WaveformTimeline.Instance.ClearWaveForm();

            //Clear Marker data
            WaveformViewModel.Instance.ClearMarkerControls();

            // Zoom and range bounds use -1 for unset and the zoomed flag is cleared, so no earlier
            // zoom or range carries over to the new file.
            WaveformViewModel.Instance._zoomStart = -1;
            WaveformViewModel.Instance._zoomEnd = -1;
            WaveformViewModel.Instance._zoomStartBytes = -1;
            WaveformViewModel.Instance._zoomEndBytes = -1;
            WaveformViewModel.Instance._rangeStart = -1;
            WaveformViewModel.Instance._rangeEnd = -1;
            WaveformViewModel.Instance._zoomed = false;

            // Tabs other than record, import and tag stop here, after the waveform and markers
            // have already been cleared.
            if (TabState != TabStateEnum.Record &&
                TabState != TabStateEnum.Import && TabState != TabStateEnum.Tag)
            {
                return;
            }

            WaveformEngine WFE = WaveformEngine.Instance;
            bool bDynamicDrawing = false;
            // bExistCache is true only when the shared cache path is set and a file exists there;
            // it decides whether the cache must be downloaded.
            bool bExistCache = (!String.IsNullOrEmpty(sCachePath) && File.Exists(sCachePath));
            
            Utils.DeepLogWrite($"DrawWaveformCloud - bExistCache: {bExistCache}, sCachePath: {sCachePath}, File.Exists: {File.Exists(sCachePath)}");
            var test = "";
            // test is the folder the cache URL is derived from. For a preview, and on the import
            // and tag tabs, it is the row's own folder. On the record tab it is the decrypted
            // folder of the last selected sound, since each loop pass overwrites it, and with no
            // selection it stays empty.
            if (isPreview == true)
            {
                //Preview button
                test = ritem.sFolder;
            }
            else if (TabState == TabStateEnum.Record)
            {
                //Need to check multiple selection because it could chage
                //Draw selected Cloud file
                for (int i = 0; i < ResultsViewModel.Instance.SelectedSounds.Count; i++)
                {
                    var selectedSound = ResultsViewModel.Instance.SelectedSounds[i];

                    // Spliced packs use the fixed shared key and other sounds the user ID,
                    // matching the decryption in GetFilesInfo.
                    if (selectedSound.is_cloudpack == CloudPackType.Spliced)
                    {
                        test = Encryption.Decrypt(selectedSound.folder, "COMMON_KEY_PLACEHOLDER");
                    }
                    else
                    {
                        test = Encryption.Decrypt(selectedSound.folder, strUserID);
                    }
                }
            }
            else if (TabState == TabStateEnum.Import || TabState == TabStateEnum.Tag)
            {
                test = ritem.sFolder;
            }

            // If the folder is really a URL to an audio file, that file name is removed and
            // trailing slashes trimmed, so a URL ending /packs/a.wav becomes one ending /packs.
            // The extension test is case-sensitive, so upper-case extensions are not stripped.
            if (test.ToLower().StartsWith("http"))
            {
                var fileName = Utils.GetFilenameFromUrl(test);
                if (fileName.EndsWith(".flac") || fileName.EndsWith(".wav") ||
                    fileName.EndsWith(".aiff") || fileName.EndsWith(".mp3") ||
                    fileName.EndsWith(".mp4") || fileName.EndsWith(".m4a") ||
                    fileName.EndsWith(".ogg") || fileName.EndsWith(".wma"))
                {
                    //for HTTP links, we need to remove the file name and query
                    //it is getting trimmed to get the file name.
                    test = test.Replace(fileName, "").TrimEnd('/');
                }
            }

            // The cache URL is the folder plus _wfCache and the row's bare name with .wf, so a
            // folder ending /packs and name a give, before substPath, a URL ending
            // /packs/_wfCache/a.wf.
            var strCloudWF = substPath(test + "/_wfCache/" + ritem.sFilenameOnly + ".wf");

            //Mac fix
            if (Utils.IsMacOS())
            {
                // On macOS, spaces in the cache URL are percent-encoded as %20 before use.
                strCloudWF = strCloudWF.Replace(" ", "%20");
            }

            // The local directory of the cache path is created when missing, unless it is empty,
            // null or contains http.
            var cachePath = Path.GetDirectoryName(sCachePath);
            if (Directory.Exists(cachePath) == false &&
                cachePath != "" && cachePath != null &&
                cachePath.Contains("http") == false)
            {
                Directory.CreateDirectory(cachePath);
            }

            // Once the waveform label shows the cloud-missing message, nothing further is drawn
            // for this call.
            if (WaveformViewModel.Instance.WaveformLabel.Equals("Cloud File Missing or Playback Issue."))
            {
                //Game Over!!!
                return;
            }

            // Rows starting with either fixed HTTPS prefix, or of either API-backed pack type,
            // never download a .wf cache here; they are drawn from a cached file, JSON waveform
            // data or the audio itself.
            Utils.DeepLogWrite($"DrawWaveformCloud - Checking conditions: sFullPath={ritem.sFullPath}, is_cloudpack={ritem.is_cloudpack}");
            //this is for PSE Cloud File/Pack
            if (ritem.sFullPath.ToLower().StartsWith("https://prosoundeffects") ||
                ritem.sFullPath.ToLower().StartsWith("https://api.soundeffectssearch") ||
                ritem.is_cloudpack == CloudPackType.Deezer ||
                ritem.is_cloudpack == CloudPackType.SES
                )
            {
                Utils.DeepLogWrite("DrawWaveformCloud - Entering PSE/SES block");

                // Color priority is reversed (purple), then unpurchased (gray), then purchased
                // (cloud green).
                if (MainWindowViewModel.Instance.IsReversed == true)
                    WFE.SetColor("Purple");//Purple
                else if (IsUnPurchasedCP == true)
                    WFE.SetColor("Gray");//Gray
                else if (IsUnPurchasedCP == false)
                    WFE.SetColor("Cloud");//Green

                // For the pack type that carries attached rows, an existing cache is opened
                // directly when waveform caching is enabled in the options; OpenFile receives
                // false for the cache-drawing argument here.
                if (ritem.is_cloudpack == CloudPackType.Deezer && bExistCache && _WaveformOption.IsUseWaveformCaching)
                {
                    bool bCacheDrawing = WFE.checkCacheDrawing(sCachePath, true);


                    WFE.OpenFile(sCachePath, false, false, _WaveformOption.IsAutoGainWavefrom, bDynamicDrawing);
                }
                else
                {
                    if (ritem.is_cloudpack == CloudPackType.Deezer && ritem is PSESoundViewModel _pseSound &&
                        !string.IsNullOrEmpty(_pseSound.waveformDataUrl))
                    {
                        // The JSON waveform is looked for beside cloudTempFullPath with a .json
                        // extension, so a temp file a.wav maps to a.json in the same folder; when
                        // that file is absent the audio is opened instead.
                        string jsonWaveformFilePath = Path.Combine(Path.GetDirectoryName(cloudTempFullPath), Path.GetFileNameWithoutExtension(cloudTempFullPath) + ".json");
                        
                        if (File.Exists(jsonWaveformFilePath))
                        {
                            WFE.OpenThirdPartyJsonFile(jsonWaveformFilePath, false, false, _WaveformOption.IsAutoGainWavefrom, bDynamicDrawing, (int)ritem.channels);
                        }
                        else
                        {
                            WFE.OpenFile(ritem.sFullPath, false, false, _WaveformOption.IsAutoGainWavefrom, bDynamicDrawing);
                        }
                    }
                    else if (ritem.is_cloudpack == CloudPackType.SES && ritem is SESSoundViewModel _sesSound &&
                        !string.IsNullOrEmpty(_sesSound.waveformDataUrl))
                    {
                        // For the other API pack type the shared cache path itself holds the JSON
                        // data, which is loaded into MyWaveForm before the engine opens the same
                        // file.
                        string jsonWaveformFilePath = sCachePath;
                        
                        if (File.Exists(jsonWaveformFilePath))
                        {
                            MyWaveForm.Instance.WaveFormLocalCloudJSON(jsonWaveformFilePath);

                            WFE.OpenFile(jsonWaveformFilePath, false, false, _WaveformOption.IsAutoGainWavefrom, bDynamicDrawing);
                        }
                        else
                        {
                            WFE.OpenFile(ritem.sFullPath, false, false, _WaveformOption.IsAutoGainWavefrom, bDynamicDrawing);
                        }
                    }
                    else
                    {
                        WFE.OpenFile(ritem.sFullPath, false, false, _WaveformOption.IsAutoGainWavefrom, bDynamicDrawing);
                    }
                }
            }
            else if (bExistCache == false && MainWindowViewModel.Instance.IsReversed == false)
            {
                // Remaining cloud rows with no cache file and no reversal try to fetch the .wf
                // file.
                Utils.DeepLogWrite("DrawWaveformCloud - Entering download cache block (!bExistCache && !IsReversed)");
                try
                {
                    // Doubled backslashes are collapsed and every backslash becomes a forward
                    // slash so the URL is usable over HTTP, and WebRequest's default proxy is set
                    // to null.
                    strCloudWF = strCloudWF.Replace(@"\\", @"\");
                    strCloudWF = strCloudWF.Replace(@"\", @"/");
                    WebRequest.DefaultWebProxy = null;
                    
                    // Skip cache download if sCachePath is empty - just open the file directly
                    if (string.IsNullOrEmpty(sCachePath))
                    {
                        // With no cache path to write to, the audio full path is opened without
                        // downloading.
                        WFE.OpenFile(ritem.sFullPath, false, false, _WaveformOption.IsAutoGainWavefrom, bDynamicDrawing);
                    }
                    else
                    {
                        // Awaiting keeps this call running until the download and drawing finish;
                        // DownloadCacheFile deals with its own download failures.
                        await DownloadCacheFile(strCloudWF, sCachePath, ritem, bDynamicDrawing);
                    }
                }
                catch (Exception ex)
                {
                    // Failures escaping DownloadCacheFile or the direct open land here. A mark
                    // with a message chosen from the exception's HResult is set unless previewing,
                    // the full path is opened, and the cloud controls are hidden when the file is
                    // not locally available.
                    var strMessage = "";
                    if (ex.HResult == -2146233079)
                        strMessage = $"WF Cache file missing.";// len:17;
                    else
                        strMessage = $"Problem Downloading Cache file";

                    if (IsUnPurchasedCP == true)
                        WFE.SetColor("Gray");//Gray
                    else if (IsUnPurchasedCP == false)
                        WFE.SetColor("Cloud");//Green

                    if (isPreview != true)
                        Utilities.Utils.SetMark(strMessage);

                    WFE.OpenFile(ritem.sFullPath, false, false, _WaveformOption.IsAutoGainWavefrom, bDynamicDrawing);


                    if (isLocallyAvailable == false)
                    {
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            ShowCloudControls(false);
                        });
                    }

                    return;
                }
            }
            else
            {

                //Open generated Cache File
                //None extracted temp file or media box file

                var bCacheDrawing = WFE.checkCacheDrawing(sCachePath, true);
                // Rows reaching here have a cache file or are reversed; checkCacheDrawing decides
                // whether the file at the shared cache path can be drawn.
                Utils.DeepLogWrite($"bCacheDrawing result: {bCacheDrawing}, sCachePath: {sCachePath}");
                if (MainWindowViewModel.Instance.IsReversed == true)
                    WFE.SetColor("Purple");//Purple
                else if (IsUnPurchasedCP == true)
                    WFE.SetColor("Gray");//Gray
                else if (IsUnPurchasedCP == false)
                    WFE.SetColor("Cloud");//Green

                if (bCacheDrawing)
                {
                    Utils.DeepLogWrite("Opening cache file: " + sCachePath);
                    WFE.OpenFile(sCachePath, bCacheDrawing, false, _WaveformOption.IsAutoGainWavefrom, bDynamicDrawing);
                }
                else
                {
                    //let's load directly with cloud file
                    //which is required to be downloaded.
                    var strPath = "";
                    // Without a drawable cache the audio is opened by URL or local path, joined
                    // with a forward slash or backslash as the folder needs, so a folder ending
                    // /packs/ plus a and .wav gives a URL ending /packs/a.wav.
                    if (ritem.sFolder.StartsWith("http"))
                    {
                        //when file is HTTP or start with prosoundeffects.com
                        if (ritem.sFolder.EndsWith("/"))
                        {
                            strPath = $"{ritem.sFolder}{ritem.sFilenameOnly}{ritem.sExtension}";
                        }
                        else
                        {
                            strPath = $"{ritem.sFolder}/{ritem.sFilenameOnly}{ritem.sExtension}";
                        }
                    }
                    else
                    {
                        strPath = $"{ritem.sFolder}\\{ritem.sFilenameOnly}{ritem.sExtension}";
                    }
                    Utils.DeepLogWrite("Cache check failed, opening file directly: " + strPath);
                    WFE.OpenFile(strPath, bCacheDrawing, false, _WaveformOption.IsAutoGainWavefrom, bDynamicDrawing);
                }
            }
        }

        /// <summary>
        /// Blocking counterpart of DownloadCacheFile that uses the given HttpClient and target
        /// path. It waits on the request and copy under a shared five-second limit, sets the color
        /// on the calling thread, and schedules OpenFile on the ReactiveUI main-thread scheduler.
        /// It does not touch bDownloadingCacheFile and passes no dynamic-drawing flag. On timeout
        /// or error it opens the row's full path at once on the calling thread rather than through
        /// the scheduler.
        /// </summary>
        public void DownloadWF(HttpClient httpClient, string cloudWF, string sCachePath, SoundViewModel ritem)
        {
            try
            {

                using (var httpRequest = new HttpRequestMessage(HttpMethod.Get, cloudWF))
                {
                    // Begin the download
                    //If there are multiple downloads from the same server, using a keep-alive connection could provide performance improvements.
                    httpRequest.Headers.Add("Connection", "Keep-Alive");

                    // Add 5-second timeout
                    using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(5));

                    // Send request and get content stream with timeout
                    var response = httpClient.SendAsync(httpRequest, cts.Token).GetAwaiter().GetResult();
                    // A non-success status throws here and is handled by the general catch below,
                    // which falls back to the full path.
                    response.EnsureSuccessStatusCode();

                    using (var fileStream = new FileStream(sCachePath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        response.Content.CopyToAsync(fileStream, cts.Token).GetAwaiter().GetResult();
                    }

                    var WFE = WaveformEngine.Instance;
                    var bCacheDrawing = WFE.checkCacheDrawing(sCachePath, true);

                    if (IsUnPurchasedCP == true)
                        WFE.SetColor("Gray");//Gray
                    else if (IsUnPurchasedCP == false)
                        WFE.SetColor("Cloud");//Green

                    // Drawing is queued to the main thread and so may run after this method
                    // returns; the cache check has already been made on the calling thread.
                    RxApp.MainThreadScheduler.Schedule(() =>
                    {
                        if (bCacheDrawing)
                        {
                            WFE.OpenFile(sCachePath, bCacheDrawing, false, _WaveformOption.IsAutoGainWavefrom);
                        }
                        else
                        {
                            var strPath = "";
                            if (ritem.sFolder.StartsWith("http"))
                            {
                                strPath = $"{ritem.sFolder}{(ritem.sFolder.EndsWith("/") ? "" : "/")}{ritem.sFilenameOnly}{ritem.sExtension}";
                            }
                            else
                            {
                                strPath = $"{ritem.sFolder}\\{ritem.sFilenameOnly}{ritem.sExtension}";
                            }
                            WFE.OpenFile(strPath, bCacheDrawing, false, _WaveformOption.IsAutoGainWavefrom);
                        }
                    });
                }
            }
            catch (OperationCanceledException)
            {
                Utils.DeepLogWrite($"DownloadWF: Request timed out after 5 seconds for URL: {cloudWF}");

                var WFE = WaveformEngine.Instance;

                if (IsUnPurchasedCP == true)
                    WFE.SetColor("Gray");//Gray
                else if (IsUnPurchasedCP == false)
                    WFE.SetColor("Cloud");//Green

                if (ritem != null && !string.IsNullOrEmpty(ritem.sFullPath))
                {
                    WFE.OpenFile(ritem.sFullPath, false, false, _WaveformOption.IsAutoGainWavefrom);
                }
            }
            catch (Exception ex)
            {
                Utils.DeepLogWrite($"DownloadWF: Error downloading from {cloudWF} - {ex.Message}");

                var WFE = WaveformEngine.Instance;

                if (IsUnPurchasedCP == true)
                    WFE.SetColor("Gray");//Gray
                else if (IsUnPurchasedCP == false)
                    WFE.SetColor("Cloud");//Green

                if (ritem != null && !string.IsNullOrEmpty(ritem.sFullPath))
                {
                    WFE.OpenFile(ritem.sFullPath, false, false, _WaveformOption.IsAutoGainWavefrom);
                }
            }
        }
        #endregion
    }
}

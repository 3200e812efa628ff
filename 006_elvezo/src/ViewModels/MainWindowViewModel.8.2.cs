/*
 * Positions the waveform playhead marker from the current byte position and decides what playback
 * does when that position reaches a range end, and it also builds folder paths for the per-user
 * database and the waveform caches. Both playhead methods read the shared len and pos byte fields,
 * the first stream handle in soundPlayer.Streams, and zoom and marker state on the
 * WaveformViewModel singleton, and they write the marker's margin and visibility back to it.
 * DrawPlayHead also reads InfoStripViewModel modes to pick between pausing, rewinding, looping or
 * calling PlayNextRecord. The path methods only compose strings from options, the loaded file's
 * library and cloud pack lookups, and only the SES path creates its folder.
 */
using Avalonia;
using Avalonia.Controls.TreeDataGrid;
using Avalonia.Layout;
using Avalonia.Media;
using elvezo.Database;
using elvezo.Helper;
using elvezo.Managers;
using elvezo.Models;
using elvezo.Models.Options;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Models.NodeTree;
using elvezo.Models.TreeDataGrid;
using elvezo.Services;
using elvezo.Services.AutoImport;
using elvezo.ViewModels.Base;
using elvezo.ViewModels.CustomTreeDataGridTemplate;
using elvezo.ViewModels.Tools;
using elvezo.Views;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using System;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text.Json;
using Un4seen.Bass;

namespace elvezo.ViewModels
{
    public partial class MainWindowViewModel : ReactiveObject
    {
        /// <summary>
        /// Places the marker without checking whether the channel is playing; unlike DrawPlayHead
        /// it never pauses or seeks, and it returns early rather than updating when the marker is
        /// hidden.
        /// </summary>
        public void UpdatePlayHead()
        {
            double x;
            double playHeadX = 0;
            double zoomStart = 0, zoomEnd = 0, playHeadTime = 0;
            var waveformVM = WaveformViewModel.Instance;

            {
                // Stream handle 0 is not a valid BASS channel, and a zero len would make the
                // bytes-per-pixel ratio below zero.
                if ((len == 0) || (soundPlayer.Streams[0] == 0))
                {
                    return;
                }

                if (!waveformVM._zoomed)
                {
                    // x is bytes per pixel; for example len 1,000,000 with a grid 501 wide gives x
                    // = 2000, so pos 250,000 lands at pixel 125 and pos = len lands on the last
                    // pixel, 500.
                    x = len / (double)(waveformVM.GetGrdWaveformWidth() - 1);
                    playHeadX = Math.Round(pos / x);
                }
                else
                {
                    zoomStart = bass.BASS_ChannelBytes2Seconds(soundPlayer.Streams[0], waveformVM._zoomStartBytes);
                    zoomEnd = bass.BASS_ChannelBytes2Seconds(soundPlayer.Streams[0], waveformVM._zoomEndBytes);

                    playHeadTime = bass.BASS_ChannelBytes2Seconds(soundPlayer.Streams[0], pos);

                    // Zoomed positions are mapped by time instead of bytes: zoom 10 s to 20 s on a
                    // 500-pixel span with the playhead at 15 s gives (500 / 10) × 5 = 250.
                    playHeadX = (((waveformVM.GetGrdWaveformWidth() - 1) / (zoomEnd - zoomStart) * (playHeadTime - zoomStart)));

                    pos -= WaveformViewModel.Instance._zoomStartBytes; // Subtract zoom start
                }


                // A negative x only arises when zoomed with the playhead before the zoom start, so
                // the marker is hidden instead of being drawn off the left edge.
                if ((playHeadX < 0) && (waveformVM._zoomed))
                {
                    waveformVM.mrkPlayHeadVisible = false;
                    return;
                }

                if (!InfoStripViewModel.Instance.IsTriggerMode)
                {
                    waveformVM.mrkPlayHeadVisible = true;
                }

                // Only the left margin moves the marker; the top offset stays at 37 on every
                // update.
                waveformVM.mrkPlayHeadMargin = new Thickness(playHeadX, 37, 0, 0);

                // The clamp range is from the in marker's left edge to the out marker's left edge
                // plus 16; with in at 100 and out at 300, x 350 becomes 316 and x 50 becomes 100.
                if (waveformVM.mrkInYellowVisible)
                {
                    // IN-marker OUT-marker に挟まれていれば
                    if (playHeadX > waveformVM.mrkOutYellowMargin.Left + 16)
                    {
                        waveformVM.mrkPlayHeadMargin = new Thickness(waveformVM.mrkOutYellowMargin.Left + 16, 37, 0, 0);
                    }
                    else if (playHeadX < waveformVM.mrkInYellowMargin.Left)
                    {
                        waveformVM.mrkPlayHeadMargin = new Thickness(waveformVM.mrkInYellowMargin.Left, 37, 0, 0);
                    }
                }
            }
        }

        /// <summary>
        /// Moves the marker only while the channel is playing, then in the finally block applies
        /// end-of-range rules (pause, seek, loop or next record) on every call, including when not
        /// playing or when drawing throws.
        /// </summary>
        public void DrawPlayHead()
        {
            double x;
            double playHeadX = 0;
            double zoomStart = 0, zoomEnd = 0, playHeadTime = 0;
            // The stream handle is read once so every BASS call in this method targets the same
            // channel.
            int activeStream = soundPlayer.Streams[0];
            long zoomOffset = 0;

            if ((len == 0) || (activeStream == 0))
            {
                return;
            }

            var waveformVM = WaveformViewModel.Instance;
            var infoStripVM = InfoStripViewModel.Instance;

            try
            {
                if (Bass.BASS_ChannelIsActive(activeStream) == BASSActive.BASS_ACTIVE_PLAYING)
                {
                    // Zoom state is copied into locals so every calculation in this block uses one
                    // set of values.
                    bool localZoomed = waveformVM._zoomed;
                    long localZoomStart = waveformVM._zoomStartBytes;
                    long localZoomEnd = waveformVM._zoomEndBytes;

                    // Subtracting one makes pos = len map to the last pixel index, as in
                    // UpdatePlayHead.
                    double grdWidth = waveformVM.GetGrdWaveformWidth() - 1;

                    if (!localZoomed)
                    {
                        x = len / grdWidth;
                        playHeadX = Math.Round(pos / x);
                    }
                    else
                    {
                        zoomStart = Services.bass.BASS_ChannelBytes2Seconds(activeStream, localZoomStart);
                        zoomEnd = Services.bass.BASS_ChannelBytes2Seconds(activeStream, localZoomEnd);
                        playHeadTime = Services.bass.BASS_ChannelBytes2Seconds(activeStream, pos);

                        playHeadX = (grdWidth / (zoomEnd - zoomStart) * (playHeadTime - zoomStart));
                        pos -= localZoomStart;
                        // zoomOffset records the shift applied to pos so the finally block can
                        // undo it; it stays 0 when this branch does not run.
                        zoomOffset = localZoomStart;
                    }

                    if ((playHeadX < 0) && localZoomed)
                    {
                        waveformVM.mrkPlayHeadVisible = false;
                    }
                    else
                    {
                        // In trigger or sampler mode visibility is left as it is rather than being
                        // forced on.
                        if (!infoStripVM.IsTriggerMode && !infoStripVM.IsSamplerMode)
                        {
                            waveformVM.mrkPlayHeadVisible = true;
                        }

                        double targetX = playHeadX;

                        // Same clamp between the in and out markers as in UpdatePlayHead.
                        if (waveformVM.mrkInYellowVisible)
                        {
                            double limitX = waveformVM.mrkOutYellowMargin.Left + 16;
                            double minX = waveformVM.mrkInYellowMargin.Left;

                            if (playHeadX > limitX) targetX = limitX;
                            else if (playHeadX < minX) targetX = minX;
                        }

                        // UI更新はマージンが変わった時だけ行う（Thickness の生成を抑制）
                        if (Math.Abs(targetX - _lastPlayHeadX) >= 0.5)
                        {
                            _lastPlayHeadX = targetX;
                            waveformVM.mrkPlayHeadMargin = new Thickness(targetX, 37, 0, 0);
                        }
                    }
                }
            }
            catch { }
            finally
            {
                // Zoom state is read again here because this block also runs when the try block
                // returned nothing or failed part way.
                bool localZoomed = waveformVM._zoomed;
                long localZoomStart = waveformVM._zoomStartBytes;
                long localZoomEnd = waveformVM._zoomEndBytes;
                double markerEndSec = waveformVM.mrkEndTime;

                bool reverse = infoStripVM.IsDirection;

                // Zoomed range checks take precedence; the end-marker auto-advance runs only
                // unzoomed in forward direction, and the tab-dependent rules only when neither
                // applies.
                if (localZoomed)
                {
                    // When the draw step made pos relative to the zoom start, it is shifted back to
                    // an absolute byte offset before being compared with the zoom bounds.
                    pos += zoomOffset;
                    if (!reverse)
                    {
                        // Reaching the zoom end loops back to the zoom start only when loop
                        // playback is on and the channel is still playing; otherwise playback
                        // pauses.
                        if (pos >= localZoomEnd)
                        {
                            if (infoStripVM.IsLoopPlayback && Bass.BASS_ChannelIsActive(activeStream) == BASSActive.BASS_ACTIVE_PLAYING)
                                soundPlayer.SetPosition(localZoomStart);
                            else
                                soundPlayer.Pause();
                        }
                        // With the in marker shown, passing the end marker pauses regardless of
                        // the loop setting.
                        if ((pos >= markerEndSec) && waveformVM.mrkInYellowVisible)
                        {
                            soundPlayer.Pause();
                        }
                    }
                    else
                    {
                        // In reverse the zoom start acts as the end, and looping jumps to the zoom
                        // end.
                        if (pos <= localZoomStart)
                        {
                            if (infoStripVM.IsLoopPlayback) soundPlayer.SetPosition(localZoomEnd);
                            else soundPlayer.Pause();
                        }
                        if ((pos >= markerEndSec) && waveformVM.mrkInYellowVisible)
                        {
                            soundPlayer.Pause();
                        }
                    }
                }
                else if ((pos >= markerEndSec) && (markerEndSec != -1) && (!reverse))
                {
                    // A markerEndSec of -1 means no end marker, so this branch is skipped;
                    // m_runningDrawPlayHead is set before PlayNextRecord is called.
                    soundPlayer.Pause();
                    waveformVM.m_runningDrawPlayHead = true;
                    PlayNextRecord();
                }
                else if ((TabState == 0) || (TabState == TabStateEnum.DisplayTrigger))
                {
                    // These rules apply only on tab state 0 or the DisplayTrigger tab.
                    double pitch = soundPlayer.Pitch;
                    double stretchRate = ProcessViewModel.Instance.sliderStretch;

                    // The tolerance for "near the end" scales with pitch, stretch and channel
                    // count: pitch 40 gives 2, stretch 80 doubles it to 4, and 2 channels make 8.
                    double diffThreshold = pitch / 20.0;
                    if (stretchRate > 0) diffThreshold *= stretchRate / 40.0;

                    diffThreshold *= MyWaveForm.Instance.ChannelNumber;

                    bool smartLoop = infoStripVM.IsSmartLoop;
                    // Smart loop applies only when no zoom end is set (-1); it rewinds to 0 near
                    // the track end, or near the end marker when skip-silence is enabled, without
                    // pausing.
                    if (smartLoop && (localZoomEnd == -1))
                    {
                        if ((pos >= len - diffThreshold) && (len != -1) && !reverse)
                        {
                            soundPlayer.SetPosition(0);
                        }
                        if (markerEndSec != -1 && _WaveformOption.IsSkipSilenceEnabled && pos >= markerEndSec - diffThreshold && !reverse)
                        {
                            soundPlayer.SetPosition(0);
                        }
                    }

                    if (!reverse)
                    {
                        // Without smart loop, reaching the end rewinds to 0, pauses, hides the
                        // marker and moves it to the left edge.
                        if ((pos >= len - diffThreshold) && (len != -1) && !smartLoop)
                        {
                            soundPlayer.SetPosition(0);
                            soundPlayer.Pause();
                            waveformVM.mrkPlayHeadVisible = false;
                            _lastPlayHeadX = 0; // UI更新フラグもリセット
                            waveformVM.mrkPlayHeadMargin = new Thickness(0, 37, 0, 0);
                        }
                    }
                    else
                    {
                        // Reverse playback near the start wraps to the end marker (truncated to
                        // long) or to len, and keeps playing.
                        if (pos <= diffThreshold)
                        {
                            if (markerEndSec != -1)
                            {
                                soundPlayer.SetPosition((long)markerEndSec);
                            }
                            else
                            {
                                soundPlayer.SetPosition(len);
                            }
                        }
                    }

                    // PlayheadがOut点（または曲末）に達した場合の動作
                    bool autoContinue = (infoStripVM.IsContinue && infoStripVM.IsContinueEnabled) || (infoStripVM.IsShuffle && infoStripVM.IsShuffleEnabled);
                    // Auto-continue needs Continue or Shuffle to be both toggled and enabled; the
                    // checks are, in order, past a set zoom end, near the track end with the in
                    // marker hidden (which only ever auto-continues), and reverse at or before the
                    // zoom start.
                    if ((pos > localZoomEnd) && (localZoomEnd != -1))
                    {
                        if (autoContinue)
                        {
                            waveformVM.m_runningDrawPlayHead = true;
                            PlayNextRecord();
                        }
                        else if (infoStripVM.IsLoopPlayback)
                        {
                            soundPlayer.SetPosition(localZoomStart);
                        }
                        else
                        {
                            soundPlayer.Pause();
                        }
                    }
                    else if ((pos >= len - diffThreshold) && (len != -1) && !waveformVM.mrkInVisible)
                    {
                        if (autoContinue)
                        {
                            waveformVM.m_runningDrawPlayHead = true;
                            PlayNextRecord();
                        }
                    }
                    // REV再生時の自動連続再生
                    else if (reverse && (pos <= localZoomStart))
                    {
                        if (autoContinue)
                        {
                            waveformVM.m_runningDrawPlayHead = true;
                            PlayNextRecord();
                        }
                        else if (infoStripVM.IsLoopPlayback)
                        {
                            soundPlayer.SetPosition(localZoomEnd);
                        }
                        else
                        {
                            soundPlayer.Pause();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns an empty string when no user ID is set; otherwise the database file inside a
        /// per-user folder under the roaming application data folder.
        /// </summary>
        public string GetCPMDatabasePath()
        {
            if (string.IsNullOrEmpty(strUserID))
            {
                return "";
            }

            string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return System.IO.Path.Combine(appDataPath, "ElveZo Inc", "CPM", "Users", "USER_" + strUserID, "CPManager.db");
        }

        /// <summary>
        /// Returns an empty string when GetFileInfo gives null; a null library yields the PSE root
        /// itself, and Path.Join keeps every segment even when the library name starts with a
        /// separator; the folder is not created.
        /// </summary>
        public string GetPSEWFCachePath()
        {
            var vdata = GetFileInfo();
            if (vdata == null)
            {
                return "";
            }

            string appFolder = Utils.GetAppCPMLocalPath();
            string locked = vdata.library ?? "";
            locked = Utils.StripIllegalsForMAC(locked);
            return System.IO.Path.Join(appFolder, "PSE", locked);        }
        /// <summary>
        /// Builds the path the same way as the PSE cache but creates the folder; a creation failure
        /// is ignored and the path is still returned.
        /// </summary>
        public string GetSESWFCachePath()
        {
            var vdata = GetFileInfo();
            if (vdata == null)
            {
                return "";
            }

            string appFolder = Utils.GetAppCPMLocalPath();
            string locked = vdata.library ?? "";
            locked = Utils.StripIllegalsForMAC(locked);
            string sesDir = System.IO.Path.Join(appFolder, "SES", locked);
            
            try 
            { 
                if (!System.IO.Directory.Exists(sesDir)) 
                {
                    System.IO.Directory.CreateDirectory(sesDir);
                }
            } 
            catch { }
            
            return sesDir;
        }

        /// <summary>
        /// The cache root is chosen in priority order: a non-empty cloud pack path, then the "CPM
        /// Path" or "Custom" cache location setting, else appDataCloud.
        /// </summary>
        public string GetCloudPackWFCachePath(SoundViewModel ritem)
        {
            string wfCachePath;
            // This initial value is overwritten by every branch below.
            string drive = Utils.GetAppCPMLocalPath();
            if (elvezoOptions.Instance.CPMOption.CloudPackPath.Length > 0)
                wfCachePath = elvezoOptions.Instance.CPMOption.CloudPackPath;
            else if (_WaveformOption.CacheLocation == "CPM Path")
                wfCachePath = Utils.GetAppCPMLocalPath();
            else if (_WaveformOption.CacheLocation == "Custom")
                wfCachePath = _WaveformOption.LocalCachePath;
            else
                wfCachePath = appDataCloud;

            // When the full path is not a URL but the folder is, the folder is used as the source
            // for the SKU and pack name.
            string path = ritem.sFullPath;
            if (!ritem.sFullPath.StartsWith("http") && ritem.sFolder.StartsWith("http")) path = ritem.sFolder;

            string strSKU = Utils.GetSKUFromUrl(path);
            // The "bbc-" test uses sFullPath, not the path chosen above.
            if (ritem.sFullPath.Contains("bbc-"))
            {
                drive = Path.Combine(wfCachePath, "BBC", "_wfCache");
            }
            else if (strSKU.EndsWith("000"))
            {
                // A SKU ending in "000" is stored under the company looked up for it, then the
                // SKU.
                string company = NodeTreeViewModel.Instance.GetCompanyFromSKU(strSKU);
                drive = Path.Combine(wfCachePath, company, strSKU, "_wfCache");
            }
            else
            {
                // Otherwise a known pack item decides the location: an empty DownloadPath puts the
                // cache under root, company and pack name, and a set DownloadPath puts it under
                // that path and the pack name.
                CloudPackItem item = NodeTreeViewModel.Instance.GetCPItemFromSKU(strSKU);
                if (item != null)
                {
                    if (item.DownloadPath.Length == 0)
                    {
                        // The pack subfolder is the first path segment after "SKU/" in the path
                        // the SKU was taken from; without a further "/" the rest is used.
                        var targetParts = path.Split(strSKU + "/");
                        // For example, the path ".../X1/Pack A/f.wav" with SKU "X1" splits into a
                        // second part "Pack A/f.wav", giving "Pack A" before illegal characters
                        // are stripped.
                        string str = Utils.StripIllegals(targetParts.Length < 2 ? "" : (targetParts[1].IndexOf("/") < 0 ? targetParts[1] : targetParts[1].Substring(0, targetParts[1].IndexOf("/"))));
                        drive = Path.Combine(wfCachePath, item.Company, str, "_wfCache");
                    }
                    else
                    {
                        var targetParts = path.Split(strSKU + "/");
                        string str = Utils.StripIllegals(targetParts.Length < 2 ? "" : (targetParts[1].IndexOf("/") < 0 ? targetParts[1] : targetParts[1].Substring(0, targetParts[1].IndexOf("/"))));
                        drive = Path.Combine(item.DownloadPath, str, "_wfCache");
                    }
                }
                else if (!string.IsNullOrEmpty(strSKU))
                {
                    // An unknown but non-empty SKU gets its own folder under the root; an empty
                    // SKU returns appDataCloud itself, with no "_wfCache" subfolder.
                    drive = Path.Combine(wfCachePath, strSKU, "_wfCache");
                }
                else
                {
                    drive = appDataCloud;
                }
            }
            return drive;
        }
    }
}

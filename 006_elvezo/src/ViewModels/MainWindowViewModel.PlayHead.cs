/*
 * Moves the waveform playhead for the main window view model and builds cache and database folder
 * paths. UpdatePlayHead and DrawPlayHead both turn the byte position pos into a pixel X on the
 * waveform grid. When not zoomed, X is proportional to len. When zoomed, it is placed by seconds
 * inside the zoom window. DrawPlayHead also sends the play fraction to the mini-waveform and the
 * metering overlay, and in its finally block it chooses loop, pause or advance to the next record.
 * The path helpers join the local CPM path or option settings with the selected sound's library or
 * SKU.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using elvezo.Helper;
using elvezo.Models;
using elvezo.Models.Options;
using elvezo.Model.Enum;
using elvezo.Services;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;
using elvezo.WPFSoundVisualizationLib;
using DynamicData.Binding;
using ReactiveUI;
using System;
using Control = Avalonia.Controls.Control;

namespace elvezo.ViewModels;

public partial class MainWindowViewModel : ReactiveObject
{
    /// <summary>
    /// Keeps the visual playhead moving.
    /// Mirrors the XPos computation in DrawPlayHead but is free of audio-state side effects
    /// (no pause-on-end, no auto-scroll to row 0, no auto-play-next).
    /// </summary>
    public void UpdatePlayHead()
    {
        double XPos = 0;
        double PosInSec = 0;
        double zoomStartSec = 0;
        double zoomEndSec = 0;

        // Returns without touching any marker when nothing is loaded (len zero) or the first
        // stream handle is 0, so the divisions below never work from an empty length.
        if (len == 0 || soundPlayer.Streams[0] == 0)
            return;

        if (!WaveformViewModel.Instance._zoomed)
        {
            // Despite its name this is bytes per pixel, because len is divided by the usable
            // width. For example, len 1,000,000 and width 1001 give 1000 bytes per pixel, so pos
            // 250,000 gives XPos 250.
            var pxPerByte = this.len / (WaveformViewModel.Instance.GetGrdWaveformWidth() - 1);
            XPos = Math.Round(pos / pxPerByte);
        }
        else
        {
            PosInSec = bass.BASS_ChannelBytes2Seconds(soundPlayer.Streams[0], pos);
            zoomStartSec = bass.BASS_ChannelBytes2Seconds(soundPlayer.Streams[0], WaveformViewModel.Instance._zoomStartBytes);
            zoomEndSec = bass.BASS_ChannelBytes2Seconds(soundPlayer.Streams[0], WaveformViewModel.Instance._zoomEndBytes);
            // Maps the position linearly across the zoom window in seconds. For example, a zoom of
            // 10 s to 20 s on width 801 gives 80 px per second, so 12.5 s gives XPos 200.
            // Positions before the zoom start give a negative X.
            XPos = (WaveformViewModel.Instance.GetGrdWaveformWidth() - 1) / (zoomEndSec - zoomStartSec) * (PosInSec - zoomStartSec);
        }
        // A negative X while zoomed means the playhead is left of the visible window, so it is
        // hidden and its margin is left as it was.
        if (XPos < 0 && WaveformViewModel.Instance._zoomed)
        {
            WaveformViewModel.Instance.mrkPlayHeadVisible = false;
            return;
        }

        // The top margin of 37 is the fixed vertical offset used for every playhead Thickness in
        // this file.
        WaveformViewModel.Instance.mrkPlayHeadMargin = new Thickness(XPos, 37, 0, 0);

        // While the yellow in/out markers are shown, the playhead is held between the in marker's
        // left edge and the out marker's left edge plus 16 pixels.
        if (WaveformViewModel.Instance.mrkInYellowVisible)
        {
            var out_X = WaveformViewModel.Instance.mrkOutYellowMargin.Left + 16;
            var in_X = WaveformViewModel.Instance.mrkInYellowMargin.Left;
            if (XPos > out_X)
                WaveformViewModel.Instance.mrkPlayHeadMargin = new Thickness(out_X, 37, 0, 0);
            else if (XPos < in_X)
                WaveformViewModel.Instance.mrkPlayHeadMargin = new Thickness(in_X, 37, 0, 0);
        }

        // Auto-resumed playback: make playhead visible (e.g. CUE-at-start mode)
        // but don't interfere with a playhead that's patrolling a skip range at low XPos
        if (InfoStripViewModel.Instance.IsTriggerMode == false)
            if ((!elvezoOptions.Instance.WaveformOption.IsSkipSilenceEnabled || !(XPos < 5) || WaveformViewModel.Instance.mrkPlayHeadVisible))
                WaveformViewModel.Instance.mrkPlayHeadVisible = true;
    }

    /// <summary>
    /// Primary playhead method.
    /// Calculates XPos from the current position, updates mrkPlayHeadMargin,
    /// and handles loop/auto-advance/skip-silence logic.
    /// </summary>
    public void DrawPlayHead()
    {
        double XPos = 0;
        double PosInSec = 0;
        double zoomStartSec = 0;
        double zoomEndSec = 0;
        // The stream handle is read once, so every BASS call in this pass uses the same channel.
        int stream = soundPlayer.Streams[0];

        if (len == 0 || stream == 0)
            return;

        var wfVM = WaveformViewModel.Instance;
        var infoStripVM = InfoStripViewModel.Instance;
        // Records whether pos was shifted to be relative to the zoom start. The finally block adds
        // the zoom start back only when this is true, so an early exception or a non-playing pass
        // leaves pos unshifted.
        bool posMadeRelative = false;

        // If an exception occurs in the display work, the catch returns, but the finally block
        // still runs. The loop, pause and advance checks therefore happen on every call that gets
        // past the guard above.
        try
        {
            // Drawing and broadcasting happen only while the channel reports playing. Otherwise
            // the else branch clears the mini-waveform and overlay playheads.
            if (Un4seen.Bass.Bass.BASS_ChannelIsActive(stream) == Un4seen.Bass.BASSActive.BASS_ACTIVE_PLAYING)
            {
                long totalLength = Un4seen.Bass.Bass.BASS_ChannelGetLength(stream);
                // The fraction uses the channel length reported by BASS, not len, and is 0 when
                // that length is not positive. It is taken before pos is made relative, so it is a
                // fraction of the whole file.
                double playFraction = (totalLength > 0) ? (double)pos / totalLength : 0;

                // The zoom state is copied into locals so the mapping below uses one consistent
                // view of it.
                bool zoomed = wfVM._zoomed;
                long zStartBytes = wfVM._zoomStartBytes;
                long zEndBytes = wfVM._zoomEndBytes;
                double viewWidth = wfVM.GetGrdWaveformWidth() - 1;

                SoundViewModel sound;

                if (!zoomed)
                {
                    var pxPerByte = this.len / viewWidth;
                    // Same unzoomed mapping as UpdatePlayHead: pos divided by bytes per pixel,
                    // rounded.
                    XPos = Math.Round(pos / pxPerByte);
                }
                else
                {
                    PosInSec = bass.BASS_ChannelBytes2Seconds(stream, pos);
                    zoomStartSec = bass.BASS_ChannelBytes2Seconds(stream, zStartBytes);
                    zoomEndSec = bass.BASS_ChannelBytes2Seconds(stream, zEndBytes);
                    XPos = viewWidth / (zoomEndSec - zoomStartSec) * (PosInSec - zoomStartSec);
                    // pos is a member, not a local, so this shift stays in effect until the
                    // finally block restores it.
                    pos -= zStartBytes;
                    posMadeRelative = true;
                }

                // When the playhead is left of the zoom window, it is hidden and neither the
                // margin nor _lastPlayHeadX is updated.
                if (XPos < 0 & zoomed)
                {
                    wfVM.mrkPlayHeadVisible = false;
                }
                else
                {
                    // Compute display X for the playhead tint (clamped to skip-range ends,
                    // so the playhead pegs visually at the boundary during auto-advance).
                    // The real XPos is still used below for end-of-item loop/advance logic.
                    var displayXPos = XPos;
                    if (wfVM.mrkInYellowVisible == true)
                    {
                        var out_X = wfVM.mrkOutYellowMargin.Left + 16;
                        var in_X = wfVM.mrkInYellowMargin.Left;
                        if (XPos > out_X) displayXPos = out_X;
                        else if (XPos < in_X) displayXPos = in_X;
                    }

                    // Only update the visual margin when the position has actually changed.
                    if (Math.Abs(displayXPos - _lastPlayHeadX) >= 0.5)
                    {
                        // _lastPlayHeadX holds the last drawn X, so moves under half a pixel skip
                        // the margin assignment. For example, from 120.0, a new value of 120.3 is
                        // skipped and 120.6 is drawn.
                        _lastPlayHeadX = displayXPos;
                        wfVM.mrkPlayHeadMargin = new Thickness(displayXPos, 37, 0, 0);
                    }

                    // Auto-resumed playback: make playhead visible (e.g. CUE-at-start mode)
                    // but don't interfere with a playhead that's patrolling a skip range at low XPos.
                    // Skipped in trigger and sampler modes where the playhead is suppressed by design.
                    if (infoStripVM.IsTriggerMode == false && !infoStripVM.IsSamplerMode)
                        if ((!elvezoOptions.Instance.WaveformOption.IsSkipSilenceEnabled || !(displayXPos < 5) || wfVM.mrkPlayHeadVisible))
                            wfVM.mrkPlayHeadVisible = true;
                }

                // Broadcast playhead fraction to any visible MiniWaveformControl,
                // so the grid's mini-waveform can display the playhead line in real time.
                sound = elvezo.ViewModels.Documents.ResultsViewModel.Instance?.SelectedSound;
                // Only a selected sound with a non-empty path is notified, identified by path and
                // id, with the fraction and a visible flag of true.
                if (sound != null && !string.IsNullOrEmpty(sound.sFullPath))
                    Controls.MiniWaveformControl.NotifyPlayheadPositionChanged(sound.sFullPath, sound.id, playFraction, true);

                // Forward playback position to the metering overlay's playhead sub-line.
                var metCanvasPlaying = WPFSoundVisualizationLib.WaveformTimeline.Instance?.waveformCanvas;
                // The pattern binds the overlay only when both the canvas and its overlay exist,
                // then asks the canvas to redraw.
                if (metCanvasPlaying?.meteringOverlay is { } metOverlayPlaying)
                {
                    metOverlayPlaying.PlayheadFraction = playFraction;
                    metCanvasPlaying.InvalidateVisual();
                }
            }
            else
            {
                // Stream inactive — hide the mini waveform playhead for the currently
                // selected sound so it doesn't linger after playback stops.
                var sound = elvezo.ViewModels.Documents.ResultsViewModel.Instance?.SelectedSound;
                // Sends fraction 0 with the visible flag false for the selected sound.
                if (sound != null && !string.IsNullOrEmpty(sound.sFullPath))
                    Controls.MiniWaveformControl.NotifyPlayheadPositionChanged(sound.sFullPath, sound.id, 0, false);

                // Clear the metering overlay playhead sub-line.
                var metCanvasStop = WPFSoundVisualizationLib.WaveformTimeline.Instance?.waveformCanvas;
                if (metCanvasStop?.meteringOverlay is { } metOverlayStop)
                {
                    // The overlay gets -1 in place of a fraction, and the canvas is not
                    // invalidated here.
                    metOverlayStop.PlayheadFraction = -1;
                }
            }
        }
        catch { return; }
        finally
        {
            // Snapshot all zoom state BEFORE restoring pos so the loop conditions below
            // use consistent, unmutated zoom values.
            bool zoomedBefore = wfVM._zoomed;
            long zStartBytesBefore = wfVM._zoomStartBytes;
            long zEndBytesBefore = wfVM._zoomEndBytes;
            double mrkEndFinally = wfVM.mrkEndTime;
            bool isDirectionFinally = infoStripVM.IsDirection;

            // This log is written before pos is restored, so while zoomed it shows the
            // zoom-relative value.
            if (TabState == TabStateEnum.TagList && wfVM.bRegionPresent && pos > 0)
            {
                Helper.Utils.DeepLogWrite(
                    $"DrawPlayHead finally: TabState=TAGLIST pos={pos} posInSec={Un4seen.Bass.Bass.BASS_ChannelBytes2Seconds(stream, pos):F3} " +
                    $"mrkEndTimeSec={wfVM.mrkEndTimeSec:F3} isZoomed={zoomedBefore} bRegionPresent={wfVM.bRegionPresent} zoomStartBytes={zStartBytesBefore}");
            }

            // The zoomed branch excludes all the rules below, so the TagList region loop, the
            // mark-end advance and the Results rules apply only when not zoomed.
            if (zoomedBefore)
            {
                //  Zoomed restoration
                if (posMadeRelative)
                    pos += zStartBytesBefore;

                if (!isDirectionFinally)
                {
                    // Playing forward (IsDirection false) past the zoom end loops back to the zoom
                    // start when loop playback is on and the channel is still playing, and pauses
                    // otherwise.
                    if (pos >= zEndBytesBefore)
                    {
                        if (infoStripVM.IsLoopPlayback && Un4seen.Bass.Bass.BASS_ChannelIsActive(stream) == Un4seen.Bass.BASSActive.BASS_ACTIVE_PLAYING)
                            soundPlayer.SetPosition(zStartBytesBefore);
                        else
                            soundPlayer.Pause();
                    }
                    // mrkEndTime is compared with pos as a byte position, and it causes a pause
                    // only while the yellow markers are shown.
                    if (pos >= mrkEndFinally && wfVM.mrkInYellowVisible == true)
                    {
                        soundPlayer.Pause();
                    }
                }
                else
                {
                    // Playing in reverse past the zoom start jumps to the zoom end when loop
                    // playback is on, without the playing check used in the forward case, and
                    // pauses otherwise.
                    if (pos <= zStartBytesBefore)
                    {
                        if (infoStripVM.IsLoopPlayback)
                            soundPlayer.SetPosition(zEndBytesBefore);
                        else
                            soundPlayer.Pause();
                    }
                    if (pos >= mrkEndFinally && wfVM.mrkInYellowVisible == true)
                    {
                        soundPlayer.Pause();
                    }
                }
            }
            else if (TabState == TabStateEnum.TagList && wfVM.bRegionPresent && wfVM.mrkEndTimeSec > 0 && !isDirectionFinally
                     && Un4seen.Bass.Bass.BASS_ChannelBytes2Seconds(stream, pos) >= wfVM.mrkEndTimeSec)
            {
                // TAGLIST custom-range loop: check against the full mrkEndTimeSec rather than zoomEndBytes.
                // Jump back to the full custom-region start using seconds so the position
                // is accurate even inside a zoom window.
                var _tlLoopStartBytes = Un4seen.Bass.Bass.BASS_ChannelSeconds2Bytes(stream, wfVM.mrkStartTimeSec);
                // The region start is converted from seconds to bytes for this stream before
                // logging and seeking.
                Helper.Utils.DeepLogWrite(
                    $"DrawPlayHead Taglist loop: posInSec={Un4seen.Bass.Bass.BASS_ChannelBytes2Seconds(stream, pos):F3} mrkEndTimeSec={wfVM.mrkEndTimeSec:F3} loopStartBytes={_tlLoopStartBytes} mrkStartTimeSec={wfVM.mrkStartTimeSec:F3}");
                // _PausePos is set to the same byte position as the seek that follows.
                soundPlayer._PausePos = _tlLoopStartBytes;
                soundPlayer.SetPosition(_tlLoopStartBytes);
                // BassMix_ChannelPlay flushes the mixer's internal ring-buffer before
                // starting the source, clearing any stale pre-loop audio that would
                // otherwise bleed through the crossfade window.
                Un4seen.Bass.AddOn.Mix.BassMix.BASS_Mixer_ChannelPlay(soundPlayer.Streams[0]);
            }
            else if (pos >= mrkEndFinally && mrkEndFinally != -1 && !isDirectionFinally)
            {
                // Reaching a set mark end (-1 means no mark) while playing forward pauses first,
                // then sets m_runningDrawPlayHead before PlayNextRecord is called.
                soundPlayer.Pause();
                wfVM.m_runningDrawPlayHead = true;
                PlayNextRecord(); 
            }
            else if (TabState == TabStateEnum.Results || TabState == TabStateEnum.CUE)
            {
                // RESULTS only:
                //  - loop/continue at item boundaries
                //  - skip-silence when saved region exists (start/end)

                double smallMatchThreshold = soundPlayer.Pitch;
                // dblSmartCalc is a byte margin near the ends. It is Pitch divided by 20, scaled
                // by sliderStretch/40 when the stretch is positive, then multiplied by the channel
                // count. For example, Pitch 100, stretch 0 and 2 channels give 10, and stretch 80
                // gives 20.
                double sliderStretch = ProcessViewModel.Instance.sliderStretch;
                var dblSmartCalc = smallMatchThreshold / 20;
                if (sliderStretch > 0)
                { // Convert from b/w
                    dblSmartCalc *= sliderStretch / 40;
                }

                dblSmartCalc *= MyWaveForm.Instance.ChannelNumber;

                var isSmartLoop = infoStripVM.IsSmartLoop;

                // Smart loop runs only when the zoom end is -1, which is treated as no zoom window
                // elsewhere here, and no manual seek is active.
                if (isSmartLoop && zEndBytesBefore == -1 && !soundPlayer._ManualSeekActive)
                {
                    // Within dblSmartCalc bytes of the file end while playing forward, playback
                    // wraps to byte 0.
                    if (pos >= (len - dblSmartCalc) && len != -1 && !isDirectionFinally)
                    {
                        soundPlayer.SetPosition(0);
                    }
                    // With skip-silence on and a mark end set, playback also wraps to 0 within the
                    // margin before that mark.
                    if (mrkEndFinally != -1 && _WaveformOption.IsSkipSilenceEnabled)
                    {
                        if (pos >= (mrkEndFinally - dblSmartCalc) && !isDirectionFinally)
                        {
                            soundPlayer.SetPosition(0);
                        }
                    }
                }

                // Stop at the end of the file when not smart-looping.
                if (!isDirectionFinally && !soundPlayer._ManualSeekActive)
                {
                    // Without smart loop, reaching the end margin rewinds to 0, pauses and hides
                    // the playhead. It also resets _lastPlayHeadX and the margin to 0, so the next
                    // draw compares from the left edge.
                    if (pos >= (len - dblSmartCalc) && len != -1 && !isSmartLoop)
                    {
                        soundPlayer.SetPosition(0);
                        soundPlayer.Pause();
                        wfVM.mrkPlayHeadVisible = false;
                        _lastPlayHeadX = 0;
                        wfVM.mrkPlayHeadMargin = new Thickness(0, 37, 0, 0);
                    }
                }
                else if (!soundPlayer._ManualSeekActive && pos <= dblSmartCalc)
                {
                    // This else runs in reverse direction without a manual seek. Near byte 0 it
                    // jumps to the mark end when one is set, and to len otherwise.
                    if (mrkEndFinally != -1)
                    {
                        soundPlayer.SetPosition((long)mrkEndFinally);
                    }
                    else
                    {
                        soundPlayer.SetPosition(len);
                    }
                }

                // Continue or shuffle counts only when both its toggle and its enabled flag are
                // true.
                bool isContinue = (infoStripVM.IsContinue && infoStripVM.IsContinueEnabled) || (infoStripVM.IsShuffle && infoStripVM.IsShuffleEnabled);
                // Past a set zoom end, playback advances to the next record when continuing, loops
                // to the zoom start when loop playback is on, and pauses otherwise.
                if (pos > zEndBytesBefore && zEndBytesBefore != -1)
                {
                    if (isContinue)
                    {
                        wfVM.m_runningDrawPlayHead = true;
                        PlayNextRecord();
                    }
                    else if (infoStripVM.IsLoopPlayback)
                    {
                        soundPlayer.SetPosition(zStartBytesBefore);
                    }
                    else
                    {
                        soundPlayer.Pause();
                    }
                }
                else if (pos >= (len - dblSmartCalc) && len != -1 && !wfVM.mrkInVisible)
                {
                    // Near the file end with no in marker visible, playback advances only when
                    // continuing. Otherwise the stop at file end is left to the blocks above.
                    if (isContinue)
                    {
                        wfVM.m_runningDrawPlayHead = true;
                        PlayNextRecord();
                    }
                }
                else if (isDirectionFinally && pos <= zStartBytesBefore)
                {
                    // In reverse direction at or before the zoom start, the same three outcomes
                    // apply, with the loop jumping to the zoom end.
                    if (isContinue)
                    {
                        wfVM.m_runningDrawPlayHead = true;
                        PlayNextRecord();
                    }
                    else if (infoStripVM.IsLoopPlayback)
                    {
                        soundPlayer.SetPosition(zEndBytesBefore);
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
    /// Returns the path to CPManager.db under the current user's ApplicationData folder.
    /// Returns empty string if the user is not logged in.
    /// Path: ApplicationData\ElveZo Inc\CPM\Users\USER_{userName}\CPManager.db
    /// </summary>
    public string GetCPMDatabasePath()
    {
        // Without a user ID, an empty path is returned and nothing else is computed.
        if (string.IsNullOrEmpty(strUserID))
            return ""; // not logged in
        var appData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
        // Combines ApplicationData with fixed vendor, CPM and Users folders, a USER_ prefixed
        // folder for the ID, and the database file name.
        return System.IO.Path.Combine(appData, "ElveZo Inc", "CPM", "Users", $"USER_{strUserID}", "CPManager.db");
    }

    /// <summary>
    /// Returns an empty path when no sound is selected. Otherwise it returns the local CPM path
    /// joined with PSE and the selected sound's library name, with a null library treated as empty
    /// and cleaned by StripIllegalsForMAC. The folder is not created here.
    /// </summary>
    public string GetPSEWFCachePath()
    {
        var ritem = SelectedSound;
        if (ritem == null) return "";
        string szCachePath = Helper.Utils.GetAppCPMLocalPath();
        var library = ritem.library ?? "";
        library = Utils.StripIllegalsForMAC((string)library);
        szCachePath = System.IO.Path.Join(szCachePath, "PSE", library);
        return szCachePath;
    }

    /// <summary>
    /// Builds the same kind of path as GetPSEWFCachePath but under SES, and tries to create the
    /// folder. Creation errors are ignored, so the path is returned even if it does not exist.
    /// </summary>
    public string GetSESWFCachePath()
    {
        var ritem = SelectedSound;
        if (ritem == null) return "";
        string szCachePath = Helper.Utils.GetAppCPMLocalPath();
        var library = ritem.library ?? "";
        library = Utils.StripIllegalsForMAC((string)library);
        szCachePath = System.IO.Path.Join(szCachePath, "SES", library);
        try
        {
            if (!System.IO.Directory.Exists(szCachePath))
                System.IO.Directory.CreateDirectory(szCachePath);
        }
        catch { }
        return szCachePath;
    }

    /// <summary>
    /// Picks the waveform cache folder for a cloud pack sound. It first chooses a root, then a
    /// subfolder layout based on the SKU taken from the sound's URL.
    /// </summary>
    public string GetCloudPackWFCachePath(SoundViewModel ritem)
    {
        string szDoc = "";
        string szCachePath = Helper.Utils.GetAppCPMLocalPath();
        // A non-empty CloudPackPath option takes priority. Otherwise CacheLocation chooses the CPM
        // path, a custom local path, or appDataCloud for any other value.
        if (elvezoOptions.Instance.CPMOption.CloudPackPath.Length > 0)
        {
            szDoc = elvezoOptions.Instance.CPMOption.CloudPackPath;
        }
        else
        {
            if (_WaveformOption.CacheLocation == "CPM Path")
                szDoc = Helper.Utils.GetAppCPMLocalPath();
            else if (_WaveformOption.CacheLocation == "Custom")
                szDoc = _WaveformOption.LocalCachePath;
            else
                szDoc = appDataCloud;
        }

        var szpath = ritem.sFullPath;
        // When the full path is not a URL but the folder is, the SKU is read from the folder.
        if (!ritem.sFullPath.StartsWith("http") && ritem.sFolder.StartsWith("http"))
            szpath = ritem.sFolder;

        var sku = Helper.Utils.GetSKUFromUrl(szpath);
        // Paths containing this fixed marker always use one fixed subfolder under the root,
        // whatever the SKU.
        if (ritem.sFullPath.Contains("bbc-"))
        {
            szCachePath = System.IO.Path.Combine(szDoc, "BBC", "_wfCache");
        }
        else if (sku.EndsWith("000"))
        {
            // SKUs ending in 000 are grouped under the company name returned for that SKU, then
            // the SKU folder.
            var comp = NodeTreeViewModel.Instance.GetCompanyFromSKU(sku);
            szCachePath = System.IO.Path.Combine(szDoc, comp, sku, "_wfCache");
        }
        else
        {
            var item = NodeTreeViewModel.Instance.GetCPItemFromSKU(sku);
            if (item != null)
            {
                // A catalogue item with no download path keeps its cache under root, company and
                // library. One with a download path keeps it under that path and the library.
                if (item.DownloadPath.Length == 0)
                {
                    // The segment after sku + "/" up to the next "/" becomes the library folder.
                    // For example, ".../AB12/Foley Kit/door.wav" with SKU "AB12" gives "Foley
                    // Kit". Without a further "/" the whole rest is the library folder.
                    string[]? bits = szpath.Split(sku + @"/");
                    var lib = Helper.Utils.StripIllegals(bits[1].IndexOf(@"/") < 0 ? bits[1] : bits[1].Substring(0, bits[1].IndexOf(@"/")));
                    szCachePath = System.IO.Path.Combine(szDoc, item.Company, lib, "_wfCache");
                }
                else
                {
                    string[]? bits = szpath.Split(sku + @"/");
                    var lib = Helper.Utils.StripIllegals(bits[1].IndexOf(@"/") < 0 ? bits[1] : bits[1].Substring(0, bits[1].IndexOf(@"/")));
                    szCachePath = System.IO.Path.Combine(item.DownloadPath, lib, "_wfCache");
                }
            }
            else
            {
                // An unknown but non-empty SKU gets root, SKU and _wfCache, while an empty SKU
                // falls back to appDataCloud itself with no _wfCache folder.
                if (!string.IsNullOrEmpty(sku))
                {
                    szCachePath = System.IO.Path.Combine(szDoc, sku, "_wfCache");
                }
                else
                {
                    szCachePath = appDataCloud;
                }
            }
        }
        return szCachePath;
    }
}

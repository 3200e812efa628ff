/*
 * Handles the steps after a sound's audio is ready, and handles dragging sounds out of the window.
 * PostChannelExtraction measures the stream with BASS, then either turns a mouse drag on the
 * waveform into byte ranges, zoom frames and marker margins, or starts playback, restores the
 * previous zoom and redraws the waveform. The Create methods build SoundViewModel objects whose
 * folder and file name depend on reversal, extraction, cloud and platform state. DoDnD fills
 * filesDrag and calls ProcessFileDrag, which FinishDnD later unblocks. Most state is shared
 * through WaveformViewModel.Instance, MyWaveForm.Instance and fields of this partial class, so the
 * order of reads and writes matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Xml.Serialization;
using System.ServiceModel.Syndication;

using elvezo.Tcp;
using elvezo.Services;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Database;
using elvezo.Models;
using elvezo.Theme;
using elvezo.Helper;
using elvezo.License;

using elvezo.WPFSoundVisualizationLib;
using Un4seen.Bass;

using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;
using elvezo.ViewModels.Options;

using Dock.Model.Mvvm.Controls;

using Dock.Model.Controls;

using ReactiveUI;

using Avalonia.Collections;
using Avalonia.Controls;
using DynamicData;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Notifications;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using elvezo.Views;

namespace elvezo.ViewModels
{
    /// <summary>
    /// the main view model
    /// </summary>
    public partial class MainWindowViewModel : ReactiveObject
    {
        /// <summary>
        /// Measures the sound in bytes and seconds, then takes one of two paths. With a region, an
        /// in-marker or a zoom active, it converts the clicked pixels (clkDown, clkUpOld) into
        /// selection bytes and marker margins, then returns. Otherwise it starts playback if idle,
        /// restores the saved zoom, seeks and pauses at the clicked frame, and pushes the visible
        /// slice to WaveformEngine. streamLength and sound_length_seconds are the scale that every
        /// SecToBytes call below relies on.
        /// </summary>
        public void PostChannelExtraction(SoundViewModel ritem, bool bZoomed, bool bRemember)
        {
            double sound_length_seconds = 0;
            // While playing, the length comes from the first entry of soundPlayer.Streams, which
            // is the loaded stream and not necessarily ritem's file.
            if (soundPlayer.IsPlaying())
            {
                streamLength = Bass.BASS_ChannelGetLength(soundPlayer.Streams[0]);
                sound_length_seconds = Bass.BASS_ChannelBytes2Seconds(soundPlayer.Streams[0], Bass.BASS_ChannelGetLength(soundPlayer.Streams[0]));
            }
            else
            {
                int streamHandle = -1;
                try
                {
                    _ = SelectedSound;
                    // BASS_STREAM_DECODE opens the file for reading only, with no playback.
                    // BASS_STREAM_PRESCAN scans the whole file so the reported length is exact.
                    // The handle is freed as soon as both lengths are read.
                    streamHandle = Bass.BASS_StreamCreateFile(ritem.sFullPath, 0, 0, BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_STREAM_PRESCAN);
                    streamLength = Bass.BASS_ChannelGetLength(streamHandle);
                    sound_length_seconds = Bass.BASS_ChannelBytes2Seconds(streamHandle, Bass.BASS_ChannelGetLength(streamHandle));
                    Bass.BASS_StreamFree(streamHandle);
                }
                catch (Exception ex)
                {
                    // An exception here ends the method before any selection, zoom or playback
                    // state is changed.
                    return;
                }
            }

            if (WaveformViewModel.Instance._isRegionPresent || WaveformViewModel.Instance._isMarkerInPresent || bZoomed)
            {
                WaveformViewModel.Instance._isRegionPresent = false;
                // A non-empty sFileWithoutRegionName points ritem at that path instead, split into
                // its directory and its file name.
                if (sFileWithoutRegionName.Length > 0)
                {
                    ritem.sFolder = Path.GetDirectoryName(sFileWithoutRegionName);
                    ritem.filename = Path.GetFileName(sFileWithoutRegionName);
                }

                int clkUpRemember = 0;
                // The grid width minus one is the last pixel index, and it is used as the x
                // maximum for all pixel-to-frame mapping. For example, an 801-pixel grid gives
                // 800.
                int width = Convert.ToInt32(WaveformViewModel.Instance.GetGrdWaveformWidth.Invoke() - 1);

                if (WaveformViewModel.Instance._isMarkerInPresent)
                {
                    // Both saved zoom bytes at 0 are treated as unset and become -1, the same
                    // value passed below as zoom bounds when there is no zoom.
                    if (WaveformViewModel.Instance._zoomStartBytesOld == 0 && WaveformViewModel.Instance._zoomEndBytesOld == 0)
                    {
                        WaveformViewModel.Instance._zoomStartBytesOld = -1;
                        WaveformViewModel.Instance._zoomEndBytesOld = -1;
                    }

                    // In-marker case: the saved zoom bytes become both the zoom and the range,
                    // both markers are shown, and the player is parked at the start. The method
                    // returns without any pixel math.
                    WaveformViewModel.Instance._zoomStartBytes = WaveformViewModel.Instance._zoomStartBytesOld;
                    WaveformViewModel.Instance._zoomEndBytes = WaveformViewModel.Instance._zoomEndBytesOld;

                    WaveformViewModel.Instance._rangeStart = WaveformViewModel.Instance._zoomStartBytes;
                    WaveformViewModel.Instance._rangeEnd = WaveformViewModel.Instance._zoomEndBytes;

                    soundPlayer._PausePos = WaveformViewModel.Instance._zoomStartBytes;
                    WaveformViewModel.Instance.mrkInVisible = true;
                    WaveformViewModel.Instance.mrkOutVisible = true;
                    soundPlayer.SetPosition(WaveformViewModel.Instance._zoomStartBytes);
                    return;
                }

                clkUpRemember = WaveformViewModel.Instance.clkUpOld;

                int end = width;

                // A mouse-up left of the grid gives a negative x, which is clamped to pixel 0.
                if (clkUpRemember < 0) clkUpRemember = 0;

                int nZoomStart = 0, nZoomEnd = 0;
                // When zoomed, pixels map to frames inside the current _zoomStart.._zoomEnd
                // window. Otherwise -1,-1 maps them across the whole sound.
                if (bZoomed)
                {
                    nZoomStart = MyWaveForm.Instance.GetFramePositionFromX(WaveformViewModel.Instance.clkDown, end, WaveformViewModel.Instance._zoomStart, WaveformViewModel.Instance._zoomEnd);
                    nZoomEnd = MyWaveForm.Instance.GetFramePositionFromX(clkUpRemember, end, WaveformViewModel.Instance._zoomStart, WaveformViewModel.Instance._zoomEnd);
                }
                else
                {
                    nZoomStart = MyWaveForm.Instance.GetFramePositionFromX(WaveformViewModel.Instance.clkDown, end, -1, -1);
                    nZoomEnd = MyWaveForm.Instance.GetFramePositionFromX(clkUpRemember, end, -1, -1);
                }

                //Create zoom rectangle (represented by borHighlightLeft and borHighlightRight)
                int nLeftCoord = 0, nRightCoord = 0;
                // These are the frames at the visible left edge (x=0) and right edge (x=end),
                // measured against the previous zoom window.
                if (bZoomed)
                {
                    //when zoomed, calculate new frame rectangle based on current zoomed view
                    nLeftCoord = MyWaveForm.Instance.GetFramePositionFromX(
                                                0,
                                                end,
                                                WaveformViewModel.Instance._zoomStartOld,
                                                WaveformViewModel.Instance._zoomEndOld);

                    nRightCoord = MyWaveForm.Instance.GetFramePositionFromX(
                                                        end,
                                                        end,
                                                        WaveformViewModel.Instance._zoomStartOld,
                                                        WaveformViewModel.Instance._zoomEndOld);
                }
                else
                {
                    //calculate frame rectangle based on total frame count
                    nLeftCoord = MyWaveForm.Instance.GetFramePositionFromX(0, end, -1, -1);
                    nRightCoord = MyWaveForm.Instance.GetFramePositionFromX(end, end, -1, -1);
                }

                long startPOS = -1, endPOS = -1;
                // Each frame is converted to seconds, then to bytes, using the length pair
                // measured above. The true or false flag marks whether the frame is a start or an
                // end.
                startPOS = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(nZoomStart, true), streamLength, sound_length_seconds);
                endPOS = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(nZoomEnd, false), streamLength, sound_length_seconds);
                long leftPOS = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(nLeftCoord, true), streamLength, sound_length_seconds);
                long rightPOS = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(nRightCoord, false), streamLength, sound_length_seconds);

                // A right-to-left drag leaves start above end. Every paired value is then swapped
                // together: zoom frames, old zoom frames, byte positions, edge positions and click
                // pixels. For example, clkDown 600 and clkUpRemember 200 become 200 and 600.
                WaveformViewModel.Instance._zoomStart = nZoomStart;
                WaveformViewModel.Instance._zoomEnd = nZoomEnd;
                if (WaveformViewModel.Instance._zoomStart > WaveformViewModel.Instance._zoomEnd)
                {
                    int temp = WaveformViewModel.Instance._zoomStart;
                    WaveformViewModel.Instance._zoomStart = WaveformViewModel.Instance._zoomEnd;
                    WaveformViewModel.Instance._zoomEnd = temp;

                    int temp3 = WaveformViewModel.Instance._zoomStartOld;
                    WaveformViewModel.Instance._zoomStartOld = WaveformViewModel.Instance._zoomEndOld;
                    WaveformViewModel.Instance._zoomEndOld = temp3;

                    long temp1 = startPOS;
                    startPOS = endPOS;
                    endPOS = temp1;

                    long temp2 = leftPOS;
                    leftPOS = rightPOS;
                    rightPOS = temp2;

                    int tempOffet = clkUpRemember;
                    clkUpRemember = WaveformViewModel.Instance.clkDown;
                    WaveformViewModel.Instance.clkDown = tempOffet;
                }

                double startPosSec = 0, stopPosSec = 0;

                // Only a drag wider than 15 pixels updates the range. For example, clkDownOld 100
                // passes with a mouse-up at 116 but not at 115. Shorter drags fall through to the
                // highlight code with both seconds still at 0.
                if (WaveformViewModel.Instance.clkDownOld < clkUpRemember - 15)
                {
                    // When zoomed, the selection becomes the whole visible window. bZoomedRemember
                    // makes the next unzoomed call restore this range instead of recomputing it.
                    if (bZoomed)
                    {
                        startPOS = leftPOS;
                        endPOS = rightPOS;
                        bZoomedRemember = true;

                        WaveformViewModel.Instance._rangeStart = startPOS;
                        WaveformViewModel.Instance._rangeEnd = endPOS;

                        //slide in/out begin and end markers
                        int leftMarker = (int)Math.Round((double)startPOS / (double)streamLength * width);
                        int rightMarker = (int)Math.Round((double)endPOS / (double)streamLength * width);

                        // While bRegionRemember is set, the saved range and the yellow marker
                        // positions are left untouched.
                        if (!WaveformViewModel.Instance.bRegionRemember)
                        {
                            posDownRemember = startPOS;
                            _rangeStartOld = WaveformViewModel.Instance._rangeStart;
                            _rangeEndOld = WaveformViewModel.Instance._rangeEnd;
                            WaveformViewModel.Instance.mrkInVisible = false;
                            WaveformViewModel.Instance.mrkOutVisible = false;
                            posDownRemember = startPOS;
                            WaveformViewModel.Instance.mrkInYellowVisible = true;
                            WaveformViewModel.Instance.mrkInYellowMargin = new Thickness(leftMarker, 0, 0, 0);
                            // The out-marker margin is moved left by mrkOutYellowMarginOffset
                            // pixels from the computed end pixel.
                            WaveformViewModel.Instance.mrkOutYellowMargin = new Thickness(rightMarker - WaveformViewModel.Instance.mrkOutYellowMarginOffset, 0, 0, 0);
                        }

                        WaveformViewModel.Instance.selectionRangeOpacity = 0.2;
                        
                        soundPlayer.SetPosition(startPOS);
                        WaveformViewModel.Instance.mrkEndTime = WaveformViewModel.Instance._rangeEnd;
                        soundPlayer._PausePos = startPOS;

                        // Zoom bytes come from the old zoom frames, which the swap above may
                        // already have reordered.
                        startPosSec = MyWaveForm.Instance.FrameToSec(WaveformViewModel.Instance._zoomStartOld, true);
                        stopPosSec = MyWaveForm.Instance.FrameToSec(WaveformViewModel.Instance._zoomEndOld, false);
                        WaveformViewModel.Instance._zoomStartBytes = MyWaveForm.Instance.SecToBytes(startPosSec, streamLength, sound_length_seconds);
                        WaveformViewModel.Instance._zoomEndBytes = MyWaveForm.Instance.SecToBytes(stopPosSec, streamLength, sound_length_seconds);
                    }
                    else
                    {
                        // After a zoomed selection, this pass restores the saved range and start
                        // position, then returns. This skips both the recomputation and the shared
                        // highlight code below.
                        if (bZoomedRemember)
                        {
                            startPOS = posDownRemember;
                            WaveformViewModel.Instance.mrkInYellowVisible = true;
                            WaveformViewModel.Instance.mrkOutYellowVisible = true;
                            WaveformViewModel.Instance._rangeStart = _rangeStartOld;
                            WaveformViewModel.Instance._rangeEnd = _rangeEndOld;

                            WaveformViewModel.Instance._zoomStartBytes = WaveformViewModel.Instance._rangeStart;
                            WaveformViewModel.Instance._zoomEndBytes = WaveformViewModel.Instance._rangeEnd;
                            
                            soundPlayer.SetPosition(startPOS);
                            WaveformViewModel.Instance.mrkEndTime = WaveformViewModel.Instance._rangeEnd;
                            soundPlayer._PausePos = startPOS;
                            return;
                        }
                        WaveformViewModel.Instance.mrkInVisible = false;
                        WaveformViewModel.Instance.mrkOutVisible = false;

                        // Unzoomed selection: the range bytes come from the new, ordered zoom
                        // frames, and the yellow markers sit at the raw click pixels.
                        startPosSec = MyWaveForm.Instance.FrameToSec(WaveformViewModel.Instance._zoomStart, true);
                        stopPosSec = MyWaveForm.Instance.FrameToSec(WaveformViewModel.Instance._zoomEnd, false);
                        WaveformViewModel.Instance._rangeStart = MyWaveForm.Instance.SecToBytes(startPosSec, streamLength, sound_length_seconds);
                        WaveformViewModel.Instance._rangeEnd = MyWaveForm.Instance.SecToBytes(stopPosSec, streamLength, sound_length_seconds);

                        if (!WaveformViewModel.Instance.bRegionRemember)
                        {
                            WaveformViewModel.Instance.mrkInYellowMargin = new Thickness(WaveformViewModel.Instance.clkDownOld, 0, 0, 0);
                            WaveformViewModel.Instance.mrkOutYellowMargin = new Thickness(clkUpRemember - WaveformViewModel.Instance.mrkOutYellowMarginOffset, 0, 0, 0);
                            WaveformViewModel.Instance.selectionRangeOpacity = 0.2;
                            WaveformViewModel.Instance.mrkTriggerVisible = false;
                        }

                    }
                }

                // Seconds are shown rounded to two places, so 3.14159 shows as "3.14".
                InfoStripViewModel.Instance.StartSec = Math.Round(startPosSec, 2).ToString();
                InfoStripViewModel.Instance.EndSec = Math.Round(stopPosSec, 2).ToString();
                WaveformViewModel.Instance.selectionHighlightVisible = true;                
                WaveformViewModel.Instance.selectionHighlightBackground = new SolidColorBrush(Color.FromRgb(246, 246, 46), 1);
                WaveformViewModel.Instance.selectionHighlightOpacity = 0.05;
                WaveformViewModel.Instance.selectionRangeVisible = true;
                WaveformViewModel.Instance.selectionRangeOpacity = 0.2;
                WaveformViewModel.Instance.mrkInYellowVisible = true;
                WaveformViewModel.Instance.mrkOutYellowVisible = true;
                return;
            }

            // Playback starts only when the first stream isn't already playing and Ctrl/Cmd isn't
            // held.
            if (Bass.BASS_ChannelIsActive(soundPlayer.Streams[0]) != BASSActive.BASS_ACTIVE_PLAYING)
            {
                if (!Utils.IsCtrlOrCMDKeyDown())
                {
                    soundPlayer.Play(ritem.sFullPath);
                    soundPlayer._IsPaused = false;
                }
            }

            // Reset zoom
            WaveformViewModel.Instance._zoomEnd = WaveformViewModel.Instance._zoomEndOld;
            // Restores the zoom saved before this selection. _zoomed is set only when both ends
            // are real frames (not -1), and it is never cleared here.
            WaveformViewModel.Instance._zoomStart = WaveformViewModel.Instance._zoomStartOld;

            if (WaveformViewModel.Instance._zoomEnd != -1 && WaveformViewModel.Instance._zoomStart != -1)
                WaveformViewModel.Instance._zoomed = true;

            WaveformViewModel.Instance._zoomStartBytes = MyWaveForm.Instance.SecToBytes(
                MyWaveForm.Instance.FrameToSec(WaveformViewModel.Instance._zoomStart, true), streamLength, sound_length_seconds);

            WaveformViewModel.Instance._zoomEndBytes = MyWaveForm.Instance.SecToBytes(
                MyWaveForm.Instance.FrameToSec(WaveformViewModel.Instance._zoomEnd, false), streamLength, sound_length_seconds);

            int gridWidth = Convert.ToInt32(WaveformViewModel.Instance.GetGrdWaveformWidth.Invoke() - 1);
            // Maps the mouse-down pixel to a frame inside the restored zoom window. That frame
            // becomes the seek position.
            int where = MyWaveForm.Instance.GetFramePositionFromX(WaveformViewModel.Instance.clkDown, gridWidth, WaveformViewModel.Instance._zoomStart, WaveformViewModel.Instance._zoomEnd);

            long soundPosition = MyWaveForm.Instance.SecToBytes(
                MyWaveForm.Instance.FrameToSec(where, true), streamLength, sound_length_seconds);

            WaveformViewModel.Instance.AddToZoomList();

            soundPlayer.SetPosition(soundPosition);
            soundPlayer.Pause();

            // With a trigger present, the pause position returns to the saved _pausePosOld.
            // Otherwise it is the start of the zoom window.
            if (WaveformViewModel.Instance._isTriggerPresent)
            {
                WaveformViewModel.Instance.mrkTriggerVisible = true;
                soundPlayer._PausePos = WaveformViewModel.Instance._pausePosOld;
            }
            else
            {
                soundPlayer._PausePos = WaveformViewModel.Instance._zoomStartBytes;
            }

            //draw the waveform
            long length = streamLength / 2;
            long startSamplePos = MyWaveForm.Instance.GetSamplePosition(WaveformViewModel.Instance._zoomStart, length, true);
            long stopSamplePos = MyWaveForm.Instance.GetSamplePosition(WaveformViewModel.Instance._zoomEnd, length, false);
            double maxStartSec = Bass.BASS_ChannelBytes2Seconds(soundPlayer.Streams[0], startSamplePos * 2);
            double maxStopSec = Bass.BASS_ChannelBytes2Seconds(soundPlayer.Streams[0], stopSamplePos * 2);

            // A window wider than a quarter of the sound uses GetSubWaveArray, and narrower ones
            // use GetSubWaveArrayTemp. For example, with length 1,000,000 the cut-off is a span of
            // 250,000.
            if (stopSamplePos - startSamplePos > length / 4.0f)
            {
                WaveformEngine.Instance.SetWaveformData(MyWaveForm.Instance.GetSubWaveArray(WaveformViewModel.Instance._zoomStart, WaveformViewModel.Instance._zoomEnd), startSamplePos, stopSamplePos, maxStartSec, maxStopSec, false);
            }
            else
            {
                WaveformEngine.Instance.SetWaveformData(MyWaveForm.Instance.GetSubWaveArrayTemp(WaveformViewModel.Instance._zoomStart, WaveformViewModel.Instance._zoomEnd), startSamplePos, stopSamplePos, maxStartSec, maxStopSec, false);
            }

        }

        /// <summary>
        /// Builds a new SoundViewModel from row's metadata and picks its folder and file name by
        /// precedence. The order is: reversed temp file, extracted sound, HTTP extraction, local
        /// cloud single selection, then per platform and row subtype.
        /// </summary>
        public SoundViewModel CreateFromSoundViewModel(SoundViewModel row)
        {
            SoundViewModel sound = new SoundViewModel();

            // Numeric members go through ToString and Convert, so id, description, bit_depth,
            // sync_point, sample_rate and channels must be non-null on row.
            sound.id = Convert.ToInt64(row.id.ToString());
            sound.description = row.description.ToString();
            sound.bit_depth = Convert.ToInt32(row.bit_depth.ToString());
            // A bit depth of 0 is replaced with 16.
            if (sound.bit_depth == 0)
                sound.bit_depth = 16;
            sound.sync_point = Convert.ToInt64(row.sync_point.ToString());
            sound.originator = Convert.ToString(row.originator);
            sound.markers = Convert.ToString(row.markers);
            sound.track_title = Convert.ToString(row.track_title);
            sound.comments = Convert.ToString(row.comments);
            sound.sample_rate = Convert.ToInt32(row.sample_rate.ToString());
            sound.channels = Convert.ToInt32(row.channels.ToString());
            // A null is_split becomes -1.
            sound.is_split = row.is_split != null ? row.is_split : -1;
            sound.is_cloudpack = row.is_cloudpack;
            string folder = "";
            // The stored folder is decrypted. FOLDERONLY cloud packs use a fixed key and all
            // others use strUserID. macOS reads row.path and other platforms read row.folder.
            if (sound.is_cloudpack == CloudPackType.FOLDERONLY)
            {
                if (Utils.IsMacOS())
                    folder = Encryption.Decrypt(row.path.ToString(), "FOLDER_KEY_PLACEHOLDER");
                else
                    folder = Encryption.Decrypt(row.folder.ToString(), "FOLDER_KEY_PLACEHOLDER");
            }
            else
            {
                if (Utils.IsMacOS())
                    folder = Encryption.Decrypt(row.path.ToString(), strUserID);
                else
                    folder = Encryption.Decrypt(row.folder.ToString(), strUserID);
            }

            if (IsReversed)
            {
                sound.sFolder = substPath(appDataTemp);
                sound.filename = strTempReversedFile;
            }
            else if (elvezo.ViewModels.Tools.WaveformViewModel.Instance.IsExtracted)
            {
                sound.sFolder = substPath(folder);
                sound.filename = row.filename.ToString();
            }
            else if (bExtractedHttp)
            {
                sound.filename = row.filename.ToString();
                if (isSingleSelected())
                    sound.sFolder = appDataCloud;
                else
                    sound.sFolder = substPath(folder);
                // bExtractedHttp applies to a single call only. It is cleared here, so the next
                // call falls through to the later cases.
                bExtractedHttp = false;
            }
            else if (isLocalCloud && isSingleSelected())
            {
                sound.sFolder = appDataCloud;
                sound.filename = row.filename;
            }
            else
                if (!Utils.IsMacOS())
            {
                // PSE and SES rows hold the full path in row.folder, split at the last '/' with
                // the slash kept. For example, "a/b/c.wav" gives folder "a/b/" and file "c.wav".
                // With no '/', the folder is empty.
                if (row is PSESoundViewModel)
                {
                    sound.filename = Path.GetFileName(row.folder);
                    int last = row.folder.LastIndexOf("/");
                    sound.sFolder  = substPath(row.folder.Substring(0, last+1));
                }
                else if (row is SESSoundViewModel)
                {
                    sound.filename = Path.GetFileName(row.folder);
                    int last = row.folder.LastIndexOf("/");
                    sound.sFolder = substPath(row.folder.Substring(0, last + 1));
                }
                else
                {
                    sound.filename = row.filename;
                    sound.sFolder = substPath(folder);
                }
            }
            else
            {
                if (row is PSESoundViewModel)
                {
                    sound.filename = Path.GetFileName(row.path);
                    int last = row.path.LastIndexOf("/");
                    sound.sFolder = substPath(row.path.Substring(0, last + 1));
                }
                else if (row is SESSoundViewModel)
                {
                    sound.filename = Path.GetFileName(row.path);
                    int last = row.path.LastIndexOf("/");
                    sound.sFolder = substPath(row.path.Substring(0, last + 1));
                }
                else
                {
                    // On macOS the decrypted string is a full path. Paths starting with "http" are
                    // split at the last '/' by hand rather than through Path.GetDirectoryName.
                    sound.filename = Path.GetFileName(folder);
                    if (!folder.StartsWith("http"))
                    {
                        sound.sFolder = substPath(Path.GetDirectoryName(folder));
                    }
                    else
                    {
                        string temp = folder;
                        int last = temp.LastIndexOf("/");
                        sound.sFolder = substPath(temp.Substring(0, last + 1));
                    }
                }
            }
            return sound;
        }

        /// <summary>
        /// Builds a minimal SoundViewModel from the tag's full path. When IsReversed is set, it
        /// points at the tag's reversed temp file instead.
        /// </summary>
        public SoundViewModel CreateFromTagModel(TagModel tag)
        {
            SoundViewModel sound = new SoundViewModel();
            sound.id = tag.id;
            sound.description = tag.description;
            sound.channels = tag.channels;
            sound.sample_rate = tag.sample_rate;
            sound.filename = Path.GetFileName(tag.sFullPath);
            sound.sFolder = substPath(Path.GetDirectoryName(tag.sFullPath));
            sound.is_split = tag.is_split != null ? tag.is_split : -1;

            if (IsReversed)
            {
                sound.sFolder = substPath(appDataTemp);
                sound.filename = tag.tempReversedFile;
            }

            return sound;
        }

        /// <summary>
        /// Returns a new TagModel built from tvm.TagModel, pointed at the first split file and
        /// marked mono (one channel). Returns null when the tag has no split paths.
        /// </summary>
        public TagModel GetFirstSplitFileForTag(elvezo.ViewModels.Documents.TagViewModel tvm)
        {
            TagModel tag = new TagModel(tvm.TagModel);
            if (tag.splitPaths.Count() > 0)
            {
                tag.sFullPath = tag.splitPaths[0];
                tag.sFilename = Path.GetFileName(tag.sFullPath);
                tag.channels = 1;
                return tag;
            }
            return null;
        }

        /// <summary>
        /// Converts the pause byte position into a left margin for the play-head marker. Unzoomed,
        /// it uses the len field as the total byte count. For example, len 800,000 on an 801-pixel
        /// grid is 1000 bytes per pixel, so pos 250,000 lands at 250. Zoomed, len and pos are
        /// overwritten relative to the zoom window's byte range.
        /// </summary>
        public void DrawStopPlayHead()
        {
            double width = 0;
            int waveFormMarginPos = 0;
            pos = soundPlayer._PausePos;
            if (!WaveformViewModel.Instance._zoomed)
            {
                width = len / (WaveformViewModel.Instance.GetGrdWaveformWidth.Invoke() - 1);
                waveFormMarginPos = (int)Math.Round(pos / width);
            }
            else if (WaveformViewModel.Instance._zoomed)
            {
                len = WaveformViewModel.Instance._zoomEndBytes - WaveformViewModel.Instance._zoomStartBytes;
                pos = pos - WaveformViewModel.Instance._zoomStartBytes;
                width = len / (WaveformViewModel.Instance.GetGrdWaveformWidth.Invoke() - 1);
                waveFormMarginPos = (int)Math.Round(pos / width);
            }

            try
            {
                WaveformViewModel.Instance.mrkPlayHeadMargin = new Thickness(waveFormMarginPos, 0, 0, 0);
            }
            catch
            {
            }

        }

        /// <summary>
        ///  Gets the fieldvalue of source field from the SoundViewModel sRow based on tabstates and weather srow is null or not
        /// </summary>
        /// <param name="source">a string SoundViewModel field</param>
        /// <returns>returns the value as string</returns>
        public string getSourceFieldValue(SoundViewModel? srow, string source)
        {
            string valTemp = "";
            SoundViewModel row = null;
            try
            {
                if (srow == null)
                {
                    if (TabState == Model.Enum.TabStateEnum.ResultsTab)
                        row = ResultsViewModel.Instance.SelectedSound;
                }
                else
                {
                    for (int i = 0; i < ResultsViewModel.Instance.SelectedSounds.Count; i++)
                    {
                        SoundViewModel sound = ResultsViewModel.Instance.SelectedSounds[i];
                        if (sound.id == srow.id)
                        {
                            row = sound;
                            break;
                        }
                    }
                }
                if (row != null)
                    valTemp = row.GetValue(source) == null ? "" : row.GetValue(source).ToString();
            }
            catch (System.Exception e)
            { }
            return valTemp;
        }

        public bool isForceRef
        {
            get
            {
                // True means drags pass the sounds' existing paths directly. False means files go
                // through CopyFile before ProcessFileDrag.
                return elvezoOptions.Instance.TransfersOption.IsForceReference;
            }
        }

        /// <summary>
        /// Clears the flags that make DoDnD refuse a new drag.
        /// </summary>
        public void FinishDnD()
        {
            IsDragging = false;
            bPitchBallEngaged = false;
        }

        /// <summary>
        /// Pauses playback, then starts a drag unless one is running, the pitch ball is engaged, or
        /// a download is in progress. During a download, the event and the "D" command are stored,
        /// and a later call with a null e picks up the stored eventArgs. Returns false when the
        /// drag is refused or deferred.
        /// </summary>
        public Boolean DoDnD(PointerEventArgs e)
        {
            soundPlayer.Pause();

            // Ctrl/Option sends the drag through the TagList branch from any tab.
            bool dragWithoutRef = Utils.IsCtrlOrOptionKeyDown();

            if (IsDragging)
                return false;
            else if (bPitchBallEngaged)
                return false;
            else if (isDownloading)
            {
                Utils.SetMark("Waiting to Drag ...", true, false);
                eventArgs = e;
                postDLCmd = "D";
                return false;
            }

            if (e == null)
                e = eventArgs;

            IsSpotting = false;
            IsXfering = false;

            List<SoundViewModel> srows = SelectedSounds;

            // IsDragging stays true until FinishDnD resets it, so any further DoDnD calls are
            // refused until then.
            IsDragging = true;

            filesDrag.Clear();

            #region Next splits the drag results


            if (TabState == Model.Enum.TabStateEnum.ResultsTab && !dragWithoutRef)
            {
                // When the detected target application process matches the name compared here and
                // the transfer format option isn't index 0, a debug message explains that this
                // application rejects that format on drop.
                int nApp = CheckTargetAppRunning(false);
                if (GetTargetApp(nApp).sTargetAppProc.ToLower().CompareTo("protools") == 0) //pro tools is running
                {
                    if (elvezo.ViewModels.Options.TransferOptionViewModel.Instance.IdxFileFormat != 0)
                    {
                        Utils.ShowMessage(LogEventType.Debug, "Pro Tools with FLAC:", "FYI: Pro Tools can NOT accept a FLAC files on Drop.  Change  Option/Transfers to BWAV instead.");
                    }
                }

                if (!isForceRef)
                {
                    // Copy mode: ProcessFileDrag runs from the CopyFile callback with true, after
                    // the copy step. The TagList branch passes true as CopyFile's last argument,
                    // while the other tabs pass false.
                    CopyFile(null, () =>
                    {
                        Instance.BringToForeground();
                        ProcessFileDrag(e, true);
                    }, false);
                }
                else
                {
                    // Reference mode: each selected sound's path, after substPath, goes straight
                    // into filesDrag.
                    foreach (SoundViewModel row in srows)
                    {
                        filesDrag.Add(substPath(row.sFullPath));
                    }
                    Instance.BringToForeground();
                    ProcessFileDrag(e, false);
                }
            }
            else if (TabState == Model.Enum.TabStateEnum.TagListTab || dragWithoutRef)
            {
                System.Console.WriteLine("TagList DoDnD");
                if (!isForceRef)
                {
                    CopyFile(null, () =>
                    {
                        ProcessFileDrag(e, true);
                    }, true);
                }
                else
                {
                    // Reference mode on a tag list sends only children that aren't checked and
                    // whose files exist. They are checked after the drag, so a repeat drag skips
                    // them.
                    List<elvezo.ViewModels.Documents.TagViewModel> tagChildren = TaglistViewModel.Instance.SelectedTag.TagChildren.ToList();
                    List<elvezo.ViewModels.Documents.TagViewModel> alreadyXfered = new List<elvezo.ViewModels.Documents.TagViewModel>();
                    foreach (elvezo.ViewModels.Documents.TagViewModel childTag in tagChildren)
                    {
                        string file = childTag.TagModel.sFullPath;                        
                        if (!childTag.IsChecked && File.Exists(file))
                        {
                            filesDrag.Add(file);
                            alreadyXfered.Add(childTag);
                        }
                    }
                    // When every child is already checked or missing, an info message is shown and
                    // the drag is refused.
                    if(filesDrag.Count == 0)
                    {
                        Utils.ShowInfoMessage(LogEventType.Debug, "All Files on the TagList are currently Xfer'd:", "Reset some files or the whole list to be able to transfer them again.", 0, false, true);
                        return false;
                    }
                    if (filesDrag.Count > 0)
                    {
                        ProcessFileDrag(e, false);
                        foreach (elvezo.ViewModels.Documents.TagViewModel childTag in alreadyXfered)
                            childTag.IsChecked = true;
                        TaglistViewModel.Instance.RefreshTitle();
                    }
                    else
                        return false;
                }
            }
            else if (TabState == Model.Enum.TabStateEnum.TagTab)
            {
                if (!isForceRef)
                {
                    CopyFile(null, () =>
                    {        
                        Instance.BringToForeground();
                        ProcessFileDrag(e, true);
                    }, false);
                }
                else
                {
                    foreach (SoundViewModel row in srows)
                    {
                        filesDrag.Add(substPath(row.sFullPath));
                    }
                    Instance.BringToForeground();
                    ProcessFileDrag(e, false);
                }
            }
            #endregion Next splits the drag results

            // Returns true once a branch has run or been handed to CopyFile. A tab matching none
            // of the branches also returns true.
            return true;
        }
        /// <summary>
        /// Returns true when Alt is held, so only paths are sent. Otherwise every local sound must
        /// exist on disk. PSE and SES sounds, and paths starting with "http" or "Encrypted", are
        /// not checked.
        /// </summary>
        public bool DoAllFilesExist(List<SoundViewModel> sounds)
        {
            if (Utils.IsAltKeyDown()) //- If "Alt" is held down, just send the paths
            {
                return true;
            }

            foreach (SoundViewModel sound in sounds)
            {
                string file = sound.GetFullPath();
                if (!(sound is PSESoundViewModel) && !(sound is SESSoundViewModel) && !file.StartsWith("http") && !file.StartsWith("Encrypted"))
                {
                    // When is_split is -2, each split file is checked instead of the sound's own
                    // path.
                    if (sound.is_split == -2)  //IS_SPLIT = PSE
                    {
                        foreach (SoundViewModel split in sound.SplitSounds)
                        {
                            if (!File.Exists(split.GetFullPath()))
                            {
                                Utils.SetMark(String.Format("Split Files are Missing:"), false, true);
                                return false;
                            }
                        }
                    }
                    else
                    {
                        // Stops at the first missing file and shows a status message. The wording
                        // depends on whether more than one sound was passed.
                        if (!File.Exists(file))
                        {
                            if (sounds.Count > 1)
                                Utils.SetMark(String.Format("Some Files are Missing: 3"), false, true);
                            else
                                Utils.SetMark(String.Format("This File is Missing: 4"), false, true);
                            return false;
                        }
                    }
                }
            }
            return true;
        }
    }
}

/*
 * Handles waveform selection and zoom after a click or drag, copies database rows and tags into
 * new SoundViewModel instances whose folder and file name are resolved from the app's state,
 * places the stopped play head, reads a field from the selected sounds and starts drag-and-drop
 * for the active tab. The methods share the WaveformViewModel singleton, the soundPlayer and
 * fields of this class such as streamLength, len, pos, IsReversed, bExtractedHttp and IsDragging.
 * PostChannelExtraction fills streamLength and a duration first, then converts pixel positions to
 * frames, seconds and bytes through MyWaveForm. DoDnD refuses to start while IsDragging is set, so
 * FinishDnD has to run before the next drag.
 */
using Avalonia;
using Avalonia.Threading;
using BHOut;
using FluentAvalonia.UI.Controls;
using FoundInBadMeat;
using MetadataExtractor.Util;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Splat;
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using Tmds.DBus.Protocol;
using Un4seen.Bass;
using Usb.Events;
using elvezo.Database.Krad;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Helper;
using elvezo.Services;
using elvezo.Utils;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Options;
using elvezo.ViewModels.Tools;
using elvezo.WPFSoundVisualizationLib;
using DocumentFormat.OpenXml.Spreadsheet;
using System.Security.Cryptography.Xml;
using System.Data;
using System.Collections.Immutable;
using System.Collections.Generic;
using Avalonia.Collections;
using HttpTools;
using Avalonia.Input;
using HarfBuzzSharp;
using elvezo.Models;
using BHDataGrid.Models;
using System.Threading.Channels;

namespace elvezo.ViewModels;

public partial class MainWindowViewModel : ReactiveObject
{
    /// <summary>
    /// The method first measures the stream's byte length and duration. It then takes one of two
    /// paths: a region, marker-in or zoom turns the click-drag pixel range into byte ranges and
    /// region markers, and a plain click restores the previous zoom window, pauses at the click and
    /// sends sub-waveform data to the engine.
    /// </summary>
    public void PostChannelExtraction(SoundViewModel ritem, bool bZoomed, bool bRemember)
    {
        // Paired with streamLength as the scale SecToBytes uses to map seconds to byte offsets.
        double dFileDurationSeconds = 0;

        // While playing, the length is read from the first player stream, so the file is not
        // opened again.
        if (soundPlayer.IsPlaying())
        {
            streamLength = Bass.BASS_ChannelGetLength(soundPlayer.Streams[0]);
            dFileDurationSeconds = Bass.BASS_ChannelBytes2Seconds(soundPlayer.Streams[0], Bass.BASS_ChannelGetLength(soundPlayer.Streams[0]));
        }
        else
        {
            SoundViewModel? fileInfo;
            int testStream;

            try
            {
                fileInfo = GetFileInfo();
                // A decode-only stream with prescan is opened only to measure the file; prescan
                // makes BASS scan the whole file so the length is exact. The stream is freed
                // straight after.
                testStream = Bass.BASS_StreamCreateFile(ritem.sFullPath, 0, 0, BASSFlag.BASS_STREAM_DECODE |
                                                                                    BASSFlag.BASS_STREAM_PRESCAN
                                                                                    );
                streamLength = Bass.BASS_ChannelGetLength(testStream);
                dFileDurationSeconds = Bass.BASS_ChannelBytes2Seconds(testStream, Bass.BASS_ChannelGetLength(testStream));
                Bass.BASS_StreamFree(testStream);
            }
            catch
            {
                // If anything in the measurement throws, the method returns before any waveform or
                // player state is changed.
                return;
            }
        }
        if (WaveformViewModel.Instance._isRegionPresent || WaveformViewModel.Instance._isMarkerInPresent || bZoomed)
        {
            bool bPreRegion = WaveformViewModel.Instance._isRegionPresent;
            // The region flag is cleared here and the selection is rebuilt from the click
            // coordinates below.
            WaveformViewModel.Instance._isRegionPresent = false;
            // When a region-free file path is remembered, ritem's folder and file name are pointed
            // back at that file.
            if (sFileWithoutRegionName.Length > 0)
            {
                ritem.sFolder = Path.GetDirectoryName(sFileWithoutRegionName);
                ritem.filename = Path.GetFileName(sFileWithoutRegionName);

            }
            // toX is the mouse-up x, clamped at 0. waveWidth is the last pixel index, so a grid
            // 801 pixels wide gives 800.
            int toX = WaveformViewModel.Instance.clkUpOld;
            int waveWidth = Convert.ToInt32(WaveformViewModel.Instance.GetGrdWaveformWidth() - 1);
            if (toX < 0)
                toX = 0;
            // With marker-in present, the stored zoom byte range becomes both the zoom and the
            // selection range, playback and the pause position move to its start, and both markers
            // are shown.
            if (WaveformViewModel.Instance._isMarkerInPresent)
            {
                if (WaveformViewModel.Instance._zoomStartBytesOld == 0 && WaveformViewModel.Instance._zoomEndBytesOld == 0) // can be stored zero because of trigger
                {
                    // A pair of zeros becomes -1 and -1, so the restored range reads as unset
                    // rather than as a zero-length range at byte 0.
                    WaveformViewModel.Instance._zoomStartBytesOld = -1;
                    WaveformViewModel.Instance._zoomEndBytesOld = -1;
                }
                WaveformViewModel.Instance._zoomStartBytes = WaveformViewModel.Instance._zoomStartBytesOld;
                WaveformViewModel.Instance._zoomEndBytes = WaveformViewModel.Instance._zoomEndBytesOld;
                WaveformViewModel.Instance._rangeStart = WaveformViewModel.Instance._zoomStartBytes;
                WaveformViewModel.Instance._rangeEnd = WaveformViewModel.Instance._zoomEndBytes;
                soundPlayer._PausePos = WaveformViewModel.Instance._zoomStartBytes;
                WaveformViewModel.Instance.mrkInVisible = true;
                WaveformViewModel.Instance.mrkOutVisible = true;
                soundPlayer.SetPosition(WaveformViewModel.Instance._zoomStartBytes);
            }
            else
            {

                // Frame positions of the drag endpoints. When zoomed, the pixel x is mapped inside
                // the current frame window _zoomStart.._zoomEnd; otherwise it is mapped across the
                // whole waveform.
                int startFP = 0, endFP = 0;
                if (bZoomed)
                {
                    startFP = MyWaveForm.Instance.GetFramePositionFromX(WaveformViewModel.Instance.clkDown, waveWidth, WaveformViewModel.Instance._zoomStart,
                                                                                WaveformViewModel.Instance._zoomEnd);
                    endFP = MyWaveForm.Instance.GetFramePositionFromX(toX, waveWidth, WaveformViewModel.Instance._zoomStart, WaveformViewModel.Instance._zoomEnd);

                }
                else
                {
                    startFP = MyWaveForm.Instance.GetFramePositionFromX(WaveformViewModel.Instance.clkDown, waveWidth);
                    endFP = MyWaveForm.Instance.GetFramePositionFromX(toX, waveWidth);
                }

                // Frames at pixel 0 and at the last pixel, which is the whole visible window. When
                // zoomed, the previous zoom window is used.
                int origStart = 0, origEnd = 0;
                if (bZoomed)
                {
                    origStart = MyWaveForm.Instance.GetFramePositionFromX(0, waveWidth, WaveformViewModel.Instance._zoomStartOld,
                                                                                    WaveformViewModel.Instance._zoomEndOld);
                    origEnd = MyWaveForm.Instance.GetFramePositionFromX(waveWidth, waveWidth, WaveformViewModel.Instance._zoomStartOld,
                                                                                WaveformViewModel.Instance._zoomEndOld);
                }
                else
                {
                    origStart = MyWaveForm.Instance.GetFramePositionFromX(0, waveWidth);
                    origEnd = MyWaveForm.Instance.GetFramePositionFromX(waveWidth, waveWidth);
                }
                long upBytes = -1;
                long downBytes = -1;
                // Each frame goes from frame to seconds to bytes. The boolean tells FrameToSec
                // whether the frame is a start or an end.
                upBytes = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(startFP, true), streamLength, dFileDurationSeconds);
                downBytes = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(endFP, false), streamLength, dFileDurationSeconds);

                long origUpBytes = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(origStart, true), streamLength, dFileDurationSeconds);
                long origDownBytes = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(origEnd, false), streamLength, dFileDurationSeconds);

                // The dragged frames become the new zoom window before they are ordered.
                WaveformViewModel.Instance._zoomStart = startFP;
                WaveformViewModel.Instance._zoomEnd = endFP;

                // For a right-to-left drag, the start and end frames, the old zoom frames, both
                // byte pairs and the two click x values are swapped, so the code below always sees
                // start before end.
                if (WaveformViewModel.Instance._zoomStart > WaveformViewModel.Instance._zoomEnd)
                {
                    int remi = WaveformViewModel.Instance._zoomStart;
                    WaveformViewModel.Instance._zoomStart = WaveformViewModel.Instance._zoomEnd;
                    WaveformViewModel.Instance._zoomEnd = remi;
                    int remi2 = WaveformViewModel.Instance._zoomStartOld;
                    WaveformViewModel.Instance._zoomStartOld = WaveformViewModel.Instance._zoomEndOld;
                    WaveformViewModel.Instance._zoomEndOld = remi2;
                    long rem = downBytes;
                    downBytes = upBytes;
                    upBytes = rem;
                    long rem2 = origDownBytes;
                    origDownBytes = origUpBytes;
                    origUpBytes = rem2;

                    int remi3 = toX;
                    toX = WaveformViewModel.Instance.clkDown;
                    WaveformViewModel.Instance.clkDown = remi3;
                }

                // Both times stay 0 unless the selection branch sets them, and then the info strip
                // shows 0.
                double startTime = 0, endTime = 0;

                // The drag counts as a selection only when the previous mouse-down x is more than
                // 15 pixels left of toX. For example, clkDownOld 100 with toX 116 qualifies, but
                // toX 115 does not.
                if (WaveformViewModel.Instance.clkDownOld < toX - 15)
                {
                    if (bZoomed)
                    {
                        // When zoomed, the selection becomes the whole visible window.
                        // bZoomedRemember records this for later calls that are not zoomed.
                        upBytes = origUpBytes;
                        downBytes = origDownBytes;
                        bZoomedRemember = true;
                        WaveformViewModel.Instance._rangeStart = upBytes;
                        WaveformViewModel.Instance._rangeEnd = downBytes;

                        // Byte offsets are scaled to pixels. For example, 1,000,000 bytes of a
                        // 4,000,000-byte stream at waveWidth 800 gives x = 200.
                        int upX = (int)(Math.Round((double)upBytes / streamLength * waveWidth));
                        int downX = (int)(Math.Round((double)downBytes / streamLength * waveWidth));
                        // Only when no region is remembered: the range and the down position are
                        // saved in the *Old fields, the normal markers are hidden, and yellow
                        // markers are placed. The out marker is shifted left by
                        // mrkOutYellowMarginOffset.
                        if (!WaveformViewModel.Instance.bRegionRemember)
                        {
                            posDownRemember = upBytes;
                            _rangeStartOld = WaveformViewModel.Instance._rangeStart;
                            _rangeEndOld = WaveformViewModel.Instance._rangeEnd;
                            WaveformViewModel.Instance.mrkInVisible = false;
                            WaveformViewModel.Instance.mrkOutVisible = false;
                            posDownRemember = upBytes;
                            WaveformViewModel.Instance.mrkInYellowVisible = true;
                            WaveformViewModel.Instance.mrkInYellowMargin = new Thickness(upX, 0, 0, 0);
                            WaveformViewModel.Instance.mrkOutYellowMargin = new Thickness((downX - WaveformViewModel.Instance.mrkOutYellowMarginOffset), 0, 0, 0);
                        }
                        WaveformViewModel.Instance.selectionRangeOpacity = 0.2;
                        soundPlayer.SetPosition(upBytes);
                        WaveformViewModel.Instance.mrkEndTime = WaveformViewModel.Instance._rangeEnd;
                        soundPlayer._PausePos = upBytes;

                        // The zoom byte range is rebuilt from the old zoom frames, not the dragged
                        // ones, because the selection covers the whole previous window.
                        startTime = MyWaveForm.Instance.FrameToSec(WaveformViewModel.Instance._zoomStartOld, true);
                        endTime = MyWaveForm.Instance.FrameToSec(WaveformViewModel.Instance._zoomEndOld, false);

                        WaveformViewModel.Instance._zoomStartBytes = MyWaveForm.Instance.SecToBytes(startTime, streamLength, dFileDurationSeconds);
                        WaveformViewModel.Instance._zoomEndBytes = MyWaveForm.Instance.SecToBytes(endTime, streamLength, dFileDurationSeconds);
                    }
                    else
                    {
                        // After a zoomed selection, a call that is not zoomed restores the
                        // remembered range and position instead of using the new drag. It returns
                        // before the info strip and highlight updates.
                        if (bZoomedRemember)
                        {
                            upBytes = posDownRemember;
                            WaveformViewModel.Instance.mrkInYellowVisible = true;
                            WaveformViewModel.Instance.mrkOutYellowVisible = true;
                            WaveformViewModel.Instance._rangeStart = _rangeStartOld;
                            WaveformViewModel.Instance._rangeEnd = _rangeEndOld;
                            WaveformViewModel.Instance._zoomStartBytes = WaveformViewModel.Instance._rangeStart;
                            WaveformViewModel.Instance._zoomEndBytes = WaveformViewModel.Instance._rangeEnd;

                            soundPlayer.SetPosition(upBytes);
                            WaveformViewModel.Instance.mrkEndTime = WaveformViewModel.Instance._rangeEnd;
                            soundPlayer._PausePos = upBytes;

                            return;
                        }
                        // A fresh selection without zoom: the range bytes come from the dragged
                        // frames, and the yellow markers sit at the clkDownOld and toX pixels.
                        WaveformViewModel.Instance.mrkInVisible = false;
                        WaveformViewModel.Instance.mrkOutVisible = false;
                        startTime = MyWaveForm.Instance.FrameToSec(WaveformViewModel.Instance._zoomStart, true);
                        endTime = MyWaveForm.Instance.FrameToSec(WaveformViewModel.Instance._zoomEnd, false);
                        WaveformViewModel.Instance._rangeStart = MyWaveForm.Instance.SecToBytes(startTime, streamLength, dFileDurationSeconds);
                        WaveformViewModel.Instance._rangeEnd = MyWaveForm.Instance.SecToBytes(endTime, streamLength, dFileDurationSeconds);
                        if (!WaveformViewModel.Instance.bRegionRemember)
                        {
                            WaveformViewModel.Instance.mrkInYellowMargin = new Thickness(WaveformViewModel.Instance.clkDownOld, 0, 0, 0);
                            WaveformViewModel.Instance.mrkOutYellowMargin = new Thickness((toX - WaveformViewModel.Instance.mrkOutYellowMarginOffset), 0, 0, 0);
                            WaveformViewModel.Instance.selectionRangeOpacity = 0.2;

                            WaveformViewModel.Instance.mrkTriggerVisible = false;
                        }
                    }
                }
                // Seconds are rounded to two decimals, so 3.14159 is shown as "3.14". ToString
                // uses the current culture's decimal separator.
                InfoStripViewModel.Instance.StartSec = Math.Round(startTime, 2).ToString();
                InfoStripViewModel.Instance.EndSec = Math.Round(endTime, 2).ToString();

                WaveformViewModel.Instance.selectionHighlightVisible = true;
                // A yellow highlight brush at 0.05 opacity sits under the range overlay, which
                // uses 0.2.
                WaveformViewModel.Instance.selectionHighlightBackground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(246, 246, 46), 1d);
                WaveformViewModel.Instance.selectionHighlightOpacity = 0.05;
            
                WaveformViewModel.Instance.selectionRangeVisible = true;
                WaveformViewModel.Instance.selectionRangeOpacity = 0.2;
                WaveformViewModel.Instance.mrkInYellowVisible = true;
                WaveformViewModel.Instance.mrkOutYellowVisible = true;
            }
       }
        else
        {
            // On a plain click, the item starts playing only if the first stream is not already
            // playing and Ctrl or Cmd is not held.
            if (Bass.BASS_ChannelIsActive(soundPlayer.Streams[0]) != BASSActive.BASS_ACTIVE_PLAYING)
            {
                if (!Utils.IsCtrlOrCMDKeyDown())
                {
                    soundPlayer.Play(ritem.sFullPath);
                    soundPlayer._IsPaused = false;
                }
            }

            // Restores the previous zoom window. _zoomed is set only when neither end holds the -1
            // unset value, and this method never clears it.
            WaveformViewModel.Instance._zoomEnd = WaveformViewModel.Instance._zoomEndOld;
            WaveformViewModel.Instance._zoomStart = WaveformViewModel.Instance._zoomStartOld;
            if (WaveformViewModel.Instance._zoomEnd != -1 && WaveformViewModel.Instance._zoomStart != -1)
            {
                WaveformViewModel.Instance._zoomed = true;
            }
            WaveformViewModel.Instance._zoomStartBytes = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(WaveformViewModel.Instance._zoomStart, true), streamLength, dFileDurationSeconds);
            WaveformViewModel.Instance._zoomEndBytes = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(WaveformViewModel.Instance._zoomEnd, false), streamLength, dFileDurationSeconds);

            // Despite the name, clkUp is the last pixel index of the grid here, not a click
            // position.
            int clkUp = Convert.ToInt32(WaveformViewModel.Instance.GetGrdWaveformWidth() - 1);


            // The mouse-down pixel is mapped inside the restored zoom window to a frame and then
            // to bytes. The zoom list is appended before seeking.
            int downFP = MyWaveForm.Instance.GetFramePositionFromX(WaveformViewModel.Instance.clkDown, clkUp, WaveformViewModel.Instance._zoomStart, WaveformViewModel.Instance._zoomEnd);

            long downBytes = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(downFP, true), streamLength, dFileDurationSeconds);
            WaveformViewModel.Instance.AddToZoomList();

            // The seek followed by a pause leaves the play head at the click. _PausePos is then
            // set to the saved trigger position if a trigger exists, or otherwise to the zoom
            // start.
            soundPlayer.SetPosition(downBytes);
            soundPlayer.Pause();
            if(WaveformViewModel.Instance._isTriggerPresent)
            {
                WaveformViewModel.Instance.mrkTriggerVisible = true;
                soundPlayer._PausePos = WaveformViewModel.Instance._pausePosOld;
            }
            else
            {
                soundPlayer._PausePos = WaveformViewModel.Instance._zoomStartBytes;
            }
            // Half the byte length is used as the sample count for GetSamplePosition. The results
            // are doubled back into bytes before BASS converts them to seconds.
            long tmpSamplesOver2 = (long) streamLength / 2;
            long startSample = MyWaveForm.Instance.GetSamplePosition(WaveformViewModel.Instance._zoomStart, tmpSamplesOver2);
            long endSample = MyWaveForm.Instance.GetSamplePosition(WaveformViewModel.Instance._zoomEnd, tmpSamplesOver2, false);
            double dWavStrmStartTime = Bass.BASS_ChannelBytes2Seconds(soundPlayer.Streams[0], startSample * 2);
            double dWavStrmEndTime = Bass.BASS_ChannelBytes2Seconds(soundPlayer.Streams[0], endSample * 2);
            // Spans longer than a quarter of that count use GetSubWaveArray, and shorter ones use
            // GetSubWaveArrayTemp. For example, with 500,000 the threshold is 125,000.
            if ((endSample - startSample) > tmpSamplesOver2 / 4f)
            {
                WaveformEngine.Instance.SetWaveformData(MyWaveForm.Instance.GetSubWaveArray(WaveformViewModel.Instance._zoomStart, WaveformViewModel.Instance._zoomEnd), startSample, endSample, dWavStrmStartTime, dWavStrmEndTime, false);
            }
            else
            {
                WaveformEngine.Instance.SetWaveformData(MyWaveForm.Instance.GetSubWaveArrayTemp(WaveformViewModel.Instance._zoomStart, WaveformViewModel.Instance._zoomEnd), startSample, endSample, dWavStrmStartTime, dWavStrmEndTime, false);
            }
      
         }

    }

    /// <summary>
    /// Copies metadata fields into a new SoundViewModel, decrypts the stored path, then chooses the
    /// folder and file name by precedence: reversed playback, extracted waveform, HTTP extraction,
    /// local cloud with a single selection, and finally by platform and row type.
    /// </summary>
    public SoundViewModel CreateFromSoundViewModel(SoundViewModel row)
    {
        Debug.WriteLine("CreateFromSoundViewModel");


        SoundViewModel srow = new SoundViewModel();

        // Values round-trip through strings, so description and the numeric fields must be
        // non-null for ToString and must hold parseable numbers.
        srow.id = Convert.ToInt64(row.id.ToString());
        srow.description = row.description.ToString();

        srow.bit_depth = Convert.ToInt32(row.bit_depth.ToString());
        // A stored bit depth of 0 is treated as 16.
        srow.bit_depth = srow.bit_depth == 0 ? 16 : srow.bit_depth;
        srow.sync_point = Convert.ToInt64(row.sync_point.ToString());
        srow.originator = Convert.ToString(row.originator);
        srow.markers = Convert.ToString(row.markers);
        srow.track_title = Convert.ToString(row.track_title);
        srow.comments = Convert.ToString(row.comments);
        srow.sample_rate = Convert.ToInt32(row.sample_rate.ToString());
        srow.channels = Convert.ToInt32(row.channels.ToString());
        // A null split flag becomes -1.
        srow.is_split = row.is_split ?? -1;
        srow.is_cloudpack = row.is_cloudpack;

        string path = "";
        // PHP cloud packs decrypt with a fixed key string, and every other row uses strUserID. On
        // macOS the encrypted value is read from row.path; on other platforms it comes from
        // row.folder.
        if (srow.is_cloudpack == CloudPackType.PHP)
        {
            if (elvezo.Helper.Utils.IsMacOS())
            {
                path = Encryption.Decrypt(row.path.ToString(), "bh-000");
            }
            else
            {
                path = Encryption.Decrypt(row.folder.ToString(), "bh-000");
            }
        }
        else
        {
            if (elvezo.Helper.Utils.IsMacOS())
            {
                path = Encryption.Decrypt(row.path.ToString(), strUserID);
            }
            else
            {
                path = Encryption.Decrypt(row.folder.ToString(), strUserID);
            }
        }
        // Reversed playback always points at the temporary reversed file in appDataTemp, whatever
        // the decrypted path is.
        if (IsReversed)
        {
            srow.sFolder = substPath(appDataTemp);
            srow.filename = strTempReversedFile;
        }
        else
        {
            if (WaveformViewModel.Instance.IsExtracted)
            {
                srow.sFolder = substPath(path);
                srow.filename = row.filename.ToString();
            }
            else
            {
                // The HTTP-extraction flag is consumed here, so it affects only this one call.
                if (bExtractedHttp)
                {
                    srow.filename = row.filename.ToString();
                    if (isSingleSelected())
                    {
                        srow.sFolder = appDataCloud;
                    }
                    else
                    {
                        srow.sFolder = substPath(path);
                    }
                    bExtractedHttp = false;
                }
                else
                {
                    // A local cloud item with a single selection is read from appDataCloud.
                    if (isLocalCloud && isSingleSelected())
                    {
                        srow.sFolder = appDataCloud;
                        srow.filename = row.filename;
                    }
                    else
                    {
                        if (!elvezo.Helper.Utils.IsMacOS())
                        {
                            // For these row types, row.folder holds a full path with forward
                            // slashes. The name is taken after the last slash, and the folder
                            // keeps everything up to and including that slash, so "a/b/c.wav"
                            // gives "a/b/" and "c.wav". With no slash, the folder is empty.
                            if (row is PSESoundViewModel)
                            {
                                srow.filename = System.IO.Path.GetFileName(row.folder);
                                int pos = row.folder.LastIndexOf("/");
                                srow.sFolder = substPath(row.folder.Substring(0, pos + 1));

                            }
                            else if (row is SESSoundViewModel)
                            {
                                srow.filename = System.IO.Path.GetFileName(row.folder);
                                int pos = row.folder.LastIndexOf("/");
                                srow.sFolder = substPath(row.folder.Substring(0, pos + 1));
                            }
                            else
                            {

                                srow.filename = row.filename;
                                srow.sFolder = substPath(path);
                            }
                        }
                        else
                        {
                            if (row is PSESoundViewModel)
                            {
                                srow.filename = System.IO.Path.GetFileName(row.path);
                                int pos = row.path.LastIndexOf("/");
                                srow.sFolder = substPath(row.path.Substring(0, pos + 1));

                            }
                            else if (row is SESSoundViewModel)
                            {
                                srow.filename = System.IO.Path.GetFileName(row.path);
                                int pos = row.path.LastIndexOf("/");
                                srow.sFolder = substPath(row.path.Substring(0, pos + 1));
                            }
                            else
                            {
                                // Plain paths are split with GetDirectoryName. Paths that start
                                // with "http" are split at the last slash, which keeps the
                                // trailing slash.
                                srow.filename = System.IO.Path.GetFileName(path);
                                if (!path.StartsWith("http"))
                                {
                                    srow.sFolder = substPath(Path.GetDirectoryName(path));
                                }
                                else
                                {
                                    int pos = path.LastIndexOf("/");
                                    srow.sFolder = substPath(path.Substring(0, pos + 1));
                                }
                            }
                        }
                    }
                }
            }

        }
        return srow;
    }

    /// <summary>
    /// Builds a SoundViewModel with only the identity, audio format, location and split flag of a
    /// tag. Reversed playback overrides the location, as in CreateFromSoundViewModel.
    /// </summary>
    public SoundViewModel CreateFromTagModel(TagModel tag)
    {
        Debug.WriteLine("CreateFromTagModel");

        SoundViewModel srow = new SoundViewModel();
        srow.id = tag.id;
        srow.description = tag.description;
        srow.channels = tag.channels;
        srow.sample_rate = tag.sample_rate;
        srow.filename = System.IO.Path.GetFileName(tag.sFullPath);
        srow.sFolder = substPath(System.IO.Path.GetDirectoryName(tag.sFullPath));
        srow.is_split = tag.is_split ?? -1;
        if (IsReversed)
        {
            srow.sFolder = substPath(appDataTemp);
            srow.filename = tag.tempReversedFile;
        }
        return srow;
    }

    /// <summary>
    /// Copies the tag model, points it at the first split file and forces mono. It returns null
    /// when the tag has no split paths.
    /// </summary>
    public TagModel GetFirstSplitFileForTag(TagViewModel tvm)
    {
        TagModel ret = new TagModel(tvm.TagModel) ;
        if (ret.splitPaths.Count() > 0)
        {
            ret.sFullPath = ret.splitPaths[0];
            ret.sFilename = Path.GetFileName(ret.sFullPath);
            ret.channels = 1; // force mono
            return ret;
        }
        return null;
    }

     /// <summary>
     /// Converts the pause byte position to a pixel margin using bytes per pixel over the grid
     /// width minus 1. Unzoomed, the shared len is used as it is. Zoomed, len and pos are replaced
     /// with values relative to the window: for example, a zoom of 1,000,000..3,000,000 with the
     /// pause at 2,000,000 and a width of 801 gives 2,500 bytes per pixel and pixel 400.
     /// </summary>
     public void DrawStopPlayHead()
    {
        double spp = 0;
        int pp = 0;
        pos = soundPlayer._PausePos;
        if (!WaveformViewModel.Instance._zoomed)
        {
            spp = len / ((WaveformViewModel.Instance.GetGrdWaveformWidth()) - 1);
            pp = (int)Math.Round(pos / spp);
        }
        else if (WaveformViewModel.Instance._zoomed)
        {
            len = WaveformViewModel.Instance._zoomEndBytes - WaveformViewModel.Instance._zoomStartBytes;
            pos = pos - WaveformViewModel.Instance._zoomStartBytes;
            spp = len / ((WaveformViewModel.Instance.GetGrdWaveformWidth()) - 1);
            pp = (int)Math.Round(pos / spp);
        }
        // Any exception from setting the margin is ignored, and the play head then stays where it
        // was.
        try
        {
            WaveformViewModel.Instance.mrkPlayHeadMargin = new Thickness(pp, 0, 0, 0);
        }
        catch
        { }
    }
    /// <summary>
    /// Finds the sound to read. A null srow means the selected sound, and only on the Krad tab;
    /// otherwise the first selected sound with the same id is used. It returns the named field's
    /// value as a string, or "" when no sound is found, the value is null, or anything throws.
    /// </summary>
    public string getSourceFieldValue(SoundViewModel srow, string source)
    {
        Debug.WriteLine("getSourceFieldValue");

        SoundViewModel obj = null;
        string ret = "";
        try
        {
            if (srow == null)
            {
                if (TabState == TabStateEnum.Krad)
                {
                    obj = ResultsViewModel.Instance.SelectedSound;
                }
            }
            else
            {

                for (int i = 0; i < ResultsViewModel.Instance.SelectedSounds.Count; i++)
                {
                    SoundViewModel ssrow = ResultsViewModel.Instance.SelectedSounds[i];
                    if (ssrow.id == srow.id)
                    {
                        obj = ssrow;
                        break;
                    }
                }
            }
            if (obj != null)
            {
                ret = obj.GetValue(source) == null ? "" : obj.GetValue(source).ToString();
            }
        }
        catch (Exception)
        {
        }
        return ret;
    }

    public bool isForceRef
    {
        // Read from the options on every access, so a change in the options takes effect on the
        // next drag.
        get { return elvezo.Models.elvezoOptions.Instance.TransfersOption.IsForceReference; }
    }

    /// <summary>
    /// DoDnD returns false while either of these flags is set, so this has to run after each drag.
    /// </summary>
    public void FinishDnD()
    {
        IsDragging = false;
        bPitchBallEngaged = false;
    }


    /// <summary>
    /// Pauses playback first, even when it then refuses. It returns false while a drag or the pitch
    /// ball is active, or while a download runs; in that case the event and the "D" command are
    /// stored so the drag can be replayed later with a null event. Holding Ctrl or Option sends the
    /// Krad tab down the tag-list path.
    /// </summary>
    public bool DoDnD(PointerEventArgs e)
    {

        soundPlayer.Pause();
        bool orig = Utils.IsCtrlOrOptionKeyDown();
        if (IsDragging)
        {
            return false;
        }
        if (bPitchBallEngaged)
        {
            return false;
        }
        if (isDownloading)
        {
            Utils.SetMark("Waiting to Drag ...");
            eventArgs = e;
            postDLCmd = "D";
            return false;
        }
        if (e == null)
        {
            // A null event means a replay after a download, so the stored event is used.
            e = eventArgs;
        }
        IsSpotting = false;
        IsXfering = false;
        List<SoundViewModel> selVMs = GetFilesInfo(false);

        IsDragging = true;
        filesDrag.Clear();
        if (TabState == TabStateEnum.Krad && !orig)
        {
            // Warns when the detected target application matches the one named in the check and
            // the transfer format index is not 0.
            int appIdx = CheckTargetAppRunning();
            TargetAppModel tam = GetTargetApp(appIdx);

            if ((tam.sTargetAppProc.ToLower().CompareTo("protools") == 0) && (TransferOptionViewModel.Instance.IdxFileFormat != 0))
            {
                Utils.ShowMessage(LogEventType.Warning, "Pro Tools with FLAC:", "FYI: Pro Tools can NOT accept a FLAC files on Drop.  Change  Option/Transfers to BWAV instead.");
            }
            // Without forced reference, the files are copied first and the drag starts in the
            // callback. With forced reference, the selected sounds' own paths are dragged
            // directly.
            if (!isForceRef)
            {
                CopyFile(null, () =>
                {
                    Instance.BringToForeground();
                    ProcessFileDrag(e, true);
                });
            }
            else
            {
                foreach (SoundViewModel svm in selVMs)
                {
                    filesDrag.Add(substPath(svm.sFullPath));
                }
                Instance.BringToForeground();
                ProcessFileDrag(e, false);
            }
        }
        else if (TabState == TabStateEnum.PSE || orig)
        {
            Console.WriteLine("TagList DoDnD");
            if (!isForceRef)
            {
                CopyFile(null, () =>
                {
                    ProcessFileDrag(e, true);
                }, true);

            }
            else
            {
                // Only unchecked tag children whose file exists are dragged. They are then marked
                // checked, so a later drag skips them until the list is reset.
                List<TagViewModel> selectedTVMs = TaglistViewModel.Instance.SelectedTag.TagChildren.ToList<TagViewModel>();
                List<TagViewModel> checkedTVMs = new();
                foreach (var tagvm in selectedTVMs)
                {
                    string f = tagvm.TagModel.sFullPath;
                    if (tagvm.IsChecked == false && File.Exists(f))
                    {
                        filesDrag.Add(f);
                        checkedTVMs.Add(tagvm);
                    }
                }
                if (filesDrag.Count == 0)
                {
                    Utils.ShowInfoMessage(LogEventType.Warning, "All Files on the TagList are currently Xfer'd:", "Reset some files or the whole list to be able to transfer them again.");
                    return false;
                }
                if (filesDrag.Count > 0)
                {
                    ProcessFileDrag(e, false);
                    foreach (var tvm in checkedTVMs)
                    {
                        tvm.IsChecked = true;
                    }
                    TaglistViewModel.Instance.RefreshTitle();
                }
                else { return false; }
            }
        }
        else if (TabState == TabStateEnum.SoundFX)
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
                foreach (SoundViewModel svm in selVMs)
                {
                    filesDrag.Add(substPath(svm.sFullPath));
                }
                Instance.BringToForeground();               
                ProcessFileDrag(e, false);
            }
        }

        // True is returned whenever the early checks pass and the tag list is not fully
        // transferred, whichever tab branch ran, and IsDragging then stays set until FinishDnD.
        return true;
    }
}

/*
 * Prepares sounds for transfer and edits their audio in the main window view model. A transfer
 * request checks edition limits, works out whether a cloud file is already cached locally, and
 * optionally writes a processed copy with a silent tail into the temp folder before queuing the
 * tag model. Region files are cut through BASS or a wave writer and can get a silent tail of their
 * own. Region-deletion undo rebuilds the file from an earlier region list and reloads playback and
 * the waveform. The view model also holds the sum-to-mono toggle and a copy of the waveform state
 * into the current tag model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Layout;
using Avalonia.Threading;
using FluentAvalonia.UI.Windowing;
using Interpreter2010;
using ReactiveUI;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using elvezo.Chunks;
using elvezo.Chunks.Writers;
using elvezo.Database;
using elvezo.Helper;
using elvezo.Logging.Entities;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Models;
using elvezo.Models.Tools;
using elvezo.Services;
using elvezo.Services.Api;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;
using elvezo.Views;
using ConverterXml2010;
using SharpHook;
using SharpHook.Native;
using SharpHook.Reactive;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.Metrics;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Reflection.Metadata;
using System.Threading;
using System.Xml.Serialization;
using Tools = elvezo.Services.Tools;
using Timer = System.Threading.Timer;
using Wav = elvezo.Models.Documents.Wav;
using ReactiveUI.Avalonia;
using Un4seen.Bass;
using Un4seen.BassWasapi;
using SharpHook.Data;
using Launchpad3DHelper;
using Velopack.Sources;
using Velopack;
using System.Net.Http;
using Newtonsoft.Json;
using elvezo.Net;
using elvezo.WPFSoundVisualizationLib;
using System.ComponentModel.DataAnnotations;
using System.Xml.Linq;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using OpenTK.Graphics.OpenGL;
using System.IO.Compression;
using MonoMac.OpenGL;
using System.Runtime.CompilerServices;
using System.Reflection.Metadata.Ecma335;
using static MonoMac.OpenGL.GL;
using Microsoft.VisualBasic;
using FFmpeg;
using FFmpeg.NET;
using MsBox.Avalonia;
using MsBox.Avalonia.ViewModels;

namespace elvezo.ViewModels;

public partial class MainWindowViewModel : ReactiveObject
{
  /// <summary>
  /// Queues the tag model on pTransferInfo, first pointing it at a temp copy with a silent tail
  /// when a tail is wanted. The same TagModel object is changed in place and queued, so its folder
  /// and filename name the processed copy afterwards. Every path ends in one enqueue: the processed
  /// model on success, or the unprocessed model when the region file or the plain tail write fails.
  /// </summary>
  private void CopyFileWithProcessing(TagModel tagModel, TransferInfo pTransferInfo)
  {
    bool IsFileCopied = false;
    // The first call of a copy run releases a running WASAPI output (except on macOS) and sets
    // IsCopyProcessing, so later calls in the same run skip this.
    if (!IsCopyProcessing)
    {
      if (!elvezo.Helper.Utils.IsMacOS() && BassWasapi.BASS_WASAPI_IsStarted()) { BassWasapi.BASS_WASAPI_Free(); }
      IsCopyProcessing = true;
    }
    // The tail length from the options is used only with a non-empty VST rack that is enabled and
    // a single selected file; otherwise it is 0 and the file is queued as it is.
    float vst = elvezoOptions.Instance.ProcessOption.VSTTailNumber;
    if (Utils.IsVSTEmpty(true) == true || ProcessViewModel.Instance.IsVSTRackEnabled == false || !isSingleSelected())
    {
      vst = 0;
    }

    bIsRegionTailProcess = false;
    string strFileExtension = Path.GetExtension(tagModel.sFullPath);
    string newFilePath = "";
    if (vst > 0)
    {
      if (strFileExtension.ToLower() == ".wav" || strFileExtension.ToLower() == ".bwf" || strFileExtension.ToLower() == ".flac" ||
          strFileExtension.ToLower() == ".mp3" || strFileExtension.ToLower() == ".ogg" || strFileExtension.ToLower() == ".aif" ||
          strFileExtension.ToLower() == ".aiff")
      {
        // A zoom or a visible in-marker means only the marked region goes through processing, cut
        // from the zoom start and end seconds.
        if (WaveformViewModel.Instance._zoomed == true || WaveformViewModel.Instance.mrkInYellowVisible == true || WaveformViewModel.Instance.mrkInVisible == true)
        {
          bIsRegionTailProcess = true;
        }

        if (!Directory.Exists(appDataTemp))
        {
          Directory.CreateDirectory(appDataTemp);
        }

        string copyPath = Path.Combine(appDataTemp, tagModel.sFilename);
        // Uses the soloed channel count unless the tag model records an extracted channel count
        // above zero.
        int channels = iSoloed;
        if (tagModel.extractedChanNum > 0) { channels = tagModel.extractedChanNum; }
        // Create Unique Filename
        if (!bIsRegionTailProcess)
        {
          copyPath = NewNameUtil.CreateUniqueFilename(copyPath, channels, bIsAnyChannelMuted(), out IsFileCopied);
        }
        else
        {
          // The unique name is used as the destination of the region cut; an empty result from
          // CreateRegionFile means the cut failed.
          copyPath = CreateRegionFile(tagModel.sFullPath, NewNameUtil.CreateUniqueFilename(copyPath, channels, bIsAnyChannelMuted(), out IsFileCopied), WaveformViewModel.Instance._zoomStartSec, WaveformViewModel.Instance._zoomEndSec, tagModel.sample_rate);
          if (copyPath.Length == 0)
          {
            elvezo.Helper.Utils.LogWrite(LogEventType.Information, "CopyRegionWithProcessing: Couldn't create region file-" + tagModel.sFullPath);
            pTransferInfo.filesToTransfer.Enqueue(tagModel);
            return;
          }
        }

        // create zero tailed file
        using (var writer = new ZeroTailWriter())
        {
          if (!bIsRegionTailProcess)
          {
            // Without a region, the silent tail is written straight from the source into the
            // unique temp path; on failure the unprocessed model is queued.
            if (!writer.Write(tagModel.sFullPath, copyPath, vst))
            {
              elvezo.Helper.Utils.LogWrite(LogEventType.Information, "CopyFileWithProcessing: Couldn't write file-" + tagModel.sFullPath + ":" + copyPath);
              Utils.SetMark("ZeroTailWriter Error #1a", true);
              pTransferInfo.filesToTransfer.Enqueue(tagModel);
              return;
            }
          }
          else
          {
            // The tailed region gets its own name, for example a region copy "kick_2.wav" becomes
            // "kick_2_RgnProc.wav".
            string strFileExt = Path.GetExtension(copyPath);
            newFilePath = copyPath.Substring(0, copyPath.Length - strFileExt.Length);
            newFilePath += "_RgnProc.wav";
            if (!writer.Write(copyPath, newFilePath, vst))
            {
              elvezo.Helper.Utils.LogWrite(LogEventType.Information, "CopyRegionWithProcessing: Couldn't write file-" + tagModel.sFullPath + ":" + newFilePath);
              Utils.SetMark("ZeroTailWriter Error #1b", true);
            }
            else
            {
              // On a failed tail write the region file is still what gets queued.
              copyPath = newFilePath;
              bIsRegionTailProcess = true;
            }
          }
        }

        tagModel.folder = appDataTemp;
        tagModel.sFilename = Path.GetFileName(copyPath);
        // Sources other than WAV, BWF and AIFF have their sample rate and bit depth recorded as
        // 44100 and 16 for the processed copy.
        if (strFileExtension.ToLower() != ".wav" && strFileExtension.ToLower() != ".bwf" &&
          strFileExtension.ToLower() != ".aif" && strFileExtension.ToLower() != ".aiff")
        {
          tagModel.sample_rate = 44100;
          tagModel.bit_depth = 16;
        }
      }
    }
    pTransferInfo.filesToTransfer.Enqueue(tagModel);
    elvezo.Helper.Utils.DeepLogWrite("CopyFileWithProcessing End <<<<<");
  }

  /// <summary>
  /// Applies edition limits, resolves where the source really lives, and hands the tag model to
  /// CopyFileWithProcessing. The return value is the output filename of currentProcessedTagModel,
  /// or "" when that is null; every early return also gives "". Errors are caught and shown on the
  /// UI thread, so the method does not throw for failures inside the try block.
  /// </summary>
  private string CopyFileToTransferPath(TagModel tagModel, TransferInfo pTransferInfo)
  {
    string outputPath = "";

    isLocalCloud = false;
    soundPlayer.Stop();

    // In the limited edition, extracted, summed or reversed audio cannot be transferred: a message
    // is shown on the UI thread, the edited view is restored, and nothing is queued. A multi-file
    // selection is refused as well.
    if (Instance.Version == VersionControl.SupportedFormats)
    {
      if (WaveformViewModel.Instance.IsExtracted == true)
      {
        Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
        {
          IsFreeEditionMessage("Transferring of 'Extracted Channels'");
          RestoreExtractedFile();
          return;
        });
        return outputPath;
      }
      else if (IsSummed2Mono == true)
      {
        Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
        {
          IsFreeEditionMessage("Transferring of 'Summed Channels'");
          RestoreMergedFile();
          return;
        });
        return outputPath;
      }
      else if (IsReversed == true)
      {
        Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
        {
          IsFreeEditionMessage("Transferring of 'Reversed' files");
          RestoreExtractedFile();
          return;
        });
        return outputPath;
      }
      else if (isSingleSelected() == false)
      {
        Utils.SetMark("Multi-file Transfer NOT allowed in FREE Edition");
        return outputPath;
      }
    }

    // The configured transfer path is read only so an error message can show it.
    string transferPath = elvezoOptions.Instance.InfoStripOption.TransferPath;

    try
    {
      isLocalCloud = false;

      string currentFolder = tagModel.folder;
      // Tag models with is_cloudpack 3 have their folder decrypted with a fixed key, 2 keeps the
      // folder as stored, and any other value is decrypted with the user ID.
      if (tagModel.is_cloudpack == 3)
      { currentFolder = Encryption.Decrypt(tagModel.folder, "CLOUDPACK_KEY_PLACEHOLDER"); }
      else if (tagModel.is_cloudpack != 2)
      { currentFolder = Encryption.Decrypt(tagModel.folder, strUserID); }

      if (currentFolder.StartsWith("http"))
      {
        // For is_cloudpack 2 the cached file name is the last segment of the URL path, for example
        // "/packs/rain.wav" gives "rain.wav"; when that file is in the cloud folder, its path is
        // stored as downloadedPath.
        if (tagModel.is_cloudpack == 2)
        {
          Uri uri = new Uri(tagModel.folder);
          string path = uri.AbsolutePath;
          string fileName = path.Substring(path.LastIndexOf('/') + 1);
          string pathFile = Path.Combine(appDataCloud, fileName);
          isLocalCloud = elvezo.Helper.Utils.DetermineLocalCloud(pathFile);
          if (isLocalCloud)
          {
            tagModel.downloadedPath = pathFile;
          }

          isLocalCloud = false;
        }
        else
        { isLocalCloud = elvezo.Helper.Utils.DetermineLocalCloud(Path.Combine(appDataCloud, tagModel.sFilename)); }
      }

      // A file already cached locally is read from the cloud folder instead of its remote
      // location.
      if (isLocalCloud) { tagModel.folder = appDataCloud; }
      CopyFileWithProcessing(tagModel, pTransferInfo);
    }
    catch (Exception ex)
    {
      Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
      {
        Utils.ShowMessage(LogEventType.Error, "CopyFileToTransferPath:", ex.Message, transferPath);
      });
    }
    elvezo.Helper.Utils.DeepLogWrite("CopyFileToTransferPath End <<<<<");

    if (currentProcessedTagModel == null) return "";
    return currentProcessedTagModel.outputFilename;
  }

  /// <summary>
  /// Undoes the latest region deletion by one step. revisionList holds one region list per edit,
  /// kept in step with frameLengthList and markerHistoryList, and the last entry of each is removed
  /// together. With one revision on a file that is not merged, playback simply returns to the
  /// original. Otherwise the region list before the last one is applied again to the source to
  /// rebuild the edited file, which is then reloaded for playback and redrawn.
  /// </summary>
  public void UnDelRgnOneLevel()
  {
    SoundViewModel s = GetFileInfo();
    if (s == null) { return; }

    string sFullPathTemp = s.sFullPath;
    // When channels are merged, the undo works on the extracted temp file, and it stops at once if
    // that file is gone.
    if (WaveformViewModel.Instance.IsMerged && strTempExtractedFile != "")
    {
      sFullPathTemp = Path.Combine(appDataTemp, strTempExtractedFile);
      if (File.Exists(sFullPathTemp) == false)
      {
        return;
      }
    }

    int in_len = WaveformViewModel.Instance.revisionList.Count;
    if (in_len == 0) { return; }

    try
    {
      // The previous rebuilt file is deleted before a new one is made, so each undo leaves at most
      // one such file.
      if (File.Exists(sFileWithoutRegionName))
      {
        File.Delete(sFileWithoutRegionName);
      }

      if (in_len == 1 && WaveformViewModel.Instance.IsMerged == false)
      {
        RestorePlayback();
      }
      else
      {
        string strFolder = "";
        string strFilename = "";
        string strDescription = "";
        long? channels = 0;

        SoundViewModel aSoundInfo = new SoundViewModel();

        // With one revision on a merged file, the extracted temp file itself becomes the file to
        // play, with no regions removed.
        if (in_len == 1)
        {
          sFileWithoutRegionName = sFullPathTemp;
          WaveformViewModel.Instance.delRgnList.Clear();
          oldScale = -1;
        }
        else
        {
          WaveformViewModel.Instance.delRgnList = WaveformViewModel.Instance.revisionList[in_len - 2];
          sFileWithoutRegionName = CreateFileWithoutOrFromRegion(sFullPathTemp, WaveformViewModel.Instance.delRgnList, (int)s.sample_rate);
          // An empty result means the rebuild failed, and the undo stops with the region list
          // and the history lists as they were.
          if (sFileWithoutRegionName.Length == 0) { WaveformViewModel.Instance.delRgnList = WaveformViewModel.Instance.revisionList[in_len - 1]; return; }
        }

        WaveformViewModel.Instance.revisionList.RemoveAt(in_len - 1);
        WaveformViewModel.Instance.frameLengthList.RemoveAt(in_len - 1);
        WaveformViewModel.Instance.markerHistoryList.RemoveAt(in_len - 1);
        // One sync point is dropped per undo, matching the one removed history entry.
        if (WaveformViewModel.Instance.syncPointList.Count > 0) { WaveformViewModel.Instance.syncPointList.Remove(WaveformViewModel.Instance.syncPointList.Last()); }

        pos = WaveformViewModel.Instance._rangeStart;
        // Autoplay is switched off while the stream is reloaded and set back to its earlier state
        // afterwards.
        bAutoPlayBefore = InfoStripViewModel.Instance.IsAutoPlay ? true : false;

        strFolder = Path.GetDirectoryName(sFileWithoutRegionName);
        strFilename = Path.GetFileName(sFileWithoutRegionName);
        strDescription = s.description;
        channels = s.channels;
        // A merged file is described as mono to the marker store and the waveform.
        if (WaveformViewModel.Instance.IsMerged == true) { channels = 1; }

        aSoundInfo.sFolder = strFolder;
        aSoundInfo.filename = strFilename;
        aSoundInfo.description = strDescription;
        aSoundInfo.channels = channels;

        // Marker data is saved against the rebuilt file before the old stream is freed.
        MarkersViewModel.Instance.SaveMarkerData(aSoundInfo, false, true);

        soundPlayer.InitBASS();
        InfoStripViewModel.Instance.IsAutoPlay = false;
        InfoStripViewModel.Instance.IsContinue = false;

        soundPlayer.Stop();
        soundPlayer.VSTInit = false;
        // Stops and frees stream 0 and clears every zoom level, so the rebuilt file loads with no
        // old zoom range.
        Bass.BASS_StreamFree(soundPlayer.Streams[0]);
        Bass.BASS_ChannelStop(soundPlayer.Streams[0]);
        WaveformViewModel.Instance.zoomList.Clear();
        WaveformViewModel.Instance.zoomLevel = 0;
        WaveformViewModel.Instance._zoomStart = WaveformViewModel.Instance._zoomEnd = -1;
        WaveformViewModel.Instance.mrkEndTime = -1;
        InfoStripViewModel.Instance.MyWFUpdateStartEndLength();

        // Plays the rebuilt file only to read its length and restore the earlier position, then
        // stops it.
        soundPlayer.Play(sFileWithoutRegionName);
        len = Bass.BASS_ChannelGetLength(soundPlayer.Streams[0]);
        soundPlayer.SetPosition(pos);
        soundPlayer.Stop();

        bIsEdited = true;

        WaveformDelete();
        WaveformCreate(aSoundInfo);
        DrawPlayHead();

        InfoStripViewModel.Instance.IsAutoPlay = bAutoPlayBefore;
        WaveformViewModel.Instance.IsmrkStartVisible = false;
        WaveformViewModel.Instance.IsmrkEndVisible = false;
        // The extracted temp file is not tracked as a rebuilt file, so the next undo cannot delete
        // it.
        if (in_len == 1)
        {
          sFileWithoutRegionName = "";
        }
      }
    }
    catch
    {
      elvezo.Helper.Utils.LogWrite(LogEventType.Error, "Problem during revision of Edited Regions");
    }
  }

  /// <summary>
  /// Prepares a mash-and-replace in the Professional edition only, for split files with exactly one
  /// selected record. It marks the waveform as being in mash-and-replace mode and records the full
  /// path of the selected file as the source.
  /// </summary>
  public void MashAndReplace()
  {
    if (Version != VersionControl.Professional) { return; }
    List<SoundViewModel> sList = GetFilesInfo();
    if (sList == null) { return; }
    string filename = sList[0].filename;

    if (soundPlayer._IsSplitFiles == true)
    {
      if (sList.Count != 1)
      {
        Utils.ShowMessage(LogEventType.Information, "Mash & Replace Error:", "Please select one record only.");
        return;
      }
      string outputPath = "";
      try
      {
        WaveformViewModel.Instance.isItMashAndReplace = true;
        WaveformViewModel.Instance.MashAndReplaceSourceFile = Path.Combine(sList[0].sFolder, filename);
        TransferInfo pTransferInfo = new TransferInfo();
        pTransferInfo.filesToTransfer = new Queue<TagModel>();
      }
      catch
      {
      }
    }
  }

  /// <summary>
  /// Copies the current waveform view state into TagModel, and does nothing when TagModel is null.
  /// The yellow markers count as visible only when both in and out markers show; the end position
  /// adds the out-marker offset to its margin. Start and end seconds come from the info strip text,
  /// with an empty string read as 0.
  /// </summary>
  internal void UpdateTagModelWaveformInfo()
  {
    if (TagModel != null)
    {
      TagModel.isZoomed = WaveformViewModel.Instance.zoomed;
      TagModel.mrkYellowVisible = (WaveformViewModel.Instance.mrkInYellowVisible && WaveformViewModel.Instance.mrkOutYellowVisible) ? true : false;
      TagModel.startPos = WaveformViewModel.Instance.mrkInYellowMargin.Left;
      TagModel.endPos = WaveformViewModel.Instance.mrkOutYellowMargin.Left + WaveformViewModel.Instance.mrkOutYellowMarginOffset;
      
      double startT = InfoStripViewModel.Instance.StartSec == "" ? Convert.ToDouble(0) : Utils.ConvertStringToRangeTime(InfoStripViewModel.Instance.StartSec);
      double endT = InfoStripViewModel.Instance.EndSec == "" ? Convert.ToDouble(0) : Utils.ConvertStringToRangeTime(InfoStripViewModel.Instance.EndSec);
      TagModel.startSec = startT;
      TagModel.endSec = endT;

      TagModel.zoomStartBytes = WaveformViewModel.Instance._rangeStart;
      TagModel.zoomEndBytes = WaveformViewModel.Instance._rangeEnd;
      TagModel.mrkSyncVisible = WaveformViewModel.Instance.mrkSyncVisible;
    }
  }

  /// <summary>
  /// Toggles the summing of a single selected multi-channel file to mono: when already summed,
  /// playback is restored instead. Force reference and an unfinished download both block it.
  /// Outside the Results list and NodeTree it is refused unless IsAllowed is true. Summing resets
  /// every extract button, draws the waveform in yellow and resets the player matrix.
  /// </summary>
  public void Sum2Mono(bool IsAllowed = false)
  {
    if (isForceRef)
    {
      Utils.ShowInfoMessage(LogEventType.Warning, "Force Reference is Enabled:", "Channel summing not possible with this option on.");
      return;
    }

    WaveformViewModel waveformVM = WaveformViewModel.Instance;
    if (IsSummed2Mono)
    {
      RestorePlayback();
      return;
    }

    bool bContinueSum2Mono = false;

    waveformVM.IsMerged = false;
    waveformVM.IsExtracted = false;

    if (isDownloading) { Utils.SetMark("Not Downloaded Fully."); return; }

    strTempExtractedFile = "";
    bool bIsPaused = soundPlayer._IsPaused;

    if (TabState != TabStateEnum.Results && TabState != TabStateEnum.Node && IsAllowed == false)
    {
      Utils.SetMark("Allowed for Results List and NodeTree");
      WaveformViewModel.Instance.SetExtractButtonOpacity(-1, 1);
      return;
    }

    if (ResultsViewModel.Instance.SelectedSounds.Count > 1)
    {
      Utils.ShowMessage(LogEventType.Error, "Multiple Files Selected:", "Sum2Mono is only possible with single selected files.");
      return;
    }

    SoundViewModel s = GetFileInfo();
    if (s == null) { return; }
    // The channel count before summing is kept in iPreExtractChanCount.
    iPreExtractChanCount = (int)s.channels;

    // if mono return
    if (s.channels == 1 && soundPlayer._IsSplitFiles == false)
    {
      Utils.ShowInfoMessage(LogEventType.Information, "File is Already Mono");
      return;
    }

    soundPlayer.Pause();

    if (s.sExtension.ToLower() == ".flac") { bContinueSum2Mono = true; }

    if (!Directory.Exists(appDataTemp))
    {
      Directory.CreateDirectory(appDataTemp);
    }
    waveformVM.IsStackExtract = false;
    for (int cnt = 0; cnt < waveformVM.extractChanBtns.Count; cnt++)
    {
      waveformVM.extractChanBtns[cnt].IsExtracted = false;
      waveformVM.SetExtractButtonOpacity(cnt + 1, 1);
    }

    waveformVM.IsMerged = true;
    WaveformEngine.Instance.SetColor("Yellow");
    WaveformEngine.Instance.SetWaveformData(MyWaveForm.Instance.Wave, waveformVM._frameStart, waveformVM._frameEnd, 0, waveformVM.channelLen);
    IsSummed2Mono = true;

    soundPlayer.ResetMatrix();
    bZoomed = waveformVM._zoomed;
    // A zoom becomes a yellow marked region on the summed waveform: zoom history is cleared, the
    // range is set from the zoom byte bounds, and the region is rebuilt from the info strip's
    // start and end times.
    if (waveformVM._zoomed)
    {
      WaveformViewModel.Instance.mrkInYellowVisible = true;
      WaveformViewModel.Instance.mrkOutYellowVisible = true;

      WaveformViewModel.Instance._zoomed = false;
      WaveformViewModel.Instance.zoomList.Clear();
      WaveformViewModel.Instance.zoomLevel = 0;
      WaveformViewModel.Instance.zoomListTemp.Clear();

      WaveformViewModel.Instance._rangeStart = waveformVM._zoomStartBytes;
      WaveformViewModel.Instance._rangeEnd = waveformVM._zoomEndBytes;
      double startSec = Utils.ConvertStringToRangeTime(InfoStripViewModel.Instance.StartSec);
      double endSec = Utils.ConvertStringToRangeTime(InfoStripViewModel.Instance.EndSec);
      WaveformViewModel.Instance.UpdateZoomRegion(startSec, endSec);
    }

    // play the merged file if autoplay is on.
    if (IsAllowed && InfoStripViewModel.Instance.IsAutoPlay && !isRegion())
    {
      SoundPlayer.Instance.Play(s.sFullPath);
    }

    WaveformViewModel.Instance.SetExtractButtonOpacity(-1, 0.4);
  }

  /// <summary>
  /// Writes a temp file from filePath using the region list, through the wave writer for WAV and
  /// BWF or through BASS for MP3, OGG, AIF and AIFF. canDeleted is set to false so leaving the
  /// using block keeps the file. Any other extension, such as FLAC, and any failed write return "",
  /// and callers treat that as failure.
  /// </summary>
  private string CreateFileWithoutOrFromRegion(string filePath, List<double> delRgnList, int sampleRate)
  {
    string sFileName = filePath;
    string tempFile = "";
    string strFileExt = Path.GetExtension(sFileName);
    bool bOk = false;

    if (strFileExt.ToLower().CompareTo(".wav") == 0 || strFileExt.ToLower().CompareTo(".bwf") == 0)
    {
      using (TemporaryFile storage = new TemporaryFile())
      {
        storage.canDeleted = false;
        tempFile = storage.FilePath;
        bOk = WriteFileFromIntervalsWave(sFileName, tempFile, delRgnList, sampleRate);
        if (bOk) sFileName = tempFile;
      }
    }
    else if (strFileExt.ToLower().CompareTo(".mp3") == 0)
    {
      using (TemporaryFile storage = new TemporaryFile())
      {
        storage.canDeleted = false;
        tempFile = storage.FilePath;
        bOk = WriteFileFromIntervalsBass(sFileName, tempFile, delRgnList, sampleRate);
        if (bOk) sFileName = tempFile;
      }
    }
    else if (strFileExt.ToLower().CompareTo(".ogg") == 0)
    {
      using (TemporaryFile storage = new TemporaryFile())
      {
        storage.canDeleted = false;
        tempFile = storage.FilePath;
        bOk = WriteFileFromIntervalsBass(sFileName, tempFile, delRgnList, sampleRate);
        if (bOk) sFileName = tempFile;
      }
    }
    else if (strFileExt.ToLower().CompareTo(".aif") == 0)
    {
      using (TemporaryFile storage = new TemporaryFile())
      {
        storage.canDeleted = false;
        tempFile = storage.FilePath;
        bOk = WriteFileFromIntervalsBass(sFileName, tempFile, delRgnList, sampleRate);
        if (bOk) sFileName = tempFile;
      }
    }
    else if (strFileExt.ToLower().CompareTo(".aiff") == 0)
    {
      using (TemporaryFile storage = new TemporaryFile())
      {
        storage.canDeleted = false;
        tempFile = storage.FilePath;
        bOk = WriteFileFromIntervalsBass(sFileName, tempFile, delRgnList, sampleRate);
        if (bOk) sFileName = tempFile;
      }
    }

    if (bOk)
      return tempFile;

    return "";
  }

  /// <summary>
  /// Cuts the part from `from` to `to` seconds of sourceFile into destFile and returns destFile, or
  /// "" when the extension is not handled or the write fails. WAV and BWF go through the wave
  /// writer; FLAC, MP3, OGG, AIF and AIFF go through BASS.
  /// </summary>
  private string CreateRegionFile(string sourceFile, string destFile, double from, double to, int sampleRate)
  {
    bool ok = false;

    string sFileName = Path.GetExtension(sourceFile);
    if (sFileName.ToLower().CompareTo(".wav") == 0 || sFileName.ToLower().CompareTo(".bwf") == 0)
      ok = WriteFileFromRegionWave(sourceFile, destFile, from, to, sampleRate);
    else if (sFileName.ToLower().CompareTo(".flac") == 0 || sFileName.ToLower().CompareTo(".mp3") == 0 || sFileName.ToLower().CompareTo(".ogg") == 0)
      ok = WriteFileFromRegionBass(sourceFile, destFile, from, to, sampleRate);
    else if (sFileName.ToLower().CompareTo(".aif") == 0)
    {
      ok = WriteFileFromRegionBass(sourceFile, destFile, from, to, sampleRate);
    }
    else if (sFileName.ToLower().CompareTo(".aiff") == 0)
    {
      ok = WriteFileFromRegionBass(sourceFile, destFile, from, to, sampleRate);
    }
    string strFilename = Path.GetFileName(sourceFile.ToString());

    if (ok)
      return destFile;

    return "";
  }

  /// <summary>
  /// Decodes sourceFile through BASS and writes the part from _from to _to seconds as a WAV file
  /// with a bext chunk. The header is first written with the planned data length and rewritten with
  /// the real totals once the data is copied. It returns true only when the whole file was written;
  /// after a failure once the output is open, the partial file is closed and deleted in the finally
  /// block.
  /// </summary>
  public bool WriteFileFromRegionBass(string sourceFile, string destFile, double _from, double _to, int sampleRate)
  {
    BinaryWriter writer = null;
    DateTime now = DateTime.Now;
    int stream = 0;
    long startBytes = 0;
    long endBytes = 0;

    // Create temporary stream to convert seconds to bytes
    int tempStream = Bass.BASS_StreamCreateFile(sourceFile, 0L, 0L, BASSFlag.BASS_STREAM_DECODE);
    if (tempStream != 0)
    {
      // The seconds are turned into byte offsets through a temporary decode stream, because byte
      // positions depend on the channel count and sample format of the source.
      startBytes = Bass.BASS_ChannelSeconds2Bytes(tempStream, _from);
      endBytes = Bass.BASS_ChannelSeconds2Bytes(tempStream, _to);

      Bass.BASS_StreamFree(tempStream);

      elvezo.Helper.Utils.DeepLogWrite($"WriteFileFromRegionBass: Converted {_from}s to {startBytes} bytes, {_to}s to {endBytes} bytes");
    }
    else
    {
      // Fallback to original values
      startBytes = (long)_from;
      endBytes = (long)_to;
      elvezo.Helper.Utils.DeepLogWrite("WriteFileFromRegionBass: Failed to create stream for conversion, using original values");
    }

    BASS_CHANNELINFO channelInfo = new BASS_CHANNELINFO();
    int device = 0;
    // default device
    if (Bass.BASS_Init(device, GetTransferSampleRate(sampleRate), BASSInit.BASS_DEVICE_DEFAULT, nint.Zero))
    {
      BASSError error = Bass.BASS_ErrorGetCode();
      if (error != BASSError.BASS_OK)
      {
        Utils.ShowMessage(LogEventType.Error, "WriteFileFromRegionBass", string.Format("Couldn't init BASS (error = {0})", Bass.BASS_ErrorGetCode()));
        return false;
      }
    }
    try
    {
      stream = Bass.BASS_StreamCreateFile(sourceFile, 0L, 0L, BASSFlag.BASS_STREAM_PRESCAN | BASSFlag.BASS_STREAM_DECODE);
      if (stream == 0)
      {
        Utils.ShowMessage(LogEventType.Error, "WriteFileFromRegionBass", string.Format("Couldn't open BASS stream {0} (error = {1})", Path.GetFileName(sourceFile), Bass.BASS_ErrorGetCode()));
        return false;
      }
      if (!Bass.BASS_ChannelGetInfo(stream, channelInfo))
      {
        Utils.ShowMessage(LogEventType.Error, "WriteFileFromRegionBass", string.Format("Couldn't get BASS channel info (error = {0})", Bass.BASS_ErrorGetCode()));
        return false;
      }
      long fileLength = Bass.BASS_ChannelGetLength(stream);
      writer = new BinaryWriter(File.Open(destFile, FileMode.Create));
      BextChunk bWRI = new BextChunk();
      // The bext description is the destination name without its extension, unless the details
      // panel has a "description" field; the panel collection is locked while it is read.
      bWRI.Description = Path.GetFileNameWithoutExtension(destFile);
      ObservableCollection<DetailPanelModel> itemsSource = DetailsViewModel.Instance.DetailsItem;
      lock (itemsSource)
      {
        foreach (DetailPanelModel item in itemsSource)
        {
          string field = item.field;
          string strValue = "";
          if (item.value != null)
          {
            strValue = item.value.ToString();
          }
          if (field.CompareTo("description") == 0)
          {
            bWRI.Description = strValue;
            break;
          }
        }
      }

      // Simplified alignment
      if (channelInfo.Is8bit)
      {
        startBytes = (startBytes / 8) * 8;
        endBytes = (endBytes / 8) * 8;
      }
      else if (channelInfo.Is32bit)
      {
        startBytes = (startBytes / 32) * 32;
        endBytes = (endBytes / 32) * 32;
      }
      else
      {
        startBytes = (startBytes / 48) * 48;
        endBytes = (endBytes / 48) * 48;
      }
      int frameBytes = channelInfo.chans * (channelInfo.Is8bit ? 1 : (channelInfo.Is32bit ? 4 : 2));
      startBytes = startBytes / frameBytes * frameBytes;
      endBytes = endBytes / frameBytes * frameBytes;

      // Now calculate the length value
      long rangeLen = endBytes - startBytes;
      WAVHDR wavhdr = Utils.WaveHeaderFill(channelInfo, (rangeLen > 0) ? rangeLen : 0);

      // The block align rounded up to an even number is passed to the bext chunk as its alignment.
      int add = (wavhdr.wBlockAlign % 2 != 0) ? (int)(wavhdr.wBlockAlign + 1) : (int)wavhdr.wBlockAlign;
      bWRI.aligment = add;
      bWRI.Align(0);

      Utils.WaveHeaderdWrite(writer, wavhdr);
      bWRI.Save(writer);
      // size is the bext chunk plus its 8-byte chunk header; adding it to the header length makes
      // the RIFF length include the bext chunk.
      var size = bWRI.len + 8;
      wavhdr.len += (uint)(bWRI.len + 8);

      // The value returned here is handed back to WaveDataHeaderLengthdWrite later, which fixes
      // the data length.
      int size2 = Utils.DataHeaderdWrite(writer, wavhdr);

      byte[] buffer = new byte[20000];
      uint totalByteLength = 0;
      if (rangeLen > 0)
      {
        Bass.BASS_ChannelSetPosition(stream, startBytes);

        int length;
        // Copies in 20000-byte reads until BASS returns -1, and writes only what is left of the
        // range from the last read. For a range of 45000 bytes with full reads this writes 20000,
        // 20000 and then 5000 bytes.
        while ((length = Bass.BASS_ChannelGetData(stream, buffer, 20000)) != -1)
        {
          if (rangeLen < length)
          {
            writer.Write(buffer, 0, (int)rangeLen);
            totalByteLength += Convert.ToUInt32(rangeLen);
            break;
          }
          else
          {
            writer.Write(buffer, 0, length);
            totalByteLength += Convert.ToUInt32(length);
          }
          rangeLen -= length;
        }
      }

      // Extra format bytes count toward the RIFF size together with their 2-byte size field.
      int add2 = wavhdr.cbSize;
      if (add2 > 0) { add2 += 2; }

      // Correct file size calculation
      uint riffChunkSize = (uint)((totalByteLength + 44u - 8u) + size + add2);
      Utils.WaveDataHeaderLengthdWrite(writer, riffChunkSize, totalByteLength, size2);

      writer.Close();
      // Clearing writer keeps the finally block from deleting the finished file.
      writer = null;

      return true;
    }
    catch (Exception ex)
    {
      Utils.ShowMessage(LogEventType.Error, "WriteFileFromRegionBass: Couldn't create file from region", Path.GetFileName(destFile), ex.Message);
      if (writer != null)
      {
        writer.Close();
      }
      return false;
    }
    finally
    {
      if (writer != null)
      {
        writer.Close();
        try
        {
          File.Delete(destFile);
        }
        catch (Exception ex)
        {
          elvezo.Helper.Utils.LogWrite(LogEventType.Error,
            string.Format("Couldn't delete after error file from region {0}\r\n\t{1}", Path.GetFileName(destFile), ex.Message));
        }
      }
      if (stream != 0)
      {
        Bass.BASS_StreamFree(stream);
      }
    }
  }
}

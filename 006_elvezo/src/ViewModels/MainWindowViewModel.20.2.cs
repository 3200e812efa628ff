/*
 * Collects playback, metadata and cloud-download helpers of the main window view model. It
 * snapshots and restores pitch, info strip and QAP toggles, decides whether the MS decoder and the
 * D-Mix/Fold control apply to the selected sounds, and checks metadata edits before they reach the
 * details view. It also posts a license log, re-reads the node tree when a server database
 * answers, and picks a PSE login code from a passed string or the clipboard. For cloud files,
 * StartCloudProgress runs CloudProgressRun on its own thread to shrink a progress rectangle over
 * the waveform, while StreamDownloadProc receives downloaded blocks, writes them to
 * cloudTempFullPath through the shared _fs stream and counts them in iCloudFileLength. At end of
 * stream it marks completion and starts history, waveform and post-download work, with
 * isDownloading and isLocalCloud shared between these paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reactive.Concurrency;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;
using Avalonia.Controls;
using ReactiveUI;
using Un4seen.Bass;
using elvezo.Chunks.Writers;
using elvezo.Helper;
using elvezo.License;
using elvezo.Model.Enum;
using elvezo.Models;
using elvezo.Services;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Options;
using elvezo.ViewModels.Tools;
using elvezo.Views;
using elvezo.WPFSoundVisualizationLib;

namespace elvezo.ViewModels;

public partial class MainWindowViewModel : ReactiveObject
{
    /// <summary>
    /// Copies the current pitch slider, info strip and QAP toggle values into the recall fields and
    /// sets isTagViewOpened, which arms RecallPitch_QAPState for one restore. A second call without
    /// a recall in between overwrites the first snapshot.
    /// </summary>
    public void SavePitch_QAPState()
    {
        isPitchSliderModeForRecall = PitchSliderViewModel.Instance.IsPitchSliderMode;
        sliderPitchForRecall = PitchSliderViewModel.Instance.sliderPitch;
        loopPlaybackOpacityForRecall = InfoStripViewModel.Instance.LoopPlaybackOpacity;
        isContinueEnabledForRecall = InfoStripViewModel.Instance.IsContinueEnabled;
        isShuffleEnabledForRecall = InfoStripViewModel.Instance.IsShuffleEnabled;
        
        isDmixMonoForRecall = QAPViewModel.Instance.IsDmixMono;
        isDmixStereoForRecall = QAPViewModel.Instance.IsDmixStereo;
        isMashedForRecall = QAPViewModel.Instance.IsMashed;
        isTagViewOpened = true;
    }

    /// <summary>
    /// Writes the snapshot back to the same view models, then clears isTagViewOpened so a second
    /// call does nothing until SavePitch_QAPState runs again. Without a prior save the guard keeps
    /// the default recall field values from being applied.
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
    }

    /// <summary>
    /// Runs for a picked sound. Remote folders that match both text tests turn the D-Mix/Fold
    /// control off and skip both checks below. Otherwise it may set the MS flag from the
    /// selection's microphone text, then passes a channel count to DetectFieldRecorder. That count
    /// comes from the sound record or, when the record's value is null, from BASS info on the first
    /// open stream.
    /// </summary>
    void MSDecoderAndFieldRecorderCheck(SoundViewModel ritem)
    {
        if (ritem.sFolder.StartsWith("http") && ritem.sFolder.Contains("wasabi"))
        {
            // Only remote folders that pass this inner test leave early; other remote folders
            // still reach the MS and field recorder checks below.
            if (ritem.sFolder.Contains("cloudpacks") || ritem.sFolder.Contains("bbc"))
            {
                if (InfoStripViewModel.Instance.IsDMixFold) InfoStripViewModel.Instance.IsDMixFold = false;
                return;
            }
            
        }
        

            // 
            // MS Decoder Logic [Pro Only]
            // 
            if (TabState == TabStateEnum.Records && _AudioOption.IsAutoToggleMSDecoder)
            {
                // Each selected sound with a microphone overwrites IsMS, so the last such sound in
                // the selection decides, and a null microphone leaves the previous value. Example
                // on a non-Free version: microphones "M/S pair", null, "stereo" end with IsMS
                // false.
                for (var i = 0; i < ResultsViewModel.Instance.SelectedSounds.Count; i++)
                {
                    var sound = ResultsViewModel.Instance.SelectedSounds[i];
                    switch (sound.microphone)
                    {
                        case null:
                            break;
                        // The match is case-insensitive through ToLower. On the Free version an
                        // M/S microphone falls to the default branch and turns IsMS off.
                        case { } mic when mic.ToLower().Contains("m/s") && Instance.Version != VersionControl.Free:
                            InfoStripViewModel.Instance.IsMS = true;
                            break;
                        default:
                            InfoStripViewModel.Instance.IsMS = false;
                            break;
                    }
                }
            }



            // 
            // check is our sound is a Field Recorder
            // 
            if (ritem.channels != null)
            {
                DetectFieldRecorder((int)ritem.channels);
            }
            else if (soundPlayer.Streams is not null && soundPlayer.Streams.Length > 0 && soundPlayer.Streams[0] != 0)
            {
                // this could be a split file not in our sqlite db
                bass.BASS_CHANNELINFO info = default(bass.BASS_CHANNELINFO);
                // BASS fills info from the first stream handle; the zero-handle test above keeps a
                // stream that was never opened out of this call.
                bass.BASS_ChannelGetInfo(soundPlayer.Streams[0], ref info);
                DetectFieldRecorder((int)info.chans);
            }
            
    }

    /// <summary>
    /// Decides whether the D-Mix/Fold toolbar control is shown and whether the player treats the
    /// audio as field recorder material. The checks run in order: version, manual fold state,
    /// extraction and option, channel count, tab, then the selection's metadata. IsDetectFR becomes
    /// true only when a selected sound shows TRK= names or an "f/r" microphone.
    /// </summary>
    public void DetectFieldRecorder(int channels)
    {
        // Resetting first means every early return below, including the Free version one, leaves
        // no detection from a previous sound.
        IsDetectFR = false;

        // Are we Free ware? Then return. No pro plough features!
        if (Instance.Version == VersionControl.Free) return;
        
        // 
        // manual click on the D-Mix Fold button!
        // 
        if (InfoStripViewModel.Instance.IsDMixFold && !_AudioOption.IsFoldDownFieldRecorders)
        {
            // With the fold option off, the player's field recorder flag simply follows the fold
            // button: it is set on here and set off in the next block.
            soundPlayer._IsFieldRecorder = true;
            return;
        }
        
        
        // 
        // get out of dodge!
        // 
        if (WaveformViewModel.Instance.IsExtracted || !_AudioOption.IsFoldDownFieldRecorders)
        {
            // An extracted waveform always skips detection and clears the player flag, whatever
            // the option says.
            soundPlayer._IsFieldRecorder = false;
            return;
        }

        // At least three channels are needed: the passed count for a single file, SplitCount for
        // split files. Example: a stereo file (2) hides the control, while a split set of 4 files
        // goes on. The player's field recorder flag is left unchanged here.
        if ((!soundPlayer._IsSplitFiles && channels < 3) || (soundPlayer._IsSplitFiles && soundPlayer.SplitCount < 3))
        {
            // hide the D-Mix / Fold toolbar button!
            InfoStripViewModel.Instance.IsDMixFold = false;
            return;
        }

        // Pick File Only
        if (TabState != TabStateEnum.Records) return;

        // 
        // Smart Logic to detect if this is a field-recorder
        // 
        for (var i = 0; i < ResultsViewModel.Instance.SelectedSounds.Count; i++)
        {
            // Sounds are checked in selection order. The first one that qualifies shows the
            // control and ends the method, while one that does not hides the control and the loop
            // moves on.
            var sound = ResultsViewModel.Instance.SelectedSounds[i];
            var isTrkFound = false;
            var microphone = sound.microphone;

            // check comment for traxstore trk names
            var comment = sound.description;
            // The description is scanned line by line. A line counts when it holds both "TRK" and
            // "=" and is longer than five characters, so "TRK1=Boom" matches while "TRK=" does
            // not.
            using (var sr = new StringReader(comment ?? string.Empty))
            {
                string line = string.Empty;
                do
                {
                    line = sr.ReadLine();
                    // In a do-while, continue jumps to the loop test, so a null line ends the scan
                    // rather than skipping one line.
                    if (line is null) continue;
                    if (line.Contains("TRK") && line.Contains("=") && line.Length > 5)
                        isTrkFound = true;
                } while (line != null);
            }

            // check track title for traxstore trk names
            var trackTitle = sound.track_title;
            // A null track title returns from the whole method, not just this sound, leaving
            // IsDMixFold as earlier sounds set it.
            if (sound.track_title is null)
                return;
            using (var sr = new StringReader(trackTitle))
            {
                string line = string.Empty;
                do
                {
                    line = sr.ReadLine();
                    if (line is null) continue;
                    if (line.Contains("TRK") && line.Contains("=") && line.Length > 5)
                        isTrkFound = true;
                } while (line != null);
            }

            // here we detecting the variables and acting on the D-Mix / Fold Button!
            if (microphone is null && !isTrkFound)
                return;
            // Here a null microphone is possible only when isTrkFound is true, and the ||
            // short-circuits before ToLower, so no null is dereferenced. A null microphone without
            // TRK names has already returned above, again ending the whole method.
            if (isTrkFound || microphone.ToLower().Contains("f/r"))
            {
                IsDetectFR = true;
                // show the D-Mix / Fold toolbar button!
                InfoStripViewModel.Instance.IsDMixFold = true;
                return;
            }
            else
            {
                // hide D-Mix / Fold toolbar button!
                InfoStripViewModel.Instance.IsDMixFold = false;
            }
        }
    }


    /// <summary>
    /// Posts a form-encoded log record: a network address from Utils, user and machine names, a
    /// fixed os value, the build, the license id, an optional user id and a license status. It
    /// waits on the result through .Result, so the calling thread blocks until the server answers.
    /// Every failure is swallowed, including a non-success status raised by
    /// EnsureSuccessStatusCode, so callers get no sign of success.
    /// </summary>
    public void New_Log(string user_id, string license_id, string buildDate)
    {
        var URL = "https://www.vendor.example/trial-license/new-log";
        //GET ADDRESS of MACHINE
        var macAddr = Utils.GetMACAddress();
        var user = Environment.UserName;
        var machine = Environment.MachineName;
        // The os field is sent as "mac" whatever system is running.
        var os = "mac";

        // Pairs are sent in the order added, with user_id and status after license_id; status is
        // "Start" for any license that is neither free nor trial.
        var Parameters = new List<KeyValuePair<string, string>>();
        Parameters.Add(new KeyValuePair<string, string>("mac", macAddr));
        // post the my machine addr but WP wont care
        Parameters.Add(new KeyValuePair<string, string>("machine", machine));
        Parameters.Add(new KeyValuePair<string, string>("user", user));
        Parameters.Add(new KeyValuePair<string, string>("os", os));
        Parameters.Add(new KeyValuePair<string, string>("build", buildDate));
        Parameters.Add(new KeyValuePair<string, string>("license_id", license_id));

        // Don't include user_id parameter if user hasn't registed
        if (user_id != "0") Parameters.Add(new KeyValuePair<string, string>("user_id", user_id));

        // status - if log was viewed as Trial or Free
        if (LicenseWindowViewModel.Instance.ActivatedLicense.GetLicense() is FreeLicense)
            Parameters.Add(new KeyValuePair<string, string>("status", "FREE"));
        else if (LicenseWindowViewModel.Instance.ActivatedLicense.GetLicense() is TrialLicense)
            Parameters.Add(new KeyValuePair<string, string>("status", "TRIAL"));
        else
            Parameters.Add(new KeyValuePair<string, string>("status", "Start"));

        try
        {
            // A new client and handler are made on each call. A network error surfaces through
            // .Result as an AggregateException, which only the general catch absorbs.
            var hc = new HttpClient(new HttpClientHandler());
            var resultmessage = hc.PostAsync(URL, new FormUrlEncodedContent(Parameters));
            resultmessage.Result.EnsureSuccessStatusCode();
            var response = resultmessage.Result.Content.ReadAsStringAsync().Result;
        }
        catch (HttpRequestException)
        {
        }
        catch (Exception)
        {
        }
    }


    

    /// <summary>
    /// Checks whether the server of the selected hot-swap database answers. Only when it does are
    /// imports, groups and cloud packs re-read into the node tree and a success note shown.
    /// IsLiveDBServer reflects the last answer, and an empty address skips the check and leaves the
    /// flag unchanged.
    /// </summary>
    void OnSyncDB()
    {
        // Parse the string
        var addressPort = ManageDBOptionViewModel.Instance.GetIPPortFromConnectionString(SelectedHotSwapDB.ConnectionString);
       
        if (addressPort.AddressPort.Length > 0)
        {
            // Address and port are joined as "address:port" for the server check.
            ManageDBOptionViewModel.Instance.CheckDBServer(addressPort.AddressPort + ":" + addressPort.Port, result =>
            {
                // This code runs on the main thread
                
                if (!result)
                {
                    IsLiveDBServer = false;
                    return;
                }
                else
                {
                    // The reads run before the flag is set, so IsLiveDBServer turns true only
                    // after the tree has been refreshed.
                    NodeTreeViewModel.Instance.ReadImports();
                    NodeTreeViewModel.Instance.ReadGroups();
                    NodeTreeViewModel.Instance.ReadCloudPacks();
                
                    Utils.ShowInfoMessage(
                        LogEventType.Success,
                        "(S)erver Database Online:", "The NodeTree items were just refreshed.");
                    
                    IsLiveDBServer = true;
                }
                
            }, false);
        }
    }


    /// <summary>
    /// Takes a login string passed in or, when none is given, the clipboard text. If it carries a
    /// pse_api_ code while the PSE library is processing, the code goes to the node tree and the
    /// method stops. Otherwise, while processing is under way and no timer exists, it arms a single
    /// 30-second timeout that clears the library status if login has not finished by then. Being
    /// async void, it cannot be awaited by callers.
    /// </summary>
    public async void CheckPSEUrl(string tokenUrl = "")
    {
        // Get the clipboard
        if (tokenUrl == "")
        {
            var clipboard = TopLevel.GetTopLevel(MainWindow.Instance)?.Clipboard;

            // Get Clipboard Text
            if (clipboard is not null)
            {
                try
                {
                    // Clipboard errors are ignored, which leaves tokenUrl empty, so the prefix
                    // check below fails.
                    tokenUrl = await clipboard.GetTextAsync();
                }
                catch (Exception ignore)
                {
                }
            }
        }

        
        // redirect from browser or manual paste detected
        if (tokenUrl is not null && tokenUrl.Length > 0 &&
            (tokenUrl.StartsWith("https://www.prosoundeffects.com/partner?partner=elvezo") ||
             tokenUrl.StartsWith("elvezo://prosoundeffects/login/")))
        {
            // is our nodetree initlzed
            if (NodeTreeViewModel.Instance.AvailablePSENode())
            {
                // Clear Clipboard
                var clipboard = TopLevel.GetTopLevel(MainWindow.Instance)?.Clipboard;
                // The clipboard is emptied as soon as a matching string is seen and the PSE node
                // is available, so the same text is not picked up again on a later check, even if
                // the code then proves unusable.
                if (clipboard is not null)
                {
                    try
                    {
                        await clipboard.SetTextAsync(String.Empty);
                    }
                    catch (Exception ignore)
                    {
                    }
                }

                
                // Splitting on "/login/" with empty entries removed gives two parts only for text
                // with one such marker followed by a code. For example, "prefix/login/pse_api_x"
                // yields the code "pse_api_x", while a string without the marker gives one part
                // and falls through to the timeout.
                var parts = tokenUrl.Split("/login/", StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 2)
                {
                    string code = parts[1];

                    // Futureproofing
                    if (NodeTreeViewModel.Instance != null && 
                        NodeTreeViewModel.Instance.PSELibrary is not null &&
                        NodeTreeViewModel.Instance.PSELibrary.IsProcessing &&
                        code.StartsWith("pse_api_"))
                    {
                        // Returning here skips the timeout below, so a delivered code never arms
                        // it.
                        NodeTreeViewModel.Instance.EnablePSEItem(code);
                        return;
                    }
                }
            }
        }

        // _PSELoginTimeout also acts as a guard: while it is non-null, later calls do not start a
        // second timer.
        if (NodeTreeViewModel.Instance != null && 
            NodeTreeViewModel.Instance.PSELibrary is not null &&
            NodeTreeViewModel.Instance.PSELibrary.IsProcessing &&
            _PSELoginTimeout == null)
        {
            _PSELoginTimeout = new System.Timers.Timer();
            _PSELoginTimeout.AutoReset = false; // Trigger only once
            _PSELoginTimeout.Interval = 30000;
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so the status clear is
            // scheduled onto the main thread. The state is tested again at expiry because login
            // may have finished in the meantime.
            _PSELoginTimeout.Elapsed += new ElapsedEventHandler((ss, ee) =>
            {
                if (NodeTreeViewModel.Instance != null &&
                    NodeTreeViewModel.Instance.PSELibrary is not null &&
                    NodeTreeViewModel.Instance.PSELibrary.IsProcessing)
                {
                    RxApp.MainThreadScheduler.Schedule(() =>
                    {
                        NodeTreeViewModel.Instance.PSELibrary.ClearStatus();
                    });
                }
                // Nulling the field after disposal lets a later call arm a fresh timeout.
                _PSELoginTimeout.Stop();
                _PSELoginTimeout.Dispose();
                _PSELoginTimeout = null;
            });
            _PSELoginTimeout.Start();
        }
    }

    /// <summary>
    /// Decides whether a metadata cell may be edited for the current selection and returns false at
    /// the first rule that fails. The order is: Free version, selection checks that differ for one
    /// versus several sounds, the details view's per-field rule, ID3 sync-folder limits, and
    /// finally the groups field, which is always refused. When isTabEvent is true, most warnings
    /// are suppressed so moving between cells stays quiet, but the Free edition and ID3 sync-folder
    /// messages still appear. Any exception is logged and treated as not editable.
    /// </summary>
    public bool CanEditCell(string field, object value, SoundViewModel svm, bool isTabEvent)
    {
        try
        {

            if (Instance.Version == VersionControl.Free)
            {
                Instance.IsFreeEditionMessage("'Metadata Editing'");
                return false;
            }
            
            // fullPath comes from the clicked row svm and is used by the later field and ID3
            // checks even when several sounds are selected. The extension derived from the type is
            // appended only when the lowercased path does not already end with it.
            var fullPath = svm.GetFullPath();
            var extension = Utils.GetExtensionFromType(svm.type);
            if (!fullPath.ToLower().EndsWith(extension))
                fullPath += extension;
            
            // One selected sound gets the cloud, split and existence checks. Several selected
            // sounds get the split, online, type and filename checks instead.
            if (ResultsViewModel.Instance.SelectedSounds.Count == 1)
            {
                // is our select item our CloudPack [Preview]
                if (svm is PSESoundViewModel or SESSoundViewModel)
                {
                    if (!isTabEvent)
                        Utils.ShowInfoMessage(
                            LogEventType.Warning, 
                            "Metadata Editing Issue:",
                            "This is NOT allowed for CloudBased files.", openListenFolderOnClose: true);
                    return false;
                }
                
                // An is_split value of -2 marks a split file here; null or any other value passes.
                if (svm.is_split != null && svm.is_split == -2)
                {
                    if (!isTabEvent)
                        Utils.ShowInfoMessage(
                            LogEventType.Warning, 
                            "Metadata Editing Issue:",
                            "This operation is NOT allowed for Split files currently.", openListenFolderOnClose: true);
                    return false;
                }

                // A missing file is always refused; the message only changes with whether the path
                // is remote or encrypted.
                if (!File.Exists(fullPath))
                {
                    if (!isTabEvent)
                    {
                        if (fullPath.StartsWith("http") || Encryption.IsEncrypt(fullPath))
                        {
                            Utils.ShowInfoMessage(
                                LogEventType.Error, 
                                "Metadata Editing:",
                                "http: files are readonly and NOT possible to edit.", openListenFolderOnClose: true);
                        }
                        else
                        {
                            Utils.ShowInfoMessage(
                                LogEventType.Error, 
                                "Metadata Editing:",
                                "This file do NOT exist to be able to write metadata to.", openListenFolderOnClose: true);
                        }
                    }
                    return false;
                }
            }
            else
            {

                // 
                // is any Split file in selection, no can do sir!
                // 
                var splitFiles = ResultsViewModel.Instance.SelectedSounds
                    .Where(x => x.is_split != null && x.is_split == -2)
                    .ToList();

                if (splitFiles.Count > 0)
                {
                    // raise error
                    if (!isTabEvent)
                        Utils.ShowInfoMessage(
                            LogEventType.Warning, 
                            "Metadata Editing:",
                            "This operation is NOT allowed for Split files currently.", openListenFolderOnClose: true);
                    return false;
                }

                // 
                // all offline issue
                // 
                var fullPaths = ResultsViewModel.Instance.SelectedSounds.Select(x =>
                {
                    // Each path gets its extension appended the same way as fullPath above, so
                    // existence is tested on the names that would be written.
                    var p = x.GetFullPath();
                    var ext = Utils.GetExtensionFromType(x.type);
                    return p.ToLower().EndsWith(ext) ? p : p + ext;
                }).ToList();
                if (!Instance.DoAllFilesExist(fullPaths))
                {
                    // raise error
                    if (!isTabEvent)
                        Utils.ShowInfoMessage(
                            LogEventType.Error, 
                            "Metadata Editing:",
                        "Some files are NOT online or currently missing.", openListenFolderOnClose: true);
                    return false;
                }

                //
                // have to disable for now.. no multiple file types allowed 
                //
                HashSet<string?> uniqueSounds = new HashSet<string>();

                // Collects the distinct non-empty type values. Null or empty types are skipped, so
                // one type mixed with untyped sounds still counts as a single type.
                foreach (var sound in ResultsViewModel.Instance.SelectedSounds)
                {
                    if (!string.IsNullOrEmpty(sound.type) && !uniqueSounds.Contains(sound.type))
                    {
                        uniqueSounds.Add(sound.type);
                    }
                }

                if (uniqueSounds.Count > 1)
                {
                    if (!isTabEvent)
                        Utils.ShowInfoMessage(
                            LogEventType.Warning, 
                            "Metadata Editing:",
                            "This is NOT allowed with multiple file [types] selected.", openListenFolderOnClose: true);
                    return false;
                }
                

                // Renaming is refused for any multi-selection, because one filename cannot apply
                // to several files.
                if (field == "filename")
                {
                    if (!isTabEvent)
                        Utils.ShowInfoMessage(
                            LogEventType.Error, 
                            "Metadata Editing:",
                            "The [filename] can NOT changed with multiple selected files.", openListenFolderOnClose: true);
                    return false;
                }
            }


            // The groups field skips this refusal and its message, but is still refused at the
            // check further down.
            var canEdit = DetailsViewModel.Instance.IsEditableField(field, value, fullPath);
            if (field != "groups" && !canEdit)
            {
                // track_title gets a dedicated warning; any other refused field only sets a mark.
                if (field == "track_title")
                {
                    if (!isTabEvent)
                        Utils.ShowInfoMessage(
                            LogEventType.Warning,
                            "Metadata Editing:",
                            "The [track_title] field is prevented from being edited if contains TRK= names.", openListenFolderOnClose: true);
                }
                else
                {
                    if (!isTabEvent)
                        Utils.SetMark("Non-Editable field for file type [" + field + "]");
                }
                
                return false;
            }

            
            
            // Applies only when ID3 editing is on and ID3ChunkWriter lists the field, given a flag
            // for whether the file is AIFF or WAV.
            if (elvezoOptions.Instance.MetadataUCSOption.IsID3Edit)
            {
                if (ID3ChunkWriter.CheckFieldInList(field, Utils.isAiffFile(fullPath) || Utils.isWaveFile(fullPath)))
                {
                    // is dropbox running & the file is on dropbox.. then its a NO 
                    if (fullPath.ToLower().Contains("dropbox") && Utils.IsProcessRunnning("Dropbox") ||
                        fullPath.Contains("google drive") && Utils.IsProcessRunnning("googledrivesync") ||
                        fullPath.ToLower().Contains("onedrive"))
                    {
                        // By operator precedence each && pairs a path test with its process test,
                        // and the OneDrive clause stands alone. Any path containing "onedrive" is
                        // therefore refused whether or not a sync process runs.
                        Utils.ShowMessage(
                            LogEventType.Information,
                            "Editing the ID3 chunk is NOT allow for files in Dropbox OR Google Drive OR OneDrive currently to avoid sync issues.",
                            "TIP: Turn OFF 'Edit ID3 Chunk' in the Chunks Option Tab to be able to edit this field in these locations OR shut off the Synced Folder Process.");
                        return false;
                    }
                }
            }

            // 
            // write to callout of not writable..
            // 
            if (field == "groups")
            {
                return false;
            }

        }
        catch (Exception e)
        {
            // Logging the message and stack trace and then refusing keeps an unexpected error from
            // allowing the edit.
            Utils.LogWrite(LogEventType.Error, e.Message + Environment.NewLine + e.StackTrace);
            return false;
        }

        return true;
    }



    #region CloudPacks OLR

    /// <summary>
    /// Reading strips everything from the first "?" onward and stores the trimmed value back in the
    /// field, so the cache file name carries no query part. Example: "pack/a.wav?sig=1" becomes
    /// "pack/a.wav".
    /// </summary>
    public string cloudTempFullPath
    {
        get
        {
            if (_cloudTempFullPath.Contains("?"))
                _cloudTempFullPath = _cloudTempFullPath.Substring(0, _cloudTempFullPath.IndexOf("?"));
            return _cloudTempFullPath;
        }
        set => _cloudTempFullPath = value;
    }

    //
    // Cloud - Download Progress Bar
    // 
    public static void ShowCloudControls(bool visible)
    {
        // Showing stretches the progress rectangle over the whole timeline width; CloudProgressRun
        // then narrows it as bytes arrive.
        if (visible)
        {
            WaveformViewModel.Instance.RectCloudProgressWidth = WaveformTimeline.Instance.Width;
            WaveformViewModel.Instance.IsRectCloudProgressVisible = true;
        }
        else
        {
            WaveformViewModel.Instance.IsRectCloudProgressVisible = false;
        }
    }

    /// <summary>
    /// Ensures the cloud cache folder exists. It then either probes a file already in the local
    /// cache and returns, or replaces any running progress thread with a new one running
    /// CloudProgressRun. isDownloading is set before the thread starts, so the new loop does not
    /// exit at once.
    /// </summary>
    public void StartCloudProgress()
    {
        // create the path if it doesnt exist
        if (!System.IO.Directory.Exists(Instance.appDataCloud))
            System.IO.Directory.CreateDirectory(Instance.appDataCloud);

        //psudo check sure if in cache or not 
        if (Instance.isLocalCloud)
        {
            // The decode-only stream is opened and freed at once, and the GetFileInfo result is
            // not kept. A failed open returns 0, which is not freed.
            int iStream = Bass.BASS_StreamCreateFile(sCloudFile, 0, 0, BASSFlag.BASS_STREAM_DECODE);
            SoundViewModel item = Instance.GetFileInfo();

            if (iStream != 0)
                Bass.BASS_StreamFree(iStream);
            return;
        }

        // 
        // kill old cloud pack progress window
        // 
        if (cloudProgressThread != null && cloudProgressThread.IsAlive)
        {
            // Interrupt takes effect when the old thread next sleeps. CloudProgressRun sleeps on
            // every pass, so the resulting exception lands in its catch and its finally still
            // runs.
            cloudProgressThread.Interrupt();
            cloudProgressThread = null;
        }
            

        isDownloading = true;
        cloudProgressThread = new Thread(CloudProgressRun);
        cloudProgressThread.Start();
    }

    /// <summary>
    /// Polls the first player stream's download position about every 10 ms, turns it into a
    /// percentage of the stream's end position stored in DownloadProgress, and schedules a UI
    /// update that narrows the progress rectangle. The loop ends when isDownloading is cleared
    /// elsewhere, when the percentage reaches 100, or when the position reads -1. The finally block
    /// hides the rectangle once the downloaded position has reached the end.
    /// </summary>
    public void CloudProgressRun()
    {
        RxApp.MainThreadScheduler.Schedule(() => ShowCloudControls(true));

        // The end position is read once, so it is the fixed base for every percentage below.
        long repostion = Bass.BASS_StreamGetFilePosition(elvezo.Services.SoundPlayer.Instance.Streams[0],
            BASSStreamFilePosition.BASS_FILEPOS_END);
        float currentpos = 0;

        try
        {
            while (isDownloading)
            {
                currentpos = Bass.BASS_StreamGetFilePosition(elvezo.Services.SoundPlayer.Instance.Streams[0],
                    BASSStreamFilePosition.BASS_FILEPOS_DOWNLOAD);

                // Example: an end of 2,000,000 bytes with 500,000 downloaded gives 25. Float
                // division means an end position of 0 raises no exception, and a positive position
                // then gives infinity, which ends the loop.
                float percent = currentpos * 100 / repostion;

                if (percent >= 100 || currentpos == -1)
                {
                    isDownloading = false;
                    break;
                }

                DownloadProgress = Math.Round(percent, 0);

                RxApp.MainThreadScheduler.Schedule(() =>
                {
                    // The rectangle covers the part not yet downloaded. With a 401-pixel timeline
                    // each percent is 4 pixels, so at 25 percent the width is 401 - 1 - 4*25 =
                    // 300.
                    double widthInPixels = (WaveformTimeline.Instance.Width - 1) / 100.0;

                    // Above 99 percent the rectangle is removed entirely instead of being left one
                    // step wide.
                    if (!(DownloadProgress > 99))
                    {
                        WaveformViewModel.Instance.RectCloudProgressWidth =
                            WaveformTimeline.Instance.Width - 1 - widthInPixels * (DownloadProgress);
                    }
                    else
                    {
                        // we need a Rectangle controller - so its hidden visually to draw the waveS
                        // until a border animation is done of the entire waveform.. 
                        // ie expanding in with a slider from the center..

                        WaveformViewModel.Instance.RectCloudProgressWidth = 0;
                        WaveformViewModel.Instance.IsRectCloudProgressVisible = false;
                    }
                });

                Thread.Sleep(10);
            }
        }
        catch (Exception e)
        {
            Utils.LogWrite(LogEventType.Error, e.ToString());
        }
        finally
        {
            //last chance to update
            currentpos = Bass.BASS_StreamGetFilePosition(elvezo.Services.SoundPlayer.Instance.Streams[0],
                BASSStreamFilePosition.BASS_FILEPOS_DOWNLOAD);
            // The final download position is compared with the end read at the start; a shorter
            // result leaves the rectangle as it was last drawn.
            if (currentpos >= repostion)
            {
                RxApp.MainThreadScheduler.Schedule(() =>
                {
                    WaveformViewModel.Instance.IsRectCloudProgressVisible = false;
                });
            }
        }
    }

    /* close current download file */
    public void CloseDownloadFile()
    {
        // Setting isLocalCloud makes StreamDownloadProc ignore further blocks, since its first
        // check returns on that flag. When no stream is open, nothing changes.
        if (_fs != null)
        {
            _fs.Close();
            _fs = null;
            Instance.isLocalCloud = true; //flips the bits back to accept update from file cache..
        }
    }

    /// <summary>
    /// Appends each received block to the cache file at cloudTempFullPath through _fs and counts
    /// the bytes in iCloudFileLength. A zero buffer marks the end of the download: the stream is
    /// flushed and closed, and the finally block writes a .fin marker and keeps it only if the
    /// written byte count covers the stream's end position. A kept marker is followed by the
    /// history add, waveform building or drawing, and PostDLCmd. Blocks are skipped entirely for
    /// local cache, unpurchased or preview cloud files.
    /// </summary>
    public void StreamDownloadProc(IntPtr buffer, int length, IntPtr user)
    {
        // avoid writing a file nullptr
        if (Instance.isLocalCloud || Instance.IsUnPurchasedCP || Instance.IsPreviewCloud)
            return;

        // The user value identifies the download and is narrowed through ToInt32 before it is
        // compared with iCloudFile.
        long iPointer = user.ToInt32();
        // The first block of a download opens the cache file; later blocks append to the same
        // stream. A block of the same download after a failed write reopens the file where its
        // written bytes end.
        if (_fs == null)
        {
            // Interlocked.Exchange stores the new id and returns the old one; if they match,
            // writing resumes at the byte count already written. Example: after 65,536 bytes of
            // download 7 a write fails, so the next block of download 7 seeks to 65,536, while a
            // block of any other download starts at 0.
            long iOffset = Interlocked.Exchange(ref iCloudFile, iPointer) == iPointer ? iCloudFileLength : 0;

            try
            {
                // OpenWrite does not truncate, so bytes already in the file beyond the seek point
                // stay until they are overwritten.
                _fs = File.OpenWrite(cloudTempFullPath);
                _fs.Seek(iOffset, SeekOrigin.Begin);
            }
            catch (Exception e)
            {
                Utils.LogWrite(LogEventType.Error, "StreamDownloadProc:" + e.Message);
                return;
            }
        }

        if (buffer == 0)
        {
            //this is end of stream - especially helps if we cancel the download & then restart
            //otherwise file doesnt get written to disk without writing this..   ie 1096kB file will always be written in cache!
            try
            {
                // Returning from the try or the catch still runs the finally, so the marker and
                // completion work below happen even when flushing fails. The block write further
                // down is never reached for this call.
                _fs.Flush();
                _fs.Close();
                _fs = null;
                isDownloading = false;
                return;
            }
            catch (Exception e)
            {
                RxApp.MainThreadScheduler.Schedule(() => { Utils.SetMark("StreamDownloadProc: Error!");});
                Utils.LogWrite(LogEventType.Error, "StreamDownloadProc:" + e.Message);
                return;
            }
            finally
            {
                isDownloading = false;
                // Resetting iCloudFile to 0 means the first block of the next download starts its
                // file at offset 0.
                Interlocked.Exchange(ref iCloudFile, 0);

                // Create .fin marker file
                string sourceFile = cloudTempFullPath;
                // The marker sits beside the cache file with its extension replaced, so "a.wav"
                // gives "a.fin".
                string destinationFile = Path.ChangeExtension(sourceFile, ".fin");
                if (!File.Exists(destinationFile))
                {
                    using (File.CreateText(destinationFile))
                    {
                    }
                }

                // With no open stream the position stays 0, which never exceeds the written count,
                // so the marker is kept.
                long currentpos = 0;
                // A position of -1, or an end position past the written byte count, deletes the
                // marker and skips the completion work. Example: with an end of 1,000,000, writing
                // 1,000,000 bytes keeps the marker, while 900,000 removes it.
                if (soundPlayer.Streams[0] != 0)
                    currentpos = Bass.BASS_StreamGetFilePosition(soundPlayer.Streams[0],
                        BASSStreamFilePosition.BASS_FILEPOS_END);

                // provide file completion .. we stop file completion & abandon download..
                if (currentpos > iCloudFileLength || currentpos == -1)
                {
                    if (File.Exists(destinationFile)) File.Delete(destinationFile);
                }
                else
                {
                    // The option is read once here and reused by the scheduled waveform calls
                    // below.
                    var isDrawWaveform = !elvezoOptions.Instance.WaveformOption.IsDisableWaveformZoom;

                    // the last file in cloudpack is now downloaded..
                    SoundViewModel item = GetFileInfo();
                    if (item is not null)
                    {
                        try
                        {
                            RxApp.MainThreadScheduler.Schedule(() =>
                            {
                                // The history add is scheduled onto the main thread, so the
                                // surrounding try only covers the scheduling; errors inside the
                                // action are not caught there.
                                NodeTreeViewModel.Instance?.History?.Add(item);
                                Utils.DeepLogWrite("Added fully downloaded cloud file to Playlist: " + item.filename);
                            });
                        }
                        catch (Exception e)
                        {
                            Utils.DeepLogWrite("Error adding cloud file to Playlist: " + e.Message);
                        }
                    }

                    // Only CloudPack items use the waveform cache. When a cache path is set but no
                    // file exists yet, waveform data is built on this callback's thread and then
                    // drawn; when caching is off, only the temporary waveform is drawn. Other
                    // items draw only when bCacheDrawing is set.
                    if (item is not null && item.is_cloudpack == CloudPackType.CloudPack)
                    {
                        if (!string.IsNullOrEmpty(sCachePath) && !System.IO.File.Exists(sCachePath))
                        {
                            WaveformEngine.Instance.BuildWaveformData(item, sCachePath);
                            if (isDrawWaveform)
                            {
                                RxApp.MainThreadScheduler.Schedule(() =>
                                {
                                    WaveformEngine.Instance.GenerateTempWaveform(Instance.cloudTempFullPath);
                                });
                            }
                        }
                        else if (!_WaveformOption.IsUseWaveformCaching)
                        {
                            if (isDrawWaveform)
                            {
                                RxApp.MainThreadScheduler.Schedule(() =>
                                {
                                    WaveformEngine.Instance.GenerateTempWaveform(Instance.cloudTempFullPath);
                                });
                            }
                        }
                    }
                    else if (isDrawWaveform)
                    {
                        RxApp.MainThreadScheduler.Schedule(() =>
                        {
                            //note going to preprocess the final file anyway since post analysis on split files
                            //doesn't work..
                            if (WaveformEngine.Instance.bCacheDrawing)
                            {
                                WaveformEngine.Instance.GenerateTempWaveform(Instance.cloudTempFullPath);
                            }
                        });
                    }

                    // Post download operations
                    PostDLCmd();
                }

                // Cleared last, after the byte count has been compared above, so the next download
                // counts from zero.
                iCloudFileLength = 0;
            }
        }

        //save stream to hdd - without lagging on callback..
        try
        {
            // _data is reused across blocks and only grows, which avoids an allocation on every
            // callback.
            if (_data == null || _data.Length < length)
            {
                _data = new byte[length];
            }

            Marshal.Copy(buffer, _data, 0, length);
            _fs.Write(_data, 0, length);

            // Running total of bytes written; at end of stream it is compared against the
            // stream's end position.
            this.iCloudFileLength = this.iCloudFileLength + length;
        }
        catch (Exception ee)
        {
            // The branch is chosen from the exception text. Both branches then drop _fs and stop
            // the download, so the next block of the same download reopens the file at its written
            // offset.
            if (ee.ToString().Contains("Cannot access a closed file"))
            {
                Utils.LogWrite(LogEventType.Error, "StreamDownloadProc: BASS Killed!");
                Utils.DeepLogWrite("Closed File: Killing BASS!");
            }
            else
            {
                Utils.LogWrite(LogEventType.Error, "StreamDownloadProc:" + ee.Message.ToString());
            }

            try { _fs?.Dispose(); } catch (Exception) { }
            _fs = null ;
            isDownloading = false;
            Utils.DeepLogWrite("StreamDownloadProc Exception" + ee.ToString());
        }
    }

    /// <summary>
    /// Called only from the end-of-stream path of StreamDownloadProc after a download is judged
    /// complete; an empty postDLCmd returns at once.
    /// </summary>
    void PostDLCmd()
    {
        if (postDLCmd == "") return;
        // run on the main thread to not break UI
        RxApp.MainThreadScheduler.Schedule(() =>
        {
        });
    }

    #endregion
}

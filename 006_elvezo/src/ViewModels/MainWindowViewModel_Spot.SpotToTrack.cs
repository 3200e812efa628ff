/*
 * Spotting sends the sounds the user selected to a running editing application. SpotToTrack checks
 * the preconditions: a pending download, a running target, and an open project for the
 * "cubase"/"nuendo" targets. It then either copies files through CopyFile and calls
 * SpotToTargetApp from that call's callback, or, in force-reference mode, fills the spot queues
 * itself and calls SpotToTargetApp at once. ReadyFilesToSpot and ReadyFilesToSpotFromTag fill
 * seven parallel queues in the same order, one entry per sound in each, so the nth entries of all
 * queues describe the same file. SpotToTargetApp picks a branch by the target's process name, and
 * BringToForeground raises either a user-chosen app or the primary target.
 */
using Avalonia.Controls;
using Avalonia.Collections;
using Avalonia.Input;
using elvezo.Database;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Models;
using elvezo.Permission;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.NodeTree;
using elvezo.ViewModels.Options;
using elvezo.ViewModels.Tools;
using CommunityToolkit.Mvvm.Messaging;
using FluentAvalonia.UI.Controls;
using ReactiveUI;
using Dispatcher = Avalonia.Threading.Dispatcher;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Task = System.Threading.Tasks.Task;
using TagLib;
using Window = Avalonia.Controls.Window;
using System.Net.Http;
using Path = System.IO.Path;
using File = System.IO.File;
using Directory = System.IO.Directory;


namespace elvezo.ViewModels;


public partial class MainWindowViewModel : ReactiveObject
{
    /// <summary>
    /// Entry point of a spot. isTaglist matters only on the results and taglist tabs: in
    /// force-reference mode it chooses between the taglist reader and the selection reader, and
    /// otherwise it is passed on to CopyFile. IsSpotting is set true only further down, so every
    /// early return leaves it as it was.
    /// </summary>
    private void SpotToTrack(bool isTaglist) {
        Helper.Utils.DeepLogWrite($"SpotToTrack(): START with isTaglist={isTaglist} >>>>>>>>>>>>>");

        // Meters are zeroed and queues cleared before any check, so even a spot that aborts below
        // leaves them reset.
        Services.RealTimeMeterService.Instance.ZeroAllMeters();

        // Clear all queues first
        ClearAllQueues();

        // check to see if the app has permission to spot
        Permission.Permission.CheckAccessibility(true);

        // are we downloading a cloud file to spot?
        if (isDownloading) {
            // While a cloud download is running the spot is not done now. postDLCmd keeps "S" and
            // the method returns before playback is stopped.
            Utils.SetMark("Waiting to Spot ...", true);
            postDLCmd = "S";
            return;
        }

        // Playback stops and the status mark is blanked only once no download is pending.
        soundPlayer.Stop();
        Utils.SetMark("", true);

        // CheckTargetAppRunning(true) returns -1 when no target is found. The rest of this block
        // only writes likely editor processes to the deep log and then returns.
        if (CheckTargetAppRunning(true) == -1) // check to see if the spot app is running
        {
            Helper.Utils.DeepLogWrite("SpotToTrack(): No target app running, aborting");

            // Give users detailed guidance about what to check
            try {
                // Look for any DAW processes that might be running under different names
                var possibleDaws = new[] { 
                    "logic pro", "reap", "protools", "nuendo", "cubase", 
                    "prem", "pro", "tools", "davinci", "resolve",
                    "avid", "mediacomposer"
                };
                
                // The process snapshot is taken once so the finally block can dispose every
                // Process object it created, even if the loop throws part way.
                var allProcesses = Process.GetProcesses();
                Helper.Utils.DeepLogWrite($"Currently Running Possible Supported DAW Applications:");
                try {
                // Sorting by name only orders the log output.
                foreach (var proc in allProcesses.OrderBy(p => p.ProcessName)) {
                    if (!string.IsNullOrEmpty(proc.ProcessName)) {
                        string processNameLower = proc.ProcessName.ToLower();
                        // The test is a substring match on the lower-cased name, so short
                        // fragments also match longer names; for example "reaper" contains "reap",
                        // and any name with "pro" in it matches.
                        bool isPossibleDaw = possibleDaws.Any(w => processNameLower.Contains(w));
                        
                        // Only show .app processes and DAW-related processes
                        if (isPossibleDaw && proc.MainModule?.FileName.Contains(".app") == true) {
                            Helper.Utils.DeepLogWrite(($"- {proc.ProcessName} (PID: {proc.Id})"));
                        }
                    }
                }
                }
                finally {
                    // Each Process from GetProcesses holds a handle, so all of them are disposed,
                    // not just the logged ones.
                    foreach (var proc in allProcesses)
                        proc.Dispose();
                }
            }
            catch (Exception ex) {
                // Logging errors are only recorded; the method still returns, because the target
                // check already failed.
                Helper.Utils.DeepLogWrite("Error while logging processes: " + ex.Message);
            }

            return;
        }

        // Only the results tab dims its records at the start of a spot.
        if (TabState == Model.Enum.TabStateEnum.TAB_RESULTS) {
            ResultsViewModel.Instance.DimRecords();
        }

        // CheckTargetAppRunning is called again without the flag, and its result goes to
        // GetTargetApp. The returned descriptor's sTargetAppProc name drives the branches below.
        var app = GetTargetApp(CheckTargetAppRunning());
        
        // Handle Cubase/Nuendo project check
        if (app.sTargetAppProc.ToLower().Contains("cubase") || 
            app.sTargetAppProc.ToLower().Contains("nuendo")) {
            
            // Both "cubase" and "nuendo" names take this path, tested by substring on the
            // lower-cased process name.
            Helper.Utils.DeepLogWrite("SpotToTrack(): Handling Cubase/Nuendo specific logic");
            // An empty NuendoProject first triggers OnNuendoTimedEvent, which may fill it before
            // the check below reads it again.
            if (NuendoProject == "") 
                OnNuendoTimedEvent();
                
            // An empty value and the literal "No active persistent project" both count as having
            // no project. The user is warned and nothing is spotted.
            if (NuendoProject == "" || NuendoProject == "No active persistent project") {
                // Show warning if user doesn't have a project open
                string daw = app.sTargetAppProc.ToLower().Contains("cubase") ? "Cubase" : "Nuendo";
                Helper.Utils.DeepLogWrite($"SpotToTrack(): No active {daw} project, showing warning");
                Utils.ShowMessage(LogEventType.Warning, $"No {daw} Project Active:",
                                "Open a project or activate an existing one and try again. If it's still not working, run the full installer and choose to install the SKI plugin.");
                return;
            }

            // For these two targets the editor is raised before any copy starts.
            BringToForeground();
        }

        filesDrag.Clear();

        if (app == null || app.sTargetAppProc == "") {
            Helper.Utils.DeepLogWrite("SpotToTrack(): No valid app found on macOS, aborting");
            return;
        }

        // The results and taglist tabs share one path. Any tab state other than these and the node
        // tree does nothing beyond the end log.
        if (TabState == Model.Enum.TabStateEnum.TAB_RESULTS || 
            TabState == Model.Enum.TabStateEnum.TAB_TAGLIST) {
            Helper.Utils.DeepLogWrite($"SpotToTrack(): Processing {TabState} state");
            
            // In normal mode CopyFile runs first, and SpotToTargetApp runs only from its callback.
            // IsSpotting is set before the copy, so any BringToForeground call while it is true
            // forces focus.
            if (!isForceRef) {
                Helper.Utils.DeepLogWrite($"SpotToTrack(): Starting normal copy operation");
                IsSpotting = true;
                CopyFile(null, () => {
                    SpotToTargetApp();
                }, isTaglist);
            }
            else {
                // In force-reference mode CopyFile is skipped: the queues are filled straight from
                // the current data, and SpotToTargetApp runs at once.
                Helper.Utils.DeepLogWrite($"SpotToTrack(): Force reference mode");
                if (isTaglist) {
                    Helper.Utils.DeepLogWrite($"SpotToTrack(): Reading files from taglist");
                    // The taglist reader takes every unchecked tag, not just the selected ones.
                    ReadyFilesToSpotFromTag();
                }
                else {
                    Helper.Utils.DeepLogWrite($"SpotToTrack(): Reading files to spot");
                    ReadyFilesToSpot();
                }
                SpotToTargetApp();
            }
        }
        else if (TabState == Model.Enum.TabStateEnum.TAB_NODETREE) {
            Helper.Utils.DeepLogWrite("SpotToTrack(): Processing TAB_NODETREE state");
            
            if (!isForceRef) {
                // Unlike the results and taglist path, the node tree copy does not pass isTaglist
                // to CopyFile.
                Helper.Utils.DeepLogWrite("SpotToTrack(): Starting node tree copy operation");
                IsSpotting = true;
                CopyFile(null, () => {
                    SpotToTargetApp();
                });
            }
            else {
                Helper.Utils.DeepLogWrite("SpotToTrack(): Force reference mode for node tree");
                // ReadyFilesToSpot has its own node tree case, which turns the selected file rows
                // into sound view models.
                ReadyFilesToSpot();
                SpotToTargetApp();
            }
        }

        Helper.Utils.DeepLogWrite("SpotToTrack(): END <<<<<<<<<<");
    }

    /// <summary>
    /// Queues every taglist entry whose TagModel.isChecked is false, whether or not it is selected,
    /// then marks the row checked. The sync point is always queued as 0, and the entry's existing
    /// TagModel is reused.
    /// </summary>
    private void ReadyFilesToSpotFromTag() {
        foreach (TagViewModel storedTag in TaglistViewModel.Instance.TagChildren) {
            TagModel sound = storedTag.TagModel;
            if (!sound.isChecked) {
                filesToReferenceForSpot.Enqueue(sound);
                filesToSpot.Enqueue(sound.sFullPath);
                descriptionsToSpot.Enqueue(storedTag.TagModel.description);
                commentsToSpot.Enqueue(storedTag.TagModel.comments);
                syncPointToSpot.Enqueue(0);
                channelsToSpot.Enqueue(storedTag.TagModel.channels);
                // GetTransferSampleRate turns the stored rate into the rate used for the transfer.
                sampleRateToSpot.Enqueue(GetTransferSampleRate(sound.sample_rate));
                NodeTreeViewModel.Instance.AddXferHistory(sound);;
                storedTag.IsChecked = true;
            }
        }
    }


    /// <summary>
    /// Collects the current tab's selection into one list, then enqueues one entry per item into
    /// the seven spot queues. Results and node tree items get a new TagModel with a new tagId.
    /// Taglist items reuse their existing TagModel.
    /// </summary>
    private void ReadyFilesToSpot() {
        List<object> unifiedSelectedSounds = new List<object>();
        int numTagsTotal;
        // setup a file queue to spot of results view or tag sub tree
        if (TabState == Model.Enum.TabStateEnum.TAB_RESULTS) {
            // Every selected results row is taken, with no checked test.
            foreach (SoundViewModel sound in ResultsViewModel.Instance.SelectedSounds) {
                unifiedSelectedSounds.Add(sound);
            }
        }
        else if (TabState == Model.Enum.TabStateEnum.TAB_TAGLIST) {
            // Taglist rows already spotted (IsChecked) are left out to avoid spotting them twice.
            foreach (TagViewModel tag in TaglistViewModel.Instance.SelectedSounds) {
                if (!tag.IsChecked) {
                    unifiedSelectedSounds.Add(tag);
                }
            }
        }
        else if (TabState == Model.Enum.TabStateEnum.TAB_NODETREE) {
            // Get selected items from the node tree
            var selectedItems = CommonTreeDataGridViewModel.Instance.NodeTreeData.RowSelection?.SelectedItems?.ToList();
            // A null or empty node tree selection leaves the list empty, so nothing is queued.
            if (selectedItems != null && selectedItems.Count > 0) {
                foreach (var item in selectedItems) {
                    // Only collection file rows are taken; other row types are skipped, and so are
                    // rows whose conversion returns null.
                    if (item is Models.NodeTree.CollectionFileItem fileItem) {
                        // Convert to SoundViewModel and add to unified list for processing
                        var soundViewModel = CommonTreeDataGridViewModel.Instance.ConvertCollectionFileToSoundViewModel(fileItem);
                        if (soundViewModel != null) {
                            unifiedSelectedSounds.Add(soundViewModel);
                        }
                    }
                }
            }
        }

        // get the count for the next tag Id for the TagModel
        numTagsTotal = TaglistViewModel.Instance.GetTagCount();

        // unified processing with type checking
        foreach (var item in unifiedSelectedSounds) {
            // TabState is tested again for each item, but it is the same state that filled the
            // list, so every item takes the same branch.
            if (TabState == Model.Enum.TabStateEnum.TAB_RESULTS || 
                TabState == Model.Enum.TabStateEnum.TAB_NODETREE) {
                
                // Handle SoundViewModel (from results view or node tree)
                SoundViewModel selectedSound = item as SoundViewModel;
                
                // The folder comes from decrypting a stored field. On macOS it is the directory of
                // the decrypted path; elsewhere it is the decrypted folder field. Cloud-pack files
                // use the fixed key, and all others use strUserID.
                string dataHeaderFolder = "";
                if (Utils.IsMacOS()) {
                    if (selectedSound.is_cloudpack == Model.Enum.CloudPackType.BHCLOUDFILE) {
                        dataHeaderFolder = Path.GetDirectoryName(Encryption.Decrypt(selectedSound.path, "bh-000"));
                    }
                    else {
                        dataHeaderFolder = Path.GetDirectoryName(Encryption.Decrypt(selectedSound.path, strUserID));
                    }
                }
                else {
                    if (selectedSound.is_cloudpack == Model.Enum.CloudPackType.BHCLOUDFILE) {
                        dataHeaderFolder = Encryption.Decrypt(selectedSound.folder, "bh-000");
                    }
                    else {
                        dataHeaderFolder = Encryption.Decrypt(selectedSound.folder, strUserID);
                    }
                }
                // The full path is decrypted only when Encryption.IsEncrypt says it is encrypted,
                // using the same key choice as the folder.
                string dataHeaderfilepath = selectedSound.GetFullPath();
                if (Encryption.IsEncrypt(dataHeaderfilepath)) {
                    
                    if (selectedSound.is_cloudpack == Model.Enum.CloudPackType.BHCLOUDFILE) {
                        dataHeaderfilepath = Encryption.Decrypt(selectedSound.path, "bh-000");
                    }
                    else {
                        dataHeaderfilepath = Encryption.Decrypt(selectedSound.path, MainWindowViewModel.Instance.strUserID);
                    }   
                }

                // Only for a single selection with an http path: if DetermineLocalCloud returns
                // true for the file name under appDataCloud, that local copy replaces both folder
                // and path. The result is kept in the isLocalCloud field.
                if (dataHeaderfilepath.ToLower().StartsWith("http") && isSingleSelected()) {
                    isLocalCloud = Utils.DetermineLocalCloud(Path.Combine(appDataCloud, selectedSound.filename));
                    if (isLocalCloud) {
                        dataHeaderFolder = appDataCloud;
                        dataHeaderfilepath = Path.Combine(appDataCloud, selectedSound.filename);
                    }
                }
                    
                
                // isSingleSelected is read once and reused for every single-selection field of the
                // TagModel below.
                bool bSingleSelected = isSingleSelected(); // moved here so as not to call it within the condition below
                
                Helper.Utils.DeepLogWrite($"ReadyFilesToSpot: bSingleSelected={bSingleSelected}, mrkInYellowVisible={WaveformViewModel.Instance.mrkInYellowVisible}, zoomed={WaveformViewModel.Instance.zoomed}, StartSec='{InfoStripViewModel.Instance.StartSec}', EndSec='{InfoStripViewModel.Instance.EndSec}', _rangeStart={WaveformViewModel.Instance._rangeStart}, _rangeEnd={WaveformViewModel.Instance._rangeEnd}, _zoomStartBytes={WaveformViewModel.Instance._zoomStartBytes}, _zoomEndBytes={WaveformViewModel.Instance._zoomEndBytes}");

                // Missing values default to 2 channels, 48000 Hz and 16 bits. The tag ids start at
                // GetTagCount; for example, a count of 5 with three selected sounds gives tagIds
                // 5, 6 and 7.
                TagModel sound = new TagModel {
                    id = selectedSound.id.GetValueOrDefault(),
                    tagId = numTagsTotal,
                    sFullPath = dataHeaderfilepath,
                    sFilename = selectedSound.filename,
                    folder = dataHeaderFolder,
                    length = selectedSound.length.GetValueOrDefault(),
                    channels = (int)selectedSound.channels.GetValueOrDefault(2),
                    description = selectedSound.description,
                    category = selectedSound.category,
                    subcategory = selectedSound.subcategory,
                    sample_rate = (int)selectedSound.sample_rate.GetValueOrDefault(48000),
                    bit_depth = (int)selectedSound.bit_depth.GetValueOrDefault(16),
                    comments = selectedSound.comments,
                    sync_point = selectedSound.sync_point.GetValueOrDefault(0),
                    pitch = soundPlayer.Pitch, // Set the pitch in timestretch
                    pitchFx = soundPlayer.PitchFX,
                    speed = soundPlayer.Speed,
                    isChecked = true,
                    // mark in
                    mrkYellowVisible = bSingleSelected 
                        ? WaveformViewModel.Instance.mrkInYellowVisible : false,
                    // zoom in or out
                    isZoomed = bSingleSelected 
                        ? WaveformViewModel.Instance.zoomed : false,
                    // start and end bytes
                    zoomStartBytes = WaveformViewModel.Instance.mrkInYellowVisible 
                        ? WaveformViewModel.Instance._rangeStart 
                        : WaveformViewModel.Instance._zoomStartBytes,
                    zoomEndBytes = WaveformViewModel.Instance.mrkInYellowVisible 
                        ? WaveformViewModel.Instance._rangeEnd 
                        : WaveformViewModel.Instance._zoomEndBytes,
                    // start and end times
                    startSec = bSingleSelected 
                        ? (InfoStripViewModel.Instance.StartSec == "" ? 0 : 
                          Utils.ConvertStringToRangeTime(InfoStripViewModel.Instance.StartSec)) : 0,
                    endSec = bSingleSelected 
                        ? (InfoStripViewModel.Instance.EndSec == "" ? 0 : 
                          Utils.ConvertStringToRangeTime(InfoStripViewModel.Instance.EndSec)) : 0
                    };
                
                // The mark and zoom flags and the start and end seconds are kept only for a single
                // selection. The byte range, however, follows mrkInYellowVisible for any
                // selection: the marked range when the mark is visible, otherwise the zoom range.
                // An empty StartSec or EndSec string becomes 0.
                numTagsTotal += 1; // increment the tag count for the next tag Id in the Tag collection view
                filesToReferenceForSpot.Enqueue(sound);
                filesToSpot.Enqueue(dataHeaderfilepath);
                descriptionsToSpot.Enqueue(selectedSound.description);
                commentsToSpot.Enqueue(selectedSound.comments);
                // The queued sync point is 0, even though the TagModel above keeps the sound's own
                // sync_point.
                syncPointToSpot.Enqueue(0);
                channelsToSpot.Enqueue((int)selectedSound.channels.GetValueOrDefault(2));
                sampleRateToSpot.Enqueue(GetTransferSampleRate((int)selectedSound.sample_rate.GetValueOrDefault(48000)));
                NodeTreeViewModel.Instance.AddXferHistory(sound);
            } 
            else if (TabState == Model.Enum.TabStateEnum.TAB_TAGLIST) {
                
                // queue up what we want to spot from anywhere
                TagViewModel tag = item as TagViewModel;
                // The counter advances here too, but taglist items keep the tagId their TagModel
                // already has.
                numTagsTotal += 1; // increment the tag count for the next tag Id in the Tag collection view
                // The existing TagModel object is queued rather than a copy.
                filesToReferenceForSpot.Enqueue(tag.TagModel);
                filesToSpot.Enqueue(tag.TagModel.sFullPath);
                descriptionsToSpot.Enqueue(tag.TagModel.description);
                commentsToSpot.Enqueue(tag.TagModel.comments);
                syncPointToSpot.Enqueue(0);
                channelsToSpot.Enqueue(tag.TagModel.channels);
                sampleRateToSpot.Enqueue(GetTransferSampleRate(tag.TagModel.sample_rate));
                tag.IsChecked = true; // prevent duplicate spotting
                NodeTreeViewModel.Instance.AddXferHistory(tag.TagModel);;
            }
        }
    }

   /// <summary>
   /// Only filesToSpot is drained; the other six queues keep their entries. A transfer counts as
   /// done when ImportAudio returns null or an empty string. For example, 3 queued files with one
   /// error show "2 Files Xfer'd", while a single queued file shows "File Xfer'd" only when it
   /// was transferred. The method returns false when queued files were given and none went.
   /// </summary>
   public bool XferToProTools() {
        // The total is taken before the loop, because the loop empties filesToSpot.
        int iTotalCount = filesToSpot.Count;
        int iTotalCountXfered = 0;
        while (filesToSpot.Count > 0) {
            string sFilePathSpot = filesToSpot.Dequeue();
            string resultErr = ProToolsSDK.ImportAudio(sFilePathSpot, 0);
            // A failure on one file is only left out of the count; the loop goes on with the rest.
            if (string.IsNullOrEmpty(resultErr)) {
                iTotalCountXfered += 1;
            }
        }
            
        // In force-reference mode the mark says the reference transfer is complete, whatever the
        // count.
        if (isForceRef) {
            Utils.SetMark("XFER Ref Complete", true);
        }
        else {
            if (iTotalCount == 1 && iTotalCountXfered == 1) {
                Utils.SetMark("File Xfer'd", true);
            }
            else {
                Utils.SetMark(iTotalCountXfered.ToString() + " Files Xfer'd", true);
            }
        }
        // An empty queue returns true: with 0 queued files, iTotalCount is 0.
        return iTotalCountXfered > 0 || iTotalCount == 0;
    }

    /// <summary>
    /// The target is read again from the running check. Process names are lower-cased: "reaper",
    /// "protools", "logic pro" and "adobe premiere pro" must match exactly, while "cubase",
    /// "nuendo", "mediacomposer" and "resolve" match as substrings. Failing branches reset
    /// IsSpotting and return without BringToForeground. Other paths reach BringToForeground with
    /// IsSpotting still true, which forces focus, and reset it afterwards.
    /// </summary>
    private void SpotToTargetApp() {
        Helper.Utils.DeepLogWrite("SpotToTargetApp: START  >>>>>>>>>>>>>");
        var app = GetTargetApp(CheckTargetAppRunning());
        IsSpotting = true;

        // *************> send to REAPER <*************
        if (app.sTargetAppProc.ToLower().CompareTo("reaper") == 0) {

            Helper.Utils.DeepLogWrite("SpotToReaper: 03");

            // check if Reaper running and RPI jesusonic read thread fifo exists.
            bool isReaperPluginRunning = IsReaperPluginAvaiable();
            // If the plugin is missing, IsSpotting is cleared and this window takes focus before
            // the warning, so nothing is sent.
            if (!isReaperPluginRunning) {
                IsSpotting = false;
                Focus();
                Utils.ShowMessage(LogEventType.Warning, "RPI Plugin NOT Running:", 
                    "We can't find the REAPER RPI plugin.\r\nYRun the Full Installer and choose the RPI option if you haven't installed it yet.");
                return;
            }

            Helper.Utils.DeepLogWrite("SpotToReaper: 04");
            // The integer passed to IsProgramRunning and CheckAutomation names the target app.
            // These are the same numbers BringToForeground uses: 0, 1, 2, 3 and 4 for the apps
            // noted beside each call.
            int iApp = Permission.Permission.IsProgramRunning(0); // reaper
            Permission.Permission.CheckAutomation(0, iApp);
                                    
            Helper.Utils.DeepLogWrite("SpotToReaper: 05");
            SpotReaper();
        }
        // *************> send to CUBASE/NUENDO <*************
        else if (app.sTargetAppProc.ToLower().Contains("cubase") || app.sTargetAppProc.ToLower().Contains("nuendo")) {
            
            Helper.Utils.DeepLogWrite("SpotToCubase: 03");

            // "cubase" is tested first, so a name holding both words takes the "cubase" permission
            // path. Both paths then call SpotNuendo.
            if (app.sTargetAppProc.ToLower().Contains("cubase")) {
                Helper.Utils.DeepLogWrite("SpotToCubase: 04");

                int cubaseBundleId = Permission.Permission.IsProgramRunning(2); // cubase
                Permission.Permission.CheckAutomation(2, cubaseBundleId);            
                Helper.Utils.DeepLogWrite("SpotToCubase: 05");
            }
            else { // its nuendo
                Helper.Utils.DeepLogWrite("SpotToNuendo: 04");
                
                int nuendoBundleId = Permission.Permission.IsProgramRunning(1); // nuendo
                Permission.Permission.CheckAutomation(1, nuendoBundleId);            
                Helper.Utils.DeepLogWrite("SpotToNuendo: 05");
            }    
            SpotNuendo();
        }
        // *************> send to PROTOOLS <*************
        else if (app.sTargetAppProc.ToLower().CompareTo("protools") == 0) {
                                
            Helper.Utils.DeepLogWrite("SpotToTargetApp(PT): 01");

            // pro tools can only handle bwav so check
            if (TransferOptionViewModel.Instance.IdxFileFormat != 0) {
                Helper.Utils.DeepLogWrite("SpotToTargetApp(PT): 01B");
                IsSpotting = false;
                Utils.ShowMessage(LogEventType.Error, 
                                "Pro Tools Spot to Track Error:",
                                "Pro Tools can NOT accept FLAC files when Spotting.  Please change your transfer file format to BWAV.");
                return;
            }

            Helper.Utils.DeepLogWrite("SpotToTargetApp(PT): 02");
            int ptBundleId = Permission.Permission.IsProgramRunning(3); // pro tools
            Permission.Permission.CheckAutomation(3, ptBundleId);
            Helper.Utils.DeepLogWrite("SpotToTargetApp(PT): 03");
            // A failed version check clears IsSpotting and returns with no message from this
            // method.
            if (!TargetAppsOptionViewModel.Instance.CheckProToolsVersion()) {
                IsSpotting = false;
                return;
            }

            // The editor is raised before SpotProTools and again after the branches.
            BringToForeground();

            Helper.Utils.DeepLogWrite("SpotToTargetApp(PT): 04");
            SpotProTools();
            Helper.Utils.DeepLogWrite("SpotToTargetApp(PT): 05 - End <<<<<<");
        }
        // *************> send to LOGICPRO <*************
        else if (app.sTargetAppProc.ToLower().CompareTo("logic pro") == 0) {
            int logicProBundleId = Permission.Permission.IsProgramRunning(4); // logic pro
            Permission.Permission.CheckAutomation(4, logicProBundleId);
            SpotLogic();
        }
        // =========================================
        // *******> Send to PREMIERE PRO <*********
        // =========================================
        else if (app.sTargetAppProc.ToLower().CompareTo("adobe premiere pro") == 0) {
            // This branch makes no permission or automation check before spotting.
            SpotPPro();
        }
        // *******> Send to MEDIA COMPOSER <*********
        else if (app.sTargetAppProc.ToLower().Contains("mediacomposer")) {
            // The "mediacomposer" target only shows a status mark; nothing is sent.
            Utils.SetMark("Not Available yet for M.C.", true);
            IsSpotting = false;
            return;
        }
        // *******> Send to DaVinci Resolve <*********
        else if (app.sTargetAppProc.ToLower().Contains("resolve")) {
            SpotResolve();
        }

        // A name that matched no branch also arrives here, having spotted nothing.
        BringToForeground();
        
        Helper.Utils.DeepLogWrite("SpotToTargetApp(ALL): - End <<<<<<");
        IsSpotting = false;
    }

    public void BringToForegroundMe() {
    }

    /// <summary>
    /// Works in two stages. First, when the primary DAW index is 0, or there is no target, or its
    /// name is "none", a user-chosen app from the options is raised if one is enabled and set. Then
    /// the primary target is raised, if focus is enabled.
    /// </summary>
    public void BringToForeground()
    {
        
        // this is the default host app which we'll try to set
        var app = GetTargetApp(CheckTargetAppRunning());

        // check to see if target should be forced to the foreground.
        if (Models.elvezoOptions.Instance.TargetAppsOption.IdxPrimaryDAW == 0 || 
            app == null || app.sTargetAppProc == "none") {
            if (Models.elvezoOptions.Instance.TargetAppsOption.IsEnableDnDApp) {

                string dndPath = Models.elvezoOptions.Instance.TargetAppsOption.DnDApplicationPath;
                // The literal "(not set)" counts as an unset path, the same as an empty one.
                if (dndPath.Length > 0 && dndPath != "(not set)") {
                    // The file name is taken without its extension and lower-cased, so it can be
                    // matched against app keywords.
                    string dndPathTitle = System.IO.Path.GetFileNameWithoutExtension(dndPath).ToLower();
                                        
                    Helper.Utils.DeepLogWrite("Bring to Foreground: 02");

                    // we know the path of the human selected bring to foreground program
                    // however we need to figure out how to convert this to the processid to 
                    // fire up the right app.  Let's try doing some matching on the title

                    int eTargetAppBundleId = -1;
                    Helper.Utils.DeepLogWrite("Bring to Foreground ----- Title Equals: " + dndPathTitle);

                    // Keywords are tried in order, and the first hit wins. For example, a path
                    // ending in "Pro Tools.app" gives "pro tools", which contains "tools" and maps
                    // to 3.
                    if (dndPathTitle.ToLower().Contains("reaper")) {
                        eTargetAppBundleId = 0; // reaper
                    } else if (dndPathTitle.ToLower().Contains("cubase")) {
                        eTargetAppBundleId = 2; // cubase
                    } else if (dndPathTitle.ToLower().Contains("nuendo")) {
                        eTargetAppBundleId = 1; // nuendo
                    } else if (dndPathTitle.ToLower().Contains("tools")) {
                        eTargetAppBundleId = 3; // pro tools
                    } else if (dndPathTitle.ToLower().Contains("premiere")) {
                        eTargetAppBundleId = 5; // premiere
                    } else if (dndPathTitle.ToLower().Contains("logic pro")) {           
                        eTargetAppBundleId = 4; // logic pro
                    } else if (dndPathTitle.ToLower().Contains("resolve")) {
                        eTargetAppBundleId = 7; // resolve
                    }

                    Helper.Utils.DeepLogWrite("Bring to Foreground: 03");
                    if (eTargetAppBundleId >= 0)
                        Permission.Permission.BringToFront(eTargetAppBundleId);
                    else {
                    
                        (string bundleId, string bundleName) dndValues = GetBundleIdFromInfoPlist(dndPath);
                        Helper.Utils.DeepLogWrite("dndPath: " + dndPath);
                        Helper.Utils.DeepLogWrite("bundleName: " + dndValues.bundleName);
                        if (dndValues.bundleName.Length > 0)
                            Permission.Permission.BringToFront(dndValues.bundleName);
                    }
                    Helper.Utils.DeepLogWrite("Bring to Foreground: 04");
                }
            }
        }        
        
        Helper.Utils.DeepLogWrite("Bring to Foreground: 05");
        // Focus follows the option, but a last special key of either Shift turns it off.
        // IsSpotting then overrides both, so a spot always raises the target.
        bool focusEnabled = Models.elvezoOptions.Instance.TargetAppsOption.IsBringToForeground;
        
        if (Utils.LastSpecialKeyDown == Key.LeftShift || Utils.LastSpecialKeyDown == Key.RightShift) {
            focusEnabled = false;
        }

        // force focus switch if we're in IsSpotting mode
        if (IsSpotting) {
            focusEnabled = true;
        }

        // With no target, only the first stage above has run.
        if (app == null) return;
                
        // lets switch the primary app's foreground 
        if (!focusEnabled) return;  
        
        // The mapping matches the first stage, but the pro tools test here uses "protools" rather
        // than "tools". Resolve gets no number and is raised by a script instead.
        int eTheadId = -1;
        if (app.sTargetAppProc.ToLower().Contains("reaper")) {
            eTheadId = 0; // reaper
        } else if (app.sTargetAppProc.ToLower().Contains("cubase")) {
            eTheadId = 2; // cubase
        } else if (app.sTargetAppProc.ToLower().Contains("nuendo")) {
            eTheadId = 1; // nuendo
        } else if (app.sTargetAppProc.ToLower().Contains("protools")) {
            eTheadId = 3; // pro tools
        } else if (app.sTargetAppProc.ToLower().Contains("premiere")) {
            eTheadId = 5; // premiere
        } else if (app.sTargetAppProc.ToLower().Contains("logic pro")) {           
            eTheadId = 4; // logic pro
        } else if (app.sTargetAppProc.ToLower().Contains("resolve")) {           
            // The script runs only if some process name contains "resolve", ignoring case.
            try {
                var resolveProcess = Process.GetProcesses()
                    .FirstOrDefault(p => p.ProcessName.Contains("resolve", StringComparison.OrdinalIgnoreCase));
                    
                if (resolveProcess != null) {
                    // Recommended AppleScript for macOS
                    string appleScript = @"tell application \" + "\"" +  @"DaVinci Resolve\" + "\"" +  " to activate";
                    
                    using (var activateScript = new Process())
                    {
                        activateScript.StartInfo.FileName = "/usr/bin/osascript";
                        activateScript.StartInfo.Arguments = $"-e \"{appleScript}\"";
                        activateScript.StartInfo.UseShellExecute = false;
                        activateScript.StartInfo.RedirectStandardOutput = true;
                        activateScript.StartInfo.RedirectStandardError = true;
                        
                        activateScript.Start();
                        // The exit code and any output or error text are written to the deep log
                        // after the script exits.
                        activateScript.WaitForExit();
                        
                        // Optionally capture output/errors for debugging
                        string output = activateScript.StandardOutput.ReadToEnd().Trim();
                        string error = activateScript.StandardError.ReadToEnd().Trim();
                        
                        Helper.Utils.DeepLogWrite($"AppleScript execution - Exit Code: {activateScript.ExitCode}");
                        if (!string.IsNullOrEmpty(output)) Helper.Utils.DeepLogWrite("Output: " + output);
                        if (!string.IsNullOrEmpty(error)) Helper.Utils.DeepLogWrite("Error: " + error);
                    }
                }
                else {
                    Helper.Utils.DeepLogWrite("Could not find running Resolve process");
                }
            }
            catch (Exception ex) {
                // Errors are only logged. eTheadId stays -1, so the step below raises nothing for
                // this target.
                Helper.Utils.DeepLogWrite("Error activating Resolve: " + ex.Message);
            }
        }
        
        // A negative value means no matching target, so BringToFront is not called.
        if (eTheadId >= 0) {
            Permission.Permission.BringToFront(eTheadId);
        }
        
        Helper.Utils.DeepLogWrite("Bring to Foreground: END <<<<<<<<<");
    }

}

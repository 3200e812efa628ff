/*
 * Queues sounds from the library, taglist or node tree and hands them to whichever external target
 * app is found running. This partial also checks feed version strings, prunes the stored version
 * whitelist and filters news items by edition. SpotToTrack and XferToPool share one flow: clear
 * the queues, defer if a download is in progress, resolve the running app with
 * CheckTargetAppRunning, then either copy files first with a callback or, when isForceRef is set,
 * fill the queues at once. The seven parallel queues (files, references, descriptions, comments,
 * sync points, channels, sample rates) are always filled together, one entry per sound, so their
 * positions stay aligned.
 */
using Avalonia.Threading;
using elvezo.Controllers;
using elvezo.Helper;
using elvezo.License.LicensingUI;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.NodeTree;
using elvezo.ViewModels.Options;
using elvezo.ViewModels.Tools;
using elvezo.Views.Documents;
using FluentAvalonia.UI.Controls;
using Microsoft.Win32;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reactive;
using System.Text;
using System.Text.RegularExpressions;
using WaveFormRenderer;

namespace elvezo.ViewModels
{
    public partial class MainWindowViewModel : ReactiveObject
    {
        /// <summary>
        /// Returns true only when the first "NNNN.x.y" pattern in input is later than GetVersion();
        /// sVersion receives the whole matched text, or stays "" when nothing matches or the
        /// current version cannot be parsed.
        /// </summary>
        public bool FindVersions(string input, out string sVersion)
        {
            bool isNewer = false;
            sVersion = "";
            try
            {
                // GetVersion() must yield at least three dot-separated integers; fewer parts or a
                // non-numeric part throws, which the catch turns into false.
                string currentVersion = GetVersion();
                int currentMajor = Convert.ToInt32(currentVersion.Split('.')[0]);
                int currentMinor = Convert.ToInt32(currentVersion.Split('.')[1]);
                int currentBuild = Convert.ToInt32(currentVersion.Split('.')[2]);

                // The first group needs exactly four digits, but the other two use \d*, so
                // "2024..3" matches with an empty minor part, and Convert.ToInt32("") then throws.
                string pattern = @"(\d\d\d\d)\.(\d*)\.(\d*)";
                Match match = Regex.Match(input, pattern, RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    Console.WriteLine("Found '{0}' at position {1}.", match.Value, match.Index);
                    // Group 0 is the whole match, so sVersion gets the full "major.minor.build"
                    // text, while groups 1 to 3 hold the separate parts.
                    string foundVersion = match.Groups[0].Value;
                    sVersion = foundVersion;
                    int major = Convert.ToInt32(match.Groups[1].Value);
                    int minor = Convert.ToInt32(match.Groups[2].Value);
                    int build = Convert.ToInt32(match.Groups[3].Value);

                    // Each later part counts only if the earlier parts are not lower. With current
                    // 2024.3.5, found 2024.4.0 is newer through the minor part, 2023.9.0 is not
                    // (major lower), and 2024.2.9 is not (the build is higher but minor 2 < 3); an
                    // equal version gives false.
                    if (major > currentMajor)
                        isNewer = true;
                    if (minor > currentMinor && major >= currentMajor)
                        isNewer = true;
                    if (build > currentBuild && major >= currentMajor && minor >= currentMinor)
                        isNewer = true;
                }
                else
                {
                    isNewer = false;
                }
            }
            catch (Exception)
            {
                // Reached on any parse failure; sVersion keeps whatever was assigned before the
                // throw, so a matched but unparsable version can come back with a non-empty
                // sVersion and a false result.
                isNewer = false;
            }
            return isNewer;
        }

        /// <summary>
        /// Rewrites the comma-separated whitelist so that only entries containing the current year
        /// as a substring remain, each followed by a comma. For "A,B" where only B contains the
        /// year, the result is "B,"; if no entry matches, the whitelist becomes an empty string.
        /// </summary>
        private void removeOldVersionValue()
        {
            var options = Models.elvezoOptions.Instance;
            string currentYear = DateTime.Now.Year.ToString();
            // RemoveEmptyEntries drops the blank piece after the trailing comma this method
            // writes, so running it repeatedly does not build up empty entries.
            string[] versions = options.MainOption.strRSSversionWhiteList.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            StringBuilder sb = new StringBuilder();
            foreach (string version in versions)
            {
                if (version.Contains(currentYear))
                {
                    sb.Append(version);
                    sb.Append(",");
                }
            }
            options.MainOption.strRSSversionWhiteList = sb.ToString();
        }

        /// <summary>
        /// Adds an RSSItem to Children unless the display title marks it for a different edition.
        /// Titles beginning with "stand" (any case) show only for Standard or Lite, titles
        /// beginning with "lite" show only for Lite, and every other title is always shown.
        /// </summary>
        private void AddNewsItem(int p_nIdx, string p_strID, string originalTitle, string title, string desc, bool p_bIsRead, string link = "")
        {
            bool isVisible = true;
            // The visibility test uses title, not originalTitle; both are still passed through
            // unchanged to the RSSItem.
            if (title.ToLower().StartsWith("stand"))
            {
                if (Instance.Version == VersionControl.Standard || Instance.Version == VersionControl.Lite)
                    isVisible = true;
                else
                    isVisible = false;
            }
            else if (title.ToLower().StartsWith("lite"))
            {
                if (Instance.Version == VersionControl.Lite)
                    isVisible = true;
                else
                    isVisible = false;
            }

            if (isVisible)
            {
                Children.Add(new RSSItem(p_nIdx, p_strID, originalTitle, title, desc, p_bIsRead, link));
            }
        }

        /// <summary>
        /// Sends the current selection to the target app's pool or bin. Depending on isForceRef it
        /// either copies the files first and calls XferToTargetApp from the copy callback, or sends
        /// at once; tabs other than library, taglist and node tree do nothing after the checks.
        /// </summary>
        private void XferToPool(bool isTagList)
        {
            ClearAllQueues();
            Permission.Permission.CheckAccessibility(true);
            // While a download runs, the request is only recorded in postDLCmd as "X" for later
            // replay and nothing is sent now.
            if (isDownloading)
            {
                Utils.SetMark("Waiting to Xfer ...");
                postDLCmd = "X";
                return;
            }

            soundPlayer.Stop();
            Utils.SetMark("");

            // CheckTargetAppRunning(true) shows its own message when no app is set or running, so
            // returning here needs no further feedback.
            if (CheckTargetAppRunning(true) == -1)
                return;

            if (TabState == TabStateEnum.TAB_LIBRARY)
            {
                ResultsViewModel.Instance.DimRecords();
            }

            if (TabState == TabStateEnum.TAB_LIBRARY || TabState == TabStateEnum.TAB_TAGLIST)
            {
                filesDrag.Clear();
                // Without force-reference mode the files are copied first, and XferToTargetApp
                // runs only from the completion callback.
                if (!isForceRef)
                {
                    CopyFile(null, () => { XferToTargetApp(); }, isTagList);
                    return;
                }
                // In force-reference mode a taglist send queues every unchecked tag entry here;
                // XferToTargetApp then also calls ReadyFilesToSpot, which on the taglist tab skips
                // items whose IsChecked flag is already set.
                if (isTagList)
                {
                    ReadyFilesToSpotFromTag();
                }
                XferToTargetApp();
                return;
            }

            if (TabState == TabStateEnum.TAB_NODETREE)
            {
                filesDrag.Clear();
                if (!isForceRef)
                {
                    CopyFileForNodeTree(() => { XferToTargetApp(); });
                    return;
                }
                XferToTargetApp();
            }
        }

        /// <summary>
        /// Picks the transfer routine from the process name of the running target app; the queues
        /// must already be filled, or be filled here in force-reference mode.
        /// </summary>
        private void XferToTargetApp()
        {
            // CheckTargetAppRunning() without messages returns 0, 1 or -1, and that index selects
            // which configured target app record is used.
            var pTargetApp = GetTargetApp(CheckTargetAppRunning());
            if (pTargetApp == null || pTargetApp.sTargetAppProc == "")
            {
                Utils.ShowMessage(LogEventType.MESSAGE_INFO,
                                  "No Target App Selected:",
                                  "Choose one now on the Options/Target Apps page.");
                return;
            }

            // Only force-reference mode fills the queues here; in copy mode the copy step that
            // invoked this method as its callback has already done so.
            if (isForceRef)
            {
                ReadyFilesToSpot();
            }

            // Names are compared in lower case, some exactly and some by substring, and the first
            // matching branch wins; any unmatched name still reaches the final BringToForeground.
            if (pTargetApp.sTargetAppProc.ToLower().CompareTo("reaper") == 0)
            {
                Utils.DeepLogWrite("XferToReaper: 03");
                // If the plugin check fails, this window is focused before the warning so the
                // message is visible, and no transfer is attempted.
                if (!IsReaperPluginAvaiable())
                {
                    Focus();
                    Utils.ShowMessage(LogEventType.MESSAGE_WARN,
                                      "RPI Plugin NOT Running!",
                                      "We can't find the REAPER RPI plugin!!\r\nYRun the Full Installer and choose the RPI option if you haven't installed it yet.");
                    return;
                }
                IsXfering = true;
                Utils.DeepLogWrite("XferToReaper: 04");
                int nRunning = Permission.Permission.IsProgramRunning(0, false);
                Permission.Permission.CheckAutomation(0, nRunning, false);
                Utils.DeepLogWrite("XferToReaper: 05");
                XferToReaper();
            }
            else if (pTargetApp.sTargetAppProc.ToLower().Contains("cubase") || pTargetApp.sTargetAppProc.ToLower().Contains("nuendo"))
            {
                // Both names in this branch end in XferToNuendo; they differ only in the index
                // passed to the permission checks.
                Utils.DeepLogWrite("XferToCubase: 03");
                IsXfering = true;
                // "cubase" is tested before the other name, so a process name containing both
                // takes the first index.
                if (pTargetApp.sTargetAppProc.ToLower().Contains("cubase"))
                {
                    Utils.DeepLogWrite("XferToCubase: 04");
                    int nRunning = Permission.Permission.IsProgramRunning(2, false);
                    Permission.Permission.CheckAutomation(2, nRunning, false);
                    Utils.DeepLogWrite("XferToCubase: 05");
                }
                else
                {
                    Utils.DeepLogWrite("XferToNuendo: 04");
                    int nRunning = Permission.Permission.IsProgramRunning(1, false);
                    Permission.Permission.CheckAutomation(1, nRunning, false);
                    Utils.DeepLogWrite("XferToNuendo: 05");
                }
                XferToNuendo();
            }
            else if (pTargetApp.sTargetAppProc.ToLower().CompareTo("protools") == 0)
            {
                // Only file format index 0 is accepted for this app; any other format index shows
                // the message and aborts before IsXfering is set.
                if (TransferOptionViewModel.Instance.IdxFileFormat != 0)
                {
                    Utils.ShowMessage(LogEventType.MESSAGE_INFO,
                                      "Pro Tools Xfer to Bin:",
                                      "Pro Tools can NOT accept FLAC files when Xferring.  Please change your transfer file format to BWAV.");
                    return;
                }
                IsXfering = true;
                int nRunning = Permission.Permission.IsProgramRunning(3, false);
                Permission.Permission.CheckAutomation(3, nRunning, false);
                BringToForeground();
                SpotProTools();
            }
            else if (pTargetApp.sTargetAppProc.ToLower().CompareTo("logic pro") == 0)
            {
                IsXfering = true;
                int nRunning = Permission.Permission.IsProgramRunning(4, false);
                Permission.Permission.CheckAutomation(4, nRunning, false);
                SpotLogic();
            }
            else if (pTargetApp.sTargetAppProc.ToLower().CompareTo("adobe premiere pro") == 0)
            {
                IsXfering = true;
                XferPPro();
            }
            else if (pTargetApp.sTargetAppProc.ToLower().Contains("mediacomposer"))
            {
                Utils.SetMark("Not Available yet for M.C.");
                return;
            }
            else if (pTargetApp.sTargetAppProc.ToLower().Contains("resolve"))
            {
                // This branch manages IsXfering itself and returns early, bringing this window
                // forward only when the transfer reports success.
                IsXfering = true;
                bool isDone = XferToDaVinciResolve();
                IsXfering = false;
                if (isDone)
                    BringToForeground();
                return;
            }

            // Every branch that does not return reaches here, so IsXfering is true only while the
            // synchronous call inside the branch runs.
            BringToForeground();
            IsXfering = false;
        }

        /// <summary>
        /// Returns 0 when the primary target app runs, 1 when only the secondary runs, and -1
        /// otherwise; the primary wins when both run. It also updates the shared running state and
        /// icon in TargetAppsOptionViewModel, and shows messages and changes the options icon only
        /// when isShowMsg is true.
        /// </summary>
        public int CheckTargetAppRunning(bool isShowMsg = false)
        {
            int nResult = -1;
            var primaryApp = GetTargetApp(0);
            var secondaryApp = GetTargetApp(1);

            // The icon is cleared first so that a failed check leaves no stale icon; success sets
            // it again below.
            if (OptionsView.Instance != null && isShowMsg)
            {
                OptionsView.Instance.ChangeTargetAppIcon("");
                Utils.DeepLogWrite("CheckTargetAppRunning(): Cleared target app icon");
            }

            // A primary of "none" returns -1 at once, without looking at the secondary app.
            if (primaryApp.sTargetAppProc == "none")
            {
                if (isShowMsg)
                {
                    Utils.DeepLogWrite("CheckTargetAppRunning(): No primary target app selected");
                    Utils.ShowMessage(LogEventType.MESSAGE_INFO,
                                      "No Target App Selected:",
                                      "Choose one now on the Options/Target Apps page.");
                }
                return nResult;
            }

            bool isPrimaryRunning = IsTargetAppRunning(0);
            bool isSecondaryRunning = IsTargetAppRunning(1);
            // With neither app running, the project and target details shown in the options are
            // reset before the message and the -1 result.
            if (!isPrimaryRunning && !isSecondaryRunning)
            {
                TargetAppsOptionViewModel.Instance.CurrentTargetName = "";
                TargetAppsOptionViewModel.Instance.CurrentProjectName = "(none)";
                TargetAppsOptionViewModel.Instance.CurrentProjectPath = null;
                TargetAppsOptionViewModel.Instance.IsRunningTargetApp = false;
                IsRunningTargetApp = false;

                // When only the primary is configured the message names it; otherwise the generic
                // no-running-app message is shown.
                if (primaryApp.sTargetAppProc != "none" && secondaryApp.sTargetAppProc == "none")
                {
                    if (isShowMsg)
                        Utils.ShowMessage(LogEventType.MESSAGE_INFO,
                                          primaryApp.Title + " doesn't appear to be Running:",
                                          "Make sure it's currently launched and activated.");
                }
                else if (primaryApp.sTargetAppProc == "none" && secondaryApp.sTargetAppProc != "none")
                {
                    if (isShowMsg)
                        Utils.ShowMessage(LogEventType.MESSAGE_INFO,
                                          secondaryApp.Title + " doesn't appear to be Running:",
                                          "Make sure it's currently launched and activated.");
                }
                else if (isShowMsg)
                {
                    Utils.ShowMessage(LogEventType.MESSAGE_INFO,
                                      "No Running Target App:",
                                      "No set Target App seems to be running.  Choose one now on the Options/Target Apps page or Launch one of the selected DAWs.");
                }
                return nResult;
            }

            // These warnings are informational only; the running app is still reported below and
            // the result is not changed.
            if (isPrimaryRunning && primaryApp.sTargetAppProc.ToLower().Contains("avidmediacomposer") && isShowMsg)
            {
                Utils.ShowMessage(LogEventType.MESSAGE_INFO,
                                  "Media Composer Problem:",
                                  "Avid does not support 'Spot to Track' cuz they don't have an API to do so.  Use Drag and Drop instead with M.C. ;-)");
            }
            if (isSecondaryRunning && secondaryApp.sTargetAppProc.ToLower().Contains("avidmediacomposer") && isShowMsg)
            {
                Utils.ShowMessage(LogEventType.MESSAGE_INFO,
                                  "Media Composer Problem:",
                                  "Avid does not support 'Spot to Track' cuz they don't have an API to do so.  Use Drag and Drop instead with M.C. ;-)");
            }

            // The primary takes precedence, so when both apps run the secondary's icon is never
            // applied.
            if (isPrimaryRunning)
            {
                if (OptionsView.Instance != null && isShowMsg)
                    OptionsView.Instance.ChangeTargetAppIcon(primaryApp.Icon);
                TargetAppsOptionViewModel.Instance.IsRunningTargetApp = true;
                TargetAppsOptionViewModel.Instance.SelectedIcon = primaryApp.Icon;
                nResult = 0;
            }
            else if (isSecondaryRunning)
            {
                if (OptionsView.Instance != null && isShowMsg)
                    OptionsView.Instance.ChangeTargetAppIcon(secondaryApp.Icon);
                TargetAppsOptionViewModel.Instance.SelectedIcon = secondaryApp.Icon;
                TargetAppsOptionViewModel.Instance.IsRunningTargetApp = true;
                nResult = 1;
            }
            // Reached only when at least one app runs, so this flag and nResult of 0 or 1 always
            // agree.
            IsRunningTargetApp = true;
            return nResult;
        }

        /// <summary>
        /// Taglist variant of spotting. Unlike SpotToTrack, during a download it stops waiting
        /// instead of only deferring: it pauses playback, clears isDownloading, interrupts the
        /// cloud progress thread, hides the cloud controls and replays postDLCmd right away.
        /// </summary>
        private void SpotToTrackFromTag()
        {
            ClearAllQueues();
            Permission.Permission.CheckAccessibility(true);
            if (isDownloading)
            {
                Utils.SetMark("Waiting to Spot ...");
                postDLCmd = "Shift + S";
                soundPlayer.Pause();
                isDownloading = false;
                // The thread reference is dropped after Interrupt, so a later download starts with
                // a fresh thread.
                if (cloudProgressThread != null && cloudProgressThread.IsAlive)
                {
                    cloudProgressThread.Interrupt();
                    cloudProgressThread = null;
                }
                ShowCloudControls(false);
                PostDLCmd();
                return;
            }
            SpotToTrack(true);
        }

        /// <summary>
        /// Same download handling as SpotToTrackFromTag, but it records "Shift + X" and continues
        /// into XferToPool(true).
        /// </summary>
        private void XferToPoolFromTag()
        {
            ClearAllQueues();
            Permission.Permission.CheckAccessibility(true);
            if (isDownloading)
            {
                Utils.SetMark("Waiting to Xfer ...");
                postDLCmd = "Shift + X";
                soundPlayer.Pause();
                isDownloading = false;
                if (cloudProgressThread != null && cloudProgressThread.IsAlive)
                {
                    cloudProgressThread.Interrupt();
                    cloudProgressThread = null;
                }
                ShowCloudControls(false);
                PostDLCmd();
                return;
            }
            XferToPool(true);
        }

        /// <summary>
        /// Places the selected sounds on a track in the running target app, using
        /// copy-then-callback or force-reference mode just as XferToPool does. When no app is
        /// running it writes diagnostic logging and returns.
        /// </summary>
        private void SpotToTrack(bool isTaglist)
        {
            Utils.DeepLogWrite($"SpotToTrack(): START with isTaglist={isTaglist} >>>>>>>>>>>>>");

            ClearAllQueues();
            Permission.Permission.CheckAccessibility(true);
            if (isDownloading)
            {
                Utils.SetMark("Waiting to Spot ...");
                postDLCmd = "S";
                return;
            }
            	
            soundPlayer.Stop();
            Utils.SetMark("");
            
            // The diagnostic listing only writes to the deep log; it never changes the result, and
            // the method always returns after it.
            if (CheckTargetAppRunning(true) == -1)
            {
                Utils.DeepLogWrite("SpotToTrack(): No target app running, aborting");

                try
                {
                    string[] keywords =
                    {
                        "logic pro",
                        "reap",
                        "protools",
                        "nuendo",
                        "cubase",
                        "prem",
                        "pro",
                        "tools",
                        "davinci",
                        "resolve",
                        "avid",
                        "mediacomposer"
                    };

                    Utils.DeepLogWrite("Currently Running Possible Supported DAW Applications:");
                    var processes = Process.GetProcesses();
                    try
                    {
                        foreach (var proc in processes.OrderBy(p => p.ProcessName))
                        {
                            if (!string.IsNullOrEmpty(proc.ProcessName))
                            {
                                string processNameLower = proc.ProcessName.ToLower();
                                bool isMatch = keywords.Any(w => processNameLower.Contains(w));
                                // Only processes whose lower-case name contains a keyword and
                                // whose main module path contains ".app" are logged; the
                                // null-conditional skips a null MainModule.
                                if (isMatch && proc.MainModule?.FileName.Contains(".app") == true)
                                {
                                    Utils.DeepLogWrite($"- {proc.ProcessName} (PID: {proc.Id})");
                                }
                            }
                        }
                    }
                    finally
                    {
                        // Every Process object from GetProcesses is disposed even if reading one
                        // of them throws; such an exception then reaches the outer catch and ends
                        // the listing early.
                        foreach (var proc in processes)
                            proc.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    Utils.DeepLogWrite("Error while logging processes: " + ex.Message);
                }
                return;
            }

            if (TabState == TabStateEnum.TAB_LIBRARY)
            {
                ResultsViewModel.Instance.DimRecords();
            }

            var pTargetApp = GetTargetApp(CheckTargetAppRunning());

            if (pTargetApp.sTargetAppProc.ToLower().Contains("cubase") || pTargetApp.sTargetAppProc.ToLower().Contains("nuendo"))
            {
                Utils.DeepLogWrite("SpotToTrack(): Handling Cubase/Nuendo specific logic");
                // An empty NuendoProject triggers one refresh through OnNuendoTimedEvent before it
                // is checked again for a usable project.
                if (NuendoProject == "")
                    OnNuendoTimedEvent();
                // Both the empty string and this exact status text count as no open project, and
                // spotting stops with a warning that names the app.
                if (NuendoProject == "" || NuendoProject == "No active persistent project")
                {
                    string strAppName = "Nuendo";
                    if (pTargetApp.sTargetAppProc.ToLower().Contains("cubase"))
                        strAppName = "Cubase";

                    Utils.DeepLogWrite("SpotToTrack(): No active " + strAppName + " project, showing warning");
                    Utils.ShowMessage(LogEventType.MESSAGE_WARN,
                                      "No " + strAppName + " Project Active:",
                                      "Open a project or activate an existing one and try again. If it's still not working, run the full installer and choose to install the SKI plugin.");
                    return;
                }
                BringToForeground();
            }

            filesDrag.Clear();

            if (pTargetApp == null || pTargetApp.sTargetAppProc == "")
            {
                Utils.DeepLogWrite("SpotToTrack(): No valid app found on macOS, aborting");
                return;
            }

            // IsSpotting is set only before the copy path, whose callback then runs
            // SpotToTargetApp; force-reference mode fills the queues and spots at once.
            if (TabState == TabStateEnum.TAB_LIBRARY || TabState == TabStateEnum.TAB_TAGLIST)
            {
                Utils.DeepLogWrite($"SpotToTrack(): Processing {TabState} state");
                if (!isForceRef)
                {
                    Utils.DeepLogWrite("SpotToTrack(): Starting normal copy operation");
                    IsSpotting = true;
                    CopyFile(null, () => { SpotToTargetApp(); }, isTaglist);
                }
                else
                {
                    Utils.DeepLogWrite("SpotToTrack(): Force reference mode");
                    if ( isTaglist)
                    {
                        Utils.DeepLogWrite("SpotToTrack(): Reading files from taglist");
                        ReadyFilesToSpotFromTag();
                    }
                    else
                    {
                        Utils.DeepLogWrite("SpotToTrack(): Reading files to spot");
                        ReadyFilesToSpot();
                    }
                    SpotToTargetApp();
                }
            }
            else if (TabState == TabStateEnum.TAB_NODETREE)
            {
                Utils.DeepLogWrite("SpotToTrack(): Processing TAB_NODETREE state");
                if (!isForceRef)
                {
                    Utils.DeepLogWrite("SpotToTrack(): Starting node tree copy operation");
                    IsSpotting = true;
                    CopyFileForNodeTree(() => { SpotToTargetApp(); });
                }
                else
                {
                    Utils.DeepLogWrite("SpotToTrack(): Force reference mode for node tree");
                    ReadyFilesToSpot();
                    SpotToTargetApp();
                }
            }
            Utils.DeepLogWrite("SpotToTrack(): END <<<<<<<<<<");
        }

        /// <summary>
        /// Queues every unchecked entry of TagChildren, not only the selected ones, and then marks
        /// it checked so a second call does not queue it again.
        /// </summary>
        private void ReadyFilesToSpotFromTag()
        {
            foreach (var item in TaglistViewModel.Instance.TagChildren)
            {
                TagModel file = item.TagModel;
                // The seven Enqueue calls must stay together in this order; consumers read the
                // queues in step, so skipping one would shift all later sounds.
                if (!file.isChecked)
                {
                    filesToReferenceForSpot.Enqueue(file);
                    filesToSpot.Enqueue(file.sFullPath);
                    descriptionsToSpot.Enqueue(item.TagModel.description);
                    commentsToSpot.Enqueue(item.TagModel.comments);
                    // The queued sync point is always 0.0, whatever the tag model holds.
                    syncPointToSpot.Enqueue(0.0);
                    channelsToSpot.Enqueue(item.TagModel.channels);
                    sampleRateToSpot.Enqueue(GetTransferSampleRate(file.sample_rate));
                    NodeTreeViewModel.Instance.AddXferHistory(file);
                    item.IsChecked = true;
                }
            }
        }

        /// <summary>
        /// Turns the current selection into queued sounds and transfer-history entries. On the
        /// library tab that is every selected sound, on the taglist tab the selected items not yet
        /// checked, and on the node tree tab the one selected collection file converted to a
        /// SoundViewModel.
        /// </summary>
        private void ReadyFilesToSpot()
        {
            List<object> files = new List<object>();
            if (TabState == TabStateEnum.TAB_LIBRARY)
            {
                foreach (SoundViewModel item in ResultsViewModel.Instance.SelectedSounds)
                {
                    files.Add(item);
                }
            }
            else if (TabState == TabStateEnum.TAB_TAGLIST)
            {
                foreach (var item in TaglistViewModel.Instance.SelectedSounds)
                {
                    if (!item.IsChecked)
                        files.Add(item);
                }
            }
            else if (TabState == TabStateEnum.TAB_NODETREE)
            {
                // Any node tree selection other than a CollectionFileItem queues nothing.
                if (CommonTreeDataGridViewModel.Instance.SelectedItem is Models.NodeTree.CollectionFileItem selectedItem)
                {
                    var dummySound = CommonTreeDataGridViewModel.Instance.ConvertCollectionFileToSoundViewModel(selectedItem);
                    files.Add(dummySound);
                }
            }

            // New tag ids continue from the current taglist count; with 5 tags, three library
            // sounds get tagId 5, 6 and 7.
            int nIdx = TaglistViewModel.Instance.GetTagCount();
            foreach (var item in files)
            {
                if (TabState == TabStateEnum.TAB_LIBRARY || TabState == TabStateEnum.TAB_NODETREE)
                {
                    SoundViewModel sound = item as SoundViewModel;
                    string folder = "";
                    // On macOS the folder is the directory of the decrypted path; elsewhere the
                    // stored folder field is decrypted. Sounds marked CLOUDPACK_MISSING use a
                    // fixed key instead of strUserID.
                    if (Utils.IsMacOS())
                    {
                        if (sound.is_cloudpack == CloudPackType.CLOUDPACK_MISSING)
                            folder = Path.GetDirectoryName(Encryption.Decrypt(sound.path, "bh-000"));
                        else
                            folder = Path.GetDirectoryName(Encryption.Decrypt(sound.path, strUserID));
                    }
                    else
                    {
                        if (sound.is_cloudpack == CloudPackType.CLOUDPACK_MISSING)
                            folder = Encryption.Decrypt(sound.folder, "bh-000");
                        else
                            folder = Encryption.Decrypt(sound.folder, strUserID);
                    }

                    string filePath = sound.GetFullPath();
                    // A full path that is still encrypted is replaced by the decrypted path field,
                    // with the same key choice as the folder.
                    if (Encryption.IsEncrypt(filePath))
                    {
                        if (sound.is_cloudpack == CloudPackType.CLOUDPACK_MISSING)
                            filePath = Encryption.Decrypt(sound.path, "bh-000");
                        else
                            filePath = Encryption.Decrypt(sound.path, Instance.strUserID);
                    }
                    // For a single selected cloud sound whose copy already sits in appDataCloud,
                    // that local file and folder are used instead of the URL.
                    if (filePath.ToLower().StartsWith("http") && isSingleSelected())
                    {
                        isLocalCloud = Utils.DetermineLocalCloud(Path.Combine(appDataCloud, sound.filename));
                        if (isLocalCloud)
                        {
                            folder = appDataCloud;
                            filePath = Path.Combine(appDataCloud, sound.filename);
                        }
                    }

                    // The waveform marker and zoom flags are copied only for a single selection,
                    // because they belong to the sound shown in the waveform view; the zoom byte
                    // range below is always taken, from the yellow range when its marker is
                    // visible, otherwise from the zoom range.
                    bool sameFile = isSingleSelected() ? true : false;
                    // Missing values fall back to id 0, length 0, 2 channels, 48000 Hz and 16
                    // bits; pitch and speed come from the player, and the tag starts checked.
                    var tagModel = new TagModel
                                    {
                                        id = sound.id ?? 0,
                                        tagId = nIdx,
                                        sFullPath = filePath,
                                        sFilename = sound.filename,
                                        folder = folder,
                                        length  = sound.length ?? 0,
                                        channels = (int)(sound.channels ?? 2),
                                        description = sound.description,
                                        category = sound.category,
                                        subcategory = sound.subcategory,
                                        sample_rate = (int)(sound.sample_rate ?? 48000),
                                        bit_depth = (int)(sound.bit_depth ?? 16),
                                        comments = sound.comments,
                                        sync_point = sound.sync_point ?? 0.0,
                                        pitch = soundPlayer.Pitch,
                                        pitchFx = soundPlayer.PitchFX,
                                        speed = soundPlayer.Speed,
                                        isChecked = true,
                                        mrkYellowVisible = sameFile ? WaveformViewModel.Instance.mrkInYellowVisible : false,
                                        isZoomed = sameFile ? WaveformViewModel.Instance.zoomed : false,
                                        zoomStartBytes = WaveformViewModel.Instance.mrkInYellowVisible ? WaveformViewModel.Instance._rangeStart : WaveformViewModel.Instance._zoomStartBytes,
                                        zoomEndBytes = WaveformViewModel.Instance.mrkInYellowVisible ? WaveformViewModel.Instance._rangeEnd : WaveformViewModel.Instance._zoomEndBytes
                                    };

                    nIdx++;
                    // The reference queue gets the new tag model while the file queue gets the
                    // resolved path, which may be the local cloud copy.
                    filesToReferenceForSpot.Enqueue(tagModel);
                    filesToSpot.Enqueue(filePath);
                    descriptionsToSpot.Enqueue(sound.description);
                    commentsToSpot.Enqueue(sound.comments);
                    syncPointToSpot.Enqueue(0.0);
                    channelsToSpot.Enqueue((int)(sound.channels ?? 2));
                    sampleRateToSpot.Enqueue(GetTransferSampleRate((int)(sound.sample_rate ?? 48000)));
                    NodeTreeViewModel.Instance.AddXferHistory(tagModel);
                }
                else
                {
                    // Taglist items reuse their existing TagModel and are marked checked, so the
                    // next force-reference send skips them.
                    TagViewModel sound = item as TagViewModel;
                    nIdx++;
                    filesToReferenceForSpot.Enqueue(sound.TagModel);
                    filesToSpot.Enqueue(sound.TagModel.sFullPath);
                    descriptionsToSpot.Enqueue(sound.TagModel.description);
                    commentsToSpot.Enqueue(sound.TagModel.comments);
                    syncPointToSpot.Enqueue(0.0);
                    channelsToSpot.Enqueue(sound.TagModel.channels);
                    sampleRateToSpot.Enqueue(GetTransferSampleRate(sound.TagModel.sample_rate));
                    sound.IsChecked = true;
                    NodeTreeViewModel.Instance.AddXferHistory(sound.TagModel);
                }
            }
        }
    }
}

/*
 * Sends prepared audio files to whichever editing application is the current target, brings
 * applications to the front, and transfers or spots files into Pro Tools. SpotToTargetApp picks a
 * branch from the target's process name, runs that app's permission and automation checks, calls
 * its spot method and then calls BringToForeground. BringToForeground can first raise the
 * configured drag-and-drop application, then raise the target app through Permission.BringToFront,
 * or through AppleScript for Resolve. SpotProTools takes one entry per file from parallel queues
 * of reference tag models, file paths, descriptions, channel counts, sample rates and sync points,
 * turns byte ranges into 16-bit sample frames, and sends each file to Pro Tools. The IsSpotting
 * and IsXfering flags gate SpotProTools and change how BringToForeground behaves.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using elvezo.Common;
using elvezo.Controls.Lyrics;
using elvezo.Helper;
using elvezo.License;
using elvezo.Manager;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Permission;
using elvezo.Services;
using elvezo.SubWindows;
using elvezo.SubWindows.Convert;
using elvezo.SubWindows.Speech;
using elvezo.SubWindows.Streaming;
using elvezo.Update;
using Bass.Net;
using FlacLibSharp;
using ID3Tag;
using ReactiveUI;
using Un4seen.Bass;
using Un4seen.BassAsio;
using Un4seen.BassWasapi;
using Syroot.Windows.IO;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using elvezoEngine;
using System.Diagnostics;

namespace elvezo.ViewModels
{
    public partial class MainWindowViewModel : ReactiveObject
    {
        /// <summary>
        /// Sends a spot request to the spot method for the target app, chosen by its process name,
        /// after that app's permission and automation checks. IsSpotting is set for the whole call
        /// and cleared on each return path here: a missing REAPER plugin, a non-zero Pro Tools file
        /// format, Media Composer, and the normal end. A name that matches no branch falls through
        /// to the final BringToForeground without spotting anything.
        /// </summary>
        private void SpotToTargetApp()
        {
            Utils.DeepLogWrite("SpotToTargetApp: START  >>>>>>>>>>>>>");
            // The target is resolved once, and only its lower-cased sTargetAppProc picks a branch.
            // REAPER, Pro Tools, Logic Pro and Premiere Pro need an exact match, while Cubase,
            // Nuendo, Media Composer and Resolve match on a substring. So a longer name that
            // contains "cubase" still matches, but anything other than exactly "reaper" skips the
            // REAPER branch.
            var targetApp = GetTargetApp(CheckTargetAppRunning());
            // Set before any branch runs, so that BringToForeground, when called inside the Pro
            // Tools branch, sees a spot in progress and raises the target app whatever the user's
            // foreground setting is.
            this.IsSpotting = true;

            if (targetApp.sTargetAppProc.ToLower().CompareTo("reaper") == 0)
            {
                Utils.DeepLogWrite("SpotToReaper: 03");

                // Checked before the permission calls, so a missing plugin ends the spot with an
                // error dialog and no automation check is made. Focus returns attention to this
                // window before the dialog.
                if (!IsReaperPluginAvaiable())
                {
                    this.IsSpotting = false;
                    this.Focus();
                    Utils.ShowMessage(LogEventType.Error, "RPI Plugin NOT Running:", "We can't find the REAPER RPI plugin.\r\nYRun the Full Installer and choose the RPI option if you haven't installed it yet.");
                    return;
                }

                Utils.DeepLogWrite("SpotToReaper: 04");

                int appId = Permission.Permission.IsProgramRunning(0);// 0 = Reaper, 1 = Nuendo, 2 = Cubase, 3 = PTxxx

                // The id from IsProgramRunning goes straight into CheckAutomation. The Cubase,
                // Nuendo, Pro Tools and Logic branches repeat the same pairing, each with its own
                // app code.
                Permission.Permission.CheckAutomation(0, appId);

                Utils.DeepLogWrite("SpotToReaper: 05");

                SpotReaper();
            }
            else if (targetApp.sTargetAppProc.ToLower().Contains("cubase") || targetApp.sTargetAppProc.ToLower().Contains("nuendo"))
            {
                Utils.DeepLogWrite("SpotToCubase: 03");

                // Cubase and Nuendo differ only in the app code used for the permission check.
                // Both are then spotted through SpotNuendo.
                if (targetApp.sTargetAppProc.ToLower().Contains("cubase"))
                {
                    Utils.DeepLogWrite("SpotToCubase: 04");

                    int appId = Permission.Permission.IsProgramRunning((int)PermissionOption.Cubase);

                    Permission.Permission.CheckAutomation((int)PermissionOption.Cubase, appId);

                    Utils.DeepLogWrite("SpotToCubase: 05");

                }
                else
                {
                    Utils.DeepLogWrite("SpotToNuendo: 04");

                    int appId = Permission.Permission.IsProgramRunning((int)PermissionOption.Nuendo);

                    Permission.Permission.CheckAutomation((int)PermissionOption.Nuendo, appId);

                    Utils.DeepLogWrite("SpotToNuendo: 05");

                }

                SpotNuendo();
            }
            else if (targetApp.sTargetAppProc.ToLower().CompareTo("protools") == 0)
            {
                Utils.DeepLogWrite("SpotToTargetApp(PT): 01");

                // Any format index other than 0 is rejected for Pro Tools spotting.
                if (elvezo.ViewModels.Options.TransferOptionViewModel.Instance.IdxFileFormat != 0)
                {
                    Utils.DeepLogWrite("SpotToTargetApp(PT): 01B");
                    this.IsSpotting = false;

                    Utils.ShowMessage(LogEventType.Warning, "Pro Tools Spot to Track Error:","Pro Tools can NOT accept FLAC files when Spotting.  Please change your transfer file format to BWAV.");
                    return;
                }

                Utils.DeepLogWrite("SpotToTargetApp(PT): 02");

                int appId = Permission.Permission.IsProgramRunning((int)PermissionOption.PT);// 0 = Reaper, 1 = Nuendo, 2 = Cubase, 3 = PTxxx

                Permission.Permission.CheckAutomation((int)PermissionOption.PT, appId);

                Utils.DeepLogWrite("SpotToTargetApp(PT): 03");

                // IsSpotting is still true here, so BringToForeground ignores the user's
                // foreground setting and Shift. It raises Pro Tools, when a target app is found,
                // before SpotProTools runs.
                this.BringToForeground();

                Utils.DeepLogWrite("SpotToTargetApp(PT): 04");

                // SpotProTools clears IsSpotting and IsXfering only when its loop completes, so
                // the final BringToForeground then follows the user setting. If SpotProTools
                // returns early on a failed Pro Tools call, IsSpotting is still set when that
                // final call runs. The return value is not used here.
                this.SpotProTools();

                Utils.DeepLogWrite("SpotToTargetApp(PT): 05 - End <<<<<<");

            }
            else if (targetApp.sTargetAppProc.ToLower().CompareTo("logic pro") == 0)
            {
                int appId = Permission.Permission.IsProgramRunning((int)PermissionOption.Logic);// 0 = Reaper, 1 = Nuendo, 2 = Cubase, 3 = PTxxx

                Permission.Permission.CheckAutomation((int)PermissionOption.Logic, appId);


                this.SpotLogic();
            }
            else if (targetApp.sTargetAppProc.ToLower().CompareTo("adobe premiere pro") == 0)
            {
                // Premiere Pro, like Resolve below, is spotted without the IsProgramRunning and
                // CheckAutomation steps the other branches run.
                this.SpotPPro();
            }
            else if (targetApp.sTargetAppProc.ToLower().Contains("mediacomposer"))
            {
                // This return skips the final BringToForeground.
                Utils.SetMark("Not Available yet for M.C.");
                this.IsSpotting = false;
                return;
            }
            else if (targetApp.sTargetAppProc.ToLower().Contains("resolve"))
            {
                this.SpotResolve();
            }
            // Runs after every branch except the early returns. If IsSpotting is still true here,
            // the target app is raised whatever the user setting is. Otherwise the setting and the
            // Shift key decide, as BringToForeground handles.
            this.BringToForeground(); 
            Utils.DeepLogWrite("SpotToTargetApp(ALL): - End <<<<<<");
            // Cleared only after BringToForeground, so the call above still sees the spot state.
            this.IsSpotting = false;
        }
        
        public void BringToForegroundMe()
        {

        }

        /// <summary>
        /// Works in two stages. First, when no primary DAW is selected (index 0) or no usable
        /// target app is found, it can raise the configured drag-and-drop application. Second, it
        /// raises the target app itself, but only when the foreground setting, Shift or an active
        /// spot allow it. Both stages can run in one call, so the drag-and-drop app and then the
        /// target app may each be brought forward.
        /// </summary>
        public void BringToForeground()
        {
            // Without a primary target app, bring the drag and drop application to the foreground

            var targetApp = GetTargetApp(CheckTargetAppRunning());
            if (elvezo.Models.elvezoOptions.Instance.TargetAppsOption.IdxPrimaryDAW == 0 || targetApp == null || targetApp.sTargetAppProc == "none")
            {
                if (elvezo.Models.elvezoOptions.Instance.TargetAppsOption.IsEnableDnDApp)
                {
                    string dndPath = elvezo.Models.elvezoOptions.Instance.TargetAppsOption.DnDApplicationPath;

                    // "(not set)" is treated like an empty path, so nothing is raised for it.
                    if (dndPath.Length > 0 && dndPath != "(not set)")
                    {
                        // Only the file name without extension is matched, so a path ending in
                        // "Logic Pro.app" gives "logic pro" and maps to 4. The checks run in order
                        // and the first substring hit wins. Here "tools" is enough for id 3,
                        // whereas the target-app mapping below needs "protools"; the other ids
                        // match that mapping.
                        string fileName = System.IO.Path.GetFileNameWithoutExtension(dndPath).ToLower();

                        Utils.DeepLogWrite("Bring to Foreground: 02");

                        int appID = -1;

                        Utils.DeepLogWrite("Bring to Foreground ----- Title Equals: " + fileName);

                        if (fileName.ToLower().Contains("reaper"))
                        {
                            appID = 0;
                        }
                        else if (fileName.ToLower().Contains("cubase"))
                        {
                            appID = 2;
                        }
                        else if (fileName.ToLower().Contains("nuendo"))
                        {
                            appID = 1;
                        }
                        else if (fileName.ToLower().Contains("tools"))
                        {
                            appID = 3;
                        }
                        else if (fileName.ToLower().Contains("premiere"))
                        {
                            appID = 5;
                        }
                        else if (fileName.ToLower().Contains("logic pro"))
                        {
                            appID = 4;
                        }
                        else if (fileName.ToLower().Contains("resolve"))
                        {
                            appID = 7;
                        }

                        Utils.DeepLogWrite("Bring to Foreground: 03");

                        if (appID >= 0)
                        {
                            Permission.Permission.BringToFront(appID);
                        }
                        else
                        {
                            // An application with no known id is raised by the bundle name read
                            // from the Info.plist under dndPath instead. An empty name means
                            // nothing is raised.
                            var tupple = this.GetBundleIdFromInfoPlist(dndPath);

                            Utils.DeepLogWrite("dndPath: " + dndPath);
                            Utils.DeepLogWrite("bundleName: " + tupple.bundleName);

                            if (tupple.bundleName.Length > 0)
                            {
                                Permission.Permission.BringToFront(tupple.bundleName);
                            }
                        }

                        Utils.DeepLogWrite("Bring to Foreground: 04");

                    }
                }
            }

            Utils.DeepLogWrite("Bring to Foreground: 05");

            // Then check the user setting for bringing the target app to the front.

            bool bPreventBringBH2FG = elvezo.Models.elvezoOptions.Instance.TargetAppsOption.IsBringToForeground;

            // Shift, as the last special key pressed, overrides the setting and stops the target
            // app from being raised. An active spot, checked next, overrides Shift in turn. With
            // the setting on, Shift down and no spot, the method returns; with the setting off and
            // a spot running, it raises the app.
            if (Utils.LastSpecialKeyDown == Key.LeftShift || Utils.LastSpecialKeyDown == Key.RightShift)
            {
                bPreventBringBH2FG = false;
            }
            if (this.IsSpotting)
            {
                bPreventBringBH2FG = true;
            }

            // A null targetApp also ends the method here, since the mapping below reads its
            // process name.
            if (!bPreventBringBH2FG || targetApp == null)
            {
                return;
            }

            // -1 means no id. It stays -1 for names that match nothing, and for Resolve, which is
            // activated through AppleScript instead of BringToFront.
            int targetApplication = -1;

            if (targetApp.sTargetAppProc.ToLower().Contains("reaper"))
            {
                targetApplication = 0;
            }
            else if (targetApp.sTargetAppProc.ToLower().Contains("cubase"))
            {
                targetApplication = 2;
            }
            else if (targetApp.sTargetAppProc.ToLower().Contains("nuendo"))
            {
                targetApplication = 1;
            }
            else if (targetApp.sTargetAppProc.ToLower().Contains("protools"))
            {
                targetApplication = 3;
            }
            else if (targetApp.sTargetAppProc.ToLower().Contains("premiere"))
            {
                targetApplication = 5;
            }
            else if (targetApp.sTargetAppProc.ToLower().Contains("logic pro"))
            {
                targetApplication = 4;
            }
            else if (targetApp.sTargetAppProc.ToLower().Contains("resolve"))
            {
                try
                {
                    // Activation is tried only if some running process name contains "resolve",
                    // compared without regard to case.
                    Process[] processes = Process.GetProcesses();
                    System.Diagnostics.Process? resolveProcess = processes.FirstOrDefault(p =>
                        p.ProcessName.Contains("resolve", StringComparison.OrdinalIgnoreCase));

                    if (resolveProcess != null)
                    {
                        // The escaped backslashes leave \" in the string. Once the whole script is
                        // wrapped in double quotes for -e, the quotes around the application name
                        // stay inside the single script argument given to osascript.
                        string script = "tell application \\\"DaVinci Resolve\\\" to activate";

                        using (var process = new Process())
                        {
                            process.StartInfo.FileName = "/usr/bin/osascript";
                            process.StartInfo.Arguments = $"-e \"{script}\"";
                            process.StartInfo.UseShellExecute = false;
                            process.StartInfo.RedirectStandardOutput = true;
                            process.StartInfo.RedirectStandardError = true;

                            process.Start();
                            // Output and error are read only after the process exits, and are only
                            // logged; the exit code is not acted on.
                            process.WaitForExit();

                            string output = process.StandardOutput.ReadToEnd().Trim();
                            string error = process.StandardError.ReadToEnd().Trim();

                            Utils.DeepLogWrite($"AppleScript execution - Exit Code: {process.ExitCode}");

                            if (!string.IsNullOrEmpty(output))
                                Utils.DeepLogWrite($"Output: {output}");
                            if (!string.IsNullOrEmpty(error))
                                Utils.DeepLogWrite($"Error: {error}");
                        }
                    }
                    else
                    {
                        Utils.DeepLogWrite("Could not find running Resolve process");
                    }
                }
                catch (Exception ex)
                {
                    // Any failure while listing processes or running osascript is logged and
                    // swallowed, so the method still reaches its end.
                    Utils.DeepLogWrite($"Error activating Resolve: {ex.Message}");
                }
            }
            if (targetApplication >= 0)
            {
				Permission.Permission.BringToFront(targetApplication);
			}

            Utils.DeepLogWrite("Bring to Foreground: END <<<<<<<<<");

        }

        /// <summary>
        /// Empties filesToSpot, handing each path to ProToolsSDK.Xfer with its file name without
        /// extension, and counts calls that return 1 as successes. Only the file queue is consumed;
        /// the description, channel, rate, sync and reference queues used by SpotProTools are left
        /// as they are. It returns true when at least one transfer succeeded or the queue was
        /// empty. Three queued with two successes marks "2 Files Xfer'd" and returns true, while
        /// one failed file marks "0 Files Xfer'd" and returns false.
        /// </summary>
        public bool XferToProTools()
        {
            int filecountinXfer = filesToSpot.Count;
            int filecount = 0;
            while (filesToSpot.Count > 0)
            {
                string text = filesToSpot.Dequeue();
                int number = ProToolsSDK.Xfer(text, Path.GetFileNameWithoutExtension(text));
                if (number == 1)
                {
                    filecount++;
                }
            }
            // With isForceRef the reference message replaces the count, whatever the result.
            if (this.isForceRef)
            {
                Utils.SetMark("XFER Ref Complete");
            }
            else if (filecountinXfer == 1 && filecount == 1)
            {
                Utils.SetMark("File Xfer'd");
            }
            else
            {
                Utils.SetMark(filecount.ToString() + " Files Xfer'd");
            }
            return filecount > 0 || filecountinXfer == 0;
        }

        /// <summary>
        /// Spots each queued file into Pro Tools in queue order, with one CallProTools request per
        /// file, and returns true only if no file was skipped. It runs only while IsSpotting or
        /// IsXfering is set. A file that cannot be opened or measured is logged and skipped. The
        /// first Pro Tools call that does not return 1 ends the method at once with false.
        /// </summary>
        public bool SpotProTools()
        {
            Utils.DeepLogWrite("SpotProTools: START>>>>>>");

            short pos = 0;
            long ptTCoffset = 0L;
            bool success = false;
            bool anyFileFailed = false;
            if (this.IsSpotting == false & this.IsXfering == false)
            {
                return false;
            }
            if (this.IsXfering)
            {
                // In transfer mode the position value starts at -999 instead of 0, and the
                // per-file increment below applies to it the same way.
                pos = -999;
            }

            // The sample width is fixed at 16 bits, so every byte-to-frame conversion below
            // divides by 2 × channel count. For example, 96,000 bytes of stereo gives 24,000
            // frames.
            int bitrate = 16;
            long transfer_sample_rate = 0L;
            // filecount counts down once per spotted file. isSingleFile is fixed from the starting
            // count and lets the Ultra sync offset apply even when in-line spotting is on.
            int filecount = this.filesToSpot.Count;

            bool isSingleFile = false;

            if (filecount == 1)
            {
                isSingleFile = true;
            }

            var targetApp = elvezo.Models.elvezoOptions.Instance.TargetAppsOption;

            bool isSpotWithHandles = targetApp.IsSpotWithHandles;

            Utils.DeepLogWrite("SpotProTools: 01");

            // The loop is driven by the reference queue. The file, description, channel, rate and
            // sync point queues must hold at least as many entries, or Dequeue throws.
            while (this.filesToReferenceForSpot.Count > 0)
            {
                TagModel reference_model = this.filesToReferenceForSpot.Dequeue();

                Utils.DeepLogWrite("SpotProTools: 02");

                transfer_sample_rate = this.GetTransferSampleRate(reference_model.sample_rate);

                string text = this.filesToSpot.Dequeue();
                string text2 = this.descriptionsToSpot.Dequeue();
                int num = this.channelsToSpot.Dequeue();
                long num2 = this.sampleRateToSpot.Dequeue();
                double syncToSpot = this.syncPointToSpot.Dequeue();
                long start = 0L;
                long end = 0L;
                int stream = 0;
                int device = 0;

                Utils.DeepLogWrite("SpotProTools: 03");
                // BASS_Init runs again for every file at the reference's transfer sample rate.
                // When it returns false, the method still goes on to open the stream.
                if (Bass.BASS_Init(device, this.GetTransferSampleRate(reference_model.sample_rate), BASSInit.BASS_DEVICE_DEFAULT, IntPtr.Zero))
                {
                    Utils.DeepLogWrite("SpotProTools: 03B");
                    BASSError bass = Bass.BASS_ErrorGetCode();
                    if (bass != 0)
                    {
                        Utils.DeepLogWrite("SpotProTools: 3C");
                        // When BASS_Init succeeds but an error code is still set, this file is
                        // skipped. Its entries have already been taken from the file, description,
                        // channel, rate and sync point queues.
                        continue;
                    }
                }

                try
                {
                    Utils.DeepLogWrite("SpotProTools: 04");

                    // The stream is opened decode-only, used just to read the file's length, and
                    // freed in the finally block. A continue from inside the try still runs that
                    // finally.
                    stream = Bass.BASS_StreamCreateFile(text, 0L, 0L, BASSFlag.BASS_STREAM_DECODE);

                    Utils.DeepLogWrite("SpotProTools: 05");

                    if (stream == 0)
                    {
                        Utils.LogWrite(LogEventType.Warning, "Couldn't spot file...\r\n" + Path.GetFileName(text));
                        anyFileFailed = true;
                        continue;
                    }

                    // A region-tail pass makes the handle branches treat the reference as a whole
                    // file. The forced-reference branch below calls IsRegion directly, so the
                    // region-tail flag does not affect it.
                    bool isRegion = reference_model.IsRegion();

                    if (this.bIsRegionTailProcess)
                    {
                        isRegion = false;
                    }

                    Utils.DeepLogWrite("SpotProTools: 06");

                    // A forced reference spots the zoom range straight from the stored byte
                    // offsets, with no pitch or file-ratio scaling.
                    if (this.isForceRef && reference_model.IsRegion())
                    {
                        Utils.DeepLogWrite("SpotProTools: Spot Ref.");

                        start = reference_model.zoomStartBytes;
                        end = reference_model.zoomEndBytes;

                        start /= bitrate / 8 * num;
                        end /= bitrate / 8 * num;


                    }
                    else if (isSpotWithHandles && targetApp.IdxSpotWithHandles == 0 && isRegion)
                    {
                        Utils.DeepLogWrite("SpotProTools: 07A");

                        start = reference_model.zoomStartBytes;
                        end = reference_model.zoomEndBytes;

                        Utils.DeepLogWrite("SpotProTools: 07A");

                        // The zoom byte offsets are scaled by PitchRatio, then by the file ratio,
                        // and only then adjusted for the channel layout of the spotted file.
                        double fr = this.FileRatio(reference_model);
                        start = (long)((double)this.PitchRatio((long)reference_model.zoomStartBytes, reference_model) * fr);

                        end = (long)((double)this.PitchRatio((long)reference_model.zoomEndBytes, reference_model) * fr);

                        Utils.DeepLogWrite("SpotProTools: 07B");

                        // A stereo downmix rescales the offsets from the source channel count to
                        // two channels: 600,000 bytes in a 6-channel source become 600,000 / 6 × 2
                        // = 200,000. A mono downmix or a soloed channel divides by the channel
                        // count alone, and split files that are not soloed multiply by the split
                        // count. With zero channels neither division runs and the split-file rule
                        // applies.
                        if (reference_model.isDMixStereo && reference_model.channels != 0)
                        {
                            start = start / (long)reference_model.channels * 2L;// 2ch
                            end = end / (long)reference_model.channels * 2L;// 2ch
                        }
                        else if ((reference_model.isDMixMono || this.iSoloed != 0) && reference_model.channels != 0)
                        {
                            start = start / (long)reference_model.channels;
                            end = end / (long)reference_model.channels;
                        }
                        else
                        {
                            if (soundPlayer._IsSplitFiles & iSoloed == 0)
                            {
                                start *= (long)soundPlayer.SplitCount;
                                end *= (long)soundPlayer.SplitCount;
                            }
                        }
                        Utils.DeepLogWrite("SpotProTools: 07C");

                        // An end of zero after scaling is replaced by this.len, which then goes
                        // through the same frame conversion as the start.
                        if (end == 0L)
                        {
                            end = this.len;
                        }
                        start /= bitrate / 8 * num;
                        end /= bitrate / 8 * num;

                        Utils.DeepLogWrite("SpotProTools: 07D");

                    }
                    else if (isSpotWithHandles && targetApp.IdxSpotWithHandles != 0 && isRegion)
                    {
                        Utils.DeepLogWrite("SpotProTools: 08A");

                        // BASS_ChannelGetLength with no mode returns the length in bytes, so this
                        // value is compared with byte offsets below before the conversion to
                        // frames.
                        double fileLengthInSampleCount = Bass.BASS_ChannelGetLength(stream);

                        double fr = this.FileRatio(reference_model);
                        // num3 is the scaled region start and num4 the scaled region length, and
                        // start begins as twice the scaled handle size. Only num4 and start are
                        // adjusted for the channel layout, not num3.
                        double num3 = (double)1 * this.PitchRatio((long)reference_model.zoomStartBytes, reference_model) * fr;
                        long num4 = (long)reference_model.zoomEndBytes - (long)reference_model.zoomStartBytes;
                        num4 = (long)((double)this.PitchRatio(num4, reference_model) * fr);

                        start = (long)((long)this.PitchRatio((long)this.GetHandleBytes(reference_model), reference_model) * 2);

                        Utils.DeepLogWrite("SpotProTools: 08B");

                        if (reference_model.isDMixStereo && reference_model.channels != 0)
                        {
                            num4 = num4 / (long)reference_model.channels * 2L;// 2ch
                            start = start / (long)reference_model.channels * 2L;// 2ch
                        }
                        else if ((reference_model.isDMixMono || this.iSoloed != 0) && reference_model.channels != 0)
                        {
                            num4 = num4 / (long)reference_model.channels;
                            start = start / (long)reference_model.channels;
                        }
                        else
                        {
                            // For split files that are not soloed, num is set to 1, so the frame
                            // conversion below divides by 2 bytes instead of 2 × channels.
                            if (soundPlayer._IsSplitFiles & iSoloed == 0)
                            {
                                num = 1;
                            }
                        }
                        Utils.DeepLogWrite("SpotProTools: 08C");

                        // The start becomes the smaller of twice the handle and the region start,
                        // the end is start plus region length, and both are then clamped to the
                        // file. Stereo example: a 48,000-byte handle doubles to 96,000, so the
                        // region start of 40,000 is used; a length of 200,000 gives an end of
                        // 240,000; in frames that is 10,000 and 60,000.
                        if (num3 < (double)start)
                        {
                            start = (long)num3;
                        }
                        end = start + num4;
                        if (start <= 0L)
                        {
                            start = 0L;
                        }
                        if (end > (long)fileLengthInSampleCount)
                        {
                            end = (long)fileLengthInSampleCount;
                        }

                        Utils.DeepLogWrite("SpotProTools: 08D");


                        start /= bitrate / 8 * num;
                        end /= bitrate / 8 * num;

                        Utils.DeepLogWrite("SpotProTools: 08E");

                    }
                    else
                    {
                        Utils.DeepLogWrite("SpotProTools: 09A");

                        // With no region, no handles and no forced reference, the whole file is
                        // spotted. For example, 4,800,000 bytes of stereo give an end of 1,200,000
                        // frames.
                        start = 0L;
                        end = Bass.BASS_ChannelGetLength(stream);
                        end /= (long)num * (long)(bitrate / 8);

                        Utils.DeepLogWrite("SpotProTools: 09B");

                        // In Ultra mode on the Files tab, the sync point becomes a negative
                        // timecode offset. When several files are spotted in line, only a single
                        // file gets it. The sync value is divided by the file ratio, passed
                        // through PitchRatio, multiplied back by the file ratio and negated.
                        if (this.IsUltra && this.TabState == TabStateEnum.Files && (!targetApp.IsSpotMultipleFilesInLine || isSingleFile))
						{
                            ptTCoffset = (long)syncToSpot;
                            ptTCoffset = (long)((double)ptTCoffset * 100L / 100d);
                            ptTCoffset = (long)((double)ptTCoffset / this.FileRatio(reference_model));

                            double fr = this.FileRatio(reference_model);
                            ptTCoffset = (long)((double)1 * this.PitchRatio((long)ptTCoffset, reference_model) * fr);
                            ptTCoffset *= -1L;
                        }
                        Utils.DeepLogWrite("SpotProTools: 09C");
                    }
                }
                catch (Exception ex)
                {
                    // Any exception while measuring marks the file as failed and skips it,
                    // including a division by zero when the channel count is 0. Skipped files do
                    // not advance pos, ptTCoffset or filecount.
                    Utils.DeepLogWrite("SpotProTools: ERROR" + ex.ToString());
                    Utils.LogWrite(LogEventType.Warning, "Couldn't spot file...\r\n" + Path.GetFileName(text));
                    anyFileFailed = true;
                    continue;
                }
                finally
                {
                    if (stream != 0)
                    {
                        Bass.BASS_StreamFree(stream);
                    }
                }
                Utils.DeepLogWrite("SpotProTools: 10A");

                // When descriptions are not used for region names, the description taken for this
                // file is replaced by its file name without extension.
                if (!targetApp.IsUseDescriptionForRegionName)
                {
                    text2 = Path.GetFileNameWithoutExtension(text);
                }

                Utils.DeepLogWrite("SpotProTools: 10B");

                // start, end and ptTCoffset are narrowed to int here, which in C# is unchecked by
                // default, so frame values must fit in an int. The last argument is always 1.
                int ret = Permission.Permission.CallProTools((int)ClientMessageTypes.PT_SpotProtools, text, text2, (int)start, (int)end, pos, (int)ptTCoffset, 1);

                success = (ret == 1);

                Utils.DeepLogWrite("SpotProTools: 11");

                // A failed call returns false at once, without clearing IsSpotting or IsXfering
                // and with later queue entries left unread.
                if (!success)
                {
                    this.Focus();

                    Utils.LogWrite(LogEventType.Warning, "Couldn't spot file...\r\n" + Path.GetFileName(text));
                    return false;
                }
                if (filecount > 0)
                {
                    // In-line mode moves the offset past the file just spotted. With handles or a
                    // forced reference it moves by the frame length end − start; otherwise by end,
                    // which equals the length because that path starts at 0. For example, a
                    // 48,000-frame file puts the next one 48,000 frames later. Outside in-line
                    // mode, each file goes to the next position instead.
                    if (targetApp.IsSpotMultipleFilesInLine)
                    {
                        if (isSpotWithHandles || this.isForceRef)
                        {
                            ptTCoffset = ptTCoffset + (long)end - (long)start;
                        }
                        else
                        {
                            ptTCoffset += (long)end;
                        }
                    }
                    else
                    {
                        pos += 1;
                    }
                }
                filecount--;
            }

            Utils.DeepLogWrite("SpotProTools: END <<<<<<");

            // The flags are cleared only when the queue runs out. A failed Pro Tools call has
            // already returned, so this result reflects only skipped files.
            this.IsSpotting = false;
            this.IsXfering = false;
            return !anyFileFailed;
        }
    }
}

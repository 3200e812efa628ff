/*
 * Connects the main window's view model to DaVinci Resolve by generating Python 3 scripts and
 * running them against the Resolve scripting module. The Media Pool import and the timeline spot
 * each call the setup check first. That check needs a Resolve-named process and a script that
 * reaches a current project, and it turns the marker words the script prints into a status mark or
 * a dialog. Every generated script starts with the same path-detection block, which on Windows
 * embeds a library path cached in a field from the running process. The spot path drains several
 * parallel queues one item per file and converts BASS byte positions to seconds before handing the
 * list to a script builder, while the import path drains the file and description queues into
 * literal Python lists.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Threading;
using elvezo.Model;
using elvezo.Helper;
using Newtonsoft.Json;
using Un4seen.Bass;

namespace elvezo.ViewModels
{
    // Partial class for DaVinci Resolve integration functionality
    public partial class MainWindowViewModel
    {
        // Enhanced DaVinci Resolve path detection script that addresses known issues
        private string GetEnhancedResolvePathDetection()
        {
            // Try enhanced detection first, but don't fail if it doesn't work
            if (OperatingSystem.IsWindows())
            {
                // Returns a Python fragment that starts with a newline, so callers can append it
                // straight after an import line, and that extends sys.path with any Resolve module
                // folders it finds. The Windows library path is looked up once and cached in the
                // field. While the field is empty, each call retries, but only when a process
                // named exactly Resolve is running. If reading MainModule throws, the exception
                // reaches the caller, and each caller in this file makes this call inside a try
                // block.
                if (string.IsNullOrEmpty(_InstalledPathForResolveOnWindows))
                {
                    Process[] pname = Process.GetProcessesByName("Resolve");
                    // GetProcessesByName returns an empty array when nothing matches, so the
                    // length test is what decides whether a path is cached.
                    if (pname != null && pname.Length > 0)
                    {
                        // The DLL name is joined to the folder holding the first matching
                        // process's main executable.
                        _InstalledPathForResolveOnWindows = System.IO.Path.Combine(
                            System.IO.Path.GetDirectoryName(pname[0].MainModule.FileName), "fusionscript.dll");
                        // Backslashes are doubled because the path is pasted inside a
                        // single-quoted Python literal, where a lone backslash starts an escape.
                        // For example, C:\R\fusionscript.dll is stored as C:\\R\\fusionscript.dll,
                        // which Python reads back as the original single-backslash path.
                        _InstalledPathForResolveOnWindows = _InstalledPathForResolveOnWindows.Replace("\\", "\\\\");
                    }
                }
            }

            // Always return the standard detection path
            return @"
# Enhanced DaVinci Resolve Path Detection
def find_resolve_paths():
    import os
    import sys
    import subprocess
    import platform
    
    paths = []
    
    # Standard installation paths
    if platform.system() == 'Darwin':  # macOS
        standard_paths = [
            '/Applications/DaVinci Resolve/DaVinci Resolve.app/Contents/Libraries/Fusion/',
            '/opt/resolve/libs/Fusion/',
            '/Library/Application Support/Blackmagic Design/DaVinci Resolve/Developer/Scripting/Modules'
        ]
        
        # Add standard paths
        paths.extend([p for p in standard_paths if os.path.exists(p)])
        
        # Use Spotlight to find non-standard installations
        try:
            result = subprocess.run(
                ['mdfind', 'kMDItemDisplayName == ""DaVinci Resolve.app""'], 
                capture_output=True, text=True, timeout=10
            )
            if result.returncode == 0:
                for app_path in result.stdout.strip().split('\n'):
                    if app_path and '.app' in app_path and os.path.exists(app_path):
                        fusion_path = os.path.join(app_path, 'Contents/Libraries/Fusion/')
                        if os.path.exists(fusion_path) and fusion_path not in paths:
                            paths.append(fusion_path)
        except Exception as e:
            print(f'Spotlight search failed: {e}')
        
        # Check common non-standard locations
        common_locations = [
            '/Users/*/Applications/DaVinci Resolve/',
            '/Volumes/*/Applications/DaVinci Resolve/',
            '/Volumes/*/DaVinci Resolve/',
            '~/Applications/DaVinci Resolve/'
        ]
        
        import glob
        for pattern in common_locations:
            expanded = os.path.expanduser(pattern)
            for match in glob.glob(expanded):
                app_path = os.path.join(match, 'DaVinci Resolve.app')
                if os.path.exists(app_path):
                    fusion_path = os.path.join(app_path, 'Contents/Libraries/Fusion/')
                    if os.path.exists(fusion_path) and fusion_path not in paths:
                        paths.append(fusion_path)
    
    elif platform.system() == 'Windows':  # Windows
        sys.path.append('C:\\ProgramData\\Blackmagic Design\\DaVinci Resolve\\Support\\Developer\\Scripting\\Modules')
        os.environ['RESOLVE_SCRIPT_LIB'] = '" + _InstalledPathForResolveOnWindows + @"'
    
    # If we're still empty, try to detect from running process
    if not paths:
        try:
            import psutil
            for proc in psutil.process_iter(['pid', 'name', 'exe']):
                try:
                    if proc.info['name'] and 'resolve' in proc.info['name'].lower():
                        exe_path = proc.info['exe']
                        if exe_path and os.path.exists(exe_path):
                            app_dir = os.path.dirname(exe_path)
                            # Look for Python modules near the executable
                            if platform.system() == 'Darwin':
                                fusion_path = os.path.join(app_dir, '..', 'Libraries', 'Fusion')
                            else:
                                fusion_path = app_dir
                            
                            fusion_path = os.path.abspath(fusion_path)
                            if os.path.exists(fusion_path) and fusion_path not in paths:
                                paths.append(fusion_path)
                except (psutil.NoSuchProcess, psutil.AccessDenied):
                    pass
        except ImportError:
            pass  # psutil not available
    
    return paths

# Get enhanced paths
detected_paths = find_resolve_paths()
for path in detected_paths:
    if path not in sys.path:
        sys.path.append(path)

if detected_paths:
    print(f'Found DaVinci Resolve at: {detected_paths}')
else:
    print('No DaVinci Resolve installations found')
";
        }

        // Main method to transfer files to DaVinci Resolve Media Pool
        private bool XferToDaVinciResolve()
        {
            // The count is read before the queue is drained so the success message can report how
            // many files were sent. An empty queue returns early without running any script.
            int count = filesToSpot.Count;
            if (count == 0)
            {
                Utils.SetMark("No files to transfer", true);
                return false;
            }

            // Validation runs before anything is dequeued, so when Resolve is not reachable the
            // queued files and descriptions stay in place for a later attempt.
            if (!ValidateDaVinciResolveSetup())
            {
                return false;
            }

            try
            {
                // Collect file paths and descriptions
                var filePaths = new List<string>();
                var descriptions = new List<string>();
                
                // Both queues are emptied completely and independently, so their lengths may
                // differ. The generated script pairs them by position and uses 'No Description'
                // for any file past the end of the description list.
                while (filesToSpot.Count > 0)
                {
                    string sfile = filesToSpot.Dequeue();
                    filePaths.Add(sfile);
                }
                
                while (descriptionsToSpot.Count > 0)
                {
                    string description = descriptionsToSpot.Dequeue();
                    descriptions.Add(description);
                }

                // Create and execute the import script
                string resolveScript = CreateResolveImportScript(filePaths, descriptions);
                // The runner's boolean result alone decides which status mark is shown. The import
                // script itself exits with status 0 only when Resolve returned imported clips.
                bool success = ExecuteResolvePythonScript(resolveScript);

                if (success)
                {
                    // One file gets a singular message; any other count, such as 3, reads "3 Files
                    // imported to Media Pool".
                    if (count == 1)
                    {
                        Utils.SetMark($"File imported to Media Pool", true);
                    }
                    else
                    {
                        Utils.SetMark($"{count} Files imported to Media Pool", true);
                    }
                    return true;
                }
                else
                {
                    Utils.SetMark("Failed - Check setup instructions", true);
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any exception after validation, including one from the script builder, is logged
                // and reported as a failed import. By then both queues have already been emptied,
                // so those files are not queued for another try.
                Utils.LogWrite(LogEventType.Error, "DaVinci Resolve Import", ex.Message);
                Utils.SetMark("Error importing to Media Pool", true);
                return false;
            }
        }

        // Check if DaVinci Resolve is currently running
        private bool IsDaVinciResolveRunning()
        {
            try
            {
                var processes = Process.GetProcesses();
                // Any process whose name contains "resolve" or "DaVinci", in any letter case,
                // counts as running, except system services named "systemd-...". This is a name
                // match only and does not prove that scripting is reachable.
                var resolveProcess = processes.FirstOrDefault(p => 
                    !p.ProcessName.StartsWith("systemd-", StringComparison.OrdinalIgnoreCase) &&
                    (p.ProcessName.Contains("resolve", StringComparison.OrdinalIgnoreCase) ||
                    p.ProcessName.Contains("DaVinci", StringComparison.OrdinalIgnoreCase)));
                
                return resolveProcess != null;
            }
            catch (Exception ex)
            {
                // Any failure while listing or reading processes returns false, so callers treat
                // it the same as Resolve not running.
                Utils.DeepLogWrite($"IsDaVinciResolveRunning: Error checking process: {ex.Message}");
                return false;
            }
        }

        // Validate DaVinci Resolve setup and provide user-friendly error messages
        private bool ValidateDaVinciResolveSetup(bool silent = false)
        {
            // With silent set, the result is the same but no status mark or dialog appears, and a
            // missing interpreter goes only to the deep log. The outer catch still logs an error
            // whether or not silent is set.
            try
            {
                // First check if DaVinci Resolve is running
                if (!IsDaVinciResolveRunning())
                {
                    // Checking the process list first avoids writing and running a Python script
                    // when Resolve is not open.
                    Utils.DeepLogWrite("ValidateDaVinciResolveSetup: DaVinci Resolve is not running - skipping validation");
                    if (!silent)
                    {
                        Utils.SetMark("DaVinci Resolve not running", true);
                    }
                    return false;
                }

                // Create a simple validation script
                string validationScript = $@"#!/usr/bin/env python3
import sys
import os{GetEnhancedResolvePathDetection()}

try:
    import DaVinciResolveScript as dvr_script
    print('MODULE_OK')
except ImportError as e:
    print(f'MODULE_ERROR:{{e}}')
    sys.exit(1)

try:
    # DaVinci Resolve 19+ connection method
    resolve = dvr_script.scriptapp('Resolve')
    if not resolve:
        # Try alternative connection methods for newer versions
        try:
            # Updated connection method for DaVinci Resolve 19+
            resolve = dvr_script.scriptapp('Resolve')
            if not resolve:
                print('CONNECTION_ERROR:Failed to get Resolve object')
                sys.exit(1)
        except Exception as e:
            print(f'CONNECTION_ERROR:DaVinci Resolve scripting not enabled: {{e}}')
            sys.exit(1)
    
    project_manager = resolve.GetProjectManager()
    if not project_manager:
        print('PROJECT_MANAGER_ERROR:Failed to get ProjectManager')
        sys.exit(1)
    
    project = project_manager.GetCurrentProject()
    if not project:
        print('PROJECT_ERROR:No current project open')
        sys.exit(1)
    
    print('SETUP_OK')
except Exception as e:
    print(f'API_ERROR:{{e}}')
    sys.exit(1)
";

                // Write temporary validation script
                string tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"elvezo_validate_{Guid.NewGuid().ToString("N").Substring(0, 8)}.py");
                // The doubled braces in the script are C# escapes that reach Python as the single
                // braces of its f-strings. The script prints MODULE_OK once the module imports,
                // and SETUP_OK only after it obtains a Resolve object, a project manager and a
                // current project. Each failure prints a marker word and exits with status 1. The
                // file name takes the first eight hex digits of a new GUID, so overlapping runs do
                // not share a file.
                File.WriteAllText(tempPath, validationScript);

                try
                {
                    // Execute validation script
                    string pythonExe = GetPythonExecutable();
                    // A null or empty interpreter path fails the check without running the script,
                    // and the finally block still deletes the file just written.
                    if (string.IsNullOrEmpty(pythonExe))
                    {
                        if (!silent)
                        {
                            Utils.LogWrite(LogEventType.Error, "DaVinci Resolve Setup", "Python 3 not found. DaVinci Resolve integration requires Python 3.");
                        }
                        else
                        {
                            Utils.DeepLogWrite("ValidateDaVinciResolveSetup: Python 3 not found (silent mode)");
                        }
                        return false;
                    }

                    using (Process process = new Process())
                    {
                        process.StartInfo.FileName = pythonExe;
                        // The script path is quoted so that a temp folder containing spaces still
                        // arrives as one argument.
                        process.StartInfo.Arguments = $"\"{tempPath}\"";
                        // UseShellExecute must be false for the output streams to be redirected,
                        // and CreateNoWindow keeps a console window from appearing on Windows.
                        process.StartInfo.UseShellExecute = false;
                        process.StartInfo.RedirectStandardOutput = true;
                        process.StartInfo.RedirectStandardError = true;
                        process.StartInfo.CreateNoWindow = true;

                        process.Start();
                        // Standard output is read to the end before standard error, and
                        // WaitForExit follows once both are closed, so this call blocks the
                        // current thread until the script finishes.
                        string output = process.StandardOutput.ReadToEnd().Trim();
                        string error = process.StandardError.ReadToEnd().Trim();
                        process.WaitForExit();

                        // The output also carries MODULE_OK and the path-detection print line
                        // ahead of the marker, so the substring test is the one that matches a
                        // successful run. Any other output, including an empty one, counts as
                        // failure.
                        if (output == "SETUP_OK" || output.Contains("SETUP_OK"))
                        {
                            return true; // All good
                        }
                        else
                        {
                            // Only show error dialog if DaVinci Resolve is still running (unless silent)
                            if (!silent && IsDaVinciResolveRunning())
                            {
                                ShowDaVinciResolveSetupError(output, error);
                            }
                            else if (silent)
                            {
                                Utils.DeepLogWrite("ValidateDaVinciResolveSetup: Silent mode - suppressing error dialog");
                            }
                            else
                            {
                                Utils.DeepLogWrite("ValidateDaVinciResolveSetup: DaVinci Resolve was quit during validation - suppressing error dialog");
                                Utils.SetMark("DaVinci Resolve was quit", true);
                            }
                            return false;
                        }
                    }
                }
                finally
                {
                    // Always clean up temporary file
                    if (File.Exists(tempPath))
                        File.Delete(tempPath);
                }
            }
            catch (Exception ex)
            {
                // This catch covers writing the temp file and starting the interpreter, among
                // other steps, and returns false after logging.
                Utils.LogWrite(LogEventType.Error, "DaVinci Resolve Setup", $"Validation failed: {ex.Message}");
                return false; // Exit silently
            }
        }

        // Show detailed setup error message with technical info
        private void ShowDaVinciResolveSetupError(string output, string error)
        {
            // Chooses the dialog text from the first marker found in the script output, testing
            // MODULE_ERROR, CONNECTION_ERROR, PROJECT_ERROR and API_ERROR in that order. Anything
            // else, such as a PROJECT_MANAGER_ERROR line, falls to the generic message, which
            // echoes the raw output and error text.
            string title = "DaVinci Resolve Setup";
            string message = "";

            if (output.Contains("MODULE_ERROR"))
            {
                message = "DaVinci Resolve Python API not found.\n\n" +
                         "Please ensure DaVinci Resolve is properly installed.\n\n" +
                         "If you're using DaVinci Resolve 18+, the Python API should be included.\n" +
                         "Try reinstalling DaVinci Resolve if the issue persists.";
            }
            else if (output.Contains("CONNECTION_ERROR"))
            {
                // Try to detect version info for better error messages
                string versionInfo = DetectDaVinciResolveVersion();
                // DetectDaVinciResolveVersion starts a second Python process synchronously, and on
                // success its output looks like VERSION:...|PRODUCT:.... The product test
                // lowercases the whole output and accepts either "studio" or "davinci resolve", so
                // PRODUCT:DaVinci Resolve Studio passes. A CONNECTION_FAILED result has no
                // PRODUCT: and fails.
                bool isStudio = versionInfo.Contains("PRODUCT:") && 
                               (versionInfo.ToLower().Contains("studio") || 
                                versionInfo.ToLower().Contains("davinci resolve"));
                bool hasVersion = versionInfo.Contains("VERSION:");

                // Only output that carries both markers gets the Studio text. Otherwise, a
                // CONNECTION_FAILED or MODULE_NOT_FOUND result gets the access warning. Everything
                // else, including DETECTION_FAILED or the interpreter-not-found text, is shown
                // verbatim inside the generic steps.
                if (hasVersion && isStudio)
                {
                    message = "DaVinci Resolve Studio detected but Connection Failed:\n\n" +
                             "✅ GOOD NEWS: You have DaVinci Resolve Studio with scripting support!\n\n" +
                             "Setup Instructions:\n" +
                             "1. Open DaVinci Resolve Studio\n" +
                             "2. Go to DaVinci Resolve > Preferences (⌘,)\n" +
                             "3. Navigate to 'System' tab\n" +
                             "4. In 'General Preferences' section:\n" +
                             "   • Set 'External scripting using' to 'Local' (as shown in your screenshot)\n" +
                             "   • If you see other network/scripting options, enable them\n" +
                             "5. Restart DaVinci Resolve completely\n" +
                             "6. Make sure a project is open\n" +
                             "7. Try the operation again\n\n" +
                             "⚠\uFE0F Note: Even Studio versions sometimes need the scripting setting adjusted.";
                }
                else if (versionInfo.Contains("CONNECTION_FAILED") || versionInfo.Contains("MODULE_NOT_FOUND"))
                {
                    message = "CRITICAL: DaVinci Resolve API Access Issue:\n\n" +
                             "Your current Resolve version may not support external scripting:\n\n" +
                             "• FREE DaVinci Resolve: has the Python API is DISABLED\n" +
                             "• Upgrade to DaVinci Resolve Studio for external scripting support\n" +
                             "• Free versions typically don't have the 'External scripting using' setting\n\n" +
                             "If you DO have STUDIO version:\n" +
                             "• Check Preferences > System > General for 'External scripting using' setting\n" +
                             "• Set it to 'Local' if available\n" +
                             "• Restart DaVinci Resolve completely\n" +
                             "• and Make sure a project is open\n\n";
                }
                else
                {
                    message = "DaVinci Resolve connection issue.\n\n" +
                             $"Detected version info: {versionInfo}\n\n" +
                             "Troubleshooting Steps:\n" +
                             "1. Verify you have DaVinci Resolve Studio (not free version)\n" +
                             "2. Check Preferences > System > General for 'External scripting using'\n" +
                             "3. Set 'External scripting using' to 'Local' if available\n" +
                             "4. Look for other network/scripting options and enable them\n" +
                             "5. Restart DaVinci Resolve completely\n" +
                             "6. Make sure a project is open\n" +
                             "7. Try again\n\n" +
                             "If still failing: Your version may have limited external API support";
                }
            }
            else if (output.Contains("PROJECT_ERROR"))
            {
                message = "No project is currently open in DaVinci Resolve.\n\n" +
                         "Please:\n" +
                         "1. Open DaVinci Resolve\n" +
                         "2. Create a new project or open an existing one\n" +
                         "3. Try the import operation again";
            }
            else if (output.Contains("API_ERROR"))
            {
                message = "DaVinci Resolve API error.\n\n" +
                         "This might be due to:\n" +
                         "• DaVinci Resolve version incompatibility\n" +
                         "• Scripting permissions not enabled\n" +
                         "• DaVinci Resolve not fully loaded\n\n" +
                         "Try:\n" +
                         "1. Restart DaVinci Resolve\n" +
                         "2. Wait for it to fully load\n" +
                         "3. Open a project\n" +
                         "4. Try again";
            }
            else
            {
                message = "Unknown DaVinci Resolve setup issue.\n\n" +
                         "Please ensure:\n" +
                         "• DaVinci Resolve is running\n" +
                         "• A project is open\n" +
                         "• Python scripting is enabled in preferences\n\n" +
                         $"Debug info: {output} {error}";
            }

            // Show error dialog on UI thread
            Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => Utils.ShowMessage(LogEventType.Error, title, message, "time=40"));
            // The dialog is queued on the UI thread without waiting, so this method sets the
            // status mark and returns before the dialog appears. Queuing it this way also lets the
            // method run off the UI thread.
            Utils.SetMark("DaVinci Resolve setup required", true);
        }

        // Main method to spot files to DaVinci Resolve Timeline
        private bool SpotResolve()
        {
            // Places queued files on the Resolve timeline. After validation it dequeues one entry
            // per file from each spot queue, measures the file through a BASS decoding stream and
            // works out start and end seconds for the chosen spot mode. It then passes the list to
            // the spot script builder and the runner, and returns true only when the runner
            // reports success.
            Utils.DeepLogWrite("SpotResolve: START>>>>>>");

            // Returns at once, without a status mark, unless a spot or transfer is in progress.
            if (!IsSpotting && !IsXfering)
            {
                return false;
            }

            bool result = false;
            int count = filesToSpot.Count;
            int sampleRate = 0;
            var currentSettings = elvezo.Models.elvezoOptions.Instance.TargetAppsOption;
            // The handle flag, mode index and naming option come from the shared options, so every
            // file in one batch uses the same settings.
            bool useHandles = currentSettings.IsSpotWithHandles;

            if (count == 0)
            {
                Utils.SetMark("No files to spot", true);
                return false;
            }

            // Validation comes before any dequeue, so a failed check leaves all spot queues
            // untouched.
            if (!ValidateDaVinciResolveSetup())
            {
                return false; // User-friendly error already shown
            }

            // Prepare file data for the spot script
            var fileSpotData = new List<(string filePath, TagModel model, string description, double start, double end, double originalLength)>();
            // This flag turns true as soon as any file goes through a handles branch, and it is
            // passed once for the whole batch.
            bool needsSampleRateChange = false;
            
            // The loop runs while the reference queue has items and takes one item from each of
            // the six spot queues per pass, so the queues must be filled in step. If any other
            // queue is shorter, Queue.Dequeue throws InvalidOperationException, which leaves this
            // method because the loop sits outside the try below.
            while (filesToReferenceForSpot.Count > 0)
            {
                TagModel tagModel = filesToReferenceForSpot.Dequeue();
                string sRegionName = descriptionsToSpot.Dequeue();
                sampleRate = GetTransferSampleRate(tagModel.sample_rate);
                sRegionName = Utils.RemoveDiacritics(sRegionName);
                string sFile = filesToSpot.Dequeue();
                double syncPoint = syncPointToSpot.Dequeue();
                int channels = channelsToSpot.Dequeue();
                int spotSampleRate = (int)sampleRateToSpot.Dequeue();
                
                // Create a temporary stream to get file info
                int tempStream = Bass.BASS_StreamCreateFile(sFile, 0, 0, BASSFlag.BASS_STREAM_DECODE);
                // The decode-only stream reads the file without playing it. Its byte length and
                // the tag's zoom offsets are all converted with this handle, so the three values
                // share one sample format.
                double fileLength = Bass.BASS_ChannelBytes2Seconds(tempStream, Bass.BASS_ChannelGetLength(tempStream));
                
                // With description naming off, the region name becomes the file name without its
                // extension, so Take 01.wav gives Take 01.
                if (!currentSettings.IsUseDescriptionForRegionName)
                {
                    var path = Path.GetFileNameWithoutExtension(sFile);
                    sRegionName = path;
                }

                // The zoom byte offsets mark the selected range. For a 16-bit stereo stream at 48
                // kHz, which is 192000 bytes per second, offsets 384000 and 960000 give 2 s and 5
                // s.
                double start = Bass.BASS_ChannelBytes2Seconds(tempStream, tagModel.zoomStartBytes);
                double end = Bass.BASS_ChannelBytes2Seconds(tempStream, tagModel.zoomEndBytes);
                double itemLength = end - start;
                // From here on originalLength carries the end time in seconds.
                double originalLength = end; // Default for non-region files
                
                // Debug logging for transfer settings
                Utils.DeepLogWrite($"DaVinci Resolve Timing Debug - File: {Path.GetFileName(sFile)}");
                Utils.DeepLogWrite($"TagModel bytes: zoomStartBytes={tagModel.zoomStartBytes}, zoomEndBytes={tagModel.zoomEndBytes}");
                Utils.DeepLogWrite($"File channels: {tagModel.channels}, Stream handle: {tempStream}");
                Utils.DeepLogWrite($"Channel flags: isDMixStereo={tagModel.isDMixStereo}, isDMixMono={tagModel.isDMixMono}, iSoloed={iSoloed}");
                
                // DaVinci Resolve Timing Debug Info
                Utils.DeepLogWrite($"DaVinci Resolve Timing Debug - File: {Path.GetFileName(sFile)}");
                Utils.DeepLogWrite($"TagModel bytes: zoomStartBytes={tagModel.zoomStartBytes}, zoomEndBytes={tagModel.zoomEndBytes}");
                Utils.DeepLogWrite($"File channels: {tagModel.channels}, Stream handle: {tempStream}");
                Utils.DeepLogWrite($"Channel flags: isDMixStereo={tagModel.isDMixStereo}, isDMixMono={tagModel.isDMixMono}, iSoloed={iSoloed}");
                // A forced reference of a region keeps the zoom start and end unchanged. Handles
                // on a region use mode 0 for the whole-file variant and any other index for the
                // handle variant. Every other file, including a region when neither flag applies,
                // is placed from 0 to the full file length.
                Utils.DeepLogWrite($"BASS conversion: start={start:F6}s, stop={end:F6}s, length={itemLength:F6}s");

                // Handle different spotting modes exactly like Pro Tools/Avid
                if (isForceRef && tagModel.IsRegion())
                {
                    // Normal spotting - use original region coordinates
                    Utils.DeepLogWrite($"SpotResolve: Spot Ref.");
                }
                else if (useHandles && tagModel.IsRegion())
                {
                    // Handles enabled for region - always use handle settings
                    Utils.DeepLogWrite($"SpotResolve: Spot with Handles DISABLED for DaVinci Resolve - using basic region spotting instead");
                    // Index 0 selects the whole-file variant; any other index selects the
                    // handle-expanded region.
                    if (currentSettings.IdxSpotWithHandles == 0)
                    {
                        // Full file length regardless of region
                        needsSampleRateChange = true;
                        // Whole-file handle mode applies PitchRatio first and FileRatio second.
                        // The end is derived from the scaled start plus the scaled length, after
                        // the channel scaling below has touched start and itemLength.
                        double fileRatio = FileRatio(tagModel);
                        start = PitchRatio(start, tagModel) * fileRatio;
                        itemLength = PitchRatio(itemLength, tagModel) * fileRatio;

                        // Apply channel adjustments like Pro Tools/Avid
                        if (tagModel.isDMixStereo && tagModel.channels != 0)
                        {
                            // Both values are multiplied by 2 divided by the channel count, so a
                            // 4-channel file halves them. The non-zero check keeps a zero channel
                            // count from producing infinite values.
                            start = start / tagModel.channels * 2;
                            itemLength = itemLength / tagModel.channels * 2;
                        }
                        else if ((tagModel.isDMixMono || iSoloed != 0) && tagModel.channels != 0)
                        {
                            // A mono downmix or any soloed channel divides by the full channel
                            // count, so 6 s on a 6-channel file becomes 1 s.
                            start /= tagModel.channels;
                            itemLength /= tagModel.channels;
                        }
                        else if (soundPlayer._IsSplitFiles)
                        {
                            // Split files are scaled up by SplitCount only when nothing is soloed;
                            // otherwise this branch leaves both values unchanged.
                            if (iSoloed == 0)
                            {
                                start *= soundPlayer.SplitCount;
                                itemLength *= soundPlayer.SplitCount;
                            }
                        }
                        // Take a region from 2 s to 5 s with both ratios at 1, which gives start 2
                        // and itemLength 3. A stereo downmix of a 4-channel file halves these to 1
                        // and 1.5, so the end becomes 2.5.
                        originalLength = start + itemLength;
                    }
                    else
                    {
                        // Region with handles - replicate exact Pro Tools/Avid logic
                        needsSampleRateChange = true;
                        // The handle length passes through PitchRatio and is rounded to two
                        // decimals, so 1.234 becomes 1.23.
                        double time = PitchRatio(GetHandleSeconds(), tagModel);
                        double fileRatio = FileRatio(tagModel);
                        time = Math.Round(time, 2);

                        // Calculate handle-expanded region based on original region coordinates
                        double originalStart = Bass.BASS_ChannelBytes2Seconds(tempStream, tagModel.zoomStartBytes);
                        double originalEnd = Bass.BASS_ChannelBytes2Seconds(tempStream, tagModel.zoomEndBytes);
                        double regionLength = originalEnd - originalStart;

                        // Apply PitchRatio and FileRatio like Pro Tools/Avid
                        double startPitchedAndFiled = PitchRatio(originalStart * fileRatio, tagModel);
                        double endPitchedAndFiled = PitchRatio(originalEnd * fileRatio, tagModel);
                        double lengthPitchedAndFiled = PitchRatio(regionLength * fileRatio, tagModel);

                        // Channel calculations happen AFTER PitchRatio/FileRatio (exact Pro Tools/Avid order)
                        if (tagModel.isDMixStereo && tagModel.channels != 0)
                        {
                            startPitchedAndFiled = startPitchedAndFiled / tagModel.channels * 2;
                            endPitchedAndFiled = endPitchedAndFiled / tagModel.channels * 2;
                            itemLength = itemLength / tagModel.channels * 2;
                        }
                        else if ((tagModel.isDMixMono || iSoloed != 0) && tagModel.channels != 0)
                        {
                            startPitchedAndFiled /= tagModel.channels;
                            endPitchedAndFiled /= tagModel.channels;
                            itemLength /= tagModel.channels;
                        }
                        else if (soundPlayer._IsSplitFiles)
                        {
                            if (iSoloed == 0)
                            {
                                startPitchedAndFiled *= soundPlayer.SplitCount;
                                itemLength *= soundPlayer.SplitCount;
                            }
                        }

                        // Final handle calculations exactly like Pro Tools/Avid
                        start = time;
                        // By default the clip starts at the handle time and runs for the scaled
                        // region length. A 1 s handle and a 5 to 8 s region with ratios of 1 give
                        // start 1 and end 4.
                        originalLength = start + lengthPitchedAndFiled;

                        if (start <= 0) start = 0;
                        // When the scaled region starts before the handle time, the region's own
                        // scaled start and end replace them. A region at 0.5 to 2 s with a 1 s
                        // handle gives start 0.5 and end 2.
                        if (startPitchedAndFiled < start)
                        {
                            start = startPitchedAndFiled;
                            originalLength = endPitchedAndFiled;
                        }

                        // The end is capped at the file length. If that cap or the scaling leaves
                        // the end at or before the start, the end moves to 0.1 s after the start,
                        // so the clip always has a positive length.
                        if (originalLength > fileLength) originalLength = fileLength;
                        if (originalLength <= start) originalLength = start + 0.1;
                    }
                }
                else
                {
                    // Non-region files or when handles are disabled - use full file
                    Utils.DeepLogWrite($"SpotResolve: Non-region file - using full file length");
                    // Start 0 and the decoded length place the whole file.
                    start = 0;
                    originalLength = fileLength;
                }

                // Free the temporary stream
                if (tempStream != 0)
                    Bass.BASS_StreamFree(tempStream);

                // Only the computed numbers are stored, after the stream has been freed. The end
                // slot receives originalLength and the last slot receives the full file length.
                fileSpotData.Add((sFile, tagModel, sRegionName, start, originalLength, fileLength));
                count--;
            }

            // Always use the AddClip method
            try
            {
                // The builder receives every file entry, the batch-wide sample-rate flag, the
                // handle mode index and the naming option. An exception from the builder or the
                // runner is logged and reported as a timeline failure, and the queues are already
                // drained by then.
                string resolveScript = CreateResolveSpotScriptWithHandles(fileSpotData, needsSampleRateChange, 
                    currentSettings.IdxSpotWithHandles, currentSettings.IsUseDescriptionForRegionName);
                
                result = ExecuteResolvePythonScript(resolveScript);

                if (!result)
                {
                    Utils.SetMark("Failed - Check setup instructions", true);
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "DaVinci Resolve Spot", ex.Message);
                Utils.SetMark("Error adding to Timeline", true);
                result = false;
            }

            Utils.DeepLogWrite("SpotResolve: END <<<<<<");
            return result;
        }

        // Detect DaVinci Resolve version and product info
        private string DetectDaVinciResolveVersion()
        {
            // Runs a small Python script and returns its trimmed standard output as is, such as
            // VERSION:...|PRODUCT:..., CONNECTION_FAILED, MODULE_NOT_FOUND or ERROR:.... The
            // path-detection print line may come first, so callers test the result with Contains.
            // Without an interpreter it returns a fixed Unknown text, and any exception yields
            // DETECTION_FAILED.
            try
            {
                string detectionScript = $@"#!/usr/bin/env python3
import sys
import os{GetEnhancedResolvePathDetection()}

try:
    import DaVinciResolveScript as dvr_script
    resolve = dvr_script.scriptapp('Resolve')
    if resolve:
        version_info = resolve.GetVersion()
        product_name = resolve.GetProductName()
        print(f'VERSION:{{version_info}}|PRODUCT:{{product_name}}')
    else:
        print('CONNECTION_FAILED')
except ImportError:
    print('MODULE_NOT_FOUND')
except Exception as e:
    print(f'ERROR:{{e}}')
";

                // The temp file is named like the one used in validation, with its own prefix, and
                // the finally block deletes it whether or not the script ran.
                string tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"elvezo_version_{Guid.NewGuid().ToString("N").Substring(0, 8)}.py");
                File.WriteAllText(tempPath, detectionScript);

                try
                {
                    string pythonExe = GetPythonExecutable();
                    if (string.IsNullOrEmpty(pythonExe))
                    {
                        return "Unknown (Python 3 not found)";
                    }

                    using (Process process = new Process())
                    {
                        process.StartInfo.FileName = pythonExe;
                        process.StartInfo.Arguments = $"\"{tempPath}\"";
                        process.StartInfo.UseShellExecute = false;
                        process.StartInfo.RedirectStandardOutput = true;
                        process.StartInfo.RedirectStandardError = true;
                        process.StartInfo.CreateNoWindow = true;

                        process.Start();
                        string output = process.StandardOutput.ReadToEnd().Trim();
                        process.WaitForExit();
                        return output;
                    }
                }
                finally
                {
                    if (File.Exists(tempPath))
                        File.Delete(tempPath);
                }
            }
            catch
            {
                return "DETECTION_FAILED";
            }
        }
        
        // Create Python script for importing files to Media Pool
        private string CreateResolveImportScript(List<string> filePaths, List<string> descriptions)
        {
            // Builds the import script text by concatenation. It joins the path-detection block, a
            // connection sequence that checks each Resolve object in turn, literal Python lists of
            // paths and descriptions, and the import and renaming code. Nothing runs here; the
            // caller hands the text to the runner.
            string script = $@"#!/usr/bin/env python3
import sys
import os{ GetEnhancedResolvePathDetection()}

try:
    import DaVinciResolveScript as dvr_script
except ImportError as e:
    print(f'ERROR: DaVinci Resolve Python module not found: {{e}}')
    print('Please ensure DaVinci Resolve is installed and scripting is enabled')
    sys.exit(1)

def main():
    try:
        # Initialize DaVinci Resolve
        resolve = dvr_script.scriptapp('Resolve')
        if not resolve:
            print('ERROR: Failed to get Resolve object')
            return False
            
        project_manager = resolve.GetProjectManager()
        if not project_manager:
            print('ERROR: Failed to get ProjectManager')
            return False
            
        project = project_manager.GetCurrentProject()
        if not project:
            print('ERROR: No current project')
            return False
            
        media_pool = project.GetMediaPool()
        if not media_pool:
            print('ERROR: Failed to get MediaPool')
            return False
        
        media_storage = resolve.GetMediaStorage()
        if not media_storage:
            print('ERROR: Failed to get MediaStorage')
            return False
        
        # Import files to media pool
        file_paths = [";

            // Add file paths
            foreach (string filePath in filePaths)
            {
                // JsonConvert.ToString wraps each path in double quotes and escapes backslashes,
                // quotes and control characters, which yields a valid Python string literal. For
                // example, C:\Audio\a.wav is written as "C:\\Audio\\a.wav".
                script += $@"
            {JsonConvert.ToString(filePath)},";
            }
            // TrimEnd works on the whole script, so only the final comma goes. With an empty list
            // there is no comma, and the text still ends at the opening bracket, which gives an
            // empty Python list.
            script = script.TrimEnd(','); // Remove trailing comma

            script += $@"
        ]
        descriptions = [";

            // Add descriptions
            foreach (string description in descriptions)
            {
                // Escape description as a Python string literal
                string escapedDescription = JsonConvert.ToString(description);
                script += $@"
            {escapedDescription},";
            }
            script = script.TrimEnd(','); // Remove trailing comma

            // The naming option is read when the script is built and written as True or False, so
            // later changes do not affect text already built. In the script, missing files are
            // dropped with a warning, and descriptions are taken by the original index so they
            // stay paired. Imported clips are matched to valid_files by position and renamed to
            // the description or to the bare file name. The script exits with status 0 only when
            // Resolve returns a non-empty clip list.
            script += $@"
        ]
        use_description_for_region_name = {(elvezo.Models.elvezoOptions.Instance.TargetAppsOption.IsUseDescriptionForRegionName ? "True" : "False")}
        # Filter existing files
        valid_files = []
        valid_descriptions = []
        for path_index, file_path in enumerate(file_paths):
            if os.path.exists(file_path):
                valid_files.append(file_path)
                valid_descriptions.append(descriptions[path_index] if path_index < len(descriptions) else 'No Description')
            else:
                print(f'WARNING: File not found: {{file_path}}')
        
        if not valid_files:
            print('ERROR: No valid files to import')
            return False
        
        # Import to media pool
        imported_clips = media_storage.AddItemListToMediaPool(valid_files)
        
        if imported_clips:
            print(f'SUCCESS: Imported {{len(imported_clips)}} files to media pool')
            for file_index, (clip, data) in enumerate(zip(imported_clips, valid_files)):
                print('Processing file ' + str(file_index + 1) + '/' + str(len(imported_clips)) + ': ' + data)
            
                # Debug: Check if clip is valid
                if clip is None:
                    print('ERROR: Clip ' + str(file_index + 1) + ' is None')
                    continue
            
                print('Clip ' + str(file_index + 1) + ' type: ' + str(type(clip)))
            
                # OPTION 2: Set custom media pool clip properties (MediaPoolItem.SetClipProperty)
                try:
                    if use_description_for_region_name:
                        custom_clip_name = valid_descriptions[file_index] if file_index < len(valid_descriptions) else 'No Description'
                    else:
                        # Use filename without extension
                        custom_clip_name = os.path.splitext(os.path.basename(data))[0]
                    clip.SetClipProperty('Clip Name', custom_clip_name)
                    print('CUSTOM PROPERTY: Set media pool clip name to: ' + custom_clip_name)
                except Exception as e:
                    print('Warning: Could not set media pool clip property: ' + str(e))
            
            return True
        else:
            print('ERROR: Failed to import files to media pool')
            return False
            
    except Exception as e:
        print(f'ERROR: Exception in import script: {{str(e)}}')
        return False

if __name__ == '__main__':
    success = main()
    sys.exit(0 if success else 1)
";

            // The logged count is the number of paths passed in, before the script drops any
            // missing files.
            Utils.DeepLogWrite($"CreateResolveImportScript: Script created for {filePaths.Count} files");

            return script;
        }
    }
}

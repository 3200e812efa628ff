/*
 * Caches cloud audio that arrives in chunks and sends queued sounds to DaVinci Resolve.
 * StreamDownloadProc matches the BASS download callback signature. It appends each chunk to a
 * cache file through the shared _fs, iCloudFile and iCloudFileLength. At the end of a download it
 * marks the file complete and then starts the playlist, waveform and post-download follow-up work.
 * XferToDaVinciResolve and SpotResolve first check Resolve by running a generated Python script.
 * Only when that check passes do they drain the spot queues and run an import or timeline script
 * built from them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reactive.Concurrency;
using System.Runtime.InteropServices;
using System.Threading;
using elvezo.Model;
using elvezo.Models;
using elvezo.Models.Options;
using elvezo.WPFSoundVisualizationLib;
using ReactiveUI;
using Un4seen.Bass;

namespace elvezo.ViewModels;

public partial class MainWindowViewModel
{
		/// <summary>
		/// Handles one chunk of a download: a non-zero buffer is appended to the cache file, and a
		/// zero buffer ends the download. The user pointer carries the cloud file id. The byte
		/// count in iCloudFileLength both sets the resume offset and is compared with the stream's
		/// file size to decide whether the download finished.
		/// </summary>
		public void StreamDownloadProc(IntPtr buffer, int length, IntPtr user)
		{
			// Without a cache path there is nowhere to write, so every chunk is dropped.
			if (string.IsNullOrEmpty(cloudTempFullPath))
				return;

			// In local or preview cloud mode nothing is cached and no end-of-download work runs.
			if (Instance.isLocalCloud || Instance.IsPreviewCloud)
				return;

			// The id comes from the pointer's value and is not dereferenced.
			long fileId = user.ToInt32();
			// The cache file is opened lazily on the first chunk, and the active cloud file id is
			// published at the same time. A chunk of the same download after a failed write
			// reopens the file where its written bytes end.
			if (_fs == null)
			{
				// Exchange returns the previous id. Example: file 7 has 4096 bytes counted and a
				// write failure nulled _fs. The next chunk for id 7 finds 7 already stored and
				// seeks to 4096, while a new id starts at 0.
				long offset = Interlocked.Exchange(ref iCloudFile, fileId) == fileId ? iCloudFileLength : 0;
				try
				{
					// OpenWrite does not truncate, so an existing file is overwritten from the
					// seek offset onward.
					_fs = File.OpenWrite(cloudTempFullPath);
					_fs.Seek(offset, SeekOrigin.Begin);
				}
				catch (Exception e)
				{
					Helper.Utils.LogWrite(Helper.LogEventType.Error, "StreamDownloadProc:" + e.Message);
					// The chunk is dropped and _fs stays null, so the next callback tries to open
					// the file again.
					return;
				}
			}

			// End of download
			if (buffer == IntPtr.Zero)
			{
				// Both the try and the catch return, so a zero buffer never reaches the write
				// below. The finally block runs in either case, even when flushing or closing
				// throws.
				try
				{
					_fs.Flush();
					_fs.Close();
					_fs = null;
					isDownloading = false;
					return;
				}
				catch (Exception e)
				{
					// SetMark is marshalled to the main thread because this callback can run on
					// another thread.
					RxApp.MainThreadScheduler.Schedule(() =>
					{
						Utils.SetMark("StreamDownloadProc: Error!", true);
					});
					Helper.Utils.LogWrite(Helper.LogEventType.Error, "StreamDownloadProc:" + e.Message);
					return;
				}
				finally
				{
					isDownloading = false;
					// Clearing the id means the next download opens at offset 0, unless its id is
					// also 0.
					Interlocked.Exchange(ref iCloudFile, 0L);

					// Marker file that tells the download is complete
					string finPath = string.IsNullOrEmpty(cloudTempFullPath) ? null : Path.ChangeExtension(cloudTempFullPath, ".fin");
					if (finPath != null && !File.Exists(finPath))
					{
						// The marker is an empty file; its handle is disposed at once.
						using (File.CreateText(finPath))
						{
						}
					}

					long streamEndPos = 0;
					// With no stream in slot 0 the end position stays 0, which passes the
					// completeness check below.
					if (soundPlayer.Streams[0] != 0)
						streamEndPos = Bass.BASS_StreamGetFilePosition(soundPlayer.Streams[0], BASSStreamFilePosition.BASS_FILEPOS_END);

					if (finPath != null)
					{
						// BASS_FILEPOS_END gives the stream's file size, and -1 means the query
						// failed. Example: a size of 5,000,000 with 4,800,000 bytes written
						// deletes the marker, so the file counts as unfinished.
						if (streamEndPos > iCloudFileLength || streamEndPos == -1)
						{
							// Incomplete download
							File.Delete(finPath);
						}
						else
						{
							bool isWaveformZoom = !elvezoOptions.Instance.WaveformOption.IsDisableWaveformZoom;
							// SelectedSound is read now, before the scheduled work runs, so later
							// selection changes don't alter which item is recorded.
							SoundViewModel item = SelectedSound;

							if (item != null)
							{
								// This catch only covers scheduling; exceptions inside the lambda
								// occur later on the main thread.
								try
								{
									RxApp.MainThreadScheduler.Schedule(() =>
									{
										Tools.NodeTreeViewModel.Instance?.History?.Add(item);
										Helper.Utils.DeepLogWrite("Added fully downloaded cloud file to Playlist: " + item.filename);
									});
								}
								catch (Exception ex)
								{
									Helper.Utils.DeepLogWrite("Error adding cloud file to Playlist: " + ex.Message);
								}
							}

							// For cloud items, waveform data is built here only when a cache path
							// is set and that file does not exist yet. Otherwise a temporary
							// waveform is made only when caching is off.
							if (item != null && item.is_cloudpack == elvezo.Model.Enum.CloudPackType.Cloud)
							{
								if (!string.IsNullOrEmpty(sCachePath) && !File.Exists(sCachePath))
								{
									// This runs on the callback thread. The zoom waveform is then
									// generated from the finished temp file on the main thread.
									WaveformEngine.Instance.BuildWaveformData(item, sCachePath, null);
									if (isWaveformZoom)
									{
										RxApp.MainThreadScheduler.Schedule(() =>
										{
											WaveformEngine.Instance.GenerateTempWaveform(Instance.cloudTempFullPath, null);
										});
									}
								}
								else if (!_WaveformOption.IsUseWaveformCaching)
								{
									if (isWaveformZoom)
									{
										RxApp.MainThreadScheduler.Schedule(() =>
										{
											WaveformEngine.Instance.GenerateTempWaveform(Instance.cloudTempFullPath, null);
										});
									}
								}
							}
							else if (isWaveformZoom)
							{
								RxApp.MainThreadScheduler.Schedule(() =>
								{
									// The flag is read when the scheduled work runs, not when it
									// is queued.
									if (WaveformEngine.Instance.bCacheDrawing)
										WaveformEngine.Instance.GenerateTempWaveform(Instance.cloudTempFullPath, null);
								});
							}

							// The post-download command runs only on the branch where the download
							// counted as complete.
							PostDLCmd();
						}
					}
					// Resetting the count lets the next download start from zero. It happens after
					// the completeness check, which needed the old value.
					iCloudFileLength = 0;
				}
			}

			try
			{
				// The buffer is reused across chunks and only grows; it is reallocated when a
				// chunk is larger than any earlier one.
				if (_data == null || _data.Length < length)
					_data = new byte[length];

				// The byte count is added only after the copy and write, so a chunk whose write
				// fails is not counted.
				Marshal.Copy(buffer, _data, 0, length);
				_fs.Write(_data, 0, length);
				iCloudFileLength += length;
			}
			catch (Exception e)
			{
				// Matches the exception text, so a closed-file failure is logged separately from
				// other write errors.
				if (e.ToString().Contains("Cannot access a closed file"))
				{
					Helper.Utils.LogWrite(Helper.LogEventType.Error, "StreamDownloadProc: BASS Killed!");
					Helper.Utils.DeepLogWrite("Closed File: Killing BASS!");
				}
				else
				{
					Helper.Utils.LogWrite(Helper.LogEventType.Error, "StreamDownloadProc:" + e.Message);
				}
				// Dropping the stream lets the next chunk reopen the file. Because this chunk was
				// never counted, the reopen resumes at the last counted byte.
				try { _fs?.Dispose(); } catch (Exception) { }
				_fs = null;
				isDownloading = false;
				Helper.Utils.DeepLogWrite("StreamDownloadProc Exception" + e.ToString());
			}
		}

		private void PostDLCmd()
		{
			// An empty command skips scheduling; otherwise the command runs later on the main
			// thread.
			if (postDLCmd == "")
				return;

			RxApp.MainThreadScheduler.Schedule(RunPostDownloadCommand);
		}

		/// <summary>
		/// Maps the transfer option index to a rate. Indexes 0 and 2 both give 48000, and any
		/// out-of-range index also falls back to 48000; for example, index 3 gives 88200.
		/// </summary>
		private int GetTransferSampleRate()
		{
			int idxSampleRate = elvezoOptions.Instance.TransfersOption.IdxSampleRate;
			int[] sampleRates = { 48000, 44100, 48000, 88200, 96000, 176400, 192000 };

			if (idxSampleRate >= 0 && idxSampleRate < sampleRates.Length)
				return sampleRates[idxSampleRate];

			return 48000;
		}

		/// <summary>
		/// Returns Python source that extends sys.path with Resolve scripting locations. It is
		/// inserted right after the "import os" line of the validation script. On Windows it also
		/// fills in the RESOLVE_SCRIPT_LIB value from the running process.
		/// </summary>
		private string GetEnhancedResolvePathDetection()
		{
			// The Windows path is looked up only while the field is empty. If no Resolve process
			// is found, the field stays empty and the lookup repeats on the next call.
			if (OperatingSystem.IsWindows() && string.IsNullOrEmpty(_InstalledPathForResolveOnWindows))
			{
				Process[] resolveProcesses = Process.GetProcessesByName("Resolve");
				if (resolveProcesses != null && resolveProcesses.Length != 0)
				{
					// Reading MainModule can throw. The caller's try/catch turns that into a
					// failed validation.
					_InstalledPathForResolveOnWindows = Path.Combine(Path.GetDirectoryName(resolveProcesses[0].MainModule.FileName), "fusionscript.dll");
					// Escape for use inside a Python string literal
					_InstalledPathForResolveOnWindows = _InstalledPathForResolveOnWindows.Replace("\\", "\\\\").Replace("'", "\\'");
				}
			}

			// The string opens with a newline, so the appended code starts on its own line. Inside
			// this verbatim string a doubled quote produces one quote character in the Python
			// text. The script prints a status line about the paths it found. That line comes
			// before any marker the caller looks for.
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

		/// <summary>
		/// Imports every queued file into the Media Pool as one batch. NumFiles is read before the
		/// queues are drained, so the success message reports the original count.
		/// </summary>
		private bool XferToDaVinciResolve()
		{
			int NumFiles = filesToSpot.Count;
			
			if (NumFiles == 0)
			{
				Utils.SetMark("No files to transfer", true);
				return false;
			}

			// Pre-flight validation
			if (!ValidateDaVinciResolveSetup())
			{
				// Validation runs before any dequeue, so a failed check leaves both queues intact
				// for a later attempt.
				return false;
			}

			try
			{
				// Prepare file paths and descriptions for batch import
				List<string> filePaths = new List<string>();
				List<string> descriptions = new List<string>();

				// Collect all files to import
				while (filesToSpot.Count > 0)
				{
					// Both queues are emptied fully and separately. The two lists are therefore
					// not paired by index unless the queues were filled together.
					string fileName = filesToSpot.Dequeue();
					filePaths.Add(fileName);
				}

				while (descriptionsToSpot.Count > 0)
				{
					string description = descriptionsToSpot.Dequeue();
					descriptions.Add(description);
				}

				// Create a Python script for batch import
				string pythonScript = CreateResolveImportScript(filePaths, descriptions);
				
				// Execute the import operation
				if (ExecuteResolvePythonScript(pythonScript))
				{
					// The success message needs a true result from the script run; a false result
					// only shows the generic failure mark.
					if (NumFiles == 1)
					{
						Utils.SetMark("File imported to Media Pool", true);
					}
					else
					{
						Utils.SetMark($"{NumFiles} Files imported to Media Pool", true);
					}
					return true;
				}
				else
				{
					Utils.SetMark("Failed - Check setup instructions", true);
					return false;
				}
			}
			catch (Exception e)
			{
				Helper.Utils.LogWrite(Helper.LogEventType.Error, "DaVinci Resolve Import", e.Message);
				Utils.SetMark("Error importing to Media Pool", true);
				return false;
			}
		}

		private bool IsDaVinciResolveRunning()
		{
			try
			{
				var processes = Process.GetProcesses();
				// This is a case-insensitive substring match, so any process whose name contains
				// "resolve" or "DaVinci" counts, except system services named "systemd-...".
				var resolveProc = System.Linq.Enumerable.FirstOrDefault(processes, p => 
					!p.ProcessName.StartsWith("systemd-", StringComparison.OrdinalIgnoreCase) &&
					(p.ProcessName.Contains("resolve", StringComparison.OrdinalIgnoreCase) ||
					p.ProcessName.Contains("DaVinci", StringComparison.OrdinalIgnoreCase)));
				// Any matching process counts, regardless of how many match.
				return resolveProc != null;
			}
			catch (Exception e)
			{
				// If process enumeration throws, Resolve is treated as not running.
				Helper.Utils.DeepLogWrite("IsDaVinciResolveRunning: Error checking process: " + e.Message);
				return false;
			}
		}

		/// <summary>
		/// Checks the whole chain by running a Python script, which needs a Python interpreter, the
		/// Resolve module, a connection, a project manager and an open project. Each step prints
		/// one marker. Only SETUP_OK means success, and silent mode writes problems to the deep log
		/// instead of showing them.
		/// </summary>
		private bool ValidateDaVinciResolveSetup(bool silent = false)
		{
			try
			{
				// First check if DaVinci Resolve is running
				if (!IsDaVinciResolveRunning())
				{
					Helper.Utils.DeepLogWrite("ValidateDaVinciResolveSetup: DaVinci Resolve is not running - skipping validation");
					if (!silent)
					{
						Utils.SetMark("DaVinci Resolve not running", true);
					}
					// A missing Resolve process fails fast, without looking for Python or writing
					// a script.
					return false;
				}

				// Create a simple Python script to test DaVinci Resolve connectivity
				string testScript = @"#!/usr/bin/env python3
import sys
import os" + GetEnhancedResolvePathDetection() + @"

try:
    import DaVinciResolveScript as dvr_script
    print('MODULE_OK')
except ImportError as e:
    print(f'MODULE_ERROR:{e}')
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
            print(f'CONNECTION_ERROR:DaVinci Resolve scripting not enabled: {e}')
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
    print(f'API_ERROR:{e}')
    sys.exit(1)
";

				// Save and execute the test script
				string tempScriptPath = Path.Combine(Path.GetTempPath(), "elvezo_validate_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".py");
				// The GUID fragment gives each run its own file name, so overlapping validations
				// don't overwrite each other's script.
				File.WriteAllText(tempScriptPath, testScript);

				try
				{
					string pythonExecutable = GetPythonExecutable();
					// A null or empty result means no interpreter was found. The finally block
					// below still removes the script.
					if (string.IsNullOrEmpty(pythonExecutable))
					{
						if (!silent)
						{
							Helper.Utils.LogWrite(Helper.LogEventType.Error, "DaVinci Resolve Setup", 
								"Python 3 not found. DaVinci Resolve integration requires Python 3.");
						}
						else
						{
							Helper.Utils.DeepLogWrite("ValidateDaVinciResolveSetup: Python 3 not found (silent mode)");
						}
						return false;
					}

					using (Process process = new Process())
					{
						process.StartInfo.FileName = pythonExecutable;
						// Quote the temporary file path to handle spaces in macOS temp directory names
						process.StartInfo.Arguments = $"\"{tempScriptPath}\"";
						process.StartInfo.UseShellExecute = false;
						process.StartInfo.RedirectStandardOutput = true;
						process.StartInfo.RedirectStandardError = true;
						process.StartInfo.CreateNoWindow = true;

						process.Start();
						// Standard output is read to the end before waiting, because the
						// redirected streams must be drained for the process to finish.
						string output = process.StandardOutput.ReadToEnd().Trim();
						string errorOutput = process.StandardError.ReadToEnd().Trim();
						process.WaitForExit();

						// Check results
						if (output == "SETUP_OK" || output.Contains("SETUP_OK"))
						{
							// Contains is needed because the path-detection code prints its own
							// line before the marker.
							return true;
						}
						else
						{
							// Only show error UI if not in silent mode and DaVinci Resolve is still running
							if (!silent && IsDaVinciResolveRunning())
							{
								// Resolve is checked again, so a program that quit during
								// validation gets a short mark instead of the setup dialog.
								ShowDaVinciResolveSetupError(output, errorOutput);
							}
							else if (silent)
							{
								Helper.Utils.DeepLogWrite("ValidateDaVinciResolveSetup: Silent mode - suppressing error dialog");
							}
							else
							{
								Helper.Utils.DeepLogWrite("ValidateDaVinciResolveSetup: DaVinci Resolve was quit during validation - suppressing error dialog");
								Utils.SetMark("DaVinci Resolve was quit", true);
							}
							return false;
						}
					}
				}
				finally
				{
					// Clean up temporary file
					if (File.Exists(tempScriptPath))
					{
						// This runs on every exit from the inner try, including the early return
						// when Python is missing.
						File.Delete(tempScriptPath);
					}
				}
			}
			catch (Exception e)
			{
				Helper.Utils.LogWrite(Helper.LogEventType.Error, "DaVinci Resolve Setup", 
					$"Validation failed: {e.Message}");
				return false;
			}
		}

		/// <summary>
		/// Picks a message from the first marker found, in the order MODULE_ERROR,
		/// CONNECTION_ERROR, PROJECT_ERROR, API_ERROR. A PROJECT_MANAGER_ERROR output contains none
		/// of these, so it ends up in the final branch with the raw output attached.
		/// </summary>
		private void ShowDaVinciResolveSetupError(string output, string error)
		{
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
				// Detect if it might be a version issue
				string versionInfo = DetectDaVinciResolveVersion();
				// Both lowercase tests run on the whole version text and need the PRODUCT: marker
				// as well.
				bool isResolveStudio = versionInfo.Contains("PRODUCT:") && 
									 (versionInfo.ToLower().Contains("studio") || 
									  versionInfo.ToLower().Contains("davinci resolve"));
				
				if (versionInfo.Contains("VERSION:") && isResolveStudio)
				{
					// User has Studio version, help them fix the setting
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
							"⚠️ Note: Even Studio versions sometimes need the scripting setting adjusted.";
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
							"• and Make sure a project is open\n\n" +
							"";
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

			// Show the error dialog on the UI thread
			Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
			{
				// The dialog is queued on the UI thread, so this method returns without waiting
				// for it.
				Utils.ShowMessage(Helper.LogEventType.Error, title, message, "time=40");
			});
			
			// The mark is set right away, before the queued dialog appears.
			Utils.SetMark("DaVinci Resolve setup required", true);
		}


		/// <summary>
		/// Builds one timeline entry per queued reference and places all of them with a single
		/// script. Each pass takes one item from each of six queues: references, descriptions,
		/// files, sync points, channels and sample rates. These queues must therefore hold matching
		/// entries in the same order.
		/// </summary>
		private bool SpotResolve()
		{
			Helper.Utils.DeepLogWrite("SpotResolve: START>>>>>>");
			if (!IsSpotting && !IsXfering)
					return (false);

			// This stays false unless the script run succeeds.
			bool bRV = false;
			int NumFiles = filesToSpot.Count;
			TargetAppsOption targetAppsOption = elvezoOptions.Instance.TargetAppsOption;
			bool bSpotWithHandles = targetAppsOption.IsSpotWithHandles;

			if (NumFiles == 0)
			{
				Utils.SetMark("No files to spot", true);
				return false;
			}

			// Pre-flight validation
			if (!ValidateDaVinciResolveSetup())
			{
				return false;
			}

			// Collect file data for import
			List<(string fileName, TagModel tagModel, string description, double timelineStart, double timelineEnd, double fileLength)> spotData = 
				new List<(string, TagModel, string, double, double, double)>();
				
			// This is set only on the two handle branches. It is passed to the script builder
			// together with the selected handle mode.
			bool needsSpotWithHandles = false; // Track if we actually use Spot with Handles
			
			while (filesToReferenceForSpot.Count > 0)
			{
				TagModel tagModel = filesToReferenceForSpot.Dequeue();
				string desc = descriptionsToSpot.Dequeue();
				long spotSampleRate = tagModel.sample_rate;
				GetTransferSampleRate((int)spotSampleRate);

				desc = Utils.RemoveDiacritics(desc);

				string fileName = filesToSpot.Dequeue();
				double syncPoint = syncPointToSpot.Dequeue();
				int iChans = channelsToSpot.Dequeue();
				long iSR = sampleRateToSpot.Dequeue();

				// Get file length in seconds without loading entire file into memory
				int tempHandle = Bass.BASS_StreamCreateFile(fileName, 0, 0, BASSFlag.BASS_STREAM_DECODE);
				long fileLengthBytes = Bass.BASS_ChannelGetLength(tempHandle);
				double fLength = Bass.BASS_ChannelBytes2Seconds(tempHandle, fileLengthBytes);

				if (!targetAppsOption.IsUseDescriptionForRegionName)
					desc = System.IO.Path.GetFileNameWithoutExtension(fileName);

				// Region byte offsets are turned into seconds using this file's format.
				double rStart1 = Bass.BASS_ChannelBytes2Seconds(tempHandle, tagModel.zoomStartBytes);
				double rEnd1 = Bass.BASS_ChannelBytes2Seconds(tempHandle, tagModel.zoomEndBytes);
				double rLength1 = rEnd1 - rStart1;
				double rEnd1Adjusted = rEnd1; // Keep track of adjusted end time

				// ENHANCED TIMING DEBUG FOR SHORT FILE ISSUE
				Helper.Utils.DeepLogWrite($"DaVinci Resolve Timing Debug - File: {System.IO.Path.GetFileName(fileName)}");
				Helper.Utils.DeepLogWrite($"TagModel bytes: zoomStartBytes={tagModel.zoomStartBytes}, zoomEndBytes={tagModel.zoomEndBytes}");
				Helper.Utils.DeepLogWrite($"File channels: {tagModel.channels}, Stream handle: {tempHandle}");
				Helper.Utils.DeepLogWrite($"Channel flags: isDMixStereo={tagModel.isDMixStereo}, isDMixMono={tagModel.isDMixMono}, iSoloed={iSoloed}");
				
				Helper.Utils.DeepLogWrite($"DaVinci Resolve Timing Debug - File: {System.IO.Path.GetFileName(fileName)}");
				Helper.Utils.DeepLogWrite($"TagModel bytes: zoomStartBytes={tagModel.zoomStartBytes}, zoomEndBytes={tagModel.zoomEndBytes}");
				Helper.Utils.DeepLogWrite($"File channels: {tagModel.channels}, Stream handle: {tempHandle}");
				Helper.Utils.DeepLogWrite($"Channel flags: isDMixStereo={tagModel.isDMixStereo}, isDMixMono={tagModel.isDMixMono}, iSoloed={iSoloed}");
				
				Helper.Utils.DeepLogWrite($"BASS conversion: start={rStart1:F6}s, stop={rEnd1:F6}s, length={rLength1:F6}s");

				// DaVinci Resolve doesn't support Spot with Handles due to Python API limitations
				// For DaVinci Resolve, always use standard Spot behavior (Spot ref = Spot with handles for Resolve)
				if (isForceRef && tagModel.IsRegion())
				{
					Helper.Utils.DeepLogWrite($"SpotResolve: Spot Ref.");
					// This gives us same result
				}
				else if (bSpotWithHandles && tagModel.IsRegion())
				{
					// DaVinci Resolve limitation: Spot with Handles is DISABLED for Resolve
					Helper.Utils.DeepLogWrite($"SpotResolve: Spot with Handles DISABLED for DaVinci Resolve - using basic region spotting instead");
					
					// Mode 0 scales the region by pitch and file ratio, then applies channel
					// compensation. Example: a start of 12 s on a 6-channel stereo downmix gives
					// 12/6*2 = 4 s. A mono downmix or a soloed channel gives 12/6 = 2 s, and a
					// split count of 2 gives 24 s.
					if (targetAppsOption.IdxSpotWithHandles == 0)
					{
						needsSpotWithHandles = true; // Mark that we actually use Spot with Handles concept
						double trimRatio1 = FileRatio(tagModel);

						// MULTI-CHANNEL PROCESSING: Apply same logic as other DAWs for proper region calculation
						rStart1 = PitchRatio(rStart1, tagModel);
						rLength1 = PitchRatio(rLength1, tagModel);

						rStart1 *= trimRatio1;
						rLength1 *= trimRatio1;

						// Apply proper channel mixing compensation for timing calculations
						if (tagModel.isDMixStereo && tagModel.channels != 0)
						{
							// Stereo player with downmixed source - adjust timing calculation
							rStart1 = rStart1 / tagModel.channels * 2;
							rLength1 = rLength1 / tagModel.channels * 2;
						}
						else if ((tagModel.isDMixMono || iSoloed != 0) && tagModel.channels != 0)
						{
							// Mono player OR channel soloed - adjust timing calculation
							rStart1 /= tagModel.channels;
							rLength1 /= tagModel.channels;
						}
						else if (soundPlayer._IsSplitFiles && iSoloed == 0)
						{
							// Split files without channel soloing - apply split compensation for timing only
							// This adjusts timing calculations but preserves multi-channel structure
							rStart1 *= soundPlayer.SplitCount;
							rLength1 *= soundPlayer.SplitCount;
						}
						// Note: For normal multi-channel files, no timing adjustment needed
						// The end is fixed after the channel and split compensation above, so both
						// ends carry it.
						rEnd1Adjusted = rStart1 + rLength1;
					}
					else
					{
						needsSpotWithHandles = true; // Mark that we actually use Spot with Handles concept
						// The handle length is pitch-adjusted and then rounded to two decimals
						// before it is used as the timeline start. Example: 1.4567 s becomes 1.46
						// s.
						double dPRatio = PitchRatio(GetHandleSeconds(), tagModel);
						double trimRatio1 = FileRatio(tagModel);
						double rH = Math.Round(dPRatio, 2);
						
						// CRITICAL: Use session bytes for timing calculation, NOT ratioRect.Left
						// Session timing should remain independent of fRatio for timeline placement
						double rStart1_session = Bass.BASS_ChannelBytes2Seconds(tempHandle, tagModel.zoomStartBytes);
						double rEnd1_session = Bass.BASS_ChannelBytes2Seconds(tempHandle, tagModel.zoomEndBytes);
						double rLength1_session = rEnd1_session - rStart1_session;
						
						// Apply fRatio only to the audio content start position (ratioRect.Left equivalent)
						double rStart1_corrected = PitchRatio(rStart1_session * trimRatio1, tagModel);
						double rEnd1_corrected = PitchRatio(rEnd1_session * trimRatio1, tagModel);
						double rLength1_corrected = PitchRatio(rLength1_session * trimRatio1, tagModel);

						// Apply proper channel mixing compensation
						if (tagModel.isDMixStereo && tagModel.channels != 0)
						{
							// Stereo player with downmixed source - adjust timing calculation
							rStart1_corrected = rStart1_corrected / tagModel.channels * 2;
							rEnd1_corrected = rEnd1_corrected / tagModel.channels * 2;
							rLength1_corrected = rLength1_corrected / tagModel.channels * 2;
						}
						else if ((tagModel.isDMixMono || iSoloed != 0) && tagModel.channels != 0)
						{
							// Mono player OR channel soloed - adjust timing calculation
							rStart1_corrected /= tagModel.channels;
							rEnd1_corrected /= tagModel.channels;
							rLength1_corrected /= tagModel.channels;
						}
						else if (soundPlayer._IsSplitFiles && iSoloed == 0)
						{
							// Split files without channel soloing - apply split compensation for timing only
							rStart1_corrected *= soundPlayer.SplitCount;
							rLength1_corrected *= soundPlayer.SplitCount;
						}
						// Note: For normal multi-channel files, no timing adjustment needed
						
						// Use session timing for timeline placement (needed for cloud mode proper positioning)
						// but pitch/channel corrected content timing for actual region
						rStart1 = rH; // Handle adjustment for timeline placement
						rEnd1Adjusted = rStart1 + rLength1_corrected;
						
						// Final bounds validation
						if (rStart1 <= 0) rStart1 = 0;
						// If the corrected content starts before the handle start, the corrected
						// start and end are used instead. Example: with a handle of 1.5 s and a
						// corrected start of 0.8 s, the start becomes 0.8 s.
						if (rStart1_corrected < rStart1) 
						{
							rStart1 = rStart1_corrected;
							rEnd1Adjusted = rEnd1_corrected;
						}
						// The end is capped at the file length. Any end not past the start becomes
						// start plus 0.1 s, so the entry always has a positive length.
						if (rEnd1Adjusted > fLength) rEnd1Adjusted = fLength;
						if (rEnd1Adjusted <= rStart1) rEnd1Adjusted = rStart1 + 0.1;
					}
				}
				else
				{
					// Non-region files: use full file length
					Helper.Utils.DeepLogWrite($"SpotResolve: Non-region file - using full file length");
					// Regions also reach this branch when neither forced reference nor handles
					// apply. They are placed as the whole file, from 0 to the measured length.
					rStart1 = 0;
					rEnd1Adjusted = fLength;
				}

				// Clean up temporary handle
				if (tempHandle != 0)
					Bass.BASS_StreamFree(tempHandle);

				// Queue this file for batch import
				spotData.Add((fileName, tagModel, desc, rStart1, rEnd1Adjusted, fLength));

				NumFiles -= 1;
			}

			try
			{
				// All collected entries go into one script, so a single failure reports the whole
				// batch as failed.
				string pythonScript = CreateResolveSpotScriptWithHandles(spotData, needsSpotWithHandles, targetAppsOption.IdxSpotWithHandles, targetAppsOption.IsUseDescriptionForRegionName);
				bRV = ExecuteResolvePythonScript(pythonScript);
				
				if (!bRV)
				{
					Utils.SetMark("Failed - Check setup instructions", true);
				}
			}
			catch (Exception e)
			{
				Helper.Utils.LogWrite(Helper.LogEventType.Error, "DaVinci Resolve Spot", e.Message);
				Utils.SetMark("Error adding to Timeline", true);
				bRV = false;
			}

			Helper.Utils.DeepLogWrite("SpotResolve: END <<<<<<");
			return (bRV);
		}

}

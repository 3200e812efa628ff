using Avalonia;
using Avalonia.Threading;
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Text.Json;
using Un4seen.Bass;
using elvezo.ViewModels.Tools;
using Usb.Events;
using elvezo.Models;

namespace elvezo
{
    /// <summary>
    /// Wraps one effect plug-in on a mixer channel. Stream holds the native plug-in handle, and 0
    /// means nothing is loaded. Most methods return early or return false while Stream is 0.
    /// </summary>
    public class VSTPlugin
    {

        #region External

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, 
            CharSet = CharSet.Auto)]
        public delegate void PluginEditorClosedCallback(int x, int y, int isClosed); 

        [DllImport("libBass_VST3.dylib", CharSet = CharSet.Ansi)]
        public static extern int BASS_VST3_ChannelSetDSPEx(int chHandle, string dllFile, uint flags, int priority, IntPtr pluginList, int pluginListSize, int pluginID, bool isShow, int x, int y, PluginEditorClosedCallback mountPointCallback, string title);

        [DllImport("libBass_VST3.dylib", CharSet = CharSet.Ansi)]
        public static extern int BASS_VST3_StorePreset(string presetPath, int uid, int vstHandle);

        [DllImport("libBass_VST3.dylib", CharSet = CharSet.Ansi)]
        public static extern bool BASS_VST3_RecallPreset(string presetPath, int vstHandle);

        [DllImport("libBass_VST3.dylib", CharSet = CharSet.Ansi)]
        public static extern int BASS_VST3_GetParamCount(int vstHandle);

        [DllImport("libBass_VST3.dylib", CharSet = CharSet.Ansi)]
        public static extern float BASS_VST3_GetParam(int vstHandle, int paramIndex);

        [DllImport("libBass_VST3.dylib", CharSet = CharSet.Ansi)]
        public static extern bool BASS_VST3_SetParam(int vstHandle, int paramIndex, float value);

        [DllImport("libBass_VST3.dylib", CharSet = CharSet.Ansi)]
        public static extern int BASS_VST3_ChannelSetDSP(int chHandle, string dllFile, int flags, int priority, bool isShow, int x, int y, PluginEditorClosedCallback mountPointCallback, string title);

        [DllImport("libBass_VST3.dylib", CharSet = CharSet.Ansi)]
        public static extern bool BASS_VST3_SetBypass(int vstHandle, bool state);

        [DllImport("libBass_VST3.dylib", CharSet = CharSet.Ansi)]
        public static extern bool BASS_VST3_GetBypass(int vstHandle);

        [DllImport("libBass_VST3.dylib", CharSet = CharSet.Ansi)]
        public static extern bool BASS_VST3_ChannelRemoveDSP(int chHandle, int vstHandle);

        [DllImport("libBass_VST3.dylib", CharSet = CharSet.Ansi)]
        public static extern void BASS_VST3_ShowEditor(int vstHandle, bool isShow, int x, int y, PluginEditorClosedCallback mountPointCallback, string title);

        [DllImport("libBass_VST3.dylib", CharSet = CharSet.Ansi)]
        public static extern void BASS_VST3_ShowHideEditor(int vstHandle, bool isShow);

        [DllImport("libBass_VST3.dylib", CharSet = CharSet.Ansi)]
        public static extern void BASS_VST3_GetParamInfo(int vstHandle, int paramIndex, ref ParameterInfo info);
        #endregion

        #region Properties
        public bool FxpPreset {
            get => isPresetFxp;
            set => isPresetFxp = value;
        }
        private bool isPresetFxp;
        public string FxpPresetPath {
            get => fxpPresetPath;
            set => fxpPresetPath = value;
        }
        private string fxpPresetPath;

        private string path;
        public string Path { get => path; }

        private string name;
        public string Name { get => name; }

        private int uid;
        public int UID { get => uid; }

        private string connectionString;
        /// <summary>
        /// Expects tab-separated fields: name or file path, UID, plug-in path. With fewer than
        /// three fields, name, uid and path keep their earlier values, but Params is still cleared.
        /// </summary>
        public string ConnectionString
        {
            get => connectionString;
            set
            {
                connectionString = value;
                Params.Clear();
                char[] delimiterChars = { '\t' };
                var sep = connectionString.Split(delimiterChars);

                if (sep.Length > 2)
                {
                    name = System.IO.Path.GetFileName(sep[0]);
                    uid = 0;
                    try
                    {
                        // A UID that does not parse leaves uid at 0. Open then loads the plug-in
                        // with the path-only call instead of the call that takes a UID.
                        uid = Convert.ToInt32(sep[1]);
                    }
                    catch (Exception) { }
                    path = sep[2];
                }

                // Load pos from elvezoOption.VSTEditorWindowPos
                var pos = elvezoOptions.Instance.ProcessOption.VSTEditorWindowPos.Where(x => x.VSTPath == path).FirstOrDefault();
                if (pos != null)
                {
                    StartX = pos.X;
                    StartY = pos.Y;
                }
            }
        }

        private int stream;
        public int Stream
        {
            get => stream;
            set => stream = value;
        }

        private int mixer;
        public int MixerVST
        {
            get => mixer;
            set => mixer = value;
        }

        private int scope;
        public int Scope
        {
            get => scope;
            set => scope = value;
        }

        public ObservableCollection<float> Params;

        private bool bypass;
        public bool ByPass
        {
            get => bypass;
            set => bypass = value;
        }

        private bool _isEditorOpen;
        public bool isEditorOpen
        {
            get => _isEditorOpen;
            set => _isEditorOpen = value;
        }

        public string Title
        {
            // Scope 1 gives "Mon 1 - name". Scope 5 gives "3 - name", because Scope - 2 is the
            // number shown to the user.
            get => Scope < 3 ? $"Mon {Scope} - {name}" : $"{Scope - 2} - {name}";
        }
        #endregion

        private string _presetPath = "";
        public int StartX;
        public int StartY;

        public PluginEditorClosedCallback callback;
        public bool IsClosed;
        public bool IsShowingEditor; // Track if this plugin should have its editor visible
        public bool IsProgrammaticEditorAction; // Flag to distinguish user clicks from programmatic changes

        // Global lock to prevent concurrent VST operations that cause deadlocks
        private static readonly System.Threading.SemaphoreSlim _globalVstSemaphore = new System.Threading.SemaphoreSlim(1, 1);
        /// <summary>
        /// This is the time RecallPreset waits for the shared lock. If the wait runs out, that
        /// plug-in's recall is skipped without any log entry.
        /// </summary>
        private static readonly int VstOperationTimeoutMs = 5000; // 5 second timeout for operations

        #region Constructors
        public VSTPlugin()
        {
            connectionString = "";
            path = "";
            name = "";
            uid = 0;
            Stream = 0;
            Scope = 0;
            Params = new ObservableCollection<float>();
            ByPass = false;
            FxpPreset = false;
            fxpPresetPath = "";
            isLoadFxp = false; // Initialize load-time FXP flag

            // The native side calls this with the editor window position. isClosed is 1 when the
            // window has closed. The position is always written into the shared options list,
            // keyed by path, and a new entry is added if none exists yet.
            callback = (x, y, isClosed) =>
            {
                // Move pos
                StartX = x;
                StartY = y;
                var pos = elvezoOptions.Instance.ProcessOption.VSTEditorWindowPos.Where(x => x.VSTPath == path).FirstOrDefault();
                if (pos != null)
                {
                    pos.X = x;
                    pos.Y = y;
                }
                else
                {
                    elvezoOptions.Instance.ProcessOption.VSTEditorWindowPos.Add(new Models.Options.VSTEditorWindowPos() { VSTPath = path, X = x, Y = y });
                }
                
                // Call SaveProcessOptionWithCooldown for VST window position changes (normal mode only)
                if (isClosed == 1 && !elvezo.ViewModels.Tools.ProcessViewModel.IsLoadingPreset)
                    elvezo.ViewModels.Tools.ProcessViewModel.Instance.SaveProcessOptionWithCooldown();
                
                // Handle manual VST editor close only when user manually closes, not during programmatic actions
                if (Scope > 0 && isClosed == 1 && !IsProgrammaticEditorAction)
                {
                    // Only update IsShowEye for manual user closures
                    elvezo.Helper.Utils.DeepLogWrite($"User manually closed VST editor for slot {this.Scope}, updating eye state", "/Users/dev/Desktop/GitHub/elvezo/elvezo/VSTPlugin.cs", ".ctor", 398);
                    
                    // Prevent VST editor callbacks during preset loading from interfering with UI state
                    if (elvezo.ViewModels.Tools.ProcessViewModel.Instance != null && elvezo.ViewModels.Tools.ProcessViewModel.IsLoadingPreset)
                    {
                        elvezo.Helper.Utils.DeepLogWrite($"SKIPPING eye state update during preset loading for slot {this.Scope}", "/Users/dev/Desktop/GitHub/elvezo/elvezo/VSTPlugin.cs", ".ctor", 403);
                        // Skip eye updates during preset loading to prevent corruption
                    }
                    else
                    {
                        // Update the eye icon state for the corresponding VST
                        if (Scope == 1)
                            elvezo.ViewModels.Tools.ProcessViewModel.Instance.Monitor1VST.IsShowEye = false;
                        else if (Scope == 2)
                            elvezo.ViewModels.Tools.ProcessViewModel.Instance.Monitor2VST.IsShowEye = false;
                        else
                        {
                            int vstIdx = Scope - 3;
                            if (vstIdx >= 0 && vstIdx < elvezo.ViewModels.Tools.ProcessViewModel.Instance.VSTItemList.Count)
                                elvezo.ViewModels.Tools.ProcessViewModel.Instance.VSTItemList[vstIdx].IsShowEye = false;
                        }
                        
                        // Update _isEditorOpen to false since user closed the editor
                        _isEditorOpen = false;
                        IsShowingEditor = false;
                        
                        // Update eye icon for all hidden editors
                        elvezo.ViewModels.Tools.ProcessViewModel.Instance.CheckAllHideEditor();
                    }
                }
                else if (isClosed == 1)
                {
                    // This is a programmatic close, just reset the flag
                    IsShowingEditor = false;
                }
                
                // IsClosed is updated on every callback, so a callback with isClosed 0 marks the
                // editor as open again.
                IsClosed = (isClosed == 1);
            };
        }
        #endregion
        public void SavePreset(string presetPath, int slot)
        {
            // Maps the internal slot number to the number used in file names. For example, slot 0
            // gives 1 and slot 4 gives 3. CopyPreset and RecallPreset use the same formula, so
            // their file names match this one.
            var realSlot = slot >= 2 ? slot - 1 : slot + 1;
            // Without a name, the file name would have no plug-in part, so nothing is saved.
            if (string.IsNullOrEmpty(name))
            {
                elvezo.Helper.Utils.LogWrite(Helper.LogEventType.Error, $"Cannot save VST preset for slot {slot} - plugin name is null or empty", "/Users/dev/Desktop/GitHub/elvezo/elvezo/VSTPlugin.cs", "SavePreset", 448);
                return;
            }
            
            var k = $"{realSlot}_{name}.preset";
            var filePath = System.IO.Path.Combine(presetPath, k);
            var backupPath = filePath + ".bak";
            
            elvezo.Helper.Utils.DeepLogWrite($"VSTPlugin.SavePreset: Slot {slot} (display {realSlot}), Saving to {filePath}", "/Users/dev/Desktop/GitHub/elvezo/elvezo/VSTPlugin.cs", "SavePreset", 456);
            
            try
            {
                // Ensure preset directory exists
                if (!System.IO.Directory.Exists(presetPath))
                {
                    System.IO.Directory.CreateDirectory(presetPath);
                }
                
                // Any existing file is moved aside first, and put back if the store fails
                if (File.Exists(filePath))
                    File.Move(filePath, backupPath, true);
                    
                // This is remembered before storing so that CopyPreset can copy from it later. It
                // is set even if the store below fails.
                _presetPath = filePath;
                
                // The native store returns 0 on failure. In that case the BASS error code is
                // logged.
                var result = BASS_VST3_StorePreset(filePath, 0, Stream);
                if (result == 0)
                {
                    var bassError = Bass.BASS_ErrorGetCode();
                    elvezo.Helper.Utils.LogWrite(Helper.LogEventType.Warning, $"Failed to save VST preset for slot {slot}: BASS error {(int)bassError}", "/Users/dev/Desktop/GitHub/elvezo/elvezo/VSTPlugin.cs", "SavePreset", 483);
                    if (File.Exists(backupPath))
                        File.Move(backupPath, filePath, true);
                }
                else
                {
                    elvezo.Helper.Utils.DeepLogWrite($"Successfully saved VST preset for slot {slot} to {filePath}", "/Users/dev/Desktop/GitHub/elvezo/elvezo/VSTPlugin.cs", "SavePreset", 488);
                    if (File.Exists(backupPath))
                        File.Delete(backupPath);
                }
            }
            catch (Exception ex)
            {
                // Log any exception from SavePreset
                elvezo.Helper.Utils.LogWrite(Helper.LogEventType.Error, $"Error saving VST preset for slot {slot}: {ex.Message}", "/Users/dev/Desktop/GitHub/elvezo/elvezo/VSTPlugin.cs", "SavePreset", 493);
                try
                {
                    if (File.Exists(backupPath))
                        File.Move(backupPath, filePath, true);
                }
                catch { }
            }
        }

        /// <summary>
        /// Copies the last file written by SavePreset into presetPath under this slot's name.
        /// Errors are logged, and the slot's files stay when the source cannot be read.
        /// </summary>
        public void CopyPreset(string presetPath, int slot)
        {
            var realSlot = slot >= 2 ? slot - 1 : slot + 1;
            // Rename
            var k = $"{realSlot}_{name}.preset";
            var filePath = System.IO.Path.Combine(presetPath, k);

            // Delete preset files
            var presetFiles = System.IO.Directory.GetFiles(presetPath);

            try
            {
                // The source is copied aside first, so the target slot keeps its files if the
                // source cannot be read.
                var tempCopy = System.IO.Path.GetTempFileName();
                System.IO.File.Copy(_presetPath, tempCopy, true);

                foreach (var presetFile in presetFiles)
                {
                    var n = System.IO.Path.GetFileName(presetFile);
                    // Removes every file for this slot number, whatever plug-in name it has. This
                    // includes any file already at the target name.
                    if (n.StartsWith(realSlot.ToString() + "_"))
                        System.IO.File.Delete(presetFile);
                }

                System.IO.File.Move(tempCopy, filePath, true);
            }
            catch (Exception ex)
            {
                elvezo.Helper.Utils.LogWrite(Helper.LogEventType.Error, $"Error copying VST preset for slot {slot}: {ex.Message}");
            }
        }

        /// <summary>
        /// A plug-in counts as alive when it has a handle and returns a non-negative parameter
        /// count; a hidden editor does not matter.
        /// </summary>
        public bool IsStreamValid()
        {
            if (Stream == 0)
                return false;
                
            // Test if the VST plugin is responsive by trying a simple operation
            try
            {
                // Try to get the parameter count as a health check
                int paramCount = BASS_VST3_GetParamCount(Stream);
                return paramCount >= 0; // Any non-negative value means plugin is responsive
            }
            catch
            {
                // If we get any exception, the plugin is not responsive
                return false;
            }
        }

        /// <summary>
        /// Goes beyond IsStreamValid: the first parameter must also read as a finite number. A
        /// plug-in with zero parameters passes on the count alone.
        /// </summary>
        public bool IsPluginReadyForPresets()
        {
            try
            {
                if (!IsStreamValid())
                    return false;
                    
                // Additional check: Try to get plugin info to ensure it's fully initialized
                int paramCount = BASS_VST3_GetParamCount(Stream);
                if (paramCount < 0)
                    return false;
                    
                // For plugins with parameters, test if we can read at least one
                if (paramCount > 0)
                {
                    try
                    {
                        var testParam = BASS_VST3_GetParam(Stream, 0);
                        // If we can read a parameter value, plugin is likely ready
                        if (double.IsNaN(testParam) || double.IsInfinity(testParam))
                            return false;
                    }
                    catch
                    {
                        return false;
                    }
                }
                
                return true;
            }
            catch
            {
                return false;
            }
        }

        public async Task RecallPreset(string presetPath, int slot)
        {
            // Wait for global semaphore with timeout to prevent deadlocks
            bool semaphoreAcquired = await _globalVstSemaphore.WaitAsync(VstOperationTimeoutMs);
            if (!semaphoreAcquired)
            {
                // If we can't acquire the semaphore within timeout, skip this plugin
                // to prevent blocking the entire preset loading process
                return;
            }

            try
            {
                // Validate plugin state before attempting recall
                if (!IsStreamValid() || string.IsNullOrEmpty(Name))
                    return;
                
                var realSlot = slot >= 2 ? slot - 1 : slot + 1;
                var k = $"{realSlot}_{Name}.preset";
                var filePath = System.IO.Path.Combine(presetPath, k);

                elvezo.Helper.Utils.LogWrite(Helper.LogEventType.Information, "Looking for preset file: " + filePath, "/Users/dev/Desktop/GitHub/elvezo/elvezo/VSTPlugin.cs", "RecallPreset", 606);

                if (!System.IO.File.Exists(filePath))
                {
                    elvezo.Helper.Utils.LogWrite(Helper.LogEventType.Warning, "Preset file not found: " + filePath, "/Users/dev/Desktop/GitHub/elvezo/elvezo/VSTPlugin.cs", "RecallPreset", 610);
                    return;
                }

                elvezo.Helper.Utils.LogWrite(Helper.LogEventType.Information, "Calling BASS_VST3_RecallPreset for " + Name, "/Users/dev/Desktop/GitHub/elvezo/elvezo/VSTPlugin.cs", "RecallPreset", 614);

                var result = false;
                try
                {
                    result = BASS_VST3_RecallPreset(filePath, Stream);
                }
                catch (AccessViolationException ex)
                {
                    // Access violations indicate unmanaged memory corruption
                    // This typically means the plugin was destroyed while we're trying to access it
                    elvezo.Helper.Utils.LogWrite(Helper.LogEventType.Error, "Access violation in preset recall for " + Name + ": " + ex.Message, "/Users/dev/Desktop/GitHub/elvezo/elvezo/VSTPlugin.cs", "RecallPreset", 624);
                    // Mark this plugin as problematic
                    IsClosed = true;
                    Stream = 0;
                    return;
                }
                catch (SEHException ex)
                {
                    // Structured Exception Handling exception
                    elvezo.Helper.Utils.LogWrite(Helper.LogEventType.Error, "SEH exception in preset recall for " + Name + ": " + ex.Message, "/Users/dev/Desktop/GitHub/elvezo/elvezo/VSTPlugin.cs", "RecallPreset", 632);
                    IsClosed = true;
                    Stream = 0;
                    return;
                }
                catch (Exception ex)
                {
                    // Other managed exceptions
                    elvezo.Helper.Utils.LogWrite(Helper.LogEventType.Error, "Unexpected exception in preset recall for " + Name + ": " + ex.Message, "/Users/dev/Desktop/GitHub/elvezo/elvezo/VSTPlugin.cs", "RecallPreset", 640);
                    return;
                }
                
                if (result)
                {
                    elvezo.Helper.Utils.LogWrite(Helper.LogEventType.Information, "Successfully recalled preset for " + Name, "/Users/dev/Desktop/GitHub/elvezo/elvezo/VSTPlugin.cs", "RecallPreset", 646);
                    
                    // Add small delay to allow parameter updates to complete
                    await Task.Delay(300);
                }
                else
                {
                    // Get the last BASS error to understand why it failed
                    var bassError = Bass.BASS_ErrorGetCode();
                    elvezo.Helper.Utils.LogWrite(Helper.LogEventType.Warning, $"Preset recall failed for {Name} - BASS Error: {bassError}", "/Users/dev/Desktop/GitHub/elvezo/elvezo/VSTPlugin.cs", "RecallPreset", 653);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Always release the semaphore to prevent deadlocks
                try
                {
                    _globalVstSemaphore.Release();
                }
                catch
                {
                    // Ignore any errors when releasing semaphore
                }
            }
        }

        public override string ToString()
        {
            // Uses the same tab-separated order as ConnectionString, with a fourth field for
            // bypass ("True" or "False"). Name and path are lower-cased.
            return Name.ToLower() + "\t" + UID.ToString() + "\t" + Path.ToLower() + "\t" + ByPass.ToString();
        }

        public void ShowHideEditor(bool isShow)
        {
            if (isShow)
                ShowEditor();
            else
                HideEditor();
        }

        /// <summary>
        /// Returns null when the plug-in reports zero parameters. Returns the empty Params
        /// collection when no plug-in is loaded.
        /// </summary>
        public ObservableCollection<float> LoadParams()
        {
            Params.Clear();
            if (Stream != 0)
            {
                int paramsCount = BASS_VST3_GetParamCount(Stream);

                if (paramsCount == 0)
                    return null;

                for (int i = 0; i < paramsCount; i++)
                {
                    // Each read value is also logged, so one log line is written per parameter.
                    float value = (float)BASS_VST3_GetParam(Stream, i);
                    Params.Add(value);
                    
                    
                  
                    elvezo.Helper.Utils.LogWrite(Helper.LogEventType.Information, string.Format("GetParams():(" + i.ToString() + ") " + value.ToString()), "/Users/dev/Desktop/GitHub/elvezo/elvezo/VSTPlugin.cs", "LoadParams", 714);
                }
            }

            return Params;
        }

        /// <summary>
        /// Scope becomes slotIdx + 1, which is the numbering the editor title and the close
        /// callback rely on.
        /// </summary>
        public bool Open(int _MixerVST, int slotIdx, bool isShow = true)
        {
            if (Path.Length == 0)
                return false;

            // The plug-in path must be an existing directory, because the plug-in bundle is a
            // folder. A path to a plain file is rejected.
            if (!System.IO.Directory.Exists(path))
                return false;

            Scope = slotIdx + 1;

            // If a plug-in is already loaded, its handle is kept and only the bypass and load
            // flags are reset.
            if (Stream == 0)
            {
                MixerVST = _MixerVST;
                var pPluginList = IntPtr.Zero;

                // Buffer Allocation for PluginList (256KB)
                pPluginList = Marshal.AllocHGlobal(262140);
                try
                {
                    if (UID != 0)
                    {
                        // Open plugin with delegated UI support
                        Stream = BASS_VST3_ChannelSetDSPEx(MixerVST, Utils.szStringBuilder(this.Path).ToString(), 0, 0, pPluginList, 262140, this.UID, isShow, StartX, StartY, callback, Title);
                    }
                    else
                    {
                        // Open plugin with delegated UI support
                        Stream = BASS_VST3_ChannelSetDSP(MixerVST, Path, 0, 0, isShow, StartX, StartY, callback, Title);
                    }

                    IsClosed = false;
                }
                catch (Exception ex)
                {
                    Stream = 0;
                    elvezo.Helper.Utils.LogWrite(Helper.LogEventType.Error, "VSTPlugin.Open:\t" + Path + "\terror: " + ex.ToString(), "/Users/dev/Desktop/GitHub/elvezo/elvezo/VSTPlugin.cs", "Open", 773);
                }
                finally
                {
                    Marshal.FreeHGlobal(pPluginList);
                }
            }

            // Bypass state is reset even when the plug-in was already loaded.
            this.ByPass = false;
            this.isLoadFxp = false; // Initialize the load-time flag
            return Stream != 0;
        }

        /// <summary>
        /// Returns false when nothing is loaded or when the plug-in is already in the requested
        /// state. ByPass is set before the native call, so it follows the request even if that call
        /// fails.
        /// </summary>
        public bool SetByPass(bool _ByPass)
        {
            if(Stream != 0)
            {
                var b = BASS_VST3_GetBypass(Stream);
                if (b != _ByPass)
                {
                    this.ByPass = _ByPass;
                    var r = BASS_VST3_SetBypass(Stream, _ByPass);
                    return r;
                }
            }

            return false;
        }

        public bool FxpStore()
        {
            var success = false;
            try
            {
                elvezo.Helper.Utils.LogWrite(Helper.LogEventType.Information, string.Format("FxpStore(): - START>>"), "/Users/dev/Desktop/GitHub/elvezo/elvezo/VSTPlugin.cs", "FxpStore", 953);
                if (Stream != 0)
                {
                    // Paths longer than 255 characters are refused before any file is touched.
                    if (FxpPresetPath.Length > 255)
                    {
                        Utils.SetMark("Preset path is too long!");
                        elvezo.Helper.Utils.LogWrite(Helper.LogEventType.Information, string.Format("FxpStore(): The Preset can't be Saved because the specified path is too long."), "/Users/dev/Desktop/GitHub/elvezo/elvezo/VSTPlugin.cs", "FxpStore", 960);
                    }
                    else
                    {
                        var content = "";

                        // Get the parameters:
                        var VSTParaCount = BASS_VST3_GetParamCount(Stream);
                        // A plug-in with no parameters writes no file and returns false.
                        if (VSTParaCount == 0)
                            return false;

                        elvezo.Helper.Utils.LogWrite(Helper.LogEventType.Information, string.Format("FxpStore(): VSTParaCount: " + VSTParaCount.ToString()), "/Users/dev/Desktop/GitHub/elvezo/elvezo/VSTPlugin.cs", "FxpStore", 969);
                        for (var i = 0; i < VSTParaCount; i++)
                        {
                            var value = (float)BASS_VST3_GetParam(Stream, i);
                            // Writes each value with invariant culture and a trailing comma. For
                            // example, values 0.5 and 1 produce "0.5,1,". The decimal point never
                            // turns into a comma in other locales.
                            content += string.Format(CultureInfo.InvariantCulture, "{0},", value);
                            elvezo.Helper.Utils.LogWrite(Helper.LogEventType.Information, string.Format("FxpStore(): content: (" + i.ToString() + ") " + content), "/Users/dev/Desktop/GitHub/elvezo/elvezo/VSTPlugin.cs", "FxpStore", 974);
                        }


                        // Save collected preset settings to *.fxp File
                        try
                        {
                            // Creates or truncates the file first, so the append below always
                            // writes into an empty file.
                            using (var createFile = new FileStream(FxpPresetPath, FileMode.Create, FileAccess.ReadWrite))
                            {
                                createFile.SetLength(0);
                            }

                            using (var rawDataFile = File.AppendText(FxpPresetPath))
                            {
                                rawDataFile.WriteLine(content);
                                rawDataFile.Close();
                                elvezo.Helper.Utils.LogWrite(Helper.LogEventType.Information, string.Format("FxpStore(): - 7 content: " + content), "/Users/dev/Desktop/GitHub/elvezo/elvezo/VSTPlugin.cs", "FxpStore", 987);
                            }
                        }
                        catch (Exception ex)
                        {
                            Utils.SetMark("Plugin Preset Save Error 1!");
                            elvezo.Helper.Utils.LogWrite(Helper.LogEventType.Information, string.Format("FxpStore(1): " + ex.ToString()), "/Users/dev/Desktop/GitHub/elvezo/elvezo/VSTPlugin.cs", "FxpStore", 993);
                            return false;
                        }

                        elvezo.Helper.Utils.LogWrite(Helper.LogEventType.Information, string.Format("FxpStore(): - Finished!"), "/Users/dev/Desktop/GitHub/elvezo/elvezo/VSTPlugin.cs", "FxpStore", 997);
                        success = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.SetMark("Plugin Preset Save Error 2!");
                elvezo.Helper.Utils.LogWrite(Helper.LogEventType.Error, string.Format("FxpStore(2): " + ex.ToString()), "/Users/dev/Desktop/GitHub/elvezo/elvezo/VSTPlugin.cs", "FxpStore", 1007);
                return false;
            }
            return success;
        }

        /// <summary>
        /// Returns true whenever a plug-in is loaded and no exception is thrown. The native show
        /// call does not report success.
        /// </summary>
        public bool ShowEditor()
        {
            if (Stream == 0)
            {
                return false;
            }
            
            // Reset IsClosed flag BEFORE showing to ensure callbacks get fired
            IsClosed = false;
            
            // DURING PRESET LOADING: Don't actually show editors, just update state
            if (ProcessViewModel.Instance != null && ProcessViewModel.IsLoadingPreset)
            {
                // Update our tracking state but don't call the native BASS function
                _isEditorOpen = true;
                IsShowingEditor = true;
                return true;
            }
            
            _isEditorOpen = true;
            IsShowingEditor = true;
            // A caller that marked the action programmatic itself may show the editor during
            // restoration; it is read before the flag is set below.
            bool isCallerProgrammatic = IsProgrammaticEditorAction;
            // This stays set during the native call, so any close callback it triggers is treated
            // as an app action, not a user close.
            IsProgrammaticEditorAction = true; // Mark as programmatic action
            
            try
            {
                // Don't actually show VST editors during preset restoration
                // This prevents auto-show behavior when loading presets
                bool isPresetRestoration = false;
                if (ProcessViewModel.Instance != null)
                {
                    // Check if we're in preset restoration mode
                    var field = ProcessViewModel.Instance.GetType().GetField("_isPresetRestoration", 
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    if (field != null)
                    {
                        isPresetRestoration = (bool)field.GetValue(ProcessViewModel.Instance);
                    }
                }
                
                if (!isPresetRestoration || isCallerProgrammatic)
                {
                    BASS_VST3_ShowEditor(Stream, true, StartX, StartY, callback, Title);
                }
                
                // Don't depend on pointer return - just track that we're showing it
                return true;
            }
            catch (Exception ex)
            {
                // If editor show fails, don't fail silently
                elvezo.Helper.Utils.LogWrite(Helper.LogEventType.Error, "Error showing VST editor: " + ex.Message, "/Users/dev/Desktop/GitHub/elvezo/elvezo/VSTPlugin.cs", "ShowEditor", 1064);
                return false;
            }
            finally
            {
                IsProgrammaticEditorAction = false;
            }
        }

        public bool HideEditor()
        {
            if (Stream == 0)
            {
                return false;
            }
            
            // DURING PRESET LOADING: Don't actually hide editors, just update state
            if (ProcessViewModel.Instance != null && ProcessViewModel.IsLoadingPreset)
            {
                // Update our tracking state but don't call the native BASS function
                _isEditorOpen = false;
                IsShowingEditor = false;
                return true;
            }
            
            IsProgrammaticEditorAction = true; // Mark as programmatic action
            
            try
            {
                // Call the BASS function to hide the editor
                BASS_VST3_ShowHideEditor(Stream, false);
                _isEditorOpen = false;
                IsShowingEditor = false;
                // Marks the editor closed here, without waiting for the close callback.
                IsClosed = true;
                
                // Don't fail if this returns unexpected values
                return true;
            }
            catch (Exception ex)
            {
                elvezo.Helper.Utils.LogWrite(Helper.LogEventType.Error, "Error hiding VST editor: " + ex.Message, "/Users/dev/Desktop/GitHub/elvezo/elvezo/VSTPlugin.cs", "HideEditor", 1104);
                return false;
            }
            finally
            {
                IsProgrammaticEditorAction = false;
            }
        }

        private bool isLoadFxp = false;

        /// <summary>
        /// Removes the plug-in from the mixer channel. Stream is zeroed even if removal throws, so
        /// later calls see the plug-in as not loaded.
        /// </summary>
        public void Close()
        {
            try
            {
                if (Stream != 0)
                {
                    BASS_VST3_ChannelRemoveDSP(MixerVST, Stream);
                }
            }
            catch (AccessViolationException)
            {
                // Suppress memory access violations - this is expected during cleanup
                // when the VST plugin has already been destroyed
            }
            catch (Exception)
            {
                // Handle any exceptions gracefully during cleanup
            }

            // Always reset the stream to 0 to prevent future access attempts
            Stream = 0;
            ByPass = false;
        }

        /// <summary>
        /// Returns true even when LoadParams returns null, so callers must check _params for null.
        /// </summary>
        public bool GetParams(ref ObservableCollection<float> _params)
        {
            _params = LoadParams();

            return true;
        }
    }
}

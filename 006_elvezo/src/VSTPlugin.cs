/*
 * Wraps one VST3 plug-in instance on a BASS mixer channel through P/Invoke calls into a native
 * bridge library, and tracks its handle, slot, bypass flag, parameters and editor window. Setting
 * ConnectionString parses the name, UID and path and restores a saved editor position. Open then
 * loads the plug-in onto the mixer on the UI thread, and Close removes it. The native library
 * reports editor moves and closes through the callback delegate, which stores positions in the
 * shared process options and, when the user closes the editor, clears the slot's eye state in
 * ProcessViewModel. Presets go to per-slot files through SavePreset, CopyPreset and RecallPreset,
 * and RecallPreset is serialized across all instances by one static semaphore.
 */
using Avalonia.Threading;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using elvezo.Helper;
using elvezo.Models;
using elvezo.Models.Options;
using elvezo.ViewModels.Tools;
using System.Globalization;
using System.IO;

namespace elvezo
{
    /// <summary>
    /// A VST3 plug-in loaded on a mixer channel through the BASS VST3 bridge.
    /// 
    /// VST Slot Information:
    /// - Scope 1 = Monitor1VST
    /// - Scope 2 = Monitor2VST
    /// - Scope 3 and up = VSTItemList[Scope - 3]
    /// 
    /// Preset files are named {n}_{plugin name}.preset, where n is slot - 1 for slots 2 and up, otherwise slot + 1.
    /// 
    /// VST-related atttributes:
    /// - connectionString (plug-in name, UID and path separated by tabs)
    /// - path (plug-in location)
    /// - name (plug-in name)
    /// - uid (plug-in identifier)
    /// - Stream (handle of the loaded plug-in)
    /// - Scope (slot number shown in the editor window title)
    /// - Params
    /// - ByPass (whether the plug-in is bypassed)
    /// </summary>
    public class VSTPlugin
    {
        /// <summary>
        /// Signature the native library calls back with the editor window position; the callback in
        /// this class treats isClosed == 1 as "window closed" and any other value as a move or
        /// open.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        public delegate void PluginEditorClosedCallback(int x, int y, int isClosed);

        /// <summary>
        /// Used by Open when UID is nonzero. It takes an unmanaged buffer of pluginListSize bytes
        /// and returns the new plug-in handle, or 0 when loading fails.
        /// </summary>
        [DllImport("libBass_VST3.dylib", CharSet = CharSet.Ansi)]
        public static extern int BASS_VST3_ChannelSetDSPEx(int chHandle, string dllFile, uint flags, int priority, int numChannels, IntPtr pluginList, int pluginListSize, int pluginID, [MarshalAs(UnmanagedType.Bool)] bool isShow, int x, int y, PluginEditorClosedCallback mountPointCallback, string title);

        /// <summary>
        /// SavePreset treats a return value of 0 as failure and then reads the BASS error code.
        /// </summary>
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

        /// <summary>
        /// Fallback loader used by Open when UID is 0, so no plug-in ID or list buffer is passed.
        /// </summary>
        [DllImport("libBass_VST3.dylib", CharSet = CharSet.Ansi)]
        public static extern int BASS_VST3_ChannelSetDSP(int chHandle, string dllFile, int flags, int priority, int numChannels, [MarshalAs(UnmanagedType.Bool)] bool isShow, int x, int y, PluginEditorClosedCallback mountPointCallback, string title);

        /// <summary>
        /// SetByPass calls this only after GetBypass reports a different state, so a request for
        /// the current state never reaches the setter.
        /// </summary>
        [DllImport("libBass_VST3.dylib", CharSet = CharSet.Ansi)]
        public static extern bool BASS_VST3_SetBypass(int vstHandle, [MarshalAs(UnmanagedType.Bool)] bool state);

        [DllImport("libBass_VST3.dylib", CharSet = CharSet.Ansi)]
        public static extern bool BASS_VST3_GetBypass(int vstHandle);

        [DllImport("libBass_VST3.dylib", CharSet = CharSet.Ansi)]
        public static extern int BASS_VST3_GetChannelCount(int vstHandle);

        [DllImport("libBass_VST3.dylib", CharSet = CharSet.Ansi)]
        public static extern bool BASS_VST3_ChannelRemoveDSP(int chHandle, int vstHandle);

        /// <summary>
        /// Shows the editor at x, y with the given title and registers the callback for later move
        /// and close events; ShowEditor calls it, and HideEditor uses ShowHideEditor instead.
        /// </summary>
        [DllImport("libBass_VST3.dylib", CharSet = CharSet.Ansi)]
        public static extern void BASS_VST3_ShowEditor(int vstHandle, bool isShow, int x, int y, PluginEditorClosedCallback mountPointCallback, string title);

        [DllImport("libBass_VST3.dylib", CharSet = CharSet.Ansi)]
        public static extern void BASS_VST3_ShowHideEditor(int vstHandle, bool isShow);

        [DllImport("libBass_VST3.dylib", CharSet = CharSet.Ansi)]
        public static extern void BASS_VST3_GetParamInfo(int vstHandle, int paramIndex, ref ParameterInfo info);

        /// <summary>
        /// One permit shared by every VSTPlugin instance, so only one RecallPreset runs at a time
        /// across all slots.
        /// </summary>
        private static readonly SemaphoreSlim _globalVstSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Upper bound on how long RecallPreset waits for the semaphore before it gives up without
        /// recalling anything.
        /// </summary>
        private static readonly int VstOperationTimeoutMs = 5000;

        public bool FxpPreset{ get => isPresetFxp; set => isPresetFxp = value; }
        public string FxpPresetPath { get => fxpPresetPath; set => fxpPresetPath = value; }

        public string Path { get { return path; } }
        public string Name { get { return name; } }
        public int UID { get { return uid; } }
        public string ConnectionString
        {
            get => connectionString;
            // Expects a non-null value, because Split runs on it unconditionally. Params is
            // emptied on every set, even when the string has too few fields to parse.
            set
            {
                connectionString = value;
                Params.Clear();
                char[] split = { '\t' };
                string[] items = connectionString.Split(split);
                // Only a string with at least three tab-separated fields updates name, UID and
                // path; otherwise the previous values stay. For "Comp\t123\t/Plugins/Comp.vst3",
                // name is "Comp", uid is 123 and path is the third field. If TryParse fails, uid
                // becomes 0, which makes Open use the non-Ex loader.
                if (items.Length > 2)
                {
                    name = System.IO.Path.GetFileName(items[0]);
                    int.TryParse(items[1], out uid);
                    this.path = items[2];
                }
                // Load the stored editor window position for this plug-in
                var pos = elvezoOptions.Instance.ProcessOption.VSTEditorWindowPos
                    .Where(x => x.VSTPath == this.path).FirstOrDefault();
                if (pos != null)
                {
                    StartX = pos.X;
                    StartY = pos.Y;
                }
            }
        }
        public int Stream { get { return stream; } set { stream = value; } }
        public int MixerVST { get { return mixer; } set { mixer = value; } }
        public int Scope { get { return scope; } set { scope = value; } }
        public bool ByPass { get => bypass; set => bypass = value; }

        public bool isEditorOpen
        {
            get => _isEditorOpen;
            set => _isEditorOpen = value;
        }

        /// <summary>
        /// _presetPath holds the full path of the last SavePreset on this instance and is the
        /// source file for CopyPreset.
        /// </summary>
        private string connectionString, path, name, _presetPath = "";
        private int uid, stream, mixer, scope;
        /// <summary>
        /// Shared with LoadParams, which clears and refills this same collection and hands it back.
        /// </summary>
        public ObservableCollection<float> Params;
        private bool bypass;
        private bool _isEditorOpen = false;
        private bool isPresetFxp;
        private string fxpPresetPath;
        /// <summary>
        /// Editor window position passed to every native show or load call, updated from the
        /// options in ConnectionString and from each callback.
        /// </summary>
        public int StartX, StartY;
        /// <summary>
        /// Holding the delegate in an instance field keeps it reachable for the garbage collector
        /// while the native library keeps its function pointer.
        /// </summary>
        public PluginEditorClosedCallback callback;
        public bool IsClosed = false;
        public bool IsShowingEditor = false;
        /// <summary>
        /// ShowEditor and HideEditor raise this flag around their native calls, so a close event
        /// arriving then is not taken as a user close by the callback.
        /// </summary>
        public bool IsProgrammaticEditorAction = false;
        bool isLoadFxp;

        public string Title
        {
            get
            {
                // Monitor slots get a "Mon" prefix and the other slots are renumbered from 1.
                // Scope 1 gives "Mon 1 - name", and Scope 5 gives "3 - name".
                if (Scope < 3)
                {
                    return "Mon " + Scope.ToString() + " - " + name;
                }
                else
                {
                    return (Scope - 2).ToString() + " - " + name;
                }
            }
        }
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
            isLoadFxp = false;
            // Runs whenever the native library reports the editor window moved, opened or closed,
            // and keeps the position in StartX/StartY and in the options list entry for this path.
            callback = (x, y, isClosed) =>
            {
                 StartX = x;
                 StartY = y;
                 
                 var pos = elvezoOptions.Instance.ProcessOption.VSTEditorWindowPos
                     .Where(p => p.VSTPath == this.path).FirstOrDefault();
                 if (pos != null)
                 {
                     pos.X = x;
                     pos.Y = y;
                 }
                 else
                 {
                     // The first report for a path adds a new entry, and later reports overwrite
                     // that entry's X and Y.
                     elvezoOptions.Instance.ProcessOption.VSTEditorWindowPos.Add(
                     new VSTEditorWindowPos()
                     {
                         VSTPath = this.path,
                         X = x,
                         Y = y
                     });
                 }
                
                // Options are written to disk only when the window closes and no preset is
                // loading; plain moves only update memory.
                if (isClosed == 1 && !ProcessViewModel.IsLoadingPreset)
                {
                    ProcessViewModel.SaveProcessOptionWithCooldown();
                }

                // A close from the user, not from ShowEditor or HideEditor, must turn off the eye
                // toggle of the slot that owns this plug-in so the UI matches the hidden window.
                if (Scope > 0 && isClosed == 1 && !IsProgrammaticEditorAction)
                {
                    Utils.DeepLogWrite($"User manually closed VST editor for slot {Scope}, updating eye state");
                    if (ProcessViewModel.Instance != null && ProcessViewModel.IsLoadingPreset)
                    {
                        Utils.DeepLogWrite($"SKIPPING eye state update during preset loading for slot {Scope}");
                        // This early return also skips the IsClosed update at the end of the
                        // callback.
                        return;
                    }
                    else
                    {
                        if (Scope == 1)
                        {
                            ProcessViewModel.Instance.Monitor1VST.IsShowEye = false;
                        }
                        else if (Scope == 2)
                        {
                            ProcessViewModel.Instance.Monitor2VST.IsShowEye = false;
                        }
                        else
                        {
                            // Item slots start at Scope 3, so Scope 3 maps to VSTItemList[0]. An
                            // index outside the list changes nothing.
                            int itemIndex = Scope - 3;
                            if (itemIndex >= 0 && itemIndex < ProcessViewModel.Instance.VSTItemList.Count)
                            {
                                ProcessViewModel.Instance.VSTItemList[itemIndex].IsShowEye = false;
                            }
                        }
                        _isEditorOpen = false;
                        IsShowingEditor = false;

                        ProcessViewModel.Instance.CheckAllHideEditor();
                    }
                }
                else if (isClosed == 1)
                {

                    // A programmatic close, or a close on an instance with Scope 0, only clears
                    // the showing flag and leaves the eye state and _isEditorOpen as they are.
                    IsShowingEditor = false;
                }

                IsClosed = (isClosed == 1);
            };
        }
        
        /// <summary>
        /// Writes the plug-in state to "{n}_{name}.preset" in presetPath through the native store.
        /// Slot 0 gives n = 1, and slot 4 gives n = 3 ("3_name.preset").
        /// </summary>
        public void SavePreset(string presetPath, int slot)
        {
            int displaySlot = slot >= 2 ? slot - 1 : slot + 1;

            // The file name depends on name, so with no name the method logs the problem and
            // writes nothing.
            if (string.IsNullOrEmpty(name))
            {
                Utils.LogWrite(LogEventType.Error, $"Cannot save VST preset for slot {slot} - plugin name is null or empty");
                return;
            }
            
            var filename = displaySlot.ToString() + "_" + name + ".preset";
            var fullPath = System.IO.Path.Combine(presetPath, filename);
            var backupPath = fullPath + ".bak";
            
            Utils.DeepLogWrite($"VSTPlugin.SavePreset: Slot {slot} (display {displaySlot}), Saving to {fullPath}");
            
            try
            {
                if (!System.IO.Directory.Exists(presetPath))
                {
                    System.IO.Directory.CreateDirectory(presetPath);
                }
                
                // Any existing file is moved aside before the native store writes a new one, and
                // put back if the store fails.
                if (System.IO.File.Exists(fullPath))
                {
                    System.IO.File.Move(fullPath, backupPath, true);
                }

                // Recorded before the native store runs, so CopyPreset later reads this path
                // whether or not the store succeeded.
                this._presetPath = fullPath;
                int retval = BASS_VST3_StorePreset(fullPath, 0, stream);

                if (retval == 0)
                {
                     var err = Un4seen.Bass.Bass.BASS_ErrorGetCode();
                     Utils.LogWrite(LogEventType.Warning, $"Failed to save VST preset for slot {slot}: BASS error {(int)err}");
                     if (System.IO.File.Exists(backupPath))
                     {
                         System.IO.File.Move(backupPath, fullPath, true);
                     }
                }
                else
                {
                    Utils.DeepLogWrite($"Successfully saved VST preset for slot {slot} to {fullPath}");
                    if (System.IO.File.Exists(backupPath))
                    {
                        System.IO.File.Delete(backupPath);
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Error saving VST preset for slot {slot}: {ex.Message}");
                try
                {
                    if (System.IO.File.Exists(backupPath))
                    {
                        System.IO.File.Move(backupPath, fullPath, true);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Copies the file from the last SavePreset into presetPath under this slot's number. First
        /// it deletes every file there whose name starts with "{n}_", so the target slot keeps
        /// exactly one file. Slot 5 gives the prefix "4_".
        /// </summary>
        public void CopyPreset(string presetPath, int slot)
        {
            var filename = (slot >= 2 ? slot - 1 : slot + 1).ToString() + "_" + this.name + ".preset";
            
            var newPath = System.IO.Path.Combine(presetPath, filename);
            // The directory is listed before the try block, so an error here is not caught by the
            // handler below.
            var otherFiles = System.IO.Directory.GetFiles(presetPath);

            try
            {
                // The source is copied aside first, so the target slot keeps its files if the
                // source cannot be read.
                var tempCopy = System.IO.Path.GetTempFileName();
                System.IO.File.Copy(this._presetPath, tempCopy, true);

                foreach (var file in otherFiles)
                {
                    // The prefix includes the underscore, so for n = 1 a file "12_x.preset" does
                    // not match "1_" and is kept.
                    if (System.IO.Path.GetFileName(file).StartsWith((slot >= 2 ? slot - 1 : slot + 1).ToString() + "_"))
                    {
                        System.IO.File.Delete(file);
                    }
                }

                // Needs an earlier SavePreset on this instance. Any failure in this block is
                // logged.
                System.IO.File.Move(tempCopy, newPath, true);
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Error copying VST preset for slot {slot}: {ex.Message}");
            }
        }

        /// <summary>
        /// Counts the handle as valid while the native parameter count is zero or more. A negative
        /// count or any exception from the call makes it invalid.
        /// </summary>
        public bool IsStreamValid()
        {
            // A missing handle counts as invalid without calling into the native library.
            if (Stream == 0)
            {
                return false;
            }

            try
            {
                int paramCount = BASS_VST3_GetParamCount(Stream);
                return paramCount >= 0;
            }
            catch
            {
                return false;
            }
        }
        
        /// <summary>
        /// Stricter than IsStreamValid: when the plug-in has parameters it also reads parameter 0
        /// and rejects a NaN or infinite value.
        /// </summary>
        public bool IsPluginReadyForPresets()
        {
            try
            {
                if (!IsStreamValid())
                    return false;
                
                int paramCount = BASS_VST3_GetParamCount(Stream);
                if (paramCount < 0)
                    return false;
                
                if (paramCount > 0)
                {
                    try
                    {
                        double testParam = BASS_VST3_GetParam(Stream, 0);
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
        
        /// <summary>
        /// Loads "{n}_{name}.preset" from presetPath into the running plug-in, using the same
        /// numbering as SavePreset. It does nothing when the semaphore wait times out, the handle
        /// is invalid, the name is empty or the file is missing.
        /// </summary>
        public async Task RecallPreset(string presetPath, int slot)
        {
            // A timeout returns before the try block, so the finally block below releases the
            // semaphore only when it was acquired.
            if (!await _globalVstSemaphore.WaitAsync(VstOperationTimeoutMs))
            {
                return;
            }
            
            try
            {
                if (!IsStreamValid() || string.IsNullOrEmpty(this.name))
                {
                    return;
                }
                
                string filename = (slot >= 2 ? slot - 1 : slot + 1).ToString() + "_" + this.name + ".preset";
                var absPath = System.IO.Path.Combine(presetPath, filename);

                Utils.LogWrite(LogEventType.Information, $"Looking for preset file: {absPath}");

                if (!File.Exists(absPath))
                {
                    Utils.LogWrite(LogEventType.Warning, $"Preset file not found: {absPath}");
                    return; 
                }

                Utils.LogWrite(LogEventType.Information, $"Calling BASS_VST3_RecallPreset for {name}");

                bool success = false;
                try
                {
                    success = BASS_VST3_RecallPreset(absPath, this.Stream);
                }
                catch (AccessViolationException avEx)
                {
                    Utils.LogWrite(LogEventType.Error, $"Access violation in preset recall for {name}: {avEx.Message}");
                    // After a native crash in the recall, the handle is dropped, so IsStreamValid
                    // and any later Stream checks treat the plug-in as unloaded.
                    this.IsClosed = true;
                    Stream = 0;
                    return;
                }
                catch (SEHException sehEx)
                {
                    Utils.LogWrite(LogEventType.Error, $"SEH exception in preset recall for {name}: {sehEx.Message}");
                    this.IsClosed = true;
                    Stream = 0;
                    return;
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Error, $"Unexpected exception in preset recall for {name}: {ex.Message}");
                    return;
                }

                if (success)
                {
                    Utils.LogWrite(LogEventType.Information, $"Successfully recalled preset for {name}");
                    // Held inside the semaphore, so the next queued recall on any instance starts
                    // at least 300 ms after a successful one.
                    await Task.Delay(300);
                }
                else
                {
                    var err = Un4seen.Bass.Bass.BASS_ErrorGetCode();
                    Utils.LogWrite(LogEventType.Warning, $"Preset recall failed for {name} - BASS Error: {err}");
                }
            }
            catch (Exception)
            {
                return;
            }
            finally
            {
                try
                {
                    _globalVstSemaphore.Release();
                }
                catch { }
            }
        }
        
        
        /// <summary>
        /// Name and path are lower-cased and the bypass flag is added as "True" or "False", for
        /// example "comp\t123\t/plugins/comp.vst3\tFalse".
        /// </summary>
        public override string ToString()
        {
            // Return connection string: name, UID, path and bypass state separated by tabs.
            return this.Name.ToLower() + "\t" + this.UID.ToString() + "\t" + this.Path.ToLower() + "\t" + this.ByPass.ToString();
        }

        public void ShowHideEditor(bool isShow)
        {
            if (isShow)
            {
                ShowEditor();
            }
            else
            {
                HideEditor();
            }
        }
        
        /// <summary>
        /// Returns null when the plug-in reports zero parameters, and returns the emptied Params
        /// when there is no handle. A negative count skips the loop and also returns an empty
        /// Params.
        /// </summary>
        public ObservableCollection<float> LoadParams()
        {
            Params.Clear();
            if (Stream != 0)
            {
                int VSTParaCount = BASS_VST3_GetParamCount(Stream);
                if (VSTParaCount == 0)
                {
                    return null;
                }
                else
                {
                    for (int i = 0; i < VSTParaCount; ++i)
                    {
                        float VSTPara = (float)(BASS_VST3_GetParam(Stream, i));
                        Params.Add(VSTPara);
                        Utils.LogWrite(LogEventType.Information, string.Format("GetParams():(" + i.ToString() + ") " + VSTPara.ToString()));
                    }
                }
            }
            return Params;
        }
        
        /// <summary>
        /// Runs synchronously on the UI thread. It loads the plug-in only when no handle exists
        /// yet, and in every case it resets the cached bypass flag to false without calling into
        /// the native library. It returns whether a handle exists afterwards.
        /// </summary>
        public bool Open(int _MixerVST, int slotIdx, int numChannels = 2, bool isShow = true)
        {
            return Dispatcher.UIThread.Invoke(() =>
            {
                if (Path.Length == 0)
                {
                    return false;
                }
                // The plug-in path must name an existing directory; otherwise nothing is loaded
                // and Scope is left unchanged.
                if (!System.IO.Directory.Exists(path))
                {
                    return false;
                }
                // slotIdx is zero-based, so slotIdx 0 gives Scope 1 (Monitor 1) and slotIdx 2
                // gives Scope 3, the first list item.
                Scope = slotIdx + 1;
                
                if (Stream == 0)
                {
                    MixerVST = _MixerVST;
                    IntPtr pluginList = IntPtr.Zero;
                    const int PLUGIN_LIST_SIZE = 262140;
                    // Scratch buffer of PLUGIN_LIST_SIZE bytes handed to the Ex loader. It is
                    // freed in the finally block whether loading succeeds or throws.
                    pluginList = Marshal.AllocHGlobal(PLUGIN_LIST_SIZE);
                    try
                    {
                        if (UID != 0)
                        {
                            Stream = BASS_VST3_ChannelSetDSPEx(MixerVST, Utils.szStringBuilder(Path).ToString(), 0, 0, numChannels,
                                pluginList, PLUGIN_LIST_SIZE, UID, isShow, StartX, StartY, callback, Title);
                        }
                        else
                        {
                            Stream = BASS_VST3_ChannelSetDSP(MixerVST, Path, 0, 0, numChannels, isShow, StartX, StartY, callback, Title);
                        }
                        IsClosed = false;

                        if (Stream == 0)
                        {
                            Utils.LogWrite(LogEventType.Error, $"VSTPlugin.Open:\tFailed to load plugin: {Path} (UID: {UID}, Mixer: {MixerVST})");
                        }
                    }
                    catch (Exception ex)
                    {
                        Stream = 0;
                        Utils.LogWrite(LogEventType.Error, "VSTPlugin.Open:\t" + Path + "\terror: " + ex.ToString());
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(pluginList);
                    }
                }
                
                ByPass = false;
                isLoadFxp = false;
                
                return (Stream != 0);
            });
        }
        
        /// <summary>
        /// Returns true only when the native state differed and the native setter succeeded. With
        /// no handle, or when the plug-in is already in the requested state, it returns false and
        /// leaves ByPass unchanged.
        /// </summary>
        public bool SetByPass(bool _ByPass)
        {
            if (Stream != 0)
            {
                if (BASS_VST3_GetBypass(Stream) != _ByPass)
                {
                    ByPass = _ByPass;
                    return BASS_VST3_SetBypass(Stream, _ByPass);
                }
            }
            return false;
        }
        
        /// <summary>
        /// Writes every parameter value as invariant-culture text followed by a comma, on one line.
        /// For three parameters 0.5, 1 and 0 the file holds "0.5,1,0,". The method returns false on
        /// any error, on an over-long path or when there are no parameters, and returns false
        /// without a message when there is no handle.
        /// </summary>
        public bool FxpStore()
        {
            bool bRet = false;
            try
            {
                Utils.LogWrite(LogEventType.Information, string.Format("FxpStore(): - START>>"));
                if (Stream != 0)
                {
                    if (FxpPresetPath.Length > 255)
                    {
                        Utils.SetMark("Preset path is too long!", true);
                        Utils.LogWrite(LogEventType.Information,
                            string.Format("FxpStore(): The Preset can't be Saved because the specified path is too long."));
                    }
                    else
                    {
                        var content = "";
                        var VSTParaCount = BASS_VST3_GetParamCount(Stream);
                        if (VSTParaCount == 0) return false;

                        Utils.LogWrite(LogEventType.Information, string.Format("FxpStore(): VSTParaCount: " + VSTParaCount.ToString()));
                        for (var i = 0; i < VSTParaCount; ++i)
                        {
                            var VSTPara = (float)(BASS_VST3_GetParam(Stream, i));
                            content += string.Format(CultureInfo.InvariantCulture, "{0},", VSTPara);
                            Utils.LogWrite(LogEventType.Information,
                                string.Format("FxpStore(): content: (" + i.ToString() + ") " + content));
                        }
                        try
                        {
                            // Opening with FileMode.Create and setting the length to 0 empties any
                            // old file, so AppendText then writes only the new line.
                            using (FileStream fs = new FileStream(this.FxpPresetPath, FileMode.Create, FileAccess.ReadWrite))
                            {
                                fs.SetLength(0);
                            }

                            using (var sw = File.AppendText(this.FxpPresetPath))
                            {
                                sw.WriteLine(content);
                                sw.Close();
                                Utils.LogWrite(LogEventType.Information,
                                    string.Format("FxpStore(): - 7 content: " + content));

                            }
                        }
                        catch (Exception ex)
                        {
                            Utils.SetMark("Plugin Preset Save Error 1!", true);
                            Utils.LogWrite(LogEventType.Information, string.Format("FxpStore(1): " + ex.ToString()));
                            return false;
                        }

                        Utils.LogWrite(LogEventType.Information, string.Format("FxpStore(): - Finished!"));
                        bRet = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.SetMark("Plugin Preset Save Error 2!", true);
                Utils.LogWrite(LogEventType.Error, string.Format("FxpStore(2): " + ex.ToString()));
                return false;
            }
            return bRet;
        }
        
        /// <summary>
        /// While a preset is loading, only the flags are set and no window is shown. Otherwise the
        /// native editor is shown unless _isPresetRestoration on ProcessViewModel is true, in which
        /// case it is shown only for a caller that had already set IsProgrammaticEditorAction.
        /// </summary>
        public bool ShowEditor()
        {
            if (Stream == 0) return false;
            
            IsClosed = false;
            
            if (ProcessViewModel.Instance != null && ProcessViewModel.IsLoadingPreset)
            {
                _isEditorOpen = true;
                IsShowingEditor = true;
                return true;
            }
            
            _isEditorOpen = true;
            IsShowingEditor = true;
            
            // A caller that marked the action programmatic itself may show the editor during
            // restoration; it is read before the flag is set below.
            bool isCallerProgrammatic = IsProgrammaticEditorAction;
            IsProgrammaticEditorAction = true;
            try
            {
                bool isRestoringPreset = false;
                if (ProcessViewModel.Instance != null)
                {
                    // The flag is read through reflection from a non-public field. If no such
                    // field is found, the code behaves as if no restoration is running.
                    var presetRestorationField = ProcessViewModel.Instance.GetType().GetField("_isPresetRestoration", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    if (presetRestorationField != null)
                    {
                        isRestoringPreset = (bool)presetRestorationField.GetValue(ProcessViewModel.Instance);
                    }
                }
                
                if (!isRestoringPreset || isCallerProgrammatic)
                {
                    BASS_VST3_ShowEditor(Stream, true, StartX, StartY, callback, Title);
                }
                
                return true;
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "Error showing VST editor: " + ex.Message);
                return false;
            }
            finally
            {
                IsProgrammaticEditorAction = false;
            }
        }

        /// <summary>
        /// While a preset is loading, only the flags are cleared and the native window is left as
        /// it is. Otherwise the window is hidden with IsProgrammaticEditorAction raised, so a close
        /// callback fired by the hide does not count as a user close.
        /// </summary>
        public bool HideEditor()
        {
            if (Stream == 0) return false;
            
            if (ProcessViewModel.Instance != null && ProcessViewModel.IsLoadingPreset)
            {
                _isEditorOpen = false;
                IsShowingEditor = false;
                return true;
            }
            
            IsProgrammaticEditorAction = true;
            try
            {
                BASS_VST3_ShowHideEditor(Stream, false);
                _isEditorOpen = false;
                IsShowingEditor = false;
                // IsClosed records that the editor window is hidden until ShowEditor or Open
                // clears it.
                IsClosed = true;
                return true;
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "Error hiding VST editor: " + ex.Message);
                return false;
            }
            finally
            {
                IsProgrammaticEditorAction = false;
            }
        }

        /// <summary>
        /// Removes the plug-in from the mixer on the UI thread and ignores any native error, so
        /// Stream and ByPass are always reset afterwards. A later Open then loads a fresh instance.
        /// </summary>
        public void Close()
        {
            Dispatcher.UIThread.Invoke(() =>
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
                }
                catch (Exception)
                {
                }

                Stream = 0;
                ByPass = false;
            });
        }

        /// <summary>
        /// Always returns true, even when LoadParams sets _params to null because the plug-in has
        /// no parameters.
        /// </summary>
        public bool GetParams(ref ObservableCollection<float> _params)
        {
            _params = LoadParams();
            return true;
        }
    }
}

/*
 * Wraps one VST effect hosted through the BASS VST add-on: it attaches the effect as a DSP on a
 * mixer channel, toggles bypass, shows the effect's editor window and snapshots parameter values.
 * Identity comes from a tab-separated connection string that sets name, sub-plugin ID and path.
 * Open must succeed before the bypass, editor or parameter calls act, since they all use the
 * handle it stores in Stream. Property setters go through SetField, which raises PropertyChanged
 * only on a real change. Close detaches the DSP and editor and resets the handle so Open can
 * attach again.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Vst;
using System.Runtime.InteropServices;

using System.ComponentModel;
using System.IO;
using System.Windows.Forms;

namespace ElveZo
{
    public class VSTPlugin : INotifyPropertyChanged
    {
        // Create the OnPropertyChanged method to raise the event
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Copying the handler into a local means a subscriber removed between the null check
            // and the call cannot cause a null invocation.
            var handler = ((PropertyChangedEventHandler)(PropertyChanged));

            if ((handler != null))
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// The attribute targets the compiler-generated backing field, so subscribers are left out
        /// if the object is serialized.
        /// </summary>
        [field: NonSerialized()]
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Declared directly because the sub-plugin call needs the plugin list buffer and the
        /// plugin ID; the DLL path is marshalled as an ANSI string.
        /// </summary>
        [DllImport("bass_vst.dll", CharSet = CharSet.Ansi)]
        public static extern int BASS_VST_ChannelSetDSPEx(int chan, string dllFile, BASSVSTDsp flags, int priority, IntPtr pluginList, int pluginSize, int pluginID);

        /// <summary>
        /// Returns false and raises nothing when the value is null or equal to the current one; for
        /// value types such as int and bool the null test never matches.
        /// </summary>
        protected bool SetField<T>(ref T field, T value, string propertyName)
        {
            if ((value == null))
            {
                return false;
            }
            if ((EqualityComparer<T>.Default.Equals(field, value)))
            {
                return false;
            }
            field = value;
            this.OnPropertyChanged(propertyName);
            return true;
        }

        public string Path {
            get {
                return this.path;
            }
        }

        public string Name {
            get {
                return this.name;
            }
        }

        public int UID {
            get {
                return this.uid;
            }
        }

        public string ConnectionString {
            get {
                return this.connectionString;
            }
            set {
                // Parsing only runs when the string actually changed, so reassigning the same text
                // keeps the stored Params.
                if ((this.SetField(ref this.connectionString, value, "ConnectionString")))
                {
                    // The stored parameter snapshot is dropped on every real change, even when the
                    // string has fewer than three fields and nothing else is updated.
                    this.Params.Clear();
                    char[] seperator = { '\t' };
                    string[] strings = connectionString.Split(seperator);

                    // Fields are name, UID and path, and extra fields are ignored, so
                    // "delay\t3\tfx.dll\tFalse" gives name "delay", UID 3 and path "fx.dll" while
                    // the bypass field is dropped. Convert.ToInt32 throws if the second field is
                    // not numeric.
                    if(strings.Length > 2)
                    {
                        this.name = strings[0];
                        this.uid = Convert.ToInt32(strings[1]);
                        this.path = strings[2];
                    }
                }
            }
        }

        public VSTEditor PluginUI {
            get {
                return this.pluginUI;
            }
            set {
                this.SetField(ref this.pluginUI, value, "PluginUI");
            }
        }

        public VSTPROC VstProc {
            get {
                return this.vstproc;
            }
            set {
                this.SetField(ref this.vstproc, value, "VstProc");
            }
        }

        public int Stream {
            get {
                return this.stream;
            }
            set {
                this.SetField(ref this.stream, value, "Stream");
            }
        }

        public int Mixer {
            get {
                return this.mixer;
            }
            set {
                this.SetField(ref this.mixer, value, "Mixer");
            }
        }

        public int Scope {
            get {
                return this.scope;
            }
            set {
                this.SetField(ref this.scope, value, "Scope");
            }
        }

        public bool ByPass {
            get {
                return this.bypass;
            }
            set {
                this.SetField(ref this.bypass, value, "ByPass");
            }
        }

        private string path;
        private string name;
        private int uid;
        private string connectionString;
        private VSTEditor pluginUI;
        private VSTPROC vstproc;
        private int stream;
        private int mixer;
        private int scope;
        /// <summary>
        /// Holds parameter values by index between Store and Recall.
        /// </summary>
        public ObservableCollection<Single> Params ;
        private bool bypass;

        public VSTPlugin()
        {
            // The string fields are assigned directly; the other setters run through SetField,
            // which raises no event here because each value matches its default. Mixer is left at
            // zero.
            this.connectionString = "";
            this.path = "";
            this.name = "";
            this.uid = 0;
            this.PluginUI = null;
            this.VstProc = null;
            this.Stream = 0;
            this.Scope = 0;
            this.Params = new ObservableCollection<Single>();
            this.ByPass = false;
        }

        public bool IsEqual(VSTPlugin plugin)
        {
            // Path and name compare case-insensitively and UID exactly, so "FX.dll" and "fx.dll"
            // with the same name and UID match.
            return Path.ToLower().CompareTo(plugin.Path.ToLower()) == 0 && Name.ToLower().CompareTo(plugin.Name.ToLower()) == 0 && UID == plugin.UID;
        }

        /// <summary>
        /// A nonzero UID selects the extended attach call in Open.
        /// </summary>
        public bool IsSubplugin { get { return UID != 0; } }

        public override string ToString()
        {
            // Lower-cases name and path and appends the bypass state as a fourth field.
            return Name.ToLower() + "\t" + UID.ToString() + "\t" + Path.ToLower() + "\t" + ByPass.ToString();
        }

        /// <summary>
        /// Returns false without touching BASS when the path is empty or the file does not exist.
        /// When the plugin is already open, the existing handle is kept, its scope is reapplied and
        /// true is returned.
        /// </summary>
        public bool Open(int _Mixer)
        {
            if(Path.Length == 0)
                return false;

            if(!File.Exists(this.path))
                return false;

            if (this.Stream == 0)
            {
                this.Mixer = _Mixer;

                // reserve memory space for plugin list...
                IntPtr ipPluginList;
                // Size in bytes of the unmanaged buffer handed to the extended call as plugin list
                // space; the finally block frees it whatever the call does.
                const int BUFFER_LENGTH = 262140;

                ipPluginList = new IntPtr();
                ipPluginList = Marshal.AllocHGlobal(BUFFER_LENGTH);

                // ...and call plugin
                try
                {
                    // UID 0 means a plain plugin file; any other value names a sub-plugin inside
                    // the DLL, which needs the extended call.
                    if (UID != 0)
                        Stream = BASS_VST_ChannelSetDSPEx(Mixer, Utils.szStringBuilder(Path).ToString(), 0, 0, ipPluginList, BUFFER_LENGTH, UID);
                    else
                        Stream = Un4seen.Bass.AddOn.Vst.BassVst.BASS_VST_ChannelSetDSP(Mixer, Path, 0, 0);
                }
                catch (Exception ex)
                {
                    // A thrown call leaves the plugin closed and the failure only logged, so the
                    // caller sees false.
                    Stream = 0;
                    Utils.LogWrite(LogEventType.Error, "VSTPlugin.Open:\t" + Path + "\terror: " + ex.ToString());
                }
                finally
                {
                    Marshal.FreeHGlobal(ipPluginList);
                }
            }
            if (Stream != 0)
            {
                BassVst.BASS_VST_SetScope(Stream, Scope);
            }
            // Only the local flag is reset; the bypass state held by BASS is not changed here.
            ByPass = false;
            return Stream != 0;
        }

        /// <summary>
        /// Acts only on an open plugin whose BASS bypass state differs from the request, and
        /// returns BASS's result. When the plugin is closed or already in that state, it returns
        /// false.
        /// </summary>
        public bool SetByPass(bool _ByPass)
        {
            if (Stream != 0)
            {
                bool bBypass = BassVst.BASS_VST_GetBypass(Stream);
                if (bBypass != _ByPass)
                {
                    ByPass = _ByPass;
                    return BassVst.BASS_VST_SetBypass(Stream, _ByPass);
                }
            }
            return false;
        }

        /// <summary>
        /// Keeping the delegate in VstProc keeps it reachable for as long as native code holds the
        /// callback.
        /// </summary>
        private bool StartGUI()
        {
            VstProc = new VSTPROC(_VstProc);
            BassVst.BASS_VST_SetCallback(Stream, VstProc, IntPtr.Zero);
            return true;
        }

        /// <summary>
        /// Writes the snapshot back only when not bypassed and the stored count equals the plugin's
        /// count; a count mismatch returns true without writing. The finally block empties Params
        /// on every path through the try, so a snapshot is used once.
        /// </summary>
        private bool Recall()
        {
            if (!this.ByPass)
            {
                try
                {
                    // Retrieve Number of Parameters
                    int count = BassVst.BASS_VST_GetParamCount(Stream);
                    if (this.Params.Count != count)
                        return true;

                    for (int i = 0; i < count; i++)
                    {
                        BassVst.BASS_VST_SetParam(Stream, i, Params[i]);
                    }
                }
                catch
                {
                    return false;
                }
                finally
                {
                    this.Params.Clear();
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Replaces Params with the current values, read by index from 0 to count-1. With no open
        /// stream it leaves Params empty and still returns true.
        /// </summary>
        public bool Store()
        {
            try
            {
                this.Params.Clear();
                if (this.Stream != 0)
                {
                    // Retrieve Number of Parameters
                    int count = BassVst.BASS_VST_GetParamCount(Stream);
                    if (count == 0)
                        return true;

                    for (int i = 0; i < count; i++)
                    {
                        Single val = Un4seen.Bass.AddOn.Vst.BassVst.BASS_VST_GetParam(Stream, i);
                        Params.Add(val);
                    }
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Called by BASS for editor events. A parameter change takes a snapshot and immediately
        /// writes it back, which also clears it.
        /// </summary>
        private int _VstProc(int vstHandle, BASSVSTAction action, int param1, int param2, IntPtr user)
        {
            switch (action)
            {
                case BASSVSTAction.BASS_VST_PARAM_CHANGED:
                    {
                        Store();
                        Recall();
                    }
                    break;
                case BASSVSTAction.BASS_VST_EDITOR_RESIZED:
                    break;
            }
            // Pumps pending Windows Forms messages so the editor stays responsive during the
            // callback.
            System.Windows.Forms.Application.DoEvents();
            return 0;
        }

        /// <summary>
        /// The first call checks that the plugin reports an editor and creates a window titled from
        /// the effect name: scope 2 and effect "Delay" give "VST2-Delay". Later calls hide the
        /// window, retitle it with Name and show it again.
        /// </summary>
        public bool ShowEditor()
        {
            if (Stream == 0)
                return false;

            if (this.PluginUI == null)
            {
                BassVst.BASS_VST_SetScope(Stream, Scope);

                // check if plugin has an editor
                BASS_VST_INFO info = new BASS_VST_INFO();
                info = BassVst.BASS_VST_GetInfo(Stream);
                if (info == null)
                    return false;

                if (!info.hasEditor)
                    return false;

                // create parent window
                PluginUI = new VSTEditor();
                PluginUI.Text = "VST" + Scope.ToString() + "-" + info.effectName;
            }
            else
            {
                PluginUI.Hide();
                PluginUI.Text = "VST" + Scope.ToString() + "-" + Name;
            }

            // Show Plugin UI and get VST Editor: interface of VST plugin
            PluginUI.Show();

            // Editor setup and callback registration run on every call, including the reuse path.
            PluginUI.VSTInit(Stream, Scope);

            // Register the plugin's callback
            StartGUI();

            return true;
        }

        /// <summary>
        /// Removes the DSP from Mixer and detaches the embedded editor before the handle is
        /// cleared; Params are kept.
        /// </summary>
        public void Close()
        {
            if (Stream != 0)
            {
                BassVst.BASS_VST_ChannelRemoveDSP(Mixer, Stream);
                BassVst.BASS_VST_EmbedEditor(Stream, IntPtr.Zero);
            }
            if (PluginUI != null)
            {
                PluginUI.Close();
            }
            PluginUI = null;
            VstProc = null;
            Stream = 0;

            ByPass = false;
        }
    }
}

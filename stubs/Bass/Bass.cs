// Stand-in for Bass.Net's Un4seen.Bass namespace (un4seen's .NET wrapper of BASS): the members the app
// calls, each calling the native stand-in libbass.dylib (native/bassstub.c), so that handles are the
// same ones the app's own P/Invoke classes (elvezo.Services.bass, bassmix, ...) see.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Un4seen.Bass
{
    [Flags]
    public enum BASSFlag
    {
        BASS_DEFAULT = 0,
        BASS_SAMPLE_8BITS = 1,
        BASS_SAMPLE_MONO = 2,
        BASS_SAMCHAN_STREAM = 2,
        BASS_SAMPLECHAN_STREAM = 2,
        BASS_SAMPLE_FLOAT = 256,
        BASS_MIXER_BUFFER = 0x2000,
        BASS_MIXER_CHAN_BUFFER = 0x2000,
        BASS_MIXER_POSEX = 0x2000,
        BASS_MIXER_LIMIT = 0x4000,
        BASS_MIXER_END = 0x10000,
        BASS_MIXER_MATRIX = 0x10000,
        BASS_FX_FREESOURCE = 0x10000,
        BASS_MIXER_NONSTOP = 0x20000,
        BASS_STREAM_PRESCAN = 0x20000,
        BASS_STREAM_DECODE = 0x200000,
        BASS_MIXER_NORAMPIN = 0x800000,
        BASS_MIXER_CHAN_NORAMPIN = 0x800000,
        BASS_SPEAKER_FRONT = 0x1000000,
        BASS_SPEAKER_PAIR1 = 0x1000000,
        BASS_SPEAKER_PAIR2 = 0x2000000,
        BASS_SPEAKER_PAIR3 = 0x3000000,
        BASS_SPEAKER_PAIR4 = 0x4000000,
        BASS_SPEAKER_PAIR5 = 0x5000000,
        BASS_SPEAKER_PAIR6 = 0x6000000,
        BASS_SPEAKER_PAIR7 = 0x7000000,
        BASS_SPEAKER_PAIR8 = 0x8000000,
        BASS_SPEAKER_LEFT = 0x10000000,
        BASS_SPEAKER_RIGHT = 0x20000000,
    }

    public enum BASSAttribute
    {
        BASS_ATTRIB_FREQ = 1, BASS_ATTRIB_VOL = 2, BASS_ATTRIB_PAN = 3, BASS_ATTRIB_CPU = 7, BASS_ATTRIB_NORAMP = 11,
        BASS_ATTRIB_BUFFER = 13, BASS_ATTRIB_GRANULE = 14, BASS_ATTRIB_TEMPO = 0x10000, BASS_ATTRIB_TEMPO_PITCH = 0x10001,
        BASS_ATTRIB_TEMPO_FREQ = 0x10002, BASS_ATTRIB_REVERSE_DIR = 0x11000,
    }

    // Every code the native stand-in sets, so that logged codes read as names.
    public enum BASSError
    {
        BASS_ERROR_UNKNOWN = -1, BASS_OK = 0, BASS_ERROR_MEM = 1, BASS_ERROR_FILEOPEN = 2, BASS_ERROR_HANDLE = 5,
        BASS_ERROR_POSITION = 7, BASS_ERROR_INIT = 8, BASS_ERROR_START = 9, BASS_ERROR_ALREADY = 14, BASS_ERROR_NOCHAN = 18,
        BASS_ERROR_ILLTYPE = 19, BASS_ERROR_ILLPARAM = 20, BASS_ERROR_DEVICE = 23, BASS_ERROR_NOPLAY = 24,
        BASS_ERROR_NOTFILE = 27, BASS_ERROR_NONET = 32, BASS_ERROR_CREATE = 33, BASS_ERROR_NOTAVAIL = 37,
        BASS_ERROR_DECODE = 38, BASS_ERROR_FILEFORM = 41, BASS_ERROR_CODEC = 44, BASS_ERROR_ENDED = 45,
    }

    public enum BASSActive { BASS_ACTIVE_STOPPED = 0, BASS_ACTIVE_PLAYING = 1, BASS_ACTIVE_STALLED = 2, BASS_ACTIVE_PAUSED = 3 }

    public enum BASSMode { BASS_POS_BYTE = 0, BASS_POS_BYTES = 0 }

    [Flags]
    public enum BASSInit { BASS_DEVICE_DEFAULT = 0 }

    public enum BASSConfig
    {
        BASS_CONFIG_BUFFER = 0, BASS_CONFIG_UPDATEPERIOD = 1, BASS_CONFIG_FLOATDSP = 9, BASS_CONFIG_NET_TIMEOUT = 11,
        BASS_CONFIG_NET_BUFFER = 12, BASS_CONFIG_NET_PREBUF = 15, BASS_CONFIG_SRC = 43,
    }

    public enum BASSStreamFilePosition { BASS_FILEPOS_DOWNLOAD = 1, BASS_FILEPOS_END = 2 }

    [Flags]
    public enum BASSSync { BASS_SYNC_POS = 0, BASS_SYNC_END = 2, BASS_SYNC_MIXTIME = 0x40000000 }

    [Flags]
    public enum BASSData
    {
        BASS_DATA_FLOAT = 0x40000000,
        BASS_DATA_FFT256 = unchecked((int)0x80000000),
        BASS_DATA_FFT512 = unchecked((int)0x80000001),
        BASS_DATA_FFT1024 = unchecked((int)0x80000002),
        BASS_DATA_FFT2048 = unchecked((int)0x80000003),
        BASS_DATA_FFT4096 = unchecked((int)0x80000004),
        BASS_DATA_FFT8192 = unchecked((int)0x80000005),
        BASS_DATA_FFT16384 = unchecked((int)0x80000006),
        BASS_DATA_FFT32768 = unchecked((int)0x80000007),
    }

    public enum BASSChannelType
    {
        BASS_CTYPE_SAMPLE = 1, BASS_CTYPE_RECORD = 2, BASS_CTYPE_MUSIC_MO3 = 0x100, BASS_CTYPE_STREAM = 0x10000,
        BASS_CTYPE_STREAM_OGG = 0x10002, BASS_CTYPE_STREAM_MP1 = 0x10003, BASS_CTYPE_STREAM_MP2 = 0x10004,
        BASS_CTYPE_STREAM_MP3 = 0x10005, BASS_CTYPE_STREAM_AIFF = 0x10006, BASS_CTYPE_STREAM_CA = 0x10007,
        BASS_CTYPE_MUSIC_MOD = 0x20000, BASS_CTYPE_MUSIC_MTM = 0x20001, BASS_CTYPE_MUSIC_S3M = 0x20002,
        BASS_CTYPE_MUSIC_XM = 0x20003, BASS_CTYPE_MUSIC_IT = 0x20004, BASS_CTYPE_STREAM_WAV = 0x40000,
        BASS_CTYPE_STREAM_WAV_PCM = 0x50001, BASS_CTYPE_STREAM_WAV_FLOAT = 0x50003,
    }

    public enum BASSTag { BASS_TAG_OGG = 2, BASS_TAG_WAVEFORMAT = 0x4000 }

    [Flags]
    public enum BASSLevel { BASS_LEVEL_STEREO = 2, BASS_LEVEL_RMS = 4 }

    public enum BASSFXType { BASS_FX_BFX_LPF = 0x10006, BASS_FX_BFX_BQF = 0x10013 }

    public delegate void SYNCPROC(int handle, int channel, int data, IntPtr user);
    public delegate void DOWNLOADPROC(IntPtr buffer, int length, IntPtr user);
    public delegate bool RECORDPROC(int handle, IntPtr buffer, int length, IntPtr user);

    [Serializable]
    public sealed class BASS_CHANNELINFO
    {
        public int freq;
        public int chans;
        public BASSFlag flags;
        public BASSChannelType ctype;
        public int origres;
        public int plugin;
        public int sample;
        public string filename = string.Empty;
        public bool Is8bit => (flags & BASSFlag.BASS_SAMPLE_8BITS) != 0;
        public bool Is32bit => (flags & BASSFlag.BASS_SAMPLE_FLOAT) != 0;
    }

    public sealed class BASS_SAMPLE
    {
        public int freq;
        public int chans;
        public int length;
    }

    public sealed class BASS_INFO
    {
        public int speakers;
        public int freq;
    }

    public sealed class BASS_DEVICEINFO
    {
        public string name = string.Empty;
        public string driver = string.Empty;
        internal int flags;
        public bool IsDefault => (flags & 2) != 0;
    }

    public static class BassNet
    {
        // Registration only hides the splash screen of the real library.
        public static void Registration(string eMail, string registrationKey) { }
    }

    public static partial class Bass
    {
        internal const string Lib = "libbass.dylib";

        [StructLayout(LayoutKind.Sequential)]
        private struct ChanInfo { public int freq, chans, flags, ctype, origres, plugin, sample; public IntPtr filename; }
        [StructLayout(LayoutKind.Sequential)]
        private struct DevInfo { public IntPtr name, driver; public int flags; }
        [StructLayout(LayoutKind.Sequential)]
        private struct Info { public int flags, hwsize, hwfree, freesam, free3d, minrate, maxrate, eax, minbuf, dsver, latency, initflags, speakers, freq; }
        [StructLayout(LayoutKind.Sequential)]
        private struct Sample { public int freq; public float volume, pan; public int flags, length, max, origres, chans, mingap, mode3d; public float mindist, maxdist; public int iangle, oangle; public float outvol; public int vam, priority; }

        [DllImport(Lib)] public static extern bool BASS_Init(int device, int freq, BASSInit flags, IntPtr win, IntPtr clsid);
        public static bool BASS_Init(int device, int freq, BASSInit flags, IntPtr win) => BASS_Init(device, freq, flags, win, IntPtr.Zero);
        [DllImport(Lib)] public static extern bool BASS_Free();
        [DllImport(Lib)] public static extern bool BASS_Start();
        [DllImport(Lib)] public static extern bool BASS_SetDevice(int device);
        [DllImport(Lib)] public static extern int BASS_GetDevice();
        [DllImport(Lib)] public static extern BASSError BASS_ErrorGetCode();
        [DllImport(Lib)] public static extern bool BASS_SetConfig(BASSConfig option, int newValue);
        [DllImport(Lib)] public static extern bool BASS_PluginFree(int handle);
        [DllImport(Lib)] public static extern bool BASS_RecordInit(int device);
        [DllImport(Lib)] public static extern bool BASS_RecordFree();
        [DllImport(Lib)] private static extern int BASS_RecordStart(int freq, int chans, BASSFlag flags, IntPtr proc, IntPtr user);
        [DllImport(Lib)] private static extern bool BASS_GetDeviceInfo(int device, out DevInfo info);
        [DllImport(Lib, EntryPoint = "BASS_GetInfo")] private static extern bool GetInfo(out Info info);

        [DllImport(Lib, EntryPoint = "BASS_StreamCreateFile")]
        private static extern int StreamCreateFile(bool mem, [MarshalAs(UnmanagedType.LPUTF8Str)] string file, long offset, long length, BASSFlag flags);
        [DllImport(Lib, EntryPoint = "BASS_StreamCreateURL")]
        private static extern int StreamCreateURL([MarshalAs(UnmanagedType.LPUTF8Str)] string url, int offset, BASSFlag flags, DOWNLOADPROC proc, IntPtr user);
        [DllImport(Lib)] public static extern bool BASS_StreamFree(int handle);
        [DllImport(Lib)] public static extern long BASS_StreamGetFilePosition(int handle, BASSStreamFilePosition mode);

        [DllImport(Lib)] public static extern double BASS_ChannelBytes2Seconds(int handle, long pos);
        [DllImport(Lib)] public static extern long BASS_ChannelSeconds2Bytes(int handle, double pos);
        [DllImport(Lib)] public static extern long BASS_ChannelGetLength(int handle, BASSMode mode);
        public static long BASS_ChannelGetLength(int handle) => BASS_ChannelGetLength(handle, BASSMode.BASS_POS_BYTE);
        [DllImport(Lib)] public static extern bool BASS_ChannelSetPosition(int handle, long pos, BASSMode mode);
        public static bool BASS_ChannelSetPosition(int handle, long pos) => BASS_ChannelSetPosition(handle, pos, BASSMode.BASS_POS_BYTE);
        [DllImport(Lib)] public static extern long BASS_ChannelGetPosition(int handle, BASSMode mode);
        public static long BASS_ChannelGetPosition(int handle) => BASS_ChannelGetPosition(handle, BASSMode.BASS_POS_BYTE);
        [DllImport(Lib)] public static extern BASSActive BASS_ChannelIsActive(int handle);
        [DllImport(Lib)] public static extern bool BASS_ChannelPlay(int handle, bool restart);
        [DllImport(Lib)] public static extern bool BASS_ChannelStop(int handle);
        [DllImport(Lib)] public static extern bool BASS_ChannelPause(int handle);
        [DllImport(Lib)] public static extern bool BASS_ChannelSetAttribute(int handle, BASSAttribute attrib, float value);
        [DllImport(Lib)] public static extern bool BASS_ChannelGetAttribute(int handle, BASSAttribute attrib, ref float value);
        [DllImport(Lib)] public static extern bool BASS_ChannelSlideAttribute(int handle, BASSAttribute attrib, float value, int time);
        [DllImport(Lib)] public static extern IntPtr BASS_ChannelGetTags(int handle, BASSTag tags);
        [DllImport(Lib)] public static extern int BASS_ChannelGetData(int handle, IntPtr buffer, int length);
        [DllImport(Lib)] public static extern int BASS_ChannelGetData(int handle, [In, Out] byte[] buffer, int length);
        [DllImport(Lib)] public static extern int BASS_ChannelGetData(int handle, [In, Out] short[] buffer, int length);
        [DllImport(Lib)] public static extern int BASS_ChannelGetData(int handle, [In, Out] float[] buffer, int length);
        [DllImport(Lib, EntryPoint = "BASS_ChannelSetSync")] private static extern int ChannelSetSync(int handle, BASSSync type, long param, SYNCPROC proc, IntPtr user);
        [DllImport(Lib)] public static extern int BASS_ChannelSetFX(int handle, BASSFXType type, int priority);
        [DllImport(Lib, EntryPoint = "BASS_FXSetParameters")] private static extern bool FXSetParameters(int handle, IntPtr par);
        [DllImport(Lib, EntryPoint = "BASS_ChannelGetInfo")] private static extern bool ChannelGetInfo(int handle, out ChanInfo info);

        [DllImport(Lib, EntryPoint = "BASS_SampleLoad")]
        private static extern int SampleLoad(bool mem, [MarshalAs(UnmanagedType.LPUTF8Str)] string file, long offset, int length, int max, BASSFlag flags);
        [DllImport(Lib)] public static extern int BASS_SampleGetChannel(int handle, BASSFlag flags);
        [DllImport(Lib, EntryPoint = "BASS_SampleGetInfo")] private static extern bool SampleGetInfo(int handle, out Sample info);
        [DllImport(Lib)] public static extern bool BASS_SampleFree(int handle);
        [DllImport(Lib)] public static extern bool BASS_SampleStop(int handle);

        // Delegates handed to the native side stay referenced while their channel may call them.
        private static readonly List<Delegate> kept = new List<Delegate>();
        /// <summary>
        /// Kept delegates are never released, so the list grows with every sync, encoder, DSP or
        /// record callback handed over. Bass.Net itself keeps no such reference and leaves it to
        /// the caller to keep the delegate alive.
        /// </summary>
        internal static T Keep<T>(T d) where T : Delegate { if (d != null) lock (kept) kept.Add(d); return d; }

        public static int BASS_StreamCreateFile(string file, long offset, long length, BASSFlag flags) => StreamCreateFile(false, file, offset, length, flags);
        public static int BASS_StreamCreateURL(string url, int offset, BASSFlag flags, DOWNLOADPROC proc, IntPtr user) => StreamCreateURL(url, offset, flags, proc, user);
        public static int BASS_SampleLoad(string file, long offset, int length, int max, BASSFlag flags) => SampleLoad(false, file, offset, length, max, flags);
        public static int BASS_ChannelSetSync(int handle, BASSSync type, long param, SYNCPROC proc, IntPtr user) => ChannelSetSync(handle, type, param, Keep(proc), user);
        public static int BASS_RecordStart(int freq, int chans, BASSFlag flags, RECORDPROC proc, IntPtr user) =>
            BASS_RecordStart(freq, chans, flags, proc == null ? IntPtr.Zero : Marshal.GetFunctionPointerForDelegate(Keep(proc)), user);

        public static bool BASS_ChannelGetInfo(int handle, BASS_CHANNELINFO info)
        {
            if (info == null || !ChannelGetInfo(handle, out ChanInfo i)) return false;
            info.freq = i.freq; info.chans = i.chans; info.flags = (BASSFlag)i.flags; info.ctype = (BASSChannelType)i.ctype;
            info.origres = i.origres; info.plugin = i.plugin; info.sample = i.sample;
            info.filename = i.filename == IntPtr.Zero ? string.Empty : Marshal.PtrToStringUTF8(i.filename);
            return true;
        }

        public static BASS_CHANNELINFO BASS_ChannelGetInfo(int handle)
        {
            var info = new BASS_CHANNELINFO();
            return BASS_ChannelGetInfo(handle, info) ? info : null;
        }

        public static BASS_SAMPLE BASS_SampleGetInfo(int handle) =>
            SampleGetInfo(handle, out Sample s) ? new BASS_SAMPLE { freq = s.freq, chans = s.chans, length = s.length } : null;

        public static bool BASS_GetInfo(BASS_INFO info)
        {
            if (info == null || !GetInfo(out Info i)) return false;
            info.speakers = i.speakers; info.freq = i.freq;
            return true;
        }

        public static BASS_DEVICEINFO[] BASS_GetDeviceInfos()
        {
            var list = new List<BASS_DEVICEINFO>();
            for (int n = 0; BASS_GetDeviceInfo(n, out DevInfo d); n++)
                list.Add(new BASS_DEVICEINFO { name = Marshal.PtrToStringUTF8(d.name) ?? string.Empty, driver = Marshal.PtrToStringUTF8(d.driver) ?? string.Empty, flags = d.flags });
            return list.ToArray();
        }

        // The OGG comments are "key=value" strings one after another, ended by an empty one.
        public static string[] BASS_ChannelGetTagsOGG(int handle)
        {
            IntPtr p = BASS_ChannelGetTags(handle, BASSTag.BASS_TAG_OGG);
            if (p == IntPtr.Zero) return null;
            var tags = new List<string>();
            for (string s; !string.IsNullOrEmpty(s = Marshal.PtrToStringUTF8(p)); p += Encoding.UTF8.GetByteCount(s) + 1) tags.Add(s);
            return tags.ToArray();
        }

        public static bool BASS_FXSetParameters(int handle, object par)
        {
            if (par == null || !par.GetType().IsLayoutSequential) return false;
            IntPtr p = Marshal.AllocHGlobal(Marshal.SizeOf(par));
            try { Marshal.StructureToPtr(par, p, false); return FXSetParameters(handle, p); }
            finally { Marshal.FreeHGlobal(p); }
        }
    }

    public static class Utils
    {
        public static int HighWord(long v) => (int)(v >> 32);
        public static int LowWord(long v) => (int)(v & 0xFFFFFFFFL);
        public static int HighWord32(int v) => (v >> 16) & 0xFFFF;
        public static int LowWord32(int v) => v & 0xFFFF;

        // Peak levels of a 16-bit buffer: each 32-bit half holds the maximum (high word) and the
        // minimum (low word) of a channel, the right channel in the high half, the left in the low;
        // a mono buffer fills both. length counts frames from startIndex.
        public static long GetLevel2(short[] buffer, int chans, int startIndex, int length)
        {
            int maxL = 0, minL = 0, maxR = 0, minR = 0;
            for (int f = 0; f < length; f++)
            {
                int i = startIndex + f * chans;
                if (buffer == null || i >= buffer.Length) break;
                int l = buffer[i], r = chans > 1 && i + 1 < buffer.Length ? buffer[i + 1] : l;
                if (l > maxL) maxL = l; if (l < minL) minL = l;
                if (r > maxR) maxR = r; if (r < minR) minR = r;
            }
            long left = (uint)((maxL << 16) | (minL & 0xFFFF)), right = (uint)((maxR << 16) | (minR & 0xFFFF));
            return (right << 32) | left;
        }

        // format: "HHMMSS", "MMSS" or "SS" followed by one F per digit of the fraction, e.g. "MMSSFF" -> "01:05.25".
        public static string FixTimespan(double seconds, string format)
        {
            if (double.IsNaN(seconds) || seconds < 0) seconds = 0;
            format = (format ?? "HHMMSS").ToUpperInvariant();
            int digits = format.Length - format.TrimEnd('F').Length;
            long units = (long)Math.Floor(seconds * Math.Pow(10, digits));
            long whole = units / (long)Math.Pow(10, digits);
            string s = format.StartsWith("HH") ? $"{whole / 3600:00}:{whole / 60 % 60:00}:{whole % 60:00}"
                : format.StartsWith("MM") ? $"{whole / 60:00}:{whole % 60:00}" : $"{whole:00}";
            return digits > 0 ? s + "." + (units % (long)Math.Pow(10, digits)).ToString(new string('0', digits)) : s;
        }

        public static int FFTFrequency2Index(int frequency, int length, int samplerate)
        {
            int i = (int)Math.Round((double)length * frequency / samplerate);
            return Math.Clamp(i, 0, length / 2 - 1);
        }
    }

    // Raises Tick every interval milliseconds on a pool thread while started.
    public sealed class BASSTimer : IDisposable
    {
        private readonly Timer timer;
        private int interval;
        public event EventHandler Tick;

        public BASSTimer(int interval)
        {
            this.interval = interval;
            timer = new Timer(_ => Tick?.Invoke(this, EventArgs.Empty));
        }

        public void Start() => timer.Change(interval, interval);
        public void Stop() => timer.Change(Timeout.Infinite, Timeout.Infinite);
        public void Dispose() => timer.Dispose();
    }
}

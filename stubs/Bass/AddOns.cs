// Stand-in for Bass.Net's add-on namespaces (Un4seen.Bass.AddOn.Mix/Fx/Enc/EncFlac/Tags, Un4seen.Bass.Misc,
// Un4seen.BassWasapi): the members the app calls. Mixing, reverse/tempo streams and the PCM encoder are
// done by the native stand-in (libbass.dylib); tags are read with TagLibSharp.
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Un4seen.Bass;

namespace Un4seen.Bass.AddOn.Mix
{
    public static class BassMix
    {
        [DllImport(Bass.Lib)] public static extern int BASS_Mixer_StreamCreate(int freq, int chans, BASSFlag flags);
        [DllImport(Bass.Lib)] public static extern bool BASS_Mixer_StreamAddChannel(int handle, int channel, BASSFlag flags);
        [DllImport(Bass.Lib)] public static extern bool BASS_Mixer_ChannelRemove(int handle);
        [DllImport(Bass.Lib)] public static extern bool BASS_Mixer_ChannelSetPosition(int handle, long pos, BASSMode mode);
        public static bool BASS_Mixer_ChannelSetPosition(int handle, long pos) => BASS_Mixer_ChannelSetPosition(handle, pos, BASSMode.BASS_POS_BYTE);
        [DllImport(Bass.Lib)] public static extern long BASS_Mixer_ChannelGetPosition(int handle, BASSMode mode);
        public static long BASS_Mixer_ChannelGetPosition(int handle) => BASS_Mixer_ChannelGetPosition(handle, BASSMode.BASS_POS_BYTE);
        [DllImport(Bass.Lib)] public static extern bool BASS_Mixer_ChannelPlay(int handle);
        [DllImport(Bass.Lib)] public static extern bool BASS_Mixer_ChannelPause(int handle);
        [DllImport(Bass.Lib)] public static extern BASSFlag BASS_Mixer_ChannelFlags(int handle, BASSFlag flags, BASSFlag mask);
        [DllImport(Bass.Lib, EntryPoint = "BASS_Mixer_ChannelSetMatrix")] private static extern unsafe bool SetMatrix(int handle, float* matrix);
        [DllImport(Bass.Lib)] private static extern bool BASS_Mixer_ChannelGetLevelEx(int handle, [Out] float[] levels, float length, BASSLevel flags);

        // matrix[mixer channel, source channel]
        public static unsafe bool BASS_Mixer_ChannelSetMatrix(int handle, float[,] matrix)
        {
            if (matrix == null) return false;
            fixed (float* p = matrix) return SetMatrix(handle, p);
        }

        public static float[] BASS_Mixer_ChannelGetLevel(int handle, float length, BASSLevel flags)
        {
            var levels = new float[32];
            if (!BASS_Mixer_ChannelGetLevelEx(handle, levels, length, flags)) return null;
            var info = Bass.BASS_ChannelGetInfo(handle);
            int n = (flags & BASSLevel.BASS_LEVEL_STEREO) != 0 ? 2 : ((int)flags & 1) != 0 ? 1 : info?.chans ?? 1;
            return levels[..n];
        }
    }
}

namespace Un4seen.Bass.AddOn.Fx
{
    public enum BASSBFXBQF { BASS_BFX_BQF_LOWPASS = 0, BASS_BFX_BQF_HIGHPASS = 1 }

    [Flags]
    public enum BASSFXChan { BASS_BFX_CHANALL = -1 }

    [StructLayout(LayoutKind.Sequential)]
    public sealed class BASS_BFX_BQF
    {
        public BASSBFXBQF lFilter = BASSBFXBQF.BASS_BFX_BQF_LOWPASS;
        public float fCenter = 200f;
        public float fGain;
        public float fBandwidth = 1f;
        public float fQ;
        public float fS;
        public BASSFXChan lChannel = BASSFXChan.BASS_BFX_CHANALL;
    }

    [StructLayout(LayoutKind.Sequential)]
    public sealed class BASS_BFX_LPF
    {
        public float fResonance = 2f;
        public float fCutOffFreq = 200f;
        public BASSFXChan lChannel = BASSFXChan.BASS_BFX_CHANALL;
    }

    public static class BassFx
    {
        [DllImport(Bass.Lib)] public static extern int BASS_FX_TempoCreate(int channel, BASSFlag flags);
        [DllImport(Bass.Lib)] public static extern int BASS_FX_ReverseCreate(int channel, float dec_block, BASSFlag flags);
    }
}

namespace Un4seen.Bass.AddOn.Enc
{
    [Flags]
    public enum BASSEncode
    {
        BASS_ENCODE_FP_8BIT = 2, BASS_ENCODE_FP_16BIT = 4, BASS_ENCODE_FP_24BIT = 6, BASS_ENCODE_FP_32BIT = 8,
        BASS_ENCODE_PCM = 64, BASS_ENCODE_AUTOFREE = 0x40000,
    }

    public delegate void ENCODEPROC(int handle, int channel, IntPtr buffer, int length, IntPtr user);

    public static class BassEnc
    {
        [DllImport(Bass.Lib, EntryPoint = "BASS_Encode_Start")]
        private static extern int EncodeStart(int handle, [MarshalAs(UnmanagedType.LPUTF8Str)] string cmdline, BASSEncode flags, ENCODEPROC proc, IntPtr user);
        [DllImport(Bass.Lib)] public static extern bool BASS_Encode_Stop(int handle);

        public static int BASS_Encode_Start(int handle, string cmdline, BASSEncode flags, ENCODEPROC proc, IntPtr user) =>
            EncodeStart(handle, cmdline, flags, Bass.Keep(proc), user);
    }
}

namespace Un4seen.Bass.AddOn.EncFlac
{
    using Un4seen.Bass.AddOn.Enc;

    public static class BassEnc_Flac
    {
        [DllImport(Bass.Lib)]
        public static extern int BASS_Encode_FLAC_StartFile(int handle, [MarshalAs(UnmanagedType.LPUTF8Str)] string options, BASSEncode flags,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string filename);
    }
}

namespace Un4seen.Bass.AddOn.Tags
{
    [Serializable]
    public sealed class TAG_INFO
    {
        public string title = string.Empty, artist = string.Empty, album = string.Empty, albumartist = string.Empty,
            year = string.Empty, comment = string.Empty, genre = string.Empty, track = string.Empty,
            composer = string.Empty, publisher = string.Empty;
        public BASS_CHANNELINFO channelinfo = new BASS_CHANNELINFO();
    }

    public static class BassTags
    {
        // null when BASS cannot open the file; the tags come from TagLibSharp.
        public static TAG_INFO BASS_TAG_GetFromFile(string file)
        {
            int stream = Bass.BASS_StreamCreateFile(file, 0, 0, BASSFlag.BASS_STREAM_DECODE);
            if (stream == 0) return null;
            var info = new TAG_INFO();
            Bass.BASS_ChannelGetInfo(stream, info.channelinfo);
            Bass.BASS_StreamFree(stream);
            try
            {
                using var f = TagLib.File.Create(file);
                var t = f.Tag;
                info.title = t.Title ?? ""; info.artist = t.FirstPerformer ?? ""; info.album = t.Album ?? "";
                info.albumartist = t.FirstAlbumArtist ?? ""; info.comment = t.Comment ?? ""; info.genre = t.FirstGenre ?? "";
                info.composer = t.FirstComposer ?? ""; info.publisher = t.Publisher ?? "";
                info.year = t.Year > 0 ? t.Year.ToString() : ""; info.track = t.Track > 0 ? t.Track.ToString() : "";
            }
            catch (Exception) { }
            return info;
        }
    }
}

namespace Un4seen.Bass.Misc
{
    // Runs as a DSP on the channel and raises Notification each time UpdateTime seconds of its audio have passed.
    public sealed class DSP_PeakLevelMeter : IDisposable
    {
        private delegate void DSPPROC(int handle, int channel, IntPtr buffer, int length, IntPtr user);
        [DllImport(Bass.Lib)] private static extern int BASS_ChannelSetDSP(int handle, DSPPROC proc, IntPtr user, int priority);
        [DllImport(Bass.Lib)] private static extern bool BASS_ChannelRemoveDSP(int handle, int dsp);

        private readonly int channel, dsp, frameBytes;
        private readonly DSPPROC proc;
        private readonly SynchronizationContext context = SynchronizationContext.Current;
        private double pending;
        private readonly double rate;
        /// <summary>
        /// CalcRMS is stored but never read, and this meter measures no level at all. Bass.Net's
        /// DSP_PeakLevelMeter works out peak levels of each buffer, or RMS levels when CalcRMS is
        /// set, and exposes them as level properties; this stub only times the Notification event.
        /// </summary>
        public bool CalcRMS { get; set; }
        public float UpdateTime { get; set; } = 0.05f;
        public event EventHandler Notification;

        public DSP_PeakLevelMeter(int channel, int priority)
        {
            this.channel = channel;
            var info = Bass.BASS_ChannelGetInfo(channel);
            rate = info?.freq ?? 44100;
            frameBytes = 4 * (info?.chans ?? 2);
            proc = Bass.Keep<DSPPROC>(Process);   // the native side may call it until the channel is freed
            dsp = BASS_ChannelSetDSP(channel, proc, IntPtr.Zero, priority);
        }

        private void Process(int handle, int chan, IntPtr buffer, int length, IntPtr user)
        {
            pending += length / (double)frameBytes / rate;
            if (pending < UpdateTime) return;
            pending = 0;
            if (context != null) context.Post(_ => Notification?.Invoke(this, EventArgs.Empty), null);
            else ThreadPool.QueueUserWorkItem(_ => Notification?.Invoke(this, EventArgs.Empty));
        }

        public void Dispose() { if (dsp != 0) BASS_ChannelRemoveDSP(channel, dsp); }
    }
}

namespace Un4seen.BassWasapi
{
    // WASAPI is a Windows output path: there is no WASAPI device here.
    public sealed class BASS_WASAPI_INFO
    {
        public int chans;
    }

    public static class BassWasapi
    {
        public static bool BASS_WASAPI_IsStarted() => false;
        public static bool BASS_WASAPI_Start() => false;
        public static bool BASS_WASAPI_Stop(bool reset) => false;
        public static bool BASS_WASAPI_Free() => false;
        public static BASS_WASAPI_INFO BASS_WASAPI_GetInfo() => null;
    }
}

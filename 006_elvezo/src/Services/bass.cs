/*
 * Exposes the native BASS audio library in libbass.dylib to C# through P/Invoke declarations,
 * along with the integer flag, error, attribute, config and state codes those calls take and
 * return. Calls follow the library's order: BASS_Init opens an output device, a BASS_StreamCreate
 * function returns an int handle, and the BASS_Channel functions play, pause, seek, meter or hook
 * that handle. BASS_StreamFree and then BASS_Free release the stream and the device. State such as
 * the current device lives in the native library, while the class itself holds only static values.
 * Failures show up as false or 0, and BASS_ErrorGetCode then gives the cause.
 */
using System;
using System.Runtime.InteropServices;

namespace elvezo.Services;

public class bass
{
    /// <summary>
    /// Bits found in BASS_DEVICEINFO.flags, tested with &amp;; for example, flags 3 is 1 | 2, which
    /// means enabled and default but not yet initialised.
    /// </summary>
    public static int BASS_DEVICE_ENABLED = 1;
    public static int BASS_DEVICE_DEFAULT = 2;
    public static int BASS_DEVICE_INIT = 4;

    /// <summary>
    /// These are the values BASS_ErrorGetCode returns after a call reports failure. They are static
    /// fields, not const, so they are read at run time and cannot be used as switch case labels.
    /// </summary>
    public static int BASS_OK = 0;
    public static int BASS_ERROR_MEM = 1;
    public static int BASS_ERROR_FILEOPEN = 2;
    public static int BASS_ERROR_DRIVER = 3;
    public static int BASS_ERROR_BUFLOST = 4;
    public static int BASS_ERROR_HANDLE = 5;
    public static int BASS_ERROR_FORMAT = 6;
    public static int BASS_ERROR_POSITION = 7;
    public static int BASS_ERROR_INIT = 8;
    public static int BASS_ERROR_START = 9;
    public static int BASS_ERROR_ALREADY = 14;
    public static int BASS_ERROR_NOCHAN = 18;
    public static int BASS_ERROR_ILLTYPE = 19;
    public static int BASS_ERROR_ILLPARAM = 20;
    public static int BASS_ERROR_NO3D = 21;
    public static int BASS_ERROR_NOEAX = 22;
    public static int BASS_ERROR_DEVICE = 23;
    public static int BASS_ERROR_NOPLAY = 24;
    public static int BASS_ERROR_FREQ = 25;
    public static int BASS_ERROR_NOTFILE = 27;
    public static int BASS_ERROR_NOHW = 29;
    public static int BASS_ERROR_EMPTY = 31;
    public static int BASS_ERROR_NONET = 32;
    public static int ASS_ERROR_CREATE = 33;
    public static int BASS_ERROR_NOFX = 34;
    public static int BASS_ERROR_NOTAVAIL = 37;
    public static int BASS_ERROR_DECODE = 38;
    public static int BASS_ERROR_DX = 39;
    public static int BASS_ERROR_TIMEOUT = 40;
    public static int BASS_ERROR_FILEFORM = 41;
    public static int BASS_ERROR_SPEAKER = 42;
    public static int BASS_ERROR_VERSION = 43;
    public static int BASS_ERROR_CODEC = 44;
    public static int BASS_ERROR_ENDED = 45;
    public static int BASS_ERROR_UNKNOWN = -1;

    /// <summary>
    /// These are mode values for the position and length calls. BASS_POS_DECODE is OR-ed onto a
    /// mode, so BASS_POS_BYTE | BASS_POS_DECODE gives 0x10000000 and reads the decoding position
    /// instead of the playback position.
    /// </summary>
    public static int BASS_POS_BYTE = 0;
    public static int BASS_POS_MUSIC_ORDER = 1;
    public static int BASS_POS_DECODE = 0x10000000;

    public static int BASS_SAMPLE_8BITS = 1;
    public static int BASS_SAMPLE_FLOAT = 256;
    public static int BASS_SAMPLE_MONO = 2;
    public static int BASS_SAMPLE_LOOP = 4;
    public static int BASS_SAMPLE_3D = 8;
    public static int BASS_SAMPLE_SOFTWARE = 16;
    public static int BASS_SAMPLE_MUTEMAX = 32;
    public static int BASS_SAMPLE_VAM = 64;
    public static int BASS_SAMPLE_FX = 128;
    /// <summary>
    /// The three OVER values share two bits, because 0x30000 is 0x10000 | 0x20000. Test them with
    /// (flags &amp; 0x30000) == value, since a plain &amp; against BASS_SAMPLE_OVER_VOL also
    /// matches BASS_SAMPLE_OVER_DIST.
    /// </summary>
    public static int BASS_SAMPLE_OVER_VOL = 0x10000;
    public static int BASS_SAMPLE_OVER_POS = 0x20000;
    public static int BASS_SAMPLE_OVER_DIST = 0x30000;

    /// <summary>
    /// 0x20000 is the same bit as BASS_SAMPLE_OVER_POS; which meaning applies depends on the call
    /// the flags are passed to.
    /// </summary>
    public static int BASS_STREAM_PRESCAN = 0x20000;
    /// <summary>
    /// Static initialisers run in textual order, so this alias, like every field set from another
    /// field, must stay after the field it copies or it reads 0. It copies the value once, when the
    /// type initialises.
    /// </summary>
    public static int BASS_MP3_SETPOS = BASS_STREAM_PRESCAN;
    public static int BASS_STREAM_AUTOFREE = 0x40000;
    public static int BASS_STREAM_RESTRATE = 0x80000;
    public static int BASS_STREAM_BLOCK = 0x100000;
    public static int BASS_STREAM_DECODE = 0x200000;
    public static int BASS_STREAM_STATUS = 0x800000;

    /// <summary>
    /// The BASS_MUSIC_ aliases reuse the sample and stream bit values. BASS_MUSIC_CALCLEN reaches
    /// 0x20000 through a chain of two aliases, so all of those initialisers must keep their order.
    /// </summary>
    public static int BASS_MUSIC_FLOAT = BASS_SAMPLE_FLOAT;
    public static int BASS_MUSIC_MONO = BASS_SAMPLE_MONO;
    public static int BASS_MUSIC_LOOP = BASS_SAMPLE_LOOP;
    public static int BASS_MUSIC_3D = BASS_SAMPLE_3D;
    public static int BASS_MUSIC_FX = BASS_SAMPLE_FX;
    public static int BASS_MUSIC_AUTOFREE = BASS_STREAM_AUTOFREE;
    public static int BASS_MUSIC_DECODE = BASS_STREAM_DECODE;
    public static int BASS_MUSIC_PRESCAN = BASS_STREAM_PRESCAN;
    public static int BASS_MUSIC_CALCLEN = BASS_MUSIC_PRESCAN;
    public static int BASS_MUSIC_RAMP = 0x200;
    public static int BASS_MUSIC_RAMPS = 0x400;
    public static int BASS_MUSIC_SURROUND = 0x800;
    public static int BASS_MUSIC_SURROUND2 = 0x1000;
    public static int BASS_MUSIC_FT2MOD = 0x2000;
    public static int BASS_MUSIC_PT1MOD = 0x4000;
    /// <summary>
    /// Several music-only values reuse stream bits: NONINTER equals BASS_SAMPLE_OVER_VOL, STOPBACK
    /// equals BASS_STREAM_RESTRATE, NOSAMPLE equals BASS_STREAM_BLOCK and SINCINTER equals
    /// BASS_STREAM_STATUS. The same number therefore reads differently depending on the call.
    /// </summary>
    public static int BASS_MUSIC_NONINTER = 0x10000;
    public static int BASS_MUSIC_SINCINTER = 0x800000;
    public static int BASS_MUSIC_POSRESET = 0x8000;
    public static int BASS_MUSIC_POSRESETEX = 0x400000;
    public static int BASS_MUSIC_STOPBACK = 0x80000;
    public static int BASS_MUSIC_NOSAMPLE = 0x100000;

    /// <summary>
    /// Speaker flags hold a pair number in bits 24 to 27 and a side in bits 28 and 29, which is why
    /// FRONT through REAR2 are equal to PAIR1 through PAIR4.
    /// </summary>
    public static int BASS_SPEAKER_FRONT = 0x1000000;
    public static int BASS_SPEAKER_REAR = 0x2000000;
    public static int BASS_SPEAKER_CENLFE = 0x3000000;
    public static int BASS_SPEAKER_REAR2 = 0x4000000;
    public static int BASS_SPEAKER_PAIR1 = 0x1000000;
    public static int BASS_SPEAKER_PAIR2 = 0x2000000;
    public static int BASS_SPEAKER_PAIR3 = 0x3000000;
    public static int BASS_SPEAKER_PAIR4 = 0x4000000;
    public static int BASS_SPEAKER_PAIR5 = 0x5000000;
    public static int BASS_SPEAKER_PAIR6 = 0x6000000;
    public static int BASS_SPEAKER_PAIR7 = 0x7000000;
    public static int BASS_SPEAKER_PAIR8 = 0x8000000;
    public static int BASS_SPEAKER_LEFT = 0x10000000;
    public static int BASS_SPEAKER_RIGHT = 0x20000000;
    /// <summary>
    /// OR-ing a pair with a side picks one speaker of that pair, e.g. 0x1000000 | 0x10000000 =
    /// 0x11000000 for front left. CENTER and LFE are the two halves of pair 3, 0x13000000 and
    /// 0x23000000.
    /// </summary>
    public static int BASS_SPEAKER_FRONTLEFT = BASS_SPEAKER_FRONT | BASS_SPEAKER_LEFT;
    public static int BASS_SPEAKER_FRONTRIGHT = BASS_SPEAKER_FRONT | BASS_SPEAKER_RIGHT;
    public static int BASS_SPEAKER_REARLEFT = BASS_SPEAKER_REAR | BASS_SPEAKER_LEFT;
    public static int BASS_SPEAKER_REARRIGHT = BASS_SPEAKER_REAR | BASS_SPEAKER_RIGHT;
    public static int BASS_SPEAKER_CENTER = BASS_SPEAKER_CENLFE | BASS_SPEAKER_LEFT;
    public static int BASS_SPEAKER_LFE = BASS_SPEAKER_CENLFE | BASS_SPEAKER_RIGHT;
    public static int BASS_SPEAKER_REAR2LEFT = BASS_SPEAKER_REAR2 | BASS_SPEAKER_LEFT;
    public static int BASS_SPEAKER_REAR2RIGHT = BASS_SPEAKER_REAR2 | BASS_SPEAKER_RIGHT;

    /// <summary>
    /// BASS_GetDeviceInfo fills this struct. It has no StructLayout attribute, so it uses the
    /// default sequential layout, and its field order must not change. name and driver point to
    /// ANSI strings that Marshal.PtrToStringAnsi can read, as GetDeviceName in bassmidi does.
    /// </summary>
    public struct BASS_DEVICEINFO
    {
        public IntPtr name;
        public IntPtr driver;
        public int flags;
    }

    /// <summary>
    /// BASS_GetInfo fills this struct for the current device, with fields in native order. eax is a
    /// bool field, which marshals by default as a 4-byte value like the uint fields around it.
    /// </summary>
    public struct BASS_INFO
    {
        public uint flags;
        public uint hwsize;
        public uint hwfree;
        public uint freesam;
        public uint free3d;
        public uint minrate;
        public uint maxrate;
        public bool eax;
        public uint minbuf;
        public uint dsver;
        public uint latency;
        public uint initflags;
        public uint speakers;
        public uint freq;
    }

    /// <summary>
    /// BASS_ChannelGetInfo fills this struct for one handle. filename is a raw pointer, so read it
    /// as a string only when it is not IntPtr.Zero.
    /// </summary>
    public struct BASS_CHANNELINFO
    {
        public uint freq;
        public uint chans;
        public uint flags;
        public uint ctype;
        public uint origres;
        public uint plugin;
        public uint sample;
        public IntPtr filename;
    }

    /// <summary>
    /// This is the callback type for BASS_ChannelSetDSP, and buffer points to length bytes of the
    /// channel's sample data. The delegate must stay referenced, for example in a field, until
    /// BASS_ChannelRemoveDSP. Otherwise the garbage collector may reclaim it while native code
    /// still calls it.
    /// </summary>
    public delegate void DSPPROC(int handle, int channel, IntPtr buffer, int length, IntPtr user);

    /// <summary>
    /// Attribute ids take float values: BASS_ATTRIB_VOL runs from 0 for silence to 1 for full
    /// volume, and BASS_ATTRIB_PAN from -1 for left to +1 for right.
    /// </summary>
    public static int BASS_ATTRIB_FREQ = 1;
    public static int BASS_ATTRIB_VOL = 2;
    public static int BASS_ATTRIB_PAN = 3;
    public static int BASS_ATTRIB_EAXMIX = 4;
    public static int BASS_ATTRIB_MUSIC_AMPLIFY = 0x100;
    public static int BASS_ATTRIB_MUSIC_PANSEP = 0x101;
    public static int BASS_ATTRIB_MUSIC_PSCALER = 0x102;
    public static int BASS_ATTRIB_MUSIC_BPM = 0x103;
    public static int BASS_ATTRIB_MUSIC_SPEED = 0x104;
    public static int BASS_ATTRIB_MUSIC_VOL_GLOBAL = 0x105;
    /// <summary>
    /// The per-channel and per-instrument ids are bases with an index added, e.g. tracker channel 3
    /// is 0x200 + 3 = 0x203.
    /// </summary>
    public static int BASS_ATTRIB_MUSIC_VOL_CHAN = 0x200;
    public static int BASS_ATTRIB_MUSIC_VOL_INST = 0x300;

    /// <summary>
    /// These option ids for BASS_SetConfig and BASS_GetConfig apply library-wide, not to one
    /// handle.
    /// </summary>
    public static int BASS_CONFIG_BUFFER = 0;
    public static int BASS_CONFIG_UPDATEPERIOD = 1;
    public static int BASS_CONFIG_GVOL_SAMPLE = 4;
    public static int BASS_CONFIG_GVOL_STREAM = 5;
    public static int BASS_CONFIG_GVOL_MUSIC = 6;
    public static int BASS_CONFIG_CURVE_VOL = 7;
    public static int BASS_CONFIG_CURVE_PAN = 8;
    public static int BASS_CONFIG_FLOATDSP = 9;
    public static int BASS_CONFIG_3DALGORITHM = 10;
    public static int BASS_CONFIG_NET_TIMEOUT = 11;
    public static int BASS_CONFIG_NET_BUFFER = 12;
    public static int BASS_CONFIG_PAUSE_NOPLAY = 13;
    public static int BASS_CONFIG_NET_PREBUF = 15;
    public static int BASS_CONFIG_NET_PASSIVE = 18;
    public static int BASS_CONFIG_REC_BUFFER = 19;
    public static int BASS_CONFIG_NET_PLAYLIST = 21;
    public static int BASS_CONFIG_MUSIC_VIRTUAL = 22;
    public static int BASS_CONFIG_VERIFY = 23;
    public static int BASS_CONFIG_UPDATETHREADS = 24;
    public static int BASS_CONFIG_SRC = 43;

    /// <summary>
    /// These are the results of the int overload of BASS_ChannelIsActive.
    /// </summary>
    public static int BASS_ACTIVE_STOPPED = 0;
    public static int BASS_ACTIVE_PLAYING = 1;
    public static int BASS_ACTIVE_STALLED = 2;
    public static int BASS_ACTIVE_PAUSED = 3;

    /// <summary>
    /// Each import names libbass.dylib, the macOS shared-library form, so that file must be found
    /// on the process's library search path. EntryPoint gives the exact native symbol.
    /// </summary>
    [DllImport("libbass.dylib", CharSet = CharSet.Ansi, EntryPoint = "BASS_SetConfig")]
    public static extern bool BASS_SetConfig(int option, int value);

    [DllImport("libbass.dylib", CharSet = CharSet.Ansi, EntryPoint = "BASS_GetConfig")]
    public static extern int BASS_GetConfig(int option);

    /// <summary>
    /// The result packs the version one byte per component, with the major version in the highest
    /// byte.
    /// </summary>
    [DllImport("libbass.dylib", CharSet = CharSet.Ansi, EntryPoint = "BASS_GetVersion")]
    public static extern int BASS_GetVersion();

    [DllImport("libbass.dylib", CharSet = CharSet.Ansi, EntryPoint = "BASS_ErrorGetCode")]
    public static extern int BASS_ErrorGetCode();

    /// <summary>
    /// Enumerate devices by calling with 0, 1, 2 and so on until the call returns false. info is
    /// passed by ref so the library writes into the caller's struct.
    /// </summary>
    [DllImport("libbass.dylib", CharSet = CharSet.Ansi, EntryPoint = "BASS_GetDeviceInfo")]
    public static extern bool BASS_GetDeviceInfo(int device,
        [MarshalAs(UnmanagedType.Struct)] ref BASS_DEVICEINFO info);

    /// <summary>
    /// device -1 selects the default output and freq is the output rate, e.g. 44100. win and dsguid
    /// can be IntPtr.Zero. Initialising a device a second time fails with BASS_ERROR_ALREADY.
    /// </summary>
    [DllImport("libbass.dylib", CharSet = CharSet.Ansi, EntryPoint = "BASS_Init")]
    public static extern bool BASS_Init(int device, int freq, int flags, IntPtr win, IntPtr dsguid);

    /// <summary>
    /// Selects which initialised device later calls on the current thread use.
    /// </summary>
    [DllImport("libbass.dylib", CharSet = CharSet.Ansi, EntryPoint = "BASS_SetDevice")]
    public static extern bool BASS_SetDevice(int device);

    [DllImport("libbass.dylib", CharSet = CharSet.Ansi, EntryPoint = "BASS_GetDevice")]
    public static extern int BASS_GetDevice();

    /// <summary>
    /// Releases the current device and everything created on it; handles from that device are
    /// invalid afterwards.
    /// </summary>
    [DllImport("libbass.dylib", CharSet = CharSet.Ansi, EntryPoint = "BASS_Free")]
    public static extern bool BASS_Free();

    [DllImport("libbass.dylib", CharSet = CharSet.Ansi, EntryPoint = "BASS_ChannelIsActive")]
    public static extern bool BASS_ChannelIsActive(IntPtr info);

    /// <summary>
    /// file is a native string pointer that the caller allocates and frees. The result is the
    /// handle that BASS_PluginFree takes, or 0 on failure.
    /// </summary>
    [DllImport("libbass.dylib", CharSet = CharSet.Ansi, EntryPoint = "BASS_PluginLoad")]
    public static extern int BASS_PluginLoad(IntPtr file, int flags);

    [DllImport("libbass.dylib", CharSet = CharSet.Ansi, EntryPoint = "BASS_PluginFree")]
    public static extern bool BASS_PluginFree(int handle);

    /// <summary>
    /// proc is a raw function pointer, so build it with Marshal.GetFunctionPointerForDelegate and
    /// keep that delegate referenced while the stream lives.
    /// </summary>
    [DllImport("libbass.dylib", CharSet = CharSet.Ansi, EntryPoint = "BASS_StreamCreate")]
    public static extern int BASS_StreamCreate(int freq, int chans, int flags, IntPtr proc, IntPtr user);

    /// <summary>
    /// With mem false, file points to a native path string. offset and length are byte counts, and
    /// a length of 0 reads to the end. The call returns a stream handle, or 0 with the cause in
    /// BASS_ErrorGetCode.
    /// </summary>
    [DllImport("libbass.dylib", CharSet = CharSet.Ansi, EntryPoint = "BASS_StreamCreateFile")]
    public static extern int BASS_StreamCreateFile(bool mem, IntPtr file, long offset, long length, int flags);

    [DllImport("libbass.dylib", CharSet = CharSet.Ansi, EntryPoint = "BASS_StreamCreateURL")]
    public static extern int BASS_StreamCreateURL(IntPtr url, int offset, int flags, IntPtr proc, IntPtr user);

    [DllImport("libbass.dylib", CharSet = CharSet.Ansi, EntryPoint = "BASS_StreamCreateFileUser")]
    public static extern int BASS_StreamCreateFileUser(int system, int flags, IntPtr proc, IntPtr user);

    [DllImport("libbass.dylib", CharSet = CharSet.Ansi, EntryPoint = "BASS_StreamFree")]
    public static extern bool BASS_StreamFree(int handle);

    [DllImport("libbass.dylib", CharSet = CharSet.Ansi, EntryPoint = "BASS_StreamGetFilePosition")]
    public static extern long BASS_StreamGetFilePosition(int handle, int mode);

    /// <summary>
    /// The conversion depends on the channel's format. For 16-bit stereo at 44100 Hz there are
    /// 44100 * 2 * 2 = 176400 bytes per second, so 352800 bytes gives 2.0 seconds.
    /// </summary>
    [DllImport("libbass.dylib", CharSet = CharSet.Ansi, EntryPoint = "BASS_ChannelBytes2Seconds")]
    public static extern double BASS_ChannelBytes2Seconds(int handle, long pos);

    [DllImport("libbass.dylib", CharSet = CharSet.Ansi, EntryPoint = "BASS_ChannelSeconds2Bytes")]
    public static extern long BASS_ChannelSeconds2Bytes(int handle, double pos);

    [DllImport("libbass.dylib", CharSet = CharSet.Ansi, EntryPoint = "BASS_ChannelGetDevice")]
    public static extern int BASS_ChannelGetDevice(int handle);

    [DllImport("libbass.dylib", CharSet = CharSet.Ansi, EntryPoint = "BASS_ChannelSetDevice")]
    public static extern bool BASS_ChannelSetDevice(int handle, int device);

    /// <summary>
    /// Returns a BASS_ACTIVE_ value, e.g. 3 for paused; an int argument selects this overload
    /// rather than the IntPtr one.
    /// </summary>
    [DllImport("libbass.dylib", CharSet = CharSet.Ansi, EntryPoint = "BASS_ChannelIsActive")]
    public static extern int BASS_ChannelIsActive(int handle);

    [DllImport("libbass.dylib", CharSet = CharSet.Ansi, EntryPoint = "BASS_ChannelGetInfo")]
    public static extern bool BASS_ChannelGetInfo(int handle, ref BASS_CHANNELINFO info);

    [DllImport("libbass.dylib", CharSet = CharSet.Ansi, EntryPoint = "BASS_ChannelGetTags")]
    public static extern IntPtr BASS_ChannelGetTags(int handle, int tags);

    /// <summary>
    /// Only bits present in mask change. flags BASS_SAMPLE_LOOP with the same mask turns looping
    /// on, and flags 0 with that mask turns it off. The call returns the resulting flags.
    /// </summary>
    [DllImport("libbass.dylib", CharSet = CharSet.Ansi, EntryPoint = "BASS_ChannelFlags")]
    public static extern int BASS_ChannelFlags(int handle, int flags, int mask);

    [DllImport("libbass.dylib", CharSet = CharSet.Ansi, EntryPoint = "BASS_ChannelUpdate")]
    public static extern bool BASS_ChannelUpdate(int handle, int length);

    /// <summary>
    /// The parameter is named _lock because lock is a C# keyword. Pair each true call with a false
    /// call on the same handle.
    /// </summary>
    [DllImport("libbass.dylib", CharSet = CharSet.Ansi, EntryPoint = "BASS_ChannelLock")]
    public static extern bool BASS_ChannelLock(int handle, bool _lock);

    [DllImport("libbass.dylib", CharSet = CharSet.Ansi, EntryPoint = "BASS_GetInfo")]
    public static extern bool BASS_GetInfo([MarshalAs(UnmanagedType.Struct)] ref BASS_INFO info);

    /// <summary>
    /// restart true plays from the start, while false resumes from where the channel paused or
    /// stopped.
    /// </summary>
    [DllImport("libbass.dylib", CharSet = CharSet.Ansi, EntryPoint = "BASS_ChannelPlay")]
    public static extern bool BASS_ChannelPlay(int handle, bool restart);

    [DllImport("libbass.dylib", CharSet = CharSet.Ansi, EntryPoint = "BASS_ChannelStop")]
    public static extern bool BASS_ChannelStop(int handle);

    [DllImport("libbass.dylib", CharSet = CharSet.Ansi, EntryPoint = "BASS_ChannelPause")]
    public static extern bool BASS_ChannelPause(int handle);

    [DllImport("libbass.dylib", CharSet = CharSet.Ansi, EntryPoint = "BASS_ChannelSetAttribute")]
    public static extern bool BASS_ChannelSetAttribute(int handle, int attrib, float value);

    /// <summary>
    /// The value comes back through ref, so C# requires the caller's float to be assigned before
    /// the call.
    /// </summary>
    [DllImport("libbass.dylib", CharSet = CharSet.Ansi, EntryPoint = "BASS_ChannelGetAttribute")]
    public static extern bool BASS_ChannelGetAttribute(int handle, int attrib, ref float value);

    /// <summary>
    /// time is in milliseconds, and BASS_ChannelIsSliding reports whether the attribute is still
    /// moving toward value.
    /// </summary>
    [DllImport("libbass.dylib", CharSet = CharSet.Ansi, EntryPoint = "BASS_ChannelSlideAttribute")]
    public static extern bool BASS_ChannelSlideAttribute(int handle, int attrib, float value, int time);

    [DllImport("libbass.dylib", CharSet = CharSet.Ansi, EntryPoint = "BASS_ChannelIsSliding")]
    public static extern bool BASS_ChannelIsSliding(int handle, int attrib);

    /// <summary>
    /// With mode BASS_POS_BYTE the length is in bytes; BASS_ChannelBytes2Seconds turns it into
    /// seconds.
    /// </summary>
    [DllImport("libbass.dylib", CharSet = CharSet.Ansi, EntryPoint = "BASS_ChannelGetLength")]
    public static extern long BASS_ChannelGetLength(int handle, int mode);

    [DllImport("libbass.dylib", CharSet = CharSet.Ansi, EntryPoint = "BASS_ChannelSetPosition")]
    public static extern bool BASS_ChannelSetPosition(int handle, long pos, int mode);

    [DllImport("libbass.dylib", CharSet = CharSet.Ansi, EntryPoint = "BASS_ChannelGetPosition")]
    public static extern long BASS_ChannelGetPosition(int handle, int mode);

    /// <summary>
    /// Packs two levels into one int, left in the low 16 bits and right in the high 16 bits, each
    /// from 0 to 32768. For example, 0x40002000 gives left 0x2000 and right 0x4000.
    /// </summary>
    [DllImport("libbass.dylib", CharSet = CharSet.Ansi, EntryPoint = "BASS_ChannelGetLevel")]
    public static extern int BASS_ChannelGetLevel(int handle);

    /// <summary>
    /// buffer must point to at least length bytes of native memory owned by the caller.
    /// </summary>
    [DllImport("libbass.dylib", CharSet = CharSet.Ansi, EntryPoint = "BASS_ChannelGetData")]
    public static extern int BASS_ChannelGetData(int handle, IntPtr buffer, int length);

    /// <summary>
    /// proc is a raw function pointer, so keep its delegate alive until BASS_ChannelRemoveSync
    /// receives the returned sync handle or the channel is freed.
    /// </summary>
    [DllImport("libbass.dylib", CharSet = CharSet.Ansi, EntryPoint = "BASS_ChannelSetSync")]
    public static extern int BASS_ChannelSetSync(int handle, int type, long param, IntPtr proc, IntPtr user);

    [DllImport("libbass.dylib", CharSet = CharSet.Ansi, EntryPoint = "BASS_ChannelRemoveSync")]
    public static extern bool BASS_ChannelRemoveSync(int handle, int sync);

    /// <summary>
    /// This call takes a DSPPROC directly, and the marshaller builds the native pointer. The
    /// delegate must still stay referenced until BASS_ChannelRemoveDSP. priority orders several
    /// DSPs on one channel.
    /// </summary>
    [DllImport("libbass.dylib", CharSet = CharSet.Ansi, EntryPoint = "BASS_ChannelSetDSP")]
    public static extern int BASS_ChannelSetDSP(int handle, DSPPROC proc, IntPtr user, int priority);

    [DllImport("libbass.dylib", CharSet = CharSet.Ansi, EntryPoint = "BASS_ChannelRemoveDSP")]
    public static extern bool BASS_ChannelRemoveDSP(int handle, int dsp);
}

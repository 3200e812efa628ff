/*
 * Binds the BASS encoding add-on in libbassenc.dylib. BASS_Encode_Start attaches an encoder to an
 * existing channel handle, driven by an external command line or a managed ENCODEPROC callback
 * that receives encoder output. BASS_Encode_Stop ends it, and the int constants are flag bits and
 * codes for these calls.
 */
using System;
using System.Runtime.InteropServices;

namespace elvezo.Services;

public class bassenc
{
    public static int BASS_ERROR_ACM_CANCEL = 2000;
    public static int BASS_ERROR_CAST_DENIED = 2100;

    public static int BASS_CONFIG_ENCODE_PRIORITY = 0x10300;
    public static int BASS_CONFIG_ENCODE_QUEUE = 0x10301;
    public static int BASS_CONFIG_ENCODE_CAST_TIMEOUT = 0x10310;
    public static int BASS_CONFIG_ENCODE_ACM_LOAD = 0x10302;
    public static int BASS_CONFIG_ENCODE_CAST_PROXY = 0x10311;

    /// <summary>
    /// The FP_ values form one field in bits 1 to 3 rather than separate flags, since 6 is 2 | 4
    /// and 14 sets all three. Choose one and OR it with independent bits, e.g. BASS_ENCODE_PCM |
    /// BASS_ENCODE_FP_16BIT = 68.
    /// </summary>
    public static int BASS_ENCODE_NOHEAD = 1;
    public static int BASS_ENCODE_FP_8BIT = 2;
    public static int BASS_ENCODE_FP_16BIT = 4;
    public static int BASS_ENCODE_FP_24BIT = 6;
    public static int BASS_ENCODE_FP_32BIT = 8;
    public static int BASS_ENCODE_FP_AUTO = 14;
    public static int BASS_ENCODE_BIGEND = 16;
    public static int BASS_ENCODE_PAUSE = 32;
    public static int BASS_ENCODE_PCM = 64;
    public static int BASS_ENCODE_RF64 = 128;
    public static int BASS_ENCODE_MONO = 256;
    public static int BASS_ENCODE_QUEUE = 512;
    public static int BASS_ENCODE_WFEXT = 1024;
    public static int BASS_ENCODE_CAST_NOLIMIT = 4096;
    public static int BASS_ENCODE_LIMIT = 8192;
    public static int BASS_ENCODE_AIFF = 16384;
    public static int BASS_ENCODE_DITHER = 32768;
    public static int BASS_ENCODE_AUTOFREE = 262144;

    public static int BASS_ACM_DEFAULT = 1;
    public static int BASS_ACM_RATE = 2;
    public static int BASS_ACM_CHANS = 4;
    public static int BASS_ACM_SUGGEST = 8;

    public static int BASS_ENCODE_COUNT_IN = 0;
    public static int BASS_ENCODE_COUNT_OUT = 1;
    public static int BASS_ENCODE_COUNT_CAST = 2;
    public static int BASS_ENCODE_COUNT_QUEUE = 3;
    public static int BASS_ENCODE_COUNT_QUEUE_LIMIT = 4;
    public static int BASS_ENCODE_COUNT_QUEUE_FAIL = 5;

    /// <summary>
    /// These are MIME type strings for cast content types.
    /// </summary>
    public static string BASS_ENCODE_TYPE_MP3 = "audio/mpeg";
    public static string BASS_ENCODE_TYPE_OGG = "audio/ogg";
    public static string BASS_ENCODE_TYPE_AAC = "audio/aacp";

    public static int BASS_ENCODE_STATS_SHOUT = 0;
    public static int BASS_ENCODE_STATS_ICE = 1;
    public static int BASS_ENCODE_STATS_ICESERV = 2;

    /// <summary>
    /// The delegate passed to BASS_Encode_Start must stay referenced until the encoder stops, or
    /// the garbage collector may reclaim it while native code still calls it.
    /// </summary>
    public delegate void ENCODEPROC(int handle, int channel, IntPtr buffer, int length, IntPtr user);

    /// <summary>
    /// cmdline is a native string pointer that the caller allocates and frees. The call returns an
    /// encoder handle, or 0 on failure.
    /// </summary>
    [DllImport("libbassenc.dylib", CharSet = CharSet.Ansi, EntryPoint = "BASS_Encode_Start")]
    public static extern int BASS_Encode_Start(int handle, IntPtr cmdline, int flags, ENCODEPROC proc, IntPtr user);

    [DllImport("libbassenc.dylib", CharSet = CharSet.Ansi, EntryPoint = "BASS_Encode_Stop")]
    public static extern bool BASS_Encode_Stop(int handle);
}

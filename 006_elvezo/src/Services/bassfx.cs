/*
 * Binds two BASS_FX calls that wrap an existing channel handle in a new reverse or tempo stream
 * and return its handle; BASS_FX_FREESOURCE is a flag bit for them.
 */
using System.Runtime.InteropServices;

namespace elvezo.Services;

public class bassfx
{
    public static int BASS_FX_FREESOURCE = 0x10000;
    public static int BASS_ATTRIB_REVERSE_DIR = 69632;

    [DllImport("libbass_fx.dylib", CharSet = CharSet.Ansi, EntryPoint = "BASS_FX_ReverseCreate")]
    public static extern int BASS_FX_ReverseCreate(int chan, float dec_block, int flags);

    [DllImport("libbass_fx.dylib", CharSet = CharSet.Ansi, EntryPoint = "BASS_FX_TempoCreate")]
    public static extern int BASS_FX_TempoCreate(int chan, int flags);
}

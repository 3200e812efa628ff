/*
 * Declares two sequential-layout structures, one with 32-bit and one with 64-bit wide data and
 * address fields, plus an enum of tempo attribute codes.
 */
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Timers;
using Avalonia.Controls;
using Avalonia.Threading;
using elvezo.Helper;
using elvezo.Model;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;
using Newtonsoft.Json;

namespace elvezo.Services;

[StructLayout(LayoutKind.Sequential)]
internal struct COPYDATASTRUCT
{
    public int dwData;
    public int cbData;
    public int lpData;
}

/// <summary>
/// Only dwData and lpData widen to long here; cbData stays a 32-bit int, as in the 32-bit
/// structure.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct COPYDATASTRUCT64
{
    public long dwData;
    public int cbData;
    public long lpData;
}

public enum TEMPO_ATTR
{
    BASS_ATTRIB_TEMPO = 65536,
    BASS_ATTRIB_TEMPO_PITCH = 65537,
    BASS_ATTRIB_TEMPO_FREQ = 65538
}

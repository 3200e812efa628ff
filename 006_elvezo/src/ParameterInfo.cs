using System.Runtime.InteropServices;

namespace elvezo
{
    /// <summary>
    /// Description of one plug-in parameter, filled by the VST3 bridge (BASS_VST3_GetParamInfo).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct ParameterInfo
    {
        public int id;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string title;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string units;
        public int stepCount;
        public double defaultNormalizedValue;
        public int flags;
    }
}

using System;

namespace elvezo
{
    /// <summary>
    /// Flags of the Windows PlaySound call (winmm) that BeepPlayer declares.
    /// </summary>
    [Flags]
    public enum SoundFlags : uint
    {
        SND_SYNC = 0x0000,
        SND_ASYNC = 0x0001,
        SND_NODEFAULT = 0x0002,
        SND_MEMORY = 0x0004,
        SND_LOOP = 0x0008,
        SND_NOSTOP = 0x0010,
        SND_NOWAIT = 0x2000,
        SND_ALIAS = 0x10000,
        SND_FILENAME = 0x20000
    }
}

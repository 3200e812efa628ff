using System;

namespace elvezo.Chunks
{
    /// <summary>
    /// Byte-order swaps between the little-endian RIFF world and the big-endian AIFF world.
    /// </summary>
    public static class Endian
    {
        public static UInt16 SwapUInt16(UInt16 value)
        {
            return (UInt16)((value >> 8) | (value << 8));
        }

        public static UInt32 SwapUInt32(UInt32 value)
        {
            return (value >> 24) | ((value >> 8) & 0x0000FF00) | ((value << 8) & 0x00FF0000) | (value << 24);
        }
    }
}

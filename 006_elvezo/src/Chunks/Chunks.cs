/*
 * Declares plain value types for loop points, markers and a 16-byte identifier; they hold fields
 * only and carry no methods.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using elvezo.Chunks.Writers;

namespace elvezo.Chunks
{
    public struct LoopPoint
    {
        public int dwIdentifier;
        public int dwType;
        public int start;
        public int end;
        public int fraction;
        public int playCount;
    }

    /// <summary>
    /// With Pack = 1, fields are marshaled in order with no padding, and each 64-bit sample or byte
    /// offset is kept as separate low and high 32-bit halves.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MarkerInfo
    {
        public uint flags;
        public uint sampleOffsetLow;
        public uint sampleOffsetHigh;
        public uint byteOffsetLow;
        public uint byteOffsetHigh;
        public uint intraSmplOffsetHigh;
        public uint intraSmplOffsetLow;
        public string labelText;
        public uint lablChunkIdentifier;
        public _Guid vendorAndProduct;
        public uint userData1;
        public uint userData2;
        public uint userData3;
        public uint userData4;
    };

    /// <summary>
    /// With Pack = 1 the fields total 16 bytes (4+2+2+4+4), the size of a GUID, with the last eight
    /// bytes held as two uints.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct _Guid
    {
        public uint data1;
        public ushort data2;
        public ushort data3;
        public uint data4;
        public uint data5; 
    }
}

/*
 * Decodes the raw bytes of an r64m chunk into a list of marker records. MarkerInfos stays empty
 * until Parse is called, and Parse reads each field at a fixed offset inside each 320-byte entry.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace elvezo.Chunks
{
    /// <summary>
    /// RF64 marker chunk "r64m": an array of 320-byte marker entries (EBU Tech 3306 layout).
    /// </summary>
    public class r64mChunk : Chunk
    {
        private const int EntrySize = 320;
        public List<MarkerInfo> MarkerInfos = new List<MarkerInfo>();

        public r64mChunk(Chunk source) : base(source)
        {
        }

        public void Parse()
        {
            // The list is replaced on each call, so calling Parse again does not duplicate
            // entries; null data leaves it empty.
            MarkerInfos = new List<MarkerInfo>();
            if (data == null)
                return;
            // Only whole entries are read. For example, with len 700 the entries at 0 and 320 are
            // read, and the trailing 60 bytes are ignored.
            for (int p = 0; p + EntrySize <= len; p += EntrySize)
            {
                MarkerInfo m = new MarkerInfo();
                m.flags = BitConverter.ToUInt32(data, p);
                m.sampleOffsetLow = BitConverter.ToUInt32(data, p + 4);
                m.sampleOffsetHigh = BitConverter.ToUInt32(data, p + 8);
                m.byteOffsetLow = BitConverter.ToUInt32(data, p + 12);
                m.byteOffsetHigh = BitConverter.ToUInt32(data, p + 16);
                m.intraSmplOffsetHigh = BitConverter.ToUInt32(data, p + 20);
                m.intraSmplOffsetLow = BitConverter.ToUInt32(data, p + 24);
                // The 256-byte label runs from offset 28 to 284; trailing NUL padding is trimmed.
                m.labelText = Encoding.UTF8.GetString(data, p + 28, 256).TrimEnd('\0');
                m.lablChunkIdentifier = BitConverter.ToUInt32(data, p + 284);
                // Fields of 4, 2, 2, 4 and 4 bytes fill the 16 bytes from offset 288 to 304.
                m.vendorAndProduct = new _Guid
                {
                    data1 = BitConverter.ToUInt32(data, p + 288),
                    data2 = BitConverter.ToUInt16(data, p + 292),
                    data3 = BitConverter.ToUInt16(data, p + 294),
                    data4 = BitConverter.ToUInt32(data, p + 296),
                    data5 = BitConverter.ToUInt32(data, p + 300)
                };
                m.userData1 = BitConverter.ToUInt32(data, p + 304);
                m.userData2 = BitConverter.ToUInt32(data, p + 308);
                m.userData3 = BitConverter.ToUInt32(data, p + 312);
                m.userData4 = BitConverter.ToUInt32(data, p + 316);
                MarkerInfos.Add(m);
            }
        }
    }
}

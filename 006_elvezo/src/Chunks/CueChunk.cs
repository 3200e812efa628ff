/*
 * Converts a RIFF cue chunk between raw bytes and CuePoints. The copy constructor decodes data
 * into the list, and Rebuild encodes the list back into data and len, so edits reach the bytes
 * only after Rebuild. Fields use BitConverter's machine byte order.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace elvezo.Chunks
{
    /// <summary>
    /// RIFF "cue " chunk: a 4-byte point count followed by 24-byte cue points.
    /// </summary>
    public class CueChunk : Chunk
    {
        public List<CuePoint> CuePoints = new List<CuePoint>();

        public CueChunk() : base()
        {
            signature = "cue ";
            // Rebuild gives a new chunk a body holding only a zero count.
            Rebuild();
        }

        public CueChunk(Chunk source) : base(source)
        {
            aligment = source.aligment;
            // Missing data, or fewer than the 4 count bytes, leaves CuePoints empty.
            if (data == null || len < 4)
                return;
            int count = BitConverter.ToInt32(data, 0);
            // The bound stops at the last whole 24-byte entry, so a count larger than the data
            // ends early; e.g. len 52 yields two points even if count says 5.
            for (int i = 0; i < count && 4 + i * 24 + 24 <= len; i++)
            {
                int p = 4 + i * 24;
                CuePoints.Add(new CuePoint
                {
                    dwIdentifier = BitConverter.ToInt32(data, p),
                    dwPosition = BitConverter.ToInt32(data, p + 4),
                    fccChunk = Encoding.ASCII.GetString(data, p + 8, 4),
                    dwChunkStart = BitConverter.ToInt32(data, p + 12),
                    dwBlockStart = BitConverter.ToInt32(data, p + 16),
                    dwSampleOffset = BitConverter.ToInt32(data, p + 20)
                });
            }
        }

        /// <summary>
        /// Writes CuePoints back into data after they were edited.
        /// </summary>
        public void Rebuild()
        {
            byte[] bytes = new byte[4 + CuePoints.Count * 24];
            BitConverter.GetBytes(CuePoints.Count).CopyTo(bytes, 0);
            for (int i = 0; i < CuePoints.Count; i++)
            {
                int p = 4 + i * 24;
                CuePoint cp = CuePoints[i];
                BitConverter.GetBytes(cp.dwIdentifier).CopyTo(bytes, p);
                BitConverter.GetBytes(cp.dwPosition).CopyTo(bytes, p + 4);
                // A missing id becomes "data"; any other is padded with spaces or cut to exactly
                // four characters.
                Encoding.ASCII.GetBytes((cp.fccChunk ?? "data").PadRight(4).Substring(0, 4)).CopyTo(bytes, p + 8);
                BitConverter.GetBytes(cp.dwChunkStart).CopyTo(bytes, p + 12);
                BitConverter.GetBytes(cp.dwBlockStart).CopyTo(bytes, p + 16);
                BitConverter.GetBytes(cp.dwSampleOffset).CopyTo(bytes, p + 20);
            }
            data = bytes;
            // len follows the new array, 4 plus 24 per point; e.g. three points give 76 bytes.
            len = bytes.Length;
        }
    }
}

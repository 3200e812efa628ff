using System;
using System.Text;

namespace elvezo.Chunks
{
    /// <summary>
    /// The parsing part of SndmChunk. The chunk is a run of items, each a big-endian 32-bit size
    /// (counting its own 8-byte header), a four-character key such as "©des" (0xA9 is ©) and the
    /// value text.
    /// </summary>
    public partial class SndmChunk
    {
        private void Parse()
        {
            if (data == null)
                return;
            int p = 0;
            while (p + 8 <= len)
            {
                int size = (int)Endian.SwapUInt32(BitConverter.ToUInt32(data, p));
                if (size < 8 || p + size > len)
                    break;
                string key = Encoding.Latin1.GetString(data, p + 4, 4);
                string value = Encoding.UTF8.GetString(data, p + 8, size - 8).TrimEnd('\0');
                tags[key] = value;
                p += size;
            }
        }
    }
}

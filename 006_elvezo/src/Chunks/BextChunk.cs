/*
 * Gives typed access to a fixed-layout binary block in data: text fields at offsets 0 (255 bytes),
 * 256, 288, 320 and 330, little-endian integers at 338, 342 and 346, fields of 64 and 190 bytes at
 * 348 and 412, and a variable-length history from byte 602 to the end. Each getter returns an
 * empty string or 0 when len is too short to hold its field, and text is decoded through
 * Utils.CStringGermanEncode. The setters write into data in place, except CodingHistory, which
 * rebuilds the array and len, so the other setters rely on data already reaching past their
 * offsets.
 */
using System;
using elvezo.Helper;

namespace elvezo.Chunks
{
    public class BextChunk : Chunk
    {
        /// <summary>
        /// data is assigned by reference, so the in-place setters here also change the bytes seen
        /// through source until CodingHistory replaces the array.
        /// </summary>
        public BextChunk(Chunk source)
            : base()
        {
            signature = source.signature;
            len = source.len;
            data = source.data;
            position = source.position;
        }

        /// <summary>
        /// Starts from 612 zero bytes; setting CodingHistory then cuts the block to the 602-byte
        /// fixed part plus one byte per history character, 608 bytes for the six-character default.
        /// </summary>
        public BextChunk(): base()
        {
            signature = "bext";
            len = 612;
            data = new byte[len];
            position = 0;
            for (int i = 0; i < len; i++)
            {
                data[i] = 0x00;
            }
            CodingHistory = "elvezo";
        }
        /// <summary>
        /// Returns the in-memory UTF-16 code units of str, two bytes per character.
        /// </summary>
        private static byte[] GetBytes(string str)
        {
            byte[] bytes = new byte[str.Length * sizeof(char)];
            System.Buffer.BlockCopy(str.ToCharArray(), 0, bytes, 0, bytes.Length);
            return bytes;
        }

        public string Description
        {
            get
            {
                // The guard requires data beyond the 255-byte field, and a zero first byte makes
                // the field read as empty.
                if (len <= 255)
                {
                    return "";
                }
                else
                {
                    if (data[0] == 0) { return ""; }
                    return Utils.CStringGermanEncode(data, 0, 255);
                }
            }
            // Clears bytes 0 to 254, then writes each character as the nonzero bytes of its
            // two-byte BitConverter form, stopping at 255 bytes; on a little-endian machine 'A'
            // (0x0041) stores one byte 0x41, while U+20AC stores 0xAC then 0x20.
            set
            {
                System.Text.StringBuilder desc = new System.Text.StringBuilder(value);
                int count = 0;
                for (int i = 0; i < 255; i++)
                {
                    data[i] = 0;
                }
                for (int i = 0; i < 255; i++)
                {
                    if (i >= desc.Length) { break; }
                    byte[] chars = BitConverter.GetBytes(desc[i]);
                    for (int j = 0; j < chars.Length; j++)
                    {
                        if (count >= 255) { break; }
                        if (chars[j] > 0)
                        {
                            data[count] = chars[j];
                            count++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 32-byte field at offset 256; byte 255 lies between it and the description and is written
        /// by neither property.
        /// </summary>
        public string Originator
        {
            get
            {
                int pos = 256;
                if (len <= pos + 32)
                {
                    return "";
                }
                else
                {
                    if (data[pos] == 0) { return ""; }
                    return Utils.CStringGermanEncode(data, pos, 32);
                }
            }
            // Copies up to 32 characters, one byte each, and zero-fills the rest; longer values
            // are cut at 32, and a character above 0xFF makes Convert.ToByte throw
            // OverflowException.
            set
            {
                int pos = 256;
                System.Text.StringBuilder name = new System.Text.StringBuilder(value);
                for (int i = 0; i < 32; i++)
                {
                    data[pos + i] = i < name.Length ? System.Convert.ToByte(name[i]) : (byte)0x00;
                }
            }
        }

        /// <summary>
        /// Follows the same rules as Originator, for 32 bytes at offset 288.
        /// </summary>
        public string OriginatorReference
        {
            get
            {
                int pos = 288;
                if (len <= pos + 32)
                {
                    return "";
                }
                else
                {
                    if (data[pos] == 0) { return ""; }
                    return Utils.CStringGermanEncode(data, pos, 32);
                }
            }
            set
            {
                int pos = 288;
                System.Text.StringBuilder name = new System.Text.StringBuilder(value);
                for (int i = 0; i < 32; i++)
                {
                    data[pos + i] = i < name.Length ? System.Convert.ToByte(name[i]) : (byte)0x00;
                }
            }
        }

        /// <summary>
        /// 10-byte field at offset 320, filled and padded like Originator.
        /// </summary>
        public string OriginationDate
        {
            get
            {
                int pos = 320;
                if (len <= pos + 10)
                {
                    return "";
                }
                else
                {
                    if (data[pos] == 0) { return ""; }
                    return Utils.CStringGermanEncode(data, pos, 10);
                }
            }
            set
            {
                int pos = 320;
                System.Text.StringBuilder name = new System.Text.StringBuilder(value);
                for (int i = 0; i < 10; i++)
                {
                    data[pos + i] = i < name.Length ? System.Convert.ToByte(name[i]) : (byte)0x00;
                }
            }
        }

        /// <summary>
        /// 8-byte field at offset 330, directly before the low time value.
        /// </summary>
        public string OriginationTime
        {
            get
            {
                int pos = 330;
                if (len <= pos + 8)
                {
                    return "";
                }
                else
                {
                    if (data[pos] == 0) { return ""; }
                    return Utils.CStringGermanEncode(data, pos, 8);
                }
            }
            set
            {
                int pos = 330;
                System.Text.StringBuilder name = new System.Text.StringBuilder(value);
                for (int i = 0; i < 8; i++)
                {
                    data[pos + i] = i < name.Length ? System.Convert.ToByte(name[i]) : (byte)0x00;
                }
            }
        }

        /// <summary>
        /// Reads bytes 338 to 341 little-endian, so 0x10, 0x00, 0x00, 0x00 give 16; the result is 0
        /// when len is 342 or less.
        /// </summary>
        public uint TimeReferenceLow
        {
            get
            {
                uint ret = 0;
                if (len <= 342)
                {
                    return ret;
                }
                ret = (uint)((data[341] << 24) & 0xff000000) |
                    (uint)((data[340] << 16) & 0x00ff0000) |
                    (uint)((data[339] << 8) & 0x0000ff00) |
                    (uint)(data[338] & 0x000000ff);
                return ret;
            }
            // Writes the four BitConverter bytes of value at 338; on a little-endian machine this
            // matches the order the getter reads.
            set
            {
                byte[] buffer = BitConverter.GetBytes(value);
                for (int i = 0; i < buffer.Length; i++)
                {
                    data[338 + i] = buffer[i];
                }
            }
        }

        /// <summary>
        /// Reads bytes 342 to 345 in the same little-endian order; the result is 0 when len is 346
        /// or less.
        /// </summary>
        public uint TimeReferenceHigh
        {
            get
            {
                uint ret = 0;
                if (len <= 346)
                {
                    return ret;
                }
                ret = (uint)((data[345] << 24) & 0xff000000) |
                        (uint)((data[344] << 16) & 0x00ff0000) |
                        (uint)((data[343] << 8) & 0x0000ff00) |
                        (uint)(data[342] & 0x000000ff);
                return ret;
            }
            set
            {
                byte[] buffer = BitConverter.GetBytes(value);
                for (int i = 0; i < buffer.Length; i++)
                {
                    data[342 + i] = buffer[i];
                }
            }
        }

        /// <summary>
        /// Two-byte little-endian value at bytes 346 and 347, so 0x01, 0x00 read as 1.
        /// </summary>
        public ushort Version
        {
            get
            {
                UInt16 ret = 0;
                if (len <= 348)
                {
                    return ret;
                }
                ret = (UInt16)(((data[347] << 8) & 0x0000ff00) |
                    (data[346] & 0x000000ff));
                return ret;
            }
            set
            {
                byte[] buffer = BitConverter.GetBytes(value);
                for (int i = 0; i < buffer.Length; i++)

                {
                    data[346 + i] = buffer[i];
                }
            }
        }
        /// <summary>
        /// 64 bytes at 348 to 411; unlike the text fields above, the bytes go to
        /// Utils.CStringGermanEncode even when the first one is zero.
        /// </summary>
        public string UMID
        {
            get
            {
                if (len <= 412)
                {
                    return "";
                }
                else
                {
                    return Utils.CStringGermanEncode(data, 348, 64);
                }
            }
            // Writes up to 64 characters, one byte each, and zero-pads the rest; characters above
            // 0xFF throw as in Originator.
            set
            {
                System.Text.StringBuilder desc = new System.Text.StringBuilder(value);
                for (int i = 0; i < 64; i++)
                {
                    data[348 + i] = i < desc.Length ? System.Convert.ToByte(desc[i]) : (byte)0x00;
                }
            }
        }

        /// <summary>
        /// 190 bytes at 412 to 601, read and written like UMID.
        /// </summary>
        public string Reserved
        {
            get
            {
                if (len <= 602)
                {
                    return "";
                }
                else
                {
                    return Utils.CStringGermanEncode(data, 412, 190);
                }
            }
            set
            {
                System.Text.StringBuilder desc = new System.Text.StringBuilder(value);
                for (int i = 0; i < 190; i++)
                {
                    data[412 + i] = i < desc.Length ? System.Convert.ToByte(desc[i]) : (byte)0x00;
                }
            }
        }

        /// <summary>
        /// The getter returns an empty string unless at least one byte exists past offset 602.
        /// </summary>
        public string CodingHistory
        {
            get
            {
                if (len <= 602)
                {
                    return "";
                }
                else
                {
                    return Utils.CStringGermanEncode(data, 602, len - 602);
                }
            }
            // Rebuilds data as the first 602 existing bytes plus one byte per character and sets
            // len to match, so a shorter history shrinks the chunk; if data holds fewer than 602
            // bytes, the copy throws IndexOutOfRangeException.
            set
            {
                System.Text.StringBuilder newCodingHistory = new System.Text.StringBuilder(value);
                byte[] newData = new byte[602 + newCodingHistory.Length];
                for (int i = 0; i < 602; i++)
                {
                    newData[i] = data[i];
                }
                for (int i = 0; i < newCodingHistory.Length; i++)
                {
                    newData[i + 602] = System.Convert.ToByte(newCodingHistory[i]);
                }
                data = newData;
                len = data.Length;
            }
        }
    }
}

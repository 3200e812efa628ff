/*
 * Holds one signature-tagged block of bytes together with its stream position and alignment;
 * AxmlChunk and BextChunk copy these fields from it. Align pads data with zeros up to the
 * alignment and keeps len equal to data.Length. Save writes the four signature bytes, len as a
 * 32-bit integer and then data, so len has to match the array before saving.
 */
namespace elvezo.Chunks
{
    using System;
    using System.Linq;
    using System.Text;
    using elvezo.Helper;

    public class Chunk : IDisposable
    {
        public string signature;
        /// <summary>
        /// Save writes this value as the size ahead of data, so it needs to equal data.Length.
        /// </summary>
        public int len;
        public byte[] data;
        public long position;
        /// <summary>
        /// Alignment in bytes used by Align; 3 and 6 are treated as 2, and 0 means no padding.
        /// </summary>
        public int aligment;


        public Chunk()
        {
            signature = "";
            len = 0;
            data = null;
            position = 0;
            aligment = 0;
        }

        /// <summary>
        /// Copies every field; data is shared by reference, not duplicated.
        /// </summary>
        public Chunk(Chunk source)
        {
            signature = source.signature;
            len = source.len;
            data = source.data;
            position = source.position;
            aligment = source.aligment;
        }

        /// <summary>
        /// len is taken from bytes.Length, and aligment keeps its default of 0.
        /// </summary>
        public Chunk(long pos, string sign, byte[] bytes)
        {
            signature = sign;
            len = bytes.Length;
            data = bytes;
            position = pos;
        }

        // Pads the data to a multiple of the alignment
        // alignments 3 and 6 pad to 2 bytes
        public virtual void Align(int newAligment = 0)
        {
            // A zero or negative argument keeps the stored alignment.
            aligment = newAligment > 0 ? newAligment : aligment;
            int padding = aligment;
            if (aligment == 3 || aligment == 6)
            {
                padding = 2;
            }
            if (padding > 0)
            {
                // Only lengths that are not already a multiple get padded: len 7 with alignment 4
                // gives rest 1 and a new length of 8, while len 8 is left as it is.
                if (len % padding > 0)
                {
                    int rest = padding - (len % padding);
                    byte[] newData = new byte[len + rest];
                    for (int i = 0; i < len; i++) { newData[i] = data[i]; }
                    for (int i = 0; i < rest; i++) { newData[len + i] = 0; }
                    data = newData;
                    len = data.Length;
                }
            }
        }

        /// <summary>
        /// Reads data as one character per byte, with Convert.ToChar mapping each byte value to the
        /// same code point, until the first zero byte or len.
        /// </summary>
        public string InnerText
        {
            get
            {
                if (len == 0)
                {
                    return "";
                }
                else
                {
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < len; i++)
                    {
                        if (data[i] == 0x00) { break; }
                        sb.Append(System.Convert.ToChar(data[i]).ToString());
                    }
                    return sb.ToString();
                }
            }
        }

        /// <summary>
        /// Returns false only when writing throws, for example on null data; a signature that is
        /// not four characters long is logged, nothing is written, and true is returned.
        /// </summary>
        public virtual bool Save(System.IO.BinaryWriter writer)
        {
            try
            {
                if (signature.Length == 4)
                {
                    StringBuilder temp = new StringBuilder(signature);
                    for (int i = 0; i < 4; i++)
                    {
                        writer.Write(System.Convert.ToByte(temp[i]));
                    }
                    // BinaryWriter writes the int as four little-endian bytes.
                    writer.Write(len);
                    writer.Write(data);
                }
                else
                {
                    Utils.LogWrite(Helper.LogEventType.Error, string.Format("Chunk.Save:\tChunk length {0} error.", signature.Length));
                }
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(Helper.LogEventType.Error, "Chunk.Save:\tCouldn't save chunk " + signature + " - " + ex.Message);
                return false;
            }
            return true;
        }

        #region IDisposable members

        /// <summary>
        /// Dispose performs no work.
        /// </summary>
        public void Dispose() { }

        #endregion
    }
}

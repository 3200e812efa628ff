/*
 * Holds one chunk as a four-character signature, a length, a payload and the position it came
 * from, and writes it back as four signature bytes, a 32-bit length and the payload. Align pads
 * the payload with zero bytes so its length becomes a multiple of a chosen size before saving.
 */
using System;
using System.Text;
using System.IO;
using Microsoft.Win32;

namespace ElveZo.Chunks
{
    public class Chunk : IDisposable
    {
        public string signature;
        public int len;
        public byte[] data;
        public long position;
        /// <summary>
        /// Padding multiple used by Align; zero means no padding.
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

        public Chunk(Chunk source)
        {
            signature=source.signature;
            len=source.len;
            data=source.data;
            position=source.position;
        }

        /// <summary>
        /// len is taken from the array's length, so bytes must not be null.
        /// </summary>
        public Chunk(long pos, string sign, byte[] bytes)
        {
            signature=sign;
            len = bytes.Length;
            data=bytes;
            position=pos;
        }
        public virtual void Align(int newAligment=0)
        {
            // A positive argument replaces the stored alignment and zero keeps the previous one;
            // e.g. len 13 with alignment 4 gives add 3 and a 16-byte padded payload, while len 12
            // is left unchanged.
            aligment = newAligment > 0 ? newAligment : aligment;
            if (aligment > 0 && (len % aligment) > 0)
	        { 
		        int add = aligment - ( len%aligment );
                byte[] newdata = new byte[ len+add ];
                for (int i = 0; i < len; i++) newdata[i] = data[i];
                for (int i = 0; i < add; i++) newdata[len + i] = 0x00;
                data = newdata;
                len = data.Length; // increase length
	        }
        }
        public string InnerText
        {
            get
            {
                if (len == 0) return "";
                StringBuilder str = new StringBuilder();
                for (int i = 0; i < len; i++)
                {
                    // Reading stops at the first zero byte, treating the data as a zero-terminated
                    // string, and each byte maps to the char with the same code.
                    if (data[i] == 0x00) break;
			        str.Append(Convert.ToChar( data[i]).ToString());
                }
                return str.ToString();
            }
        }

        public virtual bool Save(BinaryWriter writer)
        {
            try
            {
                StringBuilder sb = new StringBuilder(signature);
                // Exactly four signature bytes are written; a shorter signature throws, which ends
                // in the catch and a false result.
                for (int i = 0; i < 4; i++)
                    writer.Write(Convert.ToByte(sb[i]));
                // BinaryWriter writes the int as 4 little-endian bytes, and the value stored is
                // len, not data.Length.
                writer.Write(len);
                if (data != null) writer.Write(data);
            }
            catch (Exception ex)
            {
                WindowMain.ShowError("Chunk.Save", "Couldn't save chunk " + this.signature, ex.Message);
                return false;
            }
            return true;
        }

        public void Dispose ()
        {

        }

    }
}

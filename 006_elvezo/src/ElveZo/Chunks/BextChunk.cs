/*
 * Represents a bext metadata chunk as one flat byte buffer, whose fixed fields sit at set offsets
 * and are read and written in place by string and integer properties. The fixed fields fill the
 * first 602 bytes and CodingHistory is whatever follows, so each getter first checks len and
 * returns an empty value when the buffer is too short for its field. The parameterless constructor
 * builds a zero-filled buffer and stamps default metadata and the current local date and time into
 * it. The other constructor wraps an already-read chunk so its bytes can be read through the same
 * properties.
 */
using System;
using System.Text;

namespace ElveZo.Chunks
{
    public class BextChunk : Chunk
    {
        /// <summary>
        /// The byte array is assigned, not copied, so fixed-field setters change the source chunk's
        /// bytes too, while the CodingHistory setter swaps in a new array for this object only.
        /// </summary>
        public BextChunk(Chunk source)
            : base(source)
        {
            signature = source.signature;
            len = source.len;
            data = source.data;
            position = source.position;
        }

        public BextChunk()
            : base()
        {
            //https://tech.ebu.ch/docs/tech/tech3250v1_8.pdf

            /*
                Chunk ID            4 bytes 0x62 0x65 0x78 0x74 (the string “bext”)
                Chunk Size (s)      4 bytes unsigned integer. (the size of chunk ID & size not included)
                Description         256 bytes (total) ASCII
                Originator          32 bytes (total) ASCII
                Originator Reference    32 bytes (total) ASCII
                Origination Date    10 bytes (total) ASCII
                Origination Time    8 bytes (total) ASCII
                Time Reference (Low)    32 bits (total) First sample count since midnight, low word
                Time Reference (High)   32 bits Binary  First sample count since midnight, high word
                Version         16 bits Binary number (note least significant byte defined first)
                UMID            512 bits Binary
                Reserved        190 bytes   Binary
                Coding History  Number of characters per interleaved channel     UnlimitedASCII

             */
            signature = "bext";
            // 612 is the 602 bytes of fixed fields (256+32+32+10+8+4+4+2+64+190) plus 10 spare
            // bytes for coding history; the fixed-field setters below need at least 602 bytes to
            // write into.
            len = 612;
            data = new byte[len];
            position = 0;
            for (int i = 0; i < len; i++) data[i] = 0x00;

            DateTime now = DateTime.Now; // local time so that the date returns the correct day (users won't know or care that other software would write UTC)
            Originator = "ElveZo Inc.";
            OriginatorReference = "USCUI0210556340CV182203488861176";
            // Zero-padded year, month and day give exactly the 10 characters of OriginationDate
            // (month 3 becomes 03), and the hh:mm:ss time below gives exactly the 8 characters of
            // OriginationTime.
            OriginationDate = now.Year.ToString("d4") + "-" + now.Month.ToString("d2") + "-" + now.Day.ToString("d2");
            OriginationTime = now.Hour.ToString("d2") + ":" + now.Minute.ToString("d2") + ":" + now.Second.ToString("d2");
            Description = "Description"; 
            // The setter keeps the 602 fixed bytes and replaces everything after them, so a
            // 15-character history makes len 617 and the 10 spare bytes are dropped; the fields
            // set above survive whatever the order.
            CodingHistory = "ElveZo Injected";
        }

        public string Description
        {
            get
            {
                if (len == 0) return "";
                // Only 255 of the 256 Description bytes are read, and the setter writes only bytes
                // 0 to 254, so byte 255 keeps its old value (zero in a new chunk).
                return Utils.CStringGermanEncode( data, 0, 255);
            }
            set
            {
                // Each character becomes one byte through Convert.ToByte, which throws
                // OverflowException for a character above U+00FF; longer text is cut at the field
                // size and shorter text is padded with zero bytes, as in every text setter here.
                StringBuilder newValue = new StringBuilder(value);
                for (int i = 0; i < 255; i++)
                    data[i] = (i < newValue.Length) ? Convert.ToByte(newValue[i]) : (byte)0x00;
            }
        }

        public string Originator
        {
            get
            {
                // Returns empty unless len is greater than the field's end offset (256+32); every
                // fixed field uses this check with its own offsets.
                if (len <= 256+32) return "";
                return Utils.CStringGermanEncode(data, 256, 32);
            }
            set
            {
                StringBuilder newValue = new StringBuilder(value);
                for (int i = 0; i < 32; i++) data[256 + i] = (i < newValue.Length) ? Convert.ToByte(newValue[i]) : (byte)0x00;
            }
        }

        public string OriginatorReference
        {
            get
            {
                if (len <= 288+32) return "";
                return Utils.CStringGermanEncode(data, 288, 32);
            }
            set
            {
                StringBuilder newValue = new StringBuilder(value);
                for (int i = 0; i < 32; i++) data[288 + i] = (i < newValue.Length) ? Convert.ToByte(newValue[i]) : (byte)0x00;
            }
        }

        public string OriginationDate
        {
            get
            {
                if (len <= 320+10) return "";
                return Utils.CStringGermanEncode(data, 320, 10);
            }
            set
            {
                StringBuilder newValue = new StringBuilder(value);
                for (int i = 0; i < 10; i++) data[320 + i] = (i < newValue.Length) ? Convert.ToByte(newValue[i]) : (byte)0x00;
            }
        }

        public string OriginationTime
        {
            get
            {
                if (len <= 330+8) return "";
                return Utils.CStringGermanEncode(data, 330, 8);
            }
            set
            {
                StringBuilder newValue = new StringBuilder(value);
                for (int i = 0; i < 8; i++) data[330 + i] = (i < newValue.Length) ? Convert.ToByte(newValue[i]) : (byte)0x00;
            }
        }

        public UInt32 TimeReferenceLow
        {
            get
            {
                UInt32 res = 0;
                if (len <= 338 + 4) return res;
                // Bytes 338 to 341 are combined least significant first, e.g. 0x10 0x00 0x00 0x00
                // gives 16; the high word sits in the next four bytes in the same order.
                res = (UInt32)((data[341] << 24) & 0xff000000) |
                      (UInt32)((data[340] << 16) & 0x00ff0000) |
                      (UInt32)((data[339] << 8) & 0x0000ff00) |
                      (UInt32)((data[338] << 0) & 0x000000ff);
                return res;
            }
            set
            {
                // BitConverter.GetBytes returns the 4 bytes in the machine's byte order, which on
                // little-endian Windows matches the order the getter reads back.
                byte[] newdata = BitConverter.GetBytes( value );
                for (int i = 0; i < newdata.Length; i++)
                    data[338 + i] = newdata[i];
            }
        }

        public UInt32 TimeReferenceHigh
        {
            get
            {
                UInt32 res = 0;
                if (len <= 342 + 4) return res;
                res = (UInt32)((data[345] << 24) & 0xff000000) |
                      (UInt32)((data[344] << 16) & 0x00ff0000) |
                      (UInt32)((data[343] << 8) & 0x0000ff00) |
                      (UInt32)((data[342] << 0) & 0x000000ff);
                return res;
            }
            set
            {
                byte[] newdata = BitConverter.GetBytes( value );
                for (int i = 0; i < newdata.Length; i++)
                    data[342 + i] = newdata[i];
            }
        }

        public UInt16 Version
        {
            get
            {
                UInt16 res = 0;
                if (len <= 346 + 2) return res;
                // The two bytes at 346 are read low byte first, e.g. 0x01 0x00 gives version 1.
                res = (UInt16)((data[347] << 8 & 0xff00) |
                              (data[346] << 0 & 0x00ff));
                return res;
            }
            set
            {
                byte[] newdata = BitConverter.GetBytes( value );
                for (int i = 0; i < newdata.Length; i++)
                    data[ 346 + i ] = newdata[i];
            }
        }

        public string UMID
        {
            get
            {
                // The binary UMID is exposed as text through the same decoding as the other
                // fields, and its setter stores one byte per character of a string.
                if (len <= 348 + 64) return "";
                return Utils.CStringGermanEncode(data, 348, 64);
            }
            set
            {
                StringBuilder newValue = new StringBuilder(value);
                for (int i = 0; i < 64; i++) data[348 + i] = (i < newValue.Length) ? Convert.ToByte(newValue[i]) : (byte)0x00;
            }
        }

        public string Reserved
        {
            get
            {
                // Reserved runs from 412 up to 602, the end of the fixed area.
                if (len <= 412 + 190) return "";
                return Utils.CStringGermanEncode(data, 412, 190);
            }
            set
            {
                StringBuilder newValue = new StringBuilder(value);
                for (int i = 0; i < 190; i++) data[412 + i] = (i < newValue.Length) ? Convert.ToByte(newValue[i]) : (byte)0x00;
            }
        }
        
        public string CodingHistory
        {
            get
            {
                // Coding history is the variable tail, from offset 602 up to len.
                if (len <= 602) return "";
                return Utils.CStringGermanEncode(data, 602, len-602);
            }
            set
            {
                StringBuilder newValue = new StringBuilder(value);
                // The new array is exactly 602 bytes plus the text length, so nothing that was
                // after offset 602 survives and no zero terminator is added.
                byte[] newData = new byte[602 + newValue.Length];
                for (int i = 0; i < 602; i++) newData[i] = data[i];
                for (int i = 0; i < newValue.Length; i++) newData[i + 602] = (i < newValue.Length) ? Convert.ToByte(newValue[i]) : (byte)0x00;
                data = newData;
                len = data.Length; // increase length
            }
        }
    }
}

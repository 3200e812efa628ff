using System;
using System.IO;
using System.Text;
using elvezo.Chunks;
using elvezo.Helper;

namespace elvezo
{
    /// <summary>
    /// The WAV header helpers of Utils that need the app's own types (WAVHDR, WaveStreamReader).
    /// A header is written in two steps: WaveHeaderdWrite writes RIFF and fmt, DataHeaderdWrite
    /// the data chunk header; WaveDataHeaderLengthdWrite fills in both sizes at the end.
    /// </summary>
    public static class UtilsWaveHeader
    {
        extension(Utils)
        {
            /// <summary>
            /// Header of the file the reader has open: its format, data length and fmt extension.
            /// </summary>
            public static unsafe WAVHDR WaveHeaderFill(WaveStreamReader reader)
            {
                WAVHDR wav = new WAVHDR();
                byte[] riff = Encoding.ASCII.GetBytes("RIFF");
                byte[] fmt = Encoding.ASCII.GetBytes("WAVEfmt ");
                byte[] data = Encoding.ASCII.GetBytes("data");
                for (int i = 0; i < 4; i++) { wav.riff[i] = riff[i]; wav.cData[i] = data[i]; }
                for (int i = 0; i < 8; i++) { wav.cWavFmt[i] = fmt[i]; }
                wav.dwDataLen = (uint)reader.Length;
                wav.len = wav.dwDataLen + 36;
                wav.dwHdrLen = 16;
                wav.wFormat = (ushort)reader.FormatTag;
                wav.wNumChannels = (ushort)reader.Channels;
                wav.dwSampleRate = (uint)reader.SamplingFrequency;
                wav.dwBytesPerSec = (uint)reader.AverageBytesPerSecond;
                wav.wBlockAlign = (ushort)reader.BlockAlign;
                wav.wBitsPerSample = (ushort)reader.BitsPerSample;
                if (reader.ExtendedFormat)
                {
                    wav.cbSize = (ushort)reader.Extrabytes.Length;
                    wav.extraBytes = reader.Extrabytes;
                }
                return wav;
            }

            /// <summary>
            /// Writes the RIFF header and the fmt chunk (with its extension when cbSize &gt; 0).
            /// </summary>
            public static unsafe void WaveHeaderdWrite(BinaryWriter writer, WAVHDR wav)
            {
                for (int i = 0; i < 4; i++) writer.Write(wav.riff[i]);
                writer.Write(wav.len);
                for (int i = 0; i < 8; i++) writer.Write(wav.cWavFmt[i]);
                writer.Write(wav.cbSize > 0 ? (uint)(18 + wav.cbSize) : 16u);
                writer.Write(wav.wFormat);
                writer.Write(wav.wNumChannels);
                writer.Write(wav.dwSampleRate);
                writer.Write(wav.dwBytesPerSec);
                writer.Write(wav.wBlockAlign);
                writer.Write(wav.wBitsPerSample);
                if (wav.cbSize > 0)
                {
                    writer.Write(wav.cbSize);
                    writer.Write(wav.extraBytes, 0, wav.cbSize);
                }
            }

            /// <summary>
            /// Writes the data chunk header; returns its offset in the file.
            /// </summary>
            public static unsafe int DataHeaderdWrite(BinaryWriter writer, WAVHDR wav)
            {
                int pos = (int)writer.BaseStream.Position;
                for (int i = 0; i < 4; i++) writer.Write(wav.cData[i]);
                writer.Write(wav.dwDataLen);
                return pos;
            }

            /// <summary>
            /// Fills in the RIFF size and the size of the data chunk whose header is at dataPos,
            /// then moves to the end of the file.
            /// </summary>
            public static void WaveDataHeaderLengthdWrite(BinaryWriter writer, uint riffLength, uint dataLength, int dataPos)
            {
                writer.Seek(4, SeekOrigin.Begin);
                writer.Write(riffLength);
                writer.Seek(dataPos + 4, SeekOrigin.Begin);
                writer.Write(dataLength);
                writer.Seek(0, SeekOrigin.End);
            }
        }
    }
}

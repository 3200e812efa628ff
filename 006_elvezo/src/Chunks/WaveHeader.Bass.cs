using System.Text;
using elvezo.Helper;
using elvezo.Services;
using Un4seen.Bass;

namespace elvezo
{
    /// <summary>
    /// The WAV headers of Utils for data decoded by BASS: PCM as the decoder gives it (8-bit,
    /// 32-bit float, else 16-bit), the data length given in bytes.
    /// </summary>
    public static class UtilsWaveHeaderBass
    {
        extension(Utils)
        {
            public static WAVHDR WaveHeaderFill(BASS_CHANNELINFO info, long dataLength)
            {
                return MakeHeader((uint)info.freq, (ushort)info.chans, info.Is8bit, info.Is32bit, dataLength);
            }

            /// <summary>The same from the native library's own channel info (macOS).</summary>
            public static WAVHDR WaveHeaderFill_OSX(bass.BASS_CHANNELINFO info, long dataLength)
            {
                return MakeHeader(info.freq, (ushort)info.chans, (info.flags & (uint)bass.BASS_SAMPLE_8BITS) != 0,
                    (info.flags & (uint)bass.BASS_SAMPLE_FLOAT) != 0, dataLength);
            }
        }

        private static unsafe WAVHDR MakeHeader(uint freq, ushort chans, bool is8bit, bool isFloat, long dataLength)
        {
            WAVHDR wav = new WAVHDR();
            byte[] riff = Encoding.ASCII.GetBytes("RIFF");
            byte[] fmt = Encoding.ASCII.GetBytes("WAVEfmt ");
            byte[] data = Encoding.ASCII.GetBytes("data");
            for (int i = 0; i < 4; i++) { wav.riff[i] = riff[i]; wav.cData[i] = data[i]; }
            for (int i = 0; i < 8; i++) { wav.cWavFmt[i] = fmt[i]; }
            ushort bits = (ushort)(is8bit ? 8 : isFloat ? 32 : 16);
            wav.dwDataLen = (uint)dataLength;
            wav.len = wav.dwDataLen + 36;
            wav.dwHdrLen = 16;
            wav.wFormat = (ushort)(isFloat ? 3 : 1);
            wav.wNumChannels = chans;
            wav.dwSampleRate = freq;
            wav.wBlockAlign = (ushort)(chans * bits / 8);
            wav.wBitsPerSample = bits;
            wav.dwBytesPerSec = freq * wav.wBlockAlign;
            return wav;
        }
    }
}

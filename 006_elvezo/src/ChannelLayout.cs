/*
 * Works out a readable speaker-layout name and channel mask for an audio file.
 * GetChannelConfigurationFromFile opens the file as a BASS decode stream and reads its wave-format
 * tag. When that header is extensible, it takes the speaker bit mask from it and passes it to
 * InterpretChannelMask. That method matches the mask exactly against the LAYOUT_ constants and
 * hands any unmatched mask to DescribeChannelMask, which lists speaker abbreviations. If the
 * stream, the tag or the extensible block is absent, or an exception is thrown, the name comes
 * from GetChannelConfiguration, which uses only the caller's channel count, and the mask returned
 * is 0.
 */
using System;
using System.Runtime.InteropServices;
using elvezo.Helper;
using Un4seen.Bass;

namespace elvezo
{
    public class ChannelLayout
    {
        /// <summary>
        /// Waveformat structure container for the BASS_TAG_WAVEFORMAT tag.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct WAVEFORMATEX
        {
            /// <summary>
            /// With Pack = 1 these seven fields sit back to back with no padding, 18 bytes in all
            /// (2+2+4+4+2+2+2); cbSize counts the bytes that follow those 18.
            /// </summary>
            public ushort wFormatTag;
            public ushort nChannels;
            public uint nSamplesPerSec;
            public uint nAvgBytesPerSec;
            public ushort nBlockAlign;
            public ushort wBitsPerSample;
            public ushort cbSize;
        }

        /// <summary>
        /// The extensible version of the WAVEFORMATEX structure, where the
        /// dwChannelMask field comes to play.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct WAVEFORMATEXTENSIBLE
        {
            /// <summary>
            /// The base header comes first, so the same tag pointer can be marshalled as either
            /// struct; the three fields after it are the 22 extra bytes (2 + 4 + 16) that an
            /// extensible header announces in cbSize.
            /// </summary>
            public WAVEFORMATEX Format;
            public ushort wValidBitsPerSample;
            /// <summary>
            /// Holds one bit for each speaker position present in the stream, using the SPEAKER_
            /// values below.
            /// </summary>
            public uint dwChannelMask;
            public Guid SubFormat;
        }

        // Format tags
        private const ushort WAVE_FORMAT_PCM = 1;
        /// <summary>
        /// 65534 is 0xFFFE, the format tag that marks a header carrying the extensible block.
        /// </summary>
        private const ushort WAVE_FORMAT_EXTENSIBLE = 65534;

        // BASS_TAG types
        private const int BASS_TAG_WAVEFORMAT = 1; // WAVEFORMAT structure

        // Speaker positions for dwChannelMask (SPEAKER_* constants from mmreg.h)
        private const uint SPEAKER_FRONT_LEFT = 0x00000001;
        /// <summary>
        /// Each position is a single distinct bit, so a layout is the bitwise OR of its speakers
        /// and the number of set bits is its speaker count.
        /// </summary>
        private const uint SPEAKER_FRONT_RIGHT = 0x00000002;
        private const uint SPEAKER_FRONT_CENTER = 0x00000004;
        private const uint SPEAKER_LOW_FREQUENCY = 0x00000008;
        private const uint SPEAKER_BACK_LEFT = 0x00000010;
        private const uint SPEAKER_BACK_RIGHT = 0x00000020;
        private const uint SPEAKER_FRONT_LEFT_OF_CENTER = 0x00000040;
        private const uint SPEAKER_FRONT_RIGHT_OF_CENTER = 0x00000080;
        private const uint SPEAKER_BACK_CENTER = 0x00000100;
        private const uint SPEAKER_SIDE_LEFT = 0x00000200;
        private const uint SPEAKER_SIDE_RIGHT = 0x00000400;
        private const uint SPEAKER_TOP_CENTER = 0x00000800;
        private const uint SPEAKER_TOP_FRONT_LEFT = 0x00001000;
        private const uint SPEAKER_TOP_FRONT_CENTER = 0x00002000;
        private const uint SPEAKER_TOP_FRONT_RIGHT = 0x00004000;
        private const uint SPEAKER_TOP_BACK_LEFT = 0x00008000;
        private const uint SPEAKER_TOP_BACK_CENTER = 0x00010000;
        private const uint SPEAKER_TOP_BACK_RIGHT = 0x00020000;

        // Common speaker layout masks
        public const uint LAYOUT_MONO = SPEAKER_FRONT_CENTER;
        /// <summary>
        /// InterpretChannelMask compares layouts by exact equality, so a mask with one bit more or
        /// fewer than any of these matches none of them and is described bit by bit instead.
        /// </summary>
        public const uint LAYOUT_STEREO = SPEAKER_FRONT_LEFT | SPEAKER_FRONT_RIGHT;
        public const uint LAYOUT_2_1 = SPEAKER_FRONT_LEFT | SPEAKER_FRONT_RIGHT | SPEAKER_LOW_FREQUENCY;
        public const uint LAYOUT_LCR = SPEAKER_FRONT_LEFT | SPEAKER_FRONT_CENTER | SPEAKER_FRONT_RIGHT;
        public const uint LAYOUT_LCRS = SPEAKER_FRONT_LEFT | SPEAKER_FRONT_CENTER | SPEAKER_FRONT_RIGHT | SPEAKER_BACK_CENTER;
        public const uint LAYOUT_QUAD = SPEAKER_FRONT_LEFT | SPEAKER_FRONT_RIGHT | SPEAKER_BACK_LEFT | SPEAKER_BACK_RIGHT;
        public const uint LAYOUT_5_0 = SPEAKER_FRONT_LEFT | SPEAKER_FRONT_CENTER | SPEAKER_FRONT_RIGHT | SPEAKER_SIDE_LEFT | SPEAKER_SIDE_RIGHT;
        public const uint LAYOUT_5_1 = SPEAKER_FRONT_LEFT | SPEAKER_FRONT_CENTER | SPEAKER_FRONT_RIGHT | SPEAKER_LOW_FREQUENCY | SPEAKER_SIDE_LEFT | SPEAKER_SIDE_RIGHT;
        public const uint LAYOUT_6_0 = SPEAKER_FRONT_LEFT | SPEAKER_FRONT_CENTER | SPEAKER_FRONT_RIGHT | SPEAKER_SIDE_LEFT | SPEAKER_SIDE_RIGHT | SPEAKER_BACK_CENTER;
        /// <summary>
        /// 6.0 and 6.1 are the 5.0 and 5.1 masks plus back centre, while 7.0 and 7.1 add both the
        /// side pair and the back pair.
        /// </summary>
        public const uint LAYOUT_6_1 = SPEAKER_FRONT_LEFT | SPEAKER_FRONT_CENTER | SPEAKER_FRONT_RIGHT | SPEAKER_LOW_FREQUENCY | SPEAKER_SIDE_LEFT | SPEAKER_SIDE_RIGHT | SPEAKER_BACK_CENTER;
        public const uint LAYOUT_7_0 = SPEAKER_FRONT_LEFT | SPEAKER_FRONT_CENTER | SPEAKER_FRONT_RIGHT | SPEAKER_SIDE_LEFT | SPEAKER_SIDE_RIGHT | SPEAKER_BACK_LEFT | SPEAKER_BACK_RIGHT;
        public const uint LAYOUT_7_1 = SPEAKER_FRONT_LEFT | SPEAKER_FRONT_CENTER | SPEAKER_FRONT_RIGHT | SPEAKER_LOW_FREQUENCY | SPEAKER_SIDE_LEFT | SPEAKER_SIDE_RIGHT | SPEAKER_BACK_LEFT | SPEAKER_BACK_RIGHT;
        
        // SDDS layouts (Front L, C, R, Left/Right of Center, LFE, Side L, Side R)
        public const uint LAYOUT_7_0_SDDS = SPEAKER_FRONT_LEFT | SPEAKER_FRONT_CENTER | SPEAKER_FRONT_RIGHT | SPEAKER_FRONT_LEFT_OF_CENTER | SPEAKER_FRONT_RIGHT_OF_CENTER | SPEAKER_SIDE_LEFT | SPEAKER_SIDE_RIGHT;
        /// <summary>
        /// Both SDDS masks add the left-of-centre and right-of-centre front bits to the front three
        /// and the side pair, and carry no back bits.
        /// </summary>
        public const uint LAYOUT_7_1_SDDS = SPEAKER_FRONT_LEFT | SPEAKER_FRONT_CENTER | SPEAKER_FRONT_RIGHT | SPEAKER_LOW_FREQUENCY | SPEAKER_FRONT_LEFT_OF_CENTER | SPEAKER_FRONT_RIGHT_OF_CENTER | SPEAKER_SIDE_LEFT | SPEAKER_SIDE_RIGHT;
        
        // Dolby Atmos layouts
        public const uint LAYOUT_5_0_2 = LAYOUT_5_0 | SPEAKER_TOP_FRONT_LEFT | SPEAKER_TOP_FRONT_RIGHT;
        /// <summary>
        /// Height layouts are built on the bed masks above, and the last figure in each name is the
        /// number of top bits added; for example, 5.1.2 is the six bits of 5.1 plus top front left
        /// and right, eight bits in all.
        /// </summary>
        public const uint LAYOUT_5_1_2 = LAYOUT_5_1 | SPEAKER_TOP_FRONT_LEFT | SPEAKER_TOP_FRONT_RIGHT;
        public const uint LAYOUT_5_0_4 = LAYOUT_5_0 | SPEAKER_TOP_FRONT_LEFT | SPEAKER_TOP_FRONT_RIGHT | SPEAKER_TOP_BACK_LEFT | SPEAKER_TOP_BACK_RIGHT;
        public const uint LAYOUT_5_1_4 = LAYOUT_5_1 | SPEAKER_TOP_FRONT_LEFT | SPEAKER_TOP_FRONT_RIGHT | SPEAKER_TOP_BACK_LEFT | SPEAKER_TOP_BACK_RIGHT;
        public const uint LAYOUT_7_0_2 = LAYOUT_7_0 | SPEAKER_TOP_FRONT_LEFT | SPEAKER_TOP_FRONT_RIGHT;
        public const uint LAYOUT_7_1_2 = LAYOUT_7_1 | SPEAKER_TOP_FRONT_LEFT | SPEAKER_TOP_FRONT_RIGHT;
        public const uint LAYOUT_7_0_4 = LAYOUT_7_0 | SPEAKER_TOP_FRONT_LEFT | SPEAKER_TOP_FRONT_RIGHT | SPEAKER_TOP_BACK_LEFT | SPEAKER_TOP_BACK_RIGHT;
        public const uint LAYOUT_7_1_4 = LAYOUT_7_1 | SPEAKER_TOP_FRONT_LEFT | SPEAKER_TOP_FRONT_RIGHT | SPEAKER_TOP_BACK_LEFT | SPEAKER_TOP_BACK_RIGHT;
        /// <summary>
        /// The .6 layouts add the top front centre and top back centre bits as well as the four top
        /// corners.
        /// </summary>
        public const uint LAYOUT_7_0_6 = LAYOUT_7_0 | SPEAKER_TOP_FRONT_LEFT | SPEAKER_TOP_FRONT_CENTER | SPEAKER_TOP_FRONT_RIGHT | SPEAKER_TOP_BACK_LEFT | SPEAKER_TOP_BACK_CENTER | SPEAKER_TOP_BACK_RIGHT;
        public const uint LAYOUT_7_1_6 = LAYOUT_7_1 | SPEAKER_TOP_FRONT_LEFT | SPEAKER_TOP_FRONT_CENTER | SPEAKER_TOP_FRONT_RIGHT | SPEAKER_TOP_BACK_LEFT | SPEAKER_TOP_BACK_CENTER | SPEAKER_TOP_BACK_RIGHT;
        /// <summary>
        /// 9.0.4 and 9.1.4 add the two between-front bits to the 7.0.4 and 7.1.4 sets; for example,
        /// 9.1.4 has 8 + 4 + 2 = 14 bits.
        /// </summary>
        public const uint LAYOUT_9_0_4 = LAYOUT_7_0 | SPEAKER_TOP_FRONT_LEFT | SPEAKER_TOP_FRONT_RIGHT | SPEAKER_TOP_BACK_LEFT | SPEAKER_TOP_BACK_RIGHT | SPEAKER_FRONT_LEFT_OF_CENTER | SPEAKER_FRONT_RIGHT_OF_CENTER;
        public const uint LAYOUT_9_1_4 = LAYOUT_7_1 | SPEAKER_TOP_FRONT_LEFT | SPEAKER_TOP_FRONT_RIGHT | SPEAKER_TOP_BACK_LEFT | SPEAKER_TOP_BACK_RIGHT | SPEAKER_FRONT_LEFT_OF_CENTER | SPEAKER_FRONT_RIGHT_OF_CENTER;

        /// <summary>
        /// Get the channel configuration from BASS tags
        /// </summary>
        public static (string Configuration, uint ChannelMask) GetChannelConfigurationFromFile(string filePath, int channelCount)
        {
            // Starts at 0, the handle BASS uses for failure, so the finally block frees only a
            // stream that was actually created.
            int stream = 0;
            
            try
            {
                // Create a stream without playing it
                stream = Un4seen.Bass.Bass.BASS_StreamCreateFile(filePath, 0, 0, BASSFlag.BASS_STREAM_DECODE);
                // A zero handle means BASS could not open the file; the count-based name is
                // returned with mask 0, as on every path except the extensible one.
                if (stream == 0)
                {
                    Utils.DeepLogWrite($"GetChannelConfigurationFromFile: Failed to create stream for {filePath}");
                    return (GetChannelConfiguration(channelCount), 0);
                }
                
                // Get WAVEFORMAT tag
                IntPtr waveFormatPtr = Un4seen.Bass.Bass.BASS_ChannelGetTags(stream, BASSTag.BASS_TAG_WAVEFORMAT);
                // A null pointer means BASS has no format tag for this stream.
                if (waveFormatPtr == IntPtr.Zero)
                {
                    Utils.DeepLogWrite($"GetChannelConfigurationFromFile: No WAVEFORMAT tag for {filePath}");
                    return (GetChannelConfiguration(channelCount), 0);
                }
                
                // Reads only the 18-byte base header at first; the extensible fields are read only
                // after the tag and size show they exist.
                WAVEFORMATEX waveFormat = Marshal.PtrToStructure<WAVEFORMATEX>(waveFormatPtr);
                
                // Both tests are needed: the tag marks the header as extensible, and a cbSize of
                // at least 22 shows that the mask and sub-format bytes follow. A PCM header (tag
                // 1) or a shorter extension falls to the else branch.
                if (waveFormat.wFormatTag == WAVE_FORMAT_EXTENSIBLE && waveFormat.cbSize >= 22)
                {
                    // Re-marshals from the same pointer, this time reading the full 40 bytes.
                    WAVEFORMATEXTENSIBLE extFormat = Marshal.PtrToStructure<WAVEFORMATEXTENSIBLE>(waveFormatPtr);
                    uint channelMask = extFormat.dwChannelMask;
                    
                    Utils.DeepLogWrite($"GetChannelConfigurationFromFile: {filePath} - Channels: {channelCount}, Mask: 0x{channelMask:X}");
                    
                    // For example, mask 0x60F (FL, FR, FC, LFE, SL, SR) gives ("5.1", 0x60F),
                    // while 0x3F uses back bits instead of side bits, matches no constant, and
                    // gives "6ch (FL, FR, FC, LFE, BL, BR)".
                    return (InterpretChannelMask(channelMask, channelCount), channelMask);
                }
                else
                {
                    // The count reported is the one the caller passed; the header's nChannels is
                    // never consulted.
                    Utils.DeepLogWrite($"GetChannelConfigurationFromFile: {filePath} - Standard PCM, {channelCount} channels");
                    return (GetChannelConfiguration(channelCount), 0);
                }
            }
            catch (Exception ex)
            {
                Utils.DeepLogWrite($"GetChannelConfigurationFromFile: Error reading {filePath}: {ex.Message}");
                // Any exception while opening the stream, reading the tag or marshalling is logged
                // and yields the count-based fallback instead of propagating.
                return (GetChannelConfiguration(channelCount), 0);
            }
            finally
            {
                if (stream != 0)
                {
                    // Runs after every return above, including the early ones and the catch, so
                    // the decode stream is released on each path.
                    Un4seen.Bass.Bass.BASS_StreamFree(stream);
                }
            }
        }

        /// <summary>
        /// Interpret the channel mask to return a layout string with descriptive details.
        /// </summary>
        private static string InterpretChannelMask(uint channelMask, int channelCount)
        {
            // Standard configurations
            if (channelMask == LAYOUT_MONO) return "Mono";
            // Only exact matches count here; any mask that is not equal to one of these constants
            // falls through to the descriptive form.
            if (channelMask == LAYOUT_STEREO) return "Stereo";
            if (channelMask == LAYOUT_2_1) return "2.1";
            if (channelMask == LAYOUT_LCR) return "LCR";
            if (channelMask == LAYOUT_LCRS) return "LCRS";
            if (channelMask == LAYOUT_QUAD) return "Quad";
            if (channelMask == LAYOUT_5_0) return "5.0";
            if (channelMask == LAYOUT_5_1) return "5.1";
            if (channelMask == LAYOUT_6_0) return "6.0";
            if (channelMask == LAYOUT_6_1) return "6.1";
            if (channelMask == LAYOUT_7_0) return "7.0";
            if (channelMask == LAYOUT_7_1) return "7.1";
            if (channelMask == LAYOUT_7_0_SDDS) return "7.0 SDDS";
            if (channelMask == LAYOUT_7_1_SDDS) return "7.1 SDDS";
            
            // Atmos configurations
            if (channelMask == LAYOUT_5_0_2) return "5.0.2";
            if (channelMask == LAYOUT_5_1_2) return "5.1.2";
            if (channelMask == LAYOUT_5_0_4) return "5.0.4";
            if (channelMask == LAYOUT_5_1_4) return "5.1.4";
            if (channelMask == LAYOUT_7_0_2) return "7.0.2";
            if (channelMask == LAYOUT_7_1_2) return "7.1.2";
            if (channelMask == LAYOUT_7_0_4) return "7.0.4";
            if (channelMask == LAYOUT_7_1_4) return "7.1.4";
            if (channelMask == LAYOUT_7_0_6) return "7.0.6";
            if (channelMask == LAYOUT_7_1_6) return "7.1.6";
            if (channelMask == LAYOUT_9_0_4) return "9.0.4";
            if (channelMask == LAYOUT_9_1_4) return "9.1.4";
            
            // Custom configuration - provide descriptive details
            return DescribeChannelMask(channelMask, channelCount);
        }

        /// <summary>
        /// Create a descriptive string for custom channel masks
        /// </summary>
        private static string DescribeChannelMask(uint mask, int channelCount)
        {
            // Labels are appended in the fixed order of the checks below, not in bit order; for
            // example, FLC (0x40) is listed after TBR (0x20000).
            var details = new System.Collections.Generic.List<string>();
            
            if ((mask & SPEAKER_FRONT_LEFT) != 0) details.Add("FL");
            if ((mask & SPEAKER_FRONT_RIGHT) != 0) details.Add("FR");
            if ((mask & SPEAKER_FRONT_CENTER) != 0) details.Add("FC");
            if ((mask & SPEAKER_LOW_FREQUENCY) != 0) details.Add("LFE");
            if ((mask & SPEAKER_BACK_LEFT) != 0) details.Add("BL");
            if ((mask & SPEAKER_BACK_RIGHT) != 0) details.Add("BR");
            if ((mask & SPEAKER_SIDE_LEFT) != 0) details.Add("SL");
            if ((mask & SPEAKER_SIDE_RIGHT) != 0) details.Add("SR");
            if ((mask & SPEAKER_BACK_CENTER) != 0) details.Add("BC");
            if ((mask & SPEAKER_TOP_FRONT_LEFT) != 0) details.Add("TFL");
            if ((mask & SPEAKER_TOP_FRONT_RIGHT) != 0) details.Add("TFR");
            if ((mask & SPEAKER_TOP_BACK_LEFT) != 0) details.Add("TBL");
            if ((mask & SPEAKER_TOP_BACK_RIGHT) != 0) details.Add("TBR");
            if ((mask & SPEAKER_FRONT_LEFT_OF_CENTER) != 0) details.Add("FLC");
            if ((mask & SPEAKER_FRONT_RIGHT_OF_CENTER) != 0) details.Add("FRC");
            if ((mask & SPEAKER_TOP_CENTER) != 0) details.Add("TC");
            if ((mask & SPEAKER_TOP_FRONT_CENTER) != 0) details.Add("TFC");
            if ((mask & SPEAKER_TOP_BACK_CENTER) != 0) details.Add("TBC");
            
            // The list is empty only when no known bit is set, that is, for mask 0 or a mask with
            // only bits above 0x20000; for example, mask 0 with 2 channels gives "2 channels
            // (Custom 0x0)".
            if (details.Count > 0)
            {
                // The number printed is the caller's channel count, not the number of labels, so
                // the two can differ.
                return $"{channelCount}ch ({string.Join(", ", details)})";
            }
            
            return $"{channelCount} channels (Custom 0x{mask:X})";
        }

        /// <summary>
        /// Fallback: Get channel configuration from channel count only
        /// </summary>
        public static string GetChannelConfiguration(int channels)
        {
            // Maps each count to a single typical layout name; for example, 6 always gives "5.1",
            // whatever speakers the file actually uses.
            switch (channels)
            {
                case 1: return "Mono";
                case 2: return "Stereo";
                case 3: return "LCR";
                case 4: return "Quad";
                case 5: return "5.0";
                case 6: return "5.1";
                case 7: return "6.1";
                case 8: return "7.1";
                case 10: return "7.1.2";  // Atmos
                case 12: return "7.1.4";  // Atmos
                // "9.1.6" has no matching LAYOUT_ constant in this class, so only this fallback
                // can produce it.
                case 16: return "9.1.6";  // Atmos
                // Counts with no case land here, such as 0, negatives, 9, 11, 13 to 15 and
                // anything above 16; only counts above 16 get the "(Custom)" suffix, so 9 gives "9
                // channels" and 24 gives "24 channels (Custom)".
                default:
                    if (channels > 16) return $"{channels} channels (Custom)";
                    if (channels > 8) return $"{channels} channels";
                    return $"{channels} channels";
            }
        }

    }
}

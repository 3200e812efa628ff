/*
 * Copies a dgda chunk from a source WAV file onto the end of an output WAV file, in place. The
 * constructor does all of the work. It finds the source's dgda chunk by signature, ignoring case,
 * and checks that its length is a multiple of the alignment from DGDAChunkInfo and matches its
 * data array. It then loads the output's header and chunk list. WriteChunkToFile cuts any bytes
 * past the output's last chunk, pads to that alignment, writes the chunk, pads again and rewrites
 * the total size at offset 4. Nothing is written when the output name is not a WAV file or the
 * source has no dgda chunk.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace elvezo.Chunks.Writers
{
    /// <summary>
    /// Writer for DGDA chunks
    /// Handles proper alignment based on sample rate and channel count
    /// </summary>
    public class DGDAChunkWriter : IDisposable
    {
        private readonly Chunk _dgdaChunk;
        private readonly WAVHDR _wav;
        private readonly List<Chunk> _chunkList;
        private bool _disposed;
        
        // DGDA requires 4-byte alignment base, scaled by channel count
        private const int DGDA_ALIGNMENT = 4;
        
        private readonly int _channelCount;

        /// <summary>
        /// Null or empty names throw ArgumentNullException; a non-WAV output returns at once with
        /// every field at its default.
        /// </summary>
        public DGDAChunkWriter(string sourceFile, string outputFile, int chans)
        {
            if (string.IsNullOrEmpty(sourceFile)) throw new ArgumentNullException(nameof(sourceFile));
            if (string.IsNullOrEmpty(outputFile)) throw new ArgumentNullException(nameof(outputFile));
            if (!Utils.isWaveFile(outputFile)) return;

            _chunkList = new List<Chunk>();

            // Read source DGDA chunk
            using (var stream = new WaveStreamReader(sourceFile))
            {
                // Find returns the first matching chunk, or null when there is none.
                _dgdaChunk = stream.chunkList.Find(ch => 
                    ch.signature.Equals("dgda", StringComparison.OrdinalIgnoreCase));
                // Set before validation because ValidateDGDAChunk reads it when building
                // DGDAChunkInfo.
                _channelCount = chans;
                
                if (_dgdaChunk != null)
                {
                    // A failed check throws InvalidDataException out of the constructor before the
                    // output file is opened.
                    ValidateDGDAChunk(_dgdaChunk);
                }
            }

            if (_dgdaChunk == null) return;

            // Load destination file
            using (var stream = new WaveStreamReader(outputFile))
            {
                // The output's header and chunks are read and its reader closed before the file is
                // reopened for writing.
                _wav = Utils.WaveHeaderFill(stream);
                _chunkList.AddRange(stream.chunkList);
            }

            WriteChunkToFile(outputFile);
        }

        /// <summary>
        /// Throws when the length is not a multiple of the required alignment, or when the data
        /// array's size differs from len. Example: a ratio of 2 needs alignment 8, so len 20 fails,
        /// since 20 % 8 = 4.
        /// </summary>
        private void ValidateDGDAChunk(Chunk dgdaChunk)
        {
            // Use helper class to calculate required alignment
            var info = new DGDAChunkInfo
            {
                SourceSampleRate = _wav.dwSampleRate,
                DestSampleRate = 48000,
                Channels = _channelCount,
                BaseAlignment = DGDA_ALIGNMENT
            };
            
            int requiredAlignment = info.GetRequiredAlignment();
            
            // Check if existing chunk is properly aligned
            if (dgdaChunk.len % requiredAlignment != 0)
            {
                throw new InvalidDataException(
                    $"Invalid DGDA chunk size {dgdaChunk.len} for {_channelCount} channels " +
                    $"(SR: {info.SourceSampleRate}->{info.DestSampleRate}Hz). " +
                    $"Must be multiple of {requiredAlignment}.");
            }

            // Verify data array matches length
            if (dgdaChunk.data.Length != dgdaChunk.len)
            {
                throw new InvalidDataException(
                    $"DGDA chunk data length ({dgdaChunk.data.Length}) does not match declared length ({dgdaChunk.len})");
            }
        }

        private void WriteChunkToFile(string outputFile)
        {
            // With no chunks loaded there is no last-chunk end to work from, so nothing is
            // written.
            if (_chunkList.Count == 0) return;
            
            var lastChunk = _chunkList[_chunkList.Count - 1];
            int alignment = GetAlignment(outputFile);
            bool isAiffFile = Utils.isAiffFile(outputFile);

            using (var fs = new FileStream(outputFile, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
            using (var writer = new BinaryWriter(fs))
            {
                // Trim file if needed
                // The data chunk is listed without its payload, so its length is the header's.
                long lastChunkEnd = lastChunk.position + 8 + (lastChunk.signature == "data" ? _wav.dwDataLen : (long)lastChunk.len);
                long currentLength = fs.Length;
                if (lastChunkEnd < currentLength)
                {
                    fs.SetLength(lastChunkEnd);
                }

                // Seek to end for writing
                fs.Seek(0, SeekOrigin.End);

                // Add channel-specific padding before DGDA chunk if needed
                AlignToChannelBoundary(writer);

                // Setup alignment
                _dgdaChunk.aligment = Math.Max(alignment, DGDA_ALIGNMENT * _channelCount);

                // Write DGDA chunk
                if (isAiffFile)
                {
                    WriteAiffChunk(writer);
                }
                else
                {
                    _dgdaChunk.Save(writer);
                }

                // Add padding to maintain channel-boundary alignment
                AddChannelAlignmentPadding(writer);

                // Update header length
                UpdateHeaderLength(writer, isAiffFile);
            }
        }

        /// <summary>
        /// Writes zero bytes until the stream position is a multiple of the required alignment.
        /// Example: position 1046 with alignment 8 leaves 6, so 2 zeros are written and the chunk
        /// starts at 1048.
        /// </summary>
        private void AlignToChannelBoundary(BinaryWriter writer)
        {
            var info = new DGDAChunkInfo
            {
                SourceSampleRate = _wav.dwSampleRate,
                DestSampleRate = 48000,
                Channels = _channelCount,
                BaseAlignment = DGDA_ALIGNMENT
            };
            
            int alignment = info.GetRequiredAlignment();
            long currentPos = writer.BaseStream.Position;
            int padding = (int)(currentPos % alignment);

            if (padding > 0)
            {
                byte[] padBytes = new byte[alignment - padding];
                writer.Write(padBytes);
            }
        }

        /// <summary>
        /// Repeats the same computation after the chunk, so the end of the file also lands on the
        /// boundary.
        /// </summary>
        private void AddChannelAlignmentPadding(BinaryWriter writer)
        {
            var info = new DGDAChunkInfo
            {
                SourceSampleRate = _wav.dwSampleRate,
                DestSampleRate = 48000,
                Channels = _channelCount,
                BaseAlignment = DGDA_ALIGNMENT
            };
            
            int alignment = info.GetRequiredAlignment();
            long currentPos = writer.BaseStream.Position;
            int padding = (int)(currentPos % alignment);

            if (padding > 0)
            {
                byte[] padBytes = new byte[alignment - padding];
                writer.Write(padBytes);
            }
        }
        /// <summary>
        /// Example: wBlockAlign 3 rounds up to 4; with 2 channels DGDA needs 8, so 8 is returned.
        /// Non-WAV names get DGDA_ALIGNMENT times the channel count.
        /// </summary>
        private int GetAlignment(string outputFile)
        {
            if (Utils.isWaveFile(outputFile))
            {
                // WAV requires 2-byte alignment for odd chunk sizes, but DGDA needs more
                int wavAlignment = (int)((_wav.wBlockAlign % 2) != 0 ? _wav.wBlockAlign + 1 : _wav.wBlockAlign);
                return Math.Max(wavAlignment, DGDA_ALIGNMENT * _channelCount);
            }
            return DGDA_ALIGNMENT * _channelCount;
        }
        /// <summary>
        /// Writes the ID bytes, the big-endian length and the body, with no pad byte after it.
        /// </summary>
        private void WriteAiffChunk(BinaryWriter writer)
        {
            byte[] signature = new byte[] { 68, 71, 68, 65 }; // "DGDA"
            uint chunkLength = Endian.SwapUInt32((uint)_dgdaChunk.len);
            
            writer.Write(signature);
            writer.Write(chunkLength);
            writer.Write(_dgdaChunk.data);
        }

        /// <summary>
        /// Total size is the stream length minus 8 at offset 4; for WAV it is written as a signed
        /// int.
        /// </summary>
        private void UpdateHeaderLength(BinaryWriter writer, bool isAiffFile)
        {
            long fileSize = writer.BaseStream.Length;
            writer.Seek(4, SeekOrigin.Begin);
            
            if (isAiffFile)
            {
                writer.Write(Endian.SwapUInt32((uint)(fileSize - 8)));
            }
            else
            {
                writer.Write((int)(fileSize - 8));
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only sets the flag; every stream this class opens is already closed inside the
        /// constructor.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _disposed = true;
            }
        }

        // Helper class to encapsulate DGDA chunk info
        private class DGDAChunkInfo
        {
            public uint SourceSampleRate;
            public uint DestSampleRate;
            public int Channels;
            public int BaseAlignment;

            /// <summary>
            /// Depends only on the sample-rate ratio; Channels is not used here. Examples:
            /// 44100/48000 rounds up to 1 and gives 4, 96000 gives 8, 192000 gives 16, and a rate
            /// of 0 is clamped to 1 and gives 4.
            /// </summary>
            public int GetRequiredAlignment()
            {
                // Alignment must be a multiple of samples per aligned block
                double sampleRatio = (double)SourceSampleRate / DestSampleRate;
                int samplesPerBlock = Math.Max(1, (int)Math.Ceiling(sampleRatio));
                
                // Each block must be aligned to BaseAlignment * samplesPerBlock bytes
                return BaseAlignment * samplesPerBlock;
            }
        }
    }
}

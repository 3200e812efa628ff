/*
 * Copies a dgda chunk from one WAVE file onto the end of another. The constructor does all the
 * work: it finds the chunk in the source and checks its length against an alignment derived from
 * the source sample rate. It then reads the output file's header and chunk list, appends the chunk
 * in place and patches the RIFF size. Nothing is written if the output is not a WAVE file or the
 * source has no dgda chunk. The output's creation time is restored after writing, and Dispose only
 * sets a flag.
 */
using elvezo;
using System;
using elvezo.Helper;
using System.Collections.Generic;
using System.IO;

namespace elvezo.Chunks.Writers
{
	public class DGDAChunkWriter : IDisposable
	{
		private readonly Chunk _dgdaChunk;
		private readonly WAVHDR _wav;
		private readonly List<Chunk> _chunkList;
		private bool _disposed = false;
		
		/// <summary>
		/// Base alignment in bytes. It is scaled by the channel count or by the resampling factor,
		/// depending on where it is used.
		/// </summary>
		private const int DGDA_ALIGNMENT = 4;
		
		
		private readonly int _channelCount;

		public DGDAChunkWriter(string sourceFile, string outputFile, int chans)
		{
			if (string.IsNullOrEmpty(sourceFile))
				throw new ArgumentNullException(nameof(sourceFile));
			if (string.IsNullOrEmpty(outputFile))
				throw new ArgumentNullException(nameof(outputFile));
				
			// For a non-WAVE output the constructor returns at once and every field keeps its
			// default.
			if (!Utils.isWaveFile(outputFile))
				return;

			_chunkList = new List<Chunk>();
			_channelCount = chans; 
			using (var sourceReader = new WaveStreamReader(sourceFile))
			{
				// The first chunk whose signature matches dgda, ignoring case, is taken.
				_dgdaChunk = sourceReader.chunkList.Find(ch => 
					ch.signature.Equals("dgda", StringComparison.OrdinalIgnoreCase));
					
				if (_dgdaChunk != null)
				{
					// The source header is read first because validation needs its sample rate. It
					// is replaced by the output file's header further down.
					_wav = Utils.WaveHeaderFill(sourceReader);
					ValidateDGDAChunk(_dgdaChunk);
				}
			}

			if (_dgdaChunk == null)
				return;

			using (var outReader = new WaveStreamReader(outputFile))
			{
				_wav = Utils.WaveHeaderFill(outReader);
				_chunkList.AddRange(outReader.chunkList);
			}

			WriteChunkToFile(outputFile);
		}

		private void ValidateDGDAChunk(Chunk dgdaChunk)
		{
			var chunkInfo = new DGDAChunkInfo {
				SourceSampleRate = _wav.dwSampleRate,
				DestSampleRate = 48000,
				Channels = _channelCount,
				BaseAlignment = DGDA_ALIGNMENT
			};

			int requiredAlignment = chunkInfo.GetRequiredAlignment();
			
			// Example: a 96000 Hz source gives ceil(96000 / 48000) = 2, so the required alignment
			// is 4 × 2 = 8. A len of 36 leaves 36 % 8 = 4 and throws. The channel count is not
			// part of this value.
			if (dgdaChunk.len % requiredAlignment != 0)
			{
				throw new InvalidDataException(
					$"Invalid DGDA chunk size {dgdaChunk.len} for {_channelCount} channels " +
					$"(SR: {chunkInfo.SourceSampleRate}->{chunkInfo.DestSampleRate}Hz). " +
					$"Must be multiple of {requiredAlignment}.");
			}
				
			if (dgdaChunk.data.Length != dgdaChunk.len)
			{
				throw new InvalidDataException(
					$"DGDA chunk data length ({dgdaChunk.data.Length}) does not match declared length ({dgdaChunk.len})");
			}
		}

		private void WriteChunkToFile(string outputFile)
		{
			if (_chunkList.Count == 0)
				return;
				
			var lastChunk = _chunkList[_chunkList.Count - 1];
			int alignment = GetAlignment(outputFile);
			bool isAiff = Utils.isAiffFile(outputFile);
			var creationTime = File.GetCreationTime(outputFile);

			using (var fs = new FileStream(outputFile, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
			using (var writer = new BinaryWriter(fs))
			{
				// Bytes after the end of the last listed chunk are cut off. The data chunk is listed
				// without its payload, so its length is the header's.
				long fileEnd = lastChunk.position + 8 + (lastChunk.signature == "data" ? _wav.dwDataLen : (long)lastChunk.len);
				long existingLength = fs.Length;

				if (fileEnd < existingLength)
					fs.SetLength(fileEnd);

					fs.Seek(0, SeekOrigin.End);
					// The file end is padded with zeros to the required alignment before the chunk
					// header starts. Example: position 1046 with alignment 4 leaves 2, so 2 zero
					// bytes are added.
					AlignToChannelBoundary(writer);

					// Example: wBlockAlign 6 with 2 channels gives max(6, 8) = 8.
					_dgdaChunk.aligment = Math.Max(alignment, DGDA_ALIGNMENT * _channelCount);
					if (isAiff)
	                {
	                    WriteAiffChunk(writer);
	                }
	                else
	                {
	                    _dgdaChunk.Save(writer);
	                }
					AddChannelAlignmentPadding(writer);
	                UpdateHeaderLength(writer, isAiff);
			}

			// The creation time read before writing is put back, because rewriting the file in
			// place leaves the other timestamps changed.
			File.SetCreationTime(outputFile, creationTime);
		}

		private void AlignToChannelBoundary(BinaryWriter writer)
		{
			var chunkInfo = new DGDAChunkInfo {
				SourceSampleRate = _wav.dwSampleRate,
				DestSampleRate = 48000,
				Channels = _channelCount,
				BaseAlignment = DGDA_ALIGNMENT
			};
			
			int requiredAlignment = chunkInfo.GetRequiredAlignment();
			int remainder = (int)(writer.BaseStream.Position % requiredAlignment);
			
			if (remainder > 0)
			{
				writer.Write(new byte[requiredAlignment - remainder]);
			}
		}

		private void AddChannelAlignmentPadding(BinaryWriter writer)
		{
			var chunkInfo = new DGDAChunkInfo {
				SourceSampleRate = _wav.dwSampleRate,
				DestSampleRate = 48000,
				Channels = _channelCount,
				BaseAlignment = DGDA_ALIGNMENT
			};
			
			int requiredAlignment = chunkInfo.GetRequiredAlignment();
			int remainder = (int)(writer.BaseStream.Position % requiredAlignment);
			
			if (remainder > 0)
			{
				writer.Write(new byte[requiredAlignment - remainder]);
			}
		}

		private int GetAlignment(string outputFile)
		{
			if (Utils.isWaveFile(outputFile))
			{
				int baseAlign = (int)(_wav.wBlockAlign % 2 != 0 ? _wav.wBlockAlign + 1 : _wav.wBlockAlign);
				return Math.Max(baseAlign, DGDA_ALIGNMENT * _channelCount);
			}
			return DGDA_ALIGNMENT * _channelCount; 
		}

		private void WriteAiffChunk(BinaryWriter writer)
		{
			byte[] signature = new byte[] { 0x44, 0x47, 0x44, 0x41 }; 
			var swapInt = Endian.SwapUInt32((uint)_dgdaChunk.len);
			
			writer.Write(signature);
			writer.Write(swapInt);
			writer.Write(_dgdaChunk.data);
		}

		private void UpdateHeaderLength(BinaryWriter writer, bool isAiffFile)
		{
			long fileEnd = writer.BaseStream.Length;
			writer.Seek(4, SeekOrigin.Begin);
			
			if (isAiffFile)
			{
				writer.Write(Endian.SwapUInt32((uint)(fileEnd - 8)));
			}
			else
			{
				// The RIFF size is written little-endian as the file length minus 8. Example:
				// 50000 bytes stores 49992.
				writer.Write((int)(fileEnd - 8));
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (!_disposed)
			{
				_disposed = true;
			}
		}

		/// <summary>
		/// Contains information about DGDA chunk alignment requirements
		/// </summary>
		private class DGDAChunkInfo
		{
			public uint SourceSampleRate;
			public uint DestSampleRate;
			public int Channels;
			public int BaseAlignment;
			
			public int GetRequiredAlignment()
			{
				// The factor rounds up: 44100 Hz gives 1 and alignment 4, 96000 gives 2 and 8,
				// 192000 gives 4 and 16.
				int resamplingFactor = (int)Math.Ceiling((double)SourceSampleRate / DestSampleRate);
				return BaseAlignment * resamplingFactor;
			}
		}
	}
}

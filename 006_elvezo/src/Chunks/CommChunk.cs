/*
 * Builds a COMM chunk from an already-read generic chunk by copying its signature, length, data
 * and position, then decoding the payload. The fields are first reset by Clear and then read in
 * order: channel count, sample frame count, sample size, a 10-byte extended-precision sample rate,
 * and, if the chunk is long enough, a four-character compression type and a length-prefixed
 * compression name.
 */
using System;
using System.Text;

namespace elvezo.Chunks
{
	class CommChunk: Chunk
	{
		public ushort numChannels;
		public uint numSampleFrames;
		public ushort sampleSize;
		public ulong sampleRate;
		public string compressionType;
		public string compressionName;

		public CommChunk(Chunk source)
		{
			//Set the base to this Chunk.
			signature = source.signature;
			len = source.len;
			this.data = source.data;
			position = source.position;
			//Now break it down.
			Clear();
			// The 2+4+2+10 fixed fields need 18 bytes; anything shorter keeps the cleared zero and
			// empty values.
			if (this.len < 18)
				return;
			int currentIndex = 0;
			//Channels
			numChannels = Endian.SwapUInt16(BitConverter.ToUInt16(data, currentIndex));
			currentIndex += 2;
			numSampleFrames = Endian.SwapUInt32(BitConverter.ToUInt32(data, currentIndex));
			currentIndex += 4;
			//Sample size
			sampleSize = Endian.SwapUInt16(BitConverter.ToUInt16(data, currentIndex));
			currentIndex += 2;
			//Sample rate
			byte[] rateBytes = new byte[10];
			for (int i = 0; i < 10; i++)
				rateBytes[i] = data[currentIndex + i];
			// The cast drops any fraction of the rate, so 44100.0 becomes 44100.
			sampleRate = (ulong)ConvertFromIeeeExtended(rateBytes);
			currentIndex += 10;
			// The compression type is read only when at least 22 bytes exist, which leaves room
			// for its four bytes after the 18 fixed ones.
			if (len > 21) {
				//Compression type
				StringBuilder builder = new StringBuilder();
				for (int i = 0; i < 4; i++) {
					builder.Append((Convert.ToChar(data[currentIndex + i])).ToString());
				}
				currentIndex += 4;
				compressionType = builder.ToString();
				//Compression name
				if (len > currentIndex + 1) {
					int nameCount = data[currentIndex];
					currentIndex++;
					if (nameCount > 0) {
						// Caps the name length so reading stops at the chunk's declared length.
						if (currentIndex + nameCount > len)
							nameCount = len - currentIndex;
						builder = new StringBuilder();
						for (int i = 0; i < nameCount; i++) {
							builder.Append((Convert.ToChar(data[currentIndex + i])).ToString());
						}
						compressionName = builder.ToString();
					}
				}
			}
		}
		public void Clear()
		{
			numChannels = 0;
			numSampleFrames = 0;
			sampleSize = 0;
			sampleRate = 0;
			compressionType = "";
			compressionName = "";
		}
		private static double ConvertFromIeeeExtended(byte[] bytes)
		{
			double f;
			int expon = ((bytes[0] & 0x7F) << 8) | (bytes[1] & 0xFF);
			ulong hiMant = ((ulong)(bytes[2] & 0xFF) << 24) + ((ulong)(bytes[3] & 0xFF) << 16) + ((ulong)(bytes[4] & 0xFF) << 8) + ((ulong)(bytes[5] & 0xFF));
			ulong loMant = ((ulong)(bytes[6] & 0xFF) << 24) + ((ulong)(bytes[7] & 0xFF) << 16) + ((ulong)(bytes[8] & 0xFF) << 8) + ((ulong)(bytes[9] & 0xFF));

			if ((expon == 0) && (hiMant == 0) && (loMant == 0)) {
				f = 0;
			} else {
				// An all-ones exponent yields NaN whatever the mantissa holds.
				if (expon == 0x7FFF)
					f = double.NaN;
				else {
					// Example for 44100: the exponent is 0x400E, which is 16398, and unbiasing
					// gives 15; hiMant is 0xAC440000, and scaling it by 2^(15-31) gives 0xAC44,
					// which is 44100.
					expon -= 16383;
					f = hiMant * Math.Pow(2, expon -= 31);
					f += loMant * Math.Pow(2, expon -= 32);
				}
			}
			if ((bytes[0] & 0x80) != 0)
				return -f;
			else
				return f;
		}

	}
}

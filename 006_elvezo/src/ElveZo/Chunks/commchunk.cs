/*
 * Parses a COMM chunk's bytes into channel count, sample frames, sample size, sample rate and an
 * optional compression type and name. All fields start at their Clear values, and each block is
 * read only when len covers it. The 80-bit sample rate is decoded by ConvertFromIeeeExtended.
 */
using System;
using System.Text;

namespace ElveZo.Chunks {
	/// <summary>
	/// CommChunk の概要の説明です。
	/// </summary>
	internal class CommChunk : Chunk {
		//
		// The layout of the COMM chunk
		//
		public ushort numChannels;
		public uint numSampleFrames;
		public ushort sampleSize;
		public ulong sampleRate;
		public string compressionType;
		public string compressionName;

		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="source"></param>
		public CommChunk(Chunk source) {
			// base
			this.signature = source.signature;
			this.len = source.len;
			this.data = source.data;
			this.position = source.position;
			// parse the comm chunk
			Clear();
			// Below 18 bytes, all fields keep their cleared values.
			if (this.len < 18) { // 2 + 4 + 2 + 10 : min
				return;  // invalid comm chunk data length
			}
			int pos = 0;
			this.numChannels = Endian.SwapUInt16(BitConverter.ToUInt16(this.data, pos));
			pos += 2;
			this.numSampleFrames = Endian.SwapUInt32(BitConverter.ToUInt32(this.data, pos));
			pos += 4;
			this.sampleSize = Endian.SwapUInt16(BitConverter.ToUInt16(this.data, pos));
			pos += 2;
			byte[] tmp = new byte[10];
			for (int i = 0; i < 10; ++i) {
				tmp[i] = this.data[pos + i];
			}
			this.sampleRate = (ulong)ConvertFromIeeeExtended(tmp);
			pos += 10;

			// extension parameter
			// compression ID
			if (this.len > 21) { // 4byte + 2 + 4 + 2 + 10 + 4 + 0 : min (format code:4byte)
				StringBuilder sb = new StringBuilder();
				for (int i = 0; i < 4; ++i) {
					sb.Append(Convert.ToChar(this.data[pos + i]).ToString());
				}
				pos += 4;
				this.compressionType = sb.ToString();

				// compression name
				if (this.len > pos + 1) {

					// The name is a count byte followed by its characters, cut to the bytes left.
					// With len 26 and a count of 10, pos is 23 and only 3 characters are read.
					int slen = this.data[pos];
					pos++;
					if (slen > 0) {
						slen = (pos + slen) <= this.len ? slen : (this.len - pos);
						sb = new StringBuilder();
						for (int i = 0; i < slen; ++i) {
							sb.Append(Convert.ToChar(this.data[pos + i]).ToString());
						}
						this.compressionName = sb.ToString();
					}
				}
			}
		}
		/// <summary>
		/// clear value
		/// </summary>
		public void Clear() {
			this.numChannels = 0;
			this.numSampleFrames = 0;
			this.sampleSize = 0;
			this.sampleRate = 0;
			this.compressionType = "";
			this.compressionName = "";
		}

		/// <summary>
		/// ConvertFromIeeeExtended
		/// </summary>
		/// <param name="bytes"></param>
		/// <returns></returns>
		private static double ConvertFromIeeeExtended(byte[] bytes) {
			double f;
			// The high bit of byte 0 is the sign and the next 15 bits are the exponent, biased by
			// 16383. Bytes 2 to 9 hold a 64-bit mantissa, split into two halves.
			int expon = ((bytes[0] & 0x7F) * 256) + (bytes[1] & 0xFF);
			ulong hiMant = ((ulong)(bytes[2] & 0xFF) << 24) |
				((ulong)(bytes[3] & 0xFF) << 16) |
				((ulong)(bytes[4] & 0xFF) << 8) |
				(ulong)(bytes[5] & 0xFF);
			ulong lowMant = ((ulong)(bytes[6] & 0xFF) << 24) |
				((ulong)(bytes[7] & 0xFF) << 16) |
				((ulong)(bytes[8] & 0xFF) << 8) |
				(ulong)(bytes[9] & 0xFF);

			if ((expon == 0) && (hiMant == 0) && (lowMant == 0)) {
				f = 0;
			} else {
				if (expon == 0x7FFF) { // Infinity or NaN
					f = Double.NaN;
				} else {
					expon -= 16383;
					// For 44100 the bytes begin 40 0E AC 44, so expon is 15 after the bias. hiMant
					// 0xAC440000 times 2 to the -16 then gives 44100.
					f = hiMant * Math.Pow(2, expon -= 31);
					f += lowMant * Math.Pow(2, expon -= 32);
				}
			}

			return ((bytes[0] & 0x80) != 0) ? (-f) : f;
		}
	}
}

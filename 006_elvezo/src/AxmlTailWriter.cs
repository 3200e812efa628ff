/*
 * Appends a new axml chunk to the end of an existing WAV or AIFF file. Open scans the file's
 * chunks, through WaveStreamReader for WAV or a hand-written big-endian chunk walk for AIFF. It
 * refuses any file that already holds an axml chunk and otherwise marks the writer as open. Write
 * requires that state, clears the read-only attribute and calls Append, which trims bytes past the
 * last known chunk, pads that chunk to the alignment, writes the new chunk and rewrites the
 * container size at offset 4. Calls must go Open, then Write; Clear, Close and Dispose reset the
 * state.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using elvezo.Helper;

namespace elvezo {

	namespace Chunks {

		namespace Writers {

			public class AxmlTailWriter : IDisposable {

				public string FileName { get { return fileName; } }

				string fileName;
				const int READ_SIZE = 196608;

				AxmlTailWriterSource sourceType;
				const string className = "AxmlTailWriter";

				// AXML
				AxmlChunk axml;
				/// <summary>
				/// Position of an existing axml chunk in chunkList, or -1 when none was found.
				/// </summary>
				int index;
				bool exists;
				bool last;

				/// <summary>
				/// Set only when Open succeeds; Write refuses to run without it.
				/// </summary>
				bool open;

				WAVHDR wav;
				CommChunk comm;

				/// <summary>
				/// Chunks in file order; Append treats the last entry as the chunk the new one
				/// follows.
				/// </summary>
				List<Chunk> chunkList;


				public AxmlTailWriter() {
					chunkList = new List<Chunk>();
					Clear();
				}

				/// <summary>
				/// Open calls this first, so a failed or repeated Open never keeps chunks or flags
				/// from an earlier file.
				/// </summary>
				public void Clear() {
					fileName = "";
					sourceType = AxmlTailWriterSource.UNKNOWN;
					axml = null;
					index = -1;
					last = false;
					exists = false;
					open = false;
					chunkList.Clear();
				}

				public void Close() {
					Clear();
				}

				/// <summary>
				/// Expects a non-empty chunkList and axml already set; Open only succeeds with at
				/// least two chunks, and Write sets axml before calling here.
				/// </summary>
				private bool Append() {
					int chunkCount = chunkList.Count;
					Chunk lastChunk = chunkList[chunkCount - 1];

					string tmpFileName = fileName;

					// For WAV the alignment is the block size rounded up to even, e.g. wBlockAlign
					// 3 gives 4 and 4 stays 4; AIFF files use 2.
					int alignment = 2;
					if (Utils.isWaveFile(tmpFileName)) alignment = (int)(wav.wBlockAlign % 2 != 0 ? wav.wBlockAlign + 1 : wav.wBlockAlign);
					bool isBigEndian = Utils.isAiffFile(tmpFileName) ? true : false;

					FileStream fs = null;
					BinaryWriter bw = null;
					try {
						long counter = 0;
						// End of the last chunk: its start, plus the 8-byte signature and size
						// header, plus its data length.
						long lastPos = lastChunk.position + 8 + lastChunk.len;

						// if last chunk length in header and file is incorrect
						using (fs = new FileStream(tmpFileName, FileMode.Open, FileAccess.ReadWrite, FileShare.Read)) {
							counter = fs.Seek(0, SeekOrigin.End);

							// Bytes past the last parsed chunk are cut off so the new chunk starts
							// right after it.
							if (lastPos < counter) {
								fs.SetLength(lastPos);
							}
							fs.Seek(0, SeekOrigin.End);

							using (bw = new BinaryWriter(fs)) {
								// Pads the last chunk with zeros up to the alignment and grows its
								// size field to match, e.g. len 1001 with alignment 4 gets 3 zero
								// bytes and size 1004.
								if (lastChunk.len % alignment > 0) {
									int bytesUnaligned = alignment - (lastChunk.len % alignment);
									byte[] zeroBytes = new byte[bytesUnaligned];
									for (int i = 0; i < bytesUnaligned; i++) {
										zeroBytes[i] = 0;
									}

									int newLen = lastChunk.len + bytesUnaligned;

									// The size field sits 4 bytes after the chunk's start, right
									// after its signature; AIFF stores it big-endian.
									bw.Seek((int)lastChunk.position + 4, SeekOrigin.Begin);
									if (isBigEndian) {
										bw.Write(Endian.SwapUInt32((uint)newLen));
									} else {
										bw.Write(newLen);
									}

									bw.Seek(0, SeekOrigin.End);
									bw.Write(zeroBytes);
								}

								axml.aligment = alignment;
								axml.Align(0);
								// For AIFF the header and data are written by hand so the length
								// can be stored big-endian; WAV uses the chunk's own Save.
								if (isBigEndian) {
									byte[] signature = new byte[] { 0x61, 0x78, 0x6d, 0x6c }; // axml
									uint lenSwapped = Endian.SwapUInt32((uint)axml.len);

									bw.Write(signature);
									bw.Write(lenSwapped);
									bw.Write(axml.data);
								} else {
									axml.Save(bw);
								}

								// counter is now the new file length; the container size at offset
								// 4 excludes the 8-byte outer header.
								counter = bw.Seek(0, SeekOrigin.End);

								bw.Seek(4, SeekOrigin.Begin);

								if (isBigEndian) {
									bw.Write(Endian.SwapUInt32((uint)(counter - 8)));
								} else {
									bw.Write((int)(counter - 8));
								}
							}
						}
					}
					catch {
						// Any I/O failure is reported through SetMark and turned into a false
						// result.
						Utils.SetMark(className + ": Couldn't append.");
						return false;
					}
					finally {
						if (fs != null) fs.Close();
						if (bw != null) bw.Close();
					}
					return true;
				}

				/// <summary>
				/// Returns false for files not recognised as WAV or AIFF, for read errors, or when
				/// the file has one chunk or none; throws if an axml chunk is already present.
				/// </summary>
				public bool Open(string fName) {
					Clear();

					if (!Utils.isWaveFile(fName) && !Utils.isAiffFile(fName)) return false;

					int scount = 0;
					int chunkCount;

					if (Utils.isWaveFile(fName)) {

						WaveStreamReader wsr = null;

						try {
							using (wsr = new WaveStreamReader(fName)) {
								chunkCount = wsr.chunkList.Count;
								wav = Utils.WaveHeaderFill(wsr);

								foreach (Chunk ch in wsr.chunkList) {
									if (ch.signature.ToLower().CompareTo("axml") == 0) {
										axml = new AxmlChunk(ch);
										index = scount;
										exists = true;
									}
									else if (ch.signature.ToLower().CompareTo("data") == 0) {
										ch.len = (int)wsr.Length;
									}
									chunkList.Add(ch);
									scount++;
								}

								// Rejected here before the writer is marked open, so Write will
								// refuse this file.
								if (chunkCount <= 1) return false;

								// Records whether the found axml chunk is the final one in the
								// file.
								if (index + 1 == chunkCount) last = true;
							}
						}
						catch {
							Utils.SetMark(className + ": Read Error 5");
							return false;
						}
						finally {
							if (wsr != null) wsr.Close();
						}
					}
					else if (Utils.isAiffFile(fName)) {

						BinaryReader br = null;
						long length = 0;

						try {
							using (br = new BinaryReader(new FileStream(fName, FileMode.Open, FileAccess.Read))) {
								length = br.BaseStream.Length;

								// An AIFF file starts with the 4-byte id FORM, a big-endian size,
								// then a 4-byte type of AIFF or AIFC; ids are read up to the first
								// zero byte.
								byte[] formBytes = br.ReadBytes(4);
								StringBuilder formId = new StringBuilder();
								for (var str = 0; str < formBytes.Length; str++) {
									if (formBytes[str] == 0) break;
									formId.Append(Convert.ToChar(formBytes[str]).ToString());
								}
								string id = formId.ToString();
								if (id.ToUpper().CompareTo("FORM") != 0) return false;

								uint formLen = br.ReadUInt32();
								uint formLenSwapped = Endian.SwapUInt32(formLen);

								byte[] typeBytes = br.ReadBytes(4);
								StringBuilder typeId = new StringBuilder();
								for (var str = 0; str < typeBytes.Length; str++) {
									if (typeBytes[str] == 0) break;
									typeId.Append(Convert.ToChar(typeBytes[str]).ToString());
								}
								id = typeId.ToString();
								if (id.ToUpper().CompareTo("AIFF") != 0 && id.ToUpper().CompareTo("AIFC") != 0) return false;

								bool success = true;
								uint len = 0;
								// Each chunk is an id, a big-endian 32-bit size and that many data
								// bytes; the walk stops when a header or the data would run past
								// the end of the file.
								do {
									long fStreamPosition = br.BaseStream.Seek(0, SeekOrigin.Current);
									long fChunkPosition = fStreamPosition;
									if (fStreamPosition >= length) break;

									byte[] chunkSignature = br.ReadBytes(4);

									fStreamPosition += chunkSignature.Length;
									if (fStreamPosition >= length) break;

									StringBuilder signature = new StringBuilder();
									for (var str = 0; str < chunkSignature.Length; str++) {
										if (chunkSignature[str] == 0) break;
										signature.Append(Convert.ToChar(chunkSignature[str]).ToString());
									}
									id = signature.ToString();

									uint chunkLen = br.ReadUInt32();
									len = Endian.SwapUInt32(chunkLen);
									fStreamPosition += 4;
									if (fStreamPosition >= length) break;
									if (fStreamPosition + len > length) break;

									byte[] chunkData = br.ReadBytes((int)len);
									// Zero-length chunks are skipped and never enter chunkList or
									// the count.
									if (len != 0) {
										Chunk ch = new Chunk(fChunkPosition, id, chunkData);

										if (ch.signature.ToLower().CompareTo("axml") == 0) {
											axml = new AxmlChunk(ch);
											index = scount;
											exists = true;
										}
										else if (ch.signature.ToLower().CompareTo("comm") == 0) {
											comm = new CommChunk(ch);
										}
										chunkList.Add(ch);
										scount++;
									}

									fStreamPosition += len;
									// Odd-length chunks are followed by one pad byte.
									if (len % 2 != 0) {
										br.BaseStream.Seek(1, SeekOrigin.Current);
										fStreamPosition++;
									}
									// Ends the walk once the position after the chunk and its pad
									// byte reaches the file length.
									if (fStreamPosition >= length) success = false;

								} while (success);

								chunkCount = chunkList.Count;
								if (chunkCount <= 1) return false;

								if (index + 1 == chunkCount) last = true;
							}
						}
						catch {
							Utils.SetMark(className + ": Read Error 4");
							return false;
						}
						finally {
							if (br != null) br.Close();
						}
					}
					else {
						throw new Exception(className + string.Format(".Open() implemented for WAV/AIFF files only!\r\n{0}", fName));
					}

					// An existing axml chunk is refused by exception rather than false, after the
					// scan has filled the state but before open is set.
					if (exists) throw new Exception(className + string.Format(".Open() AXML chunk already exists!\r\n{0}", fName));

					open = true;
					fileName = fName;

					return true;
				}

				/// <summary>
				/// Returns false when not opened, when the read-only flag can't be cleared, or when
				/// the file is neither WAV nor AIFF; otherwise returns Append's result.
				/// </summary>
				public bool Write(Chunk axmlChunk) {
					if (axmlChunk == null) throw new ArgumentNullException("axmlChunk");

					if (!open) {
						Utils.LogWrite(
							LogEventType.ERROR,
							className + ": try to write chunk in not opened file " + Path.GetFileName(fileName));
						return false;
					}

					FileInfo fi;

					// remove read-only attribute
					try {
						fi = new FileInfo(fileName);
						// Append opens the file for read and write, which a read-only flag would
						// block.
						if (fi.IsReadOnly) fi.IsReadOnly = false;
					}
					catch (Exception ex) {
						Utils.LogWrite(
							LogEventType.ERROR,
							className + string.Format(": Couldn't set writable attribute for file {0}\r\n{1}", Path.GetFileName(fileName), ex.ToString()));
						return false;
					}

					axml = new AxmlChunk(axmlChunk);
					if (Utils.isWaveFile(fileName)) sourceType = AxmlTailWriterSource.WAVE;
					else if (Utils.isAiffFile(fileName)) sourceType = AxmlTailWriterSource.AIFF;
					else {
						sourceType = AxmlTailWriterSource.ENCODED;
						Utils.LogWrite(LogEventType.ERROR, className + ": unsupported file type: " + Path.GetExtension(fileName));
						return false;
					}

					switch (sourceType) {
						case AxmlTailWriterSource.WAVE:
						case AxmlTailWriterSource.AIFF:
							return Append();
					}

					return true;
				}

				void IDisposable.Dispose() {
					Close();
				}

			}

		}

	}

}

/*
 * Adds or replaces cue markers in WAVE and AIFF files, together with optional adtl LIST and smpl
 * chunks. Open must run first: it checks the file type, scans the chunk sequence and records where
 * a cue chunk sits, whether that chunk is the final one, and whether adtl LIST or smpl chunks are
 * present. Write relies on that state to choose one of three paths. Append writes the cue after
 * the last chunk in place, Replace truncates the file at the last chunk and writes the cue there,
 * and otherwise the whole file is copied to a temporary file, with old marker chunks dropped and
 * new ones added, and then moved over the original. Each path ends by rewriting the container size
 * at offset 4, little-endian for RIFF and big-endian for an AIFF FORM. Close and Dispose only
 * reset the collected state.
 */
using System;
using elvezo.Helper;
using System.Text;
using System.IO;
using System.Collections.Generic;
using elvezo;

namespace elvezo.Chunks.Writers
{
	/// <summary>
	///  Writes a cue chunk and a peripherals chunks (LIST-adtl + SMPL) in PCM Wave and AIFF-file
	/// </summary>
	public class CueTransferWriter : IDisposable
	{
		/// <summary>
		/// Path recorded by a successful Open. It is empty after Clear, and Write, Append and
		/// Replace use it to decide both the format and the target file.
		/// </summary>
		private string fileName;

		public string FileName
		{
			get { return fileName; }
		}

		/// <summary>
		/// 0x30000 is 196608 bytes, the block size used when sample data is copied during a full
		/// rewrite.
		/// </summary>
		const int READ_SIZE = 0x00030000; // 192 kb

		const string className = "CueTransferWriter";

		/// <summary>
		/// Parsed cue chunk found by Open. If a file holds several cue chunks, the one seen last is
		/// kept.
		/// </summary>
		private CueChunk cue;
		/// <summary>
		/// Holds the adtl LIST chunk, either found by Open or supplied to Write as listChunk. A
		/// LIST chunk is kept here only when its inner text starts with adtl.
		/// </summary>
		private LISTChunk bradavan;
		private SMPLChunk smpl;
		/// <summary>
		/// Position in chunkList of the last cue chunk Open saw, or -1 when there is none.
		/// </summary>
		private int index;
		/// <summary>
		/// exists is set when Open saw a cue chunk. last is set when that chunk is the final entry,
		/// which lets Write replace it by truncating the file.
		/// </summary>
		private bool exists, last;
		/// <summary>
		/// Set only at the very end of a successful Open. Write refuses to do anything while it is
		/// false.
		/// </summary>
		private bool open;

		private bool isListExist;
		private bool isSmplExist;

		/// <summary>
		/// WAVE header captured by Open. Append and Replace derive chunk alignment from its
		/// wBlockAlign.
		/// </summary>
		private WAVHDR wav;
		private CommChunk comm;

		/// <summary>
		/// Chunks in file order as Open found them. Append and Replace read the final entry to find
		/// where the file's last chunk ends.
		/// </summary>
		private List<Chunk> chunkList;

		private CueTransferWriterSource sourceType;

		public CueTransferWriter()
		{
			chunkList = new List<Chunk>();
			// The list is created before Clear runs, because Clear calls chunkList.Clear.
			Clear();
		}

		/// <summary>
		/// Resets everything Open collects, so the next Open starts from nothing. The wav and comm
		/// fields are left as they were.
		/// </summary>
		public void Clear()
		{
			fileName = "";
			sourceType = CueTransferWriterSource.UNKNOWN;
			cue = null;
			index = -1;
			last = false;
			exists = false;
			open = false;
			bradavan = null;
			isListExist = false;
			smpl = null;
			isSmplExist = false;
			chunkList.Clear();
		}

		/// <summary>
		/// Only resets state. No stream stays open between calls, because each method opens and
		/// closes the file itself.
		/// </summary>
		public void Close()
		{
			Clear();
		}

		/// <summary>
		/// Open Wave or AIFF file and gather the necessary chunk's.
		/// </summary>
		/// <param name="fName">Filename</param>
		public bool Open(string fName)
		{
			// This check runs before Clear, so a rejected URL clears the state from an earlier
			// Open itself.
			if (fName.StartsWith("http"))
			{
				// It's a web resource, I can't open it.
				Clear();
				return false;
			}

			Clear();

			// Only files that Utils reports as WAVE or AIFF go further. Anything else returns
			// false with the state already cleared.
			if (!Utils.isWaveFile(fName))
			{
				if (!Utils.isAiffFile(fName))
				{
					return false;
				}
			}

			int indexCounter = 0;

			cue = null;
			int chunkTotal;
			if (Utils.isWaveFile(fName))
			{
				WaveStreamReader wsrFile = null;

				try
				{
					using (wsrFile = new WaveStreamReader(fName))
					{
						// Format tag 3 is IEEE floating point, as the log text says. Such files
						// are always rejected, and a warning is logged only when bits per sample
						// is below 32.
						if (wsrFile.FormatTag == 0x0003)
						{
							if (wsrFile.BitsPerSample < 32)
							{
								elvezo.Helper.Utils.LogWrite(elvezo.Helper.LogEventType.Warning, "ProcessingPerFileFinished: " + fName + "\twrong bits per sample=" + wsrFile.BitsPerSample.ToString() + " for FormatTag=3 (IEEE floating-point)");
							}
							return false;
						}

						chunkTotal = wsrFile.chunkList.Count;
						// The header is kept so that Append and Replace can derive alignment later
						// without rereading the file.
						wav = Utils.WaveHeaderFill(wsrFile);
						foreach (Chunk chunk in wsrFile.chunkList)
						{
							// Signatures are compared in lower case, so an upper-case ID such as
							// "CUE " also matches.
							if (chunk.signature.ToLower().CompareTo("cue ") == 0)
							{
								cue = new CueChunk(chunk);
								index = indexCounter;
								exists = true;
							}
							else if (chunk.signature.ToLower().CompareTo("list") == 0)
							{
								// Only LIST chunks whose inner text starts with adtl are tracked.
								// Other LIST chunks are just added to the list.
								if (chunk.InnerText.ToLower().StartsWith("adtl"))
								{
									bradavan = new LISTChunk(chunk);
									isListExist = true;
								}
							}
							else if (chunk.signature.ToLower().CompareTo("smpl") == 0)
							{
								smpl = new SMPLChunk(chunk);
								smpl.Parse();
								isSmplExist = true;
							}
							else if (chunk.signature.ToLower().CompareTo("data") == 0)
							{
								// The data chunk's len is overwritten with the reader's Length.
								// Append later uses position + 8 + len to find where the file ends
								// when data is the last chunk.
								chunk.len = (int)wsrFile.Length;
							}
							// Every chunk, cue included, is added here. That keeps indexCounter
							// equal to each chunk's position in chunkList.
							chunkList.Add(chunk);
							indexCounter++;
						}
					}
				} 
				catch
				{
					// Any read exception makes Open return false with open still unset. Chunks
					// already gathered before the failure stay in the fields.
					Utils.SetMark("CueTransferWriter: Read Error 3!", true, false);
					return false;
				}
				finally
				{
					if (wsrFile != null)
						wsrFile.Close();
				}
				// Files with one chunk or fewer are rejected. This also guarantees that Append and
				// Replace always find a last entry in chunkList.
				if (chunkTotal <= 1)
				{
					return false;
				}

				// Example: chunks fmt, data, cue give chunkTotal 3 and index 2, so last is set.
				// Without a cue, index stays -1 and index + 1 is 0, which never equals a
				// chunkTotal above 1.
				if (index + 1 == chunkTotal)
				{
					last = true;
				}
			}
			else
			{
                // AIFF is parsed by hand: a 12-byte big-endian FORM header is read first, then
                // chunks are read one by one until the end of the stream.
                if (Utils.isAiffFile(fName))
                {
                    BinaryReader reader = null;
                    long length = 0;

                    try
                    {
                        using (reader = new BinaryReader(new FileStream(fName, FileMode.Open, FileAccess.Read)))
                        {
                            // AIFF file size.
                            length = reader.BaseStream.Length;

                            // Chunk ID "FORM".
                            byte[] signature = reader.ReadBytes(4);
                            // The ID is built from bytes up to the first zero byte. A shorter tag
                            // therefore fails the comparison below.
                            StringBuilder sbSignature = new StringBuilder();
                            for (int i = 0; i < signature.Length; i++)
                            {
                                if (signature[i] == 0) break;
                                sbSignature.Append(Convert.ToChar(signature[i]).ToString());
                            }
                            string tag = sbSignature.ToString();
                            if (tag.ToUpper().CompareTo("FORM") != 0)
                            {
                                Utils.SetMark("CueTransferWriter: File have wrong structure or corrupted! " + Path.GetFileName(fName), true, false);
                                return false;
                            }

                            // File Size.
                            uint chunkSize = Endian.SwapUInt32(reader.ReadUInt32());

                            // Format "AIFF" or "AIFC".
                            byte[] aiffType = reader.ReadBytes(4);
                            StringBuilder sbAiffType = new StringBuilder();
                            for (int i = 0; i < aiffType.Length; i++)
                            {
                                if (aiffType[i] == 0) break;
                                sbAiffType.Append(Convert.ToChar(aiffType[i]).ToString());
                            }
                            tag = sbAiffType.ToString();
                            if (tag.ToUpper().CompareTo("AIFF") != 0)
                            {
                                if (tag.ToUpper().CompareTo("AIFC") != 0)
                                {
                                    Utils.SetMark("CueTransferWriter:  Not found AIFx chunk " + Path.GetFileName(fName), true, false);
                                    return false;
                                }
                            }

                            // Read others chunk.
                            bool hasNext = true;
                            do
                            {
                                // chunkStart keeps the offset of the chunk's ID, so Chunk.position
                                // points at the header the way Append and Replace expect.
                                long pos = reader.BaseStream.Seek(0, SeekOrigin.Current);
                                long chunkStart = pos;
                                if (pos < length)
                                {
                                    // Chunk header
                                    byte[] chunkId = reader.ReadBytes(4);
                                    pos += chunkId.Length;
                                    // Each stage checks that the header still lies inside the
                                    // file. A truncated header is never turned into a chunk.
                                    if (pos < length)
                                    {
                                        StringBuilder sbSignature1 = new StringBuilder();
                                        for (int i = 0; i < chunkId.Length; i++)
                                        {
                                            if (chunkId[i] == 0) break;
                                            sbSignature1.Append(Convert.ToChar(chunkId[i]).ToString());
                                        }
                                        tag = sbSignature1.ToString();

                                        chunkSize = Endian.SwapUInt32(reader.ReadUInt32());
                                        pos += 4;
                                        if (pos < length)
                                        {
                                            // The body must fit in the file. If it does not,
                                            // nothing is added, and pos + chunkSize then passes
                                            // length, which ends the loop.
                                            if (pos + (long)chunkSize <= length)
                                            {
                                                byte[] data = reader.ReadBytes((int)chunkSize);
                                                // AIFF chunk bodies are padded to an even size. The
                                                // pad byte after an odd body is read and discarded
                                                // so the next header starts at the right offset.
                                                // Example: size 7 reads 7 bytes plus 1.
                                                reader.ReadBytes((int)(chunkSize % 2));
                                                // Zero-length chunks are neither listed nor counted.
                                                if (chunkSize != 0)
                                                {
                                                    Chunk chunk = new Chunk(chunkStart, tag, data);
                                                    // cue
                                                    if (chunk.signature.ToLower().CompareTo("cue ") == 0)
                                                    {
                                                        cue = new CueChunk(chunk);
                                                        index = indexCounter;
                                                        exists = true;
                                                    }
                                                    else if (chunk.signature.ToLower().CompareTo("list") == 0)
                                                    {
                                                        if (chunk.InnerText.ToLower().StartsWith("adtl"))
                                                        {
                                                            bradavan = new LISTChunk(chunk);
                                                            isListExist = true;
                                                        }
                                                    }
                                                    else if (chunk.signature.ToLower().CompareTo("comm") == 0)
                                                    {
                                                        comm = new CommChunk(chunk);
                                                    }
                                                    chunkList.Add(chunk);
                                                    indexCounter++;
                                                }
                                            }
                                        }
                                    }
                                }

                                // pos here only feeds the end test. The next pass takes the real
                                // offset from the stream, which already includes any pad byte.
                                pos += chunkSize;
                                if (pos >= length) hasNext = false;
                            }
                            while (hasNext);

                            chunkTotal = chunkList.Count;
                            if (chunkTotal <= 1)
                            {
                                return false;
                            }

                            if (index + 1 == chunkTotal)
                            {
                                last = true;
                            }
                        }
                    }
                    catch
                    {
                        Utils.SetMark("CueTransferWriter: Read Error 1!", true, false);
                        return false;
                    }
                    finally
                    {
                        if (reader != null)
                            reader.Close();
                    }
                }
                else
                {
                    throw new Exception(className + String.Format(".Open() implemented for WAV/AIFF files only!\r\n{0}", fName));
                }
			}
			// open and fileName are set only on this success path.
			open = true;
			fileName = fName;
			return true;
		}

		public CueChunk Cue
		{
			get { return cue; }
		}

		public LISTChunk Bradavan
		{
			get { return bradavan; }
		}

		public SMPLChunk Smpl
		{
			get { return smpl; }
		}

		/// <summary>
		/// Writes cueChunk after the current last chunk, in place. It first cuts off any bytes
		/// beyond the end of the last listed chunk, then pads that chunk to the alignment and
		/// patches its size field. Finally it writes the new chunk and updates the container size.
		/// </summary>
		private bool Append(Chunk cueChunk)
		{
			int markStick = chunkList.Count;
			Chunk lastChunk = chunkList[markStick - 1];

			// The alignment is 2 for AIFF. For WAVE it is wBlockAlign rounded up to an even
			// number, so 3 becomes 4 and 6 stays 6.
			int align = 0x02;
			if (Utils.isWaveFile(fileName))
			{
				align = (int)((wav.wBlockAlign % 2 != 0) ? wav.wBlockAlign + 1 : wav.wBlockAlign);
			}

			bool isAiff = false;
			if (Utils.isAiffFile(fileName)) isAiff = true;

			FileStream fs = null;
			BinaryWriter bw = null;
			try
			{
				long endPos = 0;

				// The end of the last chunk is its position plus the 8-byte header plus len.
				// Example: a chunk at 36 with len 1000 ends at 1044, and anything after that is
				// cut off.
				long fileEnd = lastChunk.position + 8 + lastChunk.len;
				using (fs = new FileStream(fileName, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
				{
					endPos = fs.Seek(0, SeekOrigin.End);
					if (fileEnd < endPos)
					{
						fs.SetLength(fileEnd);
					}

					fs.Seek(0, SeekOrigin.End);
					using (bw = new BinaryWriter(fs))
					{
						// Example: len 1001 with align 4 leaves 1001 % 4 = 1, so beln is 3. The
						// size field is rewritten as 1004 and 3 zero bytes are appended.
						if (lastChunk.len % align > 0)
						{
							int beln = align - (lastChunk.len % align);
							byte[] buffer = new byte[beln];
							for (int i = 0; i < beln; i++)
							{
								buffer[i] = 0x0;
							}

							int tmpLen = lastChunk.len + beln;
							// The size field sits 4 bytes after the chunk start and is written
							// big-endian for AIFF. The writer then returns to the end of the file.
							bw.Seek((int)lastChunk.position + 4, SeekOrigin.Begin);
							if (isAiff)
								bw.Write(Endian.SwapUInt32((uint)tmpLen));
							else
								bw.Write(tmpLen);

							bw.Seek(0, SeekOrigin.End);
							bw.Write(buffer);
						}

						// The new chunk gets the same alignment as the existing chunks before it
						// is written.
						cueChunk.aligment = align;
						cueChunk.Align(0);
						if (isAiff)
						{
							UInt32 swapInt = Endian.SwapUInt32((UInt32)cueChunk.len);

							StringBuilder sb = new StringBuilder(cueChunk.signature);
							for (int i = 0; i < 4; i++)
							{
								bw.Write(Convert.ToByte(sb[i]));
							}
							bw.Write(swapInt);
							bw.Write(cueChunk.data);
						}
						else
						{
							cueChunk.Save(bw);
						}
						// The container size at offset 4 is the file length minus the 8-byte RIFF
						// or FORM header. Example: a 50000-byte file stores 49992.
						endPos = bw.Seek(0, SeekOrigin.End);
						bw.Seek(4, SeekOrigin.Begin);

						if (isAiff)
						{
							bw.Write(Endian.SwapUInt32((uint)(endPos - 8)));
						}
						else
						{
							bw.Write((uint)(endPos - 8));
						}
					}
				}
			}
			catch
			{
				Utils.SetMark("cue: Couldn't Append!", true, false);
				return false;
			}
			finally
			{
				if (fs != null)
					fs.Close();
				if (bw != null)
					bw.Close();
			}

			return true;
		}

		/// <summary>
		/// Used when the cue chunk is last. Cutting the file at lastChunk.position removes the old
		/// cue completely, so the new one goes where it was. The preceding chunk's end is
		/// untouched, so no padding step is needed.
		/// </summary>
		private bool Replace(Chunk cueChunk)
		{
			int markStick = chunkList.Count;
			Chunk lastChunk = chunkList[markStick - 1];

			int align = 0x02;
			if (Utils.isWaveFile(fileName))
			{
				align = (int)((wav.wBlockAlign % 2 != 0) ? wav.wBlockAlign + 1 : wav.wBlockAlign);
			}

			bool isAiff = false;
			if (Utils.isAiffFile(fileName)) isAiff = true;

			FileStream fs = null;
			BinaryWriter bw = null;
			try
			{
				long endPos = 0;
				using (fs = new FileStream(fileName, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
				{
					// The file is truncated at the start of the last chunk's header.
					fs.SetLength(lastChunk.position);
					using (bw = new BinaryWriter(fs))
					{
						cueChunk.aligment = align;
						cueChunk.Align(0);

						bw.Seek(0, SeekOrigin.End);
						if (isAiff)
						{
							UInt32 swapInt = Endian.SwapUInt32((UInt32)cueChunk.len);

							StringBuilder sb = new StringBuilder(cueChunk.signature);
							for (int i = 0; i < 4; i++)
							{
								bw.Write(Convert.ToByte(sb[i]));
							}
							bw.Write(swapInt);
							bw.Write(cueChunk.data);
						}
						else
						{
							cueChunk.Save(bw);
						}
						endPos = bw.Seek(0, SeekOrigin.End);
						bw.Seek(4, SeekOrigin.Begin);

						if (isAiff)
						{
							bw.Write(Endian.SwapUInt32((uint)(endPos - 8)));
						}
						else
						{
							bw.Write((uint)(endPos - 8));
						}
					}
				}
			}
			catch
			{
				// A failure returns false without logging.
				return false;
			}
			finally
			{
				if (fs != null)
					fs.Close();
				if (bw != null)
					bw.Close();
			}

			return true;
		}

		/// <summary>
		/// Writes the chunks don't worried anything if the markers already exist or not.
		/// </summary>
		/// <param name="cueChunk">Cue Chunk <paramref name="cueChunk"/></param>
		/// <param name="listChunk">LIST-adtl Chunk</param>
		/// <param name="smplChunk">SMPL Chunk <paramref name="smplChunk"/></param>
		/// <returns>True on SUCCESS, otherwise False</returns>
		public bool Write(Chunk cueChunk, Chunk listChunk = null, Chunk smplChunk = null)
		{
			// A successful Open is required first.
			if (open == false)
			{
				return false;
			}

			// A file that is neither WAVE nor AIFF counts as success, with nothing written.
			if (!Utils.isWaveFile(fileName))
			{
				if (!Utils.isAiffFile(fileName))
				{
					return true;
				}
			}

			System.IO.FileInfo fi = null;
			try
			{
				fi = new FileInfo(fileName);
				// A locked file is reported and Write returns false. A read-only attribute is
				// cleared so that the later writes can open the file.
				if (Utils.IsFileLocked(fileName))
				{
					Utils.ShowMessage(elvezo.Helper.LogEventType.Error, "Marker Writing Error: 1", "Sorry, This file is locked by another process. Try again once released.");
					return false;
				}

				if (fi.IsReadOnly == true)
				{
					fi.IsReadOnly = false;
				}
			}
			catch (Exception ex)
			{
				elvezo.Helper.Utils.LogWrite(elvezo.Helper.LogEventType.Warning, className + String.Format(": Couldn't set writable attribute for file {0}\n{1}", Path.GetFileName(fileName), ex.ToString()));
				return false;
			}

			// A supplied listChunk replaces the stored bradavan and sets isListExist. That rules out
			// both fast paths below and forces a full rewrite.
			if (listChunk != null)
			{
				bradavan = new LISTChunk(listChunk);
				isListExist = true;
			}

			// Fast paths: with no cue chunk and no adtl list, Append is used; when the cue chunk
			// is last and there is no list, Replace is used. Neither writes smplChunk, so a WAV
			// given one takes the full rewrite.
			if(cueChunk != null && (smplChunk == null || Utils.isAiffFile(fileName)))
			{
				if (!exists)
				{
					if (!isListExist)
					{
						return (Append(cueChunk));
					}
				}

				if (last)
				{
					if (!isListExist)
					{
						return (Replace(cueChunk));
					}
				}
			}

			// Full rewrite: the new file is built in a temporary file and then moved over the
			// original.
			bool isAiff = false;
			if (Utils.isAiffFile(fileName)) isAiff = true;

			BinaryWriter bw = null;
			// The temporary name gets a .aif or .wav extension to match the source format.
			string tmpFileName = isAiff ? Path.ChangeExtension(elvezo.Helper.Utils.GetTempFileName(), ".aif") : Path.ChangeExtension(elvezo.Helper.Utils.GetTempFileName(), ".wav");

			Chunk xml = null;
			if (!isAiff)
			{
				int posData = 0, posXml = 0;
				WaveStreamReader wsrFile = null;
				try
				{
					using (bw = new BinaryWriter(File.Open(tmpFileName, FileMode.Create)))
					{
						using (wsrFile = new WaveStreamReader(fileName))
						{
							// The header is read again from the file itself. This local value
							// hides the wav field within this block.
							WAVHDR wav = Utils.WaveHeaderFill(wsrFile);

							int align = (int)((wav.wBlockAlign % 2 != 0) ? wav.wBlockAlign + 1 : wav.wBlockAlign);
							if (cueChunk != null)
							{
								cueChunk.aligment = align;
								cueChunk.Align(0);
							}
							
							// The header is written first. Its size fields are patched at the end
							// from the counts gathered below.
							Utils.WaveHeaderdWrite(bw, wav);
							// This counts the sample bytes copied. posXml counts every other byte
							// written after the header, including the data pad byte.
							UInt32 addToLenDataChunk = 0;
							foreach (Chunk chunk in wsrFile.chunkList)
							{
								// Existing cue, smpl and adtl LIST chunks are dropped. The new
								// ones are written after the copied chunks.
								if (chunk.signature.ToLower().CompareTo("cue ") == 0 ||
									(chunk.signature.ToLower().CompareTo("list") == 0 && chunk.InnerText.ToLower().StartsWith("adtl")) ||
									chunk.signature.ToLower().CompareTo("smpl") == 0 ||
									chunk.signature.ToLower().CompareTo("fmt ") == 0)
								{
									continue;
								}
								else if (chunk.signature.ToLower().CompareTo("data") == 0)
								{
									// posData keeps the offset returned for the data header, so
									// the data length can be patched in afterwards.
									posData = Utils.DataHeaderdWrite(bw, wav);
									
									byte[] buffer = new Byte[READ_SIZE];
									int lenRead;
									// Sample data is copied in 196608-byte blocks until the reader
									// returns 0.
									while ((lenRead = wsrFile.Read(buffer, 0, READ_SIZE)) > 0)
									{
										bw.Write(buffer, 0, lenRead);
										addToLenDataChunk += Convert.ToUInt32(lenRead);
									}

									// RIFF chunks must be word aligned, so an odd data length gets
									// one zero byte, counted in the RIFF size but not the data length.
									if (addToLenDataChunk % 2 != 0)
									{
										byte zero = 0;
										bw.Write(zero);
										posXml++;
									}
								}
								else if(chunk.signature.ToLower().CompareTo("ixml") == 0)
								{
									// The iXML chunk is held back and written last, after the
									// marker chunks.
									xml = chunk;
								}
								else if (chunk.signature.ToLower().CompareTo("r64m") == 0)
								{ 
									/* Don't write, because we remove RF64		*/
								}
								else
								{
									// All other chunks are aligned and copied in their original
									// order. Each one adds len + 8 header bytes to posXml.
									chunk.Align(align);
									chunk.Save(bw);
									posXml += (chunk.len + 8);
								}
							}
							wsrFile.Close();
							wsrFile = null;

							if (smplChunk != null)
							{
								// The smpl chunk is written only when its body exceeds the 36
								// bytes of fixed smpl fields. A smaller chunk is dropped.
								if (smplChunk.len > 36)
								{
									smplChunk.Align(align);
									smplChunk.Save(bw);
									posXml += (smplChunk.len + 8);
								}
							}

							if (cueChunk != null)
							{
								// A cue body of 4 bytes or less holds no more than its point
								// count, so such a chunk is not written.
								if (cueChunk.len > 4)
								{
									cueChunk.Save(bw);
									posXml += (cueChunk.len + 8);
								}
							}

							if (isListExist)
							{
								// A LIST body of 4 bytes or less holds no more than its type ID,
								// so it is skipped.
								if (bradavan.len > 4)
								{
									bradavan.Align(align);
									bradavan.Save(bw);
									posXml += (bradavan.len + 8);
								}
							}

							if (xml != null)
							{
								xml.Align(align);
								xml.Save(bw);
								posXml += (xml.len + 8);
							}

							// The RIFF size adds up the data bytes, 36 fixed bytes and posXml,
							// plus cbSize and its 2-byte field when an extension exists. The 36
							// bytes are the WAVE ID, a 24-byte basic fmt chunk and the 8-byte data
							// header. Example: 1000 data bytes, no extension and posXml 200 give
							// 1236.
							int extLen = wav.cbSize;
							if (extLen > 0) extLen += 2; // 2 byte is length value of extension

							// Fillup form 'data' length:
							Utils.WaveDataHeaderLengthdWrite(bw, (UInt32)(addToLenDataChunk + 36 + posXml + extLen), addToLenDataChunk, posData);
						}

						bw.Close();
						bw = null;
					}

					if (wsrFile != null)
						wsrFile.Close();

					// Opening the original with FileShare.None throws if another process still
					// holds it. That aborts the run before the original is deleted.
					using (FileStream lockCheck = File.Open(fileName, FileMode.Append, FileAccess.Write, FileShare.None))
					{
						lockCheck.Close();
					}
					// The original is deleted and the temporary file takes its name.
					File.Delete(fileName);
					File.Move(tmpFileName, fileName);
				}
				catch (Exception ex)
				{
					elvezo.Helper.Utils.LogWrite(elvezo.Helper.LogEventType.Error, className + ": Couldn't add cue to file" + Path.GetFileName(fileName) + "\n" + ex.ToString());
					return false;
				}
				finally
				{
					if (wsrFile != null)
						wsrFile.Close();
					if (bw != null)
						bw.Close();

					// After a successful Move the temp name no longer exists, so this only removes
					// what a failed run left behind, unless the original is already gone.
					if (File.Exists(tmpFileName) && File.Exists(fileName))
					{
						try
						{
							File.Delete(tmpFileName);
						}
						catch (Exception ex)
						{
							elvezo.Helper.Utils.LogWrite(elvezo.Helper.LogEventType.Error, className + ": Couldn't delete temp. file " + tmpFileName + "\n" + ex.ToString());
						}
					}
				}
			}
			else
			{
				BinaryReader br = null;
				long length = 0;

				// The AIFF rewrite needs a cue chunk. Without one it returns false before creating
				// the temporary file.
				if (cueChunk == null)
				{
					return false;
				}

				try
				{
					int chunkLen;
					int paddingByte;
					StringBuilder sb123;

					// This writer is opened outside a using block. It is closed explicitly below
					// or in finally.
					bw = new BinaryWriter(File.Open(tmpFileName, FileMode.Create));
					using (br = new BinaryReader(new FileStream(fileName, FileMode.Open, FileAccess.Read)))
					{
						// AIFF file size.
						length = br.BaseStream.Length;

						// Chunk ID "FORM".
						byte[] signature = br.ReadBytes(4);
						StringBuilder sbSignature = new StringBuilder();
						for (int i = 0; i < signature.Length; i++)
						{
							if (signature[i] == 0) break;
							sbSignature.Append(Convert.ToChar(signature[i]).ToString());
						}
						string tag = sbSignature.ToString();
						if (tag.ToUpper().CompareTo("FORM") != 0)
						{
							return false;
						}

						// File Size.
						uint chunkSize = Endian.SwapUInt32(br.ReadUInt32());


						// Pre-save first (4BYTES AIFX+AIFF/AIFC), 8 bytes RIFF
						bw.Write(signature);
						// The value written here is only a placeholder. Offset 4 is overwritten
						// with the final size once every chunk has been written.
						bw.Write(chunkSize);

						// Format "AIFF" or "AIFC".
						byte[] aiffType = br.ReadBytes(4);
						StringBuilder sbAiffType = new StringBuilder();
						for (int i = 0; i < aiffType.Length; i++)
						{
							if (aiffType[i] == 0) break;
							sbAiffType.Append(Convert.ToChar(aiffType[i]).ToString());
						}
						tag = sbAiffType.ToString();
						if (tag.ToUpper().CompareTo("AIFF") != 0)
						{
							if (tag.ToUpper().CompareTo("AIFC") != 0)
							{
								return false;
							}
						}
						bw.Write(aiffType);

						// Read others chunk.
						bool hasNext = true;
						do
						{
							long pos = br.BaseStream.Seek(0, SeekOrigin.Current);
							if (pos < length)
							{
								// Chunk header
								byte[] chunkId = br.ReadBytes(4);
								pos += chunkId.Length;
								if (pos < length)
								{
									StringBuilder sbSignature1 = new StringBuilder();
									for (int i = 0; i < chunkId.Length; i++)
									{
										if (chunkId[i] == 0) break;
										sbSignature1.Append(Convert.ToChar(chunkId[i]).ToString());
									}
									signature = chunkId;
									tag = sbSignature1.ToString();
									// x keeps the raw size bytes, so each copied chunk keeps its
									// original header unchanged.
									UInt32 x = br.ReadUInt32();
									chunkSize = Endian.SwapUInt32(x);
									pos += 4;
									if (pos < length)
									{
										// Chunk data
										if (pos + (long)chunkSize <= length)
										{
											// SSND, and any other chunk over 4194304 bytes that is
											// kept, is copied in READ_SIZE blocks, never past its
											// declared size. Example: 500000 bytes are read as
											// 196608 + 196608 + 106784.
											if (tag.ToUpper().CompareTo("SSND") == 0 || (chunkSize > 4194304 &&
												tag.ToUpper().CompareTo("CUE ") != 0 && tag.ToUpper().CompareTo("LIST") != 0))
											{
												bw.Write(signature);
												bw.Write(x);

												int lenRead;
												int readSize = READ_SIZE;

                                                UInt32 addToLenDataChunk = 0;

                                                byte[] buffer = new Byte[READ_SIZE];

												// The first block is READ_SIZE, or the whole chunk
												// when it is smaller.
												readSize = ((long)chunkSize - readSize) > 0 ? (int)readSize : (int)chunkSize;
												while ((lenRead = br.Read(buffer, 0, readSize)) > 0)
												{
													bw.Write(buffer, 0, lenRead);
													addToLenDataChunk += Convert.ToUInt32(lenRead);
													if (addToLenDataChunk >= chunkSize)
													{
														break;
													}

													// Later blocks shrink to whatever remains, so the
													// copy never reads into the next chunk.
													readSize = (chunkSize - addToLenDataChunk) >= readSize ? (int)readSize : (int)(chunkSize - addToLenDataChunk);
												}
												// An odd-sized chunk's pad byte is copied as well.
												bw.Write(br.ReadBytes((int)(chunkSize % 2)));
											}
											else
											{
												// Old cue and LIST chunks larger than 4194304 bytes
												// are skipped and not copied.
												if (chunkSize > 4194304)
												{
													// skip an oversized chunk
													br.BaseStream.Seek((long)chunkSize + (chunkSize % 2), SeekOrigin.Current);
												}
												else
												{
													// Every LIST chunk is dropped here, not only adtl
													// ones. Only listChunk or bradavan is written back
													// later.
													byte[] data = br.ReadBytes((int)chunkSize);
													byte[] pad = br.ReadBytes((int)(chunkSize % 2));
													// Don't copy 'cue ' with 'LIST'
													if (tag.ToUpper().CompareTo("CUE ") != 0 && tag.ToUpper().CompareTo("LIST") != 0)
													{
														bw.Write(signature);
														bw.Write(x);
														bw.Write(data);
														bw.Write(pad);
													}
												}
											}
										}
									}
								}
							}

							pos += chunkSize;
							if (pos >= length) hasNext = false;
						}
						while (hasNext);
						br.Close();
					}

					// Without a supplied listChunk, the adtl list found by Open is written back.
					if (listChunk == null)
						listChunk = bradavan;
					if (listChunk != null)
					{
						// The length is padded to even, and the padded value goes in the header.
						// Example: len 13 is stored as 14, followed by one zero byte.
						chunkLen = listChunk.len;
						paddingByte = chunkLen % 2;
						if (paddingByte != 0)
						{
							chunkLen += paddingByte;
						}

						sb123 = new StringBuilder(listChunk.signature);
						for (int i = 0; i < 4; i++)
						{
							bw.Write(Convert.ToByte(sb123[i]));
						}
						bw.Write(Endian.SwapUInt32((uint)chunkLen));
						bw.Write(listChunk.data);
						if (paddingByte != 0)
						{
							byte zero = 0;
							bw.Write(zero);
						}
					}

					chunkLen = cueChunk.len;
					paddingByte = chunkLen % 2;
					if (paddingByte != 0)
					{
						chunkLen += paddingByte;
					}

					StringBuilder sb12 = new StringBuilder(cueChunk.signature);
					for (int i = 0; i < 4; i++)
					{
						bw.Write(Convert.ToByte(sb12[i]));
					}
					bw.Write(Endian.SwapUInt32((uint)chunkLen));
					bw.Write(cueChunk.data);
					if (paddingByte != 0)
					{
						byte zero = 0;
						bw.Write(zero);
					}

					// The FORM size is the file end minus 8, written big-endian at offset 4.
					UInt32 fileEnd = (uint)bw.Seek(0, SeekOrigin.End);
					fileEnd -= 8;

					// Fillup form 'data' length:
					bw.Seek(4, SeekOrigin.Begin);
					bw.Write(Endian.SwapUInt32(fileEnd));

					bw.Close();
					bw = null;

					if (br != null)
						br.Close();
					// The original is deleted and the temporary file is moved into its place.
					File.Delete(fileName);
					File.Move(tmpFileName, fileName);
				}

				catch
				{
					// Any failure returns false without logging.
					return false;
				}

				finally
				{
					if (br != null)
						br.Close();
					if (bw != null)
						bw.Close();

					// After a successful move, the temporary name no longer exists, so this
					// removes only what a failed run left behind.
					if (File.Exists(tmpFileName) && File.Exists(fileName))
					{
						try
						{
							File.Delete(tmpFileName);
						}
						catch (Exception ex)
						{
							elvezo.Helper.Utils.LogWrite(elvezo.Helper.LogEventType.Error, className + ": Couldn't delete temporary file " + tmpFileName + "\n" + ex.Message);
						}
					}
				}
			}

      return true;
		}

		/// <summary>
		/// Explicit interface implementation, reached through a using block or a cast to
		/// IDisposable. It only calls Close.
		/// </summary>
		void IDisposable.Dispose()
		{
			Close();
		}
	}
}

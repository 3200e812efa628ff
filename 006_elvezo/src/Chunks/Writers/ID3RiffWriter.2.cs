/*
 * Reads the chunk layout of a WAV or AIFF file and stores a new ID3v2 tag in it as an "ID3 "
 * chunk. Open must succeed first: it fills the chunk list and records where any existing ID3 chunk
 * sits and whether it is the final chunk, and Write uses those flags to choose a path. Tags of
 * major version 4 or above are first rebuilt as version 2.3. Write then appends a chunk at the
 * end, overwrites a trailing ID3 chunk in place, or copies the whole file to a temporary file
 * without old ID3 chunks and moves it over the original. WAV sizes are written little-endian; AIFF
 * sizes are swapped to big-endian with Endian.SwapUInt32.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using AHD.ID3.Types;
using AHD.ID3.Frames;
using elvezo.Helper;

namespace elvezo.Chunks.Writers;

public class ID3RiffWriter : IDisposable
{
	/// <summary>
	/// Buffer size for copying sample data into the temporary file, 192 KiB.
	/// </summary>
	private const int READ_SIZE = 192 * 1024;
	private const string className = "ID3RiffWriter";

	/// <summary>
	/// Position in chunkList of the ID3 chunk found by Open, or -1 after Clear; if several are
	/// found, the later one wins.
	/// </summary>
	private int index;

	/// <summary>
	/// True when Open found an ID3 chunk; Write appends only when this is false.
	/// </summary>
	private bool exists;
	/// <summary>
	/// True when the ID3 chunk is the final entry of chunkList, which lets Write truncate and
	/// rewrite it in place.
	/// </summary>
	private bool last;
	private string fName;

	/// <summary>
	/// Set only at the end of a successful Open; Write returns false while it is false.
	/// </summary>
	private bool open;

	/// <summary>
	/// Header of a WAV file, filled by Open; Append and Replace take the chunk alignment from its
	/// wBlockAlign.
	/// </summary>
	private WAVHDR wav;

	/// <summary>
	/// Built from the AIFF COMM chunk while Open walks the chunks.
	/// </summary>
	private CommChunk comm;

	/// <summary>
	/// Chunks in file order as Open read them; Append and Replace use the final entry's position
	/// and len to find the end of the file's chunk data.
	/// </summary>
	private List<Chunk> chunkList;
	
	/// <summary>
	/// Both flags default to true; a false flag keeps a file that has that chunk off the append and
	/// replace paths, so the full rewrite can leave the chunk out.
	/// </summary>
	public bool isBextWriteable { get; set; }
	public bool isIxmlWriteable { get; set; }
	public bool isBextExists
	{
		// Signatures are lower-cased before comparing, so "BEXT" and "bext" both count.
		get { return chunkList.Exists(x => x.signature.ToLower() == "bext"); }
	}
	public bool isIxmlExists
	{
		get { return chunkList.Exists(x => x.signature.ToLower() == "ixml"); }
	}
	public bool isAxmlExists
	{
		get { return chunkList.Exists(x => x.signature.ToLower() == "axml"); }
	}

	private AHD.ID3.ID3v2 id3v2;
	public AHD.ID3.ID3v2 ID3v2 { get { return id3v2; } }
	
	public List<Chunk> ChunkList { get { return chunkList; } }
	public string FileName { get { return fName; } }

	public ID3RiffWriter()
	{
		// The list must exist before Clear, which calls chunkList.Clear().
		chunkList = new List<Chunk>();
		Clear();
		isBextWriteable = isIxmlWriteable = true;
	}

	/// <summary>
	/// Resets the per-file state to what it is before Open; wav and comm keep their previous
	/// values.
	/// </summary>
	public void Clear()
	{
		fName = "";
		open = false;

		index = -1;
		last = false;
		exists = false;

		id3v2 = null;
		
		chunkList.Clear();
	}

	private void ShowError(string title, string message)
	{
		Utils.LogWrite(LogEventType.Error, title + ": " + message);
	}

	/// <summary>
	/// Returns false for a file that the Utils checks do not treat as WAV or AIFF, on any read
	/// error (logged), or when fewer than two chunks are found. A stored ID3 chunk that fails to
	/// parse leaves ID3v2 null, but Open still succeeds.
	/// </summary>
	public bool Open(string fileName)
	{
		Clear();
		fName = fileName;
		
		if (!Utils.isWaveFile(fName) && !Utils.isAiffFile(fName))
			return false;

		int cnt = 0, len;

		if (Utils.isWaveFile(fName))
		{
			WaveStreamReader sr = null;
			try
			{
				using (sr = new WaveStreamReader(fName))
				{
					cnt = 0;
					len = sr.chunkList.Count;
					wav = Utils.WaveHeaderFill(sr);
					foreach (Chunk ch in sr.chunkList)
					{
						if (ch.signature.ToLower().CompareTo("id3 ") == 0)
						{
							index = cnt;
							exists = true;
						}
						else if (ch.signature.ToLower().CompareTo("data") == 0)
						{
							// The data chunk's len is taken from sr.Length; Append finds the end
							// of the final chunk as position + 8 + len, so this value counts when
							// data is the last chunk.
							ch.len = (int)sr.Length;
						}
						chunkList.Add(ch);
						cnt++;
					}

					// A file with zero or one chunk is rejected.
					if (len <= 1)
						return false;

					// Example: chunks fmt, data, ID3 give index 2 and len 3, so the ID3 chunk is
					// last.
					if (index + 1 == len)
						last = true;
				}
			}
			catch (Exception ex)
			{
				Utils.LogWrite(LogEventType.Error, className + ": Couldn't read file " + Path.GetFileName(fName) + "\r\n" + ex.ToString());
				return false;
			}
			finally
			{
				if (sr != null)
				{
					sr.Close();
				}
			}
		}
		else if (Utils.isAiffFile(fName))
		{
			BinaryReader fs = null;
			long file_length = 0;
			try
			{
				using (fs = new BinaryReader(new FileStream(fName, FileMode.Open, FileAccess.Read)))
				{
					file_length = fs.BaseStream.Length;

					#region FORMxxx....AIFF
					// The signature is the bytes up to the first zero byte turned into chars, and
					// it is compared case-insensitively.
					byte[] bsig = fs.ReadBytes(4);
					StringBuilder ssig = new StringBuilder();
					for (int st = 0; st < bsig.Length; ++st)
					{
						if (bsig[st] == 0)
							break;
						ssig.Append(Convert.ToChar(bsig[st]).ToString());
					}
					string sig = ssig.ToString();

					if (sig.ToUpper().CompareTo("FORM") != 0)
					{
						ShowError("ID3RiffWriter: File have wrong structure or corrupted", Path.GetFileName(fName));
						return false;
					}

					// ReadUInt32 reads little-endian, so the big-endian AIFF length is
					// byte-swapped.
					uint chunk_len = fs.ReadUInt32();
					uint form_len = Endian.SwapUInt32(chunk_len);

					bsig = fs.ReadBytes(4);
					ssig = new StringBuilder();
					for (int st = 0; st < bsig.Length; ++st)
					{
						if (bsig[st] == 0)
							break;
						ssig.Append(Convert.ToChar(bsig[st]).ToString());
					}
					sig = ssig.ToString();

					if (sig.ToUpper().CompareTo("AIFF") != 0 && sig.ToUpper().CompareTo("AIFC") != 0)
					{
						ShowError("ID3RiffWriter: Not found AIFx chunk", Path.GetFileName(fName));
						return false;
					}
					#endregion

					#region Chunks
					uint ck_len = 0;
					bool repeat = true;
					// repeat never changes; the loop ends only through a break at end of file or
					// at a chunk that runs past it.
					do
					{
						// saved_pos is the offset of the chunk header, stored in the Chunk so that
						// Append and Replace can later seek to it.
						long pos = fs.BaseStream.Seek(0, SeekOrigin.Current);
						long saved_pos = pos;
						#region 1. Id
						if (pos >= file_length)
						{
							break;
						}
						
						byte[] fid = fs.ReadBytes(4);
						pos += fid.Length;
						if (pos >= file_length)
						{
							break;
						}
						StringBuilder chunk_id = new StringBuilder();
						for (int st = 0; st < fid.Length; ++st)
						{
							if (fid[st] == 0)
								break;
							chunk_id.Append(Convert.ToChar(fid[st]).ToString());
						}
						sig = chunk_id.ToString();
						#endregion

						#region 2. Chunk length
						chunk_len = fs.ReadUInt32();
						ck_len = Endian.SwapUInt32(chunk_len);
						pos += 4;
						// Example: file length 100, header ending at 60, ck_len 50 gives 110 >
						// 100, so the truncated chunk is not added and the walk stops.
						if (pos >= file_length || pos + ck_len > file_length)
						{
							break;
						}
						#endregion

						// For a zero-length chunk the 8-byte header is already consumed; nothing
						// is added and the walk goes on at the next header.
						if (ck_len == 0)
							continue;

						byte[] bck = fs.ReadBytes((int)ck_len);
						// AIFF chunks with odd lengths carry one pad byte that ck_len does not
						// count, so it is skipped here.
						if (ck_len % 2 != 0)
							fs.BaseStream.Seek(1, SeekOrigin.Current);

						Chunk ch = new Chunk(saved_pos, sig, bck);

						if (ch.signature.ToLower().CompareTo("id3 ") == 0)
						{
							index = cnt;
							exists = true;
						}
						else if (ch.signature.ToLower().CompareTo("comm") == 0)
						{
							comm = new CommChunk(ch);
						}
						chunkList.Add(ch);
						cnt++;
					} while (repeat);
					#endregion

					len = chunkList.Count;
					if (len <= 1)
						return false;

					if (index + 1 == len)
						last = true;
				}
			}
			catch (Exception ex)
			{
				Utils.LogWrite(LogEventType.Error, className + ": Couldn't read file " + Path.GetFileName(fName) + "\r\n" + ex.ToString());
				return false;
			}
			finally
			{
				if (fs != null)
				{
					fs.Close();
				}
			}
		}
		else
			throw new Exception(className + string.Format(".Open() implemented for WAV/AIFF files only!\r\n{0}", fName));

		#region treat existing id3v2 tag
		if (exists)
		{
			// The stored chunk's payload is parsed as a complete ID3v2 tag.
			MemoryStream ms = new MemoryStream(chunkList[index].data);
			id3v2 = new AHD.ID3.ID3v2();
			AHD.ID3.Result res = id3v2.LoadFromMemoryStream(fName, ms);
			if (res != AHD.ID3.Result.Success)
			{
				id3v2 = null;
			}
		}
		#endregion

		open = true;
		return true;
	}

	/// <summary>
	/// Adds a new ID3 chunk after the file's final chunk. Versions other than 2 to 4 serialize to
	/// an empty buffer. Alignment is 2 for AIFF; for WAV it is wBlockAlign rounded up to even, e.g.
	/// 3 gives 4 and 4 stays 4. Any exception returns false.
	/// </summary>
	bool Append(AHD.ID3.ID3v2 id3V2)
	{
		int chcnt = chunkList.Count;
		Chunk last = chunkList[chcnt - 1];

		byte[] data = new byte[0];
		switch (id3V2.TagVersion.Major)
		{
			case 2:
				data = id3V2.GetVersion2Buffer();
				break;
			case 3:
				data = id3V2.GetVersion3Buffer();
				break;
			case 4:
				data = id3V2.GetVersion4Buffer();
				break;
		}
		Chunk id3 = new Chunk(0, "ID3 ", data);

		int aligment = 2;
		if (Utils.isWaveFile(this.fName))
		{
			aligment = (int)((wav.wBlockAlign % 2) != 0 ? wav.wBlockAlign + 1 : wav.wBlockAlign);
		}
		bool bigend = Utils.isAiffFile(this.fName) ? true : false;

		FileStream fs = null;
		BinaryWriter bw = null;
		try
		{
			long fsize = 0;
			// End of the final chunk: its position plus the 8-byte header plus len. SetLength cuts
			// off any bytes after it.
			long lastpos = last.position + 8 + last.len;
			
			using (fs = new FileStream(this.fName, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
			{
				fsize = fs.Seek(0, SeekOrigin.End);
				if (lastpos < fsize)
				{
					fs.SetLength(lastpos);
				}

				fs.Seek(0, SeekOrigin.End);

				using (bw = new BinaryWriter(fs))
				{
					#region align
					int addlen;
					// Example: last.len 1001 with alignment 4 gives addlen 3, so the final chunk's
					// size field at position + 4 becomes 1004 and three zero bytes are appended.
					if (last.len % aligment > 0)
					{
						addlen = aligment - (last.len % aligment);
						byte[] align = new byte[addlen];
						for (int ind = 0; ind < addlen; ind++)
						{
							align[ind] = 0;
						}

						int chksz = last.len + addlen;
						bw.Seek((int)last.position + 4, SeekOrigin.Begin);
						if (bigend)
							bw.Write(Endian.SwapUInt32((uint)chksz));
						else
							bw.Write(chksz);
						// The writer returns to the end of the file so the pad bytes and the new
						// chunk follow the final chunk.
						bw.Seek(0, SeekOrigin.End);
						bw.Write(align);
					}
					#endregion

					id3.aligment = aligment;
					id3.Align(0);

					// AIFF needs a big-endian size, so the header is written by hand; WAV uses
					// Chunk.Save.
					if (bigend)
					{
						byte[] sig = new byte[] { 73, 68, 51, 32 }; //ID3
						uint size = Endian.SwapUInt32((uint)id3.len);
						bw.Write(sig);
						bw.Write(size);
						bw.Write(id3.data);
					}
					else
					{
						id3.Save(bw);
					}

					// The outer RIFF or FORM size at offset 4 is the file length minus its 8-byte
					// header, e.g. 50,008 bytes gives 50,000.
					fsize = bw.Seek(0, SeekOrigin.End);
					bw.Seek(4, SeekOrigin.Begin);
					if (bigend)
					{
						bw.Write(Endian.SwapUInt32((uint)(fsize - 8)));
					}
					else
					{
						bw.Write((int)(fsize - 8));
					}
				}
			}
		}
		catch
		{
			return false;
		}
		finally
		{
			if (fs != null)
			{
				fs.Close();
			}
			if (bw != null)
			{
				bw.Close();
			}
		}

		return true;
	}
	/// <summary>
	/// Used when the existing ID3 chunk is the final chunk. The file is truncated at that chunk's
	/// header, which drops it and any trailing bytes. The new chunk is written in its place and the
	/// outer size is patched. The chunk before it keeps its end, so no padding step is needed.
	/// </summary>
	bool Replace(AHD.ID3.ID3v2 id3V2)
	{
		int chcnt = chunkList.Count;
		Chunk last = chunkList[chcnt - 1];

		byte[] data = new byte[0];
		switch (id3V2.TagVersion.Major)
		{
			case 2:
				data = id3V2.GetVersion2Buffer();
				break;
			case 3:
				data = id3V2.GetVersion3Buffer();
				break;
			case 4:
				data = id3V2.GetVersion4Buffer();
				break;
		}
		Chunk id3 = new Chunk(0, "ID3 ", data);

		int aligment = 2;
		if (Utils.isWaveFile(this.fName))
		{
			aligment = (int)((wav.wBlockAlign % 2) != 0 ? wav.wBlockAlign + 1 : wav.wBlockAlign);
		}
		bool bigend = Utils.isAiffFile(this.fName) ? true : false;

		FileStream fs = null;
		BinaryWriter bw = null;
		try
		{
			long fsize = 0;

			using (fs = new FileStream(this.fName, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
			{
				fs.SetLength(last.position);

				using (bw = new BinaryWriter(fs))
				{
					id3.aligment = aligment;
					id3.Align(0);

					bw.Seek(0, SeekOrigin.End);

					if (bigend)
					{
						byte[] sig = new byte[] { 73, 68, 51, 32 }; //ID3
						uint size = Endian.SwapUInt32((uint)id3.len);
						bw.Write(sig);
						bw.Write(size);
						bw.Write(id3.data);
					}
					else
					{
						id3.Save(bw);
					}

					fsize = bw.Seek(0, SeekOrigin.End);
					bw.Seek(4, SeekOrigin.Begin);
					if (bigend)
					{
						bw.Write(Endian.SwapUInt32((uint)(fsize - 8)));
					}
					else
					{
						bw.Write((int)(fsize - 8));
					}
				}
			}
		}
		catch
		{
			return false;
		}
		finally
		{
			if (fs != null)
			{
				fs.Close();
			}
			if (bw != null)
			{
				bw.Close();
			}
		}

		return true;
	}

	/// <summary>
	/// Builds a version 3.0 tag from a version 4 frame set. Only these frames are carried over: the
	/// listed text IDs under the same ID, TDRC as TYER, pictures of PictureTypes[3], and comment
	/// frames. All other frames are dropped.
	/// </summary>
	public AHD.ID3.ID3v2 DowngradeTo23(AHD.ID3.ID3v2 id3V2)
	{
		AHD.ID3.ID3v2 rslt = new AHD.ID3.ID3v2();
		AHD.ID3.Types.ID3Version v23 = new AHD.ID3.Types.ID3Version(3, 0);
		rslt.TagVersion = v23;

		var FramesV3 = AHD.ID3.FramesManager.FramesV3;
		var FramesV4 = AHD.ID3.FramesManager.FramesV4;
		foreach (AHD.ID3.ID3TagFrame fr in id3V2.Frames)
		{
			string key = fr.ID;
			// The frame kind is looked up in the version 4 table by ID, not taken from the frame
			// object's own type.
			if (FramesV4[key] is AHD.ID3.Frames.TextFrame)
			{
				switch (key)
				{
					case "TIT2":
					case "TPE1":
					case "TALB":
					case "TPUB":
					case "TCON":
					case "TRCK":
					case "POPM":
					case "TCOM":
					case "TIT3":
						{
							AHD.ID3.Frames.TextFrame tf_n = new AHD.ID3.Frames.TextFrame(key, FramesV4[key].Name);
							tf_n.Text = ((AHD.ID3.Frames.TextFrame)fr).Text;
							rslt.Frames.Add(tf_n);
						}
						break;
					// A TDRC frame is carried over as TYER, using the version-3 frame name.
					case "TDRC":
						{
							string key_n = "TYER";
							AHD.ID3.Frames.TextFrame tf_n = new AHD.ID3.Frames.TextFrame(key_n, FramesV3[key_n].Name);
							tf_n.Text = ((AHD.ID3.Frames.TextFrame)fr).Text;
							rslt.Frames.Add(tf_n);
						}
						break;
				}
			}
			
			// This check is not chained to the text branch, so every frame is also tested for
			// pictures and comments.
			if (FramesV4[key] is AHD.ID3.Frames.AttachedPictureFrame)
			{
				if (((AHD.ID3.Frames.AttachedPictureFrame)fr).PictureType == AHD.ID3.Types.ID3FrameConsts.PictureTypes[3]) 	// Cover
				{
					AHD.ID3.Frames.AttachedPictureFrame apic = new AHD.ID3.Frames.AttachedPictureFrame(key, FramesV4[key].Name);
					apic.MIME = ((AHD.ID3.Frames.AttachedPictureFrame)fr).MIME;
					apic.PictureData = ((AHD.ID3.Frames.AttachedPictureFrame)fr).PictureData;
					apic.PictureType = ((AHD.ID3.Frames.AttachedPictureFrame)fr).PictureType;
					rslt.Frames.Add(apic);
				}
			}
			else if (FramesV4[key] is AHD.ID3.Frames.CommentsFrame)
			{
				AHD.ID3.Frames.CommentsFrame comm = new AHD.ID3.Frames.CommentsFrame(key, FramesV4[key].Name);
				comm.Text = ((AHD.ID3.Frames.CommentsFrame)fr).Text;
				rslt.Frames.Add(comm);
			}
		}
		
		return rslt;
	}

	/// <summary>
	/// Clears a read-only attribute first. Returns false if the file is not WAV or AIFF, if Open
	/// has not succeeded, if the attribute cannot be changed, if the version is below 2, or if any
	/// write step throws.
	/// </summary>
	public bool Write(AHD.ID3.ID3v2 id3V2tag)
	{
		if (!Utils.isWaveFile(fName) && !Utils.isAiffFile(fName))
			return false;

		if (!open)
			return false;

		#region set attributes
		FileInfo fi;
		try
		{
			fi = new FileInfo(fName);
			if (fi.IsReadOnly)
				fi.IsReadOnly = false;
		}
		catch (Exception ex)
		{
			Utils.LogWrite(
				LogEventType.Error,
				className + string.Format(": Couldn't set writable attribute for file {0}\r\n{1}",
				Path.GetFileName(fName),
				ex.ToString()));
			return false;
		}
		#endregion

		AHD.ID3.ID3v2 id3V2 = id3V2tag;
		// Majors 2 and 3 are written as they are, and 4 or above are downgraded to 2.3.
		switch (id3V2tag.TagVersion.Major)
		{
			case 2:
			case 3:
				break;
			default:
				if (id3V2tag.TagVersion.Major >= 4)
				{
					id3V2 = DowngradeTo23(id3V2tag);
					break;
				}
				else
				{
					Utils.LogWrite(
						LogEventType.Error,
						className + string.Format(": Unsupported id3v2 version for file",
						Path.GetFileName(fName),
						id3V2.TagVersion.Major.ToString()));
					return false;
				}
		}
		// append new id3v2 chunk
		if (!exists && (isBextWriteable || !isBextExists) && (isIxmlWriteable || !isIxmlExists))
		{
			return Append(id3V2);
		}
		// replace last id3v2 chunk
		if (last && (isBextWriteable || !isBextExists) && (isIxmlWriteable || !isIxmlExists))
		{
			return Replace(id3V2);
		}

		// Full rewrite: the existing ID3 chunk is not last, or a non-writeable bext or iXML chunk
		// has to be dropped.
		bool bigend = Utils.isAiffFile(fName) ? true : false;
		byte[] data = new byte[0];
		
		switch (id3V2.TagVersion.Major)
		{
			case 2:
				data = id3V2.GetVersion2Buffer();
				break;
			case 3:
				data = id3V2.GetVersion3Buffer();
				break;
			case 4:
				data = id3V2.GetVersion4Buffer();
				break;
		}

		Chunk id3 = new Chunk(0, "ID3 ", data);

		BinaryWriter bw = null;

		// The temporary file gets the extension of the format being written.
		string newName = bigend ? Path.ChangeExtension(Utils.GetTempFileName(), ".aif"): Path.ChangeExtension(Utils.GetTempFileName(), ".wav");

		if (!bigend)
		{
			#region WAVE
			DateTime now = DateTime.Now;
			int dataStart = 0;
			int appChunkSize = 0;

			WaveStreamReader sr = null;
			try
			{
				using (bw = new BinaryWriter(File.Open(newName, FileMode.Create)))
				{
					using (sr = new WaveStreamReader(fName))
						{
						#region bext and axml existing chunks treating
						AxmlChunk axml = null;
						BextChunk bext = null;
						foreach (Chunk ch in sr.chunkList)
						{
							if (ch.signature.ToLower().CompareTo("bext") == 0)
							{
								bext = new BextChunk(ch);
							}
							else if (ch.signature.ToLower().CompareTo("axml") == 0)
							{
								axml = new AxmlChunk(ch);
							}

							if (axml != null && bext != null)
								break;
						}
						if (bext == null)
						{
							bext = new BextChunk();
						}
						else
						{
							bext.CodingHistory = bext.CodingHistory.Trim();
							if (bext.CodingHistory.Length > 0)
							{
								if (!bext.CodingHistory.ToLower().Contains("elvezo injected"))
								{
									bext.CodingHistory += "\r\nelvezo Injected";
								}
							}
							else
							{
								bext.CodingHistory = "elvezo Injected";
							}
						}
						#endregion

						WAVHDR wav = Utils.WaveHeaderFill(sr);

						// Same alignment rule as Append, so every copied chunk is padded to the
						// block alignment rounded up to even.
						int aligment = (int)((wav.wBlockAlign % 2) != 0 ? wav.wBlockAlign + 1 : wav.wBlockAlign);
						bext.aligment = aligment;
						bext.Align(0);
						if (axml != null)
						{
							axml.aligment = aligment;
							axml.Align(0);
						}

						#region headers
						Utils.WaveHeaderdWrite(bw, wav);		// 36 + 8 = 44 bytes
													
						// When isBextWriteable is true, a bext chunk is written even if the source
						// had none; when it is false, the source bext is dropped because the loop
						// below skips it.
						if(isBextWriteable)
						{
							bext.Save(bw);
							// appChunkSize sums the bytes of each chunk other than the base header
							// and data, each counted as len plus its 8-byte header.
							appChunkSize += (bext.len + 8);
						}
						if (axml != null)
						{
							axml.Save(bw);
							appChunkSize += (axml.len + 8);
						}
						#endregion

						uint datalenTotal = 0;

						#region data
						foreach (Chunk ch in sr.chunkList)
						{
							if (ch.signature.ToLower().CompareTo("bext") == 0)
							{
								// The source bext is skipped because the header block above
								// already wrote the rewritten bext chunk and counted its size.
								continue;
							}
							else if (ch.signature.ToLower().CompareTo("axml") == 0 ||
								ch.signature.ToLower().CompareTo("fmt ") == 0)
							{
								// Both were written by the header block above.
								continue;
							}
							else if (ch.signature.ToLower().CompareTo("data") == 0)
							{
								// The return value is passed to WaveDataHeaderLengthdWrite at the
								// end, with the final sizes.
								dataStart = Utils.DataHeaderdWrite(bw, wav);

								byte[] buffer = new byte[READ_SIZE];
								int len;
								// Sample bytes come from the reader in READ_SIZE blocks, and
								// datalenTotal counts them.
								while ((len = sr.Read(buffer, 0, READ_SIZE)) > 0)
								{
									bw.Write(buffer, 0, len);
									datalenTotal += Convert.ToUInt32(len);
								}

								// An odd data length gets one zero pad byte so the next chunk
								// starts on an even offset, and the pad byte is counted in
								// appChunkSize, not in datalenTotal.
								if (datalenTotal % 2 != 0)
								{
									byte zero = 0x00;
									bw.Write(zero);
									appChunkSize++;
								}
							}
							else if (ch.signature.ToLower().CompareTo("id3 ") == 0)
							{
								// Old ID3 chunks are dropped because the new tag is written after
								// all other chunks.
								continue;
							}
							else if ((ch.signature.ToLower().CompareTo("ixml") == 0) &&
								!isIxmlWriteable)
							{
								continue;
							}
							else
							{
								ch.Align(aligment);
								ch.Save(bw);
								appChunkSize += (ch.len + 8);
							}
						}
						sr.Close();
						// With sr set to null, the check after the using block and the finally
						// block skip it.
						sr = null;
						#endregion

						#region lastchunk (id3v2 tag)
						// The tag is the final chunk, so a later Open sets last and the next Write
						// can use Replace.
						id3.Align(aligment);
						id3.Save(bw);
						appChunkSize += (id3.len + 8);
						#endregion

						#region calculating pcmdata length
						//cbsize left from fmt chunk
						int addfmt = wav.cbSize;
						// A nonzero cbSize adds 2 bytes for the cbSize field itself, e.g. 22 gives
						// 24. RIFF size is data + 36 + appChunkSize + addfmt: data 1000, bext len
						// 602 (610), ID3 len 100 (108), cbSize 0 gives 1754.
						if (addfmt > 0)
						{
							addfmt = addfmt + 2;
						}
						#region calculating datalen
						//http://soundfile.sapp.org/doc/WaveFormat/
						//http://soundfile.sapp.org/doc/WaveFormat/wave-format-coding.txt
						/*
						 * so wiki say: Chunk Size is 36 + Subchunk2 SizeFormat file size minus 8 
						 * and http://soundfile.sapp.org/doc/WaveFormat/ say: 
						 * RIFF chunk length which includes all subchunks. 
						 *	You need to write the correct value into this position in the file, 
						 * usually as the last step in writing the file (i.e. after you know the length of all subchunks).
						 */
						#endregion
						Utils.WaveDataHeaderLengthdWrite(bw,
							(uint)(datalenTotal + (44 - 8) + appChunkSize + addfmt),
							datalenTotal, dataStart);
						#endregion
					}
					bw.Close();
					bw = null;
				}
				if (sr != null)
				{
					sr.Close();
				}

				// The original is replaced only after the temporary file is complete and closed.
				File.Delete(fName);
				File.Move(newName, fName);
			}
			catch
			{
				return false;
			}
			finally
			{
				if (sr != null)
				{
					sr.Close();
				}

				if (bw != null)
				{
					bw.Close();
				}

				// After a successful move the temporary name no longer exists, so this cleanup
				// runs only when the move did not happen.
				if (File.Exists(newName) && File.Exists(fName))
				{
					try
					{
						File.Delete(newName);
					}
					catch (Exception ex)
					{
						Utils.LogWrite(
							LogEventType.Warning,
							className + ": Couldn't delete temporary file " + newName + "\n" + ex.ToString());
					}
				}
			}
			#endregion
		}
		else
		{
			#region AIFF
			BinaryReader br = null;
			long file_length = 0;

			try
			{
				#region create new file
				// The writer is not in a using block. An early return on a bad signature goes
				// through finally, which closes it and deletes the temporary file while the
				// original still exists.
				bw = new BinaryWriter(File.Open(newName, FileMode.Create));
				using (br = new BinaryReader(new FileStream(fName, FileMode.Open, FileAccess.Read)))
				{
					file_length = br.BaseStream.Length;

					#region FORMxxx....AIFF
					byte[] bsig = br.ReadBytes(4);
					StringBuilder ssig = new StringBuilder();
					for (int st = 0; st < bsig.Length; ++st)
					{
						if (bsig[st] == 0)
							break;
						ssig.Append(Convert.ToChar(bsig[st]).ToString());
					}
					string sig = ssig.ToString();

					if (sig.ToUpper().CompareTo("FORM") != 0)
					{
						return false;
					}

					uint chunk_len = br.ReadUInt32();
					uint form_len = Endian.SwapUInt32(chunk_len);

					bw.Write(bsig);
					// The original FORM size bytes are copied now and patched once the final
					// length is known.
					bw.Write(chunk_len);

					bsig = br.ReadBytes(4);
					ssig = new StringBuilder();
					for (int st = 0; st < bsig.Length; ++st)
					{
						if (bsig[st] == 0)
							break;
						ssig.Append(Convert.ToChar(bsig[st]).ToString());
					}
					sig = ssig.ToString();

					if (sig.ToUpper().CompareTo("AIFF") != 0 && sig.ToUpper().CompareTo("AIFC") != 0)
					{
						return false;
					}

					bw.Write(bsig);
					#endregion

					#region Chunks
					uint ck_len = 0;
					bool repeat = true;
					do
					{
						long pos = br.BaseStream.Seek(0, SeekOrigin.Current);
						
						#region 1. Id
						if (pos >= file_length)
						{
							break;
						}

						byte[] fid = br.ReadBytes(4);
						pos += fid.Length;
						if (pos >= file_length)
						{
							break;
						}
						StringBuilder chunk_id = new StringBuilder();
						for (int st = 0; st < fid.Length; ++st)
						{
							if (fid[st] == 0)
								break;
							chunk_id.Append(Convert.ToChar(fid[st]).ToString());
						}
						sig = chunk_id.ToString();
						#endregion

						#region 2. Chunk length
						chunk_len = br.ReadUInt32();
						ck_len = Endian.SwapUInt32(chunk_len);
						pos += 4;
						if (pos >= file_length || pos + ck_len > file_length)
						{
							break;
						}
						#endregion

						#region 3. Writing headers
						// SSND, and any other chunk over 4 MiB that is kept (see below), is copied
						// in READ_SIZE pieces.
						if (sig.ToUpper().CompareTo("SSND") == 0 || (ck_len > 4 * 1024 * 1024 &&
							sig.ToUpper().CompareTo("ID3 ") != 0 && sig.ToUpper().CompareTo("AXML") != 0 &&
							(sig.ToUpper().CompareTo("BEXT") != 0 || isBextWriteable) &&
							(sig.ToUpper().CompareTo("IXML") != 0 || isIxmlWriteable)))
						{
							bw.Write(fid);
							bw.Write(chunk_len);
							
							#region Write data
							int len;
							
							int bufsize = READ_SIZE;
							
							uint datalenTotal = 0;
							byte[] buffer = new byte[READ_SIZE];

							// The first read is at most ck_len bytes; ck_len and bufsize are
							// compared as long, so there is no unsigned wraparound. Example:
							// ck_len 500,000 reads 196,608, then 196,608, then 106,784.
							bufsize = (int)((ck_len - bufsize) > 0 ? (uint)bufsize : ck_len);

							while ((len = br.Read(buffer, 0, bufsize)) > 0)
							{
								bw.Write(buffer, 0, len);
								datalenTotal += (uint)len;
								if (datalenTotal >= ck_len)
									break;
								bufsize = (int)((ck_len - datalenTotal) >= bufsize ? (uint)bufsize : ck_len - datalenTotal);
							}
							// Copies the pad byte that follows an odd-length chunk.
							bw.Write(br.ReadBytes((int)(ck_len % 2)));
							#endregion
						}
						else
						{
							// Chunks larger than 4 MiB that are dropped (see below) are skipped
							// without being read.
							if (ck_len > 4 * 1024 * 1024)
							{
								// The data and any pad byte are skipped together by seeking.
								br.BaseStream.Seek(ck_len + (ck_len % 2), SeekOrigin.Current);
							}
							else
							{
								// Chunks up to 4 MiB are read into memory. ID3 and axml chunks are
								// always dropped, and bext or iXML chunks are dropped when not
								// writeable. The rest are copied with their pad byte.
								byte[] bck = br.ReadBytes((int)ck_len);
								if (ck_len % 2 != 0)
									br.BaseStream.Seek(1, SeekOrigin.Current);
								if (sig.ToUpper().CompareTo("ID3 ") == 0)
								{
									continue;
								}
								else if ((sig.ToUpper().CompareTo("BEXT") == 0) &&
									!isBextWriteable)
								{
									continue;
								}
								else if (((sig.ToUpper().CompareTo("IXML") == 0) &&
									!isIxmlWriteable))
								{
									continue;
								}
								else if (sig.ToUpper().CompareTo("AXML") == 0)
								{
									continue;
								}
								bw.Write(fid);
								bw.Write(chunk_len);
								bw.Write(bck);
								if (ck_len % 2 != 0)
									bw.Write((byte)0);
							}
						}
						#endregion
					} while (repeat);
					#endregion

					#region write ID3 tag
					// The size field counts the pad byte, e.g. len 1001 writes size 1002 followed
					// by one zero byte.
					int dlen = id3.len;
					int appChunkSize = dlen % 2;
					if (appChunkSize != 0)
						dlen++;
					StringBuilder sb = new StringBuilder(id3.signature);
					for (int add = 0; add < 4; add++)
					{
						bw.Write(Convert.ToByte(sb[add]));
					}
					bw.Write(Endian.SwapUInt32((uint)dlen));
					bw.Write(id3.data);
					if (appChunkSize != 0)
					{
						byte fill = 0;
						bw.Write(fill);
					}
					#endregion
					
					#region calculating chunk length
					// The FORM size is the final file length minus the 8-byte FORM header.
					uint file_len = (uint)bw.Seek(0, SeekOrigin.End);
					file_len = file_len - 8;
					bw.Seek(4, SeekOrigin.Begin);
					bw.Write(Endian.SwapUInt32(file_len));
					#endregion
				}
				bw.Close();
				bw = null;
				if (br != null)
				{
					br.Close();
				}

				File.Delete(fName);
				File.Move(newName, fName);
				#endregion
			}
			catch
			{
				return false;
			}
			finally
			{
				if (br != null)
				{
					br.Close();
				}

				if (bw != null)
				{
					bw.Close();
				}

				if (File.Exists(newName) && File.Exists(fName))
				{
					try
					{
						File.Delete(newName);
					}
					catch (Exception ex)
					{
						Utils.LogWrite(
							LogEventType.Warning,
							"ID3RiffWriter: Couldn't delete temporary file "
							+ newName + "\n" + ex.Message);
					}
				}
			}
			#endregion
		}

		return true;
	}


	/// <summary>
	/// Only resets state; every method opens and closes its own streams, so nothing stays open
	/// between calls.
	/// </summary>
	void IDisposable.Dispose()
	{
		Clear();
	}
}

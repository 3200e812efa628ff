/*
 * Copies an audio file to a new file with a stretch of digital silence appended after its sample
 * data, and reports success as a bool. Write validates the paths, stores input, output and
 * duration in the instance fields, then picks one of three writers. WriteAiff rewrites an AIFF or
 * AIFC file chunk by chunk with big-endian sizes, WriteWave rebuilds a WAVE file from the chunks
 * WaveStreamReader lists, and WriteBass decodes any other format through BASS into a new WAVE
 * file. Each writer adds metadata chunks and patches the container and data sizes once the output
 * length is known. Clear resets the fields, so an instance handles one file per Write call.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;

using elvezo.Helper;
using elvezo.Services;

namespace elvezo.Chunks.Writers
{
    public class ZeroTailWriter : IDisposable
    {
        private string sourceFileName;
        private string outputFileName;

        private double zeroTime;
        /// <summary>
        /// Copy buffer of 196608 bytes; in WriteAiff it also caps each read of a large chunk body.
        /// </summary>
        const int READ_SIZE = 65536 * 3;

        /// <summary>
        /// Set by Write from the file-type checks; it chooses which writer runs.
        /// </summary>
        private ZeroTailWriterSource sourceType;
        const String className = "ZeroTailWriter";

        /// <summary>
        /// iXML chunk captured from the source while copying, written by WriteAiff and WriteWave
        /// after every other chunk, and built fresh when the source has none.
        /// </summary>
        private iXmlChunk ixml;

        public string SourceFileName
        {
            get
            {
                return sourceFileName;
            }
        }
        public string OutputFileName
        {
            get
            {
                return outputFileName;
            }
        }
        public double ZeroSeconds { get { return zeroTime; } }

        public ZeroTailWriter()
        {
            Clear();
        }

        /// <summary>
        /// Write calls this before storing the new paths, so an iXML chunk captured from an earlier
        /// file is not carried into the next output.
        /// </summary>
        public void Clear()
        {
            sourceFileName = "";
            outputFileName = "";
            zeroTime = 0.0;
            sourceType = ZeroTailWriterSource.UNKNOWN;
            ixml = null;
        }

        public void Close()
        {
            Clear();
        }

        /// <summary>
        /// limited to 2GB after the ZeroTail is applied.
        /// </summary>
        /// <returns></returns>
        private bool WriteAiff()
        {
            bool ret = false;
            BinaryReader sourceReader = null;
            long fileLength = 0;
            BinaryWriter outputWriter = null;
            bass.BASS_CHANNELINFO chanInfo = new bass.BASS_CHANNELINFO();
            int handle = 0;
            long commFramesPos = -1;
            uint commFrames = 0;
            uint addedFrames = 0;

            // BASS is opened here only to read the channel count, sample rate and original
            // resolution that size the silence. The finally block frees the handle before the file
            // copy starts, whether the read succeeded or not.
            try
            {
                IntPtr pathPtr = SoundPlayer.Instance.GetIntPtrForPath(sourceFileName);
                handle = bass.BASS_StreamCreateFile(false, pathPtr, 0L, 0L, bass.BASS_STREAM_DECODE);
                Marshal.FreeHGlobal(pathPtr);
                if (handle == 0)
                {
                    return false;
                }
                if (!bass.BASS_ChannelGetInfo(handle, ref chanInfo))
                {
                    Utils.SetMark("ZeroTailWriter: Read Error 6!", true);
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                if (handle != 0)
                {
                    bass.BASS_StreamFree(handle);
                }
            }

            try
            {
                // The output file is created before the source signatures are checked; when a
                // check fails, the method returns false after the output has already been opened.
                outputWriter = new BinaryWriter(File.Open(outputFileName, FileMode.Create));
                using (sourceReader = new BinaryReader(new FileStream(sourceFileName, FileMode.Open, FileAccess.Read)))
                {
                    // length of file
                    fileLength = (long)sourceReader.BaseStream.Length;

                    // Reads a four-byte chunk ID and stops at the first zero byte; the same
                    // decoding is repeated for every ID below.
                    byte[] byteBuf = sourceReader.ReadBytes(4);
                    StringBuilder str = new StringBuilder();
                    for (int i = 0; i < byteBuf.Length; i++)
                    {
                        if (byteBuf[i] == 0x00) break;
                        str.Append(Convert.ToChar(byteBuf[i]).ToString());
                    }

                    string signature = str.ToString();
                    if (signature.ToUpper().CompareTo("FORM") != 0)
                    {
                        return false;
                    }

                    uint psize, size;
                    // AIFF stores sizes big-endian: the raw value is copied through as it stands,
                    // and the swapped value is used for arithmetic. The FORM size written here is
                    // overwritten at the end once the final length is known.
                    psize = sourceReader.ReadUInt32();
                    size = Endian.SwapUInt32(psize);
                    outputWriter.Write(byteBuf);
                    outputWriter.Write(psize);


                    byteBuf = sourceReader.ReadBytes(4);
                    str = new StringBuilder();
                    for (int i = 0; i < byteBuf.Length; i++)
                    {
                        if (byteBuf[i] == 0x00) break;
                        str.Append(Convert.ToChar(byteBuf[i]).ToString());
                    }
                    signature = str.ToString();
                    if (signature.ToUpper().CompareTo("AIFF") != 0
                        && signature.ToUpper().CompareTo("AIFC") != 0)
                    {
                        return false;
                    }
                    outputWriter.Write(byteBuf);

                    bool fileReadingOK = true;
                    uint nsize = 0;
                    // Walks the top-level chunks: each pass reads an 8-byte header, handles the
                    // body by type and advances pos, which tracks the reader's position without
                    // further seeks. The loop ends when pos reaches the file length or when a
                    // header or body would run past it. Since a chunk's header is written only
                    // inside the type branches, a truncated last chunk leaves nothing in the
                    // output.
                    do
                    {
                        // passed the end of the file
                        long pos = sourceReader.BaseStream.Seek(0, SeekOrigin.Current);
                        if (pos >= fileLength) break;

                        // read the chunk signature
                        byteBuf = sourceReader.ReadBytes(4);
                        pos += byteBuf.Length;
                        if (pos >= fileLength) break;

                        str = new StringBuilder();
                        for (int i = 0; i < byteBuf.Length; i++)
                        {
                            if (byteBuf[i] == 0x00) break;
                            str.Append(Convert.ToChar(byteBuf[i]).ToString());
                        }
                        // get the signature
                        signature = str.ToString();
                        str = null;

                        // read the chunk size
                        psize = sourceReader.ReadUInt32();
                        nsize = Endian.SwapUInt32(psize);
                        pos += 4;
                        if (pos >= fileLength) break;

                        if (pos + nsize > fileLength)
                        {
                            break;
                        }

                        // write the zero tail out
                        if (signature.ToUpper().CompareTo("SSND") == 0)
                        {
                            // A zero origres is treated as 16 bits, so the silence size never
                            // depends on a zero resolution.
                            int bitsPerSample = (int)((chanInfo.origres == 0) ? 16 : chanInfo.origres);
                            // Bytes per second times seconds, rounded to the nearest byte. For 2
                            // channels at 44100 Hz and 16 bits this is 176400 bytes per second, so
                            // 1.5 s gives 264600.5 + rounding = 264600 bytes.
                            uint zeroLength = (uint)((chanInfo.chans * chanInfo.freq * bitsPerSample / 8) * zeroTime + 0.5);
                            uint frameBytes = (uint)(chanInfo.chans * bitsPerSample / 8);
                            if (frameBytes > 0)
                            {
                                // Frames added by the silence, later added to the COMM frame
                                // count. In the 1.5 s example, 264600 / 4 gives 66150 frames. This
                                // is taken before the even rounding below, so a pad byte added
                                // there is not counted as a frame.
                                addedFrames = zeroLength / frameBytes;
                            }
                            
                            // Debug logging
                            Utils.DeepLogWrite($"WriteAiff: Adding {zeroTime} seconds of silence. " +
                                             $"chans={chanInfo.chans}, freq={chanInfo.freq}, bits={bitsPerSample}, zeroLength={zeroLength}");
                            
                            // The silence is made even: mono 8-bit at 11025 Hz for 1 s gives 11025
                            // bytes, which becomes 11026.
                            if (zeroLength % 2 > 0)
                            {
                                zeroLength++;
                            }

                            // The new SSND size is the original body plus the silence, written
                            // big-endian in the rewritten header.
                            uint percent = nsize + zeroLength;
                            psize = Endian.SwapUInt32(percent);

                            outputWriter.Write(byteBuf);
                            outputWriter.Write(psize);

                            int iMaxRead = READ_SIZE;
                            uint lenBuf = 0;

                            byte[] data = new byte[READ_SIZE];
                            // The first read is the smaller of nsize and READ_SIZE, and later
                            // reads shrink to the bytes left, so the copy stops at the chunk end.
                            // A 500000-byte body is read as 196608, 196608 and then 106784 bytes.
                            iMaxRead = (int)((long)nsize - iMaxRead > 0 ? (uint)iMaxRead : nsize);

                            byte[] datz = new byte[(int)zeroLength];
                            for (int i = 0; i < datz.Length; i++)
                            {
                                datz[i] = 0;
                            }

                            int iread;
                            while ((iread = sourceReader.Read(data, 0, iMaxRead)) > 0)
                            {
                                outputWriter.Write(data, 0, iread);
                                lenBuf += (uint)iread;

                                if (lenBuf >= nsize)
                                {
                                    break;
                                }
                                else
                                {
                                    iMaxRead = (int)((long)(nsize - lenBuf) >= iMaxRead ? (uint)iMaxRead : (nsize - lenBuf));
                                }
                            }
                            outputWriter.Write(datz, 0, (int)zeroLength);
                            // An odd total chunk size gets one zero pad byte after the silence, as
                            // IFF chunks are padded to even lengths.
                            if (percent % 2 != 0)
                            {
                                outputWriter.Write((byte)0);
                            }
                        }
                        else
                        {
                            // Chunks over 4 MB are not read whole, which bounds the ReadBytes
                            // buffer for the remaining chunk types: an iXML this large is skipped,
                            // and any other is copied in READ_SIZE pieces.
                            if (nsize > 4 * 1024 * 1024 && signature.ToUpper().CompareTo("IXML") == 0)
                            {
                                sourceReader.BaseStream.Seek(nsize, SeekOrigin.Current);
                            }
                            else if (nsize > 4 * 1024 * 1024)
                            {
                                outputWriter.Write(byteBuf);
                                outputWriter.Write(psize);
                                byte[] data = new byte[READ_SIZE];
                                int iread;
                                // Copies the body in READ_SIZE pieces; the loop also ends early if
                                // Read returns 0 before the whole body has been read.
                                for (uint left = nsize; left > 0 && (iread = sourceReader.Read(data, 0, (int)Math.Min(left, (uint)READ_SIZE))) > 0; left -= (uint)iread)
                                {
                                    outputWriter.Write(data, 0, iread);
                                }
                                if (nsize % 2 != 0)
                                {
                                    outputWriter.Write((byte)0);
                                }
                            }
                            else if (signature.ToUpper().CompareTo("IXML") == 0)
                            {
                                // The iXML body is captured rather than copied here; it is written
                                // after all other chunks.
                                byte[] data = sourceReader.ReadBytes((int)nsize);

                                Chunk c = new Chunk(0, signature, data);
                                ixml = new iXmlChunk(c);
                            }
                            else
                            {
                                outputWriter.Write(byteBuf);
                                outputWriter.Write(psize);
                                byte[] dd = sourceReader.ReadBytes((int)nsize);
                                if (signature.ToUpper().CompareTo("COMM") == 0 && dd.Length >= 6)
                                {
                                    // The COMM body starts with a 2-byte channel count followed by
                                    // the 4-byte big-endian sample frame count. The output
                                    // position of that count is taken before the body is written,
                                    // so it points at the count's place in the output for patching
                                    // after the loop.
                                    commFramesPos = outputWriter.BaseStream.Position + 2;
                                    commFrames = ((uint)dd[2] << 24) | ((uint)dd[3] << 16) | ((uint)dd[4] << 8) | dd[5];
                                }
                                outputWriter.Write(dd);
                                if (nsize % 2 != 0)
                                {
                                    outputWriter.Write((byte)0);
                                }
                            }
                        }
                        // pos moves past the body and, for an odd size, past the source's pad
                        // byte, which is also skipped in the stream, keeping pos and the reader in
                        // step.
                        pos += nsize;
                        if ((nsize % 2) != 0 && pos < fileLength)
                        {
                            sourceReader.BaseStream.Seek(1, SeekOrigin.Current);
                            pos++;
                        }

                        if (pos >= fileLength)
                        {
                            fileReadingOK = false;
                        }
                    } while (fileReadingOK);

                    sourceReader.Close();
                }

                // A source without a captured iXML chunk gets a new one that wraps a bext chunk
                // with its coding history set.
                if (ixml == null)
                {
                    BextChunk b = new BextChunk();
                    b.CodingHistory = "elvezo Injected";

                    ixml = new iXmlChunk();
                    ixml.BWF_Add(b);
                }
                // The size field written below is rounded up to even, and odd data is followed by
                // a zero pad byte.
                int lenix = ixml.len;
                int mixix = lenix % 2;
                if (mixix != 0)
                {
                    lenix += 1;
                }

                // Writes the first four characters of the chunk signature as single bytes, forming
                // the chunk ID.
                StringBuilder ss = new StringBuilder(ixml.signature);
                for (int i = 0; i < 4; i++)
                {
                    outputWriter.Write(Convert.ToByte(ss[i]));
                }
                outputWriter.Write(Endian.SwapUInt32((uint)lenix));
                outputWriter.Write(ixml.data);

                if (mixix != 0)
                {
                    byte b = 0x00;
                    outputWriter.Write(b);
                }

                // The COMM frame count becomes the original count plus the silence frames, for
                // example 1000000 + 66150 = 1066150, written big-endian over the old value.
                if (commFramesPos >= 0)
                {
                    outputWriter.Seek((int)commFramesPos, SeekOrigin.Begin);
                    outputWriter.Write(Endian.SwapUInt32(commFrames + addedFrames));
                }
                // The FORM size is the whole output length minus the 8 bytes of the FORM ID and
                // size field, written big-endian at offset 4.
                uint lo = (uint)outputWriter.Seek(0, SeekOrigin.End);
                lo -= 8;
                outputWriter.Seek(4, SeekOrigin.Begin);
                outputWriter.Write(Endian.SwapUInt32(lo));
                outputWriter.Close();
                outputWriter = null;
                ret = true;
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "ZeroTailWriter: Couldn't write file" + Path.GetFileName(outputFileName) + ex.ToString());
                Utils.SetMark("ZeroTailWriter: Error #3!", true);
                return false;
            }
            finally
            {
                if (sourceReader != null)
                {
                    sourceReader.Close();
                }
                if (outputWriter != null)
                {
                    outputWriter.Close();
                }
            }

            return ret;
        }

        /// <summary>
        /// Supports extended WAVE formats to output, this also relies on elvezo's WaveStreamReader to 
        /// read all the chunks accordingly. For this reason, this could be "limited" to 2GB of data
        /// given RIFF, WAVE and it's chunks are limited to 2GBs of data each, after the ZeroTail is applied.
        /// </summary>
        /// <returns></returns>
        private bool WriteWave()
        {
            bool ret = false;
            
            DateTime startTime = DateTime.Now;

            int dataHeaderPosition = 0;
            int headerJunkLength = 0;
            WaveStreamReader sourceReader = null;
            BinaryWriter outputWriter = null;

            try
            {
                using (outputWriter = new BinaryWriter(File.Open(outputFileName, FileMode.Create)))
                {
                    Utils.DeepLogWrite($"WriteWave: Created output file {outputFileName}");
                    
                    // Chunks are written in a fixed order: the header from WaveHeaderdWrite, then
                    // bext, then axml, then the remaining source chunks in source order. The data
                    // chunk's samples are followed by the silence, and iXML comes last.
                    using (sourceReader = new WaveStreamReader(sourceFileName))
                    {
                        Utils.DeepLogWrite($"WriteWave: Opened input file {sourceFileName}");
                        
                        AxmlChunk axmlChunk = null;
                        BextChunk bextChunk = null;
                        // This first pass only finds bext and axml, so they can be written ahead
                        // of the other chunks; it stops once both are found.
                        foreach (Chunk c in sourceReader.chunkList)
                        {
                            if (c.signature.ToLower().CompareTo("bext") == 0)
                            {
                                bextChunk = new BextChunk(c);
                            }
                            else if (c.signature.ToLower().CompareTo("axml") == 0)
                            {
                                axmlChunk = new AxmlChunk(c);
                            }
                            if (axmlChunk != null && bextChunk != null)
                            {
                                break;
                            }
                        }
                        bool bextAdded = false;
                        if (bextChunk == null)
                        {
                            bextChunk = new BextChunk();
                            bextAdded = true;
                        }

                        WAVHDR wavHeader = Utils.WaveHeaderFill(sourceReader);
                        
                        // Block alignment is rounded up to even and used to align every chunk
                        // written: mono 24-bit (block align 3) gives 4, and stereo 16-bit stays 4.
                        int fileAlignment = (int)((wavHeader.wBlockAlign % 2) != 0 ? (wavHeader.wBlockAlign + 1) : wavHeader.wBlockAlign);
                        bextChunk.aligment = (int)fileAlignment;
                        bextChunk.Align(0);
                        if (axmlChunk != null)
                        {
                            axmlChunk.aligment = (int)fileAlignment;
                            axmlChunk.Align(0);
                        }

                        Utils.WaveHeaderdWrite(outputWriter, wavHeader);
                        bextChunk.Save(outputWriter);
                        if(axmlChunk!=null)
                           axmlChunk.Save(outputWriter);

                        uint lenData = 0;
                        // Running total of the chunk bytes written besides the header and data
                        // chunk, each counted as its body plus an 8-byte header, which feeds the
                        // RIFF size at the end. A newly created bext counts from the start, and a
                        // source bext or axml adds its source length in the loop below.
                        headerJunkLength = bextAdded ? bextChunk.len + 8 : 0;
                        foreach (Chunk c in sourceReader.chunkList)
                        {
                            if (c.signature.ToLower().CompareTo("bext") == 0)
                            {
                                headerJunkLength += c.len + 8;
                            }
                            else if (c.signature.ToLower().CompareTo("axml") == 0)
                            {
                                headerJunkLength += c.len + 8;
                            }
                            else if (c.signature.ToLower().CompareTo("fmt ") == 0)
                            {
                                // we already writen a "fmt " chunk
                            }
                            else if (c.signature.ToLower().CompareTo("data") == 0)
                            {
                                // The data header's position is kept so that
                                // WaveDataHeaderLengthdWrite can patch its size once the samples
                                // and silence are written.
                                dataHeaderPosition = Utils.DataHeaderdWrite(outputWriter, wavHeader);
                                Utils.DeepLogWrite($"WriteWave: Wrote wave header at position {dataHeaderPosition}");

                                // write zero data
                                uint zeroLength = (uint)((wavHeader.wNumChannels * wavHeader.dwSampleRate * wavHeader.wBitsPerSample / 8) * zeroTime + 0.5);
                                
                                // Debug logging
                                Utils.DeepLogWrite($"WriteWave: Adding {zeroTime} seconds of silence. " +
                                                 $"chans={wavHeader.wNumChannels}, rate={wavHeader.dwSampleRate}, bits={wavHeader.wBitsPerSample}, zeroLength={zeroLength}");

                                int iRead;
                                byte[] data = new byte[READ_SIZE];
                                long totalBytesCopied = 0;
                                // Copies every byte the reader's Read returns, in READ_SIZE
                                // blocks, stopping when Read returns 0 or less; lenData counts
                                // them for the data size.
                                while ((iRead = sourceReader.Read(data, 0, READ_SIZE)) > 0)
                                {
                                    outputWriter.Write(data, 0, iRead);
                                    lenData += Convert.ToUInt32(iRead);
                                    totalBytesCopied += iRead;
                                }
                                
                                Utils.DeepLogWrite($"WriteWave: Copied {totalBytesCopied} bytes of audio data");

                                byte[] datz = new byte[(int)zeroLength];
                                for (int i = 0; i < datz.Length; i++)
                                {
                                    datz[i] = 0;
                                }
                                outputWriter.Write(datz, 0, (int)zeroLength);
                                
                                Utils.DeepLogWrite($"WriteWave: Added {zeroLength} bytes of silence");

                                lenData += zeroLength;

                                // Apply WAVE alignment
                                if ((lenData % 2) != 0)
                                {
                                    byte b = 0x00;
                                    outputWriter.Write(b);
                                    lenData++;
                                }
                            }
                            else if (c.signature.ToLower().CompareTo("ixml") == 0)
                            {
                                // We'll use it later
                                ixml = new iXmlChunk(c);
                            }
                            else
                            {
                                // write any other chunk
                                c.Align(fileAlignment);
                                c.Save(outputWriter);
                                headerJunkLength += c.len + 8;
                            }
                        }

                        sourceReader.Close();
                        sourceReader = null;

                        // Without a source iXML chunk, a new one is built around the bext chunk
                        // written above.
                        if (ixml == null)
                        {
                            ixml = new iXmlChunk();
                            ixml.BWF_Add(bextChunk);
                        }
                        ixml.Align(fileAlignment);
                        ixml.Save(outputWriter);
                        headerJunkLength += ixml.len + 8;

                        // cbSize counts the format extension bytes; when it is nonzero, 2 more
                        // bytes for the cbSize field itself are added to the RIFF size.
                        int fileCBalign = wavHeader.cbSize;
                        if (fileCBalign > 0)
                        {
                            fileCBalign += 2;
                        }
                        // The RIFF size is the data size plus the 44-byte canonical header minus
                        // the 8 bytes of the RIFF ID and size field, plus the extra chunks and
                        // format extension. For example, 1000000 data bytes with 610 chunk bytes
                        // and no extension give 1000646.
                        Utils.WaveDataHeaderLengthdWrite(outputWriter, (uint)(((lenData + 44 - 8) + headerJunkLength + fileCBalign)), lenData, dataHeaderPosition);
                    }
                    outputWriter.Close(); // This ensures the file is properly closed and flushed
                    outputWriter = null;
                    ret = true;
                    
                    // Verify the output file exists and has content
                    if (!File.Exists(outputFileName))
                    {
                        Utils.DeepLogWrite($"WriteWave ERROR: Output file {outputFileName} was not created");
                        return false;
                    }
                    
                    try
                    {
                        using (FileStream fs = File.OpenRead(outputFileName))
                        {
                            Utils.DeepLogWrite($"WriteWave: Successfully verified file {outputFileName} exists and is readable. Size: {fs.Length} bytes");
                        }
                    }
                    catch (Exception ex)
                    {
                        Utils.DeepLogWrite($"WriteWave ERROR: Cannot read created file {outputFileName}. " + ex.Message);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.DeepLogWrite($"WriteWave ERROR: " + ex.Message + "\nStack: " + ex.StackTrace);
                Utils.LogWrite(LogEventType.Error, "ZeroTailWriter: Couldn't write file " + Path.GetFileName(outputFileName) + ex.ToString());
                Utils.SetMark("ZeroTailWriter #2!", true);
                return false;
            }
            finally
            {
                if (sourceReader != null)
                {
                    sourceReader.Close();
                }
                if (outputWriter != null)
                {
                    outputWriter.Close();
                }
            }

            return ret;
        }

        /// <summary>
        /// Writer using BASS library to decode encoded(compressed) audio sources regardless
        /// their "limits". The resulting file is typical WAVE, limited to any WAVE limits, e.g. 2GBs of data.
        /// Also, this function computes the ZeroTail before it starts writting.
        /// </summary>
        /// <returns></returns>
        private bool WriteBass()
        {
            BinaryWriter outputWriter = null;
            DateTime startTime = DateTime.Now;
            int handle = 0;
            long length = 0;
            bool unInitBASS = false;
            int device = 0;
            bass.BASS_CHANNELINFO info = new bass.BASS_CHANNELINFO();

            // BASS_Init succeeding means this call initialized BASS, so unInitBASS makes the
            // finally block call BASS_Free. When BASS_Init returns false, the method carries on
            // and leaves BASS initialized as it found it.
            if (bass.BASS_Init(device, 44100, 0, IntPtr.Zero, IntPtr.Zero))
            {
                unInitBASS = true;
                int err = bass.BASS_ErrorGetCode();
                if (err != bass.BASS_OK)
                {
                    return false;
                }
            }

            try
            {
                IntPtr pathPtr = SoundPlayer.Instance.GetIntPtrForPath(sourceFileName);
                handle = bass.BASS_StreamCreateFile(false, pathPtr, 0L, 0L, bass.BASS_STREAM_DECODE);
                Marshal.FreeHGlobal(pathPtr);
                if (handle == 0)
                {
                    return false;
                }

                if (!bass.BASS_ChannelGetInfo(handle, ref info))
                {
                    return false;
                }

                // Expected decoded length in bytes; a negative value is written to the header as
                // 0, and then neither samples nor silence are copied.
                length = bass.BASS_ChannelGetLength(handle, bass.BASS_POS_BYTE);

                outputWriter = new BinaryWriter(File.Open(outputFileName, FileMode.Create));

                BextChunk bextChunk = new BextChunk();
                bextChunk.Description = Path.GetFileNameWithoutExtension(outputFileName);

                long dataLength = (long)length;
                WAVHDR wavHeader = Utils.WaveHeaderFill_OSX(info, dataLength >= 0 ? (long)dataLength : 0);
                
                int fileAlignment = (int)((wavHeader.wBlockAlign % 2) != 0 ? (wavHeader.wBlockAlign + 1) : wavHeader.wBlockAlign);
                bextChunk.aligment = (int)fileAlignment;
                bextChunk.Align(0);
                Utils.WaveHeaderdWrite(outputWriter, wavHeader);
                bextChunk.Save(outputWriter);
                int bextSize = bextChunk.len + 8; // 8 is the size of the signatura + len
                wavHeader.len += (uint)(bextChunk.len + 8); // data is extended with bextChunk

                int dataHeaderPosition = Utils.DataHeaderdWrite(outputWriter, wavHeader);
                int lenData;
                byte[] data = new byte[20000];
                uint realDataLength = 0;
                if (dataLength > 0)
                {
                    bass.BASS_ChannelSetPosition(handle, 0L, bass.BASS_POS_BYTE);
                    IntPtr ptrData = Marshal.AllocHGlobal(data.Length);
                    try
                    {
                    // Decodes in 20000-byte blocks until BASS_ChannelGetData returns -1 or the
                    // expected length is reached, trimming the last block to it. With 50000 bytes
                    // expected and three full 20000-byte blocks returned, two whole blocks are
                    // written and the third is cut to the 10000 bytes still expected.
                    while ((lenData = bass.BASS_ChannelGetData(handle, ptrData, 20000)) != -1)
                    {
                        Marshal.Copy(ptrData, data, 0, lenData);
                        if (dataLength < lenData)
                        {
                            outputWriter.Write(data, 0, (int)dataLength);
                            realDataLength += Convert.ToUInt32(dataLength);
                            break;
                        }
                        else
                        {
                            outputWriter.Write(data, 0, lenData);
                            realDataLength += Convert.ToUInt32(lenData);
                            dataLength -= lenData;
                        }
                    }
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(ptrData);
                    }

                    // write zero data
                    int bitsPerSample = wavHeader.wBitsPerSample;
                    // Silence is sized from the decoded sample format the header gives, not from origres.
                    uint zeroLength = (uint)((info.chans * info.freq * bitsPerSample / 8) * zeroTime + 0.5);
                    
                    // Debug logging
                    Utils.DeepLogWrite($"WriteBass: Adding {zeroTime} seconds of silence. " +
                                     $"chans={info.chans}, freq={info.freq}, bits={bitsPerSample}, zeroLength={zeroLength}");
                    
                    // The silence is made even, as in WriteAiff, and is added to realDataLength so
                    // the data size covers it.
                    if (zeroLength % 2 > 0)
                    {
                        zeroLength += 1;
                    }

                    byte[] datz = new byte[(int)zeroLength];
                    for (int i = 0; i < datz.Length; i++)
                    {
                        datz[i] = 0;
                    }
                    outputWriter.Write(datz, 0, (int)zeroLength);
                    realDataLength += zeroLength;
                }
                int fileCBalign = wavHeader.cbSize;
                if (fileCBalign > 0)
                {
                    fileCBalign += 2;
                }
                // Same RIFF size formula as WriteWave, with the bext chunk as the only extra
                // chunk.
                Utils.WaveDataHeaderLengthdWrite(outputWriter, (uint)(((realDataLength + 44 - 8) + bextSize + fileCBalign)), realDataLength, dataHeaderPosition);

                outputWriter.Close();
                outputWriter = null;

                return true;
            }
            catch (Exception)
            {
                if (outputWriter != null)
                {
                    outputWriter.Close();
                }
                return false;
            }
            finally
            {
                if (outputWriter != null)
                {
                    outputWriter.Close();
                }
                if (handle != 0)
                {
                    bass.BASS_StreamFree(handle);
                }
                if (unInitBASS)
                {
                    bass.BASS_Free();
                    Utils.DeepLogWrite("WriteBass: Released BASS resources");
                }
            }
        }

        /// <summary>
        /// Throws ArgumentNullException for null paths or a duration of zero or less. It returns
        /// false for a missing input file, a missing or unwritable output directory, a failed
        /// writer, or a final file that cannot be found or read.
        /// </summary>
        public bool Write(String input, String output, double zeroSeconds)
        {
            if (input == null)
            {
                throw new ArgumentNullException("input");
            }

            if (output == null)
            {
                throw new ArgumentNullException("output");
            }

            if (zeroSeconds <= 0)
            {
                throw new ArgumentNullException("zeroSeconds");
            }

            // Sanitize output filename - remove any double extensions that may have been added
            String sanitizedOutput = output;
            // Only a doubled ".wav.wav" ending is changed, ignoring case: "take.wav.wav" becomes
            // "take.wav".
            if (sanitizedOutput.EndsWith(".wav.wav", StringComparison.OrdinalIgnoreCase))
            {
                // Remove the duplicate .wav extension
                sanitizedOutput = sanitizedOutput.Substring(0, sanitizedOutput.Length - 4);
                Utils.DeepLogWrite($"Write: Cleaned double extension from output filename: {sanitizedOutput}");
            }
            
            // Verify input file exists
            if (!File.Exists(input))
            {
                Utils.DeepLogWrite($"Write ERROR: Input file {input} does not exist");
                return false;
            }
            
            // Verify output directory exists and is writable
            try
            {
                string outputDir = Path.GetDirectoryName(sanitizedOutput);
                // A bare file name has no directory part, so the current directory is checked
                // instead.
                if (string.IsNullOrEmpty(outputDir))
                {
                    outputDir = Directory.GetCurrentDirectory();
                }
                if (!Directory.Exists(outputDir))
                {
                    Utils.DeepLogWrite($"Write ERROR: Output directory {outputDir} does not exist");
                    return false;
                }
                
                // Test if we can write to this directory
                string testFile = Path.Combine(outputDir, "test.tmp");
                try
                {
                    // File.WriteAllText replaces any existing test.tmp in that directory, and the
                    // file is deleted right after.
                    File.WriteAllText(testFile, "test");
                    File.Delete(testFile);
                }
                catch (Exception ex)
                {
                    Utils.DeepLogWrite($"Write ERROR: Cannot write to output directory {outputDir}. " + ex.Message);
                    return false;
                }
            }
            catch (Exception ex)
            {
                Utils.DeepLogWrite($"Write ERROR: Directory access error. " + ex.Message);
                return false;
            }

            Utils.DeepLogWrite($"Write: Processing file {input} with {zeroSeconds} seconds of silence");

            // Fields are reset before the new values are stored, because every writer reads its
            // paths and duration from them.
            Clear();
            sourceFileName = input;
            outputFileName = sanitizedOutput; // Use sanitized filename
            zeroTime = zeroSeconds;
            // WAVE is checked before AIFF, and anything recognized as neither is decoded through
            // BASS.
            if (Utils.isWaveFile(sourceFileName))
            {
                sourceType = ZeroTailWriterSource.WAVE;
            }
            else if (Utils.isAiffFile(sourceFileName))
            {
                sourceType = ZeroTailWriterSource.AIFF;
            }
            else
            {
                sourceType = ZeroTailWriterSource.ENCODED;
            }
            
            bool result = false;
            switch (sourceType)
            {
                case ZeroTailWriterSource.AIFF:
                    result = WriteAiff();
                    break;
                case ZeroTailWriterSource.WAVE:
                    result = WriteWave();
                    break;
                case ZeroTailWriterSource.ENCODED:
                    result = WriteBass();
                    break;
            }
            
            // Verify the output was successfully created
            if (result)
            {
                if (!File.Exists(outputFileName))
                {
                    Utils.DeepLogWrite($"Write ERROR: Final file {outputFileName} does not exist after write operation");
                    return false;
                }
                
                try
                {
                    FileInfo outputFile = new FileInfo(outputFileName);
                    Utils.DeepLogWrite($"Write: Successfully created file {outputFileName}. Size: {outputFile.Length} bytes");
                }
                catch (Exception ex)
                {
                    Utils.DeepLogWrite($"Write ERROR: Cannot access final file {outputFileName}. " + ex.Message);
                    return false;
                }
            }
            else
            {
                Utils.DeepLogWrite($"Write ERROR: Write operation failed for {outputFileName}");
            }
            
            return result;
        }

        /// <summary>
        /// Close only resets fields; each writer closes its own files and BASS handles before
        /// returning.
        /// </summary>
        void IDisposable.Dispose()
        {
            Close();
        }
    }
}

/*
 * Copies non-standard chunks from a source WAV into an output WAV, placing them just before the
 * output's data chunk. The constructor does all the work: it reads the source chunk list, drops
 * the fmt, data, bext, list, ixml, id3, cue and smpl chunks, keeps sndm, nmix and any others only
 * when the matching transfer option is on, and then calls WriteChunksWithTempFile. That method
 * rebuilds the output through a temporary file, recomputes the RIFF and data sizes, and replaces
 * the output by deleting it and moving the temp file into its place.
 */
using elvezo.Helper;
using elvezo.Models;
using System;
using System.Collections.Generic;
using System.IO;

namespace elvezo.Chunks.Writers
{
    /// <summary>
    /// Keeps only the selected chunk list; all reading and writing finishes inside the constructor.
    /// </summary>
    class OtherChunkWriter : IDisposable
    {
        /// <summary>
        /// Chunks selected from the source; stays null when the output is not a WAV file.
        /// </summary>
        private List<Chunk> chunkList;
        const int READ_SIZE = 4096;
        private string className = "OtherChunkWriter";

        /// <summary>
        /// Constructor with writing of existing other chunks from source 
        /// to openned file, the chunks are written before the data chunk of wave file
        /// </summary>
        /// <param name="sourceFile">source file</param>
        /// <param name="outputFile">file to write the chunks</param>
        public OtherChunkWriter(string sourceFile, string outputFile)
        {
            // write only wav files
            if (!Utils.isWaveFile(outputFile))
            {
                // A non-WAV output is left untouched and chunkList stays null.
                return;
            }

            chunkList = new List<Chunk>();
            List<Chunk> tmpList = new List<Chunk>();
            WaveStreamReader wavReader = null;
            int align = 2;

            // read source file and search the "other" chunks
            try
            {
                using (wavReader = new WaveStreamReader(sourceFile))
                {
                    // Only the chunk list and block alignment are taken from the source; its audio
                    // data is not copied.
                    tmpList = wavReader.chunkList;
                    WAVHDR wavHeader = Utils.WaveHeaderFill(wavReader);
                    align = (int)((wavHeader.wBlockAlign % 2 != 0) ? wavHeader.wBlockAlign + 1 : wavHeader.wBlockAlign);
                }

                foreach (var chunk in tmpList)
                {
                    // Signatures are lowercased, so matching ignores case; fmt, id3 and cue are
                    // four-character ids whose trailing space must be part of the comparison.
                    string signature = chunk.signature.ToLower();
                    
                    // Skip standard chunks
                    if (signature.CompareTo("fmt ") != 0 && signature.CompareTo("data") != 0 &&
                        signature.CompareTo("bext") != 0 && signature.CompareTo("list") != 0 &&
                        signature.CompareTo("ixml") != 0 && signature.CompareTo("id3 ") != 0 &&
                        signature.CompareTo("cue ") != 0 && signature.CompareTo("smpl") != 0)
                    {
                        // Handle special BWF chunks based on options
                        if (signature.CompareTo("sndm") == 0)
                        {
                            // sndm and nmix each have their own option; every other non-standard
                            // chunk depends on IsOtherTransfer.
                            if (elvezoOptions.Instance.MetadataUCSOption.IsSNDMTransfer)
                            {
                                Utils.DeepLogWrite(className + ": Adding SNDM chunk from source file");
                                chunkList.Add(chunk);
                            }
                        }
                        else if (signature.CompareTo("nmix") == 0)
                        {
                            if (elvezoOptions.Instance.MetadataUCSOption.IsNMIXTransfer)
                            {
                                Utils.DeepLogWrite(className + ": Adding NMIX chunk from source file");
                                chunkList.Add(chunk);
                            }
                        }
                        else 
                        {
                            // For other chunks, check if other transfer is enabled
                            if (elvezoOptions.Instance.MetadataUCSOption.IsOtherTransfer)
                            {
                                Utils.DeepLogWrite(className + ": Adding '" + chunk.signature + "' chunk from source file");
                                chunkList.Add(chunk);
                            }
                        }
                    }
                }

                // With nothing selected the output file is not rewritten at all.
                if (chunkList.Count < 1)
                {
                    Utils.DeepLogWrite(className + ": No 'other' chunks to write");
                    return;
                }

                Utils.DeepLogWrite(className + $": Writing {chunkList.Count} 'other' chunks to output file");

                // Write the chunks to the output file using temporary file approach
                WriteChunksWithTempFile(outputFile, align);
            }
            catch (Exception e)
            {
                // Errors from reading the source are logged here; errors while writing are caught
                // inside WriteChunksWithTempFile itself.
                Utils.LogWrite(LogEventType.Error, className + ": Other chunks writing error for " + Path.GetFileName(outputFile) + "\n" + e.ToString());
                return;
            }
        }

        /// <summary>
        /// Writes chunks using temporary file approach
        /// </summary>
        private void WriteChunksWithTempFile(string outputFile, int alignment)
        {
            BinaryWriter writer = null;
            WaveStreamReader wavReader = null;
            // The rebuilt file goes to a temporary .wav and is swapped in only after it is
            // complete.
            string fileName = Path.ChangeExtension(Utils.GetTempFileName(), ".wav");

            try
            {
                // Remove readonly attribute if necessary
                FileInfo fileInfo = new FileInfo(outputFile);
                // Cleared first because the output is later deleted and replaced.
                if (fileInfo.IsReadOnly)
                    fileInfo.IsReadOnly = false;

                using (writer = new BinaryWriter(File.Open(fileName, FileMode.Create)))
                {
                    using (wavReader = new WaveStreamReader(outputFile))
                    {
                        WAVHDR wavHeader = Utils.WaveHeaderFill(wavReader);
                        // Alignment comes from the output's own header, e.g. block align 3 becomes
                        // 4.
                        int align = (int)((wavHeader.wBlockAlign % 2 != 0) ? wavHeader.wBlockAlign + 1 : wavHeader.wBlockAlign);

                        // Prepare other chunks for writing
                        foreach (var chunk in chunkList)
                        {
                            // Each selected chunk takes the output's alignment before any of them
                            // is saved.
                            chunk.aligment = align;
                            chunk.Align(align);
                        }

                        // The fmt chunk is skipped in the loop below, since the format comes from
                        // wavHeader written here.
                        Utils.WaveHeaderdWrite(writer, wavHeader);
                        int dataHeaderSize = 0, otherHeaderSize = 0;
                        uint dataSize = 0;

                        foreach (var chunk in wavReader.chunkList)
                        {
                            if (chunk.signature.ToLower().CompareTo("fmt ") == 0)
                                continue;

                            if (chunk.signature.ToLower().CompareTo("data") == 0)
                            {
                                // Write other chunks BEFORE data chunk
                                Utils.DeepLogWrite(className + ": Writing 'other' chunks BEFORE data chunk");
                                // Selected chunks are saved immediately ahead of the data header,
                                // so they are written only if the output has a data chunk.
                                foreach (var otherChunk in chunkList)
                                {
                                    otherChunk.Save(writer);
                                    // Each adds its 8-byte id and size plus len to
                                    // otherHeaderSize, which sums everything written outside the
                                    // header and data.
                                    otherHeaderSize += otherChunk.len + 8;
                                    Utils.DeepLogWrite(className + $": Wrote '{otherChunk.signature}' chunk, size={otherChunk.len}");
                                }
                                
                                // Now write the data chunk
                                dataHeaderSize = Utils.DataHeaderdWrite(writer, wavHeader);
                                int numBytesRead;
                                byte[] buffer = new byte[READ_SIZE];

                                // read data bytes from source file
                                while ((numBytesRead = wavReader.Read(buffer, 0, READ_SIZE)) > 0)
                                {
                                    writer.Write(buffer, 0, numBytesRead);
                                    dataSize += Convert.ToUInt32(numBytesRead);
                                }

                                // Handle odd alignment: the pad byte counts in the RIFF size,
                                // not in the data chunk's size
                                if ((dataSize % 2) != 0)
                                {
                                    byte zero = 0;
                                    writer.Write(zero);
                                    otherHeaderSize++;
                                }
                                Utils.DeepLogWrite(className + $": Wrote data chunk, size={dataSize}");
                            }
                            else
                            {
                                // Write existing chunks
                                chunk.Align(align);
                                // Chunks already in the output keep their order and are re-aligned
                                // and counted like the new ones.
                                chunk.Save(writer);
                                otherHeaderSize += chunk.len + 8;
                            }
                        }

                        // Update RIFF header
                        int extraParamSize = wavHeader.cbSize;
                        if (extraParamSize > 0)
                            extraParamSize += 2;

                        // RIFF size is data plus 36 header bytes plus chunks and pad plus extra
                        // format bytes, e.g. 2,001 data bytes, a 1-byte pad, one 100-byte chunk
                        // (108 with header) and cbSize 22 (24) give 2,001+36+109+24 = 2,170.
                        Utils.WaveDataHeaderLengthdWrite(writer, (uint)(dataSize + 44 - 8 + otherHeaderSize + extraParamSize),
                            dataSize, dataHeaderSize);
                        Utils.DeepLogWrite(className + $": Updated RIFF header, total file size={dataSize + 44 - 8 + otherHeaderSize + extraParamSize + 8}");
                    }

                    // Closed and nulled before the move so the temp file is no longer held open
                    // and finally does not close it again.
                    writer.Close();
                    writer = null;
                }

                // Replace original file with temporary file
                File.Delete(outputFile);
                // File.Move with two arguments will not overwrite an existing file, which is why
                // the output is deleted just before.
                File.Move(fileName, outputFile);
                Utils.DeepLogWrite(className + ": Successfully replaced output file with updated version");
            }
            catch (Exception e)
            {
                // Failures are only logged; the constructor returns normally either way.
                Utils.LogWrite(LogEventType.Error, className + ": Couldn't write 'other' chunks to file " + Path.GetFileName(outputFile) + "\n" + e.ToString());
            }
            finally
            {
                if (wavReader != null)
                    wavReader.Close();

                if (writer != null)
                    writer.Close();

                // The temp file is kept when the original is already gone (the move failed).
                if (File.Exists(fileName) && File.Exists(outputFile))
                {
                    try
                    {
                        File.Delete(fileName);
                    }
                    catch (Exception e)
                    {
                        Utils.LogWrite(LogEventType.Error, className + ": Couldn't delete temp file " + fileName + "\n" + e.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Nothing to release: the work finishes inside the constructor.
        /// </summary>
        void IDisposable.Dispose() { }
    }
}

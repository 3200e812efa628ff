/*
 * Copies chunks of every type except fmt, data, bext, LIST, iXML, ID3, cue and smpl from a source
 * WAV into an output WAV, each type gated by an option. The constructor does all the work. It
 * reads the source, keeps the allowed chunks in chunkList and passes them to
 * WriteChunksWithTempFile. That method rebuilds the output in a temporary file, with those chunks
 * placed just before the data chunk, and then swaps the result in. Failures are logged as warnings
 * and do not reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using elvezo.Models;
using elvezo.ViewModels;
using elvezo.Helper;
using elvezo.Database.Domain.Entities;


namespace elvezo.Chunks.Writers
{
    class OtherChunkWriter : IDisposable
    {
        /// <summary>
        /// Список всех чанков в файле
        /// </summary>
        private List<Chunk> chunkList;

        /// <summary>
        /// Buffer size, in bytes, for each read while copying the data payload.
        /// </summary>
        private const int READ_SIZE = 4096 * 1;

        private string className = "OtherChunkWriter";

        public OtherChunkWriter(string sourceFile, string outputFile)
        {
            // For a non-WAV output nothing is read or written, and chunkList stays null.
            if (!Utils.isWaveFile(outputFile))
                return;

            chunkList = new List<Chunk>();

            // Читаем чанки из исходного файла
            List<Chunk> listIn = new List<Chunk>();

            WaveStreamReader wsr = null;

            int alignment = 2;

            // Читаем чанки из исходного файла
            try
            {
                using (wsr = new WaveStreamReader(sourceFile))
                {
                    // The chunk objects are kept after the reader closes and saved later into the
                    // output.
                    listIn = wsr.chunkList;
                    var wav = Utils.WaveHeaderFill(wsr);
                    // The source block alignment is rounded up to even, e.g. 3 becomes 4 while 4
                    // stays 4.
                    alignment = (int)((wav.wBlockAlign % 2 != 0) ? wav.wBlockAlign + 1 : wav.wBlockAlign);
                }

                foreach (var chunk in listIn)
                {
                    string s = chunk.signature.ToLower();
                    // Signatures are compared lower-cased, so LIST and list are both excluded; the
                    // four-character ids include their trailing spaces.
                    if (s.CompareTo("fmt ") != 0 && s.CompareTo("data") != 0 && 
                        s.CompareTo("bext") != 0 && s.CompareTo("list") != 0 && 
                        s.CompareTo("ixml") != 0 && s.CompareTo("id3 ") != 0 && 
                        s.CompareTo("cue ") != 0 && s.CompareTo("smpl") != 0)
                    {
                        // Проверяем настройки для отдельных чанков 
                        if (s.CompareTo("sndm") == 0)
                        {
                            // SNDM and NMIX each have their own option; every other remaining type
                            // shares one option.
                            if (elvezoOptions.Instance.MetadataUCSOption.IsSNDMTransfer)
                            {
                                Helper.Utils.DeepLogWrite($"{className}: Adding SNDM chunk from source file");
                                chunkList.Add(chunk);
                            }
                        }
                        else if (s.CompareTo("nmix") == 0)
                        {
                            if (elvezoOptions.Instance.MetadataUCSOption.IsNMIXTransfer)
                            {
                                Helper.Utils.DeepLogWrite($"{className}: Adding NMIX chunk from source file");
                                chunkList.Add(chunk);
                            }
                        }
                        else
                        {
                            if (elvezoOptions.Instance.MetadataUCSOption.IsOtherTransfer)
                            {
                                Helper.Utils.DeepLogWrite($"{className}: Adding '{chunk.signature}' chunk from source file");
                                chunkList.Add(chunk);
                            }
                        }
                    }
                }

                // Все чанки считаны, пишем их в выходной файл
                if (chunkList.Count < 1)
                {
                    // With nothing selected the output file is not touched.
                    Helper.Utils.DeepLogWrite($"{className}: No 'other' chunks to write");
                    return;
                }
                
                Helper.Utils.DeepLogWrite($"{className}: Writing {chunkList.Count} 'other' chunks to output file");

                WriteChunksWithTempFile(outputFile, alignment);

            }
            catch (Exception e)
            {
                // Errors are logged as a warning and the constructor ends normally, so callers get
                // no failure signal.
                Helper.Utils.LogWrite(Helper.LogEventType.WARNING, 
                                $"{className}: Other chunks writing error for {Path.GetFileName(outputFile)}\n{e.ToString()}");
                return;
            }
        }

        /// <summary>
        /// Переписывает WAV файл с добавлением chunks в правильной позиции относительно data chunk
        /// </summary>
        private void WriteChunksWithTempFile(string outputFile, int alignment)
        {

            BinaryWriter binaryWriter = null;
            WaveStreamReader wsr = null;
            string tempFile = Path.ChangeExtension(Helper.Utils.GetTempFileName(), ".wav");

            try
            {

                // Проверяем, нужно ли изменить аттрибуты файла. Если файл существует и закрыт для записи
                var fi = new FileInfo(outputFile);
                // The output is deleted and replaced later, which requires it to be writable.
                if (fi.IsReadOnly)
                {
                    fi.IsReadOnly = false;
                }


                using (binaryWriter = new BinaryWriter(File.Open(tempFile, FileMode.Create)))
                {

                    using (wsr = new WaveStreamReader(outputFile))
                    {
                        // Читаем заголовок WAV файла
                        var wav = Utils.WaveHeaderFill(wsr);
                        // The alignment comes from the output's own header, and every selected
                        // chunk is re-padded to it before writing.
                        int outputAlignment = (int)((wav.wBlockAlign % 2 != 0) ? wav.wBlockAlign + 1 : wav.wBlockAlign);

                        // Устанавливаем правильное выравнивание для всех chunks
                        foreach (var chunk in chunkList)
                        {
                            chunk.aligment = outputAlignment;
                            chunk.Align(outputAlignment);
                        }

                        // The written header includes the fmt data, so the output's fmt chunk is
                        // skipped below.
                        Utils.WaveHeaderdWrite(binaryWriter, wav);

                        int dataPos = 0;
                        int chunkLength = 0;
                        uint dataLength = 0;

                        // Проходим по chunks из исходного файла
                        foreach (var chunk in wsr.chunkList)
                        {
                            string chunkId = chunk.signature.ToLower();

                            // WavHeader пишем сами (уже записан)
                            if (chunkId.CompareTo("fmt ") == 0)
                            {
                                continue;
                            }

                            // ПЕРЕД data chunk записываем новые chunks
                            if (chunkId.CompareTo("data") == 0)
                            {
                                Helper.Utils.DeepLogWrite($"{className}: Writing 'other' chunks BEFORE data chunk");

                                // Пишем новые chunks перед data
                                foreach (var newChunk in chunkList)
                                {
                                    newChunk.Save(binaryWriter);
                                    chunkLength += newChunk.len + 8;
                                    Helper.Utils.DeepLogWrite($"{className}: Wrote '{newChunk.signature}' chunk, size={newChunk.len}");
                                }

                                // Теперь пишем data chunk
                                dataPos = Utils.DataHeaderdWrite(binaryWriter, wav);

                                // Писать данные из файла
                                int nRead;
                                byte[] m_Data = new byte[READ_SIZE];
                                while ((nRead = wsr.Read(m_Data, 0, READ_SIZE)) > 0)
                                {
                                    binaryWriter.Write(m_Data, 0, nRead);
                                    dataLength += (UInt32)Convert.ToUInt32(nRead);
                                }

                                // An odd-length data payload gets one zero pad byte, which is
                                // counted in chunkLength, not in dataLength.
                                if ((dataLength % 2) != 0)
                                {
                                    byte b = (byte)0;
                                    binaryWriter.Write(b);
                                    chunkLength++;
                                }

                                Helper.Utils.DeepLogWrite($"{className}: Wrote data chunk, size={dataLength}");
                                continue; // data chunk уже обработан
                            }

                            // Остальные chunks записываем как есть
                            chunk.Align(outputAlignment);
                            // Other chunks of the output are re-padded and kept in order, each
                            // adding its 8-byte header plus its length.
                            chunk.Save(binaryWriter);
                            chunkLength += chunk.len + 8;
                        }

                        // Обновляем заголовок файла
                        int cbSize = wav.cbSize;
                        if (cbSize > 0)
                        {
                            cbSize += 2;
                        }

                        // The RIFF size is the data length plus 36 fixed header bytes plus all
                        // other chunk bytes plus cbSize; e.g. dataLength 1001, chunkLength 101
                        // including the pad byte and cbSize 0 give 1138, and the log line adds 8
                        // for a 1146-byte file.
                        Utils.WaveDataHeaderLengthdWrite(binaryWriter,
                            (uint)(dataLength + 44 - 8 + chunkLength + cbSize),
                            dataLength, dataPos);

                        Helper.Utils.DeepLogWrite($"{className}: Updated RIFF header, total file size={dataLength + 44 - 8 + chunkLength + cbSize + 8}");
                    }

                    // The writer is closed and the reader released before the swap, so no handle
                    // blocks Delete or Move.
                    binaryWriter.Close();
                    binaryWriter = null;

                    // Копируем временный файл на место исходного
                    DateTime creation = File.GetCreationTime(outputFile);
                    // The creation time is carried over from the replaced file.
                    File.Delete(outputFile);
                    File.Move(tempFile, outputFile);
                    File.SetCreationTime(outputFile, creation);

                    Helper.Utils.DeepLogWrite($"{className}: Successfully replaced output file with updated version");
                }
            }
            catch (Exception e)
            {
                Helper.Utils.LogWrite(Helper.LogEventType.WARNING,
                    $"{className}: Couldn't write 'other' chunks to file {Path.GetFileName(outputFile)}\n{e.ToString()}");
                return;
            }
            finally
            {
                if (wsr != null)
                    wsr.Close();

                if (binaryWriter != null)
                    binaryWriter.Close();

                // After a successful move the temporary path no longer exists, so this cleanup
                // only acts after a failure, and keeps the file when the original is already gone.
                if (File.Exists(tempFile) && File.Exists(outputFile))
                {
                    try
                    {
                        File.Delete(tempFile);
                    }
                    catch (Exception e)
                    {
                        Helper.Utils.LogWrite(Helper.LogEventType.WARNING,
                            $"{className}: Couldn't delete temp file {tempFile}\n{e.ToString()}");
                    }
                }
            }
        }


        /// <summary>
        /// Nothing to release; streams live only inside WriteChunksWithTempFile.
        /// </summary>
        void IDisposable.Dispose()
        {
        }
    }
}

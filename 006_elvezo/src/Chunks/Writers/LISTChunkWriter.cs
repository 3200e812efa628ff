/*
 * Reads the LIST chunk whose text begins with INFO from WAV files, fills its fields from sound
 * records, and writes it back into the file. The two-argument constructor does a whole copy in one
 * step: it takes the INFO LIST chunk from the source, cuts the output after its last parsed chunk,
 * appends the chunk and patches the RIFF size at offset 4. The other path needs its calls in
 * order. Open loads the chunk and sets the open flag; SetLISTParameter, FillFromSound,
 * FillFromResults or setNewValue then change fields in the held chunk. Write rebuilds the file
 * through a temporary copy with that chunk placed last. The static column map links database
 * column names to field types for every setter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.IO;
using elvezo.Models;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using elvezo.Helper;
using elvezo.Database.Domain.Entities;

namespace elvezo.Chunks.Writers
{
    class LISTChunkWriter : IDisposable
    {
        /// <summary>
        /// Контейнер для чуна LIST
        /// </summary>
        private LISTChunk list;

        /// <summary>
        /// Контейнер для заголовка WAV файла
        /// </summary>
        private WAVHDR wav;

        /// <summary>
        /// Существует ли LIST Chunk в файле
        /// </summary>
        private bool exists;

        /// <summary>
        /// Список всех чанков в файле
        /// </summary>
        private List<Chunk> chunkList;


        /// <summary>
        /// Путь к файлу
        /// </summary>
        private string fName;

        /// <summary>
        /// Был ли открыт файл?
        /// </summary>
        private bool open;
        /// <summary>
        /// Prefix for log text and for the exception message in Open.
        /// </summary>
        private const string className = "LISTChunkWriter";


        /// <summary>
        /// Битовая маска полей просоединению к базе
        /// </summary>
        private UInt64 fields;

        /// <summary>
        /// Order number of chunk in chunk list
        /// </summary>
        private Int32 index;

        /// <summary>
        /// Buffer size, in bytes, for each read when Write copies the data payload.
        /// </summary>
        private const int READ_SIZE = 196608;

        /// <summary>
        /// Очищает класс 
        /// </summary>
        public void Clear()
        {
            // Resets the state that Open fills; fields and wav keep their values, so bits set in
            // the mask by earlier calls stay set.
            fName = "";
            this.list = null;
            this.index = 0;
            this.exists = false;
            this.open = false;
            // chunkList must already exist here, which is why the parameterless constructor
            // creates it before calling Clear.
            this.chunkList.Clear();
        }

        /// <summary>
        /// Конструктор класса без параметров
        /// </summary>
        public LISTChunkWriter()
        {
            chunkList = new List<Chunk>();
            this.Clear();
        }

        /// <summary>
        /// Конструктор класса
        /// </summary>
        /// <param name="sourceFile">Файл, из которого чунк считываем</param>
        /// <param name="outputFile">Файл, в который чунк записываем</param>
        public LISTChunkWriter(string sourceFile, string outputFile)
        {
            // When the output is not a WAV file the constructor returns at once and leaves every
            // field at its default, including a null chunk list.
            if (!Utils.isWaveFile(outputFile))
                return;

            chunkList = new List<Chunk>();

            try
            {
                using (WaveStreamReader wsr = new WaveStreamReader(sourceFile))
                {
                    // Each INFO LIST chunk found replaces the one before it, so with several the
                    // last one in the source is copied.
                    foreach (var chunk in wsr.chunkList)
                    {
                        if (chunk.signature.ToLower().CompareTo("list") == 0 && chunk.InnerText.StartsWith("INFO"))
                        {   
                            list = new LISTChunk(chunk);
                            exists = true;
                        }
                    }
                }

                // With no INFO LIST chunk in the source the output file is left untouched.
                if (!exists)
                    return;

                // The output's header gives the block alignment, and its chunk list gives the end
                // of its last chunk.
                using (WaveStreamReader wsr = new WaveStreamReader(outputFile))
                {
                    wav = Utils.WaveHeaderFill(wsr);
                    foreach (var chunk in wsr.chunkList)
                    {
                        chunkList.Add(chunk);
                    }
                }
            }
            catch (Exception)
            {
                // A read failure is only marked; the check below then stops the write if the chunk
                // or the output chunk list is missing.
                Utils.SetMark("LISTChunkWriter: LIST chunk reading error.");
            }

            if (list == null || chunkList.Count == 0)
                return;

            int count = chunkList.Count;
            // The new chunk goes right after the last parsed chunk: its position plus 8 header
            // bytes plus its length, e.g. a last chunk at 36 with length 1000 ends at 1044.
            Chunk lastChunk = chunkList[count - 1];
            int alignment = 2;
            // An odd block alignment is rounded up to the next even number, e.g. 3 becomes 4 while
            // 4 stays 4, which keeps chunks on even offsets.
            if (Utils.isWaveFile(outputFile))
                alignment = (int)((wav.wBlockAlign % 2 != 0) ? wav.wBlockAlign + 1 : wav.wBlockAlign);

            // AIFF stores the size field big-endian, so it is byte-swapped before writing; WAV
            // writes it as is.
            bool isAIFF = Utils.isAiffFile(outputFile);    
 
            FileStream fileStream = null;
            BinaryWriter binaryWriter = null;
            try
            {
                UInt64 fileLength = 0;
                UInt64 chunkStart = (UInt64)(lastChunk.position + 8 + lastChunk.len);
                using (fileStream = new FileStream(outputFile, 
                    FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                {

                    // Bytes past the end of the last parsed chunk are cut off, so the appended
                    // chunk directly follows it.
                    fileLength = (UInt64)fileStream.Seek(0, SeekOrigin.End);
                    if (chunkStart < fileLength)
                    {
                        fileStream.SetLength((long)chunkStart);
                    }

                    fileStream.Seek(0, SeekOrigin.End);
                    using (binaryWriter = new BinaryWriter(fileStream))
                    {
                        // The alignment must be set before Align and Save so the chunk is written
                        // with the output's padding.
                        list.aligment = alignment;
                        list.Align(0);
                        list.Save(binaryWriter);

                        fileLength = (UInt64)binaryWriter.Seek(0, SeekOrigin.End);

                        // Offset 4 holds the RIFF size, which counts everything after the first 8
                        // bytes, e.g. a file grown to 1244 bytes gets 1236.
                        binaryWriter.Seek(4, SeekOrigin.Begin);
                        if (isAIFF)
                        {
                            binaryWriter.Write(Endian.SwapUInt32((UInt32)(fileLength - 8)));
                        }
                        else
                        {
                            binaryWriter.Write((Int32)(fileLength - 8));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Utils.SetMark("LISTChunkWriter: LIST chunk writing error " + Path.GetFileName(outputFile));
            }
            finally
            {
                if (fileStream != null)
                    fileStream.Close();
                if (binaryWriter != null)
                    binaryWriter.Close();
            }
        }


        /// <summary>
        /// Проверяет, относится ли поле к списку разрешенных для INFO чанка
        /// </summary>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public static bool CheckFieldInList(string fieldName)
        {
            bool retVal = false;
            // Names are lower-cased and spaces become underscores, so "Track Title" matches
            // track_title; the accepted names are the same seventeen as the keys of
            // db2listcolumns.
            switch (fieldName.ToLower().Replace(" ", "_"))
            {
                case "artist":
                case "category":
                case "cd_title":
                case "comments":
                case "copyright":
                case "designer":
                case "genre":
                case "keywords":
                case "library":
                case "location":
                case "notes":
                case "manufacturer":
                case "original_date":
                case "originator":
                case "recordist":
                case "subcategory":
                case "track_title":
                    retVal = true;
                    break;

            }

            return retVal;

        }

        /// <summary>
        /// Открывает файл для чтения его обязательных полей
        /// </summary>
        /// <param name="fileName">Файл, котолрый открываем</param>
        /// <returns></returns>
        public bool Open(string fileName)
        {
            // Clear resets open, so every early return below leaves the writer unopened and the
            // setters refuse to work.
            this.Clear();
            if (!File.Exists(fileName))
            {
                return false;
            }

            fName = fileName;

            // Paths starting with http are refused even after File.Exists has passed.
            if (fName.StartsWith("http"))
            {
                return false;
            }

            if (!Utils.isWaveFile(fName))
            {
                return false;
            }

            Int32 i = 0;

            // A fresh empty chunk is held even when the file has no INFO LIST chunk, so fields can
            // still be set and written later.
            list = new LISTChunk();
            /*
             * Если WAVE файл, то ищем в нем чанки
             */
            if (Utils.isWaveFile(fName))
            {
                int count;
                WaveStreamReader wsr = null;
                try
                {
                    using (wsr = new WaveStreamReader(fName))
                    {
                        count = wsr.chunkList.Count;
                        this.wav = Utils.WaveHeaderFill(wsr);
                        foreach (Chunk chunk in wsr.chunkList)
                        {
                            
                            // index records the position of the matching chunk in chunkList; a
                            // later match overwrites both it and the held chunk.
                            if (chunk.signature.ToLower().CompareTo("list") == 0 && chunk.InnerText.StartsWith("INFO"))
                            {   
                                list = new LISTChunk(chunk);
                                index = i;
                                exists = true;
                            }
                            else
                                if (chunk.signature.ToLower().CompareTo("data") == 0)
                                    chunk.len = (int)wsr.Length;

                            chunkList.Add(chunk);
                            i++; // Подсчитываем чанки

                        }
                        // A file with one chunk or none is refused, and open stays false.
                        if (count <= 1)
                        {
                            return false;
                        }
                    }
                }
                catch (Exception e)
                {
                    // Read errors are logged in full and marked, and open stays false.
                    Helper.Utils.LogWrite(Helper.LogEventType.ERROR, "LISTChunkWriter LIST: Read Error #2: " + e.ToString());
                    Utils.SetMark("LIST: Read Error #2");
                    return false;
                }
                finally
                {
                    if(wsr!=null) wsr.Close();
                }
            }
            else
                throw new Exception(className + String.Format(".Open() implemented for WAV files only!\r\n{0}", this.fName));

            /*
             * Теперь ищем поля из списка "собственных" и запомиаем битовую маску
             */
            if (exists)
            {
                // Each non-empty field in the loaded chunk sets its bit in the mask, e.g. only
                // Artist and Genre filled gives LTArtist | LTGenre.
                if (list.Artist != string.Empty)
                    fields|=(UInt64)LISTParameterType.LTArtist;
                if (list.Category != string.Empty)
                    fields|=(UInt64)LISTParameterType.LTCategory;
                if (list.CD_Title != string.Empty)
                    fields|=(UInt64)LISTParameterType.LTCD_Title;
                if (list.Comments != string.Empty)
                    fields|=(UInt64)LISTParameterType.LTComments;
                if (list.Copyright != string.Empty)
                    fields|=(UInt64)LISTParameterType.LTCopyright;
                if (list.Designer != string.Empty)
                    fields|=(UInt64)LISTParameterType.LTDesigner;
                if (list.Genre != string.Empty)
                    fields|=(UInt64)LISTParameterType.LTGenre;
                if (list.Keywords != string.Empty)
                    fields|=(UInt64)LISTParameterType.LTKeywords;
                if (list.Library != string.Empty)
                    fields|=(UInt64)LISTParameterType.LTLibrary;
                if (list.Location != string.Empty)
                    fields|=(UInt64)LISTParameterType.LTLocation;
                if (list.Manufacturer != string.Empty)
                    fields|=(UInt64)LISTParameterType.LTManufacturer;
                if (list.Notes != string.Empty)
                    fields|=(UInt64)LISTParameterType.LTNotes;
                if (list.Original_Date != string.Empty)
                    fields|=(UInt64)LISTParameterType.LTOriginal_Date;
                if (list.Originator != string.Empty)
                    fields|=(UInt64)LISTParameterType.LTOriginator;
                if (list.Recordist != string.Empty)
                    fields|=(UInt64)LISTParameterType.LTRecordist;
                if (list.Sub_Category != string.Empty)
                    fields|=(UInt64)LISTParameterType.LTSub_Category;
                if (list.Track_Title != string.Empty)
                    fields|=(UInt64)LISTParameterType.LTTrack_Title;

            }
            // open is set only after a successful read; SetLISTParameter and Write both check it.
            open = true;
            return true; // Открыли хорошо
        }

        public static UInt64 GetLISTParameterType(string columnName)
        {
            // Names are normalised as in CheckFieldInList, e.g. "CD Title" gives LTCD_Title; an
            // unknown name returns NONE as a number.
            LISTParameterType parameter = LISTParameterType.NONE;

            string key = columnName.Replace(" ", "_").ToLower();
            if (!db2listcolumns.ContainsKey(key))
            {
                return (UInt64)parameter;
            }
            parameter = db2listcolumns[key];
            return (UInt64)parameter;

        }

        /// <summary>
        /// Устанавливает поля чанка LIST для последующей записи
        /// Предварительно нужно привязать их к колонам базы данных
        /// </summary>
        /// <param name="type">Тип поля</param>
        /// <param name="value">Значение поля</param>
        /// <returns></returns>
        public bool SetLISTParameter(LISTParameterType type, string value)
        {
            /*
             * Сначала проверяем, открыт ли файл.
             */
            if (!open)
            {
                // Without a successful Open nothing is set and false is returned, which makes the
                // Fill methods stop.
                Helper.Utils.LogWrite(Helper.LogEventType.ERROR, "LISTChunkWriter: try to set LIST INFO field for not opened file");
                return false;
            }

            // Types not listed, such as NONE, change nothing but still return true.
            switch (type)
            {
                case LISTParameterType.LTArtist:
                    list.Artist = value;
                    break;
                case LISTParameterType.LTCategory:
                    list.Category = value;
                    break;
                case LISTParameterType.LTCD_Title:
                    list.CD_Title = value;
                    break;
                case LISTParameterType.LTComments:
                    list.Comments = value;
                    break;
                case LISTParameterType.LTCopyright:
                    list.Copyright = value;
                    break;
                case LISTParameterType.LTDesigner:
                    list.Designer = value;
                    break;
                case LISTParameterType.LTGenre:
                    list.Genre = value;
                    break;
                case LISTParameterType.LTKeywords:
                    list.Keywords = value;
                    break;
                case LISTParameterType.LTLibrary:
                    list.Library = value;
                    break;
                case LISTParameterType.LTLocation:
                    list.Location = value;
                    break;
                case LISTParameterType.LTManufacturer:
                    list.Manufacturer = value;
                    break;
                case LISTParameterType.LTNotes:
                    list.Notes = value;
                    break;
                case LISTParameterType.LTOriginal_Date:
                    list.Original_Date = value;
                    break;
                case LISTParameterType.LTOriginator:
                    list.Originator = value;
                    break;
                case LISTParameterType.LTRecordist:
                    list.Recordist = value;
                    break;
                case LISTParameterType.LTSub_Category:
                    list.Sub_Category = value;
                    break;
                case LISTParameterType.LTTrack_Title:
                    list.Track_Title = value;
                    break;
            }

            return true;
        }


        /// <summary>
        /// Аргументом приходит запись звука из базы данных. 
        /// Заполняет собственный чунк данными из БД, если эти поля указаны в Preferences
        /// </summary>
        /// <param name="sound">запись звука из базы данных</param>
        /// <returns>Возвращает результат записи</returns>
        public bool FillFromSound(Sound sound)
        {
            // The flag only decides whether the originator value is overwritten after the loop.
            bool bFill = false; // Определяет, записывается ли что-либо в чанк
            // Every mapped column is written, and a null value stores an empty string, so fields
            // the record lacks are emptied in the chunk.
            foreach (var column in db2listcolumns.Keys)
            {
                string value;
                string col = column;

                value = (sound.GetValue(col) == null) ? "" : sound.GetValue(col).ToString();

                UInt64 _column = LISTChunkWriter.GetLISTParameterType(column);
                // Each column's bit is added to the mask whether or not its value is empty.
                fields |= _column;
                // Fails only when the file is not open; the first failure ends the fill and keeps
                // the fields set so far.
                if (!SetLISTParameter((LISTParameterType)_column, value))
                {
                    Helper.Utils.LogWrite(Helper.LogEventType.ERROR,
                        className + String.Format(": Couldn't set LIST parameter {0} for file", col),
                        Path.GetFileName(fName));
                    return false;
                }

                if (value != "")
                    bFill = true; // Определяем, нужно ли записывать чанк
            }

            // If any column had a value, the originator field gets a fixed string, replacing what
            // the originator column gave; with every column empty the originator keeps the empty
            // value from the loop.
            if (bFill)
            {
                if (!SetLISTParameter(LISTParameterType.LTOriginator, "ElveZo"))
                {
                    Helper.Utils.LogWrite(Helper.LogEventType.ERROR,
                        className + String.Format(": Couldn't set LIST parameter {0} for file", "originator"),
                        Path.GetFileName(fName));
                    return false;
                }
            }

            return true;

        }
        /// <summary>
        /// Аргументом прохождит id из таблицы come_sounds. 
        /// Заполняет собственный чунк данными из БД, если эти поля указаны в Preferences
        /// </summary>
        /// <param name="id">id записи из таблицы come_sounds</param>
        /// <returns>Возвращает результат записи</returns>
        public bool FillFromResults(Int64 id)
        {
            try
            {
                // Only selected sounds whose id matches are used; with no match nothing is set and
                // true is returned, and several matches are applied in list order.
                for (int i = 0; i < ResultsViewModel.Instance.SelectedSounds.Count; i++)
                {
                    var sound = ResultsViewModel.Instance.SelectedSounds[i];
                    if (sound.id == id)
                    {
                        bool bFill = false; // Определяет, записывается ли что-либо в чанк
                        foreach (var column in db2listcolumns.Keys)
                        {
                            string value;
                            string col = column;

                            value = (sound.GetValue(col) == null) ? "" : sound.GetValue(col).ToString();

                            UInt64 _column = LISTChunkWriter.GetLISTParameterType(column);
                            fields |= _column;
                            if (!SetLISTParameter((LISTParameterType)_column, value))
                            {
                                Utils.ShowInfoMessage(LogEventType.ERROR,
                                    className + String.Format(": Couldn't set LIST parameter {0} for file", col),
                                    Path.GetFileName(fName));
                                return false;
                            }

                            if (value != "")
                                bFill = true; // Определяем, нужно ли записывать чанк
                        }

                        if (bFill)
                        {
                            if (!SetLISTParameter(LISTParameterType.LTOriginator, "ElveZo"))
                            {
                                Utils.ShowInfoMessage(LogEventType.ERROR,
                                    className + String.Format(": Couldn't set LIST parameter {0} for file", "originator"),
                                    Path.GetFileName(fName));
                                return false;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from GetValue, is shown as a message and gives
                // false.
                Utils.ShowInfoMessage(LogEventType.ERROR,
                    className,
                    "Couldn't fill iXML from database for id = " + id.ToString() + " " + ex.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Из-за того, что чанков должно быть четное количество (выравнивание по два),
        /// мы считываем файл, все его чанки, пишем во временый файл, удаляем оригинальный, 
        /// и помещаем временый на его место.
        /// </summary>
        /// <returns></returns>
        public bool Write()
        {
            // A non-WAV path counts as success with nothing written; an unopened writer fails.
            if (!Utils.isWaveFile(fName))
                return true;

            if (!open)
                return false;

            /*
             * Сначала делаем файл (!!!) записываемым.
             */
            try
            {
                FileInfo fileInfo = new FileInfo(fName);
                // The original is deleted at the end, which requires it to be writable.
                if (fileInfo.IsReadOnly)
                {
                    fileInfo.IsReadOnly = false;
                }
            }
            catch (Exception e)
            {
                Helper.Utils.LogWrite(Helper.LogEventType.ERROR,
                    className + String.Format(": Couldn't set writable attribute for file {0}\n{1}", Path.GetFileName(fName), e.ToString()));
                return false;
            }

            bool isAIFF = Utils.isAiffFile(fName);

            BinaryWriter binaryWriter = null;
            // The new file is built at a temporary path and moved over the original only after the
            // build completes.
            String tempFile = System.IO.Path.ChangeExtension(Helper.Utils.GetTempFileName(), ".wav");

            DateTime now = DateTime.Now;

            Int32 dataPos = 0;
            Int32 chunkLength = 0;

            WaveStreamReader wsr = null;
            /*
             * Открываем бинарный Reader на запись. При исключении поймается в блоке try-catch
             */
            try
            {

                using (binaryWriter = new BinaryWriter(File.Open(tempFile, FileMode.Create)))
                {
                    using (wsr = new WaveStreamReader(fName))
                    {
                        // Нужно для того, чтобы сформировать байты выравнивания chunk-блоков.
                        if (list == null)
                            list = new LISTChunk();

                        // The header is read from the file again here, and its block alignment,
                        // rounded up to even, pads both the copied chunks and the LIST chunk.
                        WAVHDR wav = Utils.WaveHeaderFill(wsr);
                        int alignment = (int)((wav.wBlockAlign % 2 != 0) ? wav.wBlockAlign + 1 : wav.wBlockAlign);
                        list.aligment = alignment;
                        list.Align(0);

                        // The header written here contains the fmt data, which is why the source
                        // fmt chunk is skipped in the loop.
                        Utils.WaveHeaderdWrite(binaryWriter, wav);

                        uint dataLength = 0;
                        uint dataPad = 0;
                        foreach (var chunk in wsr.chunkList)
                        {
                            /*
                             * Чанк типа INFO в исходном файле пропускаем, т.к.
                             * будем писать его в конце
                             */
                            if (chunk.signature.ToLower().CompareTo("list") == 0 && chunk.InnerText.StartsWith("INFO"))
                            {
                                // The old INFO LIST chunk is dropped here and the held one is
                                // written after all others, so at most one INFO LIST chunk
                                // remains, at the end.
                                continue;
                            }
                            // WavHeader пишем сами (см. выше)
                            if (chunk.signature.ToLower().CompareTo("fmt ") == 0)
                            {
                                continue;
                            }
                            if (chunk.signature.ToLower().CompareTo("data") == 0)
                            {
                                /*
                                 * ЗАГОЛОВОК DATA:
                                 * ------------- 
                                 */
                                dataPos = Utils.DataHeaderdWrite(binaryWriter, wav);

                                /*
                                 * ПИСАТЬ ДАННЫЕ ИЗ ФАЙЛА
                                 * 
                                 */

                                int nRead;
                                byte[] m_Data = new byte[READ_SIZE];
                                // The payload is copied in blocks of READ_SIZE until the reader
                                // returns 0, and dataLength sums the bytes copied.
                                while ((nRead = wsr.Read(m_Data, 0, READ_SIZE)) > 0)
                                {
                                    binaryWriter.Write(m_Data, 0, nRead);
                                    dataLength += (UInt32)Convert.ToUInt32(nRead);
                                }
                                // An odd-length data payload gets one zero pad byte, which is
                                // counted in dataPad and not in dataLength.
                                if ((dataLength % 2) != 0)
                                {
                                    byte b = (byte)0;
                                    binaryWriter.Write(b);
                                    dataPad = 1;
                                }

                                continue;
                            }
                            /*
                             * ПИСАТЬ ОСТАЛЬНЫЕ ЧАНКИ
                             * 
                             */
                            chunk.Align(alignment);
                            // Every other chunk is padded to the alignment and copied in its
                            // source order; chunkLength adds its 8-byte header plus length, e.g. a
                            // 30-byte chunk adds 38.
                            chunk.Save(binaryWriter);
                            chunkLength += chunk.len + 8;

                        } //foreach()



                        /*
                         * Запись данных LIST чанка из класса в файл, если это было указано раньше.
                         */
                        if (list.Load())
                        {
                            // The LIST chunk is written only when Load returns true, and its size
                            // goes into chunkLength like the others.
                            list.Align(alignment);
                            list.Save(binaryWriter);
                            chunkLength += list.len + 8;
                        }
                        /*
                         * ОБНОВЛЯЕМ размер файла в wav-header'е
                         */
                        int cbSize = wav.cbSize; // Сгенерированный заголовок (8, 12 или 16 байтов) всегда имеет длину Fmt-чанка 16 (0x10)! Но при записи в файл возникает необходимость 
                        //                                Записать FMT-блок полностью, т.е. 18 или 20 байтов. Дополнительные 2 или 4 байта - это дополнительные параметры FMT-чанка
                        if (cbSize > 0)
                        {
                            cbSize += 2; // В файл будет писаться чанк FMT длиной 18 байтов + 2 paddding => FMT-чанк всегда получается четной длины.
                        }

                        // The RIFF size adds the padded data length, the fixed header bytes and
                        // the other chunks. For example, with dataLength 1001, dataPad 1,
                        // chunkLength 120 and cbSize 0 the size is 1002 + 36 + 120 = 1158.
                        Utils.WaveDataHeaderLengthdWrite(binaryWriter, (uint)(dataLength + dataPad + 44 - 8 + chunkLength + cbSize), dataLength, dataPos);

                    }

                    // The writer is closed here and the reader was released when its block ended,
                    // so no open handle blocks the Delete or Move below.
                    binaryWriter.Close();
                    binaryWriter = null;
                    /*
                     * Копируем файл на место исходного, предварительно удалив его
                     */

                    DateTime creation = File.GetCreationTime(fName);
                    // The original's creation time is read before deleting it and set back on the
                    // moved file, so the swap keeps it.
                    File.Delete(fName);
                    File.Move(tempFile, fName);
                    File.SetCreationTime(fName, creation);
                } //using
            } /* try */
            catch (Exception e)
            {
                // Any failure logs a warning and returns false.
                Helper.Utils.LogWrite(Helper.LogEventType.WARNING, "LISTChunkWriter: Couldn't add LIST to file" + Path.GetFileName(fName) + "\n" + e.ToString());
                return false;
            }
            finally
            {
                if (wsr != null)
                    wsr.Close();

                if (binaryWriter != null)
                    binaryWriter.Close();
                /*
                 * 20.05.2017 Удаляем временный файл
                 */
                if (File.Exists(tempFile) && File.Exists(fName))
                {
                    // After a successful move the temporary path no longer exists, so this deletes
                    // it only after a failure, and keeps it when the original is gone.
                    try
                    {
                        File.Delete(tempFile);
                    }
                    catch (Exception e)
                    {
                        Helper.Utils.LogWrite(Helper.LogEventType.WARNING, "LISTChunkWriter: Couldn't delete temp. file " + tempFile + "\n" + e.ToString());
                        /*
                         * ПРИМЕЧАНИЕ: Что делать в этом случае? Пока ничего, только логгируем
                         */
                    }
                }
            }


            return true;
        }


        /** 
         * Устанавливает новое значение чанка по имени колонки в базе данных
         * @param {string} dbColumnName - имя колонки
         * @param {string} newValue - новое значение 
         */
        public bool setNewValue(string dbColumnName, string newValue)
        {
            try
            {
                // An empty value is rejected before the lookup, so a field cannot be emptied
                // through this method.
                if (newValue == string.Empty)
                    return false;

                // An unknown column maps to NONE, which sets nothing yet returns true for an open
                // file.
                UInt64 type = GetLISTParameterType(dbColumnName);
                // A file that is not open sets nothing and returns false here.
                if (!this.SetLISTParameter((LISTParameterType)type, newValue))
                    return false;
            }
            catch (Exception e)
            {
                Helper.Utils.LogWrite(Helper.LogEventType.ERROR,
                                String.Format("ID3ChunkWriter : Couldn't set new LIST value for file {0}\n{1}" 
                                    , Path.GetFileName(fName), e.ToString()));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Nothing to release: every stream is opened and closed within a single method.
        /// </summary>
        void IDisposable.Dispose()
        {
        }


        /// <summary>
        /// Хеш-массив, связывающий названия колонок из базы данных (ключ)
        /// с расшифровками c доп. полей Broadcast-формат в таблице come_sounds
        /// </summary>
        private static Dictionary<string, LISTParameterType> db2listcolumns = new Dictionary<string, LISTParameterType>
        {
            {"artist",LISTParameterType.LTArtist},
            {"category",LISTParameterType.LTCategory},
            {"cd_title",LISTParameterType.LTCD_Title},
            {"comments",LISTParameterType.LTComments},
            {"copyright",LISTParameterType.LTCopyright},
            {"designer",LISTParameterType.LTDesigner},
            {"genre",LISTParameterType.LTGenre},
            {"keywords",LISTParameterType.LTKeywords},
            {"library",LISTParameterType.LTLibrary},
            {"location",LISTParameterType.LTLocation},
            {"notes",LISTParameterType.LTNotes},
            {"manufacturer",LISTParameterType.LTManufacturer},
            {"original_date",LISTParameterType.LTOriginal_Date},
            {"originator",LISTParameterType.LTOriginator},
            {"recordist",LISTParameterType.LTRecordist},
            {"subcategory",LISTParameterType.LTSub_Category},
            {"track_title",LISTParameterType.LTTrack_Title}
        };
    }
}

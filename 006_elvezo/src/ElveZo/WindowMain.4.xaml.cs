/*
 * Runs the background import of audio files into the sample database, and handles opening,
 * creating and switching databases plus some editor, font and folder actions of the main window.
 * An import starts from a list of paths in an ImportResults. ImportWorker_ImportSoundFiles expands
 * folders into audio files, opens the database and BASS, then passes each file to ImportSoundFile,
 * which parses its tags, and to DBAddFile, which measures it with BASS and writes it through dbc
 * inside a shared transaction. Progress goes to the progress bar, and the completed handler writes
 * an HTML error report and shows a summary. The database dialogs verify the chosen file, move it
 * into the recently used list and point settings.strDatabase and the labels at it, while the
 * hot-swap combo box rewires clsGetConnection for local SQLite or server databases.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media.Animation;
using System.Data;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows.Threading;
using System.Data.Common;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Tags;
using ElveZo.Chunks;
using System.ComponentModel;

namespace ElveZo
{
    public partial class WindowMain : Window
    {
        /// <summary>
        /// Set to null by the completed handler, so btnImportCancel_Click can tell whether a cancel
        /// is meant for a running import or for the wave form build.
        /// </summary>
        public BackgroundWorker ImportWorker;
        public DataTable Files;
        /// <summary>
        /// Set by the cancel button when no import worker exists; it is the only cancel signal the
        /// wave form build gets from this button.
        /// </summary>
        private bool cancelBuildAllWaveForms;

        /// <summary>
        /// DoWork handler, run off the UI thread, so every control is reached through its
        /// Dispatcher. It returns its outcome in e.Result as an ImportResults whose code is the
        /// number of imported files on success, 0 when no audio file was found, or -2, -3 or -4 for
        /// a folder scan, database or BASS failure.
        /// </summary>
        public void ImportWorker_ImportSoundFiles(object sender, DoWorkEventArgs e)
        {
            // The argument carries the paths to import in ImportItems; the same object carries
            // code, total and errors back to the completed handler.
            ImportResults res = (ImportResults)e.Argument;
            // Matched exactly against the lower-cased extension. Any extension added here also
            // needs a branch in ImportSoundFile, or each such file ends with an "unsupported file
            // extension" error and is not imported.
            string[] extensions = new string[] { ".wav", ".mp3", ".ogg", ".aif", ".aiff", ".bwf", ".wma", ".wmv", ".m4a", ".mp4", ".aac", ".flac" };
            StringCollection allFiles = new StringCollection();
            var authoriziedPaths = new string[] {Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                                         Environment.GetFolderPath(Environment.SpecialFolder.MyMusic),
                                         Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                                         Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                         Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)};

            #region include user folders

            bool bAdd;
            bool bRemove;
            // A user folder that lies under one of the import items is added as an import item of
            // its own, unless it is already listed exactly. For example, importing "C:\Users" adds
            // the Documents, Music and Desktop folders found below it, so they are searched as
            // separate roots.
            foreach (var path in authoriziedPaths)
            {
                bAdd = false;
                bRemove = false;
                foreach (var importPath in res.ImportItems)
                {
                    // An exact match means the folder is already imported, so it must not be added
                    // a second time; the break also stops the prefix test for this folder.
                    if (path.CompareTo(importPath) == 0)
                    {
                        bRemove = true;
                        break;
                    }
                    if (path.StartsWith(importPath)) { bAdd = true; }
                }
                // The add happens after the inner loop ends, so ImportItems is not changed while
                // it is being enumerated.
                if (bAdd && !bRemove) { res.ImportItems.Add(path); }
            }
            #endregion
            // Get Files To Import
            lblImport.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (UpdateImportLabelDelegate)SetImportLabel, "Scanning Folder:");
            // Progress is reset to 0 while the scan runs, because the scan's length is not known.
            ImportWorker.ReportProgress(0);
            string dir; FindFiles ff;
            string ext;
            string f;
            // Each import item may be a folder, which is searched recursively, or a single file;
            // any other entry, such as a path that no longer exists, is skipped without an error.
            foreach (var file in res.ImportItems)
            {
                if (Directory.Exists(file))
                {
                    dir = file;
                    ff = new FindFiles(true);

                    using (ff)
                    {
                        ff.SearchProgress += new FindFiles.SearchDirHandler(SearchDirHandler);
                        try
                        {
                            if (ff.Search(dir, "*.*"))
                            {
                                foreach (var file2 in ff.Files)
                                {
                                    // File names that start with a dot are skipped, both here and
                                    // for single files below.
                                    if (!System.IO.Path.GetFileName(file2).StartsWith("."))
                                    {
                                        ext = System.IO.Path.GetExtension(file2).ToLower();

                                        foreach (var ext2 in extensions)
                                        {
                                            if (ext2.CompareTo(ext) == 0) { allFiles.Add(file2); break; }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any exception from the search aborts the whole import with code -2,
                            // even when other import items are still waiting; files collected so
                            // far are not imported.
                            ShowMessage(LogEventType.Error, "FindFiles.Search", file, ex.Message);
                            res.code = -2;
                            res.errors.Add("FindFiles.Search: " + file + "):\n" + ex.Message);
                            e.Result = res;
                            return;
                        }
                    }
                    // Skips the file test below, since a folder has been fully handled.
                    continue;
                }

                if (File.Exists(file) && !System.IO.Path.GetFileName(file).StartsWith("."))
                {
                    f = file;

                    ext = System.IO.Path.GetExtension(f).ToLower();
                    foreach (var ext2 in extensions)
                    {
                        if (ext2.CompareTo(ext) == 0) { allFiles.Add(f); break; }
                    }
                }
            }

            // The paths have been expanded into allFiles, so the item list is emptied and the same
            // ImportResults object goes back to the completed handler.
            res.ImportItems.Clear();
            // make the import visible
            grdImport.Dispatcher.Invoke(DispatcherPriority.Normal, new VisibleImportGridDelegate(VisibilityImportGrid), true);
            ImportWorker.ReportProgress(0);
            // Code 0 makes the completed handler report "No Audio files Found!".
            if (allFiles.Count == 0)
            {
                // no audio files found
                res.code = 0;
                res.errors.Add("FindFiles.Search: not found sound files");
                e.Result = res;
                return;
            }

            int nPos = 0, nCurrentCount = 0;
            lblImport.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (UpdateImportLabelDelegate)SetImportLabel, "Importing:");

            // The database is opened only after files were found; on failure it is closed again
            // and the import ends with code -3.
            if (!dbc.Open())
            {
                dbc.Close();
                allFiles.Clear();
                ShowMessage(LogEventType.Error, "Couldn't connect to database", WindowMain.settings.strDatabase, "Wrong format or file locked");
                // Importing failed (stopped)
                res.code = -3;
                res.errors.Add("Couldn't connect to database " + WindowMain.settings.strDatabase + ": Wrong format or file locked");
                e.Result = res;
                return;
            }

            // Stop sample player
            _SoundPlayer.Stop();

            // Device 0 is BASS's no-sound device, which is enough here because files are only
            // decoded to read their info and length.
            int nDevice = 0;
            // BASS_Init returns false on failure. A device that is already initialised is not an
            // error; any other code is reported as -4.
            if (!Bass.BASS_Init(nDevice, 44100, BASSInit.BASS_DEVICE_DEFAULT, IntPtr.Zero))
            {
                BASSError ErrCode = Bass.BASS_ErrorGetCode();
                if (ErrCode != BASSError.BASS_OK && ErrCode != BASSError.BASS_ERROR_ALREADY)
                {
                    dbc.Close();
                    allFiles.Clear();

                    // Importing failed (stopped)
                    res.code = -4;
                    res.errors.Add(string.Format("Couldn't init BASS (error = {0})", Bass.BASS_ErrorGetCode()));
                    e.Result = res;
                    return;
                }
            }

            string prevFolderPath = "";

            if (dbc.dbConnection == null)
            {
                dbc.dbConnection = clsGetConnection.GetConnection();
                return;
            }
            // One transaction covers the inserts; it is passed down through ImportSoundFile and
            // DBAddFile to dbc.AddFile.
            DbTransaction transaction = dbc.dbConnection.BeginTransaction();

            foreach (string f2 in allFiles)
            {
                // Cancellation is checked before each file. Breaking out still reaches the final
                // commit, so files imported before the cancel are kept.
                if (ImportWorker.CancellationPending)
                {
                    e.Cancel = true;
                    res.errors.Add("User cancel import");
                    break;
                }

                bool result = false;
                // A failure or exception for one file is logged and the loop goes on with the next
                // file; progress advances either way.
                try
                {
                    string folderPath = System.IO.Path.GetDirectoryName(f2);
                    string[] pathsArray = folderPath.Split(new char[] { '\\' });
                    // Only the last folder name is shown: "D:\Sounds\Drums" gives "Drums", while a
                    // path with a single segment such as "D:" gives an empty name.
                    string currentFolderPath = pathsArray.Length > 1 ? pathsArray[pathsArray.Length - 1] : "";
                    if (prevFolderPath.Length > 0)
                    {
                        if (prevFolderPath.ToLower().CompareTo(currentFolderPath.ToLower()) != 0)
                        {
                            prevFolderPath = "Importing - " + currentFolderPath;
                            lblImport.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (UpdateImportLabelDelegate)SetImportLabel, Utils.TruncatePath(System.IO.Path.GetFileName(prevFolderPath), 40));
                        }
                    }
                    else
                    {
                        prevFolderPath = "Importing - " + currentFolderPath;
                        lblImport.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (UpdateImportLabelDelegate)SetImportLabel, Utils.TruncatePath(System.IO.Path.GetFileName(prevFolderPath), 40));
                    }
                    // Errors for this file are appended to res.errors by ImportSoundFile and its
                    // callees.
                    result = ImportSoundFile(f2, res.errors, transaction);
                    if (result) { nCurrentCount++; }
                    else
                    {
                        Utils.LogWrite(LogEventType.Information, string.Format("Failed to import {0}", f2.ToString()));
                    }
                }
                catch (System.Exception ex)
                {
                    Utils.LogWrite(LogEventType.Information, ex.Message + " " + f2);
                }
                // Percent of files processed, counting the current one: for the 3rd of 8 files,
                // 100.0 * 3 / 8 = 37.5, which Math.Round turns into 38.
                ImportWorker.ReportProgress((int)Math.Round((100.0 * (nPos + 1) / allFiles.Count)));
                nPos++;
                // Once more than 100 files have been imported, the transaction is committed and a
                // new one started at each multiple of 100 (200, 300, ...), so the work is stored
                // in batches rather than in one large transaction.
                if (nCurrentCount > 100 && nCurrentCount % 100 == 0)
                {
                    transaction.Commit();
                    transaction.Dispose();
                    transaction = dbc.dbConnection.BeginTransaction();
                }
            }
            // Commits whatever remains after the last batch, including the files imported before a
            // cancel.
            transaction.Commit();
            transaction.Dispose();

            dbc.Close();
            allFiles.Clear();

            // Success
            res.code = nCurrentCount;
            res.total = nPos;
            e.Result = res;
        }

        /// <summary>
        /// BackgroundWorker raises ProgressChanged on the synchronization context that started it,
        /// so the progress bar can be set directly when the worker was started from the UI thread.
        /// </summary>
        private void ImportWorker_ProgressChangedEventHandler(object sender, ProgressChangedEventArgs e)
        {
            progressBar.Value = e.ProgressPercentage;
        }

        /// <summary>
        /// Runs when DoWork ends, whether it succeeded, failed, returned early or was cancelled.
        /// The import UI is hidden and ImportWorker is cleared first, so a later cancel click goes
        /// to the wave form build.
        /// </summary>
        public void ImportWorker_ImportSoundFilesCompleted(object sender, RunWorkerCompletedEventArgs e)
        {

            grdImport.Visibility = Visibility.Hidden;
            automaticUpdater.Visibility = Visibility.Hidden;
            this.Focus();
            ImportWorker = null;

            try
            {
                // Error is set when DoWork threw an exception that it did not catch itself.
                if (e.Error != null)
                {
                    ShowMessage(LogEventType.Error, "Error Importing", e.Error.ToString());
                    return;
                }


                // When DoWork set e.Cancel, reading Result throws InvalidOperationException, which
                // lands in the catch at the end and shows "Importing Cancelled!".
                ImportResults res = (ImportResults)e.Result;
                int nCount = res.code;
                int all = res.total;

                // Negative codes return without a further message here; the scan and database
                // failures were already reported inside DoWork.
                if (nCount < 0) { return; }		// fail
                if (nCount == 0) // nop
                {
                    res.Dispose();
                    ShowMessage(LogEventType.Information, "Importing", "No Audio files Found!");
                    return;
                }

                // success
                string strMessage = "";
                // Errors are collected even when files were imported, so this branch decides
                // between a warning with an error report and a plain success message.
                if (res.errors.Count > 0)
                {
                    // save errors in file
                    string fileName = System.IO.Path.ChangeExtension(System.IO.Path.GetTempFileName(), ".html");
                    try
                    {
                        using (StreamWriter wr = File.AppendText(fileName))
                        {
                            wr.WriteLine("<html>" + "\n" + "<title><Elvezo importing errors></title>");
                            wr.WriteLine("<body text=#A9C7E0 bgcolor=162232>");
                            foreach (string err in res.errors)
                            {
                                wr.WriteLine(err);
                                Utils.LogWrite(LogEventType.Error, err);
                            }
                            wr.WriteLine("</body>");
                            wr.WriteLine("</html>");
                            wr.Close();
                        }
                    }
                    catch { }

                    string msg4 = string.Format("See detailed report: <A HREF=\"file:///{0}\">Import errors</A>", fileName);

                    // Only when a folder name is present does the warning carry the link to the
                    // report; otherwise a plain count is shown under a success title.
                    if (res.folder.Length > 0)
                    {
                        strMessage = nCount.ToString() + " from " + all.ToString() + " files\r\n\r\nFolder: " + res.folder;
                        ShowMessage(LogEventType.Warning, "Imported with errors ", strMessage, msg4);
                    }
                    else
                    {
                        strMessage = nCount.ToString() + " from " + all.ToString() + " files";
                        ShowMessage(LogEventType.Warning, "Succesfully Imported ", strMessage);
                    }
                }
                else
                {
                    strMessage = nCount.ToString() + " from " + all.ToString() + " files\r\n\r\nFolder: " + res.folder;

                    if (res.folder.Length > 0)
                    {
                        ShowMessage(LogEventType.Information, "Succesfully Imported ", strMessage);
                    }
                    else
                    {
                        strMessage = nCount.ToString() + " from " + all.ToString() + " files";
                        ShowMessage(LogEventType.Information, "Succesfully Imported ", strMessage);
                    }
                }
                // Refreshes the result list with the number of imported files once the summary has
                // been shown and logged.
                res.Dispose();
                Utils.LogWrite(LogEventType.Information, "Succesfully Imported " + strMessage.Replace("\r\n", " "));
                FillResults(false, nCount);
            }
            catch (System.Exception ee)
            {
                ShowError("Importing Cancelled!", ee.Message);
            }
        }

        private void btnImportCancel_Click(object sender, RoutedEventArgs e)
        {
            if (ImportWorker != null)
            {
                // now stop thread
                ImportWorker.CancelAsync();
            }
            else
            {
                // buildallwaveforms
                cancelBuildAllWaveForms = true;
            }
        }

        /// <summary>
        /// Returns true only when the tag parser returns a non-zero value and DBAddFile returns a
        /// positive one. Every reason for rejecting the file is added to strErrors, apart from
        /// exceptions, which pass up to the caller's loop.
        /// </summary>
        private bool ImportSoundFile(string fileName, StringCollection strErrors, DbTransaction tr)
        {

            // Check the file name length
            if (fileName.Length > 260 || System.IO.Path.GetFileName(fileName).Length > 248)
            {
                strErrors.Add("Too long file name: " + fileName);
                return false;
            }

            // Check that no other application has the sample file locked
            try
            {
                // Opening with FileShare.None fails while another process holds the file open; the
                // stream is closed again at once, since only the test is needed.
                using (FileStream f = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                }
            }
            catch (System.Exception ex)
            {
                strErrors.Add(string.Format("Couldn't lock {0}", fileName));
                return false;
            }

            // Parse tags and get length from the current sample file
            string fileExtension = System.IO.Path.GetExtension(fileName);
            int nParseTags = 0;
            // The parser fills parms, including the isWMA, isMP4 and isFLAC flags that DBAddFile
            // reads, and leaves the parsed tags in fs.tags.
            insertParameters parms = new insertParameters();
            ChunkParser fs = new ChunkParser();
            {
                try
                {
                    // The extension test is case-insensitive. .aif and .aiff share one parser, as
                    // do .wma and .wmv and the three MP4-family extensions. An unknown extension
                    // leaves nParseTags at 0, so the file is rejected after its error is recorded.
                    if (fileExtension.ToLower().CompareTo(".wav") == 0 || fileExtension.ToLower().CompareTo(".bwf") == 0)
                    {
                        nParseTags = fs.ParseWaveTags(fileName, parms, strErrors);
                    }
                    else if (fileExtension.ToLower().CompareTo(".mp3") == 0)
                    {
                        nParseTags = fs.ParseMp3Tags(fileName, parms, strErrors);
                    }
                    else if (fileExtension.ToLower().CompareTo(".ogg") == 0)
                    {
                        nParseTags = fs.ParseOggTags(fileName, parms, strErrors);
                    }
                    else if (fileExtension.ToLower().CompareTo(".aif") == 0)
                    {
                        nParseTags = fs.ParseAifTags(fileName, parms, strErrors);
                    }
                    else if (fileExtension.ToLower().CompareTo(".aiff") == 0)
                    {
                        nParseTags = fs.ParseAifTags(fileName, parms, strErrors);
                    }
                    else if (fileExtension.ToLower().CompareTo(".wma") == 0)
                    {
                        nParseTags = fs.ParseWmaTags(fileName, parms, strErrors);
                    }
                    else if (fileExtension.ToLower().CompareTo(".wmv") == 0)
                    {
                        nParseTags = fs.ParseWmaTags(fileName, parms, strErrors);
                    }
                    else if (fileExtension.ToLower().CompareTo(".m4a") == 0)
                    {
                        nParseTags = fs.ParseMP4Tags(fileName, parms, strErrors);
                    }
                    else if (fileExtension.ToLower().CompareTo(".mp4") == 0)
                    {
                        nParseTags = fs.ParseMP4Tags(fileName, parms, strErrors);
                    }
                    else if (fileExtension.ToLower().CompareTo(".aac") == 0)
                    {
                        nParseTags = fs.ParseMP4Tags(fileName, parms, strErrors);
                    }
                    else if (fileExtension.ToLower().CompareTo(".flac") == 0)
                    {
                        nParseTags = fs.ParseFLACTags(fileName, parms, strErrors);
                    }
                    else
                    {
                        strErrors.Add(fileName + " unsupported file extension");
                    }

                    // Check results
                    if (nParseTags == 0) { return false; }

                    // Update DB (add records)
                    nParseTags = DBAddFile(fileName, fs.tags, parms, strErrors, tr);
                    // DBAddFile returns 0 for a BASS failure, or the result of dbc.AddFile, which
                    // counts as success only when positive.
                    if (nParseTags <= 0) { return false; }
                }
                finally
                {
                    // The parser is disposed on every path out of the try block, including the
                    // early false returns.
                    if (fs != null) ((IDisposable)fs).Dispose();
                }
                return true;
            }
        }

        /// <summary>
        /// Opens the file as a decode-only BASS stream to get its channel info and its length in
        /// seconds, stores the length in parms.length, then adds the record through dbc.AddFile
        /// within the caller's transaction.
        /// </summary>
        private int DBAddFile(string fileName, IList<Tag> tags, insertParameters parms, StringCollection strErrors, DbTransaction tr)
        {
            BASS_CHANNELINFO info = null;
            int nStream = 0;
            try
            {
                // create the sample stream
                nStream = Bass.BASS_StreamCreateFile(fileName, 0, 0, BASSFlag.BASS_STREAM_DECODE);
                // A zero handle means BASS could not open the file; BASS_ErrorGetCode gives the
                // reason for the error text.
                if (nStream == 0)
                {
                    strErrors.Add(string.Format("DBAddFile: Couldn't create BASS stream (error = {0}, fileName= {1} )", Bass.BASS_ErrorGetCode(), fileName));
                    return 0;		// error: file is corrupted or wrong format
                }
                // get the sample info of WMA, MP4 & FLAC
                if (parms.isWMA || parms.isMP4 || parms.isFLAC)
                {
                    TAG_INFO tmpInfo = BassTags.BASS_TAG_GetFromFile(fileName);
                    if (tmpInfo != null) { info = tmpInfo.channelinfo; }
                }
                // get the sample info
                else
                {
                    info = new BASS_CHANNELINFO();
                    if (!Bass.BASS_ChannelGetInfo(nStream, info))
                    {
                        strErrors.Add(string.Format("DBAddFile: Couldn't get BASS channel info (error = {0})", Bass.BASS_ErrorGetCode()));
                        return 0;		// error: file is corrupted or wrong format
                    }
                }

                // The stream's length in bytes is converted to seconds by BASS using the stream's
                // own format.
                parms.length = Bass.BASS_ChannelBytes2Seconds(nStream, Bass.BASS_ChannelGetLength(nStream, BASSMode.BASS_POS_BYTE));
            }
            catch (System.Exception ex)
            {
                strErrors.Add("DBAddFile: " + ex.Message);
                return 0;
            }
            finally
            {
                // The stream is freed on every exit, including the early returns, so no BASS
                // handle stays open per imported file.
                if (nStream != 0) Bass.BASS_StreamFree(nStream);
            }

            // Update DB (add records)
            return dbc.AddFile(fileName, tags, info, parms, strErrors, tr);
        }

        // Create New Database File
        private bool CreateDatabase()
        {
            // CheckFileExists is false so a name that does not exist yet can be entered; choosing
            // an existing file makes BuildDatabase open it instead of creating one.
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.Filter = "Database files (*.db)|*.db|All files (*.*)|*.*";
            dlg.FilterIndex = 1;
            dlg.RestoreDirectory = true;
            dlg.CheckFileExists = false;
            dlg.DefaultExt = "db";
            dlg.Title = "Create ElveZo Version 3.x SQLite Database";


            // A cancelled dialog returns false and leaves the current database unchanged.
            DialogResult res = dlg.ShowDialog();
            if (res == System.Windows.Forms.DialogResult.OK)
            {
                return BuildDatabase(dlg.FileName);
            }
            return false;
        }

        // Open existing Database File
        private bool OpenDatabase()
        {
            // OpenDatabase verifies a chosen SQLite file by opening it, then makes it the current
            // database and moves it into the recently used list. A cancelled dialog also returns
            // true.
            HideMainMenu_BeginStoryboard.Storyboard.Begin();
            OpenFileDialog dlg = new OpenFileDialog();
            // strDatabase must hold at least three characters for Substring. Server databases
            // start with "(S)" and have no local folder, so only local paths set the start folder.
            string checkData = settings.strDatabase.ToString();
            string showData = checkData.Substring(0, 3);
            if (showData != "(S)")
            {
                // The folder is everything before the last backslash: "C:\Data\lib.db" gives
                // "C:\Data". The path must contain a backslash for Remove to succeed.
                int cPos = settings.strDatabase.LastIndexOf('\\');
                int fLen = settings.strDatabase.Length;
                string folderPath = settings.strDatabase.Remove(cPos, (fLen - cPos));
                dlg.InitialDirectory = folderPath;
            }
            dlg.Filter = "Database files (*.db)|*.db|All files (*.*)|*.*";
            dlg.FilterIndex = 1;
            dlg.RestoreDirectory = true;
            dlg.Title = "Select a Version 3.x Compatible SQLite Database File";

            DialogResult res = dlg.ShowDialog();

            if (res == System.Windows.Forms.DialogResult.OK)
            {
                // This local controller is only used to test that the file opens; it is closed in
                // the finally block.
                DatabaseController dbc = new DatabaseController();

                try
                {
                    // FailIfMissing=True stops SQLite from creating an empty database when the
                    // chosen file is missing.
                    if (!dbc.Open(dlg.FileName, String.Format("Data Source={0}; Version=3; New=False; FailIfMissing=True", dlg.FileName)))
                    {
                        ShowMessage(LogEventType.Error, "Couldn't connect to database", dlg.FileName, "Wrong format or file locked");
                        return false;
                    }

                    int nPos = -1;
                    int i;
                    // Check if already open in MRU
                    for (i = 0; i < settings.MRUDatabases.Count; i++)
                    {
                        // Paths are compared without regard to case, so a path differing only in
                        // letter case counts as already listed.
                        if (settings.MRUDatabases[i].Path.ToLower().CompareTo(dlg.FileName.ToLower()) == 0)
                        {
                            nPos = i;
                            break;
                        }
                    }

                    settings.strDatabase = dlg.FileName;

                    if (nPos < 0)
                    {
                        cmbDBHotSwapItem item = new cmbDBHotSwapItem();
                        item.Name = System.IO.Path.GetFileName(settings.strDatabase);
                        item.Path = settings.strDatabase;
                        // insert new item toppest the list
                        if (settings.MRUDatabases.Count >= settings.MRU_DB_COUNT)
                        {
                            // When the list is full, every entry moves down one place, the last
                            // one is dropped and the new file goes to the top; for a full list A,
                            // B, C, D, E the result is new, A, B, C, D. nPos stays -1 here, so
                            // index 0 is selected below.
                            for (i = settings.MRUDatabases.Count - 1; i > 0; i--) { settings.MRUDatabases[i] = settings.MRUDatabases[i - 1]; }
                            settings.MRUDatabases[0] = item;
                        }
                        else
                        {
                            settings.MRUDatabases.Add(item); nPos = settings.MRUDatabases.Count - 1;
                        }
                    }

                    // Selects the file's existing position, the newly appended last entry, or the
                    // top entry when it was inserted there.
                    cmbDBHotSwap.SelectedIndex = nPos >= 0 ? nPos : 0;
                    cmbDBHotSwap.Items.Refresh();
                    lblDBHotSwap.Content = Utils.TruncatePath(settings.strDatabase, 40);
                    lblDBHotSwap.ToolTip = settings.strDatabase;
                    lblDBLocation.Content = Utils.TruncatePath(settings.strDatabase, 40);
                    lblDBLocation.ToolTip = settings.strDatabase;
                }
                catch (System.Exception e)
                {
                    ShowError("OpenDatabase", e.Message);
                    return false;
                }
                finally
                {
                    dbc.Close();
                }
            }
            return true;
        }



        /// <summary>
        /// Opens an existing file or creates a new SQLite database at the given path, then gives it
        /// the same recently used list and label handling as OpenDatabase and runs firstsearch.
        /// Returns false when the file cannot be opened or created, or on an exception.
        /// </summary>
        private bool BuildDatabase(string newDbname)
        {
            string command;
            DatabaseController dbc = new DatabaseController();
            try
            {
                // An existing file is opened with FailIfMissing=True instead of being recreated,
                // so choosing an existing database in the save dialog keeps its contents.
                if (File.Exists(newDbname))
                {
                    if (!dbc.Open(newDbname, String.Format("Data Source={0}; Version=3; New=False; FailIfMissing=True", newDbname)))
                    {
                        ShowMessage(LogEventType.Error, "Couldn't connect to database", newDbname, "Wrong format or file locked");
                        return false;
                    }
                }
                else
                {
                    command = newDbname;
                    if (!dbc.Create(command))
                    {
                        ShowMessage(LogEventType.Error, "Couldn't create database", newDbname, "Not enough rights or file locked");
                        return false;
                    }
                }
                int nPos = -1; ;
                int i;
                // Check if already open in MRU
                for (i = 0; i < settings.MRUDatabases.Count; i++)
                {
                    if (settings.MRUDatabases[i].Path.ToLower().CompareTo(newDbname.ToLower()) == 0)
                    {
                        nPos = i;
                        break;
                    }
                }

                settings.strDatabase = newDbname;

                if (nPos < 0)
                {
                    cmbDBHotSwapItem item = new cmbDBHotSwapItem();
                    item.Name = System.IO.Path.GetFileName(settings.strDatabase);
                    item.Path = settings.strDatabase;
                    // insert new item toppest the list
                    if (settings.MRUDatabases.Count >= settings.MRU_DB_COUNT)
                    {
                        for (i = settings.MRUDatabases.Count - 1; i > 0; i--) { settings.MRUDatabases[i] = settings.MRUDatabases[i - 1]; }
                        settings.MRUDatabases[0] = item;
                    }
                    else
                    {
                        settings.MRUDatabases.Add(item); nPos = settings.MRUDatabases.Count - 1;
                    }
                }

                cmbDBHotSwap.SelectedIndex = nPos >= 0 ? nPos : 0;
                cmbDBHotSwap.Items.Refresh();
                lblDBHotSwap.Content = Utils.TruncatePath(settings.strDatabase, 40);
                lblDBHotSwap.ToolTip = settings.strDatabase;
                lblDBLocation.Content = Utils.TruncatePath(settings.strDatabase, 40);
                lblDBLocation.ToolTip = settings.strDatabase;
                firstsearch();
            }
            catch (System.Exception e)
            {
                ShowError("BuildDatabase", e.Message);
                return false;
            }
            finally
            {
                dbc.Close();
            }
            return true;
        }

        /// <summary>
        /// Switches the current database when the user picks an entry in the hot-swap box. Entries
        /// whose name starts with "(S)" are server databases reached through clsGetConnection with
        /// the server fields; other entries are SQLite file paths. Settings are saved when not
        /// initializing, and the results are then reloaded.
        /// </summary>
        private void cmbDBHotSwap_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The handler can fire before settings exist, for example while the window is still
            // being built.
            if (settings == null) { return; }
            System.Windows.Controls.ComboBox cbo = (System.Windows.Controls.ComboBox)e.Source;
            if (cbo.SelectedItem == null) { return; }

            cmbDBHotSwapItem item = (cmbDBHotSwapItem)cbo.SelectedItem;
            // While bInit is set and the selected entry is already the current database, only the
            // labels are refreshed and bInit stays set; any other selection clears bInit and
            // switches databases.
            if (bInit)
            {
                if (settings.strDatabase.ToLower().CompareTo(item.Path.ToLower()) == 0)// fixed issue that db was correct but reported that was missing
                {
                    settings.strDatabase = item.Path;
                    
                    lblDBHotSwap.Content = Utils.TruncatePath(settings.strDatabase, 40);
                    lblDBHotSwap.ToolTip = settings.strDatabase;
                    lblDBLocation.Content = Utils.TruncatePath(settings.strDatabase, 40);
                    lblDBLocation.ToolTip = settings.strDatabase;
                    return; 
                }
                bInit = false; 
            }
            // A local file that no longer exists opens the missing-database dialog; server entries
            // are never checked on disk.
            if (!System.IO.File.Exists(item.Path) && !item.Name.StartsWith("(S)"))
            {
                WindowMissingDatabase wmd = new WindowMissingDatabase(this);
                wmd.Owner = this;
                wmd.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                wmd.ShowDialog();
                if (wmd.isCancel)
                {
                    // On cancel, the previous selection, if any, is restored from RemovedItems.
                    cmbDBHotSwapItem selectedItem = e.RemovedItems.Count > 0 ? (cmbDBHotSwapItem)e.RemovedItems[0] : null;
                    if (selectedItem != null) { cbo.SelectedItem = selectedItem; } return;
                }
                else
                {
                    // Clearing the selection first makes the dialog's index count as a new
                    // selection after the list is refreshed.
                    cmbDBHotSwap.SelectedIndex = -1;
                    cmbDBHotSwap.Items.Refresh();
                    cmbDBHotSwap.SelectedIndex = wmd.indexDatabase;
                    settings.strDatabase = wmd.nameDatabase;
                    lblDBHotSwap.Content = Utils.TruncatePath(settings.strDatabase, 40);
                    lblDBHotSwap.ToolTip = settings.strDatabase;
                    lblDBLocation.Content = Utils.TruncatePath(settings.strDatabase, 40);
                    lblDBLocation.ToolTip = settings.strDatabase;
                    // The connection and strDatabase point at the database chosen in the dialog.
                    clsGetConnection.whichCon = "sqlite";
                    clsGetConnection.dbName = wmd.nameDatabase;
                    settings.strDatabase = wmd.nameDatabase;
                }
            }
            else
            {
                if (item.Name.StartsWith("(S)"))
                {
                    // Server connections take the database name without its "(S)" prefix and read
                    // the address, user and password from the server fields at the moment of the
                    // switch.
                    clsGetConnection.whichCon = "cube";
                    clsGetConnection.dbName = item.Name.Replace("(S)", "");
                    clsGetConnection.ipAddress = txtServerIP.Text.Trim();
                    clsGetConnection.userName = txtServerUser.Text.Trim();
                    clsGetConnection.pass = txtServerPassword.Password;
                    settings.strDatabase = item.Name;
                    // An existing controller is closed and given a connection built from the new
                    // clsGetConnection settings; without one, a new controller is created.
                    if (dbc != null)
                    {
                        dbc.Close();
                        dbc.dbConnection = clsGetConnection.GetConnection();
                    }
                    else
                    {
                        dbc = new DatabaseController_New();
                    }
                }
                else
                {
                    clsGetConnection.whichCon = "sqlite";
                    clsGetConnection.dbName = item.Path;
                    settings.strDatabase = item.Path; settings.strDatabase =bInit? settings.strDatabase:item.Path ;
                    
                    lblDBHotSwap.Content = Utils.TruncatePath(settings.strDatabase, 40);
                    lblDBHotSwap.ToolTip = settings.strDatabase;
                    lblDBLocation.Content = Utils.TruncatePath(settings.strDatabase, 40);
                    lblDBLocation.ToolTip = settings.strDatabase;
                    if (dbc != null)
                    {
                        dbc.Close();
                        dbc.dbConnection = clsGetConnection.GetConnection();
                    }
                    else
                    {
                        dbc = new DatabaseController_New();
                    }
                }
            }

            // Saving passes both grids, which SaveSettings receives along with the settings.
            if (!bInit) { settings.SaveSettings(dataGridResults, dgdDetails); };
            FillResults(true, 0);
        }

        private void cboFontSize_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {


            // Indexes 0 to 4 map to font sizes 10, 11, 12, 14 and 16; any other index leaves both
            // grids unchanged. A failure on the browser grid is logged and does not undo the
            // results grid's size.
            if (cmbFontSize.SelectedIndex == 0)
            {
                dataGridResults.FontSize = 10;
                try { dgdBrowser.FontSize = 10; } catch (Exception ex) { Utils.LogWrite(LogEventType.Error, "cboFontSize_SelectionChanged: " + ex.Message); }
            }
            else if (cmbFontSize.SelectedIndex == 1)
            {
                dataGridResults.FontSize = 11;
                try { dgdBrowser.FontSize = 11; } catch (Exception ex) { Utils.LogWrite(LogEventType.Error, "cboFontSize_SelectionChanged: " + ex.Message); }

            }
            else if (cmbFontSize.SelectedIndex == 2)
            {
                dataGridResults.FontSize = 12;
                try { dgdBrowser.FontSize = 12; } catch (Exception ex) { Utils.LogWrite(LogEventType.Error, "cboFontSize_SelectionChanged: " + ex.Message); }

            }
            else if (cmbFontSize.SelectedIndex == 3)
            {
                dataGridResults.FontSize = 14;
                try { dgdBrowser.FontSize = 14; } catch (Exception ex) { Utils.LogWrite(LogEventType.Error, "cboFontSize_SelectionChanged: " + ex.Message); }

            }
            else if (cmbFontSize.SelectedIndex == 4)
            {
                dataGridResults.FontSize = 16;
                try { dgdBrowser.FontSize = 16; } catch (Exception ex) { Utils.LogWrite(LogEventType.Error, "cboFontSize_SelectionChanged: " + ex.Message); }
            }
        }

        // Open containing folder of the selected file in Explorer and select file
        private void OpenContainingFolder()
        {

            // Playback is stopped before Explorer opens. The selected row's folder must be
            // non-empty, since its last character is read below.
            _SoundPlayer.Stop();
            SelectedRow file = GetFileInfo();
            string intermedString;
            string Path = file.sFolder;
            string fName = file.sSourceFilename;

            // A trailing separator is removed so that exactly one backslash joins folder and file:
            // "D:\Sounds\" and "kick.wav" give "D:\Sounds\kick.wav".
            intermedString = Path.Substring(Path.Length - 1);
            if (intermedString == "\\" || intermedString == "/")
            {

                Path = Path.Substring(0, Path.Length - 1);
            }

            try
            {
                // The /select switch makes Explorer open the folder with the file highlighted; a
                // failure to start Explorer is only logged.
                System.Diagnostics.Process.Start("explorer.exe", string.Format("/select, \"{0}\"", Path + "\\" + fName));

            }
            catch (System.Exception ee)
            {
                Utils.LogWrite(LogEventType.Error, "Can't Open Containing Folder: " + ee.Message);
            }
        }

        // Open containing folder of the selected file in Explorer and select file
        private void mnuOpenContainingFolder_Click(object sender, RoutedEventArgs e)
        {
            // The main menu and tag list menu are hidden before the action, in the same way as the
            // wave editor entry below.
            HideMainMenu_BeginStoryboard.Storyboard.Begin();
            HideMenuTaglist_BeginStoryboard.Storyboard.Begin();
            OpenContainingFolder();
        }

        // Open in wave editor the selected file
        private void mnuOpenInWaveEditor_Click(object sender, RoutedEventArgs e)
        {
            HideMainMenu_BeginStoryboard.Storyboard.Begin();
            HideMenuTaglist_BeginStoryboard.Storyboard.Begin();
            OpenInWaveEditor();
        }

        // Open in wave editor the selected file
        private void OpenInWaveEditor()
        {

            // The player's stream is stopped and freed before the files are handed to the external
            // editor.
            _SoundPlayer.Stop();
            Bass.BASS_ChannelStop(_SoundPlayer.Stream);
            Bass.BASS_StreamFree(_SoundPlayer.Stream);

            // unable to open split stereo file in the wave editor
            if (!_SoundPlayer._IsSplitStereo)
            {
                try
                {
                    // An empty editor path shows a hint instead of launching anything.
                    if (settings.strWaveEditor != "")
                    {
                        int startPosition = 0;
                        string fileNames = "";


                        // Each selected file is added only while the editor executable exists, and
                        // is also recorded in the recent transfer list.
                        foreach (SelectedRow file in GetFilesInfo())
                        {
                            FileInfo fi = new FileInfo(settings.strWaveEditor);
                            if (fi.Exists)
                            {
                                SelectedRow row = GetFileInfo();
                                // Each path is quoted and preceded by a space: two files give
                                // "a.wav" "b.wav".
                                fileNames = fileNames + " \"" + file.sFullPath + "\"";
                                ptH.AddRecentTransferedFileItem(file.sFullPath, "", file.sFilenameOnly + file.sExtension, "");
                            }
                            startPosition++;
                        }
                        // The editor is started once with all the file names, and only when at
                        // least one name was collected.
                        if (fileNames.Length > 0) { System.Diagnostics.Process.Start(settings.strWaveEditor, fileNames); }
                    }
                    else
                    {
                        ShowMessageBox(true, "\r\n               No Wave Editor set in the Option Page!!", false);
                    }
                }
                catch (System.Exception ee)
                {
                    ShowMessageBox(true, "\r\n Wave Editor Error!  Please Re-Select it now", false);
                    Utils.LogWrite(LogEventType.Error, "Error OpeningWaveEditor: " + ee);
                }
            }
            else
            {
                ShowMessageBox(true, "\r\nExternal Wave Editing is NOT Allowed for Split Stereo Files!", false);
            }
        }

        //' enters Path to Wave editor
        private void SetWaveEditor()
        {

            try
            {
                OpenFileDialog dlg = new OpenFileDialog();
                dlg.Filter = "Applications (*.exe)|*.exe|All files (*.*)|*.*";
                dlg.FilterIndex = 1;
                dlg.RestoreDirectory = true;
                // With an editor already set, the dialog starts in its folder, found from the last
                // backslash in the same way as in OpenDatabase.
                if (settings.strWaveEditor != "")
                {
                    int cPos = settings.strWaveEditor.LastIndexOf('\\');
                    int fLen = settings.strWaveEditor.Length;
                    string folderPath = settings.strWaveEditor.Remove(cPos, (fLen - cPos));
                    dlg.InitialDirectory = folderPath;
                }

                DialogResult res = dlg.ShowDialog();
                // Only a confirmed choice changes the editor path and its label; a cancel keeps
                // the old path.
                if (res == System.Windows.Forms.DialogResult.OK)
                {
                    settings.strWaveEditor = dlg.FileName;
                    lblWaveEditor.Content = Utils.TruncatePath(settings.strWaveEditor, 40);
                    lblWaveEditor.ToolTip = settings.strWaveEditor;
                }
            }
            catch (System.Exception ee)
            {
                Utils.LogWrite(LogEventType.Error, "SettingWaveEditor: " + ee);
            }
        }

        private void btnSetWaveEditor_Click(object sender, RoutedEventArgs e)
        {
            SetWaveEditor();
        }

        private void SetTransferPath()
        {
            try
            {
                FolderBrowserDialog fbd = new FolderBrowserDialog();
                // The dialog starts at the current transfer path, and focus returns to the main
                // window after it closes.
                fbd.SelectedPath = settings.strTransferPath;
                fbd.Description = "Choose a Transfer Path";
                fbd.ShowNewFolderButton = true;
                DialogResult dlgRes = fbd.ShowDialog();
                this.Focus();
                if (dlgRes == System.Windows.Forms.DialogResult.OK)
                {
                    settings.strTransferPath = fbd.SelectedPath;
                    // A confirmed folder is stored and then passed on to FinalizeTransferPath with
                    // true.
                    FinalizeTransferPath(true);
                }
            }
            catch (System.Exception ee)
            {
                Utils.LogWrite(LogEventType.Error, "SettingTransferPath: " + ee);
            }
        }
    }
}

/*
 * Imports audio files into the current SQLite database on a BackgroundWorker, and handles a set of
 * menu, search-box and database-management events for the main window. The import worker asks for
 * a database file and adds it to the most-recently-used list. It then scans the chosen folders and
 * files for known audio extensions and imports each match inside transactions. It returns an
 * OpenResults (code, total, errors, folder) through e.Result, which the completion handler turns
 * into a message and, when there are errors, an HTML report. Rename and save-as move or copy the
 * current database file, update the MRU list and labels, and reopen the shared dbc controller,
 * while the thesaurus handlers rebuild the AutoCompleteManager objects behind the search boxes.
 */
using System;
using System.IO;
using System.Data.Common;
using System.Linq;
using System.Media;
using System.Drawing;
using Bass.Net;
using System.Data.SQLite;
using System.Diagnostics;
using System.ComponentModel;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Media.Animation;
using System.Collections.Generic;
using System.Timers;
using System.Security.Permissions;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Interop;

using Win32;
using TaskDialogInterop;
using Microsoft.Win32;
using Microsoft.Windows.Controls;
using Microsoft.Windows.Controls.Primitives;
using Microsoft.WindowsAPICodePack.Dialogs;

using ElveZo.Database;
using ElveZo.Configuration;
using ElveZo.HotKeys;
using ElveZo.ImportExport.Alias;
using ElveZo.Operations;
using ElveZo.ID3;
using ElveZo.Common;
using ImportExport;
using ElveZo.TransferProcess;
using ElveZo.Convert;
using ElveZo.Configuration.Windows;

using wyDay.Controls;
using System.Windows.Forms;
using System.Security.Cryptography;

namespace ElveZo
{
    public partial class WindowMain : System.Windows.Window, System.Windows.Forms.IWin32Window
    {
        /// <summary>
        /// Runs when the import worker ends and handles the result only when ChkPrevileges grants
        /// INSERT on dbc; otherwise it does nothing at all, and the import grid stays visible. The
        /// worker's code is negative when it already reported a failure, zero when nothing was
        /// imported, and otherwise the number of files imported.
        /// </summary>
        public void OpenWorker_ImportSoundFilesCompleted(Object sender, RunWorkerCompletedEventArgs e)
        {

            if (ChkPrevileges("INSERT", dbc))
            {
                this.grdImport.Visibility = System.Windows.Visibility.Collapsed;
                this.automaticUpdater.Visibility = System.Windows.Visibility.Collapsed;
                this.Focus();

                // OpenWorker is cleared before the result is read, so it is null even when the
                // steps below return early or throw.
                OpenWorker = null;
                try {
                    // e.Error holds an exception that escaped the worker; its full text, including
                    // the stack trace, is shown.
                    if (e.Error != null)
                    {
                        ShowMessage(LogEventType.Error, "Error Importing", e.Error.ToString());
                        return;
                    }

                    // When the worker was cancelled, reading e.Result throws
                    // InvalidOperationException. When the file dialog was dismissed, e.Result is
                    // null and reading ores.code throws. Both cases land in the catch at the end
                    // and show "Importing Cancelled!".
                    OpenResults ores = (OpenResults)e.Result;
                    int res = ores.code;
                    int total = ores.total;
                    // Negative codes (-1 database open failed, -2 folder scan failed, -3 second
                    // connection failed) were already shown by the worker, so nothing more is
                    // reported here.
                    if (res < 0) return;
                    switch (res)
                    {
                        // Zero also comes back when files were found but none imported
                        // successfully, so that case shows the same "No Audio files Found!"
                        // message.
                        case 0:
                            ores.Dispose();
                            ShowMessage(LogEventType.Information, "Importing", "No Audio files Found!");
                            return;
                        default:
                            string logmsg = "";
                            if (ores.errors.Count > 0)
                            {
                                // GetTempFileName creates an empty .tmp file and returns its name.
                                // Only the .html variant of that name is written, and AppendText
                                // creates it. Any failure while writing is swallowed, so the link
                                // below can point to a file that was never written.
                                string err_file = System.IO.Path.ChangeExtension(System.IO.Path.GetTempFileName(), ".html");
                                try
                                {
                                    using (StreamWriter outputFile = File.AppendText(err_file))
                                    {
                                        outputFile.WriteLine("<html>\n<title><Elvezo importing errors></title>");
                                        outputFile.WriteLine("<body text=#A9C7E0 bgcolor=162232>");
                                        foreach (string m in ores.errors)
                                        {
                                            // Each error line goes into the report and into the
                                            // log.
                                            outputFile.WriteLine(m);
                                            Utils.LogWrite(LogEventType.Error, m);
                                        }
                                        outputFile.WriteLine("</body>");
                                        outputFile.WriteLine("</html>");
                                        outputFile.Close();
                                    }
                                } catch {}

                                // The link is passed to ShowMessage as its extra argument in both
                                // branches below.
                                string link = String.Format(@"See detailed report: <A HREF=""file:///{0}"">Import errors</A>", err_file);

                                // When there is no folder, the message leaves out the folder line.
                                if (ores.folder.Length > 0) {
                                    // Example: 8 of 10 files imported from D:\SFX gives "8 from 10
                                    // files", a blank line, then "Folder: D:\SFX".
                                    logmsg = ((res).ToString() + " from " + total.ToString() + " files\r\n\r\nFolder: " + ores.folder);
                                    ShowMessage(LogEventType.Warning, "Imported with errors ", logmsg, link);
                                } else {
                                    logmsg = ((res).ToString() + " from " + total.ToString() + " files");
                                    ShowMessage(LogEventType.Warning, "Imported with errors ", logmsg, link);
                                }
                            }
                            else
                            {
                                // The message is first built with the folder line, then replaced
                                // by the shorter form when there is no folder.
                                logmsg = (res).ToString() + " from " + total.ToString() + " files\r\n\r\nFolder:" + ores.folder;
                                if (ores.folder.Length > 0) {
                                    ShowMessage(LogEventType.Information, "Succesfully Imported ", logmsg);
                                } else {
                                    logmsg = (res).ToString() + " from " + total.ToString() + " files";
                                    ShowMessage(LogEventType.Information, "Succesfully Imported ", logmsg);
                                }
                            }
                            ores.Dispose();
                            // Both the success and the with-errors branches log the same summary,
                            // with line breaks flattened to spaces so it fits on one log line.
                            Utils.LogWrite(LogEventType.Information, "Succesfully Imported " + logmsg.Replace("\r\n", " "));
                            break;
                    }
                } catch (System.Exception ex) {
                    // Any exception above, including the two result-reading cases noted earlier,
                    // ends up as this single message.
                    ShowError("Importing Cancelled!", ex.Message);
                }
            }
        }

        /// <summary>
        /// Worker body. e.Argument must be an OpenResults; the same object is filled in and handed
        /// back as e.Result, with code -1, -2, -3, 0 or the count of imported files. If the dialog
        /// is not confirmed, e.Result is left unset.
        /// </summary>
        public void OpenWorker_ImportSoundFiles(Object sender, DoWorkEventArgs e)
        {
            // This runs on the worker thread: the menu, the dialog and the labels are reached
            // through the window's dispatcher.
            Dispatcher.Invoke(new Action(() => HideMainMenu_BeginStoryboard.Storyboard.Begin()));

            System.Windows.Forms.OpenFileDialog openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            // A database string starting with "(S)" is treated by the menu code below as a cubeSQL
            // server database, and no initial folder is set for it. Substring(0, 3) needs the
            // string to have at least three characters.
            string myLoc = settings.strDatabase.ToString();
            string sLocP = myLoc.Substring(0, 3);
            if (sLocP != "(S)")
            {
                // Removing everything from the last backslash leaves the folder without a trailing
                // slash: "C:\Libs\fx.db" becomes "C:\Libs".
                int start = settings.strDatabase.LastIndexOf('\\');
                int end = (settings.strDatabase.Length);
                string directoryName = settings.strDatabase.Remove(start, end - start);
                openFileDialog1.InitialDirectory = directoryName;
            }
            
            openFileDialog1.Filter = "Database files (*.db)|*.db|All files (*.*)|*.*";
            openFileDialog1.FilterIndex = 1;
            // RestoreDirectory puts the process's current directory back after the dialog closes.
            openFileDialog1.RestoreDirectory = true;
            openFileDialog1.Title = "Select a Version 3.x Compatible SQLite Database File";

            // Invoke runs ShowDialog on the UI thread and returns its DialogResult; the worker
            // waits until the dialog is closed.
            System.Windows.Forms.DialogResult res = Dispatcher.Invoke(() => openFileDialog1.ShowDialog());

            if (res == System.Windows.Forms.DialogResult.OK) {
                // newDbc only checks that the chosen file opens. FailIfMissing=True makes SQLite
                // fail on a missing file instead of creating an empty one. It is closed in the
                // finally block whether or not the check passes.
                DatabaseController newDbc = new DatabaseController();
                try
                {
                        // A failed open is reported and the chosen file is not recorded as the
                        // current database.
                        if (!newDbc.Open(openFileDialog1.FileName, String.Format("Data Source={0}; Version=3; New=False; FailIfMissing=True", openFileDialog1.FileName)))
                        {
                            ShowMessage(LogEventType.Error, "Couldn't connect to database", openFileDialog1.FileName, "Wrong format or file locked");
                            OpenResults failed = (OpenResults)e.Argument;
                            failed.code = -1;
                            e.Result = failed;
                            return;
                        }
                        int idx = -1;
                        // Looks the chosen path up in the MRU list, comparing without regard to
                        // case, so an existing entry is reused rather than added twice.
                        for (int nI = 0; nI < settings.MRUDatabases.Count; nI++)
                        {
                            if (settings.MRUDatabases[nI].Path.ToLower().CompareTo(openFileDialog1.FileName.ToLower()) == 0)
                            {
                                idx = nI;
                                break;
                            }
                        }
                        settings.strDatabase = openFileDialog1.FileName;
                        if (idx < 0)
                        {
                            cmbDBHotSwapItem item = new cmbDBHotSwapItem();
                            item.Name = System.IO.Path.GetFileName(settings.strDatabase);
                            item.Path = settings.strDatabase;
                            // When the list is full, entries shift one place down and the last is
                            // dropped, with the new item at the front. For example, [A, B, C] with
                            // a limit of 3 becomes [N, A, B]. idx stays -1 here, so index 0 is
                            // selected below.
                            if (settings.MRUDatabases.Count >= settings.MRU_DB_COUNT)
                            {
                                for (int nI = settings.MRUDatabases.Count - 1; nI > 0; nI--)
                                {
                                    settings.MRUDatabases[nI] = settings.MRUDatabases[nI-1];
                                }
                                settings.MRUDatabases[0] = item;
                            } else {
                                // When there is room, the item is appended and idx points at it so
                                // the combo box selects it.
                                settings.MRUDatabases.Add(item);
                                idx = settings.MRUDatabases.Count - 1;
                            }
                        }
                        // The controls belong to the UI thread. Paths are shortened to 40
                        // characters for display, and the tooltips keep the full path.
                        Dispatcher.Invoke(new Action(() =>
                        {
                            cmbDBHotSwap.SelectedIndex = idx >= 0 ? idx : 0;
                            cmbDBHotSwap.Items.Refresh();
                            lblDBHotSwap.Content = Utils.TruncatePath(settings.strDatabase, 40);
                            lblDBHotSwap.ToolTip = settings.strDatabase;
                            lblDBLocation.Content = Utils.TruncatePath(settings.strDatabase, 40);
                            lblDBLocation.ToolTip = settings.strDatabase;
                        }));
                } catch (System.Exception ex) {
                    // An exception after a successful open is shown, but the worker still goes on
                    // to scan and import.
                    ShowError("OpenDatabase", ex.Message);
                } finally {
                    newDbc.Close();
                }

                // ImportItems holds the folders and single files to import; it is emptied once
                // scanning is done.
                OpenResults obj = (OpenResults)e.Argument;
                // BeginInvoke queues the label change without waiting. ReportProgress needs
                // OpenWorker to have WorkerReportsProgress enabled, or it throws
                // InvalidOperationException.
                UpdateImportLabelDelegate updateImportLbl = new UpdateImportLabelDelegate(SetImportLabel);
                lblImport.Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Normal,
                    updateImportLbl, "Scanning Folder:");
                OpenWorker.ReportProgress(0);

                // Extensions are matched exactly against the lower-cased file extension, so
                // "Track.MP3" matches ".mp3" but "Track.mp3.bak" does not.
                string[] all_formats = {".wav", ".mp3", ".ogg", ".aif", ".aiff", ".bwf", ".wma", ".wmv", ".m4a", ".mp4", ".aac", ".flac"};

                StringCollection foundFiles = new StringCollection();

                // look for media files
                foreach (string item in obj.ImportItems)
                {
                    // A folder item is searched with FindFiles, with SearchDirHandler receiving
                    // its progress. Each file found is then filtered the same way as a single-file
                    // item: names starting with "." are skipped and the extension must be in the
                    // list.
                    if ( Directory.Exists(item) )
                    {
                        using (FindFiles ff = new FindFiles(true)) {
                            ff.SearchProgress = SearchDirHandler;
                            try {
                                if ( ff.Search(item, "*.*") ) {

                                    foreach(string f in ff.Files)
                                    {
                                        if ( !System.IO.Path.GetFileName(f).StartsWith(".") ) {
                                            string ext = System.IO.Path.GetExtension(f).ToLower();
                                            foreach(string fe in all_formats)
                                            {
                                              if ( fe.CompareTo(ext) == 0 ) {
                                                    foundFiles.Add(f);
                                                  break;
                                              }
                                            }
                                        }
                                    }
                                }
                            } catch (System.Exception ex) {
                                // A search failure ends the whole import with code -2. Files
                                // already collected from earlier items are not imported.
                                ShowMessage(LogEventType.Error, "FindFiles.Search", item, ex.Message);
                                obj.code = -2;
                                obj.errors.Add("FindFiles.Search: " + item + "):\n" + ex.Message);
                                e.Result = obj;
                                return;
                            }
                        }
                    }
                    else if ( File.Exists(item) && !System.IO.Path.GetFileName(item).StartsWith(".") ) {
                        string ext = System.IO.Path.GetExtension(item).ToLower();
                        foreach(string f in all_formats)
                        {
                            if ( f.CompareTo(ext) == 0 )
                            {
                                foundFiles.Add(item);
                                break;
                            }
                        }
                    }
                }
                obj.ImportItems.Clear();

                VisibleImportGridDelegate vis = new VisibleImportGridDelegate(VisibilityImportGrid);
                // Invoke, unlike the BeginInvoke calls, waits until the import grid is visible
                // before progress is reported.
                this.grdImport.Dispatcher.Invoke(
                    System.Windows.Threading.DispatcherPriority.Normal,
                    vis, true);
                OpenWorker.ReportProgress(0);

                // Nothing found gives code 0, which the completion handler reports as "No Audio
                // files Found!".
                if ( foundFiles.Count == 0 ) {
                    obj.code = 0;
                    obj.errors.Add("FindFiles.Search: not found sound files");
                    e.Result = obj;
                    return;
                }

                int iCount = 0;
                int i = 0;

                lblImport.Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Normal,
                    updateImportLbl, "Importing:");

                {
                    // DatabaseController_New.Open takes no path; if it fails, the import stops
                    // with code -3 and nothing is written.
                    DatabaseController_New newDbc2 = new DatabaseController_New();
                    if (!newDbc2.Open())
                    {
                        newDbc2.Close();
                        foundFiles.Clear();
                        ShowMessage(LogEventType.Error, "Couldn't connect to database", settings.strDatabase, "Wrong format or file locked");
                        obj.code = -3;
                        obj.errors.Add("Couldn't connect to database " + settings.strDatabase + ": Wrong format or file locked");
                        e.Result = obj;
                        return;
                    }

                    string folder = "";
                    // One transaction is passed to ImportSoundFile for every file, so inserts are
                    // grouped rather than committed one by one.
                    DbTransaction transaction = dbc.dbConnection.BeginTransaction();
                    foreach(string sfile in foundFiles)
                    {
                        // Cancellation is checked before each file. Files already imported in the
                        // open transaction are still committed at the end of the loop.
                        if (OpenWorker.CancellationPending)
                        {
                            e.Cancel = true;
                            obj.errors.Add("User cancel import");
                            break;
                        }

                        bool res1 = false;
                        try {
                            // The last folder name labels the progress. For
                            // D:\SFX\Doors\creak.wav, the split gives D:, SFX and Doors, and the
                            // label reads "Importing - Doors". A file directly under a drive root
                            // gives an empty name.
                            string sFolder = System.IO.Path.GetDirectoryName(sfile);
                            string[] sfFolder = sFolder.Split('\\');
                            string ssFolder = (sfFolder.Length > 1 ? sfFolder[sfFolder.Length - 1] : "");
                            if (folder.Length > 0)
                            {
                                if (folder.ToLower().CompareTo(ssFolder.ToLower()) != 0)
                                {
                                    folder = "Importing - " + ssFolder;
                                    lblImport.Dispatcher.BeginInvoke(
                                        System.Windows.Threading.DispatcherPriority.Normal,
                                        updateImportLbl, (Utils.TruncatePath(System.IO.Path.GetFileName(folder), 40)));
                                }
                            } else {
                                    folder = "Importing - " + ssFolder;
                                    lblImport.Dispatcher.BeginInvoke(
                                        System.Windows.Threading.DispatcherPriority.Normal,
                                        updateImportLbl, (Utils.TruncatePath(System.IO.Path.GetFileName(folder), 40)));
                            }
                            // Only successful imports raise iCount. A false return or an exception
                            // is logged as Information, and the loop moves on to the next file.
                            res1 = ImportSoundFile(sfile, obj.errors, transaction);
                            if (res1) iCount++;
                            else Utils.LogWrite(LogEventType.Information,String.Format("Failed to import {0}", sfile.ToString()));
                        } catch (System.Exception ex) {
                            Utils.LogWrite(LogEventType.Information,ex.Message + " " + sfile);
                        }
                        // Progress counts every attempted file. The third of 8 files gives
                        // Math.Round(37.5), which rounds to the even value 38.
                        OpenWorker.ReportProgress((int)Math.Round(100.0 * (i + 1) / foundFiles.Count));
                        i++;
                        // An intermediate commit happens when the success count reaches 200, 300
                        // and so on. The first 200 imports share one transaction, and a new
                        // transaction is opened on the same connection after each commit.
                        if ((iCount > 100) && (iCount % 100) == 0)
                        {
                            transaction.Commit();
                            transaction.Dispose();
                            transaction = dbc.dbConnection.BeginTransaction();
                        }
                    }
                    // Commits whatever is left after the loop, including after a cancel, then
                    // closes both controllers.
                    transaction.Commit();
                    transaction.Dispose();
                    newDbc2.Close();
                    dbc.Close();

                    foundFiles.Clear();
                    // code is the number of successful imports and total is the number of files
                    // attempted.
                    obj.code = iCount;
                    obj.total = i;
                    e.Result = obj;
                }
            }
        }

        /// <summary>
        /// Keyboard handling for the suggestion list. Down moves from index 0 to 1. For any other
        /// valid index, the -1/+1 pair leaves the selection where it was, and Up behaves the same
        /// way. Return copies the suggestion into the first search box.
        /// </summary>
        private void lbSuggestion_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Down)
            {
                if (lbSuggestion.SelectedIndex < lbSuggestion.Items.Count && lbSuggestion.SelectedIndex >= 0)
                {
                    if (lbSuggestion.SelectedIndex == 0)
                    {
                        lbSuggestion.SelectedIndex += 1;
                    }
                    else
                    {
                        lbSuggestion.SelectedIndex -= 1;
                        lbSuggestion.SelectedIndex += 1;
                    }
                }
            }
            else if (e.Key == Key.Up)
            {
                if (lbSuggestion.SelectedIndex > 0)
                {
                    lbSuggestion.SelectedIndex -= 1;
                    lbSuggestion.SelectedIndex += 1;
                }
            }
            else if (e.Key == Key.Return)
            {
                // With no selection the typed text is kept. Either way, the list is hidden and the
                // other search fields come back.
                if (lbSuggestion.SelectedIndex >= 0)
                {
                    txtBoxSearch1.Text = lbSuggestion.SelectedItem.ToString();
                }
                lbSuggestion.Visibility = Visibility.Hidden;

                txtBoxSearch2.Visibility = Visibility.Visible;
                txtBoxSearch3.Visibility = Visibility.Visible;
                txtBoxSearch4.Visibility = Visibility.Visible;
                cboSearch4.Visibility = Visibility.Visible;

                Keyboard.Focus(txtBoxSearch1);
            }
        }

        /// <summary>
        /// A click needs a bound list and a selection. Unlike Return, it also runs the search at
        /// once through FillResults(false, 0).
        /// </summary>
        private void lbSuggestion_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (lbSuggestion.ItemsSource != null && lbSuggestion.SelectedIndex != -1)
            {
                txtBoxSearch1.Text = lbSuggestion.SelectedItem.ToString();
                Keyboard.Focus(txtBoxSearch1);
                txtBoxSearch2.Visibility = Visibility.Visible;
                txtBoxSearch3.Visibility = Visibility.Visible;
                txtBoxSearch4.Visibility = Visibility.Visible;
                cboSearch4.Visibility = Visibility.Visible;
                lbSuggestion.Visibility = Visibility.Hidden;

                FillResults(false, 0);
            }
        }

        private void btnWelcome_Clk(object sender, RoutedEventArgs e)
        {
            // HideWelcome is a storyboard resource defined with the window.
            Storyboard storyboard = (Storyboard)FindResource("HideWelcome");
            BeginStoryboard(storyboard);
        }

        private void chkWelcome_Checked(object sender, RoutedEventArgs e)
        {
            // Clearing firstRun is saved at once, together with the layouts of both grids.
            WindowMain.settings.firstRun = 0;
            WindowMain.settings.SaveSettings(this.dataGridResults, this.dgdDetails);
        }

        private void installSKI()
        {
            try {
                // The "runas" verb starts the installer elevated, which brings up the Windows
                // elevation prompt.
                ProcessStartInfo pInfo = new ProcessStartInfo(@"SKI-Installer.exe", "args");
                pInfo.Verb = "runas"; //indicates to elevate privileges
                using (Process p = new Process())
                {
                    p.StartInfo = pInfo;
                    p.Start();

                    // WaitForExit blocks the calling thread, here the UI thread when called from
                    // the label's MouseDown, until the installer exits.
                    p.WaitForExit();
                }
            } catch {}
        }

        private void lblTransferPath_Drop(object sender, System.Windows.DragEventArgs e)
        {
            this.setPathFromDrop(e);
        }

        private void dataGridResults_Sorting(object sender, Microsoft.Windows.Controls.DataGridSortingEventArgs e)
        {

        }

        private void mnuHideIndexes_Checked(object sender, RoutedEventArgs e)
        {
            // Only the flag is set here; nothing is refreshed, so it takes effect when the setting
            // is next read.
            settings.hideRecordsWithIndexGt1 = true;
        }

        private void mnuHideIndexes_Unchecked(object sender, RoutedEventArgs e)
        {
            settings.hideRecordsWithIndexGt1 = false;
        }

        private void chkIgnoreKeycommands_Checked(object sender, RoutedEventArgs e)
        {
        }

        private void mnuRenameCurrentDatabase_Click(object sender, RoutedEventArgs e)
        {
            // A database named with the "(S)" prefix is refused, with a message saying it lives on
            // a cubeSQL server.
            if (settings.strDatabase.StartsWith("(S)"))
            {
                ShowMessageBox(true, "       Can NOT Rename a cubeSQL Database!!!\r\n  This needs to be done from the cubeSQL Server", false);
                return;
            }
            var dialog = new WindowRenameDB(this);
            dialog.ShowDialog();
        }

        private void mnuSaveCurrentDatabaseAs_Click(object sender, RoutedEventArgs e)
        {
            if (settings.strDatabase.StartsWith("(S)"))
            {
                ShowMessageBox(true, "       Can NOT Resave a cubeSQL Database!!!\r\n  This needs to be done from the cubeSQL Server", false);
                return;
            }
            System.Windows.Forms.SaveFileDialog saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
            // The dialog opens in the user's Documents folder rather than next to the current
            // database.
            saveFileDialog1.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            saveFileDialog1.Filter = "Database File (*.db)|*.db";
            saveFileDialog1.FilterIndex = 1;
            saveFileDialog1.DefaultExt = "db";

            if (saveFileDialog1.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                SaveAsDatabase(saveFileDialog1.FileName);
            }
        }

        private void lblSKI_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            installSKI();
        }

        private void mnuTrimFileDestructively_Click(object sender, RoutedEventArgs e)
        {
            // SendWait sends a Delete keystroke to the focused control and waits until it is
            // processed, so the trim is done by whatever handles Delete there.
            System.Windows.Forms.SendKeys.SendWait("{DEL}");
        }

        private void mnuSetTransferPath_Click(object sender, RoutedEventArgs e)
        {
            SetTransferPath();
        }

        private void mnuSetWaveEditor_Click(object sender, RoutedEventArgs e)
        {
            SetWaveEditor();
        }

        private void bradavanTaglist_ContextMenuOpening(object sender, System.Windows.Controls.ContextMenuEventArgs e)
        {
            Storyboard storyboard = (Storyboard)FindResource("ShowMenuTaglist");
            BeginStoryboard(storyboard);
        }

        private void cmbVSTPresets_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Picking the second entry clears the selection straight away. The resulting
            // SelectionChanged sees index -1, so it does not repeat.
            if (this.cmbVSTPresets.SelectedIndex == 1) {
                this.cmbVSTPresets.SelectedIndex = -1;
            }
        }

        private void cmbItemStoreVSTPreset_Loaded(object sender, RoutedEventArgs e)
        {
            // On load, the preset selection is cleared, the autocomplete setting is copied from
            // the menu item's check state, and the splash window is closed.
            this.cmbVSTPresets.SelectedIndex = -1;
            if (this.mnuAutoComplete.IsChecked)
            {
                WindowMain.settings.autocomplete = true;
            }
            else
            {
                WindowMain.settings.autocomplete = false;
            }
            splash.Close();
        }

        private void grdDnDBar_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
        }

        private void grdDnDBar_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
        }

        /// <summary>
        /// newDatabaseName has no extension; the file stays in the same folder with ".db" added, so
        /// "C:\Libs\fx.db" renamed to "sfx2" becomes "C:\Libs\sfx2.db". File.Move throws if the
        /// target exists, and because it runs outside the try, that exception goes to the caller.
        /// </summary>
        public void RenameDatabase(string newDatabaseName)
        {
            System.IO.FileInfo f1 = new System.IO.FileInfo(settings.strDatabase);
            string dir = f1.DirectoryName;
            string file = dir + "\\" + newDatabaseName + ".db";
            System.IO.File.Move(settings.strDatabase, file);
            if (System.IO.File.Exists(file))
            {
                try
                {
                    int idx = -1;
                    int nI;
                    // The old entry is found by the old path, so this search must run before
                    // strDatabase is changed below.
                    for (nI = 0; nI < settings.MRUDatabases.Count; nI++)
                    {
                        if (settings.MRUDatabases[nI].Path.ToLower().CompareTo(settings.strDatabase.ToLower()) == 0)
                        {
                            idx = nI;
                            break;
                        }
                    }
                    if (idx >= 0) settings.MRUDatabases.RemoveAt(idx);

                    FileInfo fi = new FileInfo(file);
                    cmbDBHotSwapItem item = new cmbDBHotSwapItem();
                    item.Path = file;
                    item.Name = fi.Name;
                    item.type = "l";
                    // The new entry gets type "l", and the combo box is refreshed before it is
                    // selected.
                    if (!settings.MRUDatabases.Contains(item))
                        settings.MRUDatabases.Add(item);
                    cmbDBHotSwap.Items.Refresh();

                    settings.strDatabase = file;
                    cmbDBHotSwap.SelectedItem = item;
                    lblDBHotSwap.Content = Utils.TruncatePath(settings.strDatabase, 40);
                    lblDBHotSwap.ToolTip = settings.strDatabase;
                    lblDBLocation.Content = Utils.TruncatePath(settings.strDatabase, 40);
                    lblDBLocation.ToolTip = settings.strDatabase;
                    // The connection fields are set before dbc is rebuilt; Open is called without
                    // a path. FillResults then reloads the results grid from the renamed file.
                    clsGetConnection.whichCon = "sqlite";
                    clsGetConnection.dbName = settings.strDatabase;
                    dbc.Close();
                    dbc = new DatabaseController_New();
                    dbc.Open();
                    FillResults(false, 0);
                } catch (System.Exception ex) {
                    ShowError("RenameDatabase", ex.Message);
                }
            }
        }

        /// <summary>
        /// Works like RenameDatabase, but the original file and its MRU entry stay, and the window
        /// switches to the copy. Errors are shown under the title "RenameDatabase" here too.
        /// </summary>
        public void SaveAsDatabase(string newDatabaseName)
        {
            // File.Copy overwrites an existing target, which the save dialog has already asked
            // the user to confirm.
            File.Copy(settings.strDatabase, newDatabaseName, true);
            if (System.IO.File.Exists(newDatabaseName))
            {
                try
                {
                    FileInfo fi = new FileInfo(newDatabaseName);
                    cmbDBHotSwapItem item = new cmbDBHotSwapItem();
                    item.Path = newDatabaseName;
                    item.Name = fi.Name;
                    item.type = "l";
                    if (!settings.MRUDatabases.Contains(item))
                        settings.MRUDatabases.Add(item);
                    cmbDBHotSwap.Items.Refresh();

                    settings.strDatabase = newDatabaseName;
                    cmbDBHotSwap.SelectedItem = item;
                    lblDBHotSwap.Content = Utils.TruncatePath(settings.strDatabase, 40);
                    lblDBHotSwap.ToolTip = settings.strDatabase;
                    lblDBLocation.Content = Utils.TruncatePath(settings.strDatabase, 40);
                    lblDBLocation.ToolTip = settings.strDatabase;
                    clsGetConnection.whichCon = "sqlite";
                    clsGetConnection.dbName = settings.strDatabase;
                    dbc.Close();
                    dbc = new DatabaseController_New();
                    dbc.Open();
                    FillResults(false, 0);
                } catch (System.Exception ex) {
                    ShowError("RenameDatabase", ex.Message);
                }
            }
        }

        private void chkThesaurus_Checked(object sender, RoutedEventArgs e)
        {
            // Old providers are detached before the managers are replaced, so the discarded
            // managers have no data source.
            if (_acmBingSuggestion1 != null)
            {
                _acmBingSuggestion1.DataProvider = null;
            }
            if (_acmBingSuggestion2 != null)
            {
                _acmBingSuggestion2.DataProvider = null;
            }
            // With the thesaurus on, the first box's manager is tied to the second box, and the
            // provider is built with the value 5.
            _acmBingSuggestion1 = new AutoCompleteManager(txtBoxSearch1, txtBoxSearch2);
            _BingSuggestion1 = new BingSuggestionProvider(settings, 5);
            _acmBingSuggestion1.DataProvider = _BingSuggestion1;
            _acmBingSuggestion1.Asynchronous = true;

            if (_BingSuggestion1.initXMLDocument())
            {
                // The second box is cleared only when initXMLDocument reports success.
                txtBoxSearch2.Text = ""; // thesaurus will fill 
            }
            // The second category combo copies the first one's selection and is then disabled and
            // hidden.
            cboSearch2.SelectedIndex = cboSearch1.SelectedIndex;
            cboSearch2.IsEnabled = false;
            cboSearch2.Visibility = Visibility.Collapsed;
            txtBoxSearch2.Foreground = System.Windows.Media.Brushes.LightGreen;
            lbThesaurus.Visibility = Visibility.Visible;

            ThesaurusEnabled();
            // Setting Text twice raises the box's change notifications again. The text ends as it
            // was, minus any leading or trailing spaces.
            txtBoxSearch1.Text = txtBoxSearch1.Text + " ";
            txtBoxSearch1.Text = txtBoxSearch1.Text.Trim();
        }

        private void chkThesaurus_Unchecked(object sender, RoutedEventArgs e)
        {
            // Nothing changes unless bSearched is set; the thesaurus state and setting then stay
            // as they were.
            if (bSearched) {
                if (_acmBingSuggestion1 != null)
                {
                    _acmBingSuggestion1.DataProvider = null;
                }
                if (_acmBingSuggestion2 != null)
                {
                    _acmBingSuggestion2.DataProvider = null;
                }
                // Each box gets its own manager with no linked second box, using providers built
                // with 1 and 2.
                _acmBingSuggestion1 = new AutoCompleteManager(txtBoxSearch1, null);
                _BingSuggestion1 = new BingSuggestionProvider(settings, 1);
                _acmBingSuggestion1.DataProvider = _BingSuggestion1;
                _acmBingSuggestion1.Asynchronous = true;

                _acmBingSuggestion2 = new AutoCompleteManager(txtBoxSearch2, null);
                _acmBingSuggestion2.DataProvider = new BingSuggestionProvider(settings, 2);
                _acmBingSuggestion2.Asynchronous = true;
                cboSearch2.IsEnabled = true;
                cboSearch2.Visibility = Visibility.Visible;
                lbThesaurus.Visibility = Visibility.Collapsed;
                txtBoxSearch2.Foreground = System.Windows.Media.Brushes.White;
                txtBoxSearch2.Text = "";
                ThesaurusDisabled();
            }
        }

        private void btnSettingThesaurus_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new WindowThesaurus();
            dialog.Show();
        }

        private void mnuOptionsThesaurus_Checked(object sender, RoutedEventArgs e)
        {
            // The menu item only sets the check box; the check box handlers do the work.
            chkThesaurus.IsChecked = true;
        }

        private void mnuOptionsThesaurus_UnChecked(object sender, RoutedEventArgs e)
        {
            chkThesaurus.IsChecked = false;
        }

        /// <summary>
        /// Setting IsChecked to a value it already has raises no new Checked or Unchecked event.
        /// This lets the check box and the menu item set each other without looping.
        /// </summary>
        private void ThesaurusEnabled()
        {
            if ( chkThesaurus != null ) chkThesaurus.IsChecked = true;
            if ( mnuOptionsThesaurus != null ) mnuOptionsThesaurus.IsChecked = true;
            WindowMain.settings.bThesaurus = true;
        }

        private void ThesaurusDisabled()
        {
            if ( chkThesaurus != null ) chkThesaurus.IsChecked = false;
            if ( mnuOptionsThesaurus != null ) mnuOptionsThesaurus.IsChecked = false;

            this.chkThesaurus.IsChecked = false;
            this.mnuOptionsThesaurus.IsChecked = false;
            WindowMain.settings.bThesaurus = false;
        }
        private void chkSocial_Checked(object sender, RoutedEventArgs e)
        {
            this.grdSocial.Visibility = Visibility.Visible;
        }

        private void chkSocial_UnChecked(object sender, RoutedEventArgs e)
        {
            this.grdSocial.Visibility = Visibility.Collapsed;
        }

        public void SaveSettings()
        {
            // Locking on the shared settings object keeps this save from running at the same time
            // as other code that locks it.
            lock (settings) {
                settings.SaveSettings(this.dataGridResults, dgdDetails);
            }
        }

        private void btnSettingsAutoComplete_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new WindowAutoComplete(this);
            dialog.Show();
        }

        private void mnuAutoComplete_Checked(object sender, RoutedEventArgs e)
        {
            // Both the Checked and Unchecked handlers read the item's current state, so either
            // event leaves the setting matching the check mark.
            if (this.mnuAutoComplete.IsChecked == true)
            {
                WindowMain.settings.autocomplete = true;
            }
            else
            {
                WindowMain.settings.autocomplete = false;
            }
        }

        private void mnuAutoComplete_Unchecked(object sender, RoutedEventArgs e)
        {
            if (this.mnuAutoComplete.IsChecked == true)
            {
                WindowMain.settings.autocomplete = true;
            }
            else
            {
                WindowMain.settings.autocomplete = false;
            }
        }

        private void tabOptions_Unchecked(object sender, RoutedEventArgs e)
        {
            // The options window saves its values before the main settings are written with the
            // grid layouts.
            windowSettings.Save();
            settings.SaveSettings(this.dataGridResults, dgdDetails);
        }

        private void chkThesaurus_Click(object sender, RoutedEventArgs e)
        {
            // A Ctrl+click also opens the thesaurus settings window; the check box still toggles
            // as usual.
            if ((System.Windows.Forms.Control.ModifierKeys & Keys.Control) == Keys.Control) {
                btnSettingThesaurus_Click(null, null);
            }
        }

        private void lblReWire_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            _SoundPlayer.KillReWire();
        }

        /// <summary>
        /// Builds a four-item menu from scratch. Every item is disabled for "(S)" server databases.
        /// Because new items are created each time, handlers never pile up on old ones.
        /// </summary>
        public void cmbDBHotSwap_CreateContextMenu()
        {
            bool on_local_system = true;
            if (WindowMain.settings.strDatabase.StartsWith("(S)"))
            {
                on_local_system = false;
            }

            System.Windows.Controls.ContextMenu menu = new System.Windows.Controls.ContextMenu();
            System.Windows.Controls.MenuItem ite1 = new System.Windows.Controls.MenuItem();
            ite1.Header = "Rename Current Database";
            ite1.IsCheckable = false;
            ite1.IsEnabled = on_local_system;
            menu.Items.Add(ite1);
            ite1.Click += new RoutedEventHandler(mnuRenameCurrentDatabase_Click);
    
            System.Windows.Controls.MenuItem ite2 = new System.Windows.Controls.MenuItem();
            ite2.Header = "Save Current Database As...";
            ite2.IsCheckable = false;
            ite2.IsEnabled = on_local_system;
            menu.Items.Add(ite2);
            ite2.Click += new RoutedEventHandler(mnuSaveCurrentDatabaseAs_Click);
    
            System.Windows.Controls.MenuItem ite3 = new System.Windows.Controls.MenuItem();
            ite3.Header = "Delete Current Database";
            ite3.IsCheckable = false;
            ite3.IsEnabled = on_local_system;
            menu.Items.Add(ite3);
            ite3.Click += new RoutedEventHandler(deleteCurrentDB);
    
            System.Windows.Controls.MenuItem ite4 = new System.Windows.Controls.MenuItem();
            ite4.Header = "Clear All Records in Current Database";
            ite4.IsCheckable = false;
            ite4.IsEnabled = on_local_system;
            menu.Items.Add(ite4);
            ite4.Click += new RoutedEventHandler(mnuClearDatabaseRecords_Click);
    
            this.cmbDBHotSwap.ContextMenu = menu;
        }

        private void cmbDBHotSwap_ContextMenuOpening(object sender, System.Windows.Controls.ContextMenuEventArgs e)
        {
            // The menu is offered only when the combo box has entries and IsV4 is set; a null
            // ContextMenu means nothing opens.
            if (this.cmbDBHotSwap.Items.Count > 0 && IsV4)
            {
                cmbDBHotSwap_CreateContextMenu();
            }
            else {
                this.cmbDBHotSwap.ContextMenu = null;
            }
        }
    }
}

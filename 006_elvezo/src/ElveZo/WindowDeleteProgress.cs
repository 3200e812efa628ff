/*
 * Deletes the rows listed in DeleteParams.deletedRows on a BackgroundWorker while this window
 * shows progress, then records the outcome in Results and closes itself. The worker first collects
 * the row ids and deletes them from the database in a single call. It then walks the rows again:
 * when bDeleteFiles is set it sends each sound file and its cache file to the recycle bin, and it
 * removes the row from the main window's table on the UI thread. Progress events update the text
 * and the bar. On completion the main grid gets a selected row, the database connection is closed
 * and the table's pending changes are accepted.
 */
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows;
using System;
using System.ComponentModel;
using System.Windows.Threading;
using System.IO;
using Microsoft.VisualBasic.FileIO;

namespace ElveZo
{
    public partial class WindowDeleteProgress : Window
    {
        /// <summary>
        /// Created and started in the constructor. ProgressChanged and RunWorkerCompleted are
        /// raised on the UI thread that created it, so they may touch controls directly.
        /// </summary>
        BackgroundWorker backgroundWorker1;
        /// <summary>
        /// Stays UNDEFINED until RunWorkerCompleted sets ERROR, CANCEL or OK, so the caller should
        /// read it only after the window has closed.
        /// </summary>
        public ElveZoResults Results;
        /// <summary>
        /// Set only when the worker completes, from rparams.iFile.
        /// </summary>
        int rfiles;
        DeleteParams rparams;

        public WindowDeleteProgress(ref DeleteParams parm)
        {
            InitializeComponent();
            Results = ElveZoResults.UNDEFINED;
            txtProgress.Text = "Initialization...";
            txtDetail.Text = "";
            rparams = parm;
            backgroundWorker1 = new BackgroundWorker();
            backgroundWorker1.WorkerReportsProgress = true;
            backgroundWorker1.WorkerSupportsCancellation = true;
            backgroundWorker1.DoWork += new DoWorkEventHandler(backgroundWorker1_DoWork);
            backgroundWorker1.RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundWorker1_RunWorkerCompleted);
            backgroundWorker1.ProgressChanged += new ProgressChangedEventHandler(backgroundWorker1_ProgressChanged);
            // The work starts at once, before the window is shown. The three handlers are attached
            // first so that no event is missed.
            backgroundWorker1.RunWorkerAsync(rparams);
        }
        private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;

            // Runs on a pool thread. Any exception thrown by ProgressFiles reaches
            // RunWorkerCompleted as e.Error instead of crashing the thread, and the returned count
            // becomes e.Result.
            e.Result = ProgressFiles((DeleteParams)e.Argument, worker, e);
        }

        private void backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            string msg;

            // Error is tested before Cancelled, so a failure is reported as ERROR even if a cancel
            // was also requested.
            if (e.Error != null)
            {
                msg = e.Error.Message ?? "";
                WindowMain.ShowError("WindowDeleteProgress.backgroundWorker1_RunWorkerCompleted", msg);
                Utils.LogWrite(LogEventType.Error, msg);
                Results = ElveZoResults.ERROR;
            }
            else if (e.Cancelled)
            {
                msg = "User cancel delete operation";
                Utils.LogWrite(LogEventType.Warning, msg);
                Results = ElveZoResults.CANCEL;
            }
            else
            {
                msg = "Delete operation succesfully completed";
                Utils.LogWrite(LogEventType.Information, msg);
                Results = ElveZoResults.OK;
            }

            // This count summary is logged on every branch, including error and cancel, and uses
            // rparams.iFile as the number processed.
            string type = (rparams.bDeleteFiles) ? "file(s)" : "record(s)";
            rfiles = rparams.iFile;
            msg = "Succesfully delete " + rfiles.ToString() + " " + type;
            Utils.LogWrite(LogEventType.Information, msg);
            DataRow drow;
            int id;
            // When bFound2 is set, the grid row whose id equals rparams.id is selected. Otherwise
            // the first row is selected. An empty grid leaves the selection as it was.
            if(rparams.bFound2) {
                foreach (DataRowView dv in WindowMain.self.dataGridResults.Items)
                {
                    drow = dv.Row;
                    id = Convert.ToInt32(drow["id"].ToString());
                    if (id == rparams.id)
                    {
                        WindowMain.self.dataGridResults.SelectedItem = dv;
                        break;
                    }
                }
            }
            else {
                foreach (DataRowView dv in WindowMain.self.dataGridResults.Items)
                {
                    WindowMain.self.dataGridResults.SelectedItem = dv;
                    break;
                }
            }
            // The connection opened by ProgressFiles on the worker thread is closed here on every
            // outcome. AcceptChanges then commits whatever changes are still pending in the table.
            WindowMain.self.dbc.Close();
            WindowMain.self._SoundDataTable.AcceptChanges();
            WindowMain.self.dataGridResults.Focus();
            Close();
        }

        private void backgroundWorker1_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // UserState is the same DeleteParams object that ProgressFiles passes to
            // ReportProgress.
            DeleteParams parms = (DeleteParams)e.UserState;

            string type = (parms.bDeleteFiles) ? "file(s)" : "record(s)";
            txtProgress.Text = "Delete "+ type +": " + (parms.iFile+1).ToString() + "/" + parms.deletedRows.Count.ToString();
            txtDetail.Text = "Progress " + e.ProgressPercentage.ToString() + "%";
            progressBar1.Value = (double)e.ProgressPercentage;
        }

        private void CancelProgress(object sender, RoutedEventArgs e)
        {
            // CancelAsync only raises CancellationPending. ProgressFiles polls it at three points,
            // so the stop takes effect at the next check, not immediately.
            backgroundWorker1.CancelAsync();
        }

        public long ProgressFiles(DeleteParams parms, BackgroundWorker worker, DoWorkEventArgs e)
        {
            string title = "WindowProgressDelete.ProgressFiles";

            e.Result = parms;
            // The controller is created lazily. If Open fails, the exception ends the worker and
            // the completion handler reports ERROR.
            if(WindowMain.self.dbc == null)
            {
                WindowMain.self.dbc = new DatabaseController_New();
            }
            if (WindowMain.self.dbc.Open() == false)
            {
                throw new InvalidOperationException(title + ": Couldn't open current database");
            }
            else
            {
                // First pass: ai is sized to the row count, and ii ends equal to that count unless
                // a cancel returns early. An early return happens before anything is deleted and
                // leaves iFile unchanged.
                int[] ai = new int[parms.deletedRows.Count];
                int ii = 0;
                foreach (DataRow row in parms.deletedRows)
                {
                    if (worker.CancellationPending)
                    {
                        // Set the e.Cancel flag so that the WorkerCompleted event
                        // knows that the process was cancelled.
                        e.Cancel = true;
                        return parms.iFile;
                    }

                    // The id is converted to int. A value that cannot be converted throws out of
                    // the worker, and the run ends as ERROR.
                    ai[ii] = Convert.ToInt32(row["id"]);
                    ++ii;
                }
                try
                {
                    // This is the last cancel point before the database delete. A later cancel
                    // stops only the file removal: the database rows are already gone, so their
                    // table rows are still removed.
                    if (worker.CancellationPending)
                    {
                        // Set the e.Cancel flag so that the WorkerCompleted event
                        // knows that the process was cancelled.
                        e.Cancel = true;
                        return parms.iFile;
                    }
                    // A single call deletes all ii ids from the database.
                    WindowMain.self.dbc.Delete(ii, ai);
                }
                catch (Exception ex)
                {
                    // A database failure is logged and ends the operation as an error, before
                    // any file or table removal.
                    Utils.LogWrite(LogEventType.Warning, title + ": " + ex.Message);
                    throw;
                }
                foreach (DataRow row in parms.deletedRows)
                {
                    // A cancel in this pass does not leave the loop. File removal is skipped for
                    // this row and every later one, but their table rows are still removed and
                    // iFile still advances, so the count covers every row.
                    if (worker.CancellationPending)
                    {
                        // Set the e.Cancel flag so that the WorkerCompleted event
                        // knows that the process was cancelled.
                        e.Cancel = true;
                    }

                    try
                    {
                        // do the deletion
                        if (parms.bDeleteFiles && !e.Cancel)
                        {
                            SelectedRow sr = new SelectedRow();
                            sr.id = Convert.ToInt32(row["id"].ToString());
                            sr.sFolder = row["folder"].ToString();
                            sr.sSourceFilename = row["filename"].ToString();
                            // A file that no longer exists is skipped without any message.
                            if (File.Exists(sr.sFullPath))
                            {
                                // The Visual Basic FileSystem call sends the file to the recycle
                                // bin and shows a dialog only if the delete fails.
                                FileSystem.DeleteFile(sr.sFullPath, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                            }
                            if (WindowMain.self.sCachePath != null)
                            {
                                // The cache path is joined by plain concatenation, so sCachePath
                                // must already end with a directory separator.
                                string path = WindowMain.self.sCachePath + sr.sFilenameOnly + ".wf";
                                if( File.Exists(path) ) {
                                    FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                                }
                            }
                        }
                        // Invoke blocks the worker until the UI thread has run the removal.
                        // Rows.Find requires the table to have a primary key, and the check skips
                        // a row that is no longer in the table.
                        WindowMain.self.Dispatcher.Invoke(new Action(() =>
                        {
                            if (WindowMain.self._SoundDataTable.Rows.Find(row["id"]) != null)
                            {
                                WindowMain.self._SoundDataTable.Rows.Remove(row);
                            }
                        }));
                    }
                    catch (Exception ex)
                    {
                        // A failure on one row is only logged. The loop goes on, and iFile still
                        // advances for that row.
                        Utils.LogWrite(LogEventType.Warning, title + ": " + ex.Message);
                    }

                    parms.iFile = parms.iFile + 1;

                    // The division is integer division done before the cast, so 0.05 never rounds
                    // anything up. For example, with 1 of 3 rows done, 100/3 gives 33, plus 0.05
                    // is 33.05, which truncates to 33.
                    int percentComplete = (int)(0.05 + parms.iFile * 100 / parms.deletedRows.Count);

                    worker.ReportProgress(percentComplete, parms);
                }

            }
            return parms.iFile;
        }

    }
}

/*
 * Runs one database job on a BackgroundWorker while this window shows status text, then records
 * the outcome in Results. The type passed to the constructor picks the job: "rm_playback" runs
 * RemovePlaybackRegion, and any other value runs RemoveDuplicates. The same check picks the status
 * and log messages. The worker starts in the constructor, and each job puts a new
 * DatabaseController_New into WindowMain.self.dbc and opens it. The completion handler closes that
 * controller, refreshes the main window's results and closes this window whatever the outcome.
 * Results starts as UNDEFINED and ends as ERROR, CANCEL or OK.
 */
using System;
using System.Windows;
using System.ComponentModel;
using Un4seen.Bass;

namespace ElveZo
{
    /// <summary>
    /// Interaction logic for WindowRemoveDuplicatesProgress.xaml
    /// </summary>
    public partial class WindowRemoveDuplicatesProgress : Window
    {
        private BackgroundWorker backgroundWorker1;
        public ElveZoResults Results;
        public string type = "";

        public WindowRemoveDuplicatesProgress(string typeIn)
        {
            InitializeComponent();

            type = typeIn;
            Results = ElveZoResults.UNDEFINED;
            if (type == "rm_playback")
            {
                txtProgress.Text = "Removing Playback Regions";
            }
            else
            {
                txtProgress.Text = "Removing Duplicate Records";
            }
            txtDetail.Text = "Please wait...";

            backgroundWorker1 = new BackgroundWorker();
            backgroundWorker1.WorkerReportsProgress = true;
            backgroundWorker1.WorkerSupportsCancellation = true;
            backgroundWorker1.DoWork += new DoWorkEventHandler(backgroundWorker1_DoWork);
            backgroundWorker1.RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundWorker1_RunWorkerCompleted);
            backgroundWorker1.ProgressChanged += new ProgressChangedEventHandler(backgroundWorker1_ProgressChanged);
            // The argument true becomes e.Argument, and each job first copies it into e.Result
            // before DoWork overwrites e.Result with the job's bool return value.
            backgroundWorker1.RunWorkerAsync(true);
        }

        private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;

            if (type == "rm_playback")
            {
                e.Result = RemovePlaybackRegion(e.Argument, worker, e);
            }
            else
            {
                e.Result = RemoveDuplicates(e.Argument, worker, e);
            }
        }

        private void backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            string msg;

            // Error must be checked first, because reading e.Result after the job threw raises an
            // exception instead of returning a value.
            if (e.Error != null)
            {
                msg = e.Error.Message ?? "";
                WindowMain.ShowError("WindowRemoveDuplicatesProgress.backgroundWorker1_RunWorkerCompleted", msg);
                Utils.LogWrite(LogEventType.Error, msg);
                Results = ElveZoResults.ERROR;
            }
            else if (e.Cancelled)
            {
                if (type == "rm_playback")
                {
                    msg = "User cancel remove playback region operation";
                }
                else
                {
                    msg = "User cancel remove duplicates operation";
                }
                Utils.LogWrite(LogEventType.Warning, msg);
                Results = ElveZoResults.CANCEL;
            }
            else if (e.Result is bool && !(bool)e.Result)
            {
                // A false result means the database failed to open, and the job has already shown
                // its own error dialog before returning.
                msg = "Couldn't open current database";
                Utils.LogWrite(LogEventType.Error, msg);
                Results = ElveZoResults.ERROR;
            }
            else
            {
                if (type == "rm_playback")
                {
                    msg = "Remove playback region operation succesfully completed";
                }
                else
                {
                    msg = "Remove duplicates operation succesfully completed";
                }
                Utils.LogWrite(LogEventType.Information, msg);
                Results = ElveZoResults.OK;
            }

            // Runs on all four outcomes, closing whichever controller the job stored, including
            // one that failed to open.
            WindowMain.self.dbc.Close();
            WindowMain.self.FillResults(true, 0);
            Close();
        }

        private void backgroundWorker1_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (type == "rm_playback")
            {
                txtProgress.Text = "Removing Playback Regions";
            }
            else
            {
                txtProgress.Text = "Removing Duplicate Records";
            }
            txtDetail.Text = "Please wait...";
        }

        private void CancelProgress(object sender, RoutedEventArgs e)
        {
            // CancelAsync only sets CancellationPending, which each job checks once, right after
            // opening the database, so a cancel after that point no longer stops the work.
            backgroundWorker1.CancelAsync();
        }

        // remove duplicate records
        public bool RemoveDuplicates(object parms, BackgroundWorker worker, DoWorkEventArgs e)
        {
            string title = "WindowRemoveDuplicatesProgress.RemoveDuplicates";
            e.Result = parms;

	        // Runs on the worker thread and replaces the shared controller that the completion
	        // handler later closes.
	        WindowMain.self.dbc = new DatabaseController_New();
            if (!WindowMain.self.dbc.Open())
	        {
		        WindowMain.ShowError(title, "Couldn't open current database");
		        return false;
	        }

            if (worker.CancellationPending)
            {
                e.Cancel = true;
                return false;
            }

            // Raises ProgressChanged on the UI thread, which only resets the same text the
            // constructor set.
            worker.ReportProgress(0, null);
	        // The removal itself runs on the worker thread, unlike the playback job, which hands
	        // its work to the UI thread.
	        WindowMain.self.dbc.RemoveDuplicates();

            return true;
        }

        // remove playback regions
        public bool RemovePlaybackRegion(object parms, BackgroundWorker worker, DoWorkEventArgs e)
        {
            string title = "WindowRemoveDuplicatesProgress.RemovePlaybackRegion";
            e.Result = parms;

	        WindowMain.self.dbc = new DatabaseController_New();
            if (!WindowMain.self.dbc.Open())
	        {
		        WindowMain.ShowError(title, "Couldn't open current Database");
		        return false;
	        }

            if (worker.CancellationPending)
            {
                e.Cancel = true;
                return false;
            }

            worker.ReportProgress(0, null);
	        // Dispatcher.Invoke runs the main window's removal on the UI thread and blocks the
	        // worker until it returns, so the completion handler fires only after the removal has
	        // finished.
	        this.Dispatcher.Invoke((Action)(() =>
	        {
				WindowMain.self.RemovePlaybackRegion();
	        }));

            return true;
	    }
    }
}

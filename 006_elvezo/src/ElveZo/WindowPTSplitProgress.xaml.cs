/*
 * Shows progress while a list of audio files is split into per-channel files and each channel is
 * spotted as a region, all on a BackgroundWorker that the constructor starts. DoWork runs
 * ProgressFiles off the UI thread. ProgressChanged updates the text and bar from the shared
 * PTSplitParams, and RunWorkerCompleted records the outcome in Results and closes the window. The
 * cancel button only requests cancellation, which ProgressFiles checks before each file. Per-file
 * failures go into parms.errors, and rfiles counts the files split and spotted without error.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.ComponentModel;
using System.IO;

namespace ElveZo
{
    public partial class WindowPTSplitProgress : Window
    {
        BackgroundWorker backgroundWorker1;
        /// <summary>
        /// Stays UNDEFINED until the worker finishes, then holds OK, CANCEL or ERROR; read it after
        /// the window closes.
        /// </summary>
        public ElveZo.ElveZoResults Results;
        /// <summary>
        /// Written on the worker thread and read in the completion handler.
        /// </summary>
        int rfiles;
        PTSplitParams rparams;

        public WindowPTSplitProgress(ref PTSplitParams parms)
        {
            InitializeComponent();

            Results = ElveZoResults.UNDEFINED;
            this.txtProgress.Text = "Sending File to Pro Tools...";
            this.txtDetail.Text = "Please Wait...";
            rparams = parms;

            backgroundWorker1 = new BackgroundWorker();

            // Create a background worker thread that ReportsProgress &
            // SupportsCancellation
            // Hook up the Do-Work event, RunWorkerCompleted event, and
            // ProgressChanged event
            backgroundWorker1.WorkerReportsProgress = true;
            backgroundWorker1.WorkerSupportsCancellation = true;

            backgroundWorker1.DoWork += new DoWorkEventHandler(backgroundWorker1_DoWork);
            backgroundWorker1.RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundWorker1_RunWorkerCompleted);
            backgroundWorker1.ProgressChanged += new ProgressChangedEventHandler(backgroundWorker1_ProgressChanged);

            // The work starts as soon as the window is constructed, before it is shown.
            backgroundWorker1.RunWorkerAsync(parms);
        }

        private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            // The sender is the BackgroundWorker object we need it to
            // report progress and check for cancellation.
            BackgroundWorker worker = sender as BackgroundWorker;


            // The returned file count replaces the Result that ProgressFiles assigned itself.
            e.Result = ProgressFiles((PTSplitParams)e.Argument, worker, e);

        }

        private void backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {

            string msg;
            // An exception thrown in ProgressFiles arrives here as e.Error; it is shown, logged
            // and mapped to ERROR.
            if (e.Error != null)
            {
                msg = e.Error.Message ?? "";
                WindowMain.ShowError("WindowPTSplitProgress.backgroundWorker1_RunWorkerCompleted", msg);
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
                // Reports rfiles, which leaves out files stopped by a spotting failure.
                msg = "Succesfully splitted " + rfiles.ToString() + " files";
                Utils.LogWrite(LogEventType.Information, msg);
            }

            Close();
        }

        private void backgroundWorker1_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // The progress percentage is a property of e
            PTSplitParams obj = (PTSplitParams)e.UserState;
            string msg = "file(s)";
            // iFile is already advanced when progress is reported, so after the first of three
            // files this shows "2/3" with 33%.
            this.txtProgress.Text = "Split " + msg + ": " + (obj.iFile + 1).ToString() + "/" + obj.items.Count.ToString();
            this.txtDetail.Text = "Progress " + e.ProgressPercentage.ToString() + "%";
            this.progressBar1.Value = e.ProgressPercentage;
        }

        /// <summary>
        /// Only sets CancellationPending; the file in progress completes before the loop stops.
        /// </summary>
        private void CancelProgress(object sender, RoutedEventArgs e)
        {
            // Cancel the asynchronous operation.
            this.backgroundWorker1.CancelAsync();
        }


        /// <summary>
        /// Returns the number of files processed, including those whose spotting failed. Those
        /// failures are recorded in parms.errors and do not end the run.
        /// </summary>
        public long ProgressFiles(PTSplitParams parms, BackgroundWorker worker, DoWorkEventArgs e)
        {

            //to direct bext.link part of the file
            short iTimeRef = 0;
            if (WindowMain.self.XfertoPTBinOnly)
                iTimeRef = -999;

            // Assign the result of the computation
            // to the Result property of the DoWorkEventArgs
            // object. This is will be available to the 
            // RunWorkerCompleted eventhandler.
            e.Result = parms;

            for (int i = 0; i < parms.items.Count; i++)
            {
                // Checked once per file, so a cancelled run returns the count of files done so
                // far.
                if (worker.CancellationPending)
                {
                    // Set the e.Cancel flag so that the WorkerCompleted event
                    // knows that the process was cancelled.
                    e.Cancel = true;
                    return parms.iFile;
                }
                string trackname = parms.items[i].Name;
                string marker = parms.items[i].Description;
                string ext = System.IO.Path.GetExtension(trackname);
                bool zoomed = parms.items[i].Zoomed;

                int nchannels = 0;

                bool bsingleFile = false;

                long regionStart = 0;
                long regionEnd = 0;
                using (WaveSplitter wavSplit = new WaveSplitter())
                {
                    bool bok = true;
                    if (wavSplit.Split(trackname, WindowMain.settings.strTransferPath))
                    {
                        nchannels = wavSplit.channelFile.Count;
                        // With one channel the marker is used as it is; with more, each channel
                        // file gets the channel extension appended.
                        bsingleFile = (nchannels == 1 ? true : false);
                    
                        regionStart = 0;
                        regionEnd = (long)wavSplit.channelSamples;

                        //at pt spotted channel file need to shift overlap region
                        if (zoomed)
                        {
                            // For zoomed items the stored region bounds are divided by channel
                            // count times two, so RegionStart 4800 on a two-channel file gives
                            // 1200. Otherwise the whole channel, from 0 to channelSamples, is
                            // spotted.
                            regionStart = (long)parms.items[i].RegionStart / (nchannels * 2);
                            regionEnd = (long)parms.items[i].RegionEnd / (nchannels * 2);
                        }

                        for (int j = 0; j < wavSplit.channelFile.Count; j++)
                        {
                            //PT splitter
                            PTRegionSpotter ptRegion = new PTRegionSpotter(wavSplit.channelFile[j], regionStart, regionEnd);
                            string msg = bsingleFile ? marker : string.Format("{0}{1}", marker, wavSplit.ChannelExtension(j, nchannels));
                            if (!ptRegion.Spot(iTimeRef, 0, Convert.ToInt16(j + 1), msg))
                            {
                                parms.errors.Add("Couldn't spot file\r\n" + trackname);
                                bok = false;
                                // Leaves only the channel loop: the remaining channels of this
                                // file are skipped and work continues with the next file.
                                break;
                            }
                        }
                    }
                    else
                    {
                        parms.errors.Add("Couldn't spot file\r\n" + trackname + "\r\n" + wavSplit.error);
                        bok = false;
                        // A failed split leaves the whole file loop. The source is not deleted, no
                        // progress is reported, and the count so far is returned as a normal
                        // completion.
                        break;
                    }
                    //the number of spotted files (channels)
                    rfiles = (bok == true ? rfiles + 1 : rfiles);
                }

                // Every attempt that reaches here deletes the source file, whether spotting
                // succeeded or not; a failed delete is only logged.
                if (System.IO.File.Exists(trackname))
                {
                    try
                    {
                        System.IO.File.Delete(trackname);
                    }
                    catch (Exception ex)
                    {
                        Utils.LogWrite(LogEventType.Warning, string.Format("SpotPT: Couldn't delete channel file {0}", trackname));
                        Utils.LogWrite(LogEventType.Warning, "SpotPT: " + ex.Message);
                    }
                }
                parms.iFile = parms.iFile + 1;
                //status at 100
                int percent = (int)(0.05 + (parms.iFile) * 100 / parms.items.Count);
                worker.ReportProgress(percent, parms);
            }
            return parms.iFile;
        }
    }
}

/*
 * Drives the waveform's cloud-download overlay for streamed sounds. StartCloudProgress picks one
 * of two paths: a locally cached cloud file just hides the overlay, while a remote stream starts a
 * background thread running CloudProgressRun. That thread polls the first player stream's download
 * position and shrinks the overlay rectangle on the UI thread. isDownloading and
 * cloudProgressThread are shared between these calls. CloseDownloadFile sets isLocalCloud when a
 * download file was open, steering the next start to the local path.
 */
using Avalonia.Threading;
using elvezo.Database;
using elvezo.Helper;
using elvezo.Services;
using elvezo.ViewModels.Tools;
using elvezo.WPFSoundVisualizationLib;
using ReactiveUI;
using System;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Threading;
using Un4seen.Bass;

namespace elvezo.ViewModels
{
    partial class MainWindowViewModel
    {


        #region Prop
        /// <summary>
        /// Reading strips any query string and stores the stripped value back. For example,
        /// "a.wav?sig=1" becomes "a.wav" for this read and every later one.
        /// </summary>
        public string cloudTempFullPath
        {
            get
            {
                //Strip security params
                if (_cloudTempFullPath.Contains("?"))
                    _cloudTempFullPath = _cloudTempFullPath.Substring(0, _cloudTempFullPath.IndexOf("?"));
                return _cloudTempFullPath;
            }
            set
            {
                _cloudTempFullPath = value;

            }
        }//End

        #endregion

        #region [Public Button]

        public static void ShowCloudControls(bool visible)
        {
            var tmp = Instance; //Instance must be running

            if (visible)
            {
                // Showing the overlay starts it at the full timeline width, so it covers the whole
                // waveform until progress shrinks it.
                WaveformViewModel.Instance.RectCloudProgressWidth = WPFSoundVisualizationLib.WaveformTimeline.Instance.Width;
                WaveformViewModel.Instance.IsRectCloudProgressVisible = true;
            }
            else
            {
                WaveformViewModel.Instance.IsRectCloudProgressVisible = false;
            }
        }//End

        public void StartCloudProgress()
        {
            if (!Directory.Exists(Instance.appDataCloud))
                Directory.CreateDirectory(Instance.appDataCloud);

            if (Instance.isLocalCloud)
            {

                ShowCloudControls(false);

                // A decode-only stream is opened on the local file and freed at once if creation
                // succeeded, which BASS signals with a non-zero handle.
                int stream = Bass.BASS_StreamCreateFile(sCloudFile, 0, 0,
                                                            BASSFlag.BASS_STREAM_DECODE);
                var tmp = SelectedSound;
                if (stream != 0)
                    Bass.BASS_StreamFree(stream);

            }
            else
            {

                //Cleans-up
                if (cloudProgressThread != null && cloudProgressThread.IsAlive)
                {
                    // A still-running progress thread is interrupted before the new one starts;
                    // that thread's catch block handles the interrupt.
                    cloudProgressThread.Interrupt();
                    cloudProgressThread = null;
                }//End

                isDownloading = true; //In-Progress
                cloudProgressThread = new Thread(CloudProgressRun);
                cloudProgressThread.Start();
            }
        }//End

        /// <summary>
        /// Runs on its own thread until isDownloading drops or the download completes. file_size is
        /// the stream's full length, read once before the loop.
        /// </summary>
        public void CloudProgressRun()
        {
            //Keep a copy of the original full size
            long file_size = Bass.BASS_StreamGetFilePosition(SoundPlayer.Instance.Streams[0],
                BASSStreamFilePosition.BASS_FILEPOS_END);
            float buffered_bytes = 0;
            float progress = 0;

            try
            {
                while (isDownloading)
                {
                    //Track progress
                    buffered_bytes = Bass.BASS_StreamGetFilePosition(SoundPlayer.Instance.Streams[0],
                        BASSStreamFilePosition.BASS_FILEPOS_DOWNLOAD);

                    // Gives the percentage of the file buffered, e.g. 512000 of 2048000 bytes is
                    // 25. Reaching 100, or a position of -1, ends the loop.
                    progress = (buffered_bytes * 100 / file_size);
                    if (progress >= 100 || buffered_bytes == -1)
                    {
                        // Only the thread stored in cloudProgressThread clears isDownloading, so
                        // an older thread exiting doesn't stop tracking for a newer download.
                        if (cloudProgressThread == Thread.CurrentThread)
                            isDownloading = false;
                        break;
                    }//End If

                    DownloadProgress = (float)Math.Round(progress, 0);
                    RxApp.MainThreadScheduler.Schedule(() =>
                    {
                        // The rectangle covers the part not yet downloaded. With a 401-wide
                        // timeline onePixel is 4, so at 25% the width is 400 - 100 = 300. Above
                        // 99% the rectangle is hidden.
                        double onePixel = (WaveformTimeline.Instance.Width - 1) / 100;

                        if (DownloadProgress > 99)
                        {
                            WaveformViewModel.Instance.RectCloudProgressWidth = 0;
                            WaveformViewModel.Instance.IsRectCloudProgressVisible = false;
                        }
                        else
                        {
                            WaveformViewModel.Instance.RectCloudProgressWidth =
                                WaveformTimeline.Instance.Width - 1 - (onePixel * DownloadProgress);
                        }
                    });

                    // The sleep is also where an Interrupt from StartCloudProgress raises
                    // ThreadInterruptedException.
                    Thread.Sleep(10);

                }//End While
                return;
            }
            catch (System.Threading.ThreadInterruptedException)//This is expected, IF the user click on a new file
            {
                Utils.DeepLogWrite("CloudProgressRun: Thread interrupted (user clicked new file)");
                return;
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"{ex}");
                return;
            }
            finally
            {
                try
                {
                    // However the loop ended, the overlay is hidden if the whole file has been
                    // buffered. Errors in this check are ignored.
                    buffered_bytes = Bass.BASS_StreamGetFilePosition(SoundPlayer.Instance.Streams[0],
                    BASSStreamFilePosition.BASS_FILEPOS_DOWNLOAD);

                    if (buffered_bytes >= file_size)
                    {
                        RxApp.MainThreadScheduler.Schedule(() =>
                        {
                            WaveformViewModel.Instance.IsRectCloudProgressVisible = false;
                        });
                    }
                }
                catch { }
            }
        }//End Run

        public void CloseDownloadFile()
        {
            if (_fs != null)
            {
                _fs.Close();
                _fs = null;

                //"Update the Cloud Progress Control"
                Instance.isLocalCloud = true;
            }
        }//End
        #endregion

    }//Class End
}//Namespace End

using System;
using System.IO;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Dock.Model.Mvvm.Controls;
using elvezo.Helper;
using elvezo.Services;
using elvezo.Views;
using elvezo.WPFSoundVisualizationLib;

namespace elvezo.ViewModels.Tools
{
    /// <summary>
    /// The save buttons of an edited waveform and the guard timers that draw a zoomed waveform
    /// once its temporary data is ready.
    /// </summary>
    public partial class WaveformViewModel : Tool
    {
        /// <summary>
        /// Save/edit buttons (SaveButtonModel.nSaveNum): 1 overwrites the original file with the
        /// edited one (for split files it is "Mash &amp; Replace"), 2 saves the edited file under
        /// a new name, 3 trims to the selection, 4 deletes the selected region.
        /// </summary>
        public async void OnSaveButtonsClick(int arg)
        {
            var mw = MainWindowViewModel.Instance;
            if (mw == null)
                return;
            switch (arg)
            {
                case 1:
                    if (SoundPlayer.Instance._IsSplitFiles)
                    {
                        mw.MashAndReplace();
                        return;
                    }
                    SaveEditedFile(mw.GetFileInfo()?.sFullPath);
                    return;
                case 2:
                    var original = mw.GetFileInfo()?.sFullPath;
                    if (GetEditedFile() == null || MainWindow.Instance == null)
                        return;
                    var file = await MainWindow.Instance.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                    {
                        Title = "Save File As...",
                        SuggestedFileName = string.IsNullOrEmpty(original) ? "" : Path.GetFileName(original),
                        DefaultExtension = Path.GetExtension(original ?? ".wav")
                    });
                    if (file != null)
                        SaveEditedFile(file.TryGetLocalPath());
                    return;
                case 3:
                    mw.TrimDestructively();
                    return;
                case 4:
                    mw.DelSelectedRegion();
                    return;
            }
        }

        /// <summary>The file holding the edits of the selected sound, or null when it is unedited.</summary>
        private string GetEditedFile()
        {
            var mw = MainWindowViewModel.Instance;
            if (mw.bIsEdited && File.Exists(mw.sFileWithoutRegionName))
                return mw.sFileWithoutRegionName;
            return null;
        }

        /// <summary>
        /// Writes the edited sound to target. The player lets go of the files first; once the
        /// original itself is overwritten, the edit state is reset and the sound reloaded.
        /// </summary>
        private void SaveEditedFile(string target)
        {
            var mw = MainWindowViewModel.Instance;
            string edited = GetEditedFile();
            if (edited == null || string.IsNullOrEmpty(target))
            {
                Utils.SetMark("Nothing to Save", true);
                return;
            }
            try
            {
                SoundPlayer.Instance.Stop();
                File.Copy(edited, target, true);
                Utils.SetMark("Saved: " + Path.GetFileName(target));
                string original = mw.GetFileInfo()?.sFullPath;
                if (string.Equals(target, original, StringComparison.Ordinal))
                {
                    delRgnList.Clear();
                    mw.RestoreExtractedFile();
                }
            }
            catch (Exception ex)
            {
                Utils.ShowMessage(LogEventType.Error, "Save Failed:", ex.Message);
            }
        }

        /// <summary>
        /// Polls until the temporary (zoom) waveform is computed, and while a cloud file downloads,
        /// until enough of it has arrived; then hides "Reading File..." and draws the zoom.
        /// </summary>
        private void startGuardMakeWaveUpTimer()
        {
            guardMakeWaveUpTimer = StartGuardTimer(guardMakeWaveUpTimer, makeWaveformTempUp, true);
        }

        private void startGuardMakeWaveWheelTimer()
        {
            guardMakeWaveWheelTimer = StartGuardTimer(guardMakeWaveWheelTimer, makeWaveformTempWheel, false);
        }

        private System.Timers.Timer StartGuardTimer(System.Timers.Timer timer, Action draw, bool waitForDownload)
        {
            timer?.Stop();
            timer?.Dispose();
            var guard = new System.Timers.Timer(100) { AutoReset = true };
            guard.Elapsed += (_, _) =>
            {
                var mw = MainWindowViewModel.Instance;
                if (waitForDownload && mw != null && mw.isDownloading && mw.DownloadProgress < 75)
                    return;
                if (!WaveformEngine.Instance.bFinishedCompWaveformTemp)
                    return;
                guard.Stop();
                Dispatcher.UIThread.Post(() =>
                {
                    bShowWaveformInfo = false;
                    draw();
                });
            };
            guard.Start();
            return guard;
        }
    }
}

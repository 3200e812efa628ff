using System;
using System.Diagnostics;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Threading;
using elvezo.Database;
using elvezo.Helper;
using elvezo.Model.Enum;
using elvezo.Services;
using elvezo.Theme.UI.Controls;
using elvezo.ViewModels;

namespace elvezo
{
    /// <summary>
    /// The members of Utils that reach the app's own state: its database provider, sound player,
    /// progress dialog and info bars.
    /// </summary>
    public static class UtilsApp
    {
        extension(Utils)
        {
            /// <summary>The database provider of the open catalogue.</summary>
            public static IDBProvider GetDbProvider() => ((App)Avalonia.Application.Current).GetDBProvider();

            /// <summary>The app's sound player.</summary>
            public static SoundPlayer player => SoundPlayer.Instance;

            /// <summary>Runs while a sound plays; null when nothing has started one.</summary>
            public static Stopwatch gPlaybackStopwatch
            {
                get => _playbackStopwatch;
                set => _playbackStopwatch = value;
            }

            /// <summary>Moves the bar of the progress dialog (0..100).</summary>
            public static void UpdateProgressDialog(int percent)
            {
                Utils.UIThread(() => MainWindowViewModel.Instance?.ChangeProgressDialogValue(percent));
            }

            /// <summary>
            /// Opens a progress bar in the main window's info bar panel. forceDisplay: show it at
            /// once (else only when the job still runs a second later); isCanceler: it has a cancel
            /// button running cancelCommand.
            /// </summary>
            public static BHInfoBar ShowProgressInfoBar(ProgressType progressType, string title, string message,
                bool forceDisplay = false, bool isCanceler = false, ICommand cancelCommand = null)
            {
                var infoBar = new BHInfoBar
                {
                    IsOpen = true,
                    Title = title,
                    Message = message,
                    ProgressType = progressType,
                    IsVisibleCancelButton = isCanceler,
                    IsVisible = forceDisplay
                };
                if (cancelCommand != null)
                {
                    infoBar.ActionButton = new Button { Content = "Cancel", Command = cancelCommand };
                }
                Utils.UIThread(() =>
                {
                    Utils.MainInfoBar?.Children.Add(infoBar);
                    if (!forceDisplay)
                    {
                        DispatcherTimer.RunOnce(() => infoBar.IsVisible = infoBar.IsOpen, TimeSpan.FromSeconds(1));
                    }
                });
                return infoBar;
            }

            /// <summary>
            /// Hard links through the intermediate folder report no copy progress: the bar then
            /// creeps up to 95 % on its own while it stays open.
            /// </summary>
            public static void SimulatePercentageIncrease(BHInfoBar infoBar, bool useHlIntermediateFolder)
            {
                if (!useHlIntermediateFolder || infoBar == null)
                {
                    return;
                }
                DispatcherTimer.Run(() =>
                {
                    if (!infoBar.IsOpen || infoBar.ProgressValue >= 95)
                    {
                        return false;
                    }
                    infoBar.ProgressValue += 5;
                    return true;
                }, TimeSpan.FromMilliseconds(200));
            }
        }

        private static Stopwatch _playbackStopwatch;
    }
}

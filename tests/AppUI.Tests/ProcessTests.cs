using System.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using elvezo.Controls;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;

namespace AppUI.Tests
{
    /// <summary>The process tool's VST rack: its plug-in scan.</summary>
    public class ProcessTests
    {
        [AvaloniaFact]
        public async System.Threading.Tasks.Task Plug_in_scan_shows_its_progress_dialog_whose_cancel_asks_once()
        {
            var process = ProcessViewModel.Instance;
            ScanVstDialog dialog = null;
            using var opened = Control.LoadedEvent.AddClassHandler<ScanVstDialog>((d, _) => dialog = d);
            try
            {
                // The scan runs the scanner program (its stand-in here) under the dialog.
                await process.ScanVST();
                LibraryTreeTests.Until(() => dialog != null);
                Assert.Equal("VST3 Full Scan In Progress...", dialog.ViewModel.Title);

                // Its cancel button asks the scan to stop once.
                int cancelled = 0;
                dialog.CancelRequested += (_, _) => cancelled++;
                dialog.ViewModel.CancelCommand.Execute(null);
                Assert.Equal(1, cancelled);
                Assert.False(dialog.ViewModel.IsCancelEnabled);
            }
            finally
            {
                // The dialog closes as a finished scan closes it.
                dialog?.Complete();
                Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            }
        }
    }
}

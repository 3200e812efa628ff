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
        public async System.Threading.Tasks.Task Plug_in_scan_shows_its_progress_dialog_and_reports_that_the_scanner_could_not_run()
        {
            var process = ProcessViewModel.Instance;
            ScanVstDialog dialog = null;
            int known = process.VSTPlugins.Count;
            using var opened = Control.LoadedEvent.AddClassHandler<ScanVstDialog>((d, _) => dialog = d);
            try
            {
                // The scan hands the plug-in paths to the vendor's scanner program, which is not here:
                // the dialog says so and the known plug-ins stay as they were.
                await process.ScanVST();
                LibraryTreeTests.Until(() => dialog?.ViewModel?.StatusText.StartsWith("Error:") == true);
                Assert.Equal("VST3 Full Scan In Progress...", dialog.ViewModel.Title);
                Assert.Equal(0, dialog.ViewModel.Progress);
                Assert.Equal(known, process.VSTPlugins.Count);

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

using System.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using elvezo.ViewModels;
using elvezo.Views.Tools;

namespace AppUI.Tests
{
    /// <summary>Screens show the members of the view models they are bound to.</summary>
    public class BindingTests
    {
        [AvaloniaFact]
        public void Licence_list_rows_show_their_licences_serial_and_status()
        {
            // A licence read from its key goes into the list as the licence window adds it.
            var vm = LicenseWindowViewModel.Instance;
            var licence = new elvezo.License.License { DeviceSerial = "DEV-SERIAL-4711", LicenseStatus = elvezo.License.LICENSE_STATUS.Available };
            vm.Licenses.Add(new LicenseViewModel(licence));
            // The list's tab, where the licence window shows the licences it found.
            vm.OnGotoLicense();
            var view = new LicenseView();
            var window = new Window { Width = 900, Height = 600, Content = view };
            try
            {
                window.Show();
                Dispatcher.UIThread.RunJobs();
                var texts = view.FindControl<DataGrid>("licenseDataGrid").GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
                Assert.Contains("DEV-SERIAL-4711", texts);
                Assert.Contains(elvezo.License.LICENSE_STATUS.Available, texts);
            }
            finally
            {
                vm.Licenses.Clear();
                window.Close();
            }
        }
    }
}

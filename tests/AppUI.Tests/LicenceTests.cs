using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using elvezo.ViewModels;
using elvezo.Views.Tools;

namespace AppUI.Tests
{
    public class LicenceTests
    {
        [AvaloniaFact]
        public void Start_check_finds_no_licence_here_and_shows_the_welcome_state_in_the_licence_view()
        {
            var vm = LicenseWindowViewModel.Instance;
            List<elvezo.License.License> found = null;
            var clock = Stopwatch.StartNew();
            while (found == null && clock.Elapsed < TimeSpan.FromSeconds(30))
            {
                // A check an earlier test's refresh started may still run: the call is dropped until it has ended.
                vm.FirstCheckLicense(licences => found = licences);
                Dispatcher.UIThread.RunJobs();
                System.Threading.Thread.Sleep(20);
            }

            Assert.NotNull(found);
            Assert.Empty(found);
            Assert.Empty(vm.Licenses);
            Assert.Null(vm.ActivatedLicense);
            Assert.True(vm.IsVisibleWelcomeTab);
            Assert.True(MainWindowViewModel.Instance.IsVisibleLicenseView);

            var view = new LicenseView();
            var window = new Window { Width = 900, Height = 600, Content = view };
            window.Show();
            Dispatcher.UIThread.RunJobs();
            Assert.Same(vm, view.DataContext);
            Assert.Empty(view.FindControl<DataGrid>("licenseDataGrid").ItemsSource.Cast<object>());
            window.Close();
        }
    }
}

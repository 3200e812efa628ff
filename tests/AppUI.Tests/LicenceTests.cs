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
        /// <summary>
        /// The licence view model is one for the whole run. A check (FirstCheckLicense) reads the licences on the task pool
        /// and clears its re-entry guard on the UI thread; when the test that started it ends first, that pass goes with the
        /// test's dispatcher and every later check is dropped. Waits for a check in flight to end, and clears the guard of
        /// one whose pass was lost so.
        /// </summary>
        internal static void SettleLicenceCheck(int seconds = 20)
        {
            var guard = typeof(LicenseWindowViewModel).GetField("_IsFirstCheckLicense", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            var vm = LicenseWindowViewModel.Instance;
            var clock = Stopwatch.StartNew();
            while ((bool)guard.GetValue(vm) && clock.Elapsed < TimeSpan.FromSeconds(seconds))
            {
                Dispatcher.UIThread.RunJobs();
                System.Threading.Thread.Sleep(20);
            }
            guard.SetValue(vm, false);
        }

        [AvaloniaFact]
        public void Start_check_finds_no_licence_here_and_shows_the_welcome_state_in_the_licence_view()
        {
            var vm = LicenseWindowViewModel.Instance;
            List<elvezo.License.License> found = null;
            SettleLicenceCheck();
            vm.FirstCheckLicense(licences => found = licences);
            LibraryTreeTests.Until(() => found != null);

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

/*
 * Drives the licence view model, its LAN licence server connection and the EULA view model
 * straight through their commands, with no view, on the headless Avalonia dispatcher. The work
 * these commands start ends later, on the task pool and on the UI thread, so the tests poll with
 * WaitFor, which pumps queued UI jobs until a condition holds or time runs out. The licence view
 * model and the options are shared for the whole run. The server test puts the address and port
 * back in its finally block, and the trial test first settles any licence check still in flight.
 */
using System;
using System.Diagnostics;
using System.IO;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using elvezo.Helper;
using elvezo.Models;
using elvezo.ViewModels;
using elvezo.ViewModels.Options;
using LLS.Tests;

namespace AppUI.Tests
{
    public class LicenceWindowTests
    {
        /// <summary>
        /// Runs queued UI jobs every 20 ms until done returns true or the seconds pass. It never
        /// throws on timeout, so each caller asserts afterwards.
        /// </summary>
        private static void WaitFor(Func<bool> done, int seconds = 20)
        {
            var clock = Stopwatch.StartNew();
            while (!done() && clock.Elapsed < TimeSpan.FromSeconds(seconds))
            {
                Dispatcher.UIThread.RunJobs();
                System.Threading.Thread.Sleep(20);
            }
            // Runs jobs posted after the last poll, so the state the caller asserts on includes
            // them.
            Dispatcher.UIThread.RunJobs();
        }

        [AvaloniaFact]
        public void Trial_request_answered_from_the_browser_fails_at_the_unreachable_licence_service_and_stays_unlicensed()
        {
            // The internet probe refuses on loopback; the vendor's licence service host does not resolve.
            Environment.SetEnvironmentVariable("ELVEZO_INTERNET_CHECK_URL", "http://127.0.0.1:9/");
            // Clears a re-entry guard left set by an earlier test; otherwise the licence check
            // that follows the failed trial would be dropped.
            LicenceTests.SettleLicenceCheck();
            var vm = LicenseWindowViewModel.Instance;
            vm.StartTrialCommand.Execute(null);
            Assert.Equal("Cancel", vm.StartTrialButtonText);
            Assert.True(vm.IsVisibleStartTrialInfo);

            // The browser hands the authorization back as the app's URL.
            vm.AnalysisURLEvent("elvezo://trial&token&3600&Bearer&scope&refresh&code&00AABBCCDDEE/&user@mail.example&US");
            // This text is set as soon as the URL is taken, before the request to the licence
            // service has ended.
            Assert.Equal("Connected to License Server:  Activating TRIAL License...", vm.StartTrialInfo);
            WaitFor(() => vm.IsVisiblePasteLicenseKey);

            Assert.True(vm.IsVisiblePasteLicenseKey);
            // A condition that is never true just pumps the dispatcher for two seconds, letting
            // late work finish before the empty state is checked.
            WaitFor(() => false, 2);
            Assert.Empty(vm.Licenses);
            Assert.Null(vm.ActivatedLicense);
            Assert.Empty(Directory.GetFiles(elvezo.Helper.Utils.GetLicenseFolder(), "*", SearchOption.AllDirectories));

            // A second press cancels the waiting request.
            vm.StartTrialCommand.Execute(null);
            Assert.Equal("'Activate' Trial License", vm.StartTrialButtonText);
            Assert.False(vm.IsVisibleStartTrialInfo);
        }

        [AvaloniaFact]
        public void Lan_server_on_loopback_refuses_the_seat_lets_the_admin_log_in_and_refuses_teams_logins_without_the_add_on()
        {
            // Disposing it at the end of the test stops the server; its port is copied into the
            // options that the connect command reads.
            using var server = new LlsProcess();
            var vm = LicenseWindowViewModel.Instance;
            elvezoOptions.Instance.MainOption.LSIPAddress = "127.0.0.1";
            elvezoOptions.Instance.MainOption.LSPort = server.Port;
            try
            {
                vm.LSConnectCommand.Execute(null);
                WaitFor(() => vm.IsNoValidLicenseFound);
                Assert.True(vm.IsNoValidLicenseFound);
                Assert.StartsWith("LAN_", vm.ServerDeviceSerial);
                Assert.Null(vm.ActivatedLicense);
                // The refusal closes the connection; the admin panel connects again to log in.
                Assert.Null(vm.GetLSClient());

                // A fresh connection is needed because the refusal closed the first one.
                Assert.True(vm.TryConnectToLLS());
                vm.OnLSLogin("admin", "admin");
                WaitFor(() => vm.LicenseServerInfo?.ServerInfo?.EndsWith(":" + server.Port) == true);
                Assert.EndsWith(":" + server.Port, vm.LicenseServerInfo.ServerInfo);
                Assert.Equal(1, vm.SelectedServerTabIndex);

                // Teams: the server refuses a user login while its licence lacks the Teams add-on.
                var teams = TeamsOptionViewModel.Instance;
                Assert.False(teams.CanUseTeamsFeatures);
                teams.LSUserName = "admin";
                teams.LSPassword = "admin";
                teams.LSLoginCommand.Execute(null);
                // The refusal shows up only as a log entry, so the log file is polled until the
                // entry appears.
                WaitFor(() => File.ReadAllText(elvezo.Helper.Utils.GetLogFilePath()).Contains("Login Failed"));
                Assert.Contains("Login Failed", File.ReadAllText(elvezo.Helper.Utils.GetLogFilePath()));
                Assert.False(teams.IsAuthenticated);
            }
            finally
            {
                // Disconnects and restores the shared options, so later tests do not reach this
                // server after it has stopped.
                vm.OnLSDisconnect();
                elvezoOptions.Instance.MainOption.LSIPAddress = "";
                elvezoOptions.Instance.MainOption.LSPort = 9000;
            }
        }

        [AvaloniaFact]
        public void Agree_records_the_consent_and_closes_and_dont_agree_withdraws_it_and_closes()
        {
            // EULA window of a free cloud pack.
            string user = LicenseWindowViewModel.Instance.LoginId;
            var vm = new EULAWindowViewModel { SKU = "EULATEST-0001" };
            vm.SetEULAText("Some Vendor", "", "");
            // Counts CloseAction calls. Agree closes the window only after asynchronous work,
            // hence the polling loop. Don't Agree closes it before Execute returns, so the count
            // is 2 straight away.
            int closed = 0;
            vm.CloseAction = () => closed++;

            vm.AgreeCommand.Execute(null);
            var clock = Stopwatch.StartNew();
            while (closed == 0 && clock.Elapsed < TimeSpan.FromSeconds(30))
            {
                Dispatcher.UIThread.RunJobs();
                System.Threading.Thread.Sleep(20);
            }
            Assert.Equal(1, closed);
            Assert.True(vm.IsAgree);
            Assert.True(Utils.IsAgreeOnEULA("EULATEST-0002", user));

            vm.DontAgreeCommand.Execute(null);
            Assert.Equal(2, closed);
            Assert.False(vm.IsAgree);
            Assert.False(Utils.IsAgreeOnEULA("EULATEST-0001", user));
        }
    }
}

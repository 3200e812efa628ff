using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Threading;
using Avalonia.VisualTree;
using elvezo.Models;
using elvezo.ViewModels;
using elvezo.Views.Tools;
using LLS.Tests;

namespace AppUI.Tests
{
    /// <summary>The licence view the app shows on start with no licence here, used through its own controls.</summary>
    public class LicenceViewTests : IDisposable
    {
        private readonly LicenseWindowViewModel _vm = LicenseWindowViewModel.Instance;
        private readonly Window _window;
        private readonly LicenseView _view;

        public LicenceViewTests()
        {
            LicenceTests.SettleLicenceCheck();
            // The start check the main window runs on opening: no key file here, so the licence view comes up.
            Environment.SetEnvironmentVariable("ELVEZO_INTERNET_CHECK_URL", "http://127.0.0.1:9/");
            MainWindowViewModel.Instance.CheckLicense(true);
            _view = new LicenseView();
            _window = new Window { Width = 1200, Height = 800, Content = _view };
            _window.Show();
            Dispatcher.UIThread.RunJobs();
        }

        public void Dispose()
        {
            // The trial and key-drop tests end as their refresh shows the welcome tab, before its check has ended.
            LicenceTests.SettleLicenceCheck();
            _window.Close();
        }

        private T Find<T>(string name) where T : Control => _view.FindControl<T>(name);

        private void Click(Control control)
        {
            Dispatcher.UIThread.RunJobs();
            var at = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), _window).Value;
            _window.MouseDown(at, MouseButton.Left);
            _window.MouseUp(at, MouseButton.Left);
            Dispatcher.UIThread.RunJobs();
        }

        private bool Shows(Control root, string text) =>
            root.GetVisualDescendants().OfType<TextBlock>().Any(t => t.IsEffectivelyVisible && t.Text == text);

        [AvaloniaFact]
        public void Started_without_a_licence_the_view_shows_the_welcome_tab_with_its_buttons()
        {
            Assert.True(MainWindowViewModel.Instance.IsVisibleLicenseView);
            var tabs = Find<TabControl>("SideBar");
            Assert.Same(Find<TabItem>("welcomeTab"), tabs.SelectedItem);
            foreach (var name in new[] { "btnGoToTrial", "btnGoToFree", "btnGotoActivate", "btnPurchase", "btnLANServer" })
                Assert.True(Find<Button>(name).IsEffectivelyVisible && Find<Button>(name).IsEffectivelyEnabled, name);
        }

        [AvaloniaFact]
        public void Asking_for_a_trial_hands_off_to_the_browser_and_the_app_stays_unlicensed()
        {
            Click(Find<Button>("btnGoToTrial"));
            var start = Find<Button>("btnStartTrial");
            Assert.True(start.IsEffectivelyVisible);
            Click(start);
            Assert.Equal("Cancel", start.Content);
            Assert.True(Shows(_view, "Opening your Web Browser to Authorize..."));

            // The browser hands the authorization back as the app's URL; the vendor's licence service can't be reached.
            // The licence check that follows finds no licence and shows the welcome tab again.
            _vm.AnalysisURLEvent("elvezo://trial&token&3600&Bearer&scope&refresh&code&00AABBCCDDEE/&user@mail.example&US");
            LibraryTreeTests.Until(() => _vm.IsVisiblePasteLicenseKey && Find<TabControl>("SideBar").SelectedItem == Find<TabItem>("welcomeTab"));
            Assert.Empty(_vm.Licenses);
            Assert.Null(_vm.ActivatedLicense);

            // Back on the trial tab a second press cancels the waiting request.
            Click(Find<Button>("btnGoToTrial"));
            Click(start);
            Assert.Equal("'Activate' Trial License", start.Content);
        }

        /// <summary>The device scan the activation tab starts has ended: its last step puts the cloud licence entry first.</summary>
        internal static bool Scanned(LicenseWindowViewModel vm) => vm.AvailableDevices.FirstOrDefault()?.Name.StartsWith("Cloud License") == true;

        [AvaloniaFact]
        public void Activation_tab_lists_this_machines_device()
        {
            Click(Find<Button>("btnGotoActivate"));
            Assert.Same(Find<TabItem>("activationTab"), Find<TabControl>("SideBar").SelectedItem);
            var devices = Find<ListBox>("deviceList");
            // The scan ends with its internet check (no internet here, so it shows its message): waited for, so that no
            // part of it is left to run as the test's dispatcher is shut down.
            LibraryTreeTests.Until(() => Shows(devices, "System") && Scanned(_vm) && _vm.AvailableDevicesInfo.StartsWith("You have"));
            Assert.Contains(_vm.AvailableDevices, d => d.Name == "System");
        }

        [AvaloniaFact]
        public async Task A_dropped_made_up_key_file_is_copied_and_refused()
        {
            string folder = Directory.CreateTempSubdirectory("licence-drop").FullName;
            string key = Path.Combine(folder, "MadeUp.key");
            File.WriteAllText(key, "<User><DeviceType>System</DeviceType><Key>MADE-UP</Key><LicenseID>1</LicenseID><UserID>1</UserID><Serial>1</Serial></User>");
            string copied = Path.Combine(elvezo.Helper.Utils.GetLicenseFolder(), "MadeUp.key");
            try
            {
                OptionPagesTests.Picker.Next = key;
                var file = (await new OptionPagesTests.Picker().CreateProvider(null).OpenFilePickerAsync(new())).Single();
                var data = new DataObject();
                data.Set(DataFormats.Files, new[] { file });
                Click(Find<Button>("btnGotoActivate"));
                var at = Find<Border>("btnDrop").TranslatePoint(new Point(5, 5), _window).Value;
                _window.DragDrop(at, RawDragEventType.DragEnter, data, DragDropEffects.Copy);
                _window.DragDrop(at, RawDragEventType.Drop, data, DragDropEffects.Copy);

                // The key is copied into the licence folder and the licences are read again: it can't be read, so none
                // is listed and the welcome tab comes back.
                LibraryTreeTests.Until(() => File.Exists(copied) && Find<TabControl>("SideBar").SelectedItem == Find<TabItem>("welcomeTab"));
                Assert.Empty(_vm.Licenses);
                Assert.Null(_vm.ActivatedLicense);
            }
            finally
            {
                if (File.Exists(copied))
                    File.Delete(copied);
                Directory.Delete(folder, true);
            }
        }

        [AvaloniaFact]
        public async Task A_key_file_dragged_over_the_drop_button_is_offered_as_a_copy_not_a_move()
        {
            OptionPagesTests.Picker.Next = Path.Combine(Path.GetTempPath(), "MadeUp.key");
            var file = (await new OptionPagesTests.Picker().CreateProvider(null).OpenFilePickerAsync(new())).Single();
            var data = new DataObject();
            data.Set(DataFormats.Files, new[] { file });
            Click(Find<Button>("btnGotoActivate"));
            // What the drag is told it may do once the view has answered (the drag source deletes its file on a move).
            var offered = DragDropEffects.None;
            _window.AddHandler(DragDrop.DragOverEvent, (_, e) => offered = e.DragEffects, Avalonia.Interactivity.RoutingStrategies.Bubble, true);
            var at = Find<Border>("btnDrop").TranslatePoint(new Point(5, 5), _window).Value;
            _window.DragDrop(at, RawDragEventType.DragEnter, data, DragDropEffects.Copy | DragDropEffects.Move);
            _window.DragDrop(at, RawDragEventType.DragOver, data, DragDropEffects.Copy | DragDropEffects.Move);
            _window.DragDrop(at, RawDragEventType.DragLeave, data, DragDropEffects.Copy | DragDropEffects.Move);

            Assert.Equal(DragDropEffects.Copy, offered);
        }

        [AvaloniaFact]
        public void Enter_in_the_server_address_connects_to_the_lan_server_which_refuses_the_seat_and_the_admin_sees_its_info()
        {
            using var server = new LlsProcess();
            elvezoOptions.Instance.MainOption.LSPort = server.Port;
            try
            {
                Click(Find<Button>("btnLANServer"));
                Assert.Same(Find<TabItem>("lanServerTab"), Find<TabControl>("SideBar").SelectedItem);
                var address = Find<TextBox>("serverIPBox");
                Click(address);
                _window.KeyTextInput("127.0.0.1");
                _window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
                Assert.Equal("127.0.0.1", _vm.LSIPAddress);
                Assert.Equal("", _vm.ServerConnectionFailedMessage);

                // The server has no activated licence: it refuses the seat and names its DeviceSerial.
                var failed = Find<TextBlock>("serverFailedText");
                LibraryTreeTests.Until(() => failed.IsEffectivelyVisible && failed.Text == "The LAN License Server has no activated license to give.");
                Assert.StartsWith("LAN_", _vm.ServerDeviceSerial);
                Assert.Null(_vm.ActivatedLicense);

                // The admin logs in with the default login and sees the server's info.
                Click(Find<TextBox>("adminNameBox"));
                _window.KeyTextInput("admin");
                Click(Find<TextBox>("adminPasswordBox"));
                _window.KeyTextInput("admin");
                Click(Find<Button>("btnAdminLogin"));
                var info = Find<StackPanel>("serverInfoPanel");
                LibraryTreeTests.Until(() => info.IsEffectivelyVisible && info.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text?.StartsWith("Server: ") == true && t.Text.EndsWith(":" + server.Port)));
            }
            finally
            {
                _vm.OnLSDisconnect();
                _vm.IsNoValidLicenseFound = false;
                elvezoOptions.Instance.MainOption.LSIPAddress = "";
                elvezoOptions.Instance.MainOption.LSPort = 9000;
            }
        }
    }
}

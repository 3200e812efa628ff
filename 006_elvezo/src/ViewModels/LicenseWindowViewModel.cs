/*
 * View model behind the license window, reached through one lazily created shared instance and
 * bound by the UI through change-notifying properties and commands. Several setters do more than
 * store a value: selecting a device, a license or a tab derives button states and labels or starts
 * a refresh. Choosing a server writes it to the saved options straight away. ProcessInUse handles
 * a cloud license that another machine has taken over: it asks the user, then either retakes the
 * license on a background thread and refreshes, or drops the active license and opens the License
 * tab.
 */
using System;
using System.ComponentModel;
using ReactiveUI;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Newtonsoft.Json;
using elvezo.License;
using elvezo.Helper;
using System.Threading;
using elvezo.Models;
using FluentAvalonia.UI.Controls;
using Usb.Events;
using Avalonia.Controls;
using System.Reactive.Concurrency;
using System.Net.NetworkInformation;
using System.Reactive;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using elvezo.Models.Tools;
using elvezo.Database;
using elvezo.Tcp;

namespace elvezo.ViewModels
{
    public partial class LicenseWindowViewModel : ReactiveObject
    {
        /// <summary>
        /// Backing store for Instance; it stays null until Instance is first read.
        /// </summary>
        private static LicenseWindowViewModel _Inst;
        private System.Timers.Timer _checkLicenseTimer;
        /// <summary>
        /// Plain public fields rather than notifying properties, so assigning them raises no
        /// PropertyChanged and bindings will not see the change.
        /// </summary>
        public bool IsValid=false;
        public bool IsGotIt = false;
        /// <summary>
        /// Static, so one value is shared by every LicenseWindowViewModel object.
        /// </summary>
        public static APPVersion APPVersion;
        /// <summary>
        /// Tab positions in the main tab control, in the order SelectedTabIndex compares against;
        /// changing a value here means reordering the tabs in the view to match.
        /// </summary>
        public const int TAB_WELCOME = 0;
        public const int TAB_START = 1;
        public const int TAB_TRIAL = 2;
        public const int TAB_FREE = 3;
        public const int TAB_LICENSE = 4;
        public const int TAB_ACTIVATION = 5;
        public const int TAB_ENDED = 6;
        public const int TAB_KILLED = 7;
        public const int TAB_LANSERVER = 8;

        /// <summary>
        /// A window starts with no device selected and the activation button disabled, the same
        /// pair of states the SelectedAvailableDevice setter produces for null.
        /// </summary>
        private DeviceViewModel _SelectedAvailableDevice = null;
        private bool _IsEnabledCreateActivationButton = false;


        private LicenseViewModel _ActiveLicense = null;
        private LicenseViewModel _SelectedLicense = null;
        private int _SelectedTabIndex = 0;
        
        private bool _IsDeactivateEnabled = false;
        private bool _IsSyncEnabled = true;
        private bool _IsSetAsActiveEnabled = false;
        private bool _IsTrialLicenseEnded = false;
        private int _SelectedServerIndex = 0;
        /// <summary>
        /// Initial visibility shows only the Welcome tab; every other tab flag starts false.
        /// </summary>
        private bool _IsVisibleWelcomeTab = true;
        private bool _IsVisibleStartTab = false;
        private bool _IsVisibleTrialTab = false;
        private bool _IsVisibleFreeTab = false;
        private bool _IsVisibleLicenseTab = false;
        private bool _IsVisibleEndedTab = false;
        private bool _IsVisibleKilledTab = false;
        private bool _IsAllUSBLicense = false;
        private bool _IsVisibleEmptyContainerInfo = false;
        public Action WindowCloseAction;

        private bool _IsVisibleGetTrialButton = false;
        private bool _IsVisibleStartTrialInfo = true;
        private bool _IsVisibleStartTrialSubInfo = false;
        private bool _IsVisibleStartTrialSub2Info = false;
        private bool _IsVisibleStartFreeInfo = true;
        private bool _IsVisibleStartFreeSubInfo = false;
        private bool _IsVisibleStartFreeSub2Info = false;
        private bool _IsInUseCloudLicense = false;
        private bool _IsEnableGotItButton = true;
        private bool _IsSelectedServerButton = false;
        private Usb.Events.SystemSerialNumber _cpu_id;
        private bool _IsAnalysisUrl;
        private int _pingCount;
        public bool IsCreatedWatcherRunning = false;
        private FileSystemWatcher _fileSystemWatcher;
        private License.License _SetAsActiveLicense = null;
        private bool _IsFirstCheckLicense = false;
        /// <summary>
        /// Positions inside the separate LAN server tab control, compared with
        /// SelectedServerTabIndex; they are numbered apart from the TAB_* constants, so 1 here does
        /// not mean TAB_START.
        /// </summary>
        private const int TAB_CONNECT = 0;
        private const int TAB_LOGPANEL = 1;
        private BHTcpClient _LSClient;
        private bool _Ssl = true;
        private CertLANLicense _currentLANCert;
        private LicenseServerInfo _LicenseServerInfo;
        private int _AvailableLicenses;
        private int _InUseLicenses;
        private int _Connections;
        private int _SelectedServerTabIndex = 0;
        private ObservableCollection<ExtraLogModel> _ServerLogList;
        private int _SelectedInfoLogTabIndex = 0;
        private bool _IsNoValidLicenseFound = false;
        private bool _IsServerConnectionFailed = false;
        private bool _IsManualConnect = false;
        private bool _IsManualDisconnect = false;
        private bool _isOfflineLANCertKey;
        private int _TryRequestLicenseCount;

        /// <summary>
        /// The first read builds the object with the parameterless constructor, and every later
        /// read returns that same object.
        /// </summary>
        public static LicenseWindowViewModel Instance
        {
            get
            {
                if (_Inst == null)
                {
                    _Inst = new LicenseWindowViewModel();
                }
                return _Inst;
            }
        }
        public List<string> ServerList
        {
            // ToList builds a new list on each read, so changes made to the returned list do not
            // reach Utils.CloudPackServers; positions match the indices used by
            // SelectedServerIndex.
            get
            {
                return Utils.CloudPackServers.ToList();
            }
        }
        /// <summary>
        /// Replacing the whole collection raises a change notification; ProcessInUse reads it to
        /// find the row that matches a seized license.
        /// </summary>
        public ObservableCollection<LicenseViewModel> Licenses
        {
            get { return _Licenses; }
            set { this.RaiseAndSetIfChanged(ref _Licenses, value); }
        }

        public ObservableCollection<LicenseViewModel> EmptyContainers
        {
            get => _EmptyContainers;
            set => this.RaiseAndSetIfChanged(ref _EmptyContainers, value);
        }

        public ObservableCollection<DeviceViewModel> AvailableDevices
        {
            get => _AvailableDevices;
            set => this.RaiseAndSetIfChanged(ref _AvailableDevices, value);
        }

        public DeviceViewModel SelectedAvailableDevice
        {
            get => _SelectedAvailableDevice;
            // Button state and label both follow the new value: a non-null device enables the
            // button, and null disables it while keeping the previous label.
            set {
                this.RaiseAndSetIfChanged(ref _SelectedAvailableDevice, value);
                if (value == null)
                {
                    IsEnabledCreateActivationButton = false;
                }
                else
                {
                    IsEnabledCreateActivationButton = true;
                }
                if (value != null)
                {
                    // Case-sensitive prefix test: a device named "Cloud Server" gets "Activate
                    // License Online", while a device named "USB 1" gets "Create DeviceSerial
                    // Code".
                    if (value.Name.StartsWith("Cloud"))
                    {
                        CreateActivationButtonText = "Activate License Online";
                    }
                    else
                    {
                        CreateActivationButtonText = "Create DeviceSerial Code";
                    }
                }
            }
        }
        public bool IsVisiblePasteLicenseKey
        {
            get => _IsVisiblePasteLicenseKey;
            set => this.RaiseAndSetIfChanged(ref _IsVisiblePasteLicenseKey, value);
        }
        public bool IsEnabledCreateActivationButton
        {
            get => _IsEnabledCreateActivationButton;
            set => this.RaiseAndSetIfChanged(ref _IsEnabledCreateActivationButton, value);
        }
        public int SelectedLicenseIdx
        {
            get => _SelectedLicenseIdx;
            set => this.RaiseAndSetIfChanged(ref _SelectedLicenseIdx, value);
        }
        public LicenseViewModel ActivatedLicense
        {
            get => _ActiveLicense;
            set => this.RaiseAndSetIfChanged(ref _ActiveLicense, value);
        }
        public LicenseViewModel SelectedLicense
        {
            get => _SelectedLicense;
            // Derives the Sync, Set-as-Active, Deactivate and in-use flags from the chosen
            // license; a null selection turns the three action buttons off.
            set
            {
                this.RaiseAndSetIfChanged(ref _SelectedLicense, value);
                if (value == null)
                {
                    IsSetAsActiveEnabled = false;
                    IsDeactivateEnabled = false;
                    IsSyncEnabled = false;
                }
                else
                {
                    // The in-use flag reads LicenseStatus from the underlying license object,
                    // while the button states below read Status from the view model row, so the
                    // two can differ.
                    if (value.GetLicense() is CloudLicense)
                    {
                        IsSyncEnabled = true;
                        IsInUseCloudLicense = value.GetLicense().LicenseStatus == License.LICENSE_STATUS.InUse;
                    }
                    else
                    {
                        IsSyncEnabled = true;
                        IsInUseCloudLicense = false;
                    }
                    // Activated allows only Deactivate and Available allows only Set as Active;
                    // any other status turns both off. For example, an Available cloud license
                    // that is not in use ends with Set as Active on, Deactivate off and
                    // IsInUseCloudLicense false.
                    if (value.Status == License.LICENSE_STATUS.Activated)
                    {
                        IsSetAsActiveEnabled = false;
                        IsDeactivateEnabled = true;
                    }
                    else if (value.Status == License.LICENSE_STATUS.Available)
                    {
                        IsSetAsActiveEnabled = true;
                        IsDeactivateEnabled = false;
                    }
                    else
                    {
                        IsSetAsActiveEnabled = false;
                        IsDeactivateEnabled = false;
                    }
                }
            }
        }
        public string CheckUpdateInfo
        {
            get => _CheckUpdateInfo;
            set => this.RaiseAndSetIfChanged(ref _CheckUpdateInfo, value);
        }

        public string LicenseId
        {
            get => _LicenseId;
            set => this.RaiseAndSetIfChanged(ref _LicenseId, value);
        }

        public string StatusInfo
        {
            get => _StatusInfo;
            set => this.RaiseAndSetIfChanged(ref _StatusInfo, value);
        }

        public int SelectedTabIndex
        {
            get => _SelectedTabIndex;
            // The side effects run on every assignment, even when the index is unchanged, because
            // RaiseAndSetIfChanged only suppresses the notification.
            set
            {
                this.RaiseAndSetIfChanged(ref _SelectedTabIndex, value);
                if (value == TAB_START)
                {
                    IsCreatedWatcherRunning = false;
                }
                // Client info is refreshed only when the LAN server tab opens with its log sub-tab
                // already selected.
                if (value == TAB_LANSERVER && SelectedServerTabIndex == TAB_LOGPANEL)
                {
                    OnRefreshClientsInfo();
                }
                // Opening the Activation tab rescans devices, so the list is current each time
                // that tab is shown.
                if (value == TAB_ACTIVATION)
                {
                    OnRefreshAvailableDevice();
                }
            }
        }
        public string DateOfBuild
        {
            get => _DateOfBuild;
            set => this.RaiseAndSetIfChanged(ref _DateOfBuild, value);
        }
        public string DateEnded
        {
            get => _DateEnded;
            set => this.RaiseAndSetIfChanged(ref _DateEnded, value);
        }
        public string KilledDevice
        {
            get => _KilledDevice;
            set => this.RaiseAndSetIfChanged(ref _KilledDevice, value);
        }
        public string KilledSerial
        {
            get => _KilledSerial;
            set => this.RaiseAndSetIfChanged(ref _KilledSerial, value);
        }
        public string KilledLicense
        {
            get => _KilledLicense;
            set => this.RaiseAndSetIfChanged(ref _KilledLicense, value);
        }
        public bool IsVisibleScanning
        {
            get => _IsVisibleScanning;
            set => this.RaiseAndSetIfChanged(ref _IsVisibleScanning, value);
        }
        public bool IsDeactivateEnabled
        {
            get => _IsDeactivateEnabled;
            set => this.RaiseAndSetIfChanged(ref _IsDeactivateEnabled, value);
        }
        public bool IsSyncEnabled
        {
            get => _IsSyncEnabled;
            set => this.RaiseAndSetIfChanged(ref _IsSyncEnabled, value);
        }
        public bool IsSetAsActiveEnabled
        {
            get => _IsSetAsActiveEnabled;
            set => this.RaiseAndSetIfChanged(ref _IsSetAsActiveEnabled, value);
        }
        public bool IsTrialLicenseEnded
        {
            get => _IsTrialLicenseEnded;
            set => this.RaiseAndSetIfChanged(ref _IsTrialLicenseEnded, value);
        }
        public int SelectedServerIndex
        {
            get => _SelectedServerIndex;
            // Each assignment stores the matching server in the CPM options and saves them at
            // once; the value must be a valid index into Utils.CloudPackServers, the same list
            // ServerList exposes.
            set
            {
                this.RaiseAndSetIfChanged(ref _SelectedServerIndex, value);
                elvezoOptions.Instance.CPMOption.CloudPackServer = Utils.CloudPackServers[value];
                elvezoOptions.Instance.SaveCPMOption();
            }
        }
        public string UserEmail
        {
            get { return elvezoOptions.Instance.MainOption.LogInUserEmail; }
            // The value lives in the shared options object and is passed by ref, so
            // RaiseAndSetIfChanged writes the options field directly; nothing here saves the
            // options.
            set
            {
                this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.MainOption.LogInUserEmail, value);

            }
        }
        /// <summary>
        /// Compact notifying properties that only store a value and raise PropertyChanged, with no
        /// further logic.
        /// </summary>
        public bool IsEnabledClose { get => _IsEnabledClose; set => this.RaiseAndSetIfChanged(ref _IsEnabledClose, value); }
        public bool IsVisibleWelcomeTab { get => _IsVisibleWelcomeTab; set => this.RaiseAndSetIfChanged(ref _IsVisibleWelcomeTab, value); }
        public bool IsVisibleStartTab { get => _IsVisibleStartTab; set => this.RaiseAndSetIfChanged(ref _IsVisibleStartTab, value); }
        public bool IsVisibleTrialTab { get => _IsVisibleTrialTab; set => this.RaiseAndSetIfChanged(ref _IsVisibleTrialTab, value); }
        public bool IsVisibleFreeTab { get => _IsVisibleFreeTab; set => this.RaiseAndSetIfChanged(ref _IsVisibleFreeTab, value); }

        public bool IsVisibleLicenseTab { get => _IsVisibleLicenseTab; set => this.RaiseAndSetIfChanged(ref _IsVisibleLicenseTab, value); }
        public bool IsVisibleActivationTab { get => _IsVisibleActivationTab; set => this.RaiseAndSetIfChanged(ref _IsVisibleActivationTab, value); }

        public bool IsVisibleEndedTab { get => _IsVisibleEndedTab; set => this.RaiseAndSetIfChanged(ref _IsVisibleEndedTab, value); }
        public bool IsVisibleKilledTab { get => _IsVisibleKilledTab; set => this.RaiseAndSetIfChanged(ref _IsVisibleKilledTab, value); }
        public bool IsAllUSBLicense { get => _IsAllUSBLicense; set => this.RaiseAndSetIfChanged(ref _IsAllUSBLicense, value); }


        public string EmptyContainerInfo { get => _EmptyContainerInfo; set => this.RaiseAndSetIfChanged(ref _EmptyContainerInfo, value); }
        public bool IsVisibleEmptyContainerInfo { get => _IsVisibleEmptyContainerInfo; set => this.RaiseAndSetIfChanged(ref _IsVisibleEmptyContainerInfo, value); }

        public string CreateActivationButtonText { get => _CreateActivationButtonText; set => this.RaiseAndSetIfChanged(ref _CreateActivationButtonText, value); }
        public string PasteTextInfo { get => _PasteTextInfo; set => this.RaiseAndSetIfChanged(ref _PasteTextInfo, value); }
        /// <summary>
        /// Get-only commands can only be assigned while the object is being built;
        /// SelectedServerCommand below has a setter and can be replaced later.
        /// </summary>
        public ICommand GotItCommand { get; }
        public ICommand StartTrialCommand { get; }
        public ICommand StartFreeCommand { get; }
        public ICommand GoToTrialTabCommand { get; }
        public ICommand GoToUnlockCommand { get; }
        public ICommand GoToFreeTabCommand { get; }
        public ICommand GoToWelcomeCommand { get; }
        public ICommand JoinSlackWorkspaceCommand { get; }
        public ICommand OpenFolderCommand { get; }
        public ICommand ViewChangeListCommand { get; }
        public ICommand ManageCommand { get; }
        public ICommand RefreshCommand { get; }
        public ICommand DeactivateCommand { get; }
        public ICommand SetAsActiveCommand { get; }
        public ICommand HostileTakeoverCommand { get; }
        public ICommand PurchaseLicenseCommand { get; }
        public ICommand AskExtraTrialCommand { get; }
        public ICommand GotoActivateCommand { get; }
        public ICommand AvailableDeviceRefreshCommand { get; }
        public ICommand ExtendCommand { get; }
        public ICommand CheckLicenseCommand { get; }
        public ICommand SyncLicenseCommand { get; }
        public ICommand CreateActivationCommand { get; }
        public ICommand CopyURLForTrialCommand { get; }
        public ICommand PasteTokenCommand { get; }
        public ICommand PasteLicenseCodeCommand { get; }
        public string LoginId { get => _LoginId; set => this.RaiseAndSetIfChanged(ref _LoginId, value); }
        public string UserName { get => _UserName; set => this.RaiseAndSetIfChanged(ref _UserName, value); }
        public string AvailableDevicesInfo { get => _AvailableDevicesInfo; set => this.RaiseAndSetIfChanged(ref _AvailableDevicesInfo, value); }
        public bool IsVisibleGetTrialButton { get => _IsVisibleGetTrialButton; set => this.RaiseAndSetIfChanged(ref _IsVisibleGetTrialButton, value); }
        public bool IsStartTrialButtonEnabled { get => _IsStartTrialButtonEnabled; set => this.RaiseAndSetIfChanged(ref _IsStartTrialButtonEnabled, value); }
        public string StartTrialButtonText { get => _StartTrialButtonText; set => this.RaiseAndSetIfChanged(ref _StartTrialButtonText, value); }
        public bool IsStartFreeButtonEnabled { get => _IsStartFreeButtonEnabled; set => this.RaiseAndSetIfChanged(ref _IsStartFreeButtonEnabled, value); }
        public string StartFreeButtonText { get => _StartFreeButtonText; set => this.RaiseAndSetIfChanged(ref _StartFreeButtonText, value); }
        public bool IsVisibleStartTrialInfo { get => _IsVisibleStartTrialInfo; set => this.RaiseAndSetIfChanged(ref _IsVisibleStartTrialInfo, value); }
        public bool IsVisibleStartTrialSubInfo { get => _IsVisibleStartTrialSubInfo; set => this.RaiseAndSetIfChanged(ref _IsVisibleStartTrialSubInfo, value); }
        public bool IsVisibleStartTrialSub2Info { get => _IsVisibleStartTrialSub2Info; set => this.RaiseAndSetIfChanged(ref _IsVisibleStartTrialSub2Info, value); }
        public bool IsVisibleStartFreeInfo { get => _IsVisibleStartFreeInfo; set => this.RaiseAndSetIfChanged(ref _IsVisibleStartFreeInfo, value); }
        public bool IsVisibleStartFreeSubInfo { get => _IsVisibleStartFreeSubInfo; set => this.RaiseAndSetIfChanged(ref _IsVisibleStartFreeSubInfo, value); }
        public bool IsVisibleStartFreeSub2Info { get => _IsVisibleStartFreeSub2Info; set => this.RaiseAndSetIfChanged(ref _IsVisibleStartFreeSub2Info, value); }
        public bool IsInUseCloudLicense { get => _IsInUseCloudLicense; set => this.RaiseAndSetIfChanged(ref _IsInUseCloudLicense, value); }
        public string StartTrialInfo { get => _StartTrialInfo; set => this.RaiseAndSetIfChanged(ref _StartTrialInfo, value); }
        public string StartFreeInfo { get => _StartFreeInfo; set => this.RaiseAndSetIfChanged(ref _StartFreeInfo, value); }
        public string GotItButtonText { get => _GotItButtonText; set => this.RaiseAndSetIfChanged(ref _GotItButtonText, value); }
        public bool IsEnableGotItButton { 
            get => _IsEnableGotItButton; 
            // Enabling the button resets its label to "Got It!", while disabling it leaves
            // whatever label was last set.
            set {
                this.RaiseAndSetIfChanged(ref _IsEnableGotItButton, value);
                if (value)
                {
                    GotItButtonText = "Got It!";
                }
            } 
        }
        public bool IsVisibleGotItButton { get => _IsVisibleGotItButton; set => this.RaiseAndSetIfChanged(ref _IsVisibleGotItButton, value); }
        public bool IsSelectedServerButton { get => _IsSelectedServerButton; set => this.RaiseAndSetIfChanged(ref _IsSelectedServerButton, value); }
        public ICommand SelectedServerCommand { get; set; }
        

        /// <summary>
        /// Callers cannot await this method: it returns at the dialog await and resumes after the
        /// user answers. The license may be a CloudLicense or a ChildCloudLicense, and any other
        /// type gets the same dialog with blank details.
        /// </summary>
        private async void ProcessInUse(License.License license)
        {
            // Empty defaults keep the message well formed for other license types; the details
            // line then reads "(:)".
            string username = "";
            string machine = "";
            string mac = "";

            // Both license types carry the same "used by" fields, and the first matching branch
            // wins.
            if (license is CloudLicense cl)
            {
                mac = cl.UsedMACAddress;
                username = cl.UsedUserName;
                machine = cl.UsedMachineName;
            }
            else if (license is ChildCloudLicense ccl)
            {
                mac = ccl.UsedMACAddress;
                username = ccl.UsedUserName;
                machine = ccl.UsedMachineName;
            }
            var result = await Utils.ShowQuestion("This License was Seized:", $"The machine below just took over the License...{Environment.NewLine}{username}({mac}:{machine}){Environment.NewLine}{Environment.NewLine}Do you want to retake take it over?{Environment.NewLine}{Environment.NewLine}Clicking 'No' will take you to the 'Licenses' Panel to allow you to select another license.", false);
            // Primary means the user chose to retake the license; any other result takes the else
            // branch below.
            if (result == ContentDialogResult.Primary)
            {
                // The window is shown and switched to the License tab before the retake starts, so
                // the user can watch the status change.
                MainWindowViewModel.Instance.ShowLicenseWindow();
                SelectedTabIndex = TAB_LICENSE;
                if (license is CloudLicense cloudLicense)
                {
                    // The row is marked TakingOver only when exactly one cloud license is listed
                    // and it is the seized one, compared with ==; with two or more cloud rows, no
                    // status is changed here.
                    var availableLicenses = Licenses.Where(x => x.GetLicense() is CloudLicense).ToList();
                    if (availableLicenses.Count == 1)
                    {
                        if (availableLicenses[0].GetLicense() == cloudLicense)
                        {
                            availableLicenses[0].Status = License.LICENSE_STATUS.TakingOver;
                        }
                    }
                    // The retake runs on a task pool thread rather than the UI thread. It waits
                    // 300 ms, calls ReTake and then OnRefresh to reload the license list.
                    RxApp.TaskpoolScheduler.Schedule(() =>
                    {
                        Thread.Sleep(300);
                        cloudLicense.ReTake();
                        OnRefresh();
                    });
                }
                else if (license is ChildCloudLicense childCloudLicense)
                {
                    // Same one-row rule as the cloud branch, applied to child cloud licenses.
                    var availableLicenses = Licenses.Where(x => x.GetLicense() is ChildCloudLicense).ToList();
                    if (availableLicenses.Count == 1)
                    {
                        if (availableLicenses[0].GetLicense() == childCloudLicense)
                        {
                            availableLicenses[0].Status = License.LICENSE_STATUS.TakingOver;
                        }
                    }
                    // Same background sequence as the cloud branch: a 300 ms wait, then ReTake,
                    // then OnRefresh.
                    RxApp.TaskpoolScheduler.Schedule(() =>
                    {
                        Thread.Sleep(300);
                        childCloudLicense.ReTake();
                        OnRefresh();
                    });
                }
            }
            else
            {
                // Declining clears the active license and opens the License tab with the Welcome
                // tab visible, so the user can pick another license.
                ActivatedLicense = null;
                MainWindowViewModel.Instance.ShowLicenseWindow();
                IsVisibleWelcomeTab = true;
                SelectedTabIndex = TAB_LICENSE;
            }
        }
    }
}

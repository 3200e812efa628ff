/*
 * Holds the state behind a license window: one lazily created shared instance, bindable properties
 * that notify through ReactiveUI's RaiseAndSetIfChanged, and get-only commands for the window's
 * buttons. Several setters do more than store. Choosing a device sets the activation button's
 * state and caption, choosing a license decides which of set-as-active, deactivate and sync are
 * enabled, switching tabs triggers refreshes, and choosing a server writes it to the shared
 * options and saves them. ProcessInUse handles a cloud license that another machine has taken. It
 * asks the user, then either schedules a retake followed by a refresh on the task pool, or clears
 * the active license and shows the licenses tab.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Threading;
using System.Windows.Input;
using elvezo.Models;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Models.Tools;
using elvezo.Tcp;
using Timer = System.Timers.Timer;
using elvezo.License;
using ReactiveUI;
using FluentAvalonia.UI.Controls;

namespace elvezo.ViewModels;

public partial class LicenseWindowViewModel : ReactiveObject
{
    /// <summary>
    /// Backing field for Instance; it stays null until the getter is first read.
    /// </summary>
    private static LicenseWindowViewModel                         _Inst;
    private        Timer                                          _checkLicenseTimer;
    /// <summary>
    /// These are plain public fields, so writing them raises no property-change notification,
    /// unlike the properties of this class.
    /// </summary>
    public         bool                                           IsValid;
    public         bool                                           IsGotIt;
    public static  APPVersion                                     APPVersion;
    private        DeviceViewModel                                _SelectedAvailableDevice;
    private        bool                                           _IsEnabledCreateActivationButton;
    private        LicenseViewModel                               _ActiveLicense;
    private        LicenseViewModel                               _SelectedLicense;
    /// <summary>
    /// Tab indices that SelectedTabIndex is compared against. Only TAB_START, TAB_LANSERVER and
    /// TAB_ACTIVATION trigger extra work in its setter; ProcessInUse selects TAB_LICENSE directly.
    /// </summary>
    public const   int                                            TAB_WELCOME   = 0;
    public const   int                                            TAB_START     = 1;
    public const   int                                            TAB_TRIAL     = 2;
    public const   int                                            TAB_FREE      = 3;
    public const   int                                            TAB_LICENSE   = 4;
    public const   int                                            TAB_ACTIVATION = 5;
    public const   int                                            TAB_ENDED      = 6;
    public const   int                                            TAB_KILLED     = 7;
    public const   int                                            TAB_LANSERVER  = 8;
    private        int                                            _SelectedTabIndex;
    private        bool                                           _IsDeactivateEnabled;
    private        bool                                           _IsSyncEnabled;
    private        bool                                           _IsSetAsActiveEnabled;
    private        bool                                           _IsTrialLicenseEnded;
    private        int                                            _SelectedServerIndex;

    private bool _IsVisibleWelcomeTab;
    private bool _IsVisibleStartTab;
    private bool _IsVisibleTrialTab;
    private bool _IsVisibleFreeTab;
    private bool _IsVisibleLicenseTab;
    private bool _IsVisibleEndedTab;
    private bool _IsVisibleKilledTab;
    private bool _IsAllUSBLicense;
    private bool _IsVisibleEmptyContainerInfo;

    /// <summary>
    /// Starts null and stays null until something assigns a close callback.
    /// </summary>
    public Action WindowCloseAction = null;

    /// <summary>
    /// Returns the shared instance. The first read constructs it, and every later read returns that
    /// same object.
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

    /// <summary>
    /// ToList copies Utils.CloudPackServers on every read, so changing the returned list does not
    /// change the source. Positions in this list match the indices that SelectedServerIndex uses on
    /// the same source.
    /// </summary>
    public List<string> ServerList
    {
        get
        {
            return Utils.CloudPackServers.ToList();
        }
    }

    /// <summary>
    /// Assigning a new collection raises a change for the property itself. Adding or removing items
    /// raises the ObservableCollection's own collection-change events instead.
    /// </summary>
    public ObservableCollection<LicenseViewModel> Licenses
    {
        get => _Licenses;
        set => this.RaiseAndSetIfChanged(ref _Licenses, value);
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
    
    /// <summary>
    /// The activation button is enabled exactly when a device is selected. The caption is chosen
    /// only for a non-null device, so clearing the selection leaves the previous caption showing.
    /// StartsWith is case-sensitive: a device named "Cloud A" gets "Activate License Online", while
    /// "cloud A" or "USB 1" gets "Create DeviceSerial Code". A device whose Name is null throws
    /// here.
    /// </summary>
    public DeviceViewModel SelectedAvailableDevice
    {
        get => _SelectedAvailableDevice;
        set
        {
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

    /// <summary>
    /// Sync and the in-use flag depend on the wrapped license. A CloudLicense can sync only when
    /// its LicenseStatus is InUse, and any other license can always sync. The two buttons depend on
    /// the view model's own Status. Activated allows only deactivate, Available allows only
    /// set-as-active, and every other status allows neither. A null selection turns off all three
    /// buttons but leaves IsInUseCloudLicense at its last value.
    /// </summary>
    public LicenseViewModel SelectedLicense
    {
        get => _SelectedLicense;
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
                if (value.GetLicense() is CloudLicense)
                {
                    IsSyncEnabled = value.GetLicense().LicenseStatus == LICENSE_STATUS.InUse;
                    IsInUseCloudLicense = IsSyncEnabled;
                }
                else
                {
                    IsSyncEnabled = true;
                    IsInUseCloudLicense = false;
                }

                if (value.Status == LICENSE_STATUS.Activated)
                {
                    IsSetAsActiveEnabled = false;
                    IsDeactivateEnabled = true;
                } else if (value.Status == LICENSE_STATUS.Available)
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

    /// <summary>
    /// The side effects below run on every assignment, even when the value is unchanged and no
    /// notification is raised, so setting the same tab again repeats the refresh.
    /// </summary>
    public int SelectedTabIndex
    {
        get => _SelectedTabIndex;
        set
        {
            this.RaiseAndSetIfChanged(ref _SelectedTabIndex, value);
            
            if (value == TAB_START)
            {
                IsCreatedWatcherRunning = false;
            }
            
            // The clients info is refreshed only when the server panel's inner tab is the log
            // panel (index 1). From the connect tab, only the outer tab changes.
            if (value == TAB_LANSERVER)
            {
                if (SelectedServerTabIndex == TAB_LOGPANEL)
                {
                    OnRefreshClientsInfo();
                }
            }
            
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

    public bool    IsSetAsActiveEnabled
    {
        get => _IsSetAsActiveEnabled;
        set => this.RaiseAndSetIfChanged(ref _IsSetAsActiveEnabled, value);
    }
    public bool    IsTrialLicenseEnded
    {
        get => _IsTrialLicenseEnded;
        set => this.RaiseAndSetIfChanged(ref _IsTrialLicenseEnded, value);
    }

    /// <summary>
    /// The value is stored and notified first, then used to index Utils.CloudPackServers. An index
    /// outside that list throws from the indexer after the field has already changed. The options
    /// are saved on every assignment, including repeats of the same index.
    /// </summary>
    public int SelectedServerIndex
    {
        get => _SelectedServerIndex;
        set
        {
            this.RaiseAndSetIfChanged(ref _SelectedServerIndex, value);
            Models.elvezoOptions.Instance.CPMOption.CloudPackServer = Utils.CloudPackServers[value];
            Models.elvezoOptions.Instance.SaveCPMOption();
        }
    }

    /// <summary>
    /// Reads and writes the LogInUserEmail field of the shared options directly by ref, so this
    /// class keeps no copy of it. The setter calls no save method.
    /// </summary>
    public string UserEmail
    {
        get => Models.elvezoOptions.Instance.MainOption.LogInUserEmail;
        set => this.RaiseAndSetIfChanged(ref Models.elvezoOptions.Instance.MainOption.LogInUserEmail, value);
    }


    public bool IsEnabledClose
    {
        get => _IsEnabledClose;
        set => this.RaiseAndSetIfChanged(ref _IsEnabledClose, value);
    }

    public bool IsVisibleWelcomeTab
    {
        get => _IsVisibleWelcomeTab;
        set => this.RaiseAndSetIfChanged(ref _IsVisibleWelcomeTab, value);
    }

    public bool IsVisibleStartTab
    {
        get => _IsVisibleStartTab;
        set => this.RaiseAndSetIfChanged(ref _IsVisibleStartTab, value);
    }

    public bool IsVisibleTrialTab
    {
        get => _IsVisibleTrialTab;
        set => this.RaiseAndSetIfChanged(ref _IsVisibleTrialTab, value);
    }

    public bool IsVisibleFreeTab
    {
        get => _IsVisibleFreeTab;
        set => this.RaiseAndSetIfChanged(ref _IsVisibleFreeTab, value);
    }

    public bool IsVisibleLicenseTab
    {
        get => _IsVisibleLicenseTab;
        set => this.RaiseAndSetIfChanged(ref _IsVisibleLicenseTab, value);
    }

    public bool IsVisibleActivationTab
    {
        get => _IsVisibleActivationTab;
        set => this.RaiseAndSetIfChanged(ref _IsVisibleActivationTab, value);
    }

    public bool IsVisibleEndedTab
    {
        get => _IsVisibleEndedTab;
        set => this.RaiseAndSetIfChanged(ref _IsVisibleEndedTab, value);
    }

    public bool IsVisibleKilledTab
    {
        get => _IsVisibleKilledTab;
        set => this.RaiseAndSetIfChanged(ref _IsVisibleKilledTab, value);
    }

    public bool IsAllUSBLicense
    {
        get => _IsAllUSBLicense;
        set => this.RaiseAndSetIfChanged(ref _IsAllUSBLicense, value);
    }

    public string EmptyContainerInfo
    {
        get => _EmptyContainerInfo;
        set => this.RaiseAndSetIfChanged(ref _EmptyContainerInfo, value);
    }

    public bool IsVisibleEmptyContainerInfo
    {
        get => _IsVisibleEmptyContainerInfo;
        set => this.RaiseAndSetIfChanged(ref _IsVisibleEmptyContainerInfo, value);
    }
    public string CreateActivationButtonText
    {
        get => _CreateActivationButtonText;
        set => this.RaiseAndSetIfChanged(ref _CreateActivationButtonText, value);
    }

    public string PasteTextInfo
    {
        get
        {
            return _PasteTextInfo;
        }
        set
        {
            this.RaiseAndSetIfChanged(ref _PasteTextInfo, value);
        }
    }

    #region UI Elements

    /// <summary>
    /// These commands are get-only, so each one can be assigned only while the object is being
    /// constructed.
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

    public string LoginId
    {
        get => _LoginId;
        set => this.RaiseAndSetIfChanged(ref _LoginId, value);
    }

    public string UserName
    {
        get => _UserName;
        set => this.RaiseAndSetIfChanged(ref _UserName, value);
    }

    public string AvailableDevicesInfo
    {
        get => _AvailableDevicesInfo;
        set => this.RaiseAndSetIfChanged(ref _AvailableDevicesInfo, value);
    }
    public bool IsVisibleGetTrialButton
    {
        get => _IsVisibleGetTrialButton;
        set => this.RaiseAndSetIfChanged(ref _IsVisibleGetTrialButton, value);
    }
    public bool IsStartTrialButtonEnabled
    {
        get => _IsStartTrialButtonEnabled;
        set => this.RaiseAndSetIfChanged(ref _IsStartTrialButtonEnabled, value);
    }
    public string StartTrialButtonText
    {
        get => _StartTrialButtonText;
        set => this.RaiseAndSetIfChanged(ref _StartTrialButtonText, value);
    }
    public bool IsStartFreeButtonEnabled
    {
        get => _IsStartFreeButtonEnabled;
        set => this.RaiseAndSetIfChanged(ref _IsStartFreeButtonEnabled, value);
    }
    public string StartFreeButtonText
    {
        get => _StartFreeButtonText;
        set => this.RaiseAndSetIfChanged(ref _StartFreeButtonText, value);
    }

    public bool IsVisibleStartTrialInfo
    {
        get => _IsVisibleStartTrialInfo;
        set => this.RaiseAndSetIfChanged(ref _IsVisibleStartTrialInfo, value);
    }

    public bool IsVisibleStartTrialSubInfo
    {
        get => _IsVisibleStartTrialSubInfo;
        set => this.RaiseAndSetIfChanged(ref _IsVisibleStartTrialSubInfo, value);
    }

    public bool IsVisibleStartTrialSub2Info
    {
        get => _IsVisibleStartTrialSub2Info;
        set => this.RaiseAndSetIfChanged(ref _IsVisibleStartTrialSub2Info, value);
    }

    public bool IsVisibleStartFreeInfo
    {
        get => _IsVisibleStartFreeInfo;
        set => this.RaiseAndSetIfChanged(ref _IsVisibleStartFreeInfo, value);
    }

    public bool IsVisibleStartFreeSubInfo
    {
        get => _IsVisibleStartFreeSubInfo;
        set => this.RaiseAndSetIfChanged(ref _IsVisibleStartFreeSubInfo, value);
    }

    public bool IsVisibleStartFreeSub2Info
    {
        get => _IsVisibleStartFreeSub2Info;
        set => this.RaiseAndSetIfChanged(ref _IsVisibleStartFreeSub2Info, value);
    }

    public bool IsInUseCloudLicense
    {
        get => _IsInUseCloudLicense;
        set => this.RaiseAndSetIfChanged(ref _IsInUseCloudLicense, value);
    }

    public string StartTrialInfo
    {
        get => _StartTrialInfo;
        set => this.RaiseAndSetIfChanged(ref _StartTrialInfo, value);
    }

    public string StartFreeInfo
    {
        get => _StartFreeInfo;
        set => this.RaiseAndSetIfChanged(ref _StartFreeInfo, value);
    }

    public string GotItButtonText
    {
        get => _GotItButtonText;
        set => this.RaiseAndSetIfChanged(ref _GotItButtonText, value);
    }

    /// <summary>
    /// Enabling the button always resets its caption to "Got It!". Disabling it leaves the caption
    /// as it was.
    /// </summary>
    public bool IsEnableGotItButton
    {
        get => _IsEnableGotItButton;
        set
        {
            this.RaiseAndSetIfChanged(ref _IsEnableGotItButton, value);
            if (value)
            {
                GotItButtonText = "Got It!";
            }
        }
    }

    public bool IsVisibleGotItButton
    {
        get => _IsVisibleGotItButton;
        set => this.RaiseAndSetIfChanged(ref _IsVisibleGotItButton, value);
    }
    /// <summary>
    /// Only stores and notifies the value; the setter adds no further behaviour.
    /// </summary>
    public bool IsSelectedServerButton
    {
        get => _IsSelectedServerButton;
        set
        {
            this.RaiseAndSetIfChanged(ref _IsSelectedServerButton, value);
        }
    }
    
    /// <summary>
    /// Unlike the commands above, this one has a public setter and can be replaced after
    /// construction.
    /// </summary>
    public ICommand SelectedServerCommand { get; set; }

    
    #endregion

    /// <summary>
    /// Because the method is async void, callers cannot await it, and an exception thrown after the
    /// dialog cannot reach them. Only CloudLicense and ChildCloudLicense supply the user, machine
    /// and MAC details. Any other license type leaves all three empty in the message.
    /// </summary>
    private async void ProcessInUse(License.License license)
    {
        string UsedUserName = "";
        string UsedMachineName = "";
        string UsedMACAddress = "";
        if (license is CloudLicense cloudLicense)
        {
            UsedMACAddress = cloudLicense.UsedMACAddress;
            UsedUserName = cloudLicense.UsedUserName;
            UsedMachineName = cloudLicense.UsedMachineName;
        } else if (license is ChildCloudLicense childCloudLicense)
        {
            UsedMACAddress = childCloudLicense.UsedMACAddress;
            UsedUserName = childCloudLicense.UsedUserName;
            UsedMachineName = childCloudLicense.UsedMachineName;
        }
        
        // The details appear as user(MAC:machine) on one line of the question text.
        ContentDialogResult result =  await Utils.ShowQuestion("This License was Seized:", "The machine below just took over the License..." + Environment.NewLine + UsedUserName + "(" + UsedMACAddress + ":" + UsedMachineName + ")" + Environment.NewLine + Environment.NewLine + "Do you want to retake take it over?" + Environment.NewLine + Environment.NewLine +
            "Clicking 'No' will take you to the 'Licenses' Panel to allow you to select another license.", false);
        
        
        // Primary means the user chose to take the license back. Both branches show the license
        // window before changing the tab.
        if (result == ContentDialogResult.Primary)
        {
            MainWindowViewModel.Instance.ShowLicenseWindow();
            SelectedTabIndex = TAB_LICENSE;
            
            // The row is marked TakingOver only when exactly one cloud license row exists and it
            // wraps this very license. With two or more cloud rows, no row is marked, although the
            // retake still runs.
            if (license is CloudLicense license1)
            {
                var list = Licenses.Where(x => x.GetLicense() is CloudLicense).ToList();
                if (list.Count == 1 && (list[0].GetLicense() == license1))
                {
                    list[0].Status = LICENSE_STATUS.TakingOver;
                }
                
                // The retake runs on the task pool, so the dialog handler returns at once and the
                // TakingOver status set above can appear first. After a 300 ms pause on that pool
                // thread, ReTake runs and then OnRefresh(null) is called from the same background
                // thread.
                RxApp.TaskpoolScheduler.Schedule(() =>
                {
                    Thread.Sleep(300);
                    license1.ReTake();
                    this.OnRefresh(null);
                } );
            } 
            else if (license is ChildCloudLicense license2)
            {
                // Same rule for child cloud licenses: the row is marked only when it is the single
                // ChildCloudLicense row and wraps this license.
                var list = Licenses.Where(x => x.GetLicense() is ChildCloudLicense).ToList();
                if (list.Count == 1 && (list[0].GetLicense() == license2))
                {
                    list[0].Status = LICENSE_STATUS.TakingOver;
                }
                
                RxApp.TaskpoolScheduler.Schedule(() =>
                {
                    Thread.Sleep(300);
                    license2.ReTake();
                    this.OnRefresh(null);
                } );
            }
        }
        else
        {
            // When the user declines, the active license is cleared. The window then opens on the
            // licenses tab with the welcome tab made visible, so another license can be picked.
            ActivatedLicense = null;
            MainWindowViewModel.Instance.ShowLicenseWindow();
            IsVisibleWelcomeTab = true;
            SelectedTabIndex = TAB_LICENSE;
        }
    }

    #region LicenseWindowLicenses

    private FileSystemWatcher _fileSystemWatcher;
    private bool _IsNoValidLicenseFound;
    /// <summary>
    /// Indices of the server panel's inner tab, compared against SelectedServerTabIndex. They are
    /// numbered apart from the outer TAB_ constants, so TAB_LOGPANEL and TAB_START share the value
    /// 1 but refer to different tab controls.
    /// </summary>
    private const int TAB_CONNECT = 0;
    private const int TAB_LOGPANEL = 1;
    private BHTcpClient _LSClient;
    private bool       _Ssl;
    private License.CertLANLicense _currentLANCert;
    private License.License _SetAsActiveLicense;
    private License.LicenseServerInfo _LicenseServerInfo;
    private int _AvailableLicenses;
    private int _InUseLicenses;
    private int _Connections;
    private int _SelectedServerTabIndex;
    private ObservableCollection<ExtraLogModel> _ServerLogList;
    private int _SelectedInfoLogTabIndex;

    /// <summary>
    /// Public field with no change notification. Selecting the start tab sets it back to false.
    /// </summary>
    public bool IsCreatedWatcherRunning = false;

    /// <summary>
    /// Starts true, unlike the other flags in this group, which start false.
    /// </summary>
    private bool _IsFirstCheckLicense = true;
    private bool _IsManualConnect;
    private bool _IsManualDisconnect;
    private bool _isOfflineLANCertKey;
    private int _TryRequestLicenseCount;

    #endregion

    private bool _IsVisibleGetTrialButton;

    private bool _IsVisibleStartTrialInfo;
    private bool _IsVisibleStartTrialSubInfo;
    private bool _IsVisibleStartTrialSub2Info;

    private bool _IsVisibleStartFreeInfo;
    private bool _IsVisibleStartFreeSubInfo;
    private bool _IsVisibleStartFreeSub2Info;
    private bool _IsInUseCloudLicense;
    private bool _IsEnableGotItButton = false;
    private bool _IsSelectedServerButton = false;
    private Usb.Events.SystemSerialNumber _cpu_id; 
    private bool _IsAnalysisUrl;
    private int _pingCount;
}

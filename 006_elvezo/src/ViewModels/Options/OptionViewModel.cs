/*
 * Settings-screen view models that bind controls straight to the fields of the shared option
 * objects in elvezoOptions.Instance, so every setter changes the live settings at once.
 * TransferOptionViewModel builds the sample-rate and bit-depth lists, disabling entries by licence
 * tier, and uses TransfersOptionChangedMessage on the message bus to make open instances re-read
 * the stored indexes. WaveformOptionViewModel copies each waveform toggle onto the matching menu
 * item in WaveformViewModel.Instance and drives cache-location and extract-button layout. Both set
 * IsDirty on any property change, and both read MainWindowViewModel.Instance during construction,
 * so that object must already exist.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Models;
using elvezo.Models.Options;
using elvezo.Services;
using elvezo.Views;
using elvezo.Views.Documents;
using elvezo.WPFSoundVisualizationLib;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;

namespace elvezo.ViewModels.Options
{
    /// <summary>
    /// One entry in the sample-rate list; IsEnabled lets the view grey out rates the current
    /// licence tier does not allow.
    /// </summary>
    public class SampleRateViewModel : ReactiveObject
    {
        private bool _IsEnabled = true;

        public bool IsEnabled
        {
            get => _IsEnabled;
            set => this.RaiseAndSetIfChanged(ref _IsEnabled, value);
        }

        private string _Name = "";

        public string Name
        {
            get => _Name;
            set => this.RaiseAndSetIfChanged(ref _Name, value);
        }
        public SampleRateViewModel() { }
    }

    /// <summary>
    /// One entry in the bit-depth list; like SampleRateViewModel, IsEnabled marks entries the
    /// licence tier locks.
    /// </summary>
    public class BitDepthViewModel : ReactiveObject
    {
        private bool _IsEnabled = true;

        public bool IsEnabled
        {
            get => _IsEnabled;
            set => this.RaiseAndSetIfChanged(ref _IsEnabled, value);
        }

        private string _Name;
        public string Name
        {
            get => _Name;
            set => this.RaiseAndSetIfChanged(ref _Name, value);
        }
        public BitDepthViewModel() { }
    }


    class TransferOptionViewModel : ReactiveObject
    {
        /// <summary>
        /// Set to the most recently built instance, so other code reaches whichever settings page
        /// was created last.
        /// </summary>
        public static TransferOptionViewModel Instance;
        /// <summary>
        /// Becomes true on any PropertyChanged from this instance, including the refreshes raised
        /// when a TransfersOptionChangedMessage arrives.
        /// </summary>
        public bool IsDirty = false;
        /// <summary>
        /// Captured once at construction; IdxTransferQuality and IsCreateUniqueFilenames write
        /// through this reference, while the index properties re-read elvezoOptions.Instance on
        /// every access.
        /// </summary>
        private TransfersOption _TransfersOption = elvezoOptions.Instance.TransfersOption;
        private List<BitDepthViewModel> _BitDepthList = new List<BitDepthViewModel>();
        public TransferOptionViewModel()
        {
            Instance = this;

            // Hooked after SetBitDepthList runs, so building the first list does not mark the
            // instance dirty.
            SetBitDepthList();
            PropertyChanged += TransferOptionViewModel_PropertyChanged;

            // Every setter that sends this message triggers these notifications in each live
            // instance, including the sender, so bound combo boxes re-read the stored indexes.
            MessageBus.Current.Listen<TransfersOptionChangedMessage>().Subscribe(_ =>
            {
                this.RaisePropertyChanged(nameof(IsForceReference));
                this.RaisePropertyChanged(nameof(IdxSampleRate));
                this.RaisePropertyChanged(nameof(IdxBitDepth));
                this.RaisePropertyChanged(nameof(IdxFileFormat));
            });

        }
        /// <summary>
        /// Rebuilds the bit-depth entries from GeneralDataService unless a prepared list is passed,
        /// then reapplies the stored selection. The index is captured first so it can be written
        /// back after the new list is bound.
        /// </summary>
        public void SetBitDepthList(List<BitDepthViewModel> result = null)
        {
            int inx = elvezoOptions.Instance.TransfersOption.IdxBitDepth;
            if (result == null)
            {
                result = new List<BitDepthViewModel>();

                List<string> bdlist = GeneralDataService.BitDepthList.ToList();
                for (int i = 0; i < bdlist.Count; i++)
                {
                    BitDepthViewModel bitDeptViewModel = new BitDepthViewModel() { Name = bdlist[i] };
                    if (MainWindowViewModel.Instance.Version == VersionControl.Pro)
                    {
                        bitDeptViewModel.IsEnabled = true;
                    }
                    else
                    {
                        // Outside the Pro tier only the last bit depth is locked: with four
                        // entries, indexes 0 to 2 stay enabled and index 3 is disabled. The check
                        // uses the position in the full list, before any entry is filtered out
                        // below.
                        if (i < bdlist.Count - 1)
                            bitDeptViewModel.IsEnabled = true;
                        else
                            bitDeptViewModel.IsEnabled = false;

                    }
                    // File format index 1 drops the "32" entry, so the list bound to the view can
                    // be one entry shorter than GeneralDataService.BitDepthList.
                    if (!(elvezoOptions.Instance.TransfersOption.IdxFileFormat == 1 && bitDeptViewModel.Name == "32"))
                    {
                        result.Add(bitDeptViewModel);
                    }
                }
            }
            BitDepthList = result;

            // Writes back the index captured at the top; RaiseAndSetIfChanged only notifies if the
            // stored value differs, but a message is sent either way.
            IdxBitDepth = inx;

        }
        private void TransferOptionViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            IsDirty = true;
        }

        /// <summary>
        /// Built anew on every read from GeneralDataService.TransferSampleRateList, so tier changes
        /// show the next time the view reads the property.
        /// </summary>
        public List<SampleRateViewModel> SampleRates
        {
            get
            {
                List<SampleRateViewModel> result = new List<SampleRateViewModel>();

                List<string> bradavan = GeneralDataService.TransferSampleRateList.Select(x => x.Title).ToList();
                for (int i = 0; i < bradavan.Count; i++)
                {

                    SampleRateViewModel sampleRateViewModel = new SampleRateViewModel() { Name = bradavan[i] };
                    if (MainWindowViewModel.Instance.Version == VersionControl.Pro)
                    {
                        sampleRateViewModel.IsEnabled = true;
                        
                    }
                    else if (MainWindowViewModel.Instance.Version == VersionControl.Studio)
                    {
                        // Studio locks the two last rates: with eight rates, indexes 0 to 5 are
                        // enabled and 6 and 7 are disabled.
                        if (i < bradavan.Count - 2)
                            sampleRateViewModel.IsEnabled = true;
                        else
                            sampleRateViewModel.IsEnabled = false;
                    }
                    else if (MainWindowViewModel.Instance.Version <= VersionControl.Creator)
                    {
                        // Creator and lower tiers lock the four last rates: with eight rates only
                        // indexes 0 to 3 are enabled. Tiers that match no branch keep the default
                        // IsEnabled of true.
                        if (i < bradavan.Count - 4)
                            sampleRateViewModel.IsEnabled = true;
                        else
                            sampleRateViewModel.IsEnabled = false;

                    }

                    result.Add(sampleRateViewModel);
                }

                return result;
            }
        }

        public int IdxSampleRate
        {
            get => elvezoOptions.Instance.TransfersOption.IdxSampleRate;
            set
            {
                // Passes the option object's field by ref, so TransfersOption.IdxSampleRate has to
                // stay a field for this to compile.
                this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.TransfersOption.IdxSampleRate, value);
                // Sent even when the value did not change, so every instance refreshes after each
                // assignment.
                MessageBus.Current.SendMessage(new TransfersOptionChangedMessage());
            }

        }

        public List<BitDepthViewModel> BitDepthList
        {
            get => _BitDepthList;
            set => this.RaiseAndSetIfChanged(ref _BitDepthList, value);
        }

        public int IdxBitDepth
        {
            get => elvezoOptions.Instance.TransfersOption.IdxBitDepth;
            set
            {
                this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.TransfersOption.IdxBitDepth, value);
                MessageBus.Current.SendMessage(new TransfersOptionChangedMessage());
            }

        }

        public List<string> FileFormatList
        {
            get => GeneralDataService.FileFormatList.ToList();
        }
        public int IdxFileFormat
        {
            get => elvezoOptions.Instance.TransfersOption.IdxFileFormat;
            set
            {
                this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.TransfersOption.IdxFileFormat, value);
                MessageBus.Current.SendMessage(new TransfersOptionChangedMessage());


                // Moves the selection from index 3 to 2 before the list is rebuilt for format 1.
                // SetBitDepthList captures the stored index and writes it back, so without this
                // step index 3 would be restored onto a list that can be one entry shorter.
                if (value == 1 && IdxBitDepth == 3)
                {
                    IdxBitDepth = 2;
                }
                // Rebuilding here also reapplies IdxBitDepth, which sends another
                // TransfersOptionChangedMessage after the one above.
                SetBitDepthList();
            }
        }
        /// <summary>
        /// Only the titles are exposed, so the view binds by position and IdxTransferQuality is an
        /// index into GeneralDataService.TransferQualitieList.
        /// </summary>
        public List<string> TransferQualities
        {
            get
            {
                return GeneralDataService.TransferQualitieList.Select(x => x.Title).ToList();
            }
        }

        public int IdxTransferQuality
        {
            get => _TransfersOption.IdxTransferQuality;
            set => this.RaiseAndSetIfChanged(ref _TransfersOption.IdxTransferQuality, value);
        }


        public bool IsCreateUniqueFilenames
        {
            get => _TransfersOption.IsCreateUniqueFilenames;
            set
            {

                this.RaiseAndSetIfChanged(ref _TransfersOption.IsCreateUniqueFilenames, value);

            }
        }

        /// <summary>
        /// Unlike the other plain toggles, this one sends TransfersOptionChangedMessage, so other
        /// instances refresh IsForceReference and the three indexes.
        /// </summary>
        public bool IsForceReference
        {
            get => _TransfersOption.IsForceReference;
            set
            {

                this.RaiseAndSetIfChanged(ref _TransfersOption.IsForceReference, value);

                MessageBus.Current.SendMessage(new TransfersOptionChangedMessage());
            }
        }
    }


    public class WaveformOptionViewModel : ReactiveObject
    {
        /// <summary>
        /// Set to the latest instance. Other view models can reach it here, for example to push the
        /// auto-write state through UpdateValue.
        /// </summary>
        public static WaveformOptionViewModel Instance;
        public bool IsDirty = false;

        public IReactiveCommand OpenFolderCommand { get; }

        public ReactiveCommand<string, Unit> OpenFolderLocation { get; }

        public IReactiveCommand GoToCPMPage { get; }

        public VersionControl Version
        {
            get => _Version;
            set => this.RaiseAndSetIfChanged(ref _Version, value);
        }

        /// <summary>
        /// Field initializers run before the constructor body, so tier, option objects and
        /// skip-silence visibility come from MainWindowViewModel.Instance and
        /// elvezoOptions.Instance as they are when the page is built.
        /// </summary>
        private VersionControl _Version = MainWindowViewModel.Instance.Version;
        private WaveformOption _WaveformOption = elvezoOptions.Instance.WaveformOption;

        private CPMOption _CPMOption = elvezoOptions.Instance.CPMOption;

        /// <summary>
        /// While false, the IsAutoWrite setter does not call MarkersViewModel back; UpdateValue
        /// clears it so an update coming from there does not echo back.
        /// </summary>
        private bool _isCast = true;

        private bool _IsSkipSilenceVisible = MainWindowViewModel.Instance.Version > VersionControl.Creator;

        public WaveformOptionViewModel()
        {
            Instance = this;


            // An unknown saved location gives FindIndex -1, which Math.Max turns into 0. Going
            // through the setter writes that first entry back into CacheLocation and sets the
            // folder and CPM flags.
            IdxCacheLocation = Math.Max(CacheLocations.FindIndex(x => x == _WaveformOption.CacheLocation), 0);

            // The setter runs its full side effects here: it changes WaveformViewModel.Instance
            // layout, redraws the timeline and pauses SoundPlayer.Instance, so those objects must
            // exist before this page is built.
            IdxExtractButtons = Math.Max(ExtractButtons.FindIndex(x => x == _WaveformOption.ExtractButtons), 0);


            OpenFolderCommand = ReactiveCommand.Create(OnOpenFolderCommand);
            OpenFolderLocation = ReactiveCommand.Create<string>(OnOpenFolderLocation);
            GoToCPMPage = ReactiveCommand.Create(OnGoToCPMPage);

            // Subscribed after the initial index assignments, so restoring saved values in the
            // constructor does not set IsDirty.
            PropertyChanged += WaveformOptionViewModel_PropertyChanged;

        }

        /// <summary>
        /// Asks for one folder through the main window's storage provider. Cancelling keeps the
        /// current LocalCachePath.
        /// </summary>
        async void OnOpenFolderCommand()
        {
            var topLevel = TopLevel.GetTopLevel(MainWindow.Instance);
            var folders = await topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Select A Folder",
                AllowMultiple = false,
            });

            if (folders == null || folders.Count == 0)
            {
                return;
            }

            // The URI's absolute path is percent-escaped, so it is unescaped before it is stored.
            LocalCachePath = Utils.UnescapeDataString(folders[0].Path.AbsolutePath);

            // For file URIs, and when the URI carries a host that AbsolutePath leaves out,
            // LocalPath is used instead.
            if (folders[0].Path.IsFile || folders[0].Path.HostNameType != UriHostNameType.Basic)
            {
                LocalCachePath = folders[0].Path.LocalPath;
            }
        }

        /// <summary>
        /// Passes the path on to Utils.OpenUrl unchanged; the command parameter comes from the
        /// view.
        /// </summary>
        void OnOpenFolderLocation(string folderPath)
        {
            Utils.OpenUrl(folderPath);
        }

        /// <summary>
        /// Switches the options document to the CPM options page through the OptionsView singleton.
        /// </summary>
        void OnGoToCPMPage()
        {
            elvezo.Views.Documents.OptionsView.Instance.OptionNavigate(typeof(elvezo.Views.Options.CPMOptionView));
        }


        private void WaveformOptionViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            IsDirty = true;
        }

        /// <summary>
        /// The index is cast straight to DragDropButtonPlace, so the order of the choices in the
        /// view must match that enum's values.
        /// </summary>
        public int SelectedDnDBarIdx
        {
            get => _WaveformOption.SelectedDnDBarIdx;
            set
            {
                this.RaiseAndSetIfChanged(ref _WaveformOption.SelectedDnDBarIdx, value);
                WaveformViewModel.Instance.DragDropButtonPlace = (DragDropButtonPlace)value;

            }
        }

        /// <summary>
        /// This and the toggles below copy the new value to the matching menu item in
        /// WaveformViewModel.Instance, so the options page and the waveform menu stay in step.
        /// </summary>
        public bool IsDisableZoom
        {
            get => _WaveformOption.IsDisableWaveformZoom;
            set
            {

                this.RaiseAndSetIfChanged(ref _WaveformOption.IsDisableWaveformZoom, value);
                WaveformViewModel.Instance.DisableWaveformZoom.IsChecked = value;
            }
        }

        public bool IsAutoWrite
        {
            get => _WaveformOption.IsAutoWrite;
            set
            {

                this.RaiseAndSetIfChanged(ref _WaveformOption.IsAutoWrite, value);
                WaveformViewModel.Instance.AutoWrite.IsChecked = value;


                // Only changes made on this page are passed to MarkersViewModel; updates coming in
                // through UpdateValue skip this call.
                if (_isCast)
                    MarkersViewModel.Instance?.UpdateValue(value);
            }
        }

        /// <summary>
        /// Sets the value to its opposite and then back, so RaiseAndSetIfChanged sees a change and
        /// notifies even when the stored value already matches. For example, stored true and
        /// UpdateValue(true) goes true to false to true; the menu item flips twice and ends
        /// checked. With _isCast false, MarkersViewModel is not called back.
        /// </summary>
        public void UpdateValue(bool isAutoWrite)
        {
            _isCast = false;
            IsAutoWrite = !isAutoWrite;
            IsAutoWrite = isAutoWrite;
            _isCast = true;
        }

        /// <summary>
        /// Reads and writes elvezoOptions.Instance.WaveformOption each time, not the reference
        /// captured in _WaveformOption.
        /// </summary>
        public bool IsHideMarkers
        {
            get => elvezoOptions.Instance.WaveformOption.IsHideMarkers;
            set
            {

                this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.WaveformOption.IsHideMarkers, value);
                WaveformViewModel.Instance.HideMarker.IsChecked = value;
            }
        }

        /// <summary>
        /// Set by IdxCacheLocation so the view can enable the custom-folder picker only for the
        /// "Custom" location.
        /// </summary>
        public bool IsSelectFolderActive
        {
            get => _WaveformOption.IsSelectFolderActive;
            set => this.RaiseAndSetIfChanged(ref _WaveformOption.IsSelectFolderActive, value);
        }

        /// <summary>
        /// The counterpart flag for the "CPM Path" location; at most one of the two is true at any
        /// time.
        /// </summary>
        public bool IsCPMPathActive
        {
            get => _WaveformOption.IsCPMPathActive;
            set => this.RaiseAndSetIfChanged(ref _WaveformOption.IsCPMPathActive, value);
        }

        public string LocalCachePath
        {
            get => _WaveformOption.LocalCachePath;
            set
            {
                this.RaiseAndSetIfChanged(ref _WaveformOption.LocalCachePath, value);

            }
        }

        public string CPMPath
        {
            get => _WaveformOption.CPMPath;
            set => this.RaiseAndSetIfChanged(ref _WaveformOption.CPMPath, value);
        }

        public bool IsUseCaching
        {
            get => _WaveformOption.IsUseWaveformCaching;
            set
            {
                this.RaiseAndSetIfChanged(ref _WaveformOption.IsUseWaveformCaching, value);

                WaveformViewModel.Instance.UseWaveformCaching.IsChecked = value;

            }
        }

        /// <summary>
        /// Only changed through IdxCacheLocation, which keeps WaveformOption.CacheLocation and both
        /// active flags matched to it.
        /// </summary>
        private int _IdxCacheLocation;




        public int IdxCacheLocation
        {
            get => _IdxCacheLocation;
            set
            {
                // The value must be a valid index into CacheLocations, because the list indexer
                // throws on anything else, including -1.
                _WaveformOption.CacheLocation = CacheLocations[value];
                if (CacheLocations[value] == "Custom")
                {
                    IsSelectFolderActive = true;
                    IsCPMPathActive = false;
                }
                else
                if (CacheLocations[value] == "CPM Path")
                {
                    IsSelectFolderActive = false;
                    IsCPMPathActive = true;
                }
                else
                {
                    IsSelectFolderActive = false;
                    IsCPMPathActive = false;
                }

                // Queued on the UI thread, so CPMPath can update after this setter has already
                // returned.
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // This deferred refresh leaves the dirty flag as it was.
                    var wasDirty = IsDirty;
                    // When "CPM Path" is chosen and no cloud pack path is set yet, the app's
                    // default CPM folder is stored in CPMOption and shown; in every other case
                    // CPMPath mirrors the current cloud pack path.
                    if (CacheLocations[value] == "CPM Path" && _CPMOption.CloudPackPath == "")
                    {
                        string appCPMLocalPath = Utils.GetAppCPMLocalPath();
                        this.RaiseAndSetIfChanged(ref _CPMOption.CloudPackPath, appCPMLocalPath);

                        CPMPath = appCPMLocalPath;
                    }
                    else
                    {
                        CPMPath = _CPMOption.CloudPackPath;
                    }
                    IsDirty = wasDirty;
                });


                this.RaiseAndSetIfChanged(ref _IdxCacheLocation, value);

            }
        }

        /// <summary>
        /// Rebuilt on every read, and the setter above reads it several times per change; the
        /// "Custom" and "CPM Path" checks compare against these entries.
        /// </summary>
        public List<string> CacheLocations => GeneralDataService.CacheLocationList.ToList();

        public bool IsAutoGain
        {
            get => _WaveformOption.IsAutoGainWavefrom;
            set
            {
                this.RaiseAndSetIfChanged(ref _WaveformOption.IsAutoGainWavefrom, value);
                WaveformViewModel.Instance.AutoGainWaveform.IsChecked = value;
            }
        }

        public bool IsSkipSilenceEnabled
        {
            get => _WaveformOption.IsSkipSilenceEnabled;
            set
            {
                this.RaiseAndSetIfChanged(ref _WaveformOption.IsSkipSilenceEnabled, value);
                WaveformViewModel.Instance.SkipSilenceMenu.IsChecked = value;
            }
        }

        /// <summary>
        /// Starts from the tier at construction and is updated by UpdateVersion; only tiers above
        /// Creator show the skip-silence option.
        /// </summary>
        public bool IsSkipSilenceVisible
        {
            get => _IsSkipSilenceVisible;
            set => this.RaiseAndSetIfChanged(ref _IsSkipSilenceVisible, value);
        }

        public bool IsReverseMouseWheelZoom
        {
            get => _WaveformOption.IsReverseMouseWheelZoom;
            set => this.RaiseAndSetIfChanged(ref _WaveformOption.IsReverseMouseWheelZoom, value);
        }

        /// <summary>
        /// Starts at 1, the bottom placement, until the constructor restores the saved choice.
        /// </summary>
        private int _IdxExtractButtons = 1;
        public int IdxExtractButtons
        {
            get => _IdxExtractButtons;
            set
            {
                this.RaiseAndSetIfChanged(ref _IdxExtractButtons, value);
                // Stores the text of the choice, not the index; the constructor maps it back with
                // FindIndex.
                _WaveformOption.ExtractButtons = ExtractButtons[value];
                // Index 0 puts the channel-extract panel at the top with larger top margins; index
                // 1 puts it at the bottom with small margins; any other index hides the extract
                // and save buttons.
                if (value == 0) {
                    WaveformViewModel.Instance.extractChanBtnPanelAlignment = VerticalAlignment.Top;
                    WaveformViewModel.Instance.extractChanBtnPanelMargin = new Thickness(2, 22);
                    WaveformViewModel.Instance.saveBtnPanelMargin = new Thickness(0, 23, 6, 0);
                    WaveformViewModel.Instance.editBtnPanelMargin = new Thickness(6, 23);

                    WaveformViewModel.Instance.bShowExtractChanBtns = true;
                    WaveformViewModel.Instance.bShowSaveBtns |= MainWindowViewModel.Instance.Version > VersionControl.Lite && (MainWindowViewModel.Instance.IsEditedWF || SoundPlayer.Instance._IsSplitFiles);


                }
                else
                if (value == 1)
                {
                    WaveformViewModel.Instance.extractChanBtnPanelAlignment = VerticalAlignment.Bottom;
                    WaveformViewModel.Instance.extractChanBtnPanelMargin = new Thickness(2, 2);
                    WaveformViewModel.Instance.saveBtnPanelMargin = new Thickness(0, 2, 6, 2);
                    WaveformViewModel.Instance.editBtnPanelMargin = new Thickness(6, 2);

                    WaveformViewModel.Instance.bShowExtractChanBtns = true;
                    WaveformViewModel.Instance.bShowSaveBtns |= MainWindowViewModel.Instance.Version > VersionControl.Lite && (MainWindowViewModel.Instance.IsEditedWF || SoundPlayer.Instance._IsSplitFiles);


                }
                else
                {
                    WaveformViewModel.Instance.bShowExtractChanBtns = false;
                    WaveformViewModel.Instance.bShowSaveBtns = false;
                }

                // Whatever placement was chosen, the extract and save buttons stay hidden while
                // there are no channel buttons and the main window reports no edited waveform.
                if (WaveformViewModel.Instance.extractChanBtns.Count == 0)
                {
                    if (MainWindowViewModel.Instance.IsEditedWF == false)
                    {
                        WaveformViewModel.Instance.bShowExtractChanBtns = false;
                        WaveformViewModel.Instance.bShowSaveBtns = false;
                    }
                }
                // Redraws the timeline with the new layout only when one exists, then pauses
                // playback.
                if (WaveformTimeline.Instance != null)
                    WaveformTimeline.Instance.UpdateWaveform(true);

                SoundPlayer.Instance.Pause();
            }
        }


        public List<string> ExtractButtons => GeneralDataService.ExtractButtonList.ToList();


        /// <summary>
        /// Called when the licence tier changes after construction, so the skip-silence option
        /// follows the new tier without rebuilding the page.
        /// </summary>
        public void UpdateVersion(VersionControl version)
        {
            Version = version;
            IsSkipSilenceVisible = version > VersionControl.Creator;
        }
    }
}

/*
 * Backs the waveform options page, reading and writing the shared waveform and cloud pack option
 * objects and pushing most changes straight to WaveformViewModel.Instance menu items and layout
 * fields. The constructor maps the stored cache location and extract-button strings to list
 * indexes, falling back to the first entry when a string is not found, and the index setters write
 * the chosen string back. Choosing a cache location toggles which path editor is active and queues
 * a UI-thread refresh of the cloud pack path. Property changes raised after construction mark the
 * instance dirty.
 */
using Avalonia.Platform.Storage;
using DynamicData;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace elvezo.ViewModels.Options
{
    public class WaveformOptionViewModel : ReactiveUI.ReactiveObject
    {
        public static WaveformOptionViewModel Instance;

        /// <summary>
        /// Written only by the Version setter, which UpdateVersion calls.
        /// </summary>
        private Model.Enum.VersionControl _Version = MainWindowViewModel.Instance.Version;
        private Models.Options.WaveformOption _WaveformOption = Models.elvezoOptions.Instance.WaveformOption;
        private Models.Options.CPMOption _CPMOption = Models.elvezoOptions.Instance.CPMOption;

        /// <summary>
        /// Set true by any property change raised after the constructor attaches its handler,
        /// including the two forced writes in UpdateValue.
        /// </summary>
        public bool IsDirty = false;
        /// <summary>
        /// While false, the IsAutoWrite setter does not forward the value to MarkersViewModel;
        /// UpdateValue clears it for the duration of its two writes.
        /// </summary>
        private bool _isCast = true;

        public ReactiveUI.IReactiveCommand OpenFolderCommand { get; }
        public ReactiveUI.ReactiveCommand<string, System.Reactive.Unit> OpenFolderLocation { get; }
        public ReactiveUI.IReactiveCommand GoToCPMPage { get; }
        public Model.Enum.VersionControl Version
        {
            get => _Version;
            set => this.RaiseAndSetIfChanged(ref _Version, value);
        }

        /// <summary>
        /// Same rule as UpdateVersion: skip silence is offered only above Starter.
        /// </summary>
        private bool _IsSkipSilenceVisible = MainWindowViewModel.Instance.Version > Model.Enum.VersionControl.Starter;
        private int _IdxExtractButtons = 1;
        private int _IdxCacheLocation = 0;

        public WaveformOptionViewModel()
        {
            Instance = this;
            // FindIndex gives -1 for an unknown stored string, which Math.Max turns into 0.
            // Assigning through the setters also writes that entry back to the options, switches
            // the path editors, queues the CPM path refresh and, for IdxExtractButtons, lays out
            // the waveform buttons and pauses playback; none of this sets IsDirty because the
            // handler is attached last.
            IdxCacheLocation = Math.Max(CacheLocations.FindIndex(x => x == _WaveformOption.CacheLocation), 0);
            IdxExtractButtons = Math.Max(ExtractButtons.FindIndex(x => x == _WaveformOption.ExtractButtons), 0);
            OpenFolderCommand = ReactiveUI.ReactiveCommand.Create(OnOpenFolderCommand);
            OpenFolderLocation = ReactiveUI.ReactiveCommand.Create<string>(OnOpenFolderLocation);


            GoToCPMPage = ReactiveUI.ReactiveCommand.Create(OnGoToCPMPage);
            PropertyChanged += WaveformOptionViewModel_PropertyChanged;
        }

        /// <summary>
        /// Lets the user pick one folder through the main window's storage provider and stores its
        /// path as LocalCachePath; only the first result is used.
        /// </summary>
        private async void OnOpenFolderCommand()
        {
            var storageProvider = Views.MainWindow.Instance.StorageProvider;
            var result = await storageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                AllowMultiple = false,
                Title = "Select A Folder"
            });
            // When the picker is cancelled and no folder was chosen before, the placeholder text
            // is stored as the cache path itself.
            if (result is null || result.Count == 0)
            {
                if (string.IsNullOrEmpty(LocalCachePath))
                    LocalCachePath = "Select a folder to store.";
                return;
            }

            LocalCachePath = Helper.Utils.UnescapeDataString(result[0].Path.AbsolutePath);
            // For a file URI, and for a path with a real host, such as a network share, LocalPath
            // is used; the unescaped AbsolutePath would keep a slash before a drive letter or drop
            // the host.
            if (result[0].Path.IsFile || result[0].Path.HostNameType != UriHostNameType.Basic)
                LocalCachePath = result[0].Path.LocalPath;
        }

        private void OnOpenFolderLocation(string folderPath)
        {
            Helper.Utils.OpenUrl(folderPath);
        }

        private void OnGoToCPMPage()
        {
            // Switches the options view to the CPM page; OptionsView.Instance must exist when the
            // command runs.
            Views.Documents.OptionsView.Instance.OptionNavigate(typeof(Views.Options.CPMOptionView));
        }


        private void WaveformOptionViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            IsDirty = true;
        }

        public int SelectedDnDBarIdx
        {
            get => _WaveformOption.SelectedDnDBarIdx;
            set
            {
                this.RaiseAndSetIfChanged(ref _WaveformOption.SelectedDnDBarIdx, value);
                // The stored index is cast straight to DragDropButtonPlace, so list positions must
                // line up with the enum values.
                ViewModels.Tools.WaveformViewModel.Instance.DragDropButtonPlace = (Model.Enum.DragDropButtonPlace)value;
            }
        }

        public bool IsDisableZoom
        {
            get => _WaveformOption.IsDisableWaveformZoom;
            set
            {
                this.RaiseAndSetIfChanged(ref _WaveformOption.IsDisableWaveformZoom, value);
                // The menu check mark is written on every set, even when the value did not change,
                // and WaveformViewModel.Instance is used without a null check.
                ViewModels.Tools.WaveformViewModel.Instance.DisableWaveformZoom.IsChecked = value;
            }
        }

        public bool IsAutoWrite
        {
            get => _WaveformOption.IsAutoWrite;
            set
            {
                this.RaiseAndSetIfChanged(ref _WaveformOption.IsAutoWrite, value);
                ViewModels.Tools.WaveformViewModel.Instance.AutoWrite.IsChecked = value;
                // Only changes made on this page are forwarded; MarkersViewModel may be absent,
                // hence the null-conditional call.
                if (_isCast)
                    ViewModels.Tools.MarkersViewModel.Instance?.UpdateValue(value);

            }
        }

        /// <summary>
        /// Applies an auto-write value coming from another view. Writing the opposite first makes
        /// the second write a real change, so the notification and the WaveformViewModel check mark
        /// happen even when the value already matched; with _isCast false neither write is
        /// forwarded back.
        /// </summary>
        public void UpdateValue(bool isAutoWrite)
        {
            _isCast = false;
            IsAutoWrite = !isAutoWrite;
            IsAutoWrite = isAutoWrite;
            _isCast = true;
        }

        public bool IsHideMarkers
        {
            get => Models.elvezoOptions.Instance.WaveformOption.IsHideMarkers;
            set
            {
                // Goes through Models.elvezoOptions.Instance rather than the captured
                // _WaveformOption, so it follows whichever WaveformOption that singleton holds at
                // the time.
                this.RaiseAndSetIfChanged(ref Models.elvezoOptions.Instance.WaveformOption.IsHideMarkers, value);
                ViewModels.Tools.WaveformViewModel.Instance.HideMarker.IsChecked = value;
            }
        }

        public bool IsSelectFolderActive
        {
            get => _WaveformOption.IsSelectFolderActive;
            set
            {
                this.RaiseAndSetIfChanged(ref _WaveformOption.IsSelectFolderActive, value);
            }
        }

        public bool IsCPMPathActive
        {
            get => _WaveformOption.IsCPMPathActive;
            set => this.RaiseAndSetIfChanged(ref _WaveformOption.IsCPMPathActive, value);
        }

        public string LocalCachePath
        {
            get => _WaveformOption.LocalCachePath;
            set => this.RaiseAndSetIfChanged(ref _WaveformOption.LocalCachePath, value);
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
                ViewModels.Tools.WaveformViewModel.Instance.UseWaveformCaching.IsChecked = value;
            }
        }

        public int IdxCacheLocation
        {
            get => _IdxCacheLocation;
            set
            {
                // CacheLocations returns a fresh copy of GeneralDataService.CacheLocationList on
                // each read; a value outside it, such as -1, throws here before anything is
                // stored.
                _WaveformOption.CacheLocation = CacheLocations[value];
                // Custom enables the folder picker, CPM Path the cloud pack path, and any other
                // location disables both.
                if (CacheLocations[value] == "Custom")
                {
                    IsSelectFolderActive = true;
                    IsCPMPathActive = false;
                }
                else if (CacheLocations[value] == "CPM Path")
                {
                    IsSelectFolderActive = false;
                    IsCPMPathActive = true;
                }
                else
                {
                    IsSelectFolderActive = false;
                    IsCPMPathActive = false;
                }

                // If you switch to cpm path, but cpmpath is emtpy, call get path
                var dispatcher = Avalonia.Threading.Dispatcher.UIThread;
                // InvokeAsync only queues the callback, so during construction it runs after the
                // dirty handler is attached. An empty CloudPackPath is filled from the app's local
                // CPM path before being copied into CPMPath; otherwise the current CloudPackPath
                // is copied.
                dispatcher.InvokeAsync(() =>
                {
                    // This deferred refresh leaves the dirty flag as it was.
                    var wasDirty = IsDirty;
                    if (CacheLocations[value] == "CPM Path" && _CPMOption.CloudPackPath == "")
                    {
                        var path = Helper.Utils.GetAppCPMLocalPath();
                        this.RaiseAndSetIfChanged(ref _CPMOption.CloudPackPath, path);
                        CPMPath = path;
                    }
                    else
                        CPMPath = _CPMOption.CloudPackPath;
                    IsDirty = wasDirty;
                });

                // The index is raised last, after the option string, path flags and queued refresh
                // are in place.
                this.RaiseAndSetIfChanged(ref _IdxCacheLocation, value);
            }
        }

        public List<string> CacheLocations { get => Model.GeneralDataService.CacheLocationList.ToList(); }

        public bool IsAutoGain
        {
            get => _WaveformOption.IsAutoGainWavefrom;
            set
            {
                this.RaiseAndSetIfChanged(ref _WaveformOption.IsAutoGainWavefrom, value);
                ViewModels.Tools.WaveformViewModel.Instance.AutoGainWaveform.IsChecked = value;
            }
        }

        public bool IsSkipSilenceEnabled
        {
            get => _WaveformOption.IsSkipSilenceEnabled;
            set
            {
                this.RaiseAndSetIfChanged(ref _WaveformOption.IsSkipSilenceEnabled, value);
                ViewModels.Tools.WaveformViewModel.Instance.SkipSilenceMenu.IsChecked = value;
            }
        }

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

        public int IdxExtractButtons
        {
            get => _IdxExtractButtons;
            set
            {
                this.RaiseAndSetIfChanged(ref _IdxExtractButtons, value);
                _WaveformOption.ExtractButtons = ExtractButtons[value];
                // 0 places the extract-channel buttons at the top with larger vertical margins, 1
                // at the bottom with tight margins, and any other index hides both button groups.
                if (value == 0)
                {
                    ViewModels.Tools.WaveformViewModel.Instance.extractChanBtnPanelAlignment = Avalonia.Layout.VerticalAlignment.Top;
                    ViewModels.Tools.WaveformViewModel.Instance.extractChanBtnPanelMargin = new Avalonia.Thickness(2, 19);
                    ViewModels.Tools.WaveformViewModel.Instance.saveBtnPanelMargin = new Avalonia.Thickness(0, 20.5, 6, 0);
                    ViewModels.Tools.WaveformViewModel.Instance.editBtnPanelMargin = new Avalonia.Thickness(6, 20.5);
                    ViewModels.Tools.WaveformViewModel.Instance.bShowExtractChanBtns = true;
                    // The |= can only switch the save buttons on: they become visible when the
                    // version is above Lite and the waveform is edited or files are split, and
                    // otherwise keep their previous state.
                    ViewModels.Tools.WaveformViewModel.Instance.bShowSaveBtns |= MainWindowViewModel.Instance.Version > Model.Enum.VersionControl.Lite && (MainWindowViewModel.Instance.IsEditedWF || Services.SoundPlayer.Instance._IsSplitFiles);
                }
                else if (value == 1)
                {
                    ViewModels.Tools.WaveformViewModel.Instance.extractChanBtnPanelAlignment = Avalonia.Layout.VerticalAlignment.Bottom;
                    ViewModels.Tools.WaveformViewModel.Instance.extractChanBtnPanelMargin = new Avalonia.Thickness(2, 3);
                    ViewModels.Tools.WaveformViewModel.Instance.saveBtnPanelMargin = new Avalonia.Thickness(0, 3, 6, 3);
                    ViewModels.Tools.WaveformViewModel.Instance.editBtnPanelMargin = new Avalonia.Thickness(6, 3);
                    ViewModels.Tools.WaveformViewModel.Instance.bShowExtractChanBtns = true;
                    ViewModels.Tools.WaveformViewModel.Instance.bShowSaveBtns |= MainWindowViewModel.Instance.Version > Model.Enum.VersionControl.Lite && (MainWindowViewModel.Instance.IsEditedWF || Services.SoundPlayer.Instance._IsSplitFiles);
                }
                else
                {
                    ViewModels.Tools.WaveformViewModel.Instance.bShowExtractChanBtns = false;
                    ViewModels.Tools.WaveformViewModel.Instance.bShowSaveBtns = false;
                }

                // Applied after every branch. For example, index 1 with split files on shows the
                // save buttons above, but this check hides both groups again when extractChanBtns
                // is empty and IsEditedWF is false.
                if (!ViewModels.Tools.WaveformViewModel.Instance.extractChanBtns.Any() && !MainWindowViewModel.Instance.IsEditedWF)
                {
                    ViewModels.Tools.WaveformViewModel.Instance.bShowExtractChanBtns = false;
                    ViewModels.Tools.WaveformViewModel.Instance.bShowSaveBtns = false;
                }

                // The timeline is redrawn only if one exists, so the new layout shows at once;
                // playback is then paused on every change.
                if (elvezo.WPFSoundVisualizationLib.WaveformTimeline.Instance != null)
                    elvezo.WPFSoundVisualizationLib.WaveformTimeline.Instance.UpdateWaveform(true);

                Services.SoundPlayer.Instance.Pause();
            }
        }

        public List<string> ExtractButtons { get => Model.GeneralDataService.ExtractButtonList.ToList(); }

        /// <summary>
        /// Keeps Version and skip silence visibility in step; each raises a notification when it
        /// changes, which sets IsDirty.
        /// </summary>
        public void UpdateVersion(Model.Enum.VersionControl version)
        {
            Version = version;
            IsSkipSilenceVisible = version > Model.Enum.VersionControl.Starter;
        }
    }
}

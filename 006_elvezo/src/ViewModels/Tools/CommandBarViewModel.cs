/*
 * Backs a command bar whose commands mostly forward to other view models' static Instance objects,
 * picking the target by the main window's TabState or the tree's selected item. Choosing a target
 * application by title sets the bar icon, writes the app's list index into
 * TargetAppsOptionViewModel, enables the spot options per process name and starts or stops session
 * timers. The two spot settings live directly in elvezoOptions and are mirrored with
 * TargetAppsOptionViewModel through UpdateValue. A version at or below Starter hides the taglist
 * button and disables both spot options. DetailsHeaderOptionViewModel separately wraps one column
 * header option for the details view.
 */
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Models;
using elvezo.Models.Options;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.NodeTree;
using elvezo.ViewModels.Options;
using elvezo.Views.Documents;
using elvezo.Views.Options;
using Dock.Model.Mvvm.Controls;
using ReactiveUI;
using System;
using System.Linq;
using System.Windows.Input;

namespace elvezo.ViewModels.Tools
{
    public class CommandBarViewModel : Tool
    {
        /// <summary>
        /// Assigned near the end of the constructor, so it points to the most recently constructed
        /// instance.
        /// </summary>
        public static CommandBarViewModel Instance;

        /// <summary>
        /// Field initializers run before the constructor body, so MainWindowViewModel.Instance must
        /// already exist when this class is created or construction throws.
        /// </summary>
        VersionControl _Version = MainWindowViewModel.Instance.Version;
        public VersionControl Version
        {
            get => _Version;
            set => SetProperty(ref _Version, value);
        }
        public ICommand OpenContainingFolderCommand { get; }
        public ICommand AddTaglistCommand { get; }
        public ICommand RandomPlayCommand { get; }
        public ICommand OpenInWaveEditorCommand { get; }
        public ICommand SelectedTargetAppCommand { get; }
        public ICommand OpenTargetAppOptionsCommand { get; }
        public ICommand SpotToTrackCommand { get; }
        public ICommand CopyFileCommand { get; }

        bool _IsSpotVisiblePanel    = true;
        bool _IsVisiblePanel        = true;
        bool _IsVisibleTaglistButton= true;
        bool _IsEnableSpotInLine    = true;
        bool _IsEnableSpotWithHandles=true;

        public bool IsSpotVisiblePanel
        {
            get => _IsSpotVisiblePanel;
            set => SetProperty(ref _IsSpotVisiblePanel, value);
        }
        public bool IsVisiblePanel
        {
            get => _IsVisiblePanel;
            set => SetProperty(ref _IsVisiblePanel, value);
        }
        public bool IsVisibleTaglistButton
        {
            get => _IsVisibleTaglistButton;
            set => SetProperty(ref _IsVisibleTaglistButton, value);
        }
        public bool IsEnableSpotInLine
        {
            get => _IsEnableSpotInLine;
            set => SetProperty(ref _IsEnableSpotInLine, value);
        }
        public bool IsEnableSpotWithHandles
        {
            get => _IsEnableSpotWithHandles;
            set => SetProperty(ref _IsEnableSpotWithHandles, value);
        }
        /// <summary>
        /// SetProperty writes by ref straight into the shared options object, so TargetAppsOption
        /// must expose this as a field. While _isCast is true the options are saved and the options
        /// page is told, even if the value did not change.
        /// </summary>
        public bool IsSpotWithHandles
        {
            get => elvezoOptions.Instance.TargetAppsOption.IsSpotWithHandles;
            set
            {
                SetProperty(ref elvezoOptions.Instance.TargetAppsOption.IsSpotWithHandles, value);
                if (_isCast)
                {
                    elvezoOptions.Instance.SaveTargetAppOption();
                    TargetAppsOptionViewModel.Instance?.UpdateValue(value, IsSpotMultipleFilesInLine);
                }
            }
        }
        public bool IsSpotMultipleFilesInLine
        {
            get => elvezoOptions.Instance.TargetAppsOption.IsSpotMultipleFilesInLine;
            set
            {
                SetProperty(ref elvezoOptions.Instance.TargetAppsOption.IsSpotMultipleFilesInLine, value);
                if (_isCast)
                {
                    elvezoOptions.Instance.SaveTargetAppOption();
                    TargetAppsOptionViewModel.Instance?.UpdateValue(IsSpotWithHandles, value);
                }
            }
        }

        /// <summary>
        /// False only while UpdateValue runs, so changes coming from the options page are not saved
        /// again or sent back to it, which would call back and forth.
        /// </summary>
        bool _isCast = true;
        public void UpdateValue(bool isSpotWithHandles, bool isSpotInLine)
        {
            _isCast = false;
            // Setting the opposite value first guarantees a real change for SetProperty, so
            // bindings are notified even when the stored value already equals the incoming one.
            // For example, stored true with incoming true goes true to false to true.
            IsSpotWithHandles = !isSpotWithHandles;
            IsSpotWithHandles = isSpotWithHandles;

            IsSpotMultipleFilesInLine = !isSpotInLine;
            IsSpotMultipleFilesInLine = isSpotInLine;
            _isCast = true;
        }

        public void RefreshVisibleButton()
        {
            // Compares the enum's numeric values, so every version ranked above Starter shows the
            // button and Starter or below hides it.
            IsVisibleTaglistButton = (int)Version > (int)VersionControl.Starter;
        }
        public void SetVisibleTaglistButton(bool isVisible)
        {
            IsVisibleTaglistButton = isVisible && (int)Version > (int)VersionControl.Starter;
        }

        /// <summary>
        /// Evaluated once at construction; it does not change for the life of the instance.
        /// </summary>
        public bool IsVisibleLogicPro { get; } = Helper.Utils.IsMacOS();

        /// <summary>
        /// Fallback icon, used when no target app matches or the matched app has an empty Icon.
        /// </summary>
        string _SelectedIcon = "/Assets/CommandBar/BHSpotToTrack.svg";
        public string SelectedIcon
        {
            get => _SelectedIcon;
            set => SetProperty(ref _SelectedIcon, value);
        }

        public CommandBarViewModel()
        {
            OpenContainingFolderCommand = ReactiveCommand.Create(OnOpenContainFolder);
            AddTaglistCommand = ReactiveCommand.Create(OnAddTaglist);
            RandomPlayCommand = ReactiveCommand.Create(OnRandomPlay);
            OpenInWaveEditorCommand = ReactiveCommand.Create(OnOpenInWaveEditor);
            // The string parameter is resolved to the title-based overload, not the index
            // overload.
            SelectedTargetAppCommand = ReactiveCommand.Create<string>(OnSelectedTargetApp);
            OpenTargetAppOptionsCommand = ReactiveCommand.Create(OpenTargetAppOptions);
            CopyFileCommand = ReactiveCommand.Create(OnCopyFileCommand);
            SpotToTrackCommand = ReactiveCommand.Create(OnSpotToTrack);
            RefreshVisibleButton();
            Instance = this;

            // IdxPrimaryDAW is an int, so this calls the index overload, which only sets the icon
            // and does not touch the options view model or session timers. An index outside
            // TargetApps throws here.
            OnSelectedTargetApp(elvezoOptions.Instance.TargetAppsOption.IdxPrimaryDAW);
            EnableControl(elvezoOptions.Instance.TargetAppsOption.IdxPrimaryDAW);
        }
        void OnSpotToTrack()
        {
            MainWindowViewModel.Instance.SpotToTrackCommand.Execute(null);
        }

        void OpenTargetAppOptions()
        {
            elvezoOptions.Instance.MainOption.LastOpenedOptionTab = OptionTabs.TargetApps;
            elvezoFactory.Instance.ShowOptionsPage();
            OptionsView.Instance?.OptionNavigate(typeof(TargetAppsOptionView));
        }
        /// <summary>
        /// Takes the first app whose Title equals param, and its position in TargetApps becomes the
        /// primary index. TargetAppsOptionViewModel.Instance is dereferenced without a null check,
        /// so it must exist before a match is found. When no app matches, or its icon is empty,
        /// IdxPrimaryDAW is left unchanged and the timers stop.
        /// </summary>
        void OnSelectedTargetApp(string param)
        {
            TargetAppModel targetApp = GeneralDataService.TargetApps.Where(x => x.Title == param).FirstOrDefault();
            if (targetApp != null && targetApp.Icon.Length > 0)
            {
                SelectedIcon = targetApp.Icon;
                var idx = GeneralDataService.TargetApps.ToList().IndexOf(targetApp);
                TargetAppsOptionViewModel.Instance.IdxPrimaryDAW = idx;
                EnableControl(idx);

                if (elvezoOptions.Instance.TargetAppsOption.IsFollowSessionFolder)
                {
                    MainWindowViewModel.Instance.StartSessionTimers();
                }
            }
            else
            {
                SelectedIcon = "/Assets/CommandBar/BHSpotToTrack.svg";
                MainWindowViewModel.Instance.StopSessionTimers();
            }
        }

        /// <summary>
        /// Sets which spot options are available from the app's process name. "none" disables both
        /// and then matches no later branch. Names not listed keep whatever flags were set before.
        /// For example, "Logic Pro" allows handles but not in-line spotting.
        /// </summary>
        void EnableControl(int idx)
        {
            TargetAppModel targetApp = GeneralDataService.TargetApps[idx];
            if(targetApp.sTargetAppProc == "none")
            {
                IsEnableSpotWithHandles = false;
                IsEnableSpotInLine = false;
            }
            if (targetApp.sTargetAppProc == "Nuendo" || targetApp.sTargetAppProc == "Cubase")
            {
                IsEnableSpotWithHandles = true;
                IsEnableSpotInLine = true;
            }
            else if (targetApp.sTargetAppProc == "Reaper")
            {
                IsEnableSpotWithHandles = true;
                IsEnableSpotInLine = true;
            }
            else if (targetApp.sTargetAppProc == "ProTools")
            {
                IsEnableSpotWithHandles = true;
                IsEnableSpotInLine = true;
            }
            else if (targetApp.sTargetAppProc == "Logic Pro")
            {
                IsEnableSpotWithHandles = true;
                IsEnableSpotInLine = false;
            }
            else if (targetApp.sTargetAppProc == "Adobe Premiere Pro")
            {
                IsEnableSpotWithHandles = true;
                IsEnableSpotInLine = true;
            }
            else if (targetApp.sTargetAppProc == "Resolve")
            {
                IsEnableSpotWithHandles = false;
                IsEnableSpotInLine = false;
            }
            else if (targetApp.sTargetAppProc == "AvidMediaComposer")
            {
                IsEnableSpotWithHandles = false;
                IsEnableSpotInLine = false;
            }
            // Runs last so version gating overrides any per-app result above.
            if ((int)Version <= (int)VersionControl.Starter)
            {
                IsEnableSpotWithHandles = false;
                IsEnableSpotInLine = false;
            }
        }
        /// <summary>
        /// Only updates the icon and throws if idx is outside TargetApps.
        /// </summary>
        public void OnSelectedTargetApp(int idx)
        {
            TargetAppModel targetApp = GeneralDataService.TargetApps[idx];
            if (targetApp.Icon.Length > 0)
            {
                SelectedIcon = targetApp.Icon;
            }
            else
            {
                SelectedIcon = "/Assets/CommandBar/BHSpotToTrack.svg";
            }
        }
        void OnOpenInWaveEditor()
        {
            MainWindowViewModel.Instance?.OpenInWaveEditorCommand?.Execute(null);
        }
        void OnRandomPlay()
        {
            ResultsViewModel.Instance.OnRandomPlay();
        }
        void OnAddTaglist()
        {
            TaglistViewModel.Instance.AddTag();
        }
        void OnCopyFileCommand()
        {
            MainWindowViewModel.Instance.CopyFile();
        }
        void OnOpenContainFolder()
        {
            // Tab states other than these three leave the command with no effect.
            switch (MainWindowViewModel.Instance.TabState)
            {
                case TabStateEnum.Results:
                    ResultsViewModel.Instance?.OpenContainingFolder();
                    break;
                case TabStateEnum.TagList:
                    TaglistViewModel.Instance?.OpenContainingFolder();
                    break;
                case TabStateEnum.Collection:
                    // Tries the four node types in order and opens the first that matches; any
                    // other selected item, or no selection, does nothing.
                    if(CommonTreeDataGridViewModel.Instance.SelectedItem is Models.NodeTree.ImportFolder importFolder)
                    {
                        importFolder.OpenFolder();
                    }
                    else if (CommonTreeDataGridViewModel.Instance.SelectedItem is Models.NodeTree.HistoryItem historyFolder)
                    {
                        historyFolder.OpenFolder();
                    }
                    else if (CommonTreeDataGridViewModel.Instance.SelectedItem is Models.NodeTree.XferItem xferItem)
                    {
                        xferItem.OpenFolder();
                    }
                    else if (CommonTreeDataGridViewModel.Instance.SelectedItem is Models.NodeTree.CollectionFileItem collectionFileItem)
                    {
                        collectionFileItem.OpenFolder();
                    }
                    break;
            }
        }
        /// <summary>
        /// Only disables the spot options for Starter or below. Raising the version does not
        /// re-enable them here; EnableControl sets them again the next time a target app is chosen
        /// by title.
        /// </summary>
        public void UpdateVersion(VersionControl version)
        {
            Version = version;

            RefreshVisibleButton();
            if((int)Version <= (int)VersionControl.Starter)
            {
                IsEnableSpotWithHandles = false;
                IsEnableSpotInLine = false;
            }
        }
    }
}
namespace elvezo.ViewModels.Tools
{
    #region Details

    /// <summary>
    /// Setters pass the wrapped HeaderOption's fields by ref, so every change is written straight
    /// into that shared option object.
    /// </summary>
    public class DetailsHeaderOptionViewModel : ReactiveUI.ReactiveObject
    {
        private Model.HeaderOption _HeaderOption;
        /// <summary>
        /// While true, each IsVisible assignment asks DetailsViewModel to refresh its items.
        /// Setting it to false lets several visibility changes be made without a refresh after each
        /// one.
        /// </summary>
        public bool IsSkipRefresh = true;

        public DetailsHeaderOptionViewModel(Model.HeaderOption option)
        {
            _HeaderOption = option;
        }

        public string Name
        {
            get => _HeaderOption.Name;
            set => this.RaiseAndSetIfChanged(ref _HeaderOption.Name, value);
        }

        public double Width
        {
            get => _HeaderOption.Width;
            set => this.RaiseAndSetIfChanged(ref _HeaderOption.Width, value);
        }

        public bool IsVisible
        {
            get => _HeaderOption.IsVisible;
            set
            {
                // The refresh below runs on every assignment, whether or not the value changed,
                // and needs DetailsViewModel.Instance to exist.
                this.RaiseAndSetIfChanged(ref _HeaderOption.IsVisible, value);
                if (IsSkipRefresh)
                {
                    DetailsViewModel.Instance.RefreshItems();
                }
            }

        }

        public int DisplayIndex
        {
            get => _HeaderOption.DisplayIndex;
            set => this.RaiseAndSetIfChanged(ref _HeaderOption.DisplayIndex, value);
        }
    }
    #endregion
}

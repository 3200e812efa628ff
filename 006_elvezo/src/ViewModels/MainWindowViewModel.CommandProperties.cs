/*
 * Exposes the main window's bindable state and commands as one part of the view model. The five
 * bool and string-style properties and the menu list notify the view through ReactiveUI's
 * RaiseAndSetIfChanged, so a binding refreshes only when a new value differs from the stored one.
 * Commands come in two kinds: get-only ones that can be assigned only during construction, and
 * settable ones whose setters raise no change notification. Window and input events arrive as
 * typed ReactiveCommands, and two delegate properties let the view model close the window and read
 * pointer positions without holding a control.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Threading;
using Dock.Avalonia.Controls;
using Dock.Model.Core;
using FluentAvalonia.UI.Controls;
using ReactiveUI;
using System;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Windows.Input;
using Button = Avalonia.Controls.Button;
using ToolTip = Avalonia.Controls.ToolTip;
using elvezo.Model.Menu;
using System.Reactive;
using System.Reactive.Linq;

namespace elvezo.ViewModels
{
    public partial class MainWindowViewModel : ReactiveObject
    {
        /// <summary>
        /// Backed by a field; RaiseAndSetIfChanged writes the field and raises PropertyChanged only
        /// on an actual change, so setting true twice notifies once.
        /// </summary>
        public bool IsOpenInfoBarLong
        {
            get => _IsOpenInfoBarLong;
            set => this.RaiseAndSetIfChanged(ref _IsOpenInfoBarLong, value);
        }

        /// <summary>
        /// Kept separate from IsOpenInfoBarLong, so the two info bars open and close independently
        /// of each other.
        /// </summary>
        public bool IsTimedInfoBarOpen
        {
            get => _IsTimedInfoBarOpen;
            set => this.RaiseAndSetIfChanged(ref _IsTimedInfoBarOpen, value);
        }

        /// <summary>
        /// Because the list is immutable, the view sees menu changes only when a new list instance
        /// is assigned here; assigning the instance already stored raises nothing.
        /// </summary>
        public IImmutableList<MenuItemModel> MenuItems
        {
            get => _MenuItems;
            set => this.RaiseAndSetIfChanged(ref _MenuItems, value);
        }

        /// <summary>
        /// Same change-only notification as the other bool properties: writing false while already
        /// false leaves bindings untouched.
        /// </summary>
        public bool IsVisibleStart
        {
            get => _IsVisibleStart;
            set => this.RaiseAndSetIfChanged(ref _IsVisibleStart, value);
        }

        /// <summary>
        /// Strings compare by value here, so assigning text equal to the current title raises no
        /// PropertyChanged event.
        /// </summary>
        public string TitleInfo
        {
            get => _TitleInfo;
            set => this.RaiseAndSetIfChanged(ref _TitleInfo, value);
        }

        /// <summary>
        /// A plain auto-property with no notification; replacing it after the view has bound to it
        /// will not refresh those bindings.
        /// </summary>
        public MenuViewModel MenuViewModel { get; set; }

        /// <summary>
        /// Settable command properties raise no PropertyChanged, so any replacement should happen
        /// before the view binds, or the view keeps invoking the earlier command.
        /// </summary>
        public ICommand GotoKnowledgeBaseCommand { get; set; }
        public ICommand GotoKeyCommandsCommand { get; set; }
        public ICommand SpotFileInLineCommand { get; set; }
        public ICommand SpotFileWithHandlesCommand { get; set; }
        public ICommand ShowUserInfoPanelCommand { get; set; }
        public ICommand UnZoomWaveformFullCommand { get; set; }
        public ICommand UnZoomWaveOneLevelCommand { get; set; }
        public ICommand CloseSelectedTabCommand { get; set; }
        public ICommand HideWindowCommand { get; set; }
        public ICommand NewResultsListCommand { get; set; }
        public ICommand CloseAboutPanelCommand { get; set; }
        public ICommand ResetLayoutsCommand { get; set; }
        public ICommand BetaLableDownCommand { get; set; }
        public ICommand XferToPoolCommand { get; set; }
        public ICommand SpotToTrackCommand { get; set; }
        public ICommand SpotToTrackFromTagCommand { get; set; }
        public ICommand XferToPoolFromTagCommand { get; set; }
        public ICommand OpenOnlineUserManualCommand { get; set; }
        public ICommand OpenOnlineGetSupportCommand { get; set; }
        public ICommand ShowHideLeftSidebarCommand { get; set; }
        public ICommand ShowHideRightSidebarCommand { get; set; }
        public ICommand ShowHideQAPCommand { get; set; }
        public ICommand CheckForUpdateCommand { get; set; }
        public ICommand ShowHideMetadataCommand { get; set; }
        public ICommand ShowHideBurnInMetadataCommand { get; set; }
        public ICommand ShowHideImportExportTextCommand { get; set; }
        public ICommand ShowHideDetailsCommand { get; set; }
        public ICommand ShowHideRenameCommand { get; set; }
        public ICommand ShowHideProcessCommand { get; set; }
        public ICommand ShowHideMarkerCommand { get; set; }
        public ICommand ShowHideCreateLogCommand { get; set; }
        public ICommand ShowHideUploadCommand { get; set; }

        public ICommand ShowHideGeneratorCommand { get; set; }
        public ICommand ShowHideLicensePanelCommand { get; set; }
        public ICommand ShowHideActivationPanelCommand { get; set; }
        /// <summary>
        /// Get-only commands can only be assigned in a constructor or initializer, so they stay
        /// fixed for the life of the view model.
        /// </summary>
        public ICommand ViewLicenseButtonCommand { get; }
        public ICommand GoToMLPButtonCommand { get; }
        public ICommand GoToUnlockButtonCommand { get; }
        public ICommand ShowOptionsPageCommand { get; set; }
        public ICommand ShowTaglistPageCommand { get; set; }
        public ICommand WaveformDisableZoomCommand { get; set; }
        public ICommand WaveformUseCachingCommand { get; set; }
        public ICommand WaveformCacheLocallyCommand { get; set; }
        public ICommand WaveformHideMarkersCommand { get; set; }
        public ICommand WaveformAutoGainCommand { get; set; }
        public ICommand WaveformHigherResolutionDrawingCommand { get; set; }
        public ICommand WaveformSkipSilenceCommand { get; set; }
        public ICommand AddSearchBlockCommand { get; set; }
        public ICommand AddLockBlockCommand { get; set; }
        public ICommand ClearSearchValueAndKeepBlocksCommand { get; set; }
        public ICommand ClearSearchValueAndBlocksCommand { get; set; }
        public ICommand DisableBlockCommand { get; set; }
        public ICommand EnableBlockCommand { get; set; }
        public ICommand FavoriteBlockCommand { get; set; }
        public ICommand AddFavoriteSearchBlockCommand { get; set; }
        public ICommand MashAndReplaceCommand { get; set; }
        /// <summary>
        /// The playback and editing commands from here down mix get-only and settable properties; a
        /// get-only one cannot be swapped later without changing its declaration.
        /// </summary>
        public ICommand PlayPauseCommand { get; }
        public ICommand RedrawWaveformCommand { get; }
        public ICommand TrimDestructivelyCommand { get; }
        public ICommand SaveWaveform1Command { get; }
        public ICommand SaveWaveform2Command { get; }
        public ICommand UnDelRegionOneLevelCommand { get; }
        public ICommand Sum2MonoCommand { get; }
        public ICommand SelectAllRecordsCommand { get; }
        public ICommand FocusSearchBlockCommand { get; }
        public ICommand GotoManageDBCommand { get; }
        public ICommand OpenDBCommand { get; }
        public ICommand NewDBCommand { get; }
        public ICommand ExtractWaveformCommand { get; set; }
        public ICommand RemoveExtractedWaveformCommand { get; set; }
        public ICommand RestorePlaybackCommand { get; set; }
        public ICommand RetriggerPlaybackCommand { get; set; }
        public ICommand DelSelectedRegionCommand { get; set; }
        public ICommand SkipReverseCommand { get; set; }
        public ICommand SkipForwardCommand { get; set; }
        public ICommand PlayDirectionCommand { get; set; }
        public ICommand LoopRegionCommand { get; set; }
        public ICommand OpenContainingFolderCommand { get; }
        public ICommand AddTaglistCommand { get; }
        public ICommand QuitCommand { get; set; }
        public ICommand EnableDeepSearchCommand { get; set; }
        public ICommand EnableThesaurusCommand { get; set; }
        public ICommand SecretDisableDrawingCommand { get; set; }
        public ICommand RemoveOfflineRecordsCommand { get; set; }
        public ICommand CopyFileCommand { get; set; }
        public ICommand CopyTagFileCommand { get; set; }
        public ICommand AddMarkerCommand { get; set; }
        public ICommand AddLoopPointCommand { get; set; }
        public ICommand OpenInWaveEditorCommand { get; }
        public ICommand DeleteRecordCommand { get; }
        public ICommand DeleteFileCommand { get; }
        public ICommand DeleteFileSilentlyCommand { get; }
        public ICommand ShowFolderContentsCommand { get; }
        public ICommand ForceShowAllRecordsCommand { get; }
        public ICommand PlayRandomSoundCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand ReverseCommand { get; }
        public ICommand BuyNowCommand { get; }
        public ICommand ImportFilesCommand { get; }
        public ICommand SetPitchCommand { get; }
        public ICommand PitchDirectionCommand { get; }

        /// <summary>
        /// Window lifecycle events reach the view model as ReactiveCommands that take the raw event
        /// arguments and produce Unit, so their handlers run through ReactiveUI's command pipeline.
        /// </summary>
        public ReactiveCommand<EventArgs, Unit> MainWindow_Loaded { get; }
        public ReactiveCommand<EventArgs, Unit> MainWindow_Closed { get; }
        /// <summary>
        /// Takes CancelEventArgs rather than EventArgs, which gives the handler the Cancel flag of
        /// the closing event.
        /// </summary>
        public ReactiveCommand<CancelEventArgs, Unit> MainWindow_Closing { get; }
        public ReactiveCommand<EventArgs, Unit> MainWindow_Deactivated { get; }

        /// <summary>
        /// Pointer and keyboard handlers receive the concrete Avalonia argument types, so each
        /// handler can read buttons, keys or modifiers straight from its parameter.
        /// </summary>
        public ReactiveCommand<PointerPressedEventArgs, Unit> MouseDownHandler { get; }
        public ReactiveCommand<PointerReleasedEventArgs, Unit> MouseUpHandler { get; }
        public ReactiveCommand<KeyEventArgs, Unit> Window_KeyDown { get; }
        public ReactiveCommand<KeyEventArgs, Unit> Window_KeyUp { get; }
        /// <summary>
        /// Wheel events keep their PointerWheelEventArgs, which carries the scroll delta for the
        /// handler.
        /// </summary>
        public ReactiveCommand<PointerWheelEventArgs, Unit> PointerWheelChanged { get; }
        /// <summary>
        /// Declared beside the input handlers but typed as plain ICommand; it is get-only like
        /// them.
        /// </summary>
        public ICommand CancelEditPanelLayoutCommand { get; }

        /// <summary>
        /// Uses the same change-only notification as the other bindable bools.
        /// </summary>
        public bool IsVisibleCancelEditPanelLayout
        {
            get => _IsVisibleCancelEditPanelLayout;
            set => this.RaiseAndSetIfChanged(ref _IsVisibleCancelEditPanelLayout, value);
        }

        /// <summary>
        /// Null until something assigns it; invoking it while null throws NullReferenceException.
        /// </summary>
        public Action WindowClose { get; set; }

        /// <summary>
        /// Converts pointer event arguments to a Point; like WindowClose it is null until assigned,
        /// and calling it unset throws NullReferenceException.
        /// </summary>
        public Func<PointerEventArgs, Point> GetMousePosition { get; set; }

    }

}

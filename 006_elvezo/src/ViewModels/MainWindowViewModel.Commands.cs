/*
 * Declares the main window view model's commands and the event-forwarding commands used by its
 * bindings. Most initialized commands are one-line lambdas that call into the PlayerService or
 * FilesService singletons. Some queue async work on the Avalonia UI dispatcher, so the command
 * returns before that work runs. Window, pointer and key events arrive as typed ReactiveCommands
 * and are handed to handler methods on MainWindowViewModel.Instance. Commands declared with a
 * setter and no initializer stay null until something assigns them.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Windows.Input;
using Avalonia;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Threading;
using ReactiveUI;
using elvezo.Model;
using elvezo.View;
using DynamicData;
using elvezo.Database;
using Newtonsoft.Json;
using elvezo.UPnP;
using System.Runtime.CompilerServices;
using MonoMac.CoreMotion;
using System.IO;

namespace elvezo.ViewModels;

public partial class MainWindowViewModel : ReactiveObject
{
    /// <summary>
    /// Has no initializer, so it holds null until assigned. The same holds for every other command
    /// declared here with a public setter.
    /// </summary>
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

    public ICommand ConvertToFlacCommand { get; set; }

    /// <summary>
    /// Instance field initializers cannot reference this, so these lambdas reach the view model and
    /// services through their static Instance properties.
    /// </summary>
    public ICommand PlayPauseCommand { get; } = ReactiveCommand.Create(() =>
    {
        // A null or empty CurrentFile counts as no sound loaded, so the user sees a warning popup
        // instead of the toggle. The null-conditional call does nothing if PlayerService has no
        // PlayPauseCommand set.
        if (!string.IsNullOrEmpty(PlayerService.Instance.CurrentFile))
        {
            PlayerService.Instance.PlayPauseCommand?.Invoke();
        }
        else
        {
            UIService.ShowWarningPopup(WarningPopupType.Function1, Properties.Resources.PopupNoSoundIsLoaded);
        }
    });

    public ICommand RedrawWaveformCommand { get; } = ReactiveCommand.Create(() =>
    {
        MainWindowViewModel.Instance.DrawWaveform();
    });

    public ICommand TrimDestructivelyCommand { get; } = ReactiveCommand.Create(() =>
    {
        PlayerService.Instance.TrimDestructively();
    });

    public ICommand SaveWaveform1Command { get; } = ReactiveCommand.Create(() =>
    {
        PlayerService.Instance.SaveWaveform1();
    });

    public ICommand SaveWaveform2Command { get; } = ReactiveCommand.Create(() =>
    {
        PlayerService.Instance.SaveWaveform2();
    });

    public ICommand UnDelRegionOneLevelCommand { get; } = ReactiveCommand.Create(() =>
    {
        PlayerService.Instance.UnDelRegionOneLevel();
    });

    public ICommand Sum2MonoCommand { get; } = ReactiveCommand.Create(() =>
    {
        PlayerService.Instance.Sum2Mono();
    });

    public ICommand SelectAllRecordsCommand { get; } = ReactiveCommand.Create(() =>
    {
        FilesService.Instance.SelectAllRecords();
    });

    public ICommand FocusSearchBlockCommand { get; } = ReactiveCommand.Create(() =>
    {
        // Setting the flag and clearing it at once makes it a one-shot pulse, not a lasting state.
        // Any observer sees it go true and then back to false. If it stayed true, the next request
        // would set a value that was already true and would not change it.
        FilesService.Instance.FocusSearchBlockRequested = true;
        FilesService.Instance.FocusSearchBlockRequested = false;
    });

    public ICommand GotoManageDBCommand { get; } = ReactiveCommand.Create(() =>
    {
        // InvokeAsync queues the lambda on the UI thread at Background priority, so it runs after
        // higher-priority dispatcher work. The task is discarded, so the command returns before
        // the database page is shown.
        _ = Dispatcher.UIThread.InvokeAsync(async () =>
        {
            await CommonFunction.GotoManageDBCommand();
        }, DispatcherPriority.Background);
    });

    public ICommand OpenDBCommand { get; } = ReactiveCommand.Create(() =>
    {
        _ = Dispatcher.UIThread.InvokeAsync(async () =>
        {
            // The current database is closed before the open flow starts, so the two are never
            // open together. The same order holds in NewDBCommand.
            MainWindowViewModel.Instance.CloseDBCommand();
            await CommonFunction.OpenDBCommand();
        }, DispatcherPriority.Background);
    });

    public ICommand NewDBCommand { get; } = ReactiveCommand.Create(() =>
    {
        _ = Dispatcher.UIThread.InvokeAsync(async () =>
        {
            MainWindowViewModel.Instance.CloseDBCommand();
            await CommonFunction.NewDBCommand();
        }, DispatcherPriority.Background);
    });

    public ICommand ExtractWaveformCommand { get; set; }

    public ICommand RemoveExtractedWaveformCommand { get; set; }

    public ICommand RestorePlaybackCommand { get; set; }

    public ICommand RetriggerPlaybackCommand { get; set; }

    public ICommand DelSelectedRegionCommand { get; set; }

    public ICommand SkipReverseCommand { get; set; }

    public ICommand SkipForwardCommand { get; set; }

    public ICommand PlayDirectionCommand { get; set; }

    public ICommand LoopRegionCommand { get; set; }

    public ICommand OpenContainingFolderCommand { get; } = ReactiveCommand.Create(() =>
    {
        FilesService.Instance.OpenContainingFolder();
    });

    public ICommand AddTaglistCommand { get; } = ReactiveCommand.Create(() =>
    {
        // Runs at Background priority on the UI thread like the database commands. AddTaglist is
        // called without await, so the lambda finishes as soon as that call returns.
        _ = Dispatcher.UIThread.InvokeAsync(async () =>
        {
            FilesService.Instance.AddTaglist();
        }, DispatcherPriority.Background);
    });

    public ICommand QuitCommand { get; set; }

    public ICommand EnableDeepSearchCommand { get; set; }

    public ICommand EnableThesaurusCommand { get; set; }

    public ICommand SecretDisableDrawingCommand { get; set; }

    public ICommand RemoveOfflineRecordsCommand { get; set; }

    public ICommand CopyFileCommand { get; set; }

    public ICommand CopyTagFileCommand { get; set; }

    public ICommand AddMarkerCommand { get; set; }

    public ICommand AddLoopPointCommand { get; set; }

    public ICommand OpenInWaveEditorCommand { get; } = ReactiveCommand.Create(() =>
    {
        FilesService.Instance.OpenInWaveEditor();
    });

    public ICommand DeleteRecordCommand { get; } = ReactiveCommand.Create(() =>
    {
        FilesService.Instance.DelRecord();
    });

    public ICommand DeleteFileCommand { get; } = ReactiveCommand.Create(() =>
    {
        // Uses the default dispatcher priority, not Background, so the queued delete runs ahead of
        // background-priority work. DeleteCommand below follows the same pattern.
        _ = Dispatcher.UIThread.InvokeAsync(async () =>
        {
            await FilesService.Instance.DeleteFileCommand();
        });
    });

    public ICommand DeleteFileSilentlyCommand { get; } = ReactiveCommand.Create(() =>
    {
        // Calls DeleteFilesSilently directly, with no dispatcher hop, so it runs synchronously
        // when the command executes.
        FilesService.Instance.DeleteFilesSilently();
    });

    public ICommand ShowFolderContentsCommand { get; } = ReactiveCommand.Create(() =>
    {
        _ = Dispatcher.UIThread.InvokeAsync(async () =>
        {
            await FilesService.Instance.ShowFolderContents();
        }, DispatcherPriority.Background);
    });

    public ICommand ForceShowAllRecordsCommand { get; } = ReactiveCommand.Create(() =>
    {
        FilesService.Instance.ForceShowAllRecords();
    });

    public ICommand PlayRandomSoundCommand { get; } = ReactiveCommand.Create(() =>
    {
        PlayerService.Instance.PlayRandomSound();
    });

    public ICommand DeleteCommand { get; } = ReactiveCommand.Create(() =>
    {
        _ = Dispatcher.UIThread.InvokeAsync(async () =>
        {
            await FilesService.Instance.CommandDel();
        });
    });

    public ICommand ReverseCommand { get; } = ReactiveCommand.Create(() =>
    {
        PlayerService.Instance.Reverse();
    });

    public ICommand BuyNowCommand { get; } = ReactiveCommand.Create(() =>
    {
        // Picks which store page to open based on the running OS: one page on macOS, another on
        // every other platform.
        if (OperatingSystem.IsMacOS())
        {
            CommonFunction.StartProcess("https://store.example/app/sound-library-pro");
        }
        else
        {
            CommonFunction.StartProcess("https://shop.example/items/sound-library-pro");
        }
    });

    public ICommand ImportFilesCommand { get; } = ReactiveCommand.Create(() =>
    {
        _ = Dispatcher.UIThread.InvokeAsync(async () =>
        {
            await FilesService.Instance.ImportFilesFunction();
        }, DispatcherPriority.Background);
    });

    public ICommand SetPitchCommand { get; } = ReactiveCommand.Create(() =>
    {
        _ = Dispatcher.UIThread.InvokeAsync(async () =>
        {
            await PlayerService.Instance.SetPitch();
        }, DispatcherPriority.Background);
    });

    public ICommand PitchDirectionCommand { get; } = ReactiveCommand.Create(() =>
    {
        PlayerService.Instance.PitchDirection();
    });

    /// <summary>
    /// Generic ReactiveCommands let the view bind window lifecycle events and pass their event args
    /// through. Handlers that do not use the args discard them.
    /// </summary>
    public ReactiveCommand<EventArgs, Unit> MainWindow_Loaded { get; } = ReactiveCommand.Create<EventArgs>((_) =>
    {
        MainWindowViewModel.Instance.MainWindow_Loaded();
    });

    public ReactiveCommand<EventArgs, Unit> MainWindow_Closed { get; } = ReactiveCommand.Create<EventArgs>((_) =>
    {
        MainWindowViewModel.Instance.MainWindow_Closed();
    });

    /// <summary>
    /// The CancelEventArgs is forwarded so the handler can set Cancel and keep the window open.
    /// </summary>
    public ReactiveCommand<System.ComponentModel.CancelEventArgs, Unit> MainWindow_Closing { get; } = ReactiveCommand.Create<System.ComponentModel.CancelEventArgs>((e) =>
    {
        MainWindowViewModel.Instance.MainWindow_Closing(e);
    });

    public ReactiveCommand<EventArgs, Unit> MainWindow_Deactivated { get; } = ReactiveCommand.Create<EventArgs>((_) =>
    {
        MainWindowViewModel.Instance.MainWindow_Deactivated();
    });

    public ReactiveCommand<PointerPressedEventArgs, Unit> MouseDownHandler { get; } = ReactiveCommand.Create<PointerPressedEventArgs>((e) =>
    {
        // The pointer position comes from the GetMousePosition delegate, which turns the event
        // into a Point. The handler receives both the raw event and that position.
        MainWindowViewModel.Instance.MouseDownHandler(e, MainWindowViewModel.Instance.GetMousePosition(e));
    });

    public ReactiveCommand<PointerReleasedEventArgs, Unit> MouseUpHandler { get; } = ReactiveCommand.Create<PointerReleasedEventArgs>((e) =>
    {
        MainWindowViewModel.Instance.MouseUpHandler(e, MainWindowViewModel.Instance.GetMousePosition(e));
    });

    /// <summary>
    /// Key events are forwarded unchanged. Any Handled flag the handler sets is on the same event
    /// object the window raised.
    /// </summary>
    public ReactiveCommand<KeyEventArgs, Unit> Window_KeyDown { get; } = ReactiveCommand.Create<KeyEventArgs>((e) =>
    {
        MainWindowViewModel.Instance.KeyDownHandler(e);
    });

    public ReactiveCommand<KeyEventArgs, Unit> Window_KeyUp { get; } = ReactiveCommand.Create<KeyEventArgs>((e) =>
    {
        MainWindowViewModel.Instance.KeyUpHandler(e);
    });

    /// <summary>
    /// Wheel events are forwarded unchanged to PointerWheelHandler.
    /// </summary>
    public ReactiveCommand<PointerWheelEventArgs, Unit> PointerWheelChanged { get; } = ReactiveCommand.Create<PointerWheelEventArgs>((e) =>
    {
        MainWindowViewModel.Instance.PointerWheelHandler(e);
    });

    public ICommand CancelEditPanelLayoutCommand { get; } = ReactiveCommand.Create(() =>
    {
        // Only the Files view shows the cancel-edit panel; in any other view the command does
        // nothing. It only ever sets the flag to true and never hides the panel.
        if (MainWindowViewModel.Instance.SelectedView == SelectedView.Files)
        {
            MainWindowViewModel.Instance.IsVisibleCancelEditPanelLayout = true;
        }
    });

    public bool IsVisibleCancelEditPanelLayout
    {
        get => _IsVisibleCancelEditPanelLayout;
        // RaiseAndSetIfChanged writes the field and raises PropertyChanged only when the new value
        // differs. Assigning true twice in a row therefore notifies bindings once.
        set => this.RaiseAndSetIfChanged(ref _IsVisibleCancelEditPanelLayout, value);
    }

    /// <summary>
    /// A nullable hook for closing the window, assigned from outside the view model. Callers must
    /// allow for it being null.
    /// </summary>
    public Action? WindowClose { get; set; }

    /// <summary>
    /// Converts a pointer event into a Point. Both mouse handler commands above call it, so it must
    /// be assigned before pointer events reach them.
    /// </summary>
    public Func<Avalonia.Input.PointerEventArgs, Point>? GetMousePosition { get; set; }
}

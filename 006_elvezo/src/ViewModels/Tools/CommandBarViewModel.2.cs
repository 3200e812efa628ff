/*
 * Drives the command bar tool. It exposes visibility and enable flags, the icon of the selected
 * target app, a sampler slot picker, and commands that hand off to other view models' singletons.
 * The spot option properties read and write the shared options object directly. They save and echo
 * changes to the target-apps options view model unless UpdateValue has turned that off. Choosing a
 * target app sets the icon and stores the primary index, and EnableControl then works out which
 * spot options are enabled, with the version check applied last. The slot list is rebuilt from the
 * tweaker root's slot children, and choosing a slot stops playback and enters sampler mode for
 * that slot.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Metadata;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.Rendering;
using Avalonia.VisualTree;
using Avalonia.Styling;
using Avalonia.Controls.Metadata;

using Dock.Model.Mvvm;
using Dock.Model.Mvvm.Controls;
using Dock.Model.Controls;

using ReactiveUI;

using elvezo.Helper;
using elvezo.Model.Enum;
using elvezo.Models;
using elvezo.Models.NodeTree;
using elvezo.Models.Options;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.NodeTree;
using elvezo.ViewModels.Options;
using elvezo.Model;
using elvezo.Services;

namespace elvezo.ViewModels.Tools;

public class CommandBarViewModel : Tool
{
    /// <summary>
    /// Set by the constructor to the most recently built instance so other view models can reach
    /// it; it is null until then.
    /// </summary>
    public static CommandBarViewModel? Instance = null!;

    public VersionControl Version
    {
        get => _Version;
        set => SetProperty(ref _Version, value);
    }
    /// <summary>
    /// Initialized from the main window view model, so that instance must exist before this one is
    /// constructed.
    /// </summary>
    private VersionControl _Version = MainWindowViewModel.Instance.Version;
    public bool IsVisibleLogicPro { get; } = Utils.IsMacOS();
    public bool IsSpotVisiblePanel
    {
        get => _IsSpotVisiblePanel;
        set => SetProperty(ref _IsSpotVisiblePanel, value);
    }
    private bool _IsSpotVisiblePanel = true;

    public bool IsVisiblePanel
    {
        get => _IsVisiblePanel && !IsSamplerMode;
        set => SetProperty(ref _IsVisiblePanel, value);
    }
    private bool _IsVisiblePanel = true;

    public ObservableCollection<SamplerSlotComboItem> SlotItems { get; } = new();

    /// <summary>
    /// Read from the info strip, and false when that instance is absent. Nothing raises a change
    /// for it on its own, so callers must call RefreshSamplerMode after the mode changes, which
    /// also updates IsVisiblePanel because that getter depends on it.
    /// </summary>
    public bool IsSamplerMode => InfoStripViewModel.Instance?.IsSamplerMode ?? false;

    public void RefreshSamplerMode()
    {
        OnPropertyChanged(nameof(IsSamplerMode));
        OnPropertyChanged(nameof(IsVisiblePanel));
    }

    private int _SelectedSlotIndex;
    public int SelectedSlotIndex
    {
        get => _SelectedSlotIndex;
        set
        {
            // Returning early on an equal value stops a repeated selection from stopping notes and
            // entering sampler mode again.
            if (_SelectedSlotIndex == value) return;
            SetProperty(ref _SelectedSlotIndex, value);
            OnSlotSelectionChanged(value);
        }
    }

    public void RefreshSlotItems()
    {
        // Always produces exactly eight entries, for indices 0 to 7; slots with any other index
        // are left out.
        SlotItems.Clear();
        var tweakerRoot = TweakerRoot.Instance;
        if (tweakerRoot == null) return;

        var slots = tweakerRoot.Children?
            .OfType<TweakerSlotItem>()
            .OrderBy(s => s.SlotIndex)
            .ToList()
            ?? new List<TweakerSlotItem>();

        for (int i = 0; i < 8; i++)
        {
            var slot = slots.FirstOrDefault(s => s.SlotIndex == i);
            // A position with no slot gets a placeholder. For example, position 2 with no slot
            // becomes "Slot 3", not loaded, in mid-gray. If two slots share an index, the first in
            // Children order wins, because OrderBy keeps the original order of equal keys.
            var displayName = slot?.DisplayName ?? $"Slot {i + 1}";
            var isLoaded = slot?.IsLoaded ?? false;
            var slotColor = slot?.SlotColor ?? Avalonia.Media.Color.FromRgb(0x80, 0x80, 0x80);

            SlotItems.Add(new SamplerSlotComboItem
            {
                Index = i,
                DisplayName = displayName,
                IsLoaded = isLoaded,
                SlotColor = slotColor
            });
        }
    }

    private void OnSlotSelectionChanged(int slotIndex)
    {
        // Playback stops even when no slot exists at the index; in that case sampler mode is left
        // as it was.
        SamplerService.Instance?.StopAllNotes();

        var tweakerRoot = TweakerRoot.Instance;
        if (tweakerRoot == null) return;

        var targetSlot = tweakerRoot.Children?
            .OfType<TweakerSlotItem>()
            .FirstOrDefault(s => s.SlotIndex == slotIndex);

        if (targetSlot != null)
        {
            InfoStripViewModel.Instance?.EnterSamplerModeWithSlot(
                slotIndex,
                targetSlot.FilePath,
                targetSlot.SlotColor
            );
        }
    }

    /// <summary>
    /// Updates the selection and notifies the view without calling OnSlotSelectionChanged, so the
    /// shown slot can follow a change made elsewhere without stopping notes or entering sampler
    /// mode again.
    /// </summary>
    public void SetSelectedSlotIndexSilent(int slotIndex)
    {
        _SelectedSlotIndex = slotIndex;
        OnPropertyChanged(nameof(SelectedSlotIndex));
    }
    public bool IsVisibleTaglistButton
    {
        get => _IsVisibleTaglistButton;
        set => SetProperty(ref _IsVisibleTaglistButton, value);
    }
    private bool _IsVisibleTaglistButton = true;

    public bool IsEnableSpotInLine
    {
        get => _IsEnableSpotInLine;
        set => SetProperty(ref _IsEnableSpotInLine, value);
    }
    private bool _IsEnableSpotInLine = true;

    public bool IsEnableSpotWithHandles
    {
        get => _IsEnableSpotWithHandles;
        set => SetProperty(ref _IsEnableSpotWithHandles, value);
    }
    private bool _IsEnableSpotWithHandles = true;

    public bool IsSpotWithHandles
    {
        get => elvezoOptions.Instance.TargetAppsOption.IsSpotWithHandles;
        set
        {
            // The ref writes straight into the shared options object. When _isCast is true, the
            // change is saved and pushed to the target-apps options view model together with the
            // current in-line value.
            SetProperty(ref elvezoOptions.Instance.TargetAppsOption.IsSpotWithHandles, value);
            if (_isCast == true)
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
            if (_isCast == true)
            {
                elvezoOptions.Instance.SaveTargetAppOption();
                TargetAppsOptionViewModel.Instance?.UpdateValue(IsSpotWithHandles, value);
            }
        }
    }

    public void UpdateValue(bool isSpotWithHandles, bool isSpotInLine)
    {
        // Clearing _isCast stops the setters below from saving or echoing the values back to the
        // options view model.
        _isCast = false;

        // Setting the opposite value first makes SetProperty see a change and raise
        // PropertyChanged, even when the shared field already holds the incoming value.
        IsSpotWithHandles = !isSpotWithHandles;
        IsSpotWithHandles = isSpotWithHandles;

        IsSpotMultipleFilesInLine = !isSpotInLine;
        IsSpotMultipleFilesInLine = isSpotInLine;
        _isCast = true;
    }

    public ICommand OpenContainingFolderCommand { get; }
    public ICommand AddTaglistCommand { get; }
    public ICommand RandomPlayCommand { get; }
    public ICommand OpenInWaveEditorCommand { get; }
    public ICommand SelectedTargetAppCommand { get; }
    public ICommand OpenTargetAppOptionsCommand { get; }
    public ICommand SpotToTrackCommand { get; }
    public ICommand CopyFileCommand { get; }

    public void RefreshVisibleButton()
    {
        // The taglist button is shown only for versions above the threshold value.
        IsVisibleTaglistButton = Version > VersionControl.Apr17_2024;
    }
    public void SetVisibleTaglistButton(bool isVisible)
    {
        IsVisibleTaglistButton = isVisible && Version > VersionControl.Apr17_2024;
    }

    public string SelectedIcon
    {
        get => _SelectedIcon;
        set => SetProperty(ref _SelectedIcon, value);
    }
    private string _SelectedIcon = "/Assets/CommandBar/BHSpotToTrack.svg";

    /// <summary>
    /// True by default; only UpdateValue clears it, and only while its own assignments run.
    /// </summary>
    private bool _isCast = true;

    public CommandBarViewModel()
    {
        OpenContainingFolderCommand = ReactiveCommand.Create(OnOpenContainFolder);
        AddTaglistCommand = ReactiveCommand.Create(OnAddTaglist);
        RandomPlayCommand = ReactiveCommand.Create(OnRandomPlay);
        OpenInWaveEditorCommand = ReactiveCommand.Create(OnOpenInWaveEditor);
        SelectedTargetAppCommand = ReactiveCommand.Create<string>(OnSelectedTargetApp);
        OpenTargetAppOptionsCommand = ReactiveCommand.Create(OpenTargetAppOptions);
        CopyFileCommand = ReactiveCommand.Create(OnCopyFileCommand);
        SpotToTrackCommand = ReactiveCommand.Create(OnSpotToTrack);

        // Visibility depends on Version, which the field initializer has already read.
        RefreshVisibleButton();

        Instance = this;

        // The index overload only sets the icon, so construction neither writes IdxPrimaryDAW back
        // nor starts or stops session timers. The stored index must lie within TargetApps.
        OnSelectedTargetApp(elvezoOptions.Instance.TargetAppsOption.IdxPrimaryDAW);
        EnableControl(elvezoOptions.Instance.TargetAppsOption.IdxPrimaryDAW);
    }

    private void OnSpotToTrack()
    {
        MainWindowViewModel.Instance.SpotToTrackCommand.Execute(null);
    }

    private void OpenTargetAppOptions()
    {
        elvezoOptions.Instance.MainOption.LastOpenedOptionTab = OptionTabs.TargetApps;
        elvezoFactory.Instance.ShowOptionsPage();
        elvezo.Views.Documents.OptionsView.Instance?.OptionNavigate(typeof(elvezo.Views.Options.TargetAppsOptionView));
    }
    private void OnSelectedTargetApp(string param)
    {
        // Matches by title. If several entries share a title the first is used, and IndexOf then
        // finds that same entry.
        TargetAppModel? model = GeneralDataService.TargetApps.Where(x => x.Title == param).FirstOrDefault();

        if (model != null && model.Icon.Length > 0)
        {
            SelectedIcon = model.Icon;
            int index = GeneralDataService.TargetApps.ToList().IndexOf(model);

            // TargetAppsOptionViewModel.Instance is not null-checked, so it must exist before a
            // title is chosen.
            TargetAppsOptionViewModel.Instance.IdxPrimaryDAW = index;
            EnableControl(index);

            // Session timers restart only when the option to follow the session folder is on;
            // otherwise they are left as they were.
            if (elvezoOptions.Instance.TargetAppsOption.IsFollowSessionFolder == true)
            {
                MainWindowViewModel.Instance.StartSessionTimers();
            }
        }
        else
        {
            // An unknown title, or an app whose icon is empty, falls back to the default icon and
            // stops the session timers.
            SelectedIcon = "/Assets/CommandBar/BHSpotToTrack.svg";
            MainWindowViewModel.Instance.StopSessionTimers(false);
        }
    }

    private void EnableControl(int idx)
    {
        var model = GeneralDataService.TargetApps[idx];
        // This check is separate from the chain below, which never matches "none", so that entry
        // ends with both flags off.
        if (model.sTargetAppProc == "none")
        {
            IsEnableSpotWithHandles = false;
            IsEnableSpotInLine = false;
        }

        // A process name that matches no branch leaves both flags as they were before the call.
        if (model.sTargetAppProc == "Nuendo" || model.sTargetAppProc == "Cubase")
        {
            IsEnableSpotWithHandles = true;
            IsEnableSpotInLine = true;
        }
        else if (model.sTargetAppProc == "Reaper")
        {
            IsEnableSpotWithHandles = true;
            IsEnableSpotInLine = true;
        }
        else if (model.sTargetAppProc == "ProTools")
        {
            IsEnableSpotWithHandles = true;
            IsEnableSpotInLine = true;
        }
        else if (model.sTargetAppProc == "Logic Pro")
        {
            // This is the only branch that enables handles but disables in-line spotting.
            IsEnableSpotWithHandles = true;
            IsEnableSpotInLine = false;
        }
        else if (model.sTargetAppProc == "Adobe Premiere Pro")
        {
            IsEnableSpotWithHandles = true;
            IsEnableSpotInLine = true;
        }
        else if (model.sTargetAppProc == "Resolve")
        {
            IsEnableSpotWithHandles = false;
            IsEnableSpotInLine = false;
        }
        else if (model.sTargetAppProc == "AvidMediaComposer")
        {
            IsEnableSpotWithHandles = false;
            IsEnableSpotInLine = false;
        }
        // Applied last, so at or below the threshold version both options are off whatever the
        // app; a branch that set both to true is overridden to false.
        if (Version <= VersionControl.Apr17_2024)
        {
            IsEnableSpotWithHandles = false;
            IsEnableSpotInLine = false;
        }
    }
    public void OnSelectedTargetApp(int idx)
    {
        var model = GeneralDataService.TargetApps[idx];

        if (model.Icon.Length > 0)
        {
            SelectedIcon = model.Icon;
        }
        else
        {
            SelectedIcon = "/Assets/CommandBar/BHSpotToTrack.svg";
        }
    }

    private void OnOpenInWaveEditor()
    {
        MainWindowViewModel.Instance?.OpenInWaveEditorCommand?.Execute(null);
    }

    private void OnRandomPlay()
    {
        ResultsViewModel.Instance.OnRandomPlay();
    }

    private void OnAddTaglist()
    {
        TaglistViewModel.Instance.AddTag();
    }

    private void OnCopyFileCommand()
    {
        MainWindowViewModel.Instance.CopyFile(null, null, false);
    }

    private void OnOpenContainFolder()
    {
        // Dispatches on the active tab; tab states not listed here do nothing.
        var node = MainWindowViewModel.Instance.TabState;
        switch (node)
        {
            case TabStateEnum.Results:
                {
                    ResultsViewModel.Instance?.OpenContainingFolder();
                    break;
                }
            case TabStateEnum.TagList:
                {
                    TaglistViewModel.Instance?.OpenContainingFolder();
                    break;
                }
            case TabStateEnum.NodeTree:
                {
                    // Tests the selected tree item against four types in order and opens the
                    // folder of the first match. Any other type, or no selection, does nothing.
                    if (CommonTreeDataGridViewModel.Instance.SelectedItem is ImportFolder importFolder)
                    {
                        importFolder.OpenFolder();
                        break;
                    }
                    if (CommonTreeDataGridViewModel.Instance.SelectedItem is HistoryItem historyItem)
                    {
                        historyItem.OpenFolder();
                        break;
                    }
                    if (CommonTreeDataGridViewModel.Instance.SelectedItem is XferItem xferItem)
                    {
                        xferItem.OpenFolder();
                        break;
                    }
                    if (CommonTreeDataGridViewModel.Instance.SelectedItem is CollectionFileItem collectionFileItem)
                    {
                        collectionFileItem.OpenFolder();
                        break;
                    }
                    break;
                }
        }
    }
    public void UpdateVersion(VersionControl version)
    {
        Version = version;
        RefreshVisibleButton();

        // This only turns the spot options off. A higher version does not turn them back on here;
        // that happens when EnableControl runs for a target app.
        if (Version <= VersionControl.Apr17_2024)
        {
            IsEnableSpotWithHandles = false;
            IsEnableSpotInLine = false;
        }
    }
}

/*
 * Holds the bindable state of the waveform tool: the layout of the save, edit and extract-channel
 * button panels, the waveform option flags, and the waveform context menu. Each option setter
 * hands its value to WaveformOptionViewModel.Instance when that exists and otherwise writes the
 * stored option itself, so the options page and the quick menu change the same setting. The
 * menu-state setters write straight into the menu item objects that CreateContextMenu builds, so
 * their effect lands on whichever items the latest build created. SetButtonRadius reshapes the
 * corners and borders of the adjacent save and edit buttons each time the edit buttons are shown
 * or hidden.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Dock.Model.Mvvm.Controls;
using FluentAvalonia.UI.Controls;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using elvezo;
using elvezo.Model.Enum;
using elvezo.MenuBinding;
using elvezo.ViewModels;
using elvezo.ViewModels.Options;
using elvezo.Converters;
using elvezo.Models;
using elvezo.Models.Options;
using elvezo.Models.Tools;
using elvezo.Helper.Options;

namespace elvezo.ViewModels.Tools;

public partial class WaveformViewModel : Dock.Model.Mvvm.Controls.Tool
{
    public double RectCloudProgressWidth { get { return _RectCloudProgressWidth; } set { SetProperty(ref _RectCloudProgressWidth, value); } }
    public bool IsVisibleStrataIcon { get { return _IsVisibleStrataIcon; } set { SetProperty(ref _IsVisibleStrataIcon, value); } }
    public bool IsWaveformVisible { get { return _IsWaveformVisible; } set { SetProperty(ref _IsWaveformVisible, value); } }
    /// <summary>
    /// Plain auto-property: unlike the properties around it, assigning it raises no property change
    /// notification.
    /// </summary>
    public ICommand OpenReaperProjectCommand { get; set; }

    /// <summary>
    /// Joins the edit and save button groups into one visual strip. Here value means the edit
    /// buttons are shown, and bShowSaveBtns means the save buttons are shown. When both are shown,
    /// the two touching buttons get square corners and a divider. When only the edit buttons are
    /// shown, editBtns[1] gets rounded right corners. When only the save buttons are shown,
    /// saveBtns[0] gets rounded left corners. When neither is shown, nothing changes.
    /// </summary>
    public void SetButtonRadius(bool value)
    {
        // Both collections are read below, so a null collection returns before any button is
        // touched.
        if (editBtns == null || saveBtns == null)
        {
            return;
        }

        // The empty catch swallows any exception thrown below, such as an out-of-range index when
        // editBtns holds fewer than two items. Changes already made before the throw are kept.
        try
        {
            // The comparison is exact and case-sensitive: "top" or any other value matches neither
            // flag, so editBtnPanelMargin is left as it was.
            string extractButtons = elvezoOptions.Instance.WaveformOption.ExtractButtons;
            bool bIsExtractButtonsTop = extractButtons.Equals("Top");
            bool bIsExtractButtonsBottom = extractButtons.Equals("Bottom");

            // These checks only rule out empty collections, while the code below indexes
            // editBtns[1], which needs at least two items.
            bool bIsEditBtnsCountGTzero = editBtns.Count > 0;
            bool bIsSaveBtnsCountGTzero = saveBtns.Count > 0;

            if (value && bShowSaveBtns)
            {
                if (bIsEditBtnsCountGTzero && bIsSaveBtnsCountGTzero)
                {
                    // editBtns[1] is the edit button that touches the save group, so it is the one
                    // whose corners and border change.
                    SaveButtonModel saveAsBtn = editBtns[1];
                    saveAsBtn.saveBtnRadius = new CornerRadius(0, 0, 0, 0);
                    // Thickness takes left, top, right, bottom, so this draws a 1-pixel border
                    // only on the right, separating it from the overwrite button.
                    saveAsBtn.BorderThickness = new Thickness(0, 0, 1, 0);

                    SaveButtonModel overWriteBtn = saveBtns[0];    // overwrite
                    overWriteBtn.saveBtnRadius = new CornerRadius(0, 0, 0, 0);

                    if (bIsExtractButtonsTop)
                    {
                        // The two-argument Thickness sets left and right to the first value and
                        // top and bottom to the second, so the panel gets 0 horizontally and 20.5
                        // both above and below.
                        Instance.editBtnPanelMargin = new Thickness(0, 20.5); // push down 20.5 for the extract chan buttons
                    }
                    else if (bIsExtractButtonsBottom)
                    {
                        Instance.editBtnPanelMargin = new Thickness(0, 3);
                    }
                }
                else
                {
                    // Reached when either collection is empty. The right border is cleared because
                    // no save button sits beside it.
                    editBtns[1].BorderThickness = new Thickness(0, 0, 0, 0);
                }
            }
            else if (value)
            {
                if (bIsEditBtnsCountGTzero)
                {
                    SaveButtonModel saveAsBtn = editBtns[1];
                    // CornerRadius takes top-left, top-right, bottom-right, bottom-left, so only
                    // the right side is rounded and the button closes the strip.
                    saveAsBtn.saveBtnRadius = new CornerRadius(0, 6, 6, 0);
                    saveAsBtn.BorderThickness = new Thickness(0, 0, 0, 0);

                    if (bIsExtractButtonsTop)
                    {
                        // Compared with the both-shown case, the horizontal margin grows from 0 to
                        // 6 on each side, while the vertical offset stays the same.
                        Instance.editBtnPanelMargin = new Thickness(6, 20.5); // push down 20.5 for the extract chan buttons
                    }
                    else if (bIsExtractButtonsBottom)
                    {
                        Instance.editBtnPanelMargin = new Thickness(6, 3);
                    }
                }
            }
            else if (bShowSaveBtns)
            {
                if (bIsSaveBtnsCountGTzero)
                {
                    SaveButtonModel overWriteBtn = saveBtns[0];
                    // The rounded left corners (6,0,0,6) make the overwrite button the left end of
                    // a strip that has no edit group beside it.
                    overWriteBtn.saveBtnRadius = new CornerRadius(6, 0, 0, 6);
                }
            }
        }
        catch (Exception) { }
    }

    public int extractChanBtnPanelHeight { get { return _extractChanBtnPanelHeight; } set { SetProperty(ref _extractChanBtnPanelHeight, value); } }

    /// <summary>
    /// The getter reports false on any version but Platinum, whatever is stored. The setter still
    /// stores the value and reshapes the buttons on every version.
    /// </summary>
    public bool bShowEditBtns
    {
        get
        {
            if (MainWindowViewModel.Instance.Version != VersionControl.Platinum)
            {
                return false;
            }
            return _bShowEditBtns;
        }
        set
        {
            SetProperty(ref _bShowEditBtns, value);
            // Runs after the value is stored and notified, so the radius update uses the new
            // visibility.
            SetButtonRadius(value);
        }
    }

    public VerticalAlignment extractChanBtnPanelAlignment
    {
        get { return _extractChanBtnPanelAlignment; }
        set { SetProperty(ref _extractChanBtnPanelAlignment, value); }
    }

    public Thickness extractChanBtnPanelMargin
    {
        get { return _extractChanBtnPanelMargin; }
        set { SetProperty(ref _extractChanBtnPanelMargin, value); }
    }

    public Thickness saveBtnPanelMargin
    {
        get { return _saveBtnPanelMargin; }
        set { SetProperty(ref _saveBtnPanelMargin, value); }
    }

    public Thickness editBtnPanelMargin
    {
        get { return _editBtnPanelMargin; }
        set { SetProperty(ref _editBtnPanelMargin, value); }
    }

    public bool bShowExtractChans
    {
        get
        {
            return _bShowExtractChans;
        }
        set
        {
            SetProperty(ref _bShowExtractChans, value);
        }
    }

    public ObservableCollection<ExtractChanButtonModel> extractChanBtns
    {
        get { return _extractChanBtns; }
        set { SetProperty(ref _extractChanBtns, value); }
    }

    public ObservableCollection<ExtractChanModel> extractedChans
    {
        get { return _extractedChans; }
        set { SetProperty(ref _extractedChans, value); }
    }

    public ObservableCollection<SaveButtonModel> saveBtns
    {
        get { return _saveBtns; }
        set { SetProperty(ref _saveBtns, value); }
    }

    public ObservableCollection<SaveButtonModel> editBtns
    {
        get { return _editBtns; }
        set { SetProperty(ref _editBtns, value); }
    }

    public bool IsDisableZoom
    {
        get
        {
            // Reads the option object directly, so it reflects a change made through either branch
            // of the setter.
            return _WaveformOption.IsDisableWaveformZoom;
        }
        set
        {
            // When the options view model exists, it owns the write, so the options page stays in
            // sync. The else branch only changes the stored option and raises no notification for
            // IsDisableZoom here.
            if (WaveformOptionViewModel.Instance != null)   // set by options if not null
            {
                WaveformOptionViewModel.Instance.IsDisableZoom = value;
            }
            else
            {
                _WaveformOption.IsDisableWaveformZoom = value;
            }
        }
    }

    public bool IsAutoWrite
    {
        get
        {
            return _WaveformOption.IsAutoWrite;
        }
        set
        {
            // Only one target receives the value, in this order: the options view model, then the
            // markers view model, then the stored option.
            if (WaveformOptionViewModel.Instance != null)   // set by options if not null
            {
                WaveformOptionViewModel.Instance.IsAutoWrite = value;
            }
            else if (MarkersViewModel.Instance != null)
            {
                MarkersViewModel.Instance.IsAutoWrite = value;
            }
            else
            {
                _WaveformOption.IsAutoWrite = value;
            }
        }
    }

    public bool IsHideMarkers
    {
        get
        {
            // Unlike its sibling flags, this reads the global elvezoOptions instance rather than
            // _WaveformOption.
            return elvezoOptions.Instance.WaveformOption.IsHideMarkers;
        }
        set
        {
            if (WaveformOptionViewModel.Instance != null)   // set by options if not null
            {
                WaveformOptionViewModel.Instance.IsHideMarkers = value;
            }
            else
            {
                elvezoOptions.Instance.WaveformOption.IsHideMarkers = value;
            }

            // Runs on both branches, so the waveform always redraws markers to match, whichever
            // object stored the flag.
            Instance.HideMarkers(value);

            // change the marker grid readonly and opacity
            if (MarkersViewModel.Instance != null)
            {
                // Hidden markers dim the marker grid to 0.3 opacity and make it read-only. Showing
                // them restores opacity 1 and editing.
                if (value)
                {
                    MarkersViewModel.Instance.MarkerGridOpacity = 0.3;
                    MarkersViewModel.Instance.IsMarkerGridReadOnly = true;
                }
                else
                {
                    MarkersViewModel.Instance.MarkerGridOpacity = 1;
                    MarkersViewModel.Instance.IsMarkerGridReadOnly = false;
                }
            }
            else
            {
                // With no markers view model, the same opacity and read-only values are written
                // into MainOption instead.
                if (value)
                {
                    elvezoOptions.Instance.MainOption.MarkerGridOpacity = 0.3;
                    elvezoOptions.Instance.MainOption.IsMarkerGridReadOnly = true;
                }
                else
                {
                    elvezoOptions.Instance.MainOption.MarkerGridOpacity = 1;
                    elvezoOptions.Instance.MainOption.IsMarkerGridReadOnly = false;
                }
            }
        }
    }

    public bool IsUseCaching
    {
        get
        {
            return _WaveformOption.IsUseWaveformCaching;
        }
        set
        {
            if (WaveformOptionViewModel.Instance != null)   // set by options if not null
            {
                WaveformOptionViewModel.Instance.IsUseCaching = value;
            }
            else
            {
                // instead of using WaveformOption.IsUseWaveformCaching, since it is in reference
                // it wont trigger NotifyPropertyChanged for the property
                SetProperty(ref _WaveformOption.IsUseWaveformCaching, value);
            }
        }
    }

    public bool IsAutoGain
    {
        get
        {
            return _WaveformOption.IsAutoGainWavefrom;
        }
        set
        {
            if (WaveformOptionViewModel.Instance != null)   // set by options if not null
            {
                WaveformOptionViewModel.Instance.IsAutoGain = value;
            }
            else
            {
                _WaveformOption.IsAutoGainWavefrom = value;
            }
        }
    }

    public bool IsSkipSilenceEnabled
    {
        get
        {
            return _WaveformOption.IsSkipSilenceEnabled;
        }
        set
        {
            if (WaveformOptionViewModel.Instance != null)   // set by options if not null
            {
                WaveformOptionViewModel.Instance.IsSkipSilenceEnabled = value;
            }
            else
            {
                _WaveformOption.IsSkipSilenceEnabled = value;
            }
        }
    }

    /// <summary>
    /// One flag enables the context menu items, the matching main-menu actions and the native
    /// key-binding menu item together, so all three stay in step.
    /// </summary>
    public bool IsMnuTrimFileActive
    {
        get { return _IsMnuTrimFileActive; }
        set
        {
            SetProperty(ref _IsMnuTrimFileActive, value);
            // These lines dereference menu items created by CreateContextMenu, so they act on the
            // items from the latest build.
            DelSelectedRegionMenu.IsEnabled = value;
            TrimToSelectionMenu.IsEnabled = value;

            MainMenuService.Instance.Action_Waveform_Delete_Selected_Region.IsEnabled = value;
            MainMenuService.Instance.Action_Waveform_Trim_File_Destructively.IsEnabled = value;

            MainWindowViewModel.Instance.KeyBindingService.EnableNativeWaveformOptionMenuItem(value);
        }
    }

    /// <summary>
    /// As with bShowEditBtns, the getter is gated to Platinum, but the setter applies value to the
    /// four items on any version. CreateContextMenu reads the gated getter, so a fresh build hides
    /// them below Platinum.
    /// </summary>
    public bool IsMnuEditVisible
    {
        get { 
            if (MainWindowViewModel.Instance.Version != VersionControl.Platinum)
            {
                return false;
            }
            return _IsMnuEditVisible; 
        }
        set
        {
            SetProperty(ref _IsMnuEditVisible, value);
            DelSelectedRegionMenu.IsVisible = value;
            TrimToSelectionMenu.IsVisible = value;
            ExtraMenu.IsVisible = value;
            SaveFileAsMenu.IsVisible = value;
        }
    }

    public bool IsMnuAddMarkerVisible
    {
        get {
            // This relies on the VersionControl enum order: any version ranked below Gold hides
            // the item.
            if (MainWindowViewModel.Instance.Version < VersionControl.Gold)
            {
                return false;
            }
            return _IsMnuAddMarkerVisible;
        }
        set
        {
            SetProperty(ref _IsMnuAddMarkerVisible, value);

            AddMarkerMenu.IsVisible = value;
            // Reverse File shares this visibility flag with Add Marker.
            ReverseFileMenu.IsVisible = value;
        }
    }

    public bool IsMnuOverwriteEditActive
    {
        get { return _IsMnuOverwriteEditActive; }
        set
        {
            SetProperty(ref _IsMnuOverwriteEditActive, value);
            ExtraMenu.IsEnabled = value;
        }
    }

    public string TxtOverwriteBtn
    {
        get { return _TxtOverwriteBtn; }
        set
        {
            SetProperty(ref _TxtOverwriteBtn, value);
            // The overwrite item's label mirrors the button text, so the menu and the button
            // always read the same.
            ExtraMenu.Text = value;
        }
    }

    public ObservableCollection<MenuFlyoutItemBase> ContextMenu
    {
        get { return _ContextMenu; }
        set { SetProperty(ref _ContextMenu, value); }
    }

    /// <summary>
    /// Only the Skip Silence toggle is updated here. The null check covers calls made before the
    /// context menu has been built.
    /// </summary>
    public void UpdateVersion(VersionControl version)
    {
        if (SkipSilenceMenu != null)
        {
            SkipSilenceMenu.IsVisible = version >= VersionControl.Gold;
        }
    }

    /// <summary>
    /// Clears and rebuilds the whole context menu, replacing the item fields that the menu-state
    /// setters write to. Each new item takes its starting visibility, enabled state and check state
    /// from the current property values. Hot keys are parsed from KeyBindingService strings, and
    /// KeyGesture.Parse throws on a string it cannot parse.
    /// </summary>
    private void CreateContextMenu()
    {
        ContextMenu.Clear();

        // rebuild waveform menus
        MenuFlyoutItem rebuildWaveformMenu = new MenuFlyoutItem()
        {
            Text = "Rebuild Waveform",
            Command = mnuRebuildWaveform_Click,
            HotKey = KeyGesture.Parse(KeyBindingService.Instance.F5),
        };
        ContextMenu.Add(rebuildWaveformMenu);

        MenuFlyoutItem buildAllWaveformMenu = new MenuFlyoutItem()
        {
            Text = "Build All Waveforms",
            Command = mnuBuildAllWaveform_Click
        };
        ContextMenu.Add(buildAllWaveformMenu);

        ContextMenu.Add(new MenuFlyoutSeparator());

        // No IsVisible is set here, so the item starts visible. It changes only when
        // IsMnuAddMarkerVisible is set.
        this.AddMarkerMenu = new MenuFlyoutItem
        {
            Text = "Add Marker/Region",
            HotKey = KeyGesture.Parse(KeyBindingService.Instance.M),
            Command = MainWindowViewModel.Instance.AddMarkerCommand,
        };
        ContextMenu.Add(AddMarkerMenu);

        ContextMenu.Add(new MenuFlyoutSeparator());

        MenuFlyoutItem sum2MonoMenu = new MenuFlyoutItem()
        {
            Text = "Sum to Mono",
            Command = mnuSum2Mono_Click,
            HotKey = KeyGesture.Parse(KeyBindingService.Instance.Shift_M),
        };
        ContextMenu.Add(sum2MonoMenu);

        this.ReverseFileMenu = new MenuFlyoutItem
        {
            Text = "Reverse File",
            Command = mnuReverseFile_Click,
            HotKey = KeyGesture.Parse(KeyBindingService.Instance.Ctrl_R),
        };
        ContextMenu.Add(ReverseFileMenu);

        // Starting state copies IsMnuEditVisible, which is gated by version, and
        // IsMnuTrimFileActive.
        this.DelSelectedRegionMenu = new MenuFlyoutItem
        {
            Text = "Delete Selected Region",
            Command = mnuDelSelectedRegion_Click,
            HotKey = KeyGesture.Parse(KeyBindingService.Instance.Delete),
            IsVisible = IsMnuEditVisible,
            IsEnabled = IsMnuTrimFileActive,
        };
        ContextMenu.Add(DelSelectedRegionMenu);

        this.TrimToSelectionMenu = new MenuFlyoutItem()
        {
            Text = "Trim to Selection",
            HotKey = KeyGesture.Parse(KeyBindingService.Instance.Ctrl_Shift_T),
            Command = mnuTrimFileDestructively_Click,
            IsVisible = IsMnuEditVisible,
            IsEnabled = IsMnuTrimFileActive,
        };
        ContextMenu.Add(TrimToSelectionMenu);

        // context menu 9 - 10
        this.ExtraMenu = new MenuFlyoutItem()
        {
            Text = TxtOverwriteBtn,
            HotKey = KeyGesture.Parse(KeyBindingService.Instance.Ctrl_S),
            IsEnabled = IsMnuOverwriteEditActive,
            IsVisible = IsMnuEditVisible,
        };
        ContextMenu.Add(ExtraMenu);

        this.SaveFileAsMenu = new MenuFlyoutItem()
        {
            Text = "Save File As...",
            HotKey = KeyGesture.Parse(KeyBindingService.Instance.Ctrl_Shift_S),
            IsVisible = IsMnuEditVisible,
        };
        ContextMenu.Add(SaveFileAsMenu);

        ContextMenu.Add(new MenuFlyoutSeparator());         // #11 

        MenuFlyoutSubItem quickWaveformOptions = new MenuFlyoutSubItem
        {
            Text = "Quick WF Options"
        };

        // Collected in a list and assigned as the submenu's ItemsSource once all toggles are
        // built.
        List<MenuFlyoutItemBase> qwoOptions = new List<MenuFlyoutItemBase>();

        // disabled zoom
        this.DisableWaveformZoom = new ToggleMenuFlyoutItem
        {
            Text = "Disable Waveform Zoom",
            StaysOpenOnClick = true,
            IsChecked = IsDisableZoom
        };
        DisableWaveformZoom.Click += (s, e) =>
        {
            IsDisableZoom = DisableWaveformZoom.IsChecked;
        };
        qwoOptions.Add(DisableWaveformZoom);

        // hide marker
        HideMarker = new ToggleMenuFlyoutItem
        {
            Text = "Hide Markers",
            StaysOpenOnClick = true,
            IsChecked = IsHideMarkers
        };
        // Assigning IsHideMarkers also redraws markers and restyles the marker grid, not just the
        // stored flag.
        HideMarker.Click += (s, e) =>
        {
            IsHideMarkers = HideMarker.IsChecked;
        };
        qwoOptions.Add(HideMarker);

        // auto write
        this.AutoWrite = new ToggleMenuFlyoutItem
        {
            Text = "Auto-Write Markers",
            StaysOpenOnClick = true,
            IsChecked = IsAutoWrite
        };
        AutoWrite.Click += (s, e) =>
        {
            IsAutoWrite = AutoWrite.IsChecked;
        };
        qwoOptions.Add(AutoWrite);

        // use caching
        this.UseWaveformCaching = new ToggleMenuFlyoutItem()
        {
            Text = "Use Waveform Caching",
            StaysOpenOnClick = true,
            IsChecked = IsUseCaching
        };
        UseWaveformCaching.Click += (s, e) =>
        {
            IsUseCaching = UseWaveformCaching.IsChecked;
        };
        qwoOptions.Add(UseWaveformCaching);

        // auto gain
        this.AutoGainWaveform = new ToggleMenuFlyoutItem()
        {
            Text = "Auto Gain Waveform",
            StaysOpenOnClick = true,
            IsChecked = IsAutoGain
        };
        AutoGainWaveform.Click += (s, e) =>
        {
            IsAutoGain = AutoGainWaveform.IsChecked;
        };
        qwoOptions.Add(AutoGainWaveform);

        // Visible only from Gold upward at build time. UpdateVersion changes this visibility
        // later.
        this.SkipSilenceMenu = new ToggleMenuFlyoutItem()
        {
            Text = "Skip Silence",
            StaysOpenOnClick = true,
            IsVisible = MainWindowViewModel.Instance.Version >= VersionControl.Gold,
            IsChecked = IsSkipSilenceEnabled
        };
        SkipSilenceMenu.Click += (s, e) =>
        {
            IsSkipSilenceEnabled = SkipSilenceMenu.IsChecked;
        };
        qwoOptions.Add(SkipSilenceMenu);

        quickWaveformOptions.ItemsSource = qwoOptions;
        ContextMenu.Add(quickWaveformOptions);

        var svgConverter = new StringToImageSourceConverter();
        // The converter is called directly with null type, parameter and culture. The result is
        // hard-cast to IImage below, so a non-image result throws there.
        var svgBinding = svgConverter.Convert("/Assets/BHOptions.svg", null, null, null);
        ImageIconSource imageIcon = new ImageIconSource
        {
            Source = (IImage)svgBinding,
        };
        MenuFlyoutItem openWaypoint = new MenuFlyoutItem()
        {
            Text = "Waveform Options",
            Command = GoToWaveformOptionsCommand,
            IconSource = imageIcon,
        };
        // Added last, after the quick options submenu, and opens the full waveform options through
        // GoToWaveformOptionsCommand.
        ContextMenu.Add(openWaypoint);
    }
}

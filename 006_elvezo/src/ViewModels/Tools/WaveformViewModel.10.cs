/*
 * Holds the waveform tool's pointer and marker drag state, the bindable layout and visibility
 * values for its overlays, and methods that recolour the waveform or load a sampler slot's file
 * into it. The view updates these values through property setters, and several setters also change
 * other view models (MarkersViewModel, QAPViewModel, MainWindowViewModel) through their static
 * Instance members, so those instances must exist before the setters run. The view also supplies
 * the Func delegates so this class can read view geometry and edit marker controls. The colour
 * methods switch the WaveformEngine palette, then queue a copy of the MyWaveForm colours onto the
 * canvas on the UI thread. LoadWaveformForSamplerSlot opens a file with the slot's colour and then
 * places the trigger marker only when no trigger and no yellow range exist.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using elvezo.Helper;
using elvezo.Helper.Sampler;
using elvezo.Models;
using elvezo.Models.Tools;
using elvezo.Services;
using elvezo.Views;
using elvezo.WPFSoundVisualizationLib;
using FluentAvalonia.UI.Controls;
using ReactiveUI;
using static elvezo.Interop.NSEventMouseProvider;
using Binding = Avalonia.Data.Binding;
using Border = Avalonia.Controls.Border;
using CornerRadius = Avalonia.CornerRadius;
using VerticalAlignment = Avalonia.Layout.VerticalAlignment;
using Button = Avalonia.Controls.Button;
using Cursor = Avalonia.Input.Cursor;
using Key = Avalonia.Input.Key;
using MessageBox = elvezo.PopUp.MessageBox;
using Unit = System.Reactive.Unit;
using System.Reactive;
using Dock.Model.Mvvm.Controls;
using elvezo.Database;
using Packet = elvezo.Model.Database.Packet;
using elvezo.Model.Enum;
using static elvezo.Model.Enum.Waveform;
using Window = Avalonia.Controls.Window;
using elvezo.Tcp;

namespace elvezo.ViewModels.Tools;

public partial class WaveformViewModel : Tool
{
    /// <summary>
    /// Shared instance that other code uses to reach this view model; nothing in this part assigns
    /// it.
    /// </summary>
    public static WaveformViewModel Instance;

    public int clkDown;
    public int clkDownTemp;
    public bool mouseDown, mrkInOutBetweenDown;
    public Point mrkInOutBetweenDownPos;
    /// <summary>
    /// Each flag records which marker the current pointer press grabbed. These are plain fields, so
    /// changing them sends no property-change notification to bindings.
    /// </summary>
    public bool mrkInMouseDown, mrkInOutAltDown, mrkOutMouseDown, mrkInYellowMouseDown, mrkOutYellowMouseDown, mrkTriggerMouseDown, mrkSyncMouseDown;
    /// <summary>
    /// Pointer coordinates stored at press time, so later moves can be measured as offsets from
    /// where the drag began.
    /// </summary>
    public double syncClkDownPos, mrkCueClkDownPos, mrkBarDownPos, mrkBtnDownPos;
    public bool mrkLoopInMouseDown, mrkLoopOutMouseDown, mrkLoopInOutAltDown;
    public Point mouseDownPos;
    public bool _zoomedForWwise;    
    private bool _IsVisibleDragButton;
    /// <summary>
    /// Each wrapper property below stores its value through SetProperty and does nothing else,
    /// unless a setter shows extra steps.
    /// </summary>
    public bool IsVisibleDragButton
    {
        get => _IsVisibleDragButton;
        set
        {
            SetProperty(ref _IsVisibleDragButton, value);
        }

    }

    public DragDropButtonPlace DragDropButtonPlace
    {
        get => _DragDropButtonPlace;
        set
        {
            SetProperty(ref _DragDropButtonPlace, value);
        }

    }

    /// <summary>
    /// The CenterDnD values lay out the centred drag-and-drop button. The mrkInYellowVisible setter
    /// recomputes Width, MaxWidth, Margin and MarginOver whenever the yellow in marker is hidden.
    /// </summary>
    public VerticalAlignment CenterDnDVerticalAlignment
    {
        get => _CenterDnDVerticalAlignment;
        set
        {
            SetProperty(ref _CenterDnDVerticalAlignment, value);
        }

    }
    public CornerRadius CenterDnDCornerRadius
    {
        get => _CenterDnDCornerRadius;
        set
        {
            SetProperty(ref _CenterDnDCornerRadius, value);
        }

    }

    public double CenterDnDWidth
    {
        get => _CenterDnDWidth;
        set
        {
            SetProperty(ref _CenterDnDWidth, value);
        }

    }

    public double CenterDnDMaxWidth
    {
        get => _CenterDnDMaxWidth;
        set
        {
            SetProperty(ref _CenterDnDMaxWidth, value);
        }

    }

    public Thickness CenterDnDMargin
    {
        get => _CenterDnDMargin;
        set
        {
            SetProperty(ref _CenterDnDMargin, value);
        }
    }
    public Thickness CenterDnDMarginOver
    {
        get => _CenterDnDMarginOver;
        set
        {
            SetProperty(ref _CenterDnDMarginOver, value);
        }
    }
    /// <summary>
    /// Backing store for _zoomed. Code that writes this public field directly skips the setter's
    /// side effects on MarkersViewModel, the trigger marker and TagModel.
    /// </summary>
    public bool zoomed;
    /// <summary>
    /// Bindable zoom flag. The notification is raised under the name _zoomed, so bindings on the
    /// property refresh even though the storage field is named zoomed.
    /// </summary>
    public bool _zoomed
    {
        get => zoomed;
        set
        {
            SetProperty(ref zoomed, value, nameof(_zoomed));
            
            // The side effects after SetProperty run on every assignment, including one that
            // repeats the current value.
            if (value)
            { //Если режим Zoom
                // Together with the mrkInYellowVisible setter, this keeps add-region active while
                // either zoom is on or the yellow in marker is shown. For example, turning zoom
                // off while the yellow marker is visible leaves it true.
                MarkersViewModel.Instance.IsAddRegionActive = true;
                mrkTriggerVisible = false;
            }
            else
            { //если выключен Zoom
                MarkersViewModel.Instance.IsAddRegionActive = mrkInYellowVisible;
            }
            // Mirrors the zoom state into the main window's tag model. This dereferences
            // MainWindowViewModel.Instance and its TagModel without a null check.
            MainWindowViewModel.Instance.TagModel.isZoomed = value;
        }
    }

    /// <summary>
    /// Previous press and release values, stored as ints that start at 0.
    /// </summary>
    public int clkUpOld = 0;

    public int clkDownOld = 0;

    public bool bRegionPresent;
    public bool bRegionRemember;
    /// <summary>
    /// Pass-through accessor for the selection start. LoadWaveformForSamplerSlot treats a range as
    /// set only when start is 0 or more and end is strictly greater than start.
    /// </summary>
    public long _rangeStart
    {
        get => __rangeStart;
        set => __rangeStart = value;
    }

    public long _rangeEnd
    {
        get => __rangeEnd;
        set => __rangeEnd = value;
    }
    /// <summary>
    /// Presence flags for region, in marker, sync and trigger. They are plain fields with no
    /// notification.
    /// </summary>
    public bool _isRegionPresent = false;
    public bool _isMarkerInPresent = false;
    public bool _isSyncPresent = false;
    public bool _isTriggerPresent = false;

    public Point startDragPoint, startNodeTreePoint, startWaveDragPoint;
    public bool stopSaveThread;
    public long streamLength;

    public bool bRegistered;

    public bool bRemember;

    public bool bRemoveMarker;
    
    public long _frameEnd;
    public long _frameStart;
    
    public bool bShowWaveTemp = false;
    /// <summary>
    /// Two timers used by the waveform build paths, one for pointer release and one for the wheel.
    /// They are created and started outside this part.
    /// </summary>
    public System.Timers.Timer guardMakeWaveUpTimer;
    public System.Timers.Timer guardMakeWaveWheelTimer;

    private bool cancelBuildAllWaveForms = false;
    /// <summary>
    /// Current zoom step; it starts at 0.
    /// </summary>
    public int zoomLevel = 0;

    public double channelLen = 0.0;

    public int clkDownRemember = 0;
    
    private int clkUp;
    public int clkUpRemember = 0;
        
    public bool IsDragging = false;
    public bool IsEditedFileSaved;
    private bool isEnterHitFromSearchBox = false;
    private bool _IsExtracted = false;
    /// <summary>
    /// Bindable extracted-channel state. While extracted, the QAP mash button is always disabled.
    /// When cleared, the button is re-enabled unless InfoStripViewModel reports force-reference.
    /// </summary>
    public bool IsExtracted
    {
        get => _IsExtracted;
        set
        {
            SetProperty(ref _IsExtracted, value);
            // This runs on every assignment and needs QAPViewModel.Instance and, in the else
            // branch, InfoStripViewModel.Instance to be non-null.
            if(value)
            {
                QAPViewModel.Instance.IsMashBtnActive = false;
            }
            else
            {
                QAPViewModel.Instance.IsMashBtnActive = !InfoStripViewModel.Instance.IsForceReference;
            }
        }
    }

    private bool _IsMerged = false;
    /// <summary>
    /// Bindable merged state. Setting it marks the main window's waveform as edited.
    /// </summary>
    public bool IsMerged
    {
        get => _IsMerged;
        set
        {
            SetProperty(ref _IsMerged, value);
            if (value)
            {
                MainWindowViewModel.Instance.IsEditedWF = true;
            }
            else
            {
                // Clearing the merge does not force the edited flag off. The flag is recomputed
                // from the reversed and edited states, so a reversed file still counts as edited.
                // For example, with IsReversed true and bIsEdited false, the result is true.
                MainWindowViewModel.Instance.IsEditedWF = MainWindowViewModel.Instance.IsReversed || MainWindowViewModel.Instance.bIsEdited;
            }
        }
    }

    public bool bMergeForDrawing;

    /// <summary>
    /// Channel index used by extraction; it defaults to 0.
    /// </summary>
    public int iExtractedChan = 0;

    /// <summary>
    /// Counter for stacked extract waves; it starts at 0.
    /// </summary>
    public int stackExtractWaveCnt = 0;

    private bool IsForceShowAllRecords;

    public bool isFromImportWindow;
    public bool isItMashAndReplace;
    public bool bPreventPlayingUntilDraw;


    public bool m_runningDrawPlayHead;

    public int scrollNum;

    private bool _RegionLengthLabelVisible = false;
    private double _SelectionHighlightLeft;
    private double _SelectionHighlightTop;
    private double _SelectionBoxLeft;
    private double _SelectionBoxTop;
    private double _SelectionRangeLeft;
    private double _SelectionRangeTop;

    private bool _bShowWaveformInfo = false;
    private bool _mrkInYellowVisible = false;
    private bool _mrkOutYellowVisible = false;
    private bool _mrkInVisible = false;
    private bool _mrkOutVisible = false;
    private bool _mrkTriggerVisible = false;
    private bool _mrkMidiPlayheadVisible = false;
    private bool _selectionBoxVisible = false;
    private bool _selectionHighlightVisible = false;
    private bool _selectionRangeVisible = false;
    private bool _mrkPlayHeadVisible = false;
    private bool _IsmrkStartVisible = false;
    private bool _IsmrkEndVisible = false;
    private bool _IsStackExtract;
    private bool _bShowExtractChanBtns;
    private bool _bShowSaveBtns;
    private bool _IsRectCloudProgressVisible;
    private double _RectCloudProgressWidth;
    private bool _IsVisibleStrataIcon;
    private bool _IsWaveformVisible;
    private bool _bShowEditBtns;
    private bool _bShowExtractChans;
    private ObservableCollection<ExtractChanButtonModel> _extractChanBtns;
    private ObservableCollection<ExtractChanModel> _extractedChans;
    private ObservableCollection<SaveButtonModel> _saveBtns;

    private ObservableCollection<SaveButtonModel> _editBtns;
    private bool _IsMnuTrimFileActive;
    private bool _IsMnuOverwriteEditActive;

    /// <summary>
    /// Menu item references held here so code can change their state from the view model.
    /// </summary>
    public MenuFlyoutItem ExtraMenu;
    public MenuFlyoutItem DelSelectedRegionMenu;
    public MenuFlyoutItem TrimToSelectionMenu;
    public MenuFlyoutItem SaveFileAsMenu;

    /// <summary>
    /// Toggle items for waveform options, kept as fields so their checked state can be read and set
    /// in code.
    /// </summary>
    public ToggleMenuFlyoutItem SkipSilenceMenu, DisableWaveformZoom, HideMarker, UseWaveformCaching, AutoGainWaveform, AutoWrite;

    public MenuFlyoutItem AddMarkerMenu;

    public MenuFlyoutItem ReverseFileMenu;

    public bool bCueBtnrPressed;
    public bool bBarPressedForDrag;
    public bool bPressedForDrag;
    public bool bEndPressedForDrag;
    public bool bSyncPressed;

    /// <summary>
    /// Pointer and key commands receive the raw Avalonia event args, so handlers can read buttons,
    /// modifiers and positions directly.
    /// </summary>
    public ReactiveCommand<PointerPressedEventArgs, Unit> grdWaveform_MouseLeftButtonDown { get; }
    public ReactiveCommand<PointerReleasedEventArgs, Unit> grdWaveform_MouseLeftButtonUp { get; }
    public ReactiveCommand<PointerEventArgs, Unit> grdWaveform_MouseMove { get; }
    public ReactiveCommand<PointerWheelEventArgs, Unit> grdWaveform_MouseWheelChanged { get; }
    public ReactiveCommand<PointerPressedEventArgs, Unit> mrkInYellow_MouseLeftButtonDown { get; }
    public ReactiveCommand<PointerPressedEventArgs, Unit> mrkOutYellow_MouseLeftButtonDown { get; }
    public ReactiveCommand<PointerPressedEventArgs, Unit> mrkIn_MouseLeftButtonDown { get; }
    public ReactiveCommand<PointerPressedEventArgs, Unit> mrkOut_MouseLeftButtonDown { get; }
    public ReactiveCommand<PointerPressedEventArgs, Unit> mrkTrigger_MouseLeftButtonDown { get; }
    public ReactiveCommand<PointerReleasedEventArgs, Unit> mrkTrigger_MouseLeftButtonUp { get; }
    public ReactiveCommand<PointerEventArgs, Unit> pointerEnter { get; }
    public ReactiveCommand<KeyEventArgs, Unit> keyDown { get; }
    /// <summary>
    /// Context-menu actions are exposed as ICommand so menu items can bind to them.
    /// </summary>
    public System.Windows.Input.ICommand mnuSum2Mono_Click { get; }
    public System.Windows.Input.ICommand mnuTrimFileDestructively_Click { get; }
    public System.Windows.Input.ICommand mnuReverseFile_Click { get; }
    public System.Windows.Input.ICommand mnuRebuildWaveform_Click { get; }
    public System.Windows.Input.ICommand mnuBuildAllWaveform_Click { get; }
    public System.Windows.Input.ICommand mnuDelSelectedRegion_Click { get; }
    public System.Windows.Input.ICommand GrdWaveform_MenuOpened { get; }

    /// <summary>
    /// Delegates the view assigns so this class can query the pointer position and grid size and
    /// manage marker controls. Each stays null until the view assigns it, so callers must check
    /// before invoking, as the mrkInYellowVisible setter does for GetGrdWaveformWidth.
    /// </summary>
    public Func<PointerEventArgs, Point> GetMousePosition { get; set; }
    public Func<double> GetGrdWaveformWidth { get; set; }
    public Func<double> GetGrdWaveformHeight { get; set; }
    public Func<int, bool> RemoveMarker { get; set; }
    public Func<List<string>, bool> SetMarkerText { get; set; }
    public Func<List<string>, bool> SetMarkerPosition { get; set; }
    public Func<bool> ClearMarkerControls { get; set; }
    public Func<List<double>, bool> MoveMarkerControl { get; set; }
    public Func<int, List<double>> GetMarkerInfo { get; set; }

    /// <summary>
    /// Commands with an int parameter, given by the bound button, for the per-channel extract and
    /// remove buttons and the edit and save button lists.
    /// </summary>
    public ReactiveCommand<int, Unit> ExtractChannelClick { get; }
    public ReactiveCommand<int, Unit> RemoveChannelClick { get; }
    public ReactiveCommand<int, Unit> EditButtonsClick { get; }
    public ReactiveCommand<int, Unit> SaveButtonsClick { get; }
    public System.Windows.Input.ICommand GoToWaveformOptionsCommand { get; }

    #region ReactiveObject
    public string WaveformLabel
    {
        get => _WaveformLabel;
        set
        {
            SetProperty(ref _WaveformLabel, value);
        }
    }
    public string RegionLengthLabel
    {
        get => _RegionLengthLabel;
        set
        {
            SetProperty(ref _RegionLengthLabel, value);
        }
    }
    public Thickness RegionLengthMargin
    {
        get => _RegionLengthMargin;
        set
        {
            SetProperty(ref _RegionLengthMargin, value);
        }
    }
    public bool RegionLengthLabelVisible
    {
        get => _RegionLengthLabelVisible;
        set
        {
            SetProperty(ref _RegionLengthLabelVisible, value);
        }
    }
    public double SelectionHighlightLeft
    {
        get => _SelectionHighlightLeft;
        set
        {
            SetProperty(ref _SelectionHighlightLeft, value);
        }
    }
    public double SelectionHighlightTop
    {
        get => _SelectionHighlightTop;
        set
        {
            SetProperty(ref _SelectionHighlightTop, value);
        }
    }
    public double SelectionBoxLeft
    {
        get => _SelectionBoxLeft;
        set
        {
            SetProperty(ref _SelectionBoxLeft, value);
        }
    }
    public double SelectionBoxTop
    {
        get => _SelectionBoxTop;
        set
        {
            SetProperty(ref _SelectionBoxTop, value);
        }
    }
    public double SelectionRangeLeft
    {
        get => _SelectionRangeLeft;
        set
        {
            SetProperty(ref _SelectionRangeLeft, value);
        }
    }
    public double SelectionRangeTop
    {
        get => _SelectionRangeTop;
        set
        {
            SetProperty(ref _SelectionRangeTop, value);
        }
    }
    public string SearchTimeInfo
    {
        get => _SearchTimeInfo;
        set
        {
            SetProperty(ref _SearchTimeInfo, value);
        }
    }
    public string WaveformInfo
    {
        get => _WaveformInfo;
        set
        {
            SetProperty(ref _WaveformInfo, value);
        }
    }
    /// <summary>
    /// Opacity of the waveform grid, stored as a float.
    /// </summary>
    public float grdWFOpacity
    {
        get => _grdWFOpacity;
        set
        {
            SetProperty(ref _grdWFOpacity, value);
        }
    }
    public bool bShowWaveformInfo{
        get => _bShowWaveformInfo;
        set
        {
            SetProperty(ref _bShowWaveformInfo, value);
        }
    }

    /// <summary>
    /// Bindable visibility of the yellow in marker. Showing it forces add-region on and hides the
    /// trigger marker. Hiding it leaves add-region equal to the current zoom state.
    /// </summary>
    public bool mrkInYellowVisible {
        get => _mrkInYellowVisible;
        set
        {
            SetProperty(ref _mrkInYellowVisible, value);

            if (value)
            { //если активирован зелённый маркер MarkIn то устанавливаем и флаг "Показывать кнопку добавления маркера"
                MarkersViewModel.Instance.IsAddRegionActive = true;
                mrkTriggerVisible = false;
            }
            else {
                MarkersViewModel.Instance.IsAddRegionActive = _zoomed;
            }

            // When the yellow in marker hides, the drag-and-drop button returns to a fixed 60-wide
            // button centred in the grid. This step is skipped if the view has not supplied the
            // width delegate.
            if (!value) //Если скрывается зелённый маркер In 
            {
                if (GetGrdWaveformWidth != null)
                {
                    double iGrdWaveformWidth = GetGrdWaveformWidth();
                    // Widths of 100000 or more leave the button layout unchanged.
                    if (iGrdWaveformWidth < 100000)
                    {
                        CenterDnDWidth = 60;
                        CenterDnDMaxWidth = iGrdWaveformWidth;
                        // The left inset centres the button because CenterDnDWidth was just set to
                        // 60. For example, a grid 800 wide gives a left margin of 400 - 30 = 370,
                        // a 2-unit bottom margin and a MaxWidth of 800.
                        CenterDnDMargin = new Thickness((iGrdWaveformWidth / 2) - (CenterDnDWidth / 2), 0, 0, 2);
                        CenterDnDMarginOver = new Thickness(0, 0, 0, 2);
                    }
                }
            }
        }
    }

    public bool mrkOutYellowVisible {
        get => _mrkOutYellowVisible;
        set
        {
            SetProperty(ref _mrkOutYellowVisible, value);
        }
    }

    public bool mrkInVisible {
        get => _mrkInVisible;
        set
        {
            SetProperty(ref _mrkInVisible, value);
        }
    }

    public bool mrkOutVisible {
        get => _mrkOutVisible;
        set
        {
            SetProperty(ref _mrkOutVisible, value);
        }
    }

    public bool mrkTriggerVisible {
        get => _mrkTriggerVisible;
        set
        {
            SetProperty(ref _mrkTriggerVisible, value);
        }
    }

    public bool mrkMidiPlayheadVisible {
        get => _mrkMidiPlayheadVisible;
        set
        {
            SetProperty(ref _mrkMidiPlayheadVisible, value);
        }
    }
    
    /// <summary>
    /// Computed on each read with no backing field. It returns false before
    /// MarkersViewModel.Instance exists; otherwise it is true only when markers are not hidden and
    /// a sync marker exists.
    /// </summary>
    public bool mrkSyncVisible {
        get {
            if(MarkersViewModel.Instance == null) { return false; }
            else
            {
                return !IsHideMarkers && MarkersViewModel.Instance.IsSyncExist;
            }
        }
    }
    public bool selectionBoxVisible {
        get => _selectionBoxVisible;
        set
        {
            SetProperty(ref _selectionBoxVisible, value);
        }
    }

    public bool selectionHighlightVisible {
        get => _selectionHighlightVisible;
        set
        {
            SetProperty(ref _selectionHighlightVisible, value);
        }
    }
    public bool selectionRangeVisible {
        get => _selectionRangeVisible;
        set
        {
            SetProperty(ref _selectionRangeVisible, value);
        }
    }
    public bool mrkPlayHeadVisible {
        get => _mrkPlayHeadVisible;
        set
        {
            SetProperty(ref _mrkPlayHeadVisible, value);
        }
    }
    public bool IsmrkStartVisible {
        get => _IsmrkStartVisible;
        set
        {
            SetProperty(ref _IsmrkStartVisible, value);
        }
    }
    public bool IsmrkEndVisible {
        get => _IsmrkEndVisible;
        set
        {
            SetProperty(ref _IsmrkEndVisible, value);
        }
    }

    /// <summary>
    /// Marker positions are given as Thickness margins, so the view places each marker by its left
    /// offset inside the waveform grid.
    /// </summary>
    public Thickness mrkPlayHeadMargin
    {
        get => _mrkPlayHeadMargin;
        set
        {
            SetProperty(ref _mrkPlayHeadMargin, value);
        }
    }
    public Thickness mrkInYellowMargin
    {
        get => _mrkInYellowMargin;
        set
        {
            SetProperty(ref _mrkInYellowMargin, value);
        }
    }
    public Thickness mrkOutYellowMargin
    {
        get => _mrkOutYellowMargin;
        set
        {
            SetProperty(ref _mrkOutYellowMargin, value);
        }
    }
    public Thickness mrkStartMargin
    {
        get => _mrkStartMargin;
        set
        {
            SetProperty(ref _mrkStartMargin, value);
        }
    }
    public Thickness mrkEndMargin
    {
        get => _mrkEndMargin;
        set
        {
            SetProperty(ref _mrkEndMargin, value);
        }
    }
    public Thickness mrkInMargin
    {
        get => _mrkInMargin;
        set
        {
            SetProperty(ref _mrkInMargin, value);
        }
    }
    public Thickness mrkOutMargin
    {
        get => _mrkOutMargin;
        set
        {
            SetProperty(ref _mrkOutMargin, value);
        }
    }
    public Thickness mrkTriggerMargin
    {
        get => _mrkTriggerMargin;
        set
        {
            SetProperty(ref _mrkTriggerMargin, value);
        }
    }
    public Thickness mrkMidiPlayheadMargin
    {
        get => _mrkMidiPlayheadMargin;
        set
        {
            SetProperty(ref _mrkMidiPlayheadMargin, value);
        }
    }
    /// <summary>
    /// Height and brush of the MIDI playhead, bound separately from the audio playhead.
    /// </summary>
    public double mrkMidiPlayheadHeight
    {
        get => _mrkMidiPlayheadHeight;
        set
        {
            SetProperty(ref _mrkMidiPlayheadHeight, value);
        }
    }
    public IBrush mrkMidiPlayheadColor
    {
        get => _mrkMidiPlayheadColor;
        set
        {
            SetProperty(ref _mrkMidiPlayheadColor, value);
        }
    }
    /// <summary>
    /// Size, margin and opacity of the three selection overlays (box, highlight and range). Each is
    /// bound separately, so each overlay can be moved or resized without affecting the others.
    /// </summary>
    public Thickness selectionBoxMargin
    {
        get => _selectionBoxMargin;
        set
        {
            SetProperty(ref _selectionBoxMargin, value);
        }
    }
    public Thickness selectionHighlightMargin
    {
        get => _selectionHighlightMargin;
        set
        {
            SetProperty(ref _selectionHighlightMargin, value);
        }
    }
    public Thickness selectionRangeMargin
    {
        get => _selectionRangeMargin;
        set
        {
            SetProperty(ref _selectionRangeMargin, value);
        }
    }
    public double selectionRangeOpacity
    {
        get => _selectionRangeOpacity;
        set
        {
            SetProperty(ref _selectionRangeOpacity, value);
        }
    }
    public double selectionBoxWidth
    {
        get => _selectionBoxWidth;
        set
        {
            SetProperty(ref _selectionBoxWidth, value);
        }
    }
    public double selectionBoxHeight
    {
        get => _selectionBoxHeight;
        set
        {
            SetProperty(ref _selectionBoxHeight, value);
        }
    }
    public double selectionHighlightWidth
    {
        get => _selectionHighlightWidth;
        set
        {
            SetProperty(ref _selectionHighlightWidth, value);
        }
    }
    public double selectionHighlightHeight
    {
        get => _selectionHighlightHeight;
        set
        {
            SetProperty(ref _selectionHighlightHeight, value);
        }
    }
    public double selectionRangeWidth
    {
        get => _selectionRangeWidth;
        set
        {
            SetProperty(ref _selectionRangeWidth, value);
        }
    }
    public double selectionRangeHeight
    {
        get => _selectionRangeHeight;
        set
        {
            SetProperty(ref _selectionRangeHeight, value);
        }
    }
    public SolidColorBrush selectionHighlightBackground
    {
        get => _selectionHighlightBackground;
        set
        {
            SetProperty(ref _selectionHighlightBackground, value);
        }
    }
    public double selectionHighlightOpacity
    {
        get => _selectionHighlightOpacity;
        set
        {
            SetProperty(ref _selectionHighlightOpacity, value);
        }
    }
    /// <summary>
    /// Cursor shown over the waveform grid, so handlers can change it during drags.
    /// </summary>
    public Cursor grdWaveformCursor
    {
        get => _grdWaveformCursor;
        set
        {
            SetProperty(ref _grdWaveformCursor, value);
        }
    }
    public IBrush PlayHeadColorBrush {
        get => _PlayHeadColorBrush;
        set
        {
            SetProperty(ref _PlayHeadColorBrush, value);
        }
    }

    /// <summary>
    /// Switches the engine to the "Mauve" palette. It then queues, on the UI thread, a copy of the
    /// four MyWaveForm colours into the timeline canvas and a redraw. Because InvokeAsync queues
    /// the work, the canvas takes whatever colours MyWaveForm.Instance holds when the queued action
    /// runs. If the timeline or its canvas is absent at that moment, the action does nothing.
    /// </summary>
    public void SetSamplerWaveformColors()
    {
        WaveformEngine.Instance.SetColor("Mauve");

        // Force UI refresh on main thread
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            var canvas = WaveformTimeline.Instance?.waveformCanvas;
            if (canvas != null)
            {
                canvas._colorMargin = MyWaveForm.Instance.ColorMargin;
                canvas._colorCenter = MyWaveForm.Instance.ColorCenter;
                canvas._colorEnvelopPos = MyWaveForm.Instance.ColorEnvelopPos;
                canvas._colorEnvelopNeg = MyWaveForm.Instance.ColorEnvelopNeg;
                canvas.InvalidateVisual();
            }
        });
    }

    /// <summary>
    /// Same steps as SetSamplerWaveformColors, but with the "Normal" palette. Because the copy is
    /// queued, calling the two methods back to back leaves the canvas with the colours present when
    /// the last queued action runs.
    /// </summary>
    public void SetDefaultWaveformColors()
    {
        WaveformEngine.Instance.SetColor("Normal");

        // Force UI refresh on main thread
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            var canvas = WaveformTimeline.Instance?.waveformCanvas;
            if (canvas != null)
            {
                canvas._colorMargin = MyWaveForm.Instance.ColorMargin;
                canvas._colorCenter = MyWaveForm.Instance.ColorCenter;
                canvas._colorEnvelopPos = MyWaveForm.Instance.ColorEnvelopPos;
                canvas._colorEnvelopNeg = MyWaveForm.Instance.ColorEnvelopNeg;
                canvas.InvalidateVisual();
            }
        });
    }

    /// <summary>
    /// Loads a sampler slot's file into the waveform. A null, empty or non-existent path is logged
    /// and returns before any colour or file change.
    /// </summary>
    public void LoadWaveformForSamplerSlot(int slotIndex, string filePath, Color slotColor)
    {
        if (string.IsNullOrEmpty(filePath) || !System.IO.File.Exists(filePath))
        {
            Utils.DeepLogWrite($"WaveformViewModel: Cannot load waveform for slot {slotIndex} - file not found: {filePath}");
            return;
        }

        // Failures from recolouring, opening or marker placement are caught and only logged.
        // Callers get no signal, and any steps that ran before the exception stay in effect.
        try
        {
            // Set waveform color to slot color before opening
            WaveformEngine.Instance.SetColorFromSlot(slotColor);

            // Open the file WITHOUT auto-placing trigger (we'll decide below)
            WaveformEngine.Instance.OpenFile(filePath, false, false, elvezoOptions.Instance.WaveformOption.IsAutoGainWavefrom, true);
            // The range check runs after the file opens and uses the current _rangeStart and
            // _rangeEnd. For example, start 1000 with end 500 counts as no range, and start -1
            // counts as no range whatever the end is.
            bool isYellowRangeSet = _rangeStart >= 0 && _rangeEnd > _rangeStart;

            // The first branch runs only when neither a trigger nor a range exists. It shows the
            // trigger at a fixed left margin and resets the player's pause position to 0. An
            // existing trigger or range is left untouched, and the other two branches only log.
            if (!mrkTriggerVisible && !isYellowRangeSet)
            {
                // Mark trigger at beginning ONLY if it's not already visible AND no yellow range
                // This preserves user-selected trigger positions
                mrkTriggerVisible = true;
                // Setting mrkTriggerVisible first and then its margin means bindings see the
                // marker appear and then move to this position.
                mrkTriggerMargin = new Thickness(-11.75, 0, 0, 0);
                SoundPlayer.Instance._PausePos = 0;
                Utils.DeepLogWrite($"WaveformViewModel: Auto-placed trigger marker at position 0 for slot {slotIndex}");
            }
            else if (isYellowRangeSet)
            {
                Utils.DeepLogWrite($"WaveformViewModel: Yellow range exists, skipping auto-trigger placement for slot {slotIndex}");
            }
            else
            {
                Utils.DeepLogWrite($"WaveformViewModel: Trigger marker already visible (user-placed), keeping current position for slot {slotIndex}");
            }

            Utils.DeepLogWrite($"WaveformViewModel: Loaded waveform for sampler slot {slotIndex}: {System.IO.Path.GetFileName(filePath)}");
        }
        catch (Exception ex)
        {
            Utils.DeepLogWrite($"WaveformViewModel: Error loading waveform for slot {slotIndex}: {ex.Message}");
        }
    }
    /// <summary>
    /// Before storing the new value, this sets bShowExtractChans to true only when stack extract is
    /// being enabled and the channel buttons are shown. The if/else is equivalent to value
    /// &amp;&amp; bShowExtractChanBtns.
    /// </summary>
    public bool IsStackExtract
    {
        get => _IsStackExtract;
        set
        {
            if(value) //Если активирован CustomStack Extract
            {
                if(bShowExtractChanBtns)
                    bShowExtractChans = true;
                else
                    bShowExtractChans = false;
            }
            else
                bShowExtractChans = false;  

            SetProperty(ref _IsStackExtract, value);
        }
    }

    /// <summary>
    /// Hiding the channel buttons also hides the extracted-channel list. Showing them does not
    /// restore the list; that only happens the next time IsStackExtract is set to true.
    /// </summary>
    public bool bShowExtractChanBtns
    {
        get => _bShowExtractChanBtns;
        set
        {
            if(!value)
                bShowExtractChans = false;

            SetProperty(ref _bShowExtractChanBtns, value);
        }
    }

    public bool bShowSaveBtns
    {
        get => _bShowSaveBtns;
        set
        {
            SetProperty(ref _bShowSaveBtns, value);
        }
    }

    /// <summary>
    /// Visibility of the cloud progress bar, whose width is held in _RectCloudProgressWidth.
    /// </summary>
    public bool IsRectCloudProgressVisible
    {
        get => _IsRectCloudProgressVisible;
        set
        {
            SetProperty(ref _IsRectCloudProgressVisible, value);
        }
    }
    #endregion
}

/*
 * Holds the state behind the waveform editor tool. It has pointer and drag flags for the markers,
 * bindable margins, sizes and visibility flags for the overlays the view draws, and commands and
 * delegates that link the view's pointer, key and menu events to this view model. Several setters
 * push their new value straight into other singletons (MarkersViewModel, MainWindowViewModel,
 * QAPViewModel), so setting a property here can change other panels. The round-robin highlight
 * turns byte offsets into pixel positions. The two colour methods switch the waveform engine's
 * palette, then copy its colours into the canvas on the UI thread.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using elvezo.Model.Enum;
using elvezo.Models.Tools;
using elvezo.Services;
using elvezo.WPFSoundVisualizationLib;
using Dock.Model.Mvvm.Controls;
using FluentAvalonia.UI.Controls;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Windows.Input;

#pragma warning disable CA1416

namespace elvezo.ViewModels.Tools;

public partial class WaveformViewModel : Tool
{
    /// <summary>
    /// A single shared static reference. Other code reaches this view model through the class name,
    /// so it must point at the live instance before those reads happen.
    /// </summary>
    public static WaveformViewModel Instance;
    public int clkDown = 0;
    public int clkDownTemp = 0;
    public bool mouseDown = false;
    public bool mrkInOutBetweenDown = false;
    public Point mrkInOutBetweenDownPos;
    public bool mrkInMouseDown = false;
    public bool mrkInOutAltDown = false;
    public bool mrkOutMouseDown = false;
    public bool mrkInYellowMouseDown = false;
    public bool mrkOutYellowMouseDown = false;
    public bool mrkTriggerMouseDown = false;
    public bool mrkSyncMouseDown = false;
    public double syncClkDownPos = 0;
    public double mrkCueClkDownPos = 0;
    public double mrkBarDownPos = 0;
    public double mrkBtnDownPos = 0;
    public bool mrkLoopInMouseDown = false;
    public bool mrkLoopOutMouseDown = false;
    public bool mrkLoopInOutAltDown = false;
    /// <summary>
    /// Pointer position kept when a press starts, so later move and release handling can measure
    /// the drag from it.
    /// </summary>
    public Point mouseDownPos = new Point();
    private bool _IsVisibleDragButton;
    /// <summary>
    /// SetProperty stores the value and raises the change notification the bound drag-and-drop
    /// button uses to show or hide itself.
    /// </summary>
    public bool IsVisibleDragButton { get => _IsVisibleDragButton; set => SetProperty(ref _IsVisibleDragButton, value); }
    public bool _zoomedForWwise = false;
    public DragDropButtonPlace DragDropButtonPlace { get => _DragDropButtonPlace; set => SetProperty(ref _DragDropButtonPlace, value); }
    public VerticalAlignment CenterDnDVerticalAlignment { get => _CenterDnDVerticalAlignment; set => SetProperty(ref _CenterDnDVerticalAlignment, value); }
    public CornerRadius CenterDnDCornerRadius { get => _CenterDnDCornerRadius; set => SetProperty(ref _CenterDnDCornerRadius, value); }
    public double CenterDnDWidth { get => _CenterDnDWidth; set => SetProperty(ref _CenterDnDWidth, value); }
    public double CenterDnDMaxWidth { get => _CenterDnDMaxWidth; set => SetProperty(ref _CenterDnDMaxWidth, value); }
    public Thickness CenterDnDMargin { get => _CenterDnDMargin; set => SetProperty(ref _CenterDnDMargin, value); }
    public Thickness CenterDnDMarginOver { get => _CenterDnDMarginOver; set => SetProperty(ref _CenterDnDMarginOver, value); }
    public bool zoomed = false;
    /// <summary>
    /// The naming is inverted: the public field zoomed holds the value and this property is the
    /// writer with side effects. Only assignments through _zoomed update the other view models;
    /// writing the zoomed field directly skips them. The side effects run on every set, even if the
    /// value does not change.
    /// </summary>
    public bool _zoomed
    {
        get => zoomed;
        set
        {
            SetProperty(ref zoomed, value);
            // Zooming in always allows adding a region and hides the trigger marker. Zooming out
            // leaves add-region enabled only while the yellow in marker is visible. The
            // mrkInYellowVisible setter applies the mirror rule, so the two flags together decide
            // IsAddRegionActive.
            if (value)
            {
                MarkersViewModel.Instance.IsAddRegionActive = true;
                mrkTriggerVisible = false;
            }
            else
                MarkersViewModel.Instance.IsAddRegionActive = mrkInYellowVisible;
            // MainWindowViewModel's tag model copies the zoom state on every assignment, so the
            // two cannot drift apart through this setter.
            MainWindowViewModel.Instance.TagModel.isZoomed = value;
        }
    }
    public int clkUpOld = 0;
    public int clkDownOld = 0;
    public bool _isRegionPresent = false;
    public bool _isMarkerInPresent;
    public bool _isSyncPresent = false;
    public bool _isTriggerPresent = false;
    public Point startDragPoint = new Point();
    public Point startNodeTreePoint = new Point();
    public Point startWaveDragPoint = new Point();
    public bool stopSaveThread = false;
    public long streamLength = 0;
    bool cancelBuildAllWaveForms = false;
    public double channelLen;
    public int clkDownRemember;
    int clkUp;
    public int clkUpRemember;
    public bool IsDragging = false;
    public bool IsEditedFileSaved = false;
    bool isEnterHitFromSearchBox = false;
    private bool _IsExtracted;
    /// <summary>
    /// While a channel is extracted, the mash button is always disabled. When extraction ends, it
    /// is re-enabled only if force-reference is off. For example, IsExtracted = false with
    /// IsForceReference = true still leaves IsMashBtnActive false.
    /// </summary>
    public bool IsExtracted
    {
        get => _IsExtracted;
        set
        {
            SetProperty(ref _IsExtracted, value);
            if (value)
            {
                QAPViewModel.Instance.IsMashBtnActive = false;
            }
            else
            {
                if (!InfoStripViewModel.Instance.IsForceReference)
                    QAPViewModel.Instance.IsMashBtnActive = true;
                else
                    QAPViewModel.Instance.IsMashBtnActive = false;
            }
        }
    }
    private bool _IsMerged;
    /// <summary>
    /// Merging forces the main window's edited flag on. Clearing it recomputes the flag from
    /// IsReversed or bIsEdited instead of just setting false. A file that was reversed or otherwise
    /// edited therefore stays marked as edited after un-merging.
    /// </summary>
    public bool IsMerged
    {
        get => _IsMerged;
        set
        {
            SetProperty(ref _IsMerged, value);
            if (value)
                MainWindowViewModel.Instance.IsEditedWF = true;
            else
                MainWindowViewModel.Instance.IsEditedWF = MainWindowViewModel.Instance.IsReversed || MainWindowViewModel.Instance.bIsEdited;
        }
    }
    public bool bMergeForDrawing = false;
    public int iExtractedChan = 0;
    public int stackExtractWaveCnt = 0;
    bool IsForceShowAllRecords = false;

    public bool isFromImportWindow;
    public bool isItMashAndReplace = false;
    public bool bPreventPlayingUntilDraw=false;
    public bool bRegionPresent = false;
    public bool bRegionRemember = false;
    public bool bRegistered = false;
    public bool bRemember = false;
    public bool bRemoveMarker = false;
    public long _frameEnd;
    public long _frameStart;
    public bool bShowWaveTemp = false;
    public System.Timers.Timer guardMakeWaveUpTimer;
    public System.Timers.Timer guardMakeWaveWheelTimer;
    public int zoomLevel;
    public bool m_runningDrawPlayHead = false;
    public int scrollNum = 0;
    /// <summary>
    /// Get-only commands that take the raw Avalonia pointer and key event arguments, so each
    /// handler gets the full event, including position and modifiers.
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
    public ICommand mnuSum2Mono_Click { get; }
    public ICommand mnuTrimFileDestructively_Click { get; }
    public ICommand mnuReverseFile_Click { get; }
    public ICommand mnuRebuildWaveform_Click { get; }
    public ICommand mnuBuildAllWaveform_Click { get; }
    public ICommand mnuDelSelectedRegion_Click { get; }
    public ICommand GrdWaveform_MenuOpened { get; }
    /// <summary>
    /// Delegates the view fills in so this view model can read pointer positions and the grid's
    /// size without holding the controls. They are null until assigned, so callers must check
    /// before invoking; mrkInYellowVisible checks GetGrdWaveformWidth this way.
    /// </summary>
    public Func<PointerEventArgs, Point> GetMousePosition { get; set; }
    public Func<double> GetGrdWaveformWidth { get; set; }
    public Func<double> GetGrdWaveformHeight { get; set; }
    /// <summary>
    /// Marker-control callbacks also start as null. Anything that invokes them directly, without a
    /// null check, will throw if the view has not set them.
    /// </summary>
    public Func<int, bool> RemoveMarker { get; set; } = null;
    public Func<List<string>, bool> SetMarkerText { get; set; } = null;
    public Func<List<string>, bool> SetMarkerPosition { get; set; } = null;
    public Func<bool> ClearMarkerControls { get; set; } = null;
    public Func<List<double>, bool> MoveMarkerControl { get; set; } = null;
    public Func<int, List<double>> GetMarkerInfo { get; set; } = null;
    public ReactiveCommand<int, Unit> ExtractChannelClick { get; }
    public ReactiveCommand<int, Unit> RemoveChannelClick { get; }
    public ReactiveCommand<int, Unit> EditButtonsClick { get; }
    public ReactiveCommand<int, Unit> SaveButtonsClick { get; }
    public ICommand GoToWaveformOptionsCommand { get; }
    public string WaveformLabel { get => _WaveformLabel; set => SetProperty(ref _WaveformLabel, value); }
    public string RegionLengthLabel { get => _RegionLengthLabel; set => SetProperty(ref _RegionLengthLabel, value); }
    public Thickness RegionLengthMargin { get => _RegionLengthMargin; set => SetProperty(ref _RegionLengthMargin, value); }
    private bool _RegionLengthLabelVisible;
    public bool RegionLengthLabelVisible { get => _RegionLengthLabelVisible; set => SetProperty(ref _RegionLengthLabelVisible, value); }
    private double _SelectionHighlightLeft;
    public double SelectionHighlightLeft { get => _SelectionHighlightLeft; set => SetProperty(ref _SelectionHighlightLeft, value); }
    private double _SelectionHighlightTop;
    public double SelectionHighlightTop { get => _SelectionHighlightTop; set => SetProperty(ref _SelectionHighlightTop, value); }
    private double _SelectionBoxLeft;
    public double SelectionBoxLeft { get => _SelectionBoxLeft; set => SetProperty(ref _SelectionBoxLeft, value); }
    private double _SelectionBoxTop;
    public double SelectionBoxTop { get => _SelectionBoxTop; set => SetProperty(ref _SelectionBoxTop, value); }
    private double _SelectionRangeLeft;
    public double SelectionRangeLeft { get => _SelectionRangeLeft; set => SetProperty(ref _SelectionRangeLeft, value); }
    private double _SelectionRangeTop;
    public double SelectionRangeTop { get => _SelectionRangeTop; set => SetProperty(ref _SelectionRangeTop, value); }

    /// <summary>
    /// A plain wrapper over __rangeStart with no change notification. Bindings on _rangeStart and
    /// _rangeEnd are not refreshed when these change.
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
    public string SearchTimeInfo { get => _SearchTimeInfo; set => SetProperty(ref _SearchTimeInfo, value); }

    public string WaveformInfo { get => _WaveformInfo; set => SetProperty(ref _WaveformInfo, value); }

    public float grdWFOpacity { get => _grdWFOpacity; set => SetProperty(ref _grdWFOpacity, value); }
    private bool _bShowWaveformInfo;
    public bool bShowWaveformInfo { get => _bShowWaveformInfo; set => SetProperty(ref _bShowWaveformInfo, value); }
    public Thickness mrkPlayHeadMargin { get => _mrkPlayHeadMargin; set => SetProperty(ref _mrkPlayHeadMargin, value); }
    public Thickness mrkInYellowMargin { get => _mrkInYellowMargin; set => SetProperty(ref _mrkInYellowMargin, value); }
    public Thickness mrkOutYellowMargin { get => _mrkOutYellowMargin; set => SetProperty(ref _mrkOutYellowMargin, value); }
    public Thickness mrkStartMargin { get => _mrkStartMargin; set => SetProperty(ref _mrkStartMargin, value); }
    public Thickness mrkEndMargin { get => _mrkEndMargin; set => SetProperty(ref _mrkEndMargin, value); }
    public Thickness mrkInMargin { get => _mrkInMargin; set => SetProperty(ref _mrkInMargin, value); }
    public Thickness mrkOutMargin { get => _mrkOutMargin; set => SetProperty(ref _mrkOutMargin, value); }
    /// <summary>
    /// Besides its own notification, this also raises the change for mrkTrigDeleteMargin. That
    /// property is computed from _mrkTriggerMargin and has no setter, so without this the delete
    /// button would stay at its old position when the trigger moves.
    /// </summary>
    public Thickness mrkTriggerMargin { get => _mrkTriggerMargin; set
        {
            SetProperty(ref _mrkTriggerMargin, value);
            OnPropertyChanged(nameof(mrkTrigDeleteMargin));
        }
    }
    public Thickness selectionBoxMargin { get => _selectionBoxMargin; set => SetProperty(ref _selectionBoxMargin, value); }
    public Thickness selectionHighlightMargin { get => _selectionHighlightMargin; set => SetProperty(ref _selectionHighlightMargin, value); }
    public Thickness selectionRangeMargin { get => _selectionRangeMargin; set => SetProperty(ref _selectionRangeMargin, value); }
    private bool _mrkInYellowVisible;
    /// <summary>
    /// Works together with _zoomed. Showing the yellow in marker enables add-region and hides the
    /// trigger marker. Hiding it keeps add-region enabled only while zoomed. On hide, it also
    /// re-centres the drag-and-drop target.
    /// </summary>
    public bool mrkInYellowVisible
    {
        get => _mrkInYellowVisible;
        set
        {
            SetProperty(ref _mrkInYellowVisible, value);
            if (value)
            {
                MarkersViewModel.Instance.IsAddRegionActive = true;
                mrkTriggerVisible = false;
            }
            else
            {
                MarkersViewModel.Instance.IsAddRegionActive = _zoomed;
            }
            // The re-centring runs only on hide, only once the view has supplied the width
            // delegate, and only for widths below 100000. Otherwise the drop target keeps its
            // current layout.
            if(!value && GetGrdWaveformWidth != null)
            {
                if(GetGrdWaveformWidth.Invoke() < 100000)
                {
                    //when drop region take its place for new region center
                    CenterDnDWidth = 60;
                    CenterDnDMaxWidth = GetGrdWaveformWidth.Invoke();
                    // Centres a 60-wide target by moving its left edge back by half its width. For
                    // example, a grid width of 800 gives a left margin of 800 / 2 − 60 / 2 = 370.
                    // The width delegate is called once for each value it feeds, so all three read
                    // the size at that moment.
                    CenterDnDMargin = new Thickness(GetGrdWaveformWidth.Invoke() / 2 - CenterDnDWidth / 2, 0, 0, 0);
                    CenterDnDMarginOver = new Thickness(0, 0, 0, 0);
                }
            }
        }
    }
    private bool _mrkOutYellowVisible;
    public bool mrkOutYellowVisible { get => _mrkOutYellowVisible; set => SetProperty(ref _mrkOutYellowVisible, value); }
    private bool _mrkInVisible;
    public bool mrkInVisible { get => _mrkInVisible; set => SetProperty(ref _mrkInVisible, value); }
    private bool _mrkOutVisible;
    public bool mrkOutVisible { get => _mrkOutVisible; set => SetProperty(ref _mrkOutVisible, value); }
    private bool _mrkTriggerVisible;
    public bool mrkTriggerVisible { get => _mrkTriggerVisible; set => SetProperty(ref _mrkTriggerVisible, value); }
    /// <summary>
    /// Computed on each read: 20 to the right of the trigger marker's left margin, 2 down from the
    /// top. For example, a trigger Left of 150 puts the delete button at Left 170.
    /// </summary>
    public Thickness mrkTrigDeleteMargin { get => new Thickness(_mrkTriggerMargin.Left + 20, 2, 0, 0); }
    private bool _rrHighlightVisible;
    public bool RRHighlightVisible { get => _rrHighlightVisible; set => SetProperty(ref _rrHighlightVisible, value); }
    public Thickness RRHighlightMargin { get => _rrHighlightMargin; set => SetProperty(ref _rrHighlightMargin, value); }
    private double _rrHighlightWidth;
    public double RRHighlightWidth { get => _rrHighlightWidth; set => SetProperty(ref _rrHighlightWidth, value); }

    /// <summary>
    /// Maps a byte range in a file of totalBytes onto the timeline's pixel width, in proportion.
    /// For example, start 25000, end 50000, total 100000 and width 800 give fractions 0.25 and 0.5,
    /// so left 200 and width 200. The highlight is hidden instead of drawn when totalBytes is zero
    /// or negative, which also prevents division by zero.
    /// </summary>
    public void HighlightRoundRobinRegion(long startBytes, long endBytes, long totalBytes)
    {
        if (totalBytes <= 0)
        {
            RRHighlightVisible = false;
            return;
        }
        // With no timeline instance, the width falls back to 0 and the highlight is hidden.
        // Avalonia reports NaN for a Width that was never set, so NaN is treated the same as no
        // width.
        double editorWidth = WaveformTimeline.Instance?.Width ?? 0;
        if (double.IsNaN(editorWidth) || editorWidth <= 0)
        {
            RRHighlightVisible = false;
            return;
        }
        double startFraction = (double)startBytes / totalBytes;
        double endFraction = (double)endBytes / totalBytes;
        double left = startFraction * editorWidth;
        double width = (endFraction - startFraction) * editorWidth;
        RRHighlightMargin = new Thickness(left, 0, 0, 0);
        // The width is clamped to at least 2 pixels, so an empty or very short range is still
        // visible. A range whose end is before its start also gets the 2-pixel width at the start
        // position instead of a negative width.
        RRHighlightWidth = Math.Max(width, 2);
        RRHighlightVisible = true;
    }

    public void HideRoundRobinHighlight()
    {
        RRHighlightVisible = false;
    }

    /// <summary>
    /// Hides the trigger marker and resets the player's pause position to 0. If a sampler exists,
    /// it then brings the sampler in line with the markers: first the region boundaries, then the
    /// variations reloaded from the markers, and last the round-robin label.
    /// </summary>
    public void RemoveTrigMarker()
    {
        mrkTriggerVisible = false;
        SoundPlayer.Instance._PausePos = 0;

        // Sync engine with the editor marker removal
        var sampler = SamplerService.Instance;
        if (sampler != null)
        {
            sampler.UpdateRegionBoundaries();
            sampler.LoadVariationsFromMarkers();

            // The info strip's round-robin text changes only when the current slot exists and has
            // round-robin active. Otherwise the label keeps its previous text.
            var regionSlot = sampler.GetSlot(sampler.CurrentSlotIndex);
            if (regionSlot != null && regionSlot.IsRoundRobinActive)
            {
                var info = InfoStripViewModel.Instance;
                if (info != null)
                    info.RoundRobinDisplayText = regionSlot.VariationDisplayText;
            }
        }
    }
    private bool _mrkMidiPlayheadVisible;
    public bool mrkMidiPlayheadVisible { get => _mrkMidiPlayheadVisible; set => SetProperty(ref _mrkMidiPlayheadVisible, value); }
    public Thickness mrkMidiPlayheadMargin { get => _mrkMidiPlayheadMargin; set => SetProperty(ref _mrkMidiPlayheadMargin, value); }
    public double mrkMidiPlayheadHeight { get => _mrkMidiPlayheadHeight; set => SetProperty(ref _mrkMidiPlayheadHeight, value); }
    public IBrush mrkMidiPlayheadColor { get => _mrkMidiPlayheadColor; set => SetProperty(ref _mrkMidiPlayheadColor, value); }

    /// <summary>
    /// Computed on each read, with no backing field or setter. It is false while
    /// MarkersViewModel.Instance is null, so it can be read before that exists. Bindings see a new
    /// value only when a change for this name is raised.
    /// </summary>
    public bool mrkSyncVisible { get => MarkersViewModel.Instance==null? false : (!IsHideMarkers && MarkersViewModel.Instance.IsSyncExist); }
    private bool _selectionBoxVisible;
    public bool selectionBoxVisible { get => _selectionBoxVisible; set => SetProperty(ref _selectionBoxVisible, value); }
    private bool _selectionHighlightVisible;
    public bool selectionHighlightVisible { get => _selectionHighlightVisible; set => SetProperty(ref _selectionHighlightVisible, value); }
    private bool _selectionRangeVisible;
    public bool selectionRangeVisible { get => _selectionRangeVisible; set => SetProperty(ref _selectionRangeVisible, value); }
    private bool _mrkPlayHeadVisible;
    public bool mrkPlayHeadVisible { get => _mrkPlayHeadVisible; set => SetProperty(ref _mrkPlayHeadVisible, value); }
    private bool _IsmrkStartVisible;
    public bool IsmrkStartVisible { get => _IsmrkStartVisible; set => SetProperty(ref _IsmrkStartVisible, value); }
    private bool _IsmrkEndVisible;
    public bool IsmrkEndVisible { get => _IsmrkEndVisible; set => SetProperty(ref _IsmrkEndVisible, value); }
    public double selectionRangeOpacity { get => _selectionRangeOpacity; set => SetProperty(ref _selectionRangeOpacity, value); }
    public double selectionBoxWidth { get => _selectionBoxWidth; set => SetProperty(ref _selectionBoxWidth, value); }
    public double selectionBoxHeight { get => _selectionBoxHeight; set => SetProperty(ref _selectionBoxHeight, value); }
    public double selectionHighlightWidth { get => _selectionHighlightWidth; set => SetProperty(ref _selectionHighlightWidth, value); }
    public double selectionHighlightHeight { get => _selectionHighlightHeight; set => SetProperty(ref _selectionHighlightHeight, value); }
    public double selectionRangeWidth { get => _selectionRangeWidth; set => SetProperty(ref _selectionRangeWidth, value); }
    public double selectionRangeHeight { get => _selectionRangeHeight; set => SetProperty(ref _selectionRangeHeight, value); }
    public SolidColorBrush selectionHighlightBackground { get => _selectionHighlightBackground; set => SetProperty(ref _selectionHighlightBackground, value); }
    public double selectionHighlightOpacity { get => _selectionHighlightOpacity; set => SetProperty(ref _selectionHighlightOpacity, value); }
    public Avalonia.Input.Cursor grdWaveformCursor { get => _grdWaveformCursor; set => SetProperty(ref _grdWaveformCursor, value); }
    public IBrush PlayHeadColorBrush { get => _PlayHeadColorBrush; set => SetProperty(ref _PlayHeadColorBrush, value); }

    private bool _IsMnuTrimFileActive;
    private bool _IsMnuOverwriteEditActive;
    /// <summary>
    /// Menu items held as direct references so their state can be changed from code, not only
    /// through bindings.
    /// </summary>
    public MenuFlyoutItem ExtraMenu;
    public MenuFlyoutItem DelSelectedRegionMenu;
    public MenuFlyoutItem TrimToSelectionMenu;
    public MenuFlyoutItem SaveFileAsMenu;
    public ToggleMenuFlyoutItem SkipSilenceMenu;
    public ToggleMenuFlyoutItem DisableWaveformZoom;
    public ToggleMenuFlyoutItem HideMarker;
    public ToggleMenuFlyoutItem UseWaveformCaching;
    public ToggleMenuFlyoutItem AutoGainWaveform;
    public ToggleMenuFlyoutItem AutoWrite;
    public MenuFlyoutItem AddMarkerMenu;
    public MenuFlyoutItem ReverseFileMenu;
    private bool _IsRectCloudProgressVisible;
    private double _RectCloudProgressWidth;
    private bool _IsVisibleStrataIcon;
    private bool _IsWaveformVisible;
    private bool _isCloudLoading;
    public bool bCueBtnrPressed = false;
    public bool bBarPressedForDrag = false;
    public bool bPressedForDrag = false;
    public bool bEndPressedForDrag = false;
    public bool bSyncPressed = false;

    private bool _bShowEditBtns;
    private bool _bShowExtractChans;
    private bool _bShowExtractChanBtns;
    private bool _IsStackExtract;
    private bool _bShowSaveBtns;
    private ObservableCollection<ExtractChanButtonModel> _extractChanBtns;
    private ObservableCollection<ExtractChanModel> _extractedChans;
    private ObservableCollection<SaveButtonModel> _saveBtns;
    private ObservableCollection<SaveButtonModel> _editBtns;

    // ── Spectral Analysis ────────────────────────────────────────────
    private elvezo.Services.BassSpectralBridge _spectralBridge;
    private elvezo.Services.FullAnalysisResult _currentAnalysis;
    private string _lastAnalyzedPath;

    /// <summary>
    /// Flags for which analysis overlays are turned on, one for each measure.
    /// </summary>
    private bool _showCentroid;
    private bool _showBands;
    private bool _showOnsets;
    private bool _showPeakFreq;
    private bool _showCrest;
    private bool _showLoudness;
    private bool _showFlatness;
    private bool _showRolloff;
    private bool _showZCR;
    private bool _showSpectrogram;
    private bool _showRealtimeFFT;
    /// <summary>
    /// Marked volatile so a write on one thread is seen by reads on another without locking. A
    /// check followed by a set is still not atomic.
    /// </summary>
    private volatile bool _spectrogramGenerating;
    /// <summary>
    /// Token source for cancelling spectrogram generation.
    /// </summary>
    private System.Threading.CancellationTokenSource _spectrogramCts;

    /// <summary>
    /// Switches the engine's palette to "Mauve" on the calling thread, then queues the canvas
    /// update on the UI thread. The four colours are read from MyWaveForm.Instance when that
    /// callback runs, after SetColor has returned. InvalidateVisual makes the canvas redraw with
    /// them. InvokeAsync is not awaited, so the method returns before the canvas changes. If there
    /// is no timeline or canvas, only the engine palette changes.
    /// </summary>
    public void SetSamplerWaveformColors()
    {
        WaveformEngine.Instance.SetColor("Mauve");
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
    /// Same steps as SetSamplerWaveformColors, but with the "Normal" palette. The two methods
    /// differ only in the palette name passed to SetColor.
    /// </summary>
    public void SetDefaultWaveformColors()
    {
        WaveformEngine.Instance.SetColor("Normal");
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
}

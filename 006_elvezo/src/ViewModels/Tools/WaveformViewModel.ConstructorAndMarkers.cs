/*
 * Builds the waveform tool's view model and handles the start of mouse work on the waveform grid.
 * The constructor sets zoom, byte-range, marker and time fields to -1 so later code can tell an
 * unset value, gives the selection and marker visuals default layout values, and registers the
 * object as Instance. It then wraps each pointer, key and menu handler in a ReactiveCommand, hands
 * five of them to the main menu, lays out the channel button panels from the ExtractButtons
 * option, and builds the context menu. A left press goes from OnGrdWaveform_MouseLeftButtonDown to
 * DoMouseLeftButtonDown, which starts drag-and-drop, starts dragging the in/out range, or clears
 * the old selection and starts a new one. Marker drags turn pixel positions into seconds with
 * PositionToSecond and write them to MarkersViewModel, and ResizeMarkerText shortens marker labels
 * so each fits before the next marker.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using elvezo;
using elvezo.Helper;
using elvezo.MenuBinding;
using elvezo.Models;
using elvezo.Model.Enum;
using elvezo.Models.Options;
using elvezo.Models.Tools;
using elvezo.Services;
using elvezo.ViewModels.Documents;
using elvezo.Views.Documents;
using elvezo.Views.Options;
using elvezo.WPFSoundVisualizationLib;
using Dock.Model.Mvvm.Controls;
using FluentAvalonia.UI.Controls;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using SharpHook;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq.Expressions;
using System.Numerics;
using System.Reactive;
using System.Runtime.InteropServices.JavaScript;
using System.Threading;
using System.Timers;
using System.Windows.Input;
using Timer = System.Timers.Timer;

namespace elvezo.ViewModels.Tools;

public partial class WaveformViewModel : Tool
{
    /// <summary>
    /// Height of the timeline strip in pixels. SetRegionLengthLabel uses it to place the length
    /// label below the strip when the panels are at the top, while DoMouseLeftButtonDown writes the
    /// same 25 as a literal.
    /// </summary>
    public int timelineBarHeight = 25;

    public int extractPanelHeight = 22;

    public int _zoomStartForWwise = -1;

    public int _zoomEndForWwise = -1;

    private DragDropButtonPlace _DragDropButtonPlace;

    private VerticalAlignment _CenterDnDVerticalAlignment;

    private CornerRadius _CenterDnDCornerRadius;

    private double _CenterDnDWidth;

    private double _CenterDnDMaxWidth;

    private Thickness _CenterDnDMargin;

    private Thickness _CenterDnDMarginOver;

    /// <summary>
    /// Zoom bounds. The constructor sets these and their Temp, Old, Bytes and Sec versions to -1,
    /// which marks a range that has not been set.
    /// </summary>
    public int _zoomStart;

    public int _zoomEnd;

    public int _zoomStartTemp;

    public int _zoomEndTemp;

    public int _zoomStartOld;

    public int _zoomEndOld;

    public long _zoomStartBytes;

    public long _zoomEndBytes;

    public long _zoomStartBytesOld;

    public long _zoomEndBytesOld;

    public long _zoomStartBytesForRev;

    public long _zoomEndBytesForRev;

    public long _zoomStartBytesForYellowMarker;

    public long _zoomEndBytesForYellowMarker;

    /// <summary>
    /// When the view is zoomed, PositionToSecond maps the grid width onto the span from
    /// _zoomStartSec to _zoomEndSec instead of the whole channel length.
    /// </summary>
    public double _zoomStartSec;

    public double _zoomEndSec;

    public long _pausePosOld;

    public string strCSQLVersion;

    public string strTempExtractedFile;

    public string strTempReversedFile;

    public List<string> calculatedColumns;

    private bool? chkVSTEnableValueTemp;

    private long __rangeStart;

    private long __rangeEnd;

    public bool isDetailEditable;

    /// <summary>
    /// Jagged array holding 16 rows. Each row stays null until a channel's samples are stored in
    /// it.
    /// </summary>
    public short[][] extractedWave;

    public string MashAndReplaceSourceFile;

    public double mrkEndTime;

    public double mrkEndTimeSec;

    public double mrkStartTimeSec;

    /// <summary>
    /// Horizontal offset between the out range marker's left margin and the point used in hit tests
    /// and label centring. It is 17 by default, so a range marker at 100 counts as starting at 117.
    /// </summary>
    public double mrkOutYellowMarginOffset;

    public List<int> zoomList;

    public List<int> zoomListTemp;

    public List<double> delRgnList;

    public List<List<double>> revisionList;

    public List<long> frameLengthList;

    public List<List<MarkerClass.MarkerStruct>> markerHistoryList;

    public List<long> syncPointList;

    private float WFGain;

    private string _WaveformLabel;

    private string _RegionLengthLabel;

    private Thickness _RegionLengthMargin;

    private string _SearchTimeInfo;

    private string _WaveformInfo;

    public float _grdWFOpacity;

    private Thickness _mrkPlayHeadMargin;

    private Thickness _mrkInYellowMargin;

    private Thickness _mrkOutYellowMargin;

    private Thickness _mrkStartMargin;

    private Thickness _mrkEndMargin;

    private Thickness _mrkInMargin;

    private Thickness _mrkOutMargin;

    private Thickness _mrkTriggerMargin;

    private Thickness _selectionBoxMargin;

    private Thickness _selectionHighlightMargin;

    private Thickness _selectionRangeMargin;

    private Thickness _rrHighlightMargin;

    private Thickness _mrkMidiPlayheadMargin;

    private double _mrkMidiPlayheadHeight;

    private IBrush _mrkMidiPlayheadColor;

    private double _selectionRangeOpacity;

    private double _selectionBoxWidth;

    private double _selectionBoxHeight;

    private double _selectionHighlightWidth;

    private double _selectionHighlightHeight;

    private double _selectionRangeWidth;

    private double _selectionRangeHeight;

    private SolidColorBrush _selectionHighlightBackground;

    private double _selectionHighlightOpacity;

    private Cursor _grdWaveformCursor;

    public string grdWaveformCursorType;

    private IBrush _PlayHeadColorBrush;

    private string _cloudLoadingText;

    private VerticalAlignment _extractChanBtnPanelAlignment;

    private Thickness _extractChanBtnPanelMargin;

    private Thickness _saveBtnPanelMargin;

    private Thickness _editBtnPanelMargin;

    private int _extractChanBtnPanelHeight;

    private WaveformOption _WaveformOption;

    private bool _IsMnuEditVisible;

    private bool _IsMnuAddMarkerVisible;

    private string _TxtOverwriteBtn;

    /// <summary>
    /// MoveMarkers does nothing unless this is at least -1, so the default of -2 means no marker is
    /// being dragged.
    /// </summary>
    public int movingMarkerId = -2;

    /// <summary>
    /// Marker position when a drag starts. MoveMarkers adds the pointer's movement since the press
    /// to it, so the marker does not jump to the cursor.
    /// </summary>
    public double originMarkerPos;

    private ObservableCollection<MenuFlyoutItemBase> _ContextMenu;

    private byte _realtimeFFTOpacity;

    public WaveformViewModel()
    {
        // The stored bar index is cast straight to the enum, so the option's index order must
        // match the enum's declared values.
        _DragDropButtonPlace = (DragDropButtonPlace)elvezoOptions.Instance.WaveformOption.SelectedDnDBarIdx;
        _CenterDnDVerticalAlignment = VerticalAlignment.Bottom;
        _CenterDnDCornerRadius = new CornerRadius(4.0, 4.0, 0.0, 0.0);
        _CenterDnDWidth = 60.0;
        _CenterDnDMaxWidth = 60.0;
        _CenterDnDMargin = new Thickness(0.0, 0.0, 0.0, 0.0);
        _CenterDnDMarginOver = new Thickness(0.0, 0.0, 0.0, 0.0);
        // The -1 values mean "no zoom range yet". Code that reads them has to check for -1 before
        // using them as positions.
        _zoomStart = -1;
        _zoomEnd = -1;
        _zoomStartTemp = -1;
        _zoomEndTemp = -1;
        _zoomStartOld = -1;
        _zoomEndOld = -1;
        _zoomStartBytes = -1L;
        _zoomEndBytes = -1L;
        _zoomStartBytesOld = -1L;
        _zoomEndBytesOld = -1L;
        _zoomStartBytesForRev = -1L;
        _zoomEndBytesForRev = -1L;
        _zoomStartBytesForYellowMarker = -1L;
        _zoomEndBytesForYellowMarker = -1L;
        _zoomStartSec = -1.0;
        _zoomEndSec = -1.0;
        _pausePosOld = -1L;
        strCSQLVersion = "";
        strTempExtractedFile = "";
        strTempReversedFile = "";
        calculatedColumns = new List<string> { "colorcode", "isdimmed" };
        chkVSTEnableValueTemp = false;
        __rangeStart = -1L;
        __rangeEnd = -1L;
        isDetailEditable = true;
        extractedWave = new short[16][];
        MashAndReplaceSourceFile = "";
        mrkEndTime = -1.0;
        mrkEndTimeSec = -1.0;
        mrkStartTimeSec = -1.0;
        mrkOutYellowMarginOffset = 17.0;
        zoomList = new List<int>();
        zoomListTemp = new List<int>();
        delRgnList = new List<double>();
        revisionList = new List<List<double>>();
        frameLengthList = new List<long>();
        markerHistoryList = new List<List<MarkerClass.MarkerStruct>>();
        syncPointList = new List<long>();
        WFGain = 1f;
        _WaveformLabel = "Ready to Search";
        _RegionLengthLabel = "";
        _RegionLengthMargin = new Thickness(0.0, 0.0, 0.0, 0.0);
        _SearchTimeInfo = "";
        _WaveformInfo = "";
        _grdWFOpacity = 1f;
        // These starting margins are only placeholders until markers are placed. A left margin of
        // -100 puts the start, end and trigger markers to the left of the grid's origin.
        _mrkPlayHeadMargin = new Thickness(361.5, 0.0, 0.0, 0.544);
        _mrkInYellowMargin = new Thickness(360.0, -0.019, 0.0, 0.019);
        _mrkOutYellowMargin = new Thickness(370.722, 0.335, 0.0, -0.335);
        _mrkStartMargin = new Thickness(-100.0, 0.0, 0.0, 0.0);
        _mrkEndMargin = new Thickness(-100.0, 0.0, 0.0, 0.0);
        _mrkInMargin = new Thickness(500.0, 0.667, 0.0, -0.667);
        _mrkOutMargin = new Thickness(516.0, 1.0, 0.0, -0.286);
        _mrkTriggerMargin = new Thickness(-100.0, 0.0, 0.0, 0.0);
        _selectionBoxMargin = new Thickness(516.0, 1.0, 0.0, -0.286);
        _selectionHighlightMargin = new Thickness(516.0, 1.0, 0.0, -0.286);
        _selectionRangeMargin = new Thickness(516.0, 1.0, 0.0, -0.286);
        _rrHighlightMargin = new Thickness(0.0);
        _mrkMidiPlayheadMargin = new Thickness(0.0, 0.0, 0.0, 0.0);
        _mrkMidiPlayheadHeight = 100.0;
        _mrkMidiPlayheadColor = new SolidColorBrush(Color.FromArgb(byte.MaxValue, 205, 160, 160), 1.0);
        _selectionRangeOpacity = 1.0;
        _selectionBoxWidth = 1.0;
        _selectionBoxHeight = 1.0;
        _selectionHighlightWidth = 1.0;
        _selectionHighlightHeight = 1.0;
        _selectionRangeWidth = 1.0;
        _selectionRangeHeight = 1.0;
        _selectionHighlightBackground = new SolidColorBrush(Color.FromRgb(118, 87, 141), 1.0);
        _selectionHighlightOpacity = 0.3;
        _grdWaveformCursor = new Cursor(StandardCursorType.Cross);
        grdWaveformCursorType = "Cross";
        _PlayHeadColorBrush = elvezoOptions.Instance.PersonalizeOption.GetMeterColorBrush();
        _cloudLoadingText = "Streaming...";
        _extractChanBtnPanelAlignment = VerticalAlignment.Bottom;
        _extractChanBtnPanelMargin = new Thickness(2.0, 0.0);
        _saveBtnPanelMargin = new Thickness(6.0, 1.0);
        _editBtnPanelMargin = new Thickness(6.0, 1.0);
        _extractChanBtnPanelHeight = 26;
        _WaveformOption = elvezoOptions.Instance.WaveformOption;
        _IsMnuEditVisible = true;
        _IsMnuAddMarkerVisible = true;
        _TxtOverwriteBtn = "";
        originMarkerPos = -1.0;
        _ContextMenu = new ObservableCollection<MenuFlyoutItemBase>();
        _realtimeFFTOpacity = 100;
        // Instance is set before the ExtractButtons block below, because that block writes its
        // layout values through Instance.
        Instance = this;
        grdWaveform_MouseLeftButtonDown = ReactiveCommand.Create(delegate(PointerPressedEventArgs e)
        {
            OnGrdWaveform_MouseLeftButtonDown(e);
        });
        grdWaveform_MouseLeftButtonUp = ReactiveCommand.Create(delegate(PointerReleasedEventArgs e)
        {
            OnGrdWaveform_MouseLeftButtonUp(e);
        });
        grdWaveform_MouseMove = ReactiveCommand.Create(delegate(PointerEventArgs e)
        {
            OnGrdWaveform_MouseMove(e);
        });
        grdWaveform_MouseWheelChanged = ReactiveCommand.Create(delegate(PointerWheelEventArgs e)
        {
            OnGrdWaveform_MouseWheel(e);
        });
        mrkInYellow_MouseLeftButtonDown = ReactiveCommand.Create(delegate(PointerPressedEventArgs e)
        {
            OnMrkInYellow_MouseLeftButtonDown(e);
        });
        mrkOutYellow_MouseLeftButtonDown = ReactiveCommand.Create(delegate(PointerPressedEventArgs e)
        {
            OnMrkOutYellow_MouseLeftButtonDown(e);
        });
        mrkIn_MouseLeftButtonDown = ReactiveCommand.Create(delegate(PointerPressedEventArgs e)
        {
            OnMrkIn_MouseLeftButtonDown(e);
        });
        mrkOut_MouseLeftButtonDown = ReactiveCommand.Create(delegate(PointerPressedEventArgs e)
        {
            OnMrkOut_MouseLeftButtonDown(e);
        });
        mrkTrigger_MouseLeftButtonDown = ReactiveCommand.Create(delegate(PointerPressedEventArgs e)
        {
            OnMrkTrigger_MouseLeftButtonDown(e);
        });
        mrkTrigger_MouseLeftButtonUp = ReactiveCommand.Create(delegate(PointerReleasedEventArgs e)
        {
            OnMrkTrigger_MouseLeftButtonUp(e);
        });
        pointerEnter = ReactiveCommand.Create(delegate(PointerEventArgs e)
        {
            OnPointerEnter(e);
        });
        keyDown = ReactiveCommand.Create(delegate(KeyEventArgs e)
        {
            OnKeyDown(e);
        });
        mnuSum2Mono_Click = ReactiveCommand.Create(delegate
        {
            OnMnuSum2Mono_Click();
        });
        mnuTrimFileDestructively_Click = ReactiveCommand.Create(delegate
        {
            OnMnuTrimFileDestructively_Click();
        });
        mnuReverseFile_Click = ReactiveCommand.Create(delegate
        {
            OnMnuReverseFile_Click();
        });
        mnuRebuildWaveform_Click = ReactiveCommand.Create(delegate
        {
            OnMnuRebuildWaveform_Click();
        });
        mnuBuildAllWaveform_Click = ReactiveCommand.Create(delegate
        {
            OnMnuBuildAllWaveform_Click();
        });
        mnuDelSelectedRegion_Click = ReactiveCommand.Create(delegate
        {
            OnMnuDelSelectedRegion_Click();
        });
        GrdWaveform_MenuOpened = ReactiveCommand.Create(delegate
        {
            OnGrdWaveform_MenuOpened();
        });
        // The main menu actions get the same command objects as the context menu, so both run the
        // same handlers.
        MainMenuService.Instance.Action_Waveform_Rebuild_Waveform.Command = mnuRebuildWaveform_Click;
        MainMenuService.Instance.Action_Waveform_Build_All_Waveforms.Command = mnuBuildAllWaveform_Click;
        MainMenuService.Instance.Action_Waveform_Reverse_File.Command = mnuReverseFile_Click;
        MainMenuService.Instance.Action_Waveform_Sum_To_Mono.Command = mnuSum2Mono_Click;
        MainMenuService.Instance.Action_Waveform_Trim_File_Destructively.Command = mnuTrimFileDestructively_Click;
        ExtractChannelClick = ReactiveCommand.Create(delegate(int idx)
        {
            OnExtractChannelClick(idx);
        });
        RemoveChannelClick = ReactiveCommand.Create(delegate(int idx)
        {
            OnRemoveChannelClick(idx);
        });
        EditButtonsClick = ReactiveCommand.Create(delegate(int idx)
        {
            OnEditButtonsClick(idx);
        });
        SaveButtonsClick = ReactiveCommand.Create(delegate(int idx)
        {
            OnSaveButtonsClick(idx);
        });
        GoToWaveformOptionsCommand = ReactiveCommand.Create(delegate
        {
            OnGotoWaveformOptions();
        });
        OpenReaperProjectCommand = ReactiveCommand.Create(delegate
        {
            OnOpenReaperProject();
        });
        mrkPlayHeadVisible = false;
        mrkInYellowVisible = false;
        mrkOutYellowVisible = false;
        mrkInVisible = false;
        mrkOutVisible = false;
        // clkDown is -1 until a left press records the pointer's X position in it.
        clkDown = -1;
        extractChanBtns = new ObservableCollection<ExtractChanButtonModel>();
        extractedChans = new ObservableCollection<ExtractChanModel>();
        // "Hidden" hides the extract, save and edit panels. "Top" and "Bottom" show the extract
        // panel and move the panels. Any other value shows the extract panel with the default
        // Bottom alignment and margins set above.
        string extractButtons = elvezoOptions.Instance.WaveformOption.ExtractButtons;
        saveBtns = new ObservableCollection<SaveButtonModel>();
        editBtns = new ObservableCollection<SaveButtonModel>();
        if (!extractButtons.Equals("Hidden"))
        {
            Instance.bShowExtractChanBtns = true;
            if (extractButtons.Equals("Top"))
            {
                Instance.extractChanBtnPanelAlignment = VerticalAlignment.Top;
                // In Top mode the panels are pushed down by about 22 to 23 pixels so they sit
                // under the timeline strip and do not cover it.
                Instance.extractChanBtnPanelMargin = new Thickness(2.0, 22.0);
                Instance.saveBtnPanelMargin = new Thickness(0.0, 23.0, 6.0, 0.0);
                Instance.editBtnPanelMargin = new Thickness(6.0, 23.0);
            }
            else if (extractButtons.Equals("Bottom"))
            {
                Instance.extractChanBtnPanelAlignment = VerticalAlignment.Bottom;
                Instance.extractChanBtnPanelMargin = new Thickness(2.0, 2.0);
                Instance.saveBtnPanelMargin = new Thickness(0.0, 2.0, 6.0, 2.0);
                Instance.editBtnPanelMargin = new Thickness(6.0, 2.0);
            }
        }
        else
        {
            Instance.bShowExtractChanBtns = false;
            Instance.bShowSaveBtns = false;
            Instance.bShowEditBtns = false;
        }
        // The context menu is built last, after every command field has been assigned.
        CreateContextMenu();
    }

    private void OnOpenReaperProject()
    {
        ResultsViewModel.Instance.OpenReaperProject();
    }

    /// <summary>
    /// The last-opened tab is recorded before the page is shown. Navigation to the waveform tab is
    /// skipped when OptionsView.Instance is null.
    /// </summary>
    private void OnGotoWaveformOptions()
    {
        elvezoOptions.Instance.MainOption.LastOpenedOptionTab = OptionTabs.Waveform;
        elvezoFactory.Instance.ShowOptionsPage();
        OptionsView.Instance?.OptionNavigate(typeof(WaveformOptionView));
    }

    public void ChangeExtractChanButtonBackground()
    {
        foreach (ExtractChanButtonModel extractChanBtn in extractChanBtns)
        {
            extractChanBtn.ChangeBackground();
        }
    }

    /// <summary>
    /// Shows the range length, in seconds, centred over a range given in pixels. The start and end
    /// seconds are parsed from the info strip's text rather than computed from the pixels.
    /// </summary>
    public void SetRegionLengthLabel(double rangeStartPos, double rangeEndPos)
    {
        // The drag button is hidden even when parsing fails and the method returns early. In that
        // case the old label and its position stay as they were.
        IsVisibleDragButton = false;
        string startSec = InfoStripViewModel.Instance.StartSec;
        string endSec = InfoStripViewModel.Instance.EndSec;
        double startSeconds = 0.0;
        double endSeconds = 0.0;
        try
        {
            startSeconds = double.Parse(startSec);
            endSeconds = double.Parse(endSec);
        }
        catch
        {
            return;
        }
        // The length is rounded to 2 decimals. For example, a start of 1.5 and an end of 3.257
        // give "1.76".
        RegionLengthLabel = Math.Round(endSeconds - startSeconds, 2).ToString();
        // By default the label sits 22 pixels above the bottom of the grid. In Top mode it goes
        // under the timeline instead, at 25 + 22 = 47.
        double labelTop = GetGrdWaveformHeight() - 22.0;
        if (_WaveformOption.ExtractButtons.Equals("Top"))
        {
            labelTop = timelineBarHeight + 22;
        }
        // The label is centred between the two range edges, with the offset added, and then moved
        // 15 pixels left. For edges at 100 and 200 this gives (200 + 100 + 17) / 2 - 15 = 143.5.
        RegionLengthMargin = new Thickness((rangeEndPos + rangeStartPos + mrkOutYellowMarginOffset) / 2.0 - 15.0, labelTop, 0.0, 0.0);
        RegionLengthLabelVisible = true;
    }

    /// <summary>
    /// Called after OnGrdWaveform_MouseLeftButtonDown has stored mouseDownPos. The branch taken
    /// depends on the cursor type and on which marker flags the marker handlers have already set.
    /// </summary>
    public void DoMouseLeftButtonDown(PointerPressedEventArgs e)
    {
        // While the loop markers are held with Alt, a press on the grid changes nothing.
        if (mrkLoopInOutAltDown)
        {
            return;
        }
        bool isInOrOutMarkerDown;
        if (!mrkInMouseDown)
        {
            isInOrOutMarkerDown = mrkOutMouseDown;
        }
        else
        {
            isInOrOutMarkerDown = true;
        }

        bool isRangeMarkerDown = mrkInYellowMouseDown || mrkOutYellowMouseDown || mrkInOutBetweenDown;
        bool isLoopMarkerDown = mrkLoopInMouseDown || mrkLoopOutMouseDown;
        // With the Hand cursor over a visible range, and no range, loop or sync marker grabbed,
        // the press starts drag-and-drop. Playback is paused, and mouseDown is cleared so move
        // handlers do not also stretch a selection.
        if (grdWaveformCursorType == "Hand" && !isRangeMarkerDown && mrkInYellowVisible && !isLoopMarkerDown && !mrkSyncMouseDown)
        {
            SoundPlayer.Instance.Pause();
            InfoStripViewModel.Instance.IsForceReference = false;
            MainWindowViewModel.Instance.DoDnD(e);
            mouseDown = false;
            e.Handled = true;
        }
        else
        {
            // Without a waveform there are no positions to select, so the press is ignored.
            if (MyWaveForm.Instance == null)
            {
                return;
            }
            // A press in the top 25-pixel strip between the range edges grabs the whole range. For
            // in at 100 and out at 200, X must be from 117 up to, but not including, 200.
            if (mouseDownPos.Y > 0.0 && mouseDownPos.Y < 25.0 && mouseDownPos.X >= mrkInYellowMargin.Left + mrkOutYellowMarginOffset 
                && mouseDownPos.X < mrkOutYellowMargin.Left)
            {
                    mouseDown = true;
                    mrkInOutBetweenDown = true;
                    mrkInOutBetweenDownPos = mouseDownPos;
                    SetRegionLengthLabel(mrkInYellowMargin.Left, mrkOutYellowMargin.Left);
            }
            else if (mrkInYellowMouseDown || mrkOutYellowMouseDown || mrkInOutBetweenDown)
            {
                mouseDown = true;
            }
            else
            {
                // Alt with the Cross cursor clears mouseDown, so later moves do not grow a
                // selection. The old selection below is still cleared.
                if (Utils.LastSpecialKeyDown == Key.LeftAlt || Utils.LastSpecialKeyDown == Key.RightAlt)
                {
                    if (grdWaveformCursorType == "Cross")
                    {
                        mouseDown = false;
                    }
                }
                selectionBoxVisible = false;
                selectionHighlightVisible = false;
                selectionRangeVisible = false;
                mrkInYellowVisible = false;
                mrkOutYellowVisible = false;
                selectionRangeOpacity = 1.0;
                // New selections start below the 25-pixel timeline, plus the extract panel's
                // height when the panels are at the top.
                double topOffset = 0.0;
                if (_WaveformOption.ExtractButtons.Equals("Top"))
                {
                    topOffset = Instance.extractChanBtnPanelHeight;
                }
                selectionBoxMargin = new Thickness(mouseDownPos.X, 25.0 + topOffset, selectionBoxMargin.Right, selectionBoxMargin.Bottom);
                selectionHighlightMargin = new Thickness(mouseDownPos.X, 25.0 + topOffset, selectionHighlightMargin.Right, selectionHighlightMargin.Bottom);
                selectionRangeMargin = new Thickness(mouseDownPos.X, 25.0 + topOffset, selectionRangeMargin.Right, selectionRangeMargin.Bottom);
                // All sizes start at zero, so the selection grows from the press point as the
                // pointer moves.
                selectionBoxWidth = 0.0;
                selectionBoxHeight = 0.0;
                selectionHighlightWidth = 0.0;
                selectionHighlightHeight = 0.0;
                selectionRangeWidth = 0.0;
                selectionRangeHeight = 0.0;
                // Holding Shift, or turning off waveform zoom, makes a range selection with a
                // light fill at 0.05 opacity. Otherwise the selection box is shown.
                if (e.KeyModifiers.HasFlag(KeyModifiers.Shift) || elvezoOptions.Instance.WaveformOption.IsDisableWaveformZoom)
                {
                    selectionHighlightBackground = new SolidColorBrush(Color.FromRgb(246, 246, 46), 1.0);
                    selectionHighlightOpacity = 0.05;
                    selectionRangeVisible = true;
                }
                else
                {
                    selectionHighlightBackground = new SolidColorBrush(Color.FromRgb(100, 16, 61), 1.0);
                    selectionHighlightOpacity = 0.1;
                    selectionBoxVisible = true;
                }
                selectionHighlightVisible = true;
            }
        }
    }

    /// <summary>
    /// Entry point for left presses on the grid. Right-button and Ctrl presses return before any
    /// state changes, which leaves them free for other handlers.
    /// </summary>
    public void OnGrdWaveform_MouseLeftButtonDown(PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(e.Source as Visual).Properties.IsRightButtonPressed)
        {
            return;
        }
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            return;
        }
        mouseDown = true;
        mouseDownPos = GetMousePosition(e);
        // clkDown keeps the press X as an int, and clkDownTemp keeps a copy of it.
        clkDown = Convert.ToInt32(GetMousePosition(e).X);
        clkDownTemp = clkDown;
        int lastPixel = Convert.ToInt32(GetGrdWaveformWidth() - 1.0);
        DoMouseLeftButtonDown(e);
    }

    /// <summary>
    /// Turns a grid pixel position into seconds. The width minus one is used so that the last pixel
    /// maps exactly to the end. Unzoomed, with width 801, pos 400 and length 10, the result is 5.0.
    /// Zoomed to 2–4 s, pos 400 gives 400/800 * 2 + 2 = 3.0.
    /// </summary>
    public double PositionToSecond(double pos)
    {
        double seconds;
        if (!_zoomed)
        {
            seconds = pos / (WaveformTimeline.Instance.Width - 1.0) * MyWaveForm.Instance.ChannelLength;
        }
        else
        {
            seconds = pos / (WaveformTimeline.Instance.Width - 1.0) * (_zoomEndSec - _zoomStartSec) + _zoomStartSec;
        }
        // The result is rounded to milliseconds.
        seconds = Math.Round(seconds, 3);
        return seconds;
    }

    /// <summary>
    /// Moves the marker given by movingMarkerId to a pixel position and saves the new time in
    /// MarkersViewModel. The list passed to MoveMarkerControl holds the id, the new position and,
    /// for edge drags, a flag.
    /// </summary>
    public void MoveMarkers(double newPos)
    {
        if (movingMarkerId >= -1)
        {
            double pos;
            List<double> list = new List<double>();
            list.Add(movingMarkerId);
            // Cue and sync drags use the pointer position as it is, and they switch the cursor to
            // Hand.
            if (bCueBtnrPressed || bSyncPressed)
            {
                list.Add(newPos);
                MoveMarkerControl(list);
                pos = PositionToSecond(newPos);
                MarkersViewModel.Instance.SetStartTime(movingMarkerId, pos);
                grdWaveformCursor = new Cursor(StandardCursorType.Hand);
                grdWaveformCursorType = "Hand";
            }
            else if (bBarPressedForDrag)
            {
                // Bar drags add the pointer's movement to the marker's starting position. With the
                // origin at 300, a press at 310 and the pointer now at 350, the marker goes to
                // 340.
                newPos = newPos - mrkBarDownPos + originMarkerPos;
                list.Add(newPos);
                MoveMarkerControl(list);
                selectionHighlightVisible = false;
                selectionRangeVisible = false;
                pos = PositionToSecond(newPos);
                MarkersViewModel.Instance.SetStartTime(movingMarkerId, pos);
            }
            else if (bPressedForDrag)
            {
                newPos = newPos - mrkBtnDownPos + originMarkerPos;
                list.Add(newPos);
                // The third list entry tells MoveMarkerControl which edge is moving: 0 here for
                // the start, which updates start and duration together, and 1 below for the end.
                list.Add(0.0);
                MoveMarkerControl(list);
                pos = PositionToSecond(newPos);
                MarkersViewModel.Instance.SetStartAndDuration(movingMarkerId, pos);
            }
            else if (bEndPressedForDrag)
            {
                newPos = newPos - mrkBtnDownPos + originMarkerPos;
                list.Add(newPos);
                list.Add(1.0);
                MoveMarkerControl(list);
                pos = PositionToSecond(newPos);
                MarkersViewModel.Instance.SetEndTime(movingMarkerId, pos);
            }
            // Refresh runs whenever a marker id is set, even if no drag flag matched and nothing
            // moved.
            MarkersViewModel.Instance.Refresh();
        }
    }

    /// <summary>
    /// Goes through MarkerItems in list order and fits each marker's label into the pixel gap
    /// before the next item. The last item is never the earlier marker of a pair, so its text is
    /// left unchanged.
    /// </summary>
    public void ResizeMarkerText()
    {
        for (int i = 1; i < MarkersViewModel.Instance.MarkerItems.Count; i++)
        {
            MarkerPanelModel marker = MarkersViewModel.Instance.MarkerItems[i];
            MarkerPanelModel previousMarker = MarkersViewModel.Instance.MarkerItems[i - 1];
            string name = previousMarker.name;
            double markerPos = GetMarkerInfo(marker.identifier)[0];
            double previousPos = GetMarkerInfo(previousMarker.identifier)[0];
            double gap = markerPos - previousPos;
            double nameWidth = Utils.MeasureString(name, 9);
            string shownText = string.Empty;
            // A label that fits at full width is restored, which undoes any shortening from an
            // earlier, narrower layout.
            if (gap >= nameWidth)
            {
                Instance.SetMarkerTextAt(previousMarker.identifier, name);
                continue;
            }
            if (name.Length <= 3)
            {
                shownText = "...";
            }
            else
            {
                int trimmed = 0;
                bool fits = false;
                // Each pass cuts one more character before adding "...". The first candidate is
                // the same length as the name. For "Footstep" the candidates run from "Foots..."
                // down to "F...".
                while (name.Length > 3 + trimmed)
                {
                    shownText = name.Substring(0, name.Length - 3 - trimmed) + "...";
                    double candidateWidth = Utils.MeasureString(shownText, 9);
                    if (gap >= candidateWidth)
                    {
                        fits = true;
                        break;
                    }
                    trimmed++;
                }
                // If even one character plus "..." does not fit, only "..." is shown. Names of
                // three characters or fewer go straight to "...".
                if (!fits)
                {
                    shownText = "...";
                }
            }
            Instance.SetMarkerTextAt(previousMarker.identifier, shownText);
        }
    }
}

/*
 * Holds the waveform tool's view state and handles clicks and marker drags on the waveform. The
 * state covers zoom ranges in pixels, bytes and seconds, the geometry of the marker and selection
 * overlays bound to the view, and lists of revision, marker-history and sync data. The constructor
 * turns each pointer, key and menu handler into a ReactiveCommand, gives several of them to the
 * main menu, and places the extract, save and edit button panels according to the ExtractButtons
 * option. A left click goes through OnGrdWaveform_MouseLeftButtonDown, which records the press
 * position, and then DoMouseLeftButtonDown, which picks drag-and-drop, a drag of the in/out
 * region, or a new selection. MoveMarkers turns pixel positions into seconds with PositionToSecond
 * and sends them to MarkersViewModel, and ResizeMarkerText shortens marker labels so each fits the
 * gap before the next marker.
 */
using Avalonia;
using Avalonia.Controls;

using MonoMac.CoreGraphics;
using Avalonia.Media;
using System;
using System.Windows.Input;
using System.IO;
using System.Collections.Generic;
using Avalonia.Input;
using elvezo.Helper;
using Avalonia.Threading;
using elvezo.Core;
using System.Reactive;
using System.Windows;
using elvezo.Models.Database;
using Avalonia.Media.Transformation;
using elvezo.Events.Args;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using System.Collections.ObjectModel;


using Dock.Model;

using Dock.Model.Mvvm.Controls;

using elvezo.Helper.Reaper;
using elvezo.Events.Delegates;
using elvezo.Models.Ui;
using elvezo.MenuBinding;
using elvezo.Models;
using System.Linq.Expressions;
using elvezo.WPFSoundVisualizationLib;
using static elvezo.ViewModels.Tools.WaveformViewModel;

using FlacLibSharp;
using FluentAvalonia.UI.Controls;
using Avalonia.Input.Platform;
using System.Net.NetworkInformation;
using System.Collections.Immutable;
using elvezo.Services;
using Avalonia.Collections;
using elvezo.Models.Options;
using elvezo.Model.Enum;
using Avalonia.Layout;
using elvezo.ViewModels.Documents;
using ReactiveUI;
namespace elvezo.ViewModels.Tools;

public partial class WaveformViewModel : Tool
{
/// <summary>
/// Height of the timeline strip; when the extract buttons sit on top, SetRegionLengthLabel places
/// the length label at this plus 22, so 25 + 22 = 47.
/// </summary>
public int timelineBarHeight = 25;
public int extractPanelHeight = 22;
public int _zoomStartForWwise = -1;
public int _zoomEndForWwise = -1;
/// <summary>
/// Starting drag-and-drop bar placement, cast from the index stored in the waveform options.
/// </summary>
private DragDropButtonPlace _DragDropButtonPlace = (DragDropButtonPlace)elvezoOptions.Instance.WaveformOption.SelectedDnDBarIdx;


private VerticalAlignment _CenterDnDVerticalAlignment = VerticalAlignment.Bottom;
private CornerRadius _CenterDnDCornerRadius = new CornerRadius(4,4,0,0);
private double _CenterDnDWidth = 60;
private double _CenterDnDMaxWidth = 60;
private Thickness _CenterDnDMargin = new Thickness(0,0,0,2);
private Thickness _CenterDnDMarginOver = new Thickness(0, 0, 0, 2);

/// <summary>
/// Zoom bounds start at -1; PositionToSecond reads _zoomStartSec and _zoomEndSec only while _zoomed
/// is set.
/// </summary>
public int _zoomStart = -1;
public int _zoomEnd = -1;
public int _zoomStartTemp = -1;
public int _zoomEndTemp = -1;
public int _zoomStartOld = -1;
public int _zoomEndOld = -1;
public long _pausePosOld = -1;
public long _zoomStartBytes = -1;
public long _zoomEndBytes = -1;
public long _zoomStartBytesOld = -1;
public long _zoomEndBytesOld = -1;
public long _zoomStartBytesForRev = -1;
public long _zoomEndBytesForRev = -1;
public long _zoomStartBytesForYellowMarker = -1;
public long _zoomEndBytesForYellowMarker = -1;
public double _zoomStartSec = -1;
public double _zoomEndSec = -1;

    // Zoom시 ruler 맞추기
    private long __rangeStart = -1;
    private long __rangeEnd = -1;

public string strCSQLVersion = "";
public string strTempExtractedFile = "";
public string strTempReversedFile = "";

public List<string> calculatedColumns = new List<string> {"colorcode", "isdimmed" };

private bool? chkVSTEnableValueTemp = false;
public bool isDetailEditable = true;

public short[][] extractedWave = new short[16][];

public string MashAndReplaceSourceFile = "";
public double mrkEndTime = -1;
public double mrkOutYellowMarginOffset = 17;    // mrkOutYellowMargin.Left보다 나타나는 위치가 왼쪽으로 이것만큼 치우친다. 계산할때 더해줘야함

public List<int> zoomList = new List<int>();
public List<int> zoomListTemp = new List<int>();
public List<double> delRgnList = new List<double>();

/// <summary>
///  revision 마커 관련 버튼 동작에 필요한 정보를 저장하는 변수
/// </summary>
public List<List<double>> revisionList = new List<List<double>>();

/// <summary>
///  배열의 인덱스마다 파일에 대한 프레임수를 채워 넣어 저장하는 리스트(Revision의 Replace/Lock 기능에서 사용됨)
/// </summary>
public List<long> frameLengthList = new List<long>();

/// <summary>
///  마커 수정 필요 정보를 저장하는 리스트(예를들어, 이동전후 위치 정보, replace 후 되돌리기 정보)
/// </summary>
public List<List<MarkerClass.MarkerStruct>> markerHistoryList = new List<List<MarkerClass.MarkerStruct>>();
/// <summary>
///  .wav 파일 시작 지점 대비 이동한 위치(in frames) 값을 저장하는 리스트. 오른쪽 이동은 
/// 양수, 왼쪽 이동은 음수로 표시한다.
/// </summary>
public List<long> syncPointList = new List<long>();

private float WFGain = 1;
private string _WaveformLabel = "Ready to Search";

private string _RegionLengthLabel = "";

private Thickness _RegionLengthMargin = new Thickness(0, 0, 0, 0);

private string _SearchTimeInfo = "";
private string _WaveformInfo = "";
public float _grdWFOpacity = 1;
private Thickness _mrkPlayHeadMargin = new Thickness(361.5, 0, 0, 0.544);
private Thickness _mrkInYellowMargin = new Thickness(360.0, -0.019, 0, 0.019);
private Thickness _mrkOutYellowMargin = new Thickness(370.722, 0.335, 0, -0.335);
private Thickness _mrkStartMargin = new Thickness(-100, 0, 0, 0);
private Thickness _mrkEndMargin = new Thickness(-100, 0, 0, 0);
private Thickness _mrkInMargin = new Thickness(500, 0.667, 0, -0.667);
private Thickness _mrkOutMargin = new Thickness(516, 1, 0, -0.286);
private Thickness _mrkTriggerMargin = new Thickness(-100, 0, 0, 0);
private Thickness _selectionBoxMargin = new Thickness(516, 1, 0, -0.286);
private Thickness _selectionHighlightMargin = new Thickness(516, 1, 0, -0.286);
private Thickness _selectionRangeMargin = new Thickness(516, 1, 0, -0.286);


private Thickness _mrkMidiPlayheadMargin = new Thickness(0, 0, 0, 0);
private double _mrkMidiPlayheadHeight = 100;

    private IBrush _mrkMidiPlayheadColor = new SolidColorBrush(Color.FromArgb(255, 205, 160, 160), 1);
private double _selectionRangeOpacity = 1;
private double _selectionBoxWidth = 1;
private double _selectionBoxHeight = 1;
private double _selectionHighlightWidth = 1;
private double _selectionHighlightHeight = 1;
private double _selectionRangeWidth = 1;
private double _selectionRangeHeight = 1;
private SolidColorBrush _selectionHighlightBackground = new SolidColorBrush(Color.FromRgb(118, 87, 141), 1);
private double _selectionHighlightOpacity = 0.3;

private Cursor _grdWaveformCursor = new Cursor(StandardCursorType.Cross);
public string grdWaveformCursorType = "Cross";
private IBrush _PlayHeadColorBrush = elvezoOptions.Instance.PersonalizeOption.GetMeterColorBrush();
private VerticalAlignment _extractChanBtnPanelAlignment = VerticalAlignment.Bottom;
private Thickness _extractChanBtnPanelMargin = new Thickness(2, 0);
private Thickness _saveBtnPanelMargin = new Thickness(6, 1);
private Thickness _editBtnPanelMargin = new Thickness(6, 1);
private int _extractChanBtnPanelHeight = 26;
private WaveformOption _WaveformOption = elvezoOptions.Instance.WaveformOption;
private bool _IsMnuEditVisible = true;
private bool _IsMnuAddMarkerVisible = true;
private string _TxtOverwriteBtn = "";
private ObservableCollection<MenuFlyoutItemBase> _ContextMenu = new ObservableCollection<MenuFlyoutItemBase>();
/// <summary>
/// MoveMarkers acts only when this is -1 or higher, so the starting value of -2 means no marker is
/// being moved.
/// </summary>
public int movingMarkerId = -2;
/// <summary>
/// Marker position when the drag began; drags of the bar or the marker button add the pointer's
/// movement since the press to this value.
/// </summary>
public double originMarkerPos = -1;
/// <summary>
/// Instance is assigned first because the panel setup below writes through Instance.
/// </summary>
public WaveformViewModel()
{
    Instance = this;

    grdWaveform_MouseLeftButtonDown = ReactiveCommand.Create<PointerPressedEventArgs>(OnGrdWaveform_MouseLeftButtonDown);
    grdWaveform_MouseLeftButtonUp = ReactiveCommand.Create<PointerReleasedEventArgs>(OnGrdWaveform_MouseLeftButtonUp);
    grdWaveform_MouseMove = ReactiveCommand.Create<PointerEventArgs>(OnGrdWaveform_MouseMove);
    grdWaveform_MouseWheelChanged = ReactiveCommand.Create<PointerWheelEventArgs>(OnGrdWaveform_MouseWheel);
    mrkInYellow_MouseLeftButtonDown = ReactiveCommand.Create<PointerPressedEventArgs>(OnMrkInYellow_MouseLeftButtonDown);
    mrkOutYellow_MouseLeftButtonDown = ReactiveCommand.Create<PointerPressedEventArgs>(OnMrkOutYellow_MouseLeftButtonDown);
    mrkIn_MouseLeftButtonDown = ReactiveCommand.Create<PointerPressedEventArgs>(OnMrkIn_MouseLeftButtonDown);
    mrkOut_MouseLeftButtonDown = ReactiveCommand.Create<PointerPressedEventArgs>(OnMrkOut_MouseLeftButtonDown);
    mrkTrigger_MouseLeftButtonDown = ReactiveCommand.Create<PointerPressedEventArgs>(OnMrkTrigger_MouseLeftButtonDown);
    mrkTrigger_MouseLeftButtonUp = ReactiveCommand.Create<PointerReleasedEventArgs>(OnMrkTrigger_MouseLeftButtonUp);
    pointerEnter = ReactiveCommand.Create<PointerEventArgs>(OnPointerEnter);
    keyDown = ReactiveCommand.Create<KeyEventArgs>(OnKeyDown);
    mnuSum2Mono_Click = ReactiveCommand.Create(OnMnuSum2Mono_Click);
    mnuTrimFileDestructively_Click = ReactiveCommand.Create(OnMnuTrimFileDestructively_Click);
    mnuReverseFile_Click = ReactiveCommand.Create(OnMnuReverseFile_Click);
    mnuRebuildWaveform_Click = ReactiveCommand.Create(OnMnuRebuildWaveform_Click);
    mnuBuildAllWaveform_Click = ReactiveCommand.Create(OnMnuBuildAllWaveform_Click);
    mnuDelSelectedRegion_Click = ReactiveCommand.Create(OnMnuDelSelectedRegion_Click);
    GrdWaveform_MenuOpened = ReactiveCommand.Create(OnGrdWaveform_MenuOpened);
    
    // The main menu items get the same command objects as the context menu, so both run the same
    // handlers; the commands must already exist here, or null would be assigned.
    MainMenuService.Instance.Action_Waveform_Rebuild_Waveform.Command = mnuRebuildWaveform_Click;
    MainMenuService.Instance.Action_Waveform_Build_All_Waveforms.Command = mnuBuildAllWaveform_Click;
    MainMenuService.Instance.Action_Waveform_Reverse_File.Command = mnuReverseFile_Click;
    MainMenuService.Instance.Action_Waveform_Sum_To_Mono.Command = mnuSum2Mono_Click;
    MainMenuService.Instance.Action_Waveform_Trim_File_Destructively.Command = mnuTrimFileDestructively_Click;
    
    ExtractChannelClick = ReactiveCommand.Create<int>(OnExtractChannelClick);
    RemoveChannelClick = ReactiveCommand.Create<int>(OnRemoveChannelClick);
    EditButtonsClick = ReactiveCommand.Create<int>(OnEditButtonsClick);
    SaveButtonsClick = ReactiveCommand.Create<int>(OnSaveButtonsClick);
    GoToWaveformOptionsCommand = ReactiveCommand.Create(OnGotoWaveformOptions);

    OpenReaperProjectCommand = ReactiveCommand.Create(OnOpenReaperProject);
    
    mrkPlayHeadVisible = false;
    mrkInYellowVisible = false;
    mrkOutYellowVisible = false;
    mrkInVisible = false;
    mrkOutVisible = false;
    clkDown = -1;
    
    extractChanBtns = [];

    extractedChans = [];

    var ExtractButtons =  elvezoOptions.Instance.WaveformOption.ExtractButtons;
    
    
    saveBtns = [];
    
    editBtns = [];
    // The option is matched against "Hidden", "Top" and "Bottom". Any other value shows the
    // extract buttons but keeps the field defaults (bottom alignment, margin 2,0). Only the hidden
    // case sets the save and edit button flags.
    if (!ExtractButtons.Equals("Hidden"))
    {
        
        Instance.bShowExtractChanBtns = true;
        
        if (ExtractButtons.Equals("Top"))
        {
            Instance.extractChanBtnPanelAlignment = VerticalAlignment.Top;
            Instance.extractChanBtnPanelMargin = new Thickness(2, 19);
            Instance.saveBtnPanelMargin = new Thickness(0, 20.5, 6, 0);
            Instance.editBtnPanelMargin = new Thickness(6, 20.5);
        }
        else if (ExtractButtons.Equals("Bottom"))
        {
            Instance.extractChanBtnPanelAlignment = VerticalAlignment.Bottom;
            Instance.extractChanBtnPanelMargin = new Thickness(2, 3);
            Instance.saveBtnPanelMargin = new Thickness(0, 3, 6, 3);
            Instance.editBtnPanelMargin = new Thickness(6, 3);
        }
        
    }
    else
    {
        Instance.bShowExtractChanBtns = false;
        Instance.bShowSaveBtns = false;
        Instance.bShowEditBtns = false;
    }
    
    // The context menu is built after the panel options are applied.
    CreateContextMenu();
}

private void OnOpenReaperProject()
{
    ResultsViewModel.Instance.OpenReaperProject();
}

private void OnGotoWaveformOptions()
{
    // The tab is stored before the options page opens; if OptionsView has no instance yet, the
    // null-conditional call skips the navigation.
    elvezoOptions.Instance.MainOption.LastOpenedOptionTab = OptionTabs.Waveform;
    elvezoFactory.Instance.ShowOptionsPage();
    Views.Documents.OptionsView.Instance?.OptionNavigate(typeof(Views.Options.WaveformOptionView));
}

public void ChangeExtractChanButtonBackground()
{
    foreach (var extBtn in extractChanBtns)
    {
        extBtn.ChangeBackground();
    }
}

/// <summary>
/// The displayed length comes from the start and end seconds held as strings in InfoStripViewModel.
/// The two pixel arguments only place the label horizontally. If either string fails to parse, the
/// method returns with the drag button already hidden and the label left as it was.
/// </summary>
public void SetRegionLengthLabel(double rangeStartPos, double rangeEndPos)
{
    IsVisibleDragButton = false;
    
    string sSecStart = InfoStripViewModel.Instance.StartSec;
    string sSecEnd = InfoStripViewModel.Instance.EndSec;
    
    double startSec = 0, endSec = 0;
    
    try
    {
        startSec = double.Parse(sSecStart);
        endSec = double.Parse(sSecEnd);
    }
    catch
    {
        return;
    }

    // Rounded to two places; for example, start "1.2" and end "3.456" give 2.256, shown as 2.26.
    RegionLengthLabel = Math.Round(endSec - startSec, 2).ToString();
    double waveformHeight = (GetGrdWaveformHeight()-22); // 22는 Add Sync, Zoom in ~ines 버튼 높이 합
    
    if (_WaveformOption.ExtractButtons.Equals("Top"))
    {
        // With the buttons on top, the label sits just below the timeline and button strip instead
        // of near the bottom of the grid.
        waveformHeight = timelineBarHeight+22;
    }
    // Centres the label between the markers, with the yellow-out offset added and 15 px taken off
    // for half the label; in at 100 and out at 200 give (200 + 100 + 17) / 2 - 15 = 143.5.
    RegionLengthMargin = new Thickness((rangeEndPos + rangeStartPos + mrkOutYellowMarginOffset) / 2.0 - 15.0, waveformHeight, 0, 0);

    RegionLengthLabelVisible = true;

}
/// <summary>
/// Expects mouseDownPos to be set by the caller. The checks run in order: a loop Alt-press returns
/// at once; a Hand cursor over visible yellow markers starts drag-and-drop; no waveform returns; a
/// click in the top strip between the yellow markers starts a region drag; a press already on a
/// yellow marker only sets mouseDown; anything else starts a new selection.
/// </summary>
public void DoMouseLeftButtonDown(PointerPressedEventArgs e)
{
    if (mrkLoopInOutAltDown) return;
    bool mrkInOut = mrkInMouseDown || mrkOutMouseDown;
    bool mrkInOutBetween = mrkInYellowMouseDown || mrkOutYellowMouseDown || mrkInOutBetweenDown;
    bool mrkInOutLoop = mrkLoopInMouseDown || mrkLoopOutMouseDown;
    
    // 마커 비료 드래그 
    if (grdWaveformCursorType == "Hand" && mrkInOutBetween == false && mrkInYellowVisible == true && !mrkInOutLoop && 
        !mrkSyncMouseDown)
    {
        // Playback is paused and mouseDown cleared, so the drag-and-drop does not also start a
        // selection drag.
        SoundPlayer.Instance.Pause();
        InfoStripViewModel.Instance.IsForceReference = false;
        MainWindowViewModel.Instance.DoDnD(e);
        mouseDown = false;
        e.Handled = true;
        return;
    }

    if (MyWaveForm.Instance == null) return;

    // Hit test on the 25 px strip between the markers. The left bound adds the out-marker offset,
    // so with in at 100 and out at 200 the X range is 117 up to, but not including, 200.
    if (mouseDownPos.Y > 0 && mouseDownPos.Y < 25 && mouseDownPos.X >= mrkInYellowMargin.Left + mrkOutYellowMarginOffset && mouseDownPos.X < mrkOutYellowMargin.Left)
    {
        mouseDown = true;
        mrkInOutBetweenDown = true;
        mrkInOutBetweenDownPos = mouseDownPos;

        double startPos = mrkInYellowMargin.Left;
        double endPos = mrkOutYellowMargin.Left;

        SetRegionLengthLabel(mrkInYellowMargin.Left, mrkOutYellowMargin.Left);

        return;
    }
    // A press already on a yellow marker, or on the region between them, keeps the current
    // selection and only marks the mouse as down.
    if (mrkInYellowMouseDown || mrkOutYellowMouseDown || mrkInOutBetweenDown)
    {
        mouseDown = true;
        return;
    }
    // Alt with the Cross cursor adds a marker at the click, so mouseDown is cleared; execution
    // still continues and resets the selection below.
    if (Utils.LastSpecialKeyDown == Key.LeftAlt || Utils.LastSpecialKeyDown == Key.RightAlt)
    {
        if (grdWaveformCursorType == "Cross")
        {
            // 클릭 위치에 마커 추가할때는 mouseDown을 두지 않음.
            mouseDown = false;
        }
    }
    
    // Hides the previous selection and yellow markers before a new one starts at the press point.
    selectionBoxVisible = false;
    selectionHighlightVisible = false;
    selectionRangeVisible = false;
    mrkInYellowVisible = false;
    mrkOutYellowVisible = false;
    selectionRangeOpacity = 1;

    // The selection starts below the 25 px timeline, and also below the 26 px button panel when
    // that panel is on top, which gives a top of 51.
    double yOffset = 0;
    if (_WaveformOption.ExtractButtons.Equals("Top"))
    {
        yOffset = Instance.extractChanBtnPanelHeight;
    }

    selectionBoxMargin = new Thickness(mouseDownPos.X, 25 + yOffset, selectionBoxMargin.Right, selectionBoxMargin.Bottom);
    selectionHighlightMargin = new Thickness(mouseDownPos.X, 25 + yOffset, selectionHighlightMargin.Right, selectionHighlightMargin.Bottom);
    selectionRangeMargin = new Thickness(mouseDownPos.X, 25 + yOffset, selectionRangeMargin.Right, selectionRangeMargin.Bottom);
    // Sizes start at zero and grow while the pointer is dragged.
    selectionBoxWidth = 0;
    selectionBoxHeight = 0;
    selectionHighlightWidth = 0;
    selectionHighlightHeight = 0;
    selectionRangeWidth = 0;
    selectionRangeHeight = 0;

    // Shift, or zoom being turned off in the options, makes a yellow range selection; otherwise a
    // zoom selection box with a darker highlight is shown.
    if (e.KeyModifiers.HasFlag(KeyModifiers.Shift) || elvezoOptions.Instance.WaveformOption.IsDisableWaveformZoom)
    {
        selectionHighlightBackground = new SolidColorBrush(Color.FromRgb(246, 246, 46), 1);
        selectionHighlightOpacity = 0.05;
        selectionRangeVisible = true;
    }
    else
    {
        selectionHighlightBackground = new SolidColorBrush(Color.FromRgb(100, 16, 61), 1);
        selectionHighlightOpacity = 0.1;
        selectionBoxVisible = true;
    }
    selectionHighlightVisible = true;
}

    public void OnGrdWaveform_MouseLeftButtonDown(PointerPressedEventArgs e)
    {
        // A right press returns so that it can open the context menu without disturbing the
        // selection.
        if (e.GetCurrentPoint(e.Source as Visual).Properties.IsRightButtonPressed)
        {
            return;
        }
        
        mouseDown = true;                                    // 클릭하고 드래그시에만 선택영역 사각형 그리기
        mouseDownPos = GetMousePosition(e);                  // 누른 위치 저장      
        // Kept as a whole-pixel X so the previous selection rectangle can remain for one timer
        // interval.
        clkDown = Convert.ToInt32(GetMousePosition(e).X);    // 클릭한 위치 저장. timer.Interval 간격동안 이전에 클릭한 위치의 선택 영역 사각형이 남아있도록 하기 위해 추가
        clkDownTemp = clkDown;                               // Start ~ End 표시 영역을 위해 클릭하였을 때 위치를 저장

        int mWidth = Convert.ToInt32(GetGrdWaveformWidth() - 1);

        DoMouseLeftButtonDown(e);
    }
    /// <summary>
    /// Maps an X pixel to seconds over the whole file, or over the zoom window when zoomed. It
    /// divides by Width - 1 so the last pixel maps to the end. With width 1001 and 60 s, pixel 500
    /// gives 30; zoomed to 10–20 s, pixel 250 gives 12.5.
    /// </summary>
    public double PositionToSecond(double pos)
    {
        double retVal;

        if (!_zoomed)
        {
            retVal = pos / (WaveformTimeline.Instance.Width - 1) * MyWaveForm.Instance.ChannelLength;
        }
        else
        {
            retVal = pos / (WaveformTimeline.Instance.Width - 1) * (_zoomEndSec - _zoomStartSec) + _zoomStartSec;
        }

        retVal = Math.Round(retVal, 3); // ex. 12.345678 --> 12.345
        
        return retVal;
    }

    /// <summary>
    /// Builds a list holding the marker id and the new X, plus a mode flag for button drags (0
    /// moves the start, 1 moves the end), and passes it to MoveMarkerControl. It then writes the
    /// matching time to MarkersViewModel and refreshes the list.
    /// </summary>
    public void MoveMarkers(double newPos)
    {
        // 마커가 클릭되어있는 상태
        if (movingMarkerId >= -1)
        {

            double pos;
            
            List<double> dPosID = [];             // 위치와 해당 마커 id

            dPosID.Add(movingMarkerId);
            
            // Cue and sync drags use the pointer X as it is, and the cursor is switched to Hand.
            if (bCueBtnrPressed || bSyncPressed)
            {
                dPosID.Add(newPos);
                MoveMarkerControl(dPosID);
                pos = PositionToSecond(newPos);
                MarkersViewModel.Instance.SetStartTime(movingMarkerId, pos);
                grdWaveformCursor = new Cursor(StandardCursorType.Hand);
                grdWaveformCursorType = "Hand";
            }
            else if (bBarPressedForDrag)
            {
                // Relative drag: origin 300, pressed at 310 and now at 330, gives 320.
                newPos = newPos - mrkBarDownPos + originMarkerPos;
                dPosID.Add(newPos);
                MoveMarkerControl(dPosID);
                // The selection overlays are hidden so they do not stay drawn under the moving
                // bar.
                selectionHighlightVisible = false;
                selectionRangeVisible = false;

                pos = PositionToSecond(newPos);
                MarkersViewModel.Instance.SetStartTime(movingMarkerId, pos);
            }
            else if (bPressedForDrag)  // 마커 드래그
            {
                newPos = newPos - mrkBtnDownPos + originMarkerPos;
                dPosID.Add(newPos);
                dPosID.Add(0);
                MoveMarkerControl(dPosID);

                pos = PositionToSecond(newPos);
                // Dragging the marker button updates its start while keeping its duration.
                MarkersViewModel.Instance.SetStartAndDuration(movingMarkerId, pos);

            }
            else if (bEndPressedForDrag) // 마커 리잊 드래그
            {
                newPos = newPos - mrkBtnDownPos + originMarkerPos;
                dPosID.Add(newPos);
                dPosID.Add(1);  // end 모션
                MoveMarkerControl(dPosID);

                pos = PositionToSecond(newPos);
                MarkersViewModel.Instance.SetEndTime(movingMarkerId, pos);
            }

            // Runs after whichever branch ran, so the marker list shows the new times.
            MarkersViewModel.Instance.Refresh();
        }
    }
    /// <summary>
    /// Video 마커 사이의 간격에 따라 글자수 잘리도록. 안 보이면 "..." 표시
    /// </summary>
    public void ResizeMarkerText()
    {
        //@ 글씨 사이즈 재조정 = VideoClipName 관련
        for (int i = 1; i < MarkersViewModel.Instance.MarkerItems.Count; i++)
        {
            var prevMWMI = MarkersViewModel.Instance.MarkerItems[i - 1];
            var MWMI = MarkersViewModel.Instance.MarkerItems[i];

            string text = prevMWMI.name;
            // Index 0 of GetMarkerInfo is used as the marker's X position.
            double pos1 = GetMarkerInfo(MWMI.identifier)[0];        // next marker pos
            double pos2 = GetMarkerInfo(prevMWMI.identifier)[0];    // prev marker pos
            double width = pos1 - pos2;
            // Measured at size 9, which must match the font size of the marker labels for the fit
            // to be correct.
            double textWidth = Utils.MeasureString(text, 9); //@ marker text font size! (9)

            //@ 마커 가로가 텍스트폭보다 작을 때만 "..."표시

            string dots = "";
            if (width >= textWidth)
            {
                Instance.SetMarkerTextAt(prevMWMI.identifier, text);
            }
            else
            {
                // Names of three characters or fewer become "..." when they do not fit. Longer
                // names lose one more character each pass, down to a one-character prefix:
                // "Explosion" tries "Explos...", then "Explo...", and so on to "E...". If none of
                // these fits, only "..." is shown.
                if (text.Length <= 3)
                {
                    dots =  $"...";
                }
                else
                {
                    bool fitted = false;
                    for (int d = 0; d < (text.Length - 3); d++)
                    {
                        dots = text.Substring(0, text.Length - 3 - d) + "...";
                        double tw = Utils.MeasureString(dots, 9);
                        
                        if (width >= tw)
                        {
                            fitted = true;
                            break;
                        }
                    }
                    if (!fitted)
                    {
                        dots = "...";
                    }
                }
                Instance.SetMarkerTextAt(prevMWMI.identifier, dots);
            }
        }
    }
}

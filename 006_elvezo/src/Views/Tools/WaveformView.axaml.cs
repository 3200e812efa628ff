/*
 * Hosts the waveform grid, manages the cue, region, loop and sync marker controls appended to it,
 * and turns presses on three drag areas into a drag-and-drop of the waveform. The constructor
 * hands the marker and measurement methods to WaveformViewModel.Instance as delegates, so the view
 * model moves, relabels, repositions, removes, clears and queries markers through this view. Each
 * marker lookup, except ClearMarkerControls, scans grdWaveform.Children from originChildrenCount
 * onward. That count is captured when the control is initialized and reset by ClearMarkerControls.
 * A drag area records the left-button press point and calls MainWindowViewModel.DoDnD once the
 * pointer has moved five pixels. Releasing or leaving the area calls FinishDnD.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;
using elvezo.Views.Markers;
using System;
using System.Collections.Generic;

namespace elvezo.Views.Tools
{
    /// <summary>
    /// 波形表示部のイベント制御
    /// </summary>
    public partial class WaveformView : UserControl
    {
        /// <summary>
        /// Reassigned by every constructor call, so it points at the most recently constructed
        /// view.
        /// </summary>
        public static WaveformView Instance = null!;

        /// <summary>
        /// Grid内の元々子要素
        /// マーカー削除の際に使用
        /// </summary>
        public int originChildrenCount = 0;

        /// <summary>
        /// Left-button press position inside a drag area, relative to the event source.
        /// s_InvalidPoint means no press is pending. The value is set back to it as soon as a drag
        /// starts, so one press starts at most one drag.
        /// </summary>
        private Point _leftDownPos = s_InvalidPoint; // pointerdown then left button draging

        /// <summary>
        /// 波形表示部のイベント処理
        /// </summary>
        public WaveformView()
        {
            // Must run before the FindControl calls below, which look up borders defined in the
            // loaded layout.
            InitializeComponent();
            // originChildrenCount is captured in this Initialized handler rather than here in the
            // constructor.
            this.Initialized += OnInitialized;

            var dnd = this.FindControl<Border>("btnDND")!;
            // AddHandler with Direct and Bubble runs the handler for events raised on the border
            // itself and for events bubbling up from its children. All three drag areas share the
            // same four handlers, so they behave identically.
            dnd.AddHandler(PointerPressedEvent, this.BtnDnD_PointerPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            dnd.AddHandler(PointerMovedEvent, this.BtnDnD_PointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            dnd.AddHandler(PointerReleasedEvent, this.BtnDnD_PointerReleased, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            dnd.AddHandler(PointerExitedEvent, this.BtnDnD_PointerExited, RoutingStrategies.Direct | RoutingStrategies.Bubble);

            var dndLeft = this.FindControl<Border>("btnDNDLeft")!;
            dndLeft.AddHandler(PointerPressedEvent, this.BtnDnD_PointerPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            dndLeft.AddHandler(PointerMovedEvent, this.BtnDnD_PointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            dndLeft.AddHandler(PointerReleasedEvent, this.BtnDnD_PointerReleased, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            dndLeft.AddHandler(PointerExitedEvent, this.BtnDnD_PointerExited, RoutingStrategies.Direct | RoutingStrategies.Bubble);

            var dndRight = this.FindControl<Border>("btnDNDRight")!;
            dndRight.AddHandler(PointerPressedEvent, this.BtnDnD_PointerPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            dndRight.AddHandler(PointerMovedEvent, this.BtnDnD_PointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            dndRight.AddHandler(PointerReleasedEvent, this.BtnDnD_PointerReleased, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            dndRight.AddHandler(PointerExitedEvent, this.BtnDnD_PointerExited, RoutingStrategies.Direct | RoutingStrategies.Bubble);

            // Set before the view model wiring, so anything reaching this view through Instance
            // sees the new view.
            Instance = this;
            // The delegates are wired only if the view model singleton already exists when this
            // view is constructed. If it is created later, this constructor wires nothing.
            if (WaveformViewModel.Instance is { } vm) { vm.GetMousePosition = GetMousePosition; vm.GetGrdWaveformWidth = GetGrdWaveformWidth; vm.GetGrdWaveformHeight = GetGrdWaveformHeight; vm.RemoveMarker = RemoveMarker; vm.SetMarkerText = SetMarkerText; vm.SetMarkerPosition = SetMarkerPosition; vm.ClearMarkerControls = ClearMarkerControls; vm.MoveMarkerControl = MoveMarkerControl; vm.GetMarkerInfo = GetMarkerInfo; }
        }

        public void CloseToolTip()
        {
            // Closes the tooltips of all three drag areas together. A press in any one of them
            // calls this, so no tooltip stays open during a drag.
            ToolTip.SetIsOpen(btnDND, false);
            ToolTip.SetIsOpen(btnDNDLeft, false);
            ToolTip.SetIsOpen(btnDNDRight, false);
        }

        /// <summary>
        /// Marker views are added to the grid after its own parts; every marker scan starts past
        /// those parts.
        /// </summary>
        private void OnInitialized(object? sender, EventArgs e)
        {
            // Counts the grid's own children before markers are appended. Marker scans start at
            // this index so they skip the grid's fixed parts.
            originChildrenCount = grdWaveform.Children.Count;
        }

        /// <summary>
        /// ロード時の処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void WaveformView_Loaded(object? sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// ドラッグアンドドロップ領域からポインタが離れた時のイベント
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnDnD_PointerExited(object? sender, PointerEventArgs e)
        {
            // Runs on every exit, whether or not a drag was started by the preceding press.
            MainWindowViewModel.Instance.FinishDnD();

            // MacOSツールチップネイティブウィンドウバグ？対応
            if (elvezo.Helper.Utils.IsMacOS())
            {
                // On macOS the tooltips of all three areas are closed explicitly whenever the
                // pointer leaves any of them.
                ToolTip.SetIsOpen(btnDND, false);
                ToolTip.SetIsOpen(btnDNDLeft, false);
                ToolTip.SetIsOpen(btnDNDRight, false);
            }

            // Marking the event handled stops it from bubbling on to the parent controls.
            e.Handled = true;
        }

        /// <summary>
        /// ドラッグアンドドロップ領域でポインタが離れた時のイベント
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnDnD_PointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            // Ends the drag on release. _leftDownPos is left as it is, so a later move with the
            // left button held can still start a drag from that old press point.
            MainWindowViewModel.Instance.FinishDnD();
            e.Handled = true;
        }

        /// <summary>
        /// ポインタが押された時のイベント
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnDnD_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Tooltips are closed on every press, before the button is checked.
            this.CloseToolTip();

            // 左クリックかどうかチェック
            PointerPoint point = (e as PointerEventArgs)!.GetCurrentPoint(e.Source as Visual);
            // Only a left press records a start point. Other buttons leave any earlier value in
            // place.
            if (point.Properties.IsLeftButtonPressed)
            {
                // The position is relative to e.Source, which is the same visual space the move
                // handler measures in.
                _leftDownPos = point.Position;
            } 
            e.Handled = true;
        }

        private void BtnDnD_PointerMoved(object? sender, PointerEventArgs e)
        {
            // 左クリック押下時
            PointerPoint point = e.GetCurrentPoint(e.Source as Visual);
            // Moves without the left button held do nothing except mark the event handled below.
            if (point.Properties.IsLeftButtonPressed)
            {
                // ドラッグ処理実装
                if (_leftDownPos == s_InvalidPoint)
                {
                    // No recorded press, or a drag already started from this press. The early
                    // return also leaves the event unhandled, so it keeps bubbling.
                    return;
                }

                // ドラッグ開始のしきい値（5px）以上動いた時にD&Dを開始する
                Point diff = point.Position - _leftDownPos;
                // The drag starts when either axis reaches five pixels. Example: a press at
                // (10,10) and a move to (13,14) give a diff of (3,4), so nothing happens. A move
                // to (16,12) gives X = 6 and starts the drag.
                if (Math.Abs(diff.X) < 5 && Math.Abs(diff.Y) < 5)
                {
                    return;
                }
                // Reset before DoDnD so further moves during the same press return at the check
                // above instead of starting a second drag.
                _leftDownPos = s_InvalidPoint;

                // The flag is set before DoDnD so the main view model can tell that this drag came
                // from the waveform.
                MainWindowViewModel.Instance.IsDnDFromWaveform = true;
                MainWindowViewModel.Instance.DoDnD(e);
            }

            // Reached both after a drag starts and for moves without the left button.
            e.Handled = true;
        }

        /// <summary>
        /// Waveform上に現在表示されているMarker数を取得する
        /// </summary>
        /// <returns></returns>
        public int GetMarkerCount()
        {
            // Counts only the four marker view types at or after originChildrenCount. Any other
            // control appended later is not counted.
            int count = 0;
            for (int i = originChildrenCount; i < this.grdWaveform.Children.Count; i++)
            {
                var child = this.grdWaveform.Children[i];
                var cueView = child as CueMarkerView;
                var regionView = child as RegionMarkerView;
                var loopView = child as LoopMarkerView;
                var syncView = child as SyncView;
                if (cueView != null || regionView != null || loopView != null || syncView != null)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Cue追加
        /// </summary>
        /// <param name="id">識別ID</param>
        /// <param name="curPos">追加位置</param>
        /// <param name="text">表示文字</param>
        /// <param name="isHide">表示・非表示</param>
        public void AddCueMarker(int id, Double curPos, string text, bool isHide)
        {
            // Cueマーカー追加
            var cueView = new CueMarkerView
            {
                id = id
            };
            // The id is set in the initializer, and position, text and visibility are set before
            // the view joins the grid.
            cueView.SetPos(curPos);
            cueView.SetText(text);
            // isHide is inverted, so true adds the marker hidden.
            cueView.IsVisible = !isHide;
            // Appending places the marker after the grid's own parts, inside the range that every
            // marker scan reads.
            this.grdWaveform.Children.Add(cueView);
        }

        /// <summary>
        /// Sync追加
        /// </summary>
        /// <param name="curPos">追加位置</param>
        /// <param name="isHide">表示・非表示</param>
        public void AddSync(Double curPos, bool isHide)
        {
            // Cueマーカー追加
            var syncView = new SyncView();
            // No id is assigned here. MoveMarkerControl finds a sync view by the id -1 rather than
            // by its id, while the other lookups compare syncView.id.
            syncView.SetPos(curPos);
            syncView.IsVisible = !isHide;
            this.grdWaveform.Children.Add(syncView);
        }

        /// <summary>
        /// Region追加
        /// </summary>
        /// <param name="id">識別ID</param>
        /// <param name="curPos">追加位置</param>
        /// <param name="width">追加幅</param>
        /// <param name="text">表示文字</param>
        /// <param name="isHide">表示・非表示</param>
        public void AddRegionMarker(int id, Double curPos, Double width, string text, bool isHide)
        {
            // Cueマーカー追加
            var regionView = new RegionMarkerView
            {
                id = id
            };
            // For regions, the bar width is applied before the text and the start position.
            regionView.SetBarWidth(width);
            regionView.SetText(text);
            regionView.SetPos(curPos);
            regionView.IsVisible = !isHide;
            this.grdWaveform.Children.Add(regionView);
        }

        /// <summary>
        /// Loop追加
        /// </summary>
        /// <param name="id">識別ID</param>
        /// <param name="curPos">追加位置</param>
        /// <param name="width">追加幅</param>
        /// <param name="text">表示文字</param>
        /// <param name="isHide">表示・非表示</param>
        public void AddLoopMarker(int id, Double curPos, Double width, string text, bool isHide)
        {
            // マーカー追加
            var loopView = new LoopMarkerView
            {
                id = id
            };
            // Loops use the same order as regions: bar width, then text, then start position.
            loopView.SetBarWidth(width);
            loopView.SetText(text);
            loopView.SetPos(curPos);
            loopView.IsVisible = !isHide;
            this.grdWaveform.Children.Add(loopView);
        }

        /// <summary>
        /// Markerの表示・非表示を切り替える
        /// </summary>
        /// <param name="id">識別ID</param>
        /// <param name="isHide">表示・非表示</param>
        public void HideMarkerAt(int id, bool isHide)
        {
            // The scan never breaks. Every marker of any type whose id matches changes visibility,
            // not just the first one found.
            for (int i = originChildrenCount; i < this.grdWaveform.Children.Count; i++)
            {
                var child = this.grdWaveform.Children[i];
                var cueView = child as CueMarkerView;
                var regionView = child as RegionMarkerView;
                var loopView = child as LoopMarkerView;
                var syncView = child as SyncView;
                if (cueView != null)
                {
                    if (cueView.id == id)
                    {
                        cueView.IsVisible = !isHide;
                    }
                }
                else if (regionView != null)
                {
                    if (regionView.id == id)
                    {
                        regionView.IsVisible = !isHide;
                    }
                }
                else if (loopView != null)
                {
                    if (loopView.id == id)
                    {
                        loopView.IsVisible = !isHide;
                    }
                }
                else if (syncView != null)
                {
                    if (syncView.id == id)
                    {
                        syncView.IsVisible = !isHide;
                    }
                }
            }
        }

        /// <summary>
        /// Waveform上の指定IDのマーカーを削除する
        /// </summary>
        /// <param name="idx">識別ID</param>
        /// <returns>Region/Loop情報の更新要否</returns>
        public bool RemoveMarker(int idx)
        {
            // count serves as the loop index into the children.
            var count = 0;
            bool bChanged = false;

            // The scan stops at the first marker whose id matches, so at most one control is
            // removed per call.
            for (count = originChildrenCount; count < this.grdWaveform.Children.Count; count++)
            {
                var child = this.grdWaveform.Children[count];
                CueMarkerView? cueView = child as CueMarkerView;
                RegionMarkerView? regionView = child as RegionMarkerView;
                LoopMarkerView? loopView = child as LoopMarkerView;
                SyncView? syncView = child as SyncView;
                if (cueView != null)
                {
                    if (cueView.id == idx)
                    {
                        // The loop breaks right after Remove, so it never continues over the
                        // indices that shifted.
                        this.grdWaveform.Children.Remove(cueView);
                        break;
                    }
                }
                else if (regionView != null)
                {
                    if (regionView.id == idx)
                    {
                        this.grdWaveform.Children.Remove(regionView);
                        // Only region and loop removals return true. Removing a cue or sync
                        // marker, or finding no match, returns false.
                        bChanged = true;
                        break;
                    }
                }
                else if (loopView != null)
                {
                    if (loopView.id == idx)
                    {
                        this.grdWaveform.Children.Remove(loopView);
                        bChanged = true;
                        break;
                    }
                }
                else if (syncView != null)
                {
                    if (syncView.id == idx)
                    {
                        this.grdWaveform.Children.Remove(syncView);
                        break;
                    }
                }
            }
            return bChanged;
        }

        /// <summary>
        /// マーカー移動
        /// </summary>
        /// <param name="info">
        /// {id,time,keepEnd}
        /// timeはシーク不要
        /// </param>
        /// <returns></returns>
        public bool MoveMarkerControl(List<double> info)
        {
            // Returns true whenever info has two or three entries, even if no marker matched. Any
            // other length returns false and nothing moves.
            bool bRet = false;
            if (info.Count == 2 || info.Count == 3)
            {
                // The id travels as a double. The cast truncates toward zero, so 3.0 becomes 3.
                int id = (int)info[0];
                double curPos = info[1];
                bool? keepEnd = null;
                // A third entry selects the region and loop mode. Convert.ToBoolean of a double is
                // true for any nonzero value. Example: {3, 12.5, 0} gives keepEnd false, so a loop
                // or region with id 3 gets SetPosWithKeepEnd(12.5).
                if (info.Count == 3)
                {
                    // Regionは終了位置指定、キープエンド指定あり
                    keepEnd = Convert.ToBoolean(info[2]);
                }

                // The types are checked in this order: cue, sync, loop, region. The first match of
                // the right kind ends the scan.
                for (int i = originChildrenCount; i < this.grdWaveform.Children.Count; i++)
                {
                    var child = this.grdWaveform.Children[i];
                    CueMarkerView? cueView = child as CueMarkerView;
                    RegionMarkerView? regionView = child as RegionMarkerView;
                    LoopMarkerView? loopView = child as LoopMarkerView;
                    SyncView? syncView = child as SyncView;
                    if (cueView != null)
                    {
                        if (cueView.id == id)
                        {
                            cueView.SetPos(curPos);
                            break;
                        }
                    }
                    else if (syncView != null)
                    {
                        // A sync view matches only when the id passed in is -1, whatever its own
                        // id is. The first sync view found is the one moved.
                        if (id == -1)
                        {
                            syncView.SetPos(curPos);
                            break;
                        }
                    }
                    else if (loopView != null)
                    {
                        if (loopView.id == id)
                        {
                            // No third entry means SetPos. False calls SetPosWithKeepEnd, and true
                            // calls SetEndPos.
                            if (keepEnd == null)
                            {
                                // 開始位置指定
                                loopView.SetPos(curPos);
                                break;
                            }
                            else if (keepEnd == false)
                            {
                                // 同じ幅を維持して移動
                                loopView.SetPosWithKeepEnd(curPos);
                                break;
                            }
                            else
                            {
                                // 終了位置指定
                                loopView.SetEndPos(curPos);
                                break;
                            }
                        }
                    }
                    else if (regionView != null)
                    {
                        if (regionView.id == id)
                        {
                            if (keepEnd == null)
                            {
                                // 開始位置指定
                                regionView.SetPos(curPos);
                                break;
                            }
                            else if (keepEnd == false)
                            {
                                // 同じ幅を維持して移動
                                regionView.SetPosWithKeepEnd(curPos);
                                break;
                            }
                            else
                            {
                                // 終了位置指定
                                regionView.SetEndPos(curPos);
                                break;
                            }
                        }
                    }
                }
                bRet = true;
            }
            return bRet;
        }

        /// <summary>
        /// Markerのテキストを変更する
        /// </summary>
        /// <param name="info">
        /// {idx,text}
        /// idxはマーカーID（Sync/Syncend時は0）
        /// </param>
        /// <returns>処理結果</returns>
        public bool SetMarkerText(List<string> info)
        {
            // Only null returns false. Any other list returns true, whether or not a marker
            // matched. The list must hold at least two entries.
            if (info == null)
            {
                return false;
            }
            // Convert.ToInt32 parses the string and throws FormatException if it is not an
            // integer.
            int id = Convert.ToInt32(info[0]);
            string text = info[1];

            for (int i = originChildrenCount; i < this.grdWaveform.Children.Count; i++)
            {
                var child = this.grdWaveform.Children[i];
                CueMarkerView? cueView = child as CueMarkerView;
                RegionMarkerView? regionView = child as RegionMarkerView;
                LoopMarkerView? loopView = child as LoopMarkerView;
                SyncView? syncView = child as SyncView;
                // Only cue, region and loop views receive the text. A sync view is skipped even if
                // its id matches.
                if (cueView != null)
                {
                    if (cueView.id == id)
                    {
                        cueView.SetText(text);
                        break;
                    }
                }
                else if (regionView != null)
                {
                    if (regionView.id == id)
                    {
                        regionView.SetText(text);
                        break;
                    }
                }
                else if (loopView != null)
                {
                    if (loopView.id == id)
                    {
                        loopView.SetText(text);
                        break;
                    }
                }
            }
            return true;

        }

        /// <summary>
        /// Markerの位置を調整する
        /// </summary>
        /// <param name="info">
        /// {idx,time}
        /// idxはマーカーID（Sync/Syncend時は0）
        /// </param>
        /// <returns>処理結果</returns>
        public bool SetMarkerPosition(List<string> info)
        {
            if (info == null)
            {
                return false;
            }
            int id = Convert.ToInt32(info[0]);
            double time = Convert.ToDouble(info[1]);

            for (int i = originChildrenCount; i < this.grdWaveform.Children.Count; i++)
            {
                var child = this.grdWaveform.Children[i];
                CueMarkerView? cueView = child as CueMarkerView;
                RegionMarkerView? regionView = child as RegionMarkerView;
                LoopMarkerView? loopView = child as LoopMarkerView;
                SyncView? syncView = child as SyncView;
                // Every matching marker type goes through SetPos. Region and loop widths are not
                // passed, and sync views are never moved here.
                if (cueView != null)
                {
                    if (cueView.id == id)
                    {
                        cueView.SetPos(time);
                        break;
                    }
                }
                else if (regionView != null)
                {
                    if (regionView.id == id)
                    {
                        regionView.SetPos(time);
                        break;
                    }
                }
                else if (loopView != null)
                {
                    if (loopView.id == id)
                    {
                        loopView.SetPos(time);
                        break;
                    }
                }
            }
            return true;

        }

        /// <summary>
        /// マーカー位置情報取得
        /// </summary>
        /// <param name="idx">id</param>
        /// <returns>{time,barWidth}</returns>
        public List<double> GetMarkerInfo(int idx) {
            // An empty list means no marker has the id. A match gives two entries: position, then
            // bar width.
            List<double> retInfo = new List<double>();

            for (int i = originChildrenCount; i < this.grdWaveform.Children.Count; i++)
            {
                var child = this.grdWaveform.Children[i];
                CueMarkerView? cueView = child as CueMarkerView;
                RegionMarkerView? regionView = child as RegionMarkerView;
                LoopMarkerView? loopView = child as LoopMarkerView;
                SyncView? syncView = child as SyncView;
                if (cueView != null)
                {
                    if (cueView.id == idx)
                    {
                        retInfo.Add(cueView.GetPos());
                        // Cue and sync markers have no bar, so their width entry is 0.
                        retInfo.Add(0);
                        break;
                    }
                }
                else if (regionView != null)
                {
                    if (regionView.id == idx)
                    {
                        retInfo.Add(regionView.GetPos());
                        retInfo.Add(regionView.GetBarWidth());
                        break;
                    }
                }
                else if (loopView != null)
                {
                    if (loopView.id == idx)
                    {
                        retInfo.Add(loopView.GetPos());
                        retInfo.Add(loopView.GetBarWidth());
                        break;
                    }
                }
                else if (syncView != null)
                {
                    if (syncView.id == idx)
                    {
                        retInfo.Add(syncView.GetPos());
                        retInfo.Add(0);
                        break;
                    }
                }
            }
            return retInfo;
        }

        /// <summary>
        /// マーカー除去
        /// </summary>
        /// <returns>除去したか</returns>
        public bool ClearMarkerControls()
        {
            // Indices are collected during the foreach and removed afterward, so the collection is
            // not changed while it is being enumerated.
            List<int> removeMarkers = new List<int>();
            
            int count = 0;
            // This scan covers all children from index 0, not only those after
            // originChildrenCount.
            foreach (var child in this.grdWaveform.Children)
            {
                CueMarkerView? cueView = child as CueMarkerView;
                RegionMarkerView? regionView = child as RegionMarkerView;
                LoopMarkerView? loopView = child as LoopMarkerView;
                SyncView? syncView = child as SyncView;

                if (cueView != null || regionView != null || loopView != null || syncView != null)
                {
                    removeMarkers.Add(count);
                }
                count++;
            }
            // Removing from the highest index down keeps the lower indices valid. Example: with
            // markers at 3 and 5, removing 3 first would shift the marker at 5 to 4.
            for (int i = removeMarkers.Count - 1; i >= 0; i--)
            {
                this.grdWaveform.Children.RemoveAt(removeMarkers[i]);
            }
            // After the removal, marker scans start past every child that remains, including any
            // non-marker controls appended after the first count.
            this.originChildrenCount = this.grdWaveform.Children.Count;
            // Always returns true, even when nothing was removed.
            return true;
        }

        /// <summary>
        /// 全マーカー表示・非表示切り替え
        /// </summary>
        /// <param name="isHide">表示・非表示</param>
        public void HideMarkers(bool isHide)
        {
            // 表示非表示切り替え
            for (int i = originChildrenCount; i < this.grdWaveform.Children.Count; i++)
            {
                var child = this.grdWaveform.Children[i];
                var cueView = child as CueMarkerView;
                var regionView = child as RegionMarkerView;
                var loopView = child as LoopMarkerView;
                var syncView = child as SyncView;
                // Only the four marker types change. Other children keep their current visibility.
                if (cueView != null)
                {
                    cueView.IsVisible = !isHide;
                }
                else if (regionView != null)
                {
                    regionView.IsVisible = !isHide;
                }
                else if (loopView != null)
                {
                    loopView.IsVisible = !isHide;
                }
                else if (syncView != null)
                {
                    syncView.IsVisible = !isHide;
                }
            }
        }

        /// <summary>
        /// キーダウン時の処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnWaveformView_KeyDown(object? sender, KeyEventArgs e)
        {

        }

        /// <summary>
        /// メニューのクローズ時処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void GrdWaveform_MenuClosed(object? sender, EventArgs e)
        {
            // メニューを開くと、メニューが開いた時点ではカーソルが変わらないようで
            // 開いてからカーソル変更しているっぽい。
            // なので、クローズ時の処理を追加する形で対応
            var grid = this.Find<Grid>("grdWaveform")!;
            // Puts back the Hand cursor that GrdWaveform_MenuOpened replaced with Arrow.
            grid.Cursor = new Cursor(StandardCursorType.Hand);
        }

        /// <summary>
        /// Waveformのメニューを開いた時の処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void GrdWaveform_MenuOpened(object? sender, EventArgs e)
        {
            var grid = this.Find<Grid>("grdWaveform")!;

            // The cursor switches to Arrow while the menu is open, before the view model is
            // notified.
            grid.Cursor = new Cursor(StandardCursorType.Arrow);

            // Assumes the DataContext is a WaveformViewModel.
            var wfVm = (this.DataContext as WaveformViewModel)!;
            wfVm.OnGrdWaveform_MenuOpened();
        }

        /// <summary>
        /// マウス位置取得
        /// </summary>
        /// <returns></returns>
        public Point GetMousePosition(PointerEventArgs e)
        {
            // Coordinates are relative to grdWaveform, the same grid the marker controls are
            // placed in.
            return e.GetPosition(this.grdWaveform);
        }

        /// <summary>
        /// 波形表示部の幅を取得
        /// </summary>
        /// <returns>幅</returns>
        public double GetGrdWaveformWidth()
        {
            // Bounds holds the size from the last layout pass, so it is 0 before the grid's first
            // layout.
            return this.grdWaveform.Bounds.Width;
        }

        /// <summary>
        /// 波形表示部の高さを取得
        /// </summary>
        /// <returns>高さ</returns>
        public double GetGrdWaveformHeight()
        {
            // Like the width, the height reads 0 until the grid has been laid out.
            return this.grdWaveform.Bounds.Height;
        }
    }
}

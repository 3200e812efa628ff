/*
 * Handles mouse release on the waveform grid, where the span between press and release decides
 * among a seek, a yellow playback range (Shift held) or a zoom into the dragged frames. Zoom
 * history is kept as a flat list of start/end frame pairs with zoomLevel indexing the current
 * pair, and the unzoom, splitter and resize handlers redraw the waveform bitmap from the current
 * _zoomStart/_zoomEnd. The batch builder selects each result row in turn on the UI thread, waits
 * for rendering and writes a cached waveform for large or compressed files, pumping the dispatcher
 * so progress and cancel stay live. The details panel fills a two-column table from a
 * BackgroundWorker whose completion sorts the keys and adds rows under a lock on the table.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Data;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using System.Windows.Resources;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Xml.Linq;
using System.Xml.Serialization;
using ElveZo.Configuration;
using ElveZo.Configuration.Windows;
using ElveZo.Configuration.Windows.XmlSchema;
using ElveZo.Extensions;
using ElveZo.Extensions.Methods;
using ElveZo.Extensions.Office;
using Microsoft.VisualBasic.FileIO;
using Microsoft.Win32;
using TaskDialog;
using TaskDialogInterop;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Fx;
using Un4seen.Bass.AddOn.Mix;
using Un4seen.Bass.Misc;
using WPFToolkit;
using System.Runtime.InteropServices.ComTypes;

namespace ElveZo {
    public partial class WindowMain : Window {
        #region GUI Window Events
        /// <summary>
        /// Ends the drag begun on mouse down (clkDown holds the press X), so it relies on that
        /// handler having run first; with Shift held the zoom selection box is left visible.
        /// </summary>
        private void grdWaveform_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            mouseDown = false;
            this.selectionBox.Visibility = System.Windows.Visibility.Hidden;
            if (!( Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))) { this.selectionZoom.Visibility = System.Windows.Visibility.Hidden; }
            if (WF2 != null) {
                SelectedRow row;
                // With no region file name the row comes from the grid selection; otherwise a row
                // is built from that path's folder and file name only, so its id keeps its default
                // value.
                if (sFileWithoutRegionName.Length == 0) { row = this.GetFileInfo(); } else { row = new SelectedRow(); row.sFolder = System.IO.Path.GetDirectoryName(sFileWithoutRegionName); row.sSourceFilename = System.IO.Path.GetFileName(sFileWithoutRegionName); }

                
                // Playback is started only when the stream is not already playing and Shift is not
                // held, so a Shift-drag that defines a range does not restart the file.
                if (Bass.BASS_ChannelIsActive(_SoundPlayer.Stream) != BASSActive.BASS_ACTIVE_PLAYING) {
                    if (!(Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))) {
                        _SoundPlayer.Play(row.sFullPath);
                        _SoundPlayer._IsPaused=false;
                        this.selectionRange.Visibility = System.Windows.Visibility.Hidden;
                    }
                }

                // A release left of the grid gives a negative X, which is clamped to 0; there is
                // no clamp at the right edge.
                int start = Convert.ToInt32((e.GetPosition(this.grdWaveform)).X);
                int width = Convert.ToInt32(this.grdWaveform.ActualWidth);
                if (start < 0) { start = 0; }
                // Both the release and press positions are mapped to bytes against the zoom window
                // in force during the drag, and only then are _zoomStart/_zoomEnd overwritten with
                // the selected frames.
                long currentPos = WF2.GetBytePositionFromX(start, width, _zoomStart, _zoomEnd);
                long clkDownPos = WF2.GetBytePositionFromX(clkDown, width, _zoomStart, _zoomEnd);
                this._zoomStart = WF2.Position2Frames(clkDownPos);
                this._zoomEnd = WF2.Position2Frames(currentPos);
                this.grdWaveform.ReleaseMouseCapture();
                // Keeps start below end for a right-to-left drag and moves clkDownPos to the
                // earlier point, so the seek below always lands on the left edge; e.g. press at
                // x=300 and release at x=100 seeks to the byte at x=100.
                if (this._zoomStart > this._zoomEnd) {
                    int tmp = this._zoomStart;
                    this._zoomStart = this._zoomEnd;
                    this._zoomEnd = tmp;
                    clkDownPos = currentPos;
                }
                // A span of 30 frames or less is treated as a click and only seeks; e.g. frames
                // 1000 and 1025 fail 1000 < 995 and take the else branch.
                if (this._zoomStart < (this._zoomEnd - 30)) {
                    if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)) {
                        // Shift-drag: both channels are moved to the range start, the second only
                        // in split-stereo mode so the two stay aligned.
                        BassMix.BASS_Mixer_ChannelSetPosition(_SoundPlayer.Stream, clkDownPos);
                    if (_SoundPlayer._IsSplitStereo) { BassMix.BASS_Mixer_ChannelSetPosition(_SoundPlayer.Stream2, clkDownPos); }


                        // The range is stored and shown in bytes; mrkEndTime is computed from the
                        // release position currentPos, which the swap above leaves unchanged.
                        this._rangeStart = WF2.Frame2Bytes(this._zoomStart);
                        this._rangeEnd = WF2.Frame2Bytes(this._zoomEnd);
                        this.lblStartRange.Content = (Int64)this._rangeStart;
                        this.lblEndRange.Content = (Int64)this._rangeEnd;
                        this.mrkEndTime = Bass.BASS_ChannelBytes2Seconds(_SoundPlayer.Stream, currentPos);
                        // Setting the pause position to the range start makes a later resume begin
                        // at the yellow range.
                        _SoundPlayer._PausePos = clkDownPos;
                        // The in marker goes at the smaller X and the out marker near the larger
                        // X, whichever direction the drag went.
                        if (clkDown < start) {
                            this.mrkInYellow.Margin = new Thickness(clkDown, 0, 0, 0);
                            this.mrkOutYellow.Margin = new Thickness(start - 16, 0, 0, 0);
                        }
                        else {
                            this.mrkInYellow.Margin = new Thickness(start, 0, 0, 0);
                            this.mrkOutYellow.Margin = new Thickness(clkDown - 15, 0, 0, 0);
                        }
                        this.selectionRange.Opacity = 0.2D;
                        this.mrkInYellow.Visibility = System.Windows.Visibility.Visible;
                        this.mrkOutYellow.Visibility = System.Windows.Visibility.Visible;
                        this._zoomStartBytes = WF2.Frame2Bytes(this._zoomStart);
                        this._zoomEndBytes = WF2.Frame2Bytes(this._zoomEnd);

                        // The range byte values and labels set above stay in place; only the
                        // on-screen range elements are hidden.
                        if (this.TabState == 1 || this.TabState == 4) { // Disable RED Selectionbox if on Results Tab
                            this.selectionBox.Visibility = System.Windows.Visibility.Hidden;
                            this.selectionZoom.Visibility = System.Windows.Visibility.Hidden;
                            this.selectionRange.Visibility = System.Windows.Visibility.Hidden;
                            this.mrkInYellow.Visibility = System.Windows.Visibility.Collapsed;
                            this.mrkOutYellow.Visibility = System.Windows.Visibility.Collapsed;
                            if (this.TabState == 4) {this.ShowMessageBox( true ,@"
 Yellow Range functions Disabled for PeekTree records!!",false);}
                        }
                        // _zoomStart/_zoomEnd were overwritten with the selection, so they are
                        // restored from the current zoom-list pair, or to -1 when not zoomed, the
                        // same value the full unzoom uses.
                        if (this._zoomed) {
                            this._zoomStart = ((Int32)((this.zoomList[this.zoomLevel])));
                            this._zoomEnd = ((Int32)((this.zoomList[(this.zoomLevel + 1)])));
                        }
                        else {
                            this._zoomStart = -1;
                            this._zoomEnd = -1;
                        }
                    }
                    else {
                        // Plain drag zooms in: the selected frames become the new window, playback
                        // moves to its start, the bitmap is redrawn for that window and the pair
                        // is pushed onto the zoom history.
                        this._zoomStartBytes = WF2.Frame2Bytes(this._zoomStart);
                        this._zoomEndBytes = WF2.Frame2Bytes(this._zoomEnd);
                        BassMix.BASS_Mixer_ChannelSetPosition(_SoundPlayer.Stream, clkDownPos);
                    if (_SoundPlayer._IsSplitStereo) { BassMix.BASS_Mixer_ChannelSetPosition(_SoundPlayer.Stream2, clkDownPos); }
                        this.imgWaveform.Source = this.BitmapSourceFromImage(WF2.CreateBitmap(((Int32)(this.grdWaveform.ActualWidth)), ((Int32)(this.grdWaveform.ActualHeight)), this._zoomStart, this._zoomEnd, true));
                        this.AddToZoomList();
                        this.lblStart.Content = this._zoomStart;
                        this.lblEnd.Content = this._zoomEnd;
                        this.lblStartBytes.Content = (Int64)this._zoomStartBytes;
                        this.lblEndBytes.Content = (Int64)this._zoomEndBytes;
                        // A zoom clears any yellow range shown in the labels.
                        this.lblStartRange.Content = "-1";
                        this.lblEndRange.Content = "-1";
                        this._zoomed = true;
                        this.DrawMarkers();
                    }
                }
                else {
                    // Click path: drops the range labels, seeks to the click and restores the zoom
                    // bounds that were overwritten above.
                    this.lblStartRange.Content = "-1";
                    this.lblEndRange.Content = "-1";
                    BassMix.BASS_Mixer_ChannelSetPosition(_SoundPlayer.Stream, clkDownPos);
                    if (_SoundPlayer._IsSplitStereo) { BassMix.BASS_Mixer_ChannelSetPosition(_SoundPlayer.Stream2, clkDownPos); }
                    if (this._zoomed) {
                        this._zoomStart = ((Int32)((this.zoomList[this.zoomLevel])));
                        this._zoomEnd = ((Int32)((this.zoomList[(this.zoomLevel + 1)])));
                    }
                    else {
                        this._zoomStart = -1;
                        this._zoomEnd = -1;
                        // On tab 0 with markers enabled, clicking outside the active sound time
                        // (StartBytes up to StartBytes + LengthBytes) deactivates it and hides its
                        // markers; a click inside leaves them as they are.
                        if (this.TabState == 0 && ! this.mnuDisablePlaybackMarkers.IsChecked && this._SoundTimes.ContainsKey(row.id) && this._SoundTimes[row.id].isActive) {    // Reset Markers if exit range.
                            if (clkDownPos < this._SoundTimes[row.id].StartBytes || clkDownPos > (this._SoundTimes[row.id].StartBytes + this._SoundTimes[row.id].LengthBytes)) {
                                this._SoundTimes[row.id].isActive = false;
                                this.mrkIn.Visibility = System.Windows.Visibility.Hidden;
                                this.mrkOut.Visibility = System.Windows.Visibility.Hidden;
                            }
                        }
                    }
                    this.selectionBox.Visibility = System.Windows.Visibility.Hidden;
                    this.selectionZoom.Visibility = System.Windows.Visibility.Hidden;
                    this.selectionRange.Visibility = System.Windows.Visibility.Hidden;
                }
            } 
        }

        /// <summary>
        /// zoomList holds pairs at even indexes and zoomLevel points at the current pair's start;
        /// any pairs after the current one are discarded before the new pair is appended.
        /// </summary>
        private void AddToZoomList() {
            if (this.zoomList.Count > this.zoomLevel + 2) {
                this.zoomList.RemoveRange(this.zoomLevel + 2, this.zoomList.Count - (this.zoomLevel + 2));
            }
            this.zoomList.Add(this._zoomStart);
            this.zoomList.Add(this._zoomEnd);
            // The first pair stays at level 0; later pushes advance by one pair. Example: empty
            // list gives [a,b] at level 0, a second zoom gives [a,b,c,d] at level 2, and zooming
            // after stepping back to level 0 trims to [a,b] and then appends.
            if (this.zoomList.Count > 2) {
                this.zoomLevel += 2;
            }
        }
        
        /// <summary>
        /// Steps back one pair; the pairs after it remain in zoomList until the next AddToZoomList
        /// trims them.
        /// </summary>
        private void UnZoomWaveOneLevel() {
            this.selectionZoom.Visibility = System.Windows.Visibility.Hidden;
            this.selectionRange.Visibility = System.Windows.Visibility.Hidden;
            this.mrkInYellow.Visibility = System.Windows.Visibility.Collapsed;
            this.mrkOutYellow.Visibility = System.Windows.Visibility.Collapsed;
            
            this.zoomLevel -= 2;
            // Stepping back from level 0 leaves no earlier pair, so the waveform is fully unzoomed
            // instead.
            if (this.zoomLevel < 0) {
                this.zoomLevel = 0;
                this.UnZoomWaveformFull();
                return;
            } else {
                this._zoomStart = ((Int32)((this.zoomList[this.zoomLevel])));
                this._zoomEnd = ((Int32)((this.zoomList[(this.zoomLevel + 1)])));
                this._zoomStartBytes = WF2.Frame2Bytes(this._zoomStart);
                this._zoomEndBytes = WF2.Frame2Bytes(this._zoomEnd);
                this.imgWaveform.Source = this.BitmapSourceFromImage(WF2.CreateBitmap(((Int32)(this.grdWaveform.ActualWidth)), ((Int32)(this.grdWaveform.ActualHeight)), this._zoomStart, this._zoomEnd, true));
                this.lblStart.Content = this._zoomStart;
                this.lblEnd.Content = this._zoomEnd;
                this.lblStartRange.Content = "-1";
                this.lblEndRange.Content = "-1";
                this.lblStartBytes.Content = (Int64)this._zoomStartBytes;
                this.lblEndBytes.Content = (Int64)this._zoomEndBytes;
                this.DrawMarkers();
            }
        }
        
        
        /// <summary>
        /// Does nothing unless _zoomed; otherwise resets every label to -1, empties the history and
        /// redraws with -1 bounds, the unzoomed state.
        /// </summary>
        private void UnZoomWaveformFull() {
            this.selectionZoom.Visibility = System.Windows.Visibility.Hidden;
            this.selectionRange.Visibility = System.Windows.Visibility.Hidden;
            this.selectionZoom.Visibility = System.Windows.Visibility.Hidden;
            this.selectionRange.Visibility = System.Windows.Visibility.Hidden;
            this.mrkInYellow.Visibility = System.Windows.Visibility.Collapsed;
            this.mrkOutYellow.Visibility = System.Windows.Visibility.Collapsed;
            
                if (this._zoomed) {
                    try {
                        this.lblStart.Content = "-1";
                        this.lblEnd.Content = "-1";
                        this.lblStartBytes.Content = "-1";
                        this.lblEndBytes.Content = "-1";
                        this.lblStartRange.Content = "-1";
                        this.lblEndRange.Content = "-1";
                        this.zoomList.Clear();
                        this.zoomLevel = 0;
                        this._zoomed = false;
                        this._zoomStart = -1;
                        this._zoomEnd = -1;
                        this.imgWaveform.Source =this.BitmapSourceFromImage( WF2.CreateBitmap(((Int32)(this.grdWaveform.ActualWidth)), ((Int32)(this.grdWaveform.ActualHeight)), this._zoomStart, this._zoomEnd, true));
                    }
                    catch (Exception e) {
                        Utils.LogWrite(LogEventType.Error, "UnZoomWaveformFull: " + e.Message);
                    }
                }

        }

        /// <summary>
        /// The waveform image is cleared for the duration of the splitter drag and rebuilt at the
        /// new grid size in DragCompleted.
        /// </summary>
        private void gridSplitter_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e) {
            this.imgWaveform.Source = null;
            this.selectionBox.Visibility = System.Windows.Visibility.Hidden;
            this.selectionZoom.Visibility = System.Windows.Visibility.Hidden;
            this.selectionRange.Visibility = System.Windows.Visibility.Hidden;
        }

        /// <summary>
        /// Redraws only when a waveform is loaded, then repositions the playhead for the new width
        /// and returns focus to the results grid.
        /// </summary>
        private void gridSplitter_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e) {
            if (WF2 != null) {
                this.imgWaveform.Source = this.BitmapSourceFromImage(WF2.CreateBitmap(((Int32)(this.grdWaveform.ActualWidth)), ((Int32)(this.grdWaveform.ActualHeight)), this._zoomStart, this._zoomEnd, true));
                this.DrawPlayHead();
                this.mrkPlayHead.Visibility = System.Windows.Visibility.Visible;
                System.Windows.Input.Keyboard.Focus(this.dataGridResults);
            }
        }

        /// <summary>
        /// Every size change saves the window's size, position and state to user preferences before
        /// redrawing the waveform at the new size.
        /// </summary>
        private void WindowMain_SizeChanged(object sender, SizeChangedEventArgs e) {
            var userPreferences = new UserPreferences { WindowHeight = this.Height, WindowWidth = this.Width, WindowTop = this.Top, WindowLeft = this.Left, WindowState = this.WindowState };
            userPreferences.Save();
            if (WF2 != null) {
                this.DrawPlayHead();
                this.imgWaveform.Source = this.BitmapSourceFromImage(WF2.CreateBitmap(((Int32)(this.grdWaveform.ActualWidth)), ((Int32)(this.grdWaveform.ActualHeight)), this._zoomStart, this._zoomEnd, true));
            }
        }
        #endregion GUI Window Events

        #region MENU  ITEMS
        private void mnuRebuildWaveform_Click(object sender, RoutedEventArgs e) {
            this.HideMainMenu_BeginStoryboard.Storyboard.Begin();
            this.RedrawWaveform();
        }


        /// <summary>
        /// Runs synchronously on the UI thread, selecting each result row so dgdGlobalRowChanged
        /// loads it; the cancel flag can change only during the dispatcher pump at the end of each
        /// iteration.
        /// </summary>
        private void BuildAllWaveforms() {
            // Caching is switched on first, so the per-row cache check is taken unless something
            // during the loop unchecks it.
            mnuWaveformCaching.IsChecked = true;
            bRendered = false;
            int iCount = dataGridResults.Items.Count;
            if (iCount == 0) { return; }
            _SoundPlayer.InitBASS();
            int iItem = 0;
            cancelBuildAllWaveForms = false;

            // Each row is rebuilt from the id, folder, description, filename and index columns,
            // with the folder passed through substPath.
            foreach (System.Data.DataRowView dr in dataGridResults.Items) {
                if (cancelBuildAllWaveForms) { _SoundPlayer.Stop(); break; }
                SelectedRow row = new SelectedRow();
                System.Data.DataRow drw = dr.Row;
                row.id = Convert.ToInt32(drw["id"].ToString());
                row.sFolder = substPath(drw["folder"].ToString());
                row.sDescription = drw["description"].ToString();
                row.sSourceFilename = drw["filename"].ToString();
                row.index = Convert.ToInt32(drw["index"].ToString());

                this.dataGridResults.SelectedItem = dr;
                this.dataGridResults.ScrollIntoView(dr);
                this.bDrawWaveFormFinish = true;
                this.dgdGlobalRowChanged(row);

                if (mnuWaveformCaching.IsChecked) {

                    // Compressed formats are always cached; the file extension is lowercased
                    // before comparing against this list.
                    string[] sWords = { ".mp3", ".ogg", ".wma", ".wmv", ".m4a", ".mp4", ".aac", ".flac" };
                    FileInfo fi = new FileInfo( substPath ( row.sFullPath ));
                    bool match = false;
                    string extension = fi.Extension;
                    foreach (string s in sWords) {
                        if (s.CompareTo(extension.ToLower()) == 0) {
                            match = true;
                            break;
                        }
                    }
                    // File.Exists is tested first so fi.Length is not read for a missing file,
                    // which would throw; the size limit is 10,000,000 bytes.
                    if((File.Exists(substPath(row.sFullPath)) && fi.Length > 10000000L) || match) {    // 10MB or mp3, ogg, wma, wmv, m4a, mp4, aac, flac.
                        CreateCachePath(row);
                        if (WF2 != null) {
                            // Polls in 100 ms steps until the current waveform has finished
                            // rendering before saving it, blocking the UI thread meanwhile.
                            while (!WF2.IsRendered) { Thread.Sleep(100); }
                        }
                        // A row already having its .wf file under sCachePath is skipped, so
                        // rerunning the build only writes missing entries.
                        if (!File.Exists(substPath(sCachePath + row.sFilenameOnly + ".wf"))) {
                            WaveformSave(row);
                            WaveformLoad(row);
                        }
                    }
                }
                iItem++;
                // Progress is a percentage of rows processed; e.g. 3 of 12 rows gives 25.
                this.progressBar.Value = ((double)iItem * 100) / ((double)iCount);
                    // Invoking an empty delegate synchronously at Background priority lets pending
                    // higher-priority work, such as rendering, layout and the cancel click, run
                    // before the next row.
                    Dispatcher.CurrentDispatcher.Invoke(DispatcherPriority.Background, new ThreadStart(delegate {return;
                    }));
            }
        }


        /// <summary>
        /// Shows the import panel as a progress overlay, builds all waveforms synchronously, then
        /// hides the panel once the loop ends or is cancelled.
        /// </summary>
        private void mnuBuildAllWaveforms_Click(object sender, RoutedEventArgs e) {
            this.HideMainMenu_BeginStoryboard.Storyboard.Begin();
            this.grdImport.Visibility = System.Windows.Visibility.Visible;
            this.automaticUpdater.Visibility = System.Windows.Visibility.Collapsed;
            this.lblImport.Content = "Building Waveforms: [x] Button to Cancel";
            this.progressBar.Value = 0;
            this.BuildAllWaveforms();
            this.grdImport.Visibility = System.Windows.Visibility.Collapsed;
            this.lblImport.Content = "";
        }
        #endregion MENU  ITEMS


        /// <summary>
        /// Returns while settings is null, since selection events can fire before settings exist.
        /// </summary>
        private void cmbMaxRecords_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (settings == null) { return; }
            ComboBoxItem item = this.cmbMaxRecords.SelectedItem as ComboBoxItem;
            string[] sSplit = item.Content.ToString().Split(':');	// Split 1:1000 at ':'
            // Only item text without a ':' is parsed; text that splits into several parts leaves
            // iMaxRecords unchanged. A non-numeric value sets -1, and a numeric one is parsed a
            // second time into the same value.
            if (sSplit.Length == 1) {
                string s = sSplit[0];
                if (!int.TryParse(s, out settings.iMaxRecords)) {
                    settings.iMaxRecords = -1; // disable quick loadtime
                } else { settings.iMaxRecords = Convert.ToInt32(s); }
            }
        }

        #region Details Panel
/// <summary>
/// Create the details table
/// </summary>
    public void CreateDetailsColumns() {
        // Adding the columns twice would throw a duplicate-name error, so this runs once per
        // table.
        lock (detailsTable) {
            this.detailsTable.Columns.Add("Field", typeof(string));
            this.detailsTable.Columns.Add("Value", typeof(string));
        }
    }

    /// <summary>
    /// Clear the details table and put a blank entry
    /// </summary>
    public void ClearDetails() {
        // A single blank row is left so the grid is not empty; AcceptChanges marks the rows as
        // unchanged.
        lock (detailsTable) {
            this.detailsTable.Rows.Clear();
            System.Data.DataRow emptyMessage = this.detailsTable.NewRow();
            emptyMessage["Field"] = "";
            emptyMessage["Value"] = "";
            this.detailsTable.Rows.Add(emptyMessage);
            this.detailsTable.AcceptChanges();
        }
    }

    /// <summary>
    /// Whitespace-only values are skipped; a repeated key overwrites the earlier value, so the last
    /// value wins.
    /// </summary>
    public void AddDetail(ref Dictionary<string, string> chars, string key, string val) {
        if (val.Trim().Length <= 0) return;   // Skip Blank Values
        if (chars.ContainsKey(key))
            chars[key] = val;
        else
            chars.Add(key, val);
    }


    /// <summary>
    /// Run the worker thread which will fill the details table without locking any GUI
    /// controls
    /// </summary>
    public void FillDetails(string fileName) {
        // A busy earlier worker is only asked to cancel and a new one is started; results from the
        // old one are discarded by the sender check in the completion handler.
        ClearDetails();
        if (FillDetailsWorker != null && FillDetailsWorker.IsBusy) { FillDetailsWorker.CancelAsync(); }
        FillDetailsWorker = new System.ComponentModel.BackgroundWorker();
        FillDetailsWorker.WorkerSupportsCancellation = true;
        FillDetailsWorker.WorkerReportsProgress = false;
        FillDetailsWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(FillDetailsWorker_FillDetails);
        FillDetailsWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(FillDetailsWorker_FillDetailsCompleted);
        FillDetailsWorker.RunWorkerAsync(fileName);
    }

    /// <summary>
    /// Called when the worker has been completed. Checks for cancellation and errors.
    /// Repopulates the details table with the schema retrieved. The details table is sorted
    /// in alphabetical order without regard to case.
    /// </summary>
    public void FillDetailsWorker_FillDetailsCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e) {
        try {
            // Completion from a superseded worker is ignored, so only the latest file's details
            // are shown.
            if (sender != FillDetailsWorker) { return; }
            if (e.Error != null) {
                ShowMessage(LogEventType.Error,  "Error Filling Details Panel", e.Error.ToString());
                return;
            }
            // Result is read only after the Error and Cancelled checks, because reading
            // RunWorkerCompletedEventArgs.Result in either case throws.
            if (e.Cancelled) { return; }
            Dictionary<string, string> chars = (Dictionary<string, string>)e.Result;

            lock (chars) {
                // An empty result leaves just the blank row added by ClearDetails.
                if (chars.Keys.Count == 0) {
                    return;
                }
                int i = 0;
                // Keys are copied into an array and sorted so rows are added in sorted order
                // rather than dictionary order.
                string[] ParamKeys = new string[chars.Keys.Count];
                foreach (string key in chars.Keys) {
                    ParamKeys[i] = key;
                    i++;
                }
                Array.Sort(ParamKeys);
                lock (detailsTable) {
                    for (int j = 0; j < ParamKeys.Length; j++) {
                        String key = ParamKeys[j];
                        System.Data.DataRow row = this.detailsTable.NewRow();
                        row["Field"] = key;
                        row["Value"] = chars[key];
                        this.detailsTable.Rows.Add(row);
                    }
                }
                // The dictionary is emptied after its entries are copied into the table.
                chars.Clear();
                if (TabState == 1 || TabState == 3 || TabState == 4 ) {            // Results list Tab.
                    this.Dispatcher.Invoke((Action)(() => {
                        this.sliderPitch.Value = DetailsSampleRate();       // Get Sample rate again.
                    }), System.Windows.Threading.DispatcherPriority.Normal);
                }

            }

        } catch (Exception err) { 
            // Any failure while filling the table is reported through ShowError rather than
            // propagated to the worker.
            this.ShowError("FillDetailsWorker_FillDetailsCompleted", err.Message); 
            return; 
        }
    }

    #endregion Details Panel

    }
}

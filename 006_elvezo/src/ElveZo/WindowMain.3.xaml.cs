/*
 * Reacts to a new selection in the result, tag-list or browser grids and then offers drag-and-drop
 * import, the folder browser tree with its favourites, file and folder copy or delete, and
 * TaskDialog message helpers. On a selection change, dgdGlobalRowChanged first clears the previous
 * file's markers, zoom and player state, then fills the details table, checks whether the media is
 * reachable, detects split-stereo pairs and either starts playback or draws the waveform. Drops
 * and the browser's add-folder menu both build an ImportResults list and hand it to a fresh
 * BackgroundWorker stored in the shared ImportWorker field. A drop is ignored while that worker is
 * busy. Many handlers read or write shared window state such as settings, _SoundPlayer,
 * sFileWithoutRegionName and the zoom fields.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ElveZo.Configuration;
using Microsoft.Samples;
using Microsoft.VisualBasic.FileIO;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Tags;

namespace ElveZo
{
    /// <summary>
    /// Interaction logic for WindowMain.xaml
    /// </summary>
    public partial class WindowMain : Window, System.Windows.Forms.IWin32Window
    {
        /// <summary>
        /// Runs after any selection change, with rItem set when a specific row is forced and null
        /// when the current grid selection should be read through GetFileInfo. The order matters:
        /// the old temporary file and all marker, zoom and player state are cleared first, then
        /// details are filled, then the offline check may return early, and only after that is the
        /// waveform drawn or playback toggled.
        /// </summary>
        private void dgdGlobalRowChanged(SelectedRow rItem)
        {
            // Deletes the temporary file only when it still exists and is not the file now being
            // selected. The path comparison ignores case, so for a temporary file "C:\a.wav" and a
            // new row "c:\A.WAV" the comparison gives 0 and the file is kept.
            if (sFileWithoutRegionName.Length > 0 && File.Exists(sFileWithoutRegionName) && (rItem == null || sFileWithoutRegionName.ToLower().CompareTo(rItem.sFullPath.ToLower()) != 0))
            {
                //only file which was not selected... remove
                try
                {
                    File.Delete(sFileWithoutRegionName);
                }
                catch (Exception ex)
                {
                    // A failed delete is only reported; the method goes on resetting state.
                    ShowError("dgdGlobalRowChanged", ex.Message);
                }
            }

            lblTimeDisplay.Content = "00:00.00";
            // Cleared whether or not the delete succeeded, so the old temporary path is forgotten
            // either way.
            sFileWithoutRegionName = "";
            grdMediaEdited.Visibility = Visibility.Hidden;
            mrkStart.Visibility = Visibility.Hidden;
            mrkEnd.Visibility = Visibility.Hidden;
            mrkIn.Visibility = Visibility.Hidden;
            mrkOut.Visibility = Visibility.Hidden;
            mrkSync.Visibility = Visibility.Hidden;
            mrkInYellow.Visibility = Visibility.Hidden;
            mrkOutYellow.Visibility = Visibility.Hidden;

            // Zoom history is emptied and the zoom bounds set to -1 with _zoomed false, so the
            // next waveform opens unzoomed.
            zoomList.Clear();
            zoomLevel = 0;
            _zoomStart = -1;
            _zoomEnd = -1;
            _zoomed = false;
            imgID3.Source = null;
            mrkEndTime = -1;
            // The start, end, byte and range labels show "-1" until new markers are placed.
            lblStart.Content = "-1";
            lblEnd.Content = "-1";
            lblStartBytes.Content = "-1";
            lblEndBytes.Content = "-1";
            lblStartRange.Content = "-1";
            lblEndRange.Content = "-1";
            selectionZoom.Visibility = Visibility.Collapsed;
            selectionRange.Visibility = Visibility.Collapsed;
            // Pause position and the split flag are reset here; DetectSplit below may set
            // _IsSplitStereo to true again for the new file.
            _SoundPlayer._PausePos = 0;
            _SoundPlayer._IsSplitStereo = false;
            _SoundPlayer._IsPaused = false;
            bFirstIndex = false;
            lblMarker.Visibility = Visibility.Hidden;
            // Setting IsChecked to false raises the checkbox's Unchecked event, so the direction
            // is reset through its own handler only when it was on.
            if (chkDirection.IsChecked == true)
            {
                chkDirection.IsChecked = false;
            }
            bRendered = false;
            SelectedRow r;
            // Both branches clear the waveform image. Its null value is what the block near the
            // end tests to decide whether a waveform still has to be drawn.
            if (rItem == null)
            {
                r = GetFileInfo();
                imgWaveform.Source = null;
            }
            else
            {
                r = rItem;
                imgWaveform.Source = null;
            }

            //clean table...	
            lock (detailsTable) { detailsTable.Rows.Clear(); }

            // INFO TAB
            if (tabDetails.IsChecked == true && !expRight.IsExpanded)
            {
                // The details table is filled only while the details tab is checked and the right
                // expander is collapsed. On tab 0 it copies the selected DataRowView column by
                // column; other tabs read the file itself through FillDetails.
                if (TabState == 0)
                {
                    DataRowView drv = (DataRowView)dataGridResults.SelectedItem;
                    if (drv != null)
                    {
                        DataRow dr = drv.Row;
                        lock (detailsTable)
                        {
                            // Columns whose trimmed value is empty are skipped. The folder column
                            // is shown through substPath, and the path, id and hide_me columns are
                            // left out, compared case-insensitively. A detail row is created for
                            // each non-empty column but only added when it passes that filter.
                            foreach (DataColumn c in drv.Row.Table.Columns)
                            {
                                if (dr[c.ColumnName].ToString().Trim().Length > 0)
                                {
                                    DataRow detail = detailsTable.NewRow();
                                    detail["Field"] = PimpMyDBField(c.ColumnName);
                                    detail["Value"] = dr[c.ColumnName].ToString().Trim();
                                    //if this is folder , user substpath
                                    if (c.ColumnName.ToLower().CompareTo("folder") == 0)
                                    {
                                        detail["Value"] = substPath(dr[c.ColumnName].ToString().Trim());
                                    }
                                    //remove id and path
                                    if (c.ColumnName.ToLower().CompareTo("path") != 0 && c.ColumnName.ToLower().CompareTo("id") != 0 && c.ColumnName.ToLower().CompareTo("hide_me") != 0)
                                    {
                                        detailsTable.Rows.Add(detail);
                                    }
                                }
                            }
                        }
                    }
                    // The pitch slider takes the row's sample rate only on tab 0 and only while
                    // the details tab is shown.
                    sliderPitch.Value = r.samplerate;
                }
                else
                {
                    FillDetails(r.sFullPath);
                }
            }
            //////////  ALL THE TABS BEGIN   ////////
            // WAVEFORMS TAB	
            if (!bDrawWaveForm)
            {
                // Runs only the first time, while bDrawWaveForm is still false. It shows the
                // waveform label and hides the playhead and markers; later calls skip it.
                bDrawWaveForm = true;

                lblWaveForm.Visibility = Visibility.Visible;
                mrkPlayHead.Visibility = Visibility.Hidden;
                mrkStart.Visibility = Visibility.Hidden;
                mrkEnd.Visibility = Visibility.Hidden;
                mrkIn.Visibility = Visibility.Hidden;
                mrkOut.Visibility = Visibility.Hidden;
                mrkSync.Visibility = Visibility.Hidden;
            }

            // Media counts as offline when its folder text starts with "<-" or the file is
            // missing. In that case "Media Offline" is shown and the method returns before any
            // drawing, including the fallback drawing at the end.
            bool isMediaOffline = r.sFolder.StartsWith("<-");
            if (!isMediaOffline && !File.Exists(r.sFullPath))
                isMediaOffline = true;

            if (isMediaOffline)
            {
                lblWaveForm.Visibility = Visibility.Visible;
                lblWaveForm.Content = "                        Media Offline";
                mrkPlayHead.Visibility = Visibility.Hidden;
                return;
            }
            else
            {
                lblWaveForm.Visibility = Visibility.Hidden;
                lblWaveForm.Content = "";

                // Every tab except 4 passes the selection to PeekTreePlayListAdd.
                if (TabState != 4)
                    PeekTreePlayListAdd();
                
                // Set the Cache Path - the same place for files and for cache
                CreateCachePath(r);

                // The sample rate is read from the file on every tab except 0.
                if (TabState != 0)
                    r.getSampleRate(); // fill st.SampleRate with value
                // Needs the channel count: only mono files are checked for an .L./.R. partner.
                DetectSplit(r.sFullPath, r.channels);

                // Timing data is recomputed only for a single selection, or on tab 4, when the row
                // is a wave file with an entry in _SoundTimes. Resetting isCalculated first makes
                // Calculate work again instead of keeping the old result.
                if ((dataGridResults.SelectedItems.Count == 1 || bradavanTaglist.SelectedItems.Count == 1 || dgdBrowser.SelectedItems.Count == 1 || TabState == 4) && r.isWaveFile() && _SoundTimes.ContainsKey(r.id))//only wav file
                {
                    _SoundTimes[r.id].isCalculated = false; // different file , which is already in _SoundTimes, but different
                    _SoundTimes[r.id].Calculate();
                }

                // DISPLAY ID3 CODES:
                if (dataGridResults.SelectedItems.Count == 1 || bradavanTaglist.SelectedItems.Count == 1 || dgdBrowser.SelectedItems.Count == 1 || TabState == 4)
                {
                    try
                    {
                        // Tags are read only on the toggle-pause path below. The other paths leave
                        // imgID3 empty as cleared earlier.
                        TAG_INFO tags = new TAG_INFO();
                        if (chkAutoPlay.IsChecked == true)
                        {
                            // With auto-play on, BASS is asked about channel 0. If it is playing,
                            // the new file is simply played. Otherwise play or pause is toggled,
                            // markers are redrawn and, when tags load from the player's stream,
                            // picture 0 becomes the ID3 image. Without auto-play, BASS is
                            // initialised and the waveform is drawn directly.
                            BASSActive s = Bass.BASS_ChannelIsActive(0);
                            if (s == BASSActive.BASS_ACTIVE_PLAYING)
                                _SoundPlayer.Play(r.sFullPath);
                            else//two clicks to pause
                            {
                                _SoundPlayer.TogglePausePlay(r.sFullPath);
                                DrawMarkers();
                                if (BassTags.BASS_TAG_GetFromFile(_SoundPlayer.Stream, tags))
                                {
                                    imgID3.Source = BitmapSourceFromImage(tags.PictureGetImage(0));
                                }
                            }
                        }
                        else
                        {
                            mrkPlayHead.Visibility = Visibility.Hidden;
                            _SoundPlayer.InitBASS();
                            WaveformDraw(r);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception from playback, tag reading or drawing is reported, and the
                        // method continues to the fallback drawing.
                        ShowError("dgdGlobalRowChanged", ex.Message);
                    }
                }
            }
            // Reached when nothing has drawn a waveform yet, for example after the auto-play path.
            // A forced row resets WF2, the render flag and the zoom history before drawing. A
            // single selection draws the current row, and a multiple selection draws nothing and
            // shows a count instead.
            if (imgWaveform.Source == null)
            {
                if (rItem != null)
                {
                    //create waveform from given row
                    imgWaveform.Source = null;
                    if (WF2 != null)
                        WF2.Reset();
                    bRendered = false;
                    zoomList.Clear();
                    zoomLevel = 0;
                    WaveformDraw(rItem);
                }
                else if (dataGridResults.SelectedItems.Count == 1 || bradavanTaglist.SelectedItems.Count == 1 || dgdBrowser.SelectedItems.Count == 1 || TabState == 4)
                {
                    //current selection gets waveform
                    WaveformDraw(r);
                }
                else if (dataGridResults.SelectedItems.Count > 1 || bradavanTaglist.SelectedItems.Count > 1 || dgdBrowser.SelectedItems.Count > 1)
                {
                    //selection is multiple - no waveform
                    lblWaveForm.Visibility = Visibility.Visible;
                    // Only tabs 0, 1 and 3 have a count text. On any other tab the label stays
                    // visible with the empty content set earlier.
                    switch (TabState)
                    {
                        case 0:
                            lblWaveForm.Content = "                 " + dataGridResults.SelectedItems.Count + " Files Selected";
                            break;
                        case 1:
                            lblWaveForm.Content = "                 " + bradavanTaglist.SelectedItems.Count + " Files Selected";
                            break;
                        case 3:
                            lblWaveForm.Content = "                 " + dgdBrowser.SelectedItems.Count + " Files Selected";
                            break;
                    }
                    mrkPlayHead.Visibility = Visibility.Hidden;
                }
            }
        }


        /// <summary>
        /// Looks for a split-stereo partner by swapping an ".L." or ".R." slot before a
        /// three-character extension. For "take1.L.wav", last6 is ".L.wav", extension "wav", slot
        /// ".L." and the partner "take1.R.wav". The path must be at least six characters long. A
        /// longer extension does not fit: "x.L.aiff" gives slot "L.a" and nothing is set.
        /// </summary>
        private void DetectSplit(string path, int channels)
        {
            if (channels == 1 && path != "\\")
            {
                string last6 = path.Substring(path.Length-6);
                string extension = last6.Substring(last6.Length-3);//extension
                string slotL_R = last6.Remove(last6.Length-3,3);//.R. or .L.
                if (slotL_R.ToLower() == ".l.")
                {

                    string path_noExt = path.Remove(path.Length-6,6);                    
                    // _IsSplitStereo becomes true only when the partner exists, but pathRight is
                    // set to the partner path in either case.
                    if (File.Exists(path_noExt + ".R." + extension))
                    {
                        _SoundPlayer._IsSplitStereo = true;
                    }
                    _SoundPlayer.pathRight = path_noExt + ".R." + extension;
                }
                else if (slotL_R.ToLower() == ".r.")
                {

                    string path_noExt = path.Remove(path.Length - 6, 6);
                    if (File.Exists(path_noExt + ".L." + extension))
                    {
                        _SoundPlayer._IsSplitStereo = true;
                    }
                    // For an ".R." file, the ".L." partner is also stored in pathRight.
                    _SoundPlayer.pathRight = path_noExt + ".L." + extension;
                }
            }
        }

        /// <summary>
        /// Returns true only for a single existing dropped file with a .ptf, .ptx, .npr or .cpr
        /// extension, whatever the user answers. Any single existing file marks the event handled.
        /// </summary>
        protected bool setPathFromDrop(DragEventArgs e)
        {
            bool res = false;
            var files = (string[])e.Data.GetData(DataFormats.FileDrop);
            if (files != null && File.Exists(files[0]) && files.Length == 1)
            {
                e.Handled = true;
                FileInfo ff = new FileInfo(files[0]);
                string folder = "";
                //drop pt columns
                if (ff.Extension.ToLower() == ".ptf" || ff.Extension.ToLower() == ".ptx")
                {
                    // For a .ptf or .ptx file, the suggested transfer folder is the "Audio Files"
                    // subfolder beside the dropped file.
                    folder = ff.DirectoryName + "\\Audio Files"; //pt10
                    res = true;                    
                }
                //drop nuendo bin
                else if (ff.Extension.ToLower() == ".npr" || ff.Extension.ToLower() == ".cpr")
                {
                    folder = ff.DirectoryName + "\\Audio";
                    res = true;
                }
                if (res)
                {
                    //what does user wanna do?
                    if (ShowQuestion("Do you wish to change the Transfer path?", folder) == 6)
                    {
                        // ShowQuestion returns the Win32 button id, where 6 means Yes. Only then
                        // is the transfer path replaced and finalized.
                        settings.strTransferPath = folder;
                        FinalizeTransferPath(true);                        
                    }
                }
            }

            return res;
        }
        #region Dragndrop to QL to ADD FILES

        /// <summary>
        /// Add files to elvezoDB after pushing new stuff to dataGridResults (quickListView)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void dataGridResults_Drop(object sender, System.Windows.DragEventArgs e)
        {
            
            // Only file drops are accepted. The user also needs INSERT rights, and project files
            // recognised by setPathFromDrop only change the transfer path and are not imported.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {

                if (ChkPrevileges("INSERT", dbc))
                {
                    //if its ptx, ignore it
                    if (!setPathFromDrop(e))
                    {
                        e.Handled = true;
                        // While an import is running, the drop is refused without being queued.
                        if (ImportWorker != null && ImportWorker.IsBusy)
                        {
                            e.Effects = DragDropEffects.None;
                            return;
                        }
                        
                        //determine, if dropped folder is transfer path... 
                        string transferPath = "";
                        // The transfer path is used for filtering only when it is set and exists.
                        // It gets a trailing backslash so it can be compared with directory names
                        // built the same way.
                        if (settings.strTransferPath.Length > 0 ) //we have transfer path?
                        {
                            DirectoryInfo dirTransfer = new DirectoryInfo(settings.strTransferPath);
                            //it exists? 
                            if (dirTransfer.Exists)
                            {
                                transferPath = settings.strTransferPath.Trim();
                                if (!transferPath.EndsWith("\\")) { transferPath += "\\"; }
                            }
                        }


                        ImportResults results = new ImportResults();
                        var files = (string[])e.Data.GetData(DataFormats.FileDrop);

                        foreach (string item in files)
                        {

                            bool isInTransferPath = false;
                            //folder is in transfer path?
                            if (transferPath.Length > 0)
                            {
                                // A dropped item whose parent folder equals the transfer path,
                                // ignoring case, is skipped. With a transfer path of
                                // "D:\Transfer", the item "d:\transfer\a.wav" gives "d:\transfer\"
                                // and is left out.
                                string tmp = Path.GetDirectoryName(item);
                                if (!tmp.EndsWith("\\")) { tmp += "\\"; }
                                if (transferPath.ToLower().CompareTo(tmp.ToLower()) == 0)
                                {
                                    isInTransferPath = true;
                                }
                            }

                            
                            if (!isInTransferPath)
                            {
                                //go throu the database table...
                                foreach (DataRow dr in _SoundDataTable.Rows)
                                {
                                    // Each item is also compared with folder plus filename for
                                    // every row of _SoundDataTable. This comparison is
                                    // case-sensitive, and an empty folder gets no backslash, so
                                    // only the filename is compared.
                                    string f1 = dr["folder"].ToString();
                                    f1 = f1.Trim();
                                    if (f1.Length > 0 && !f1.EndsWith("\\")) { f1 += "\\"; }
                                    string f2 = dr["filename"].ToString();
                                    string f3 = f1 + f2;
                                    if (f3.CompareTo(item) == 0)
                                    {
                                        isInTransferPath = true;
                                        break;
                                    }
                                }
                            }

                            if (!isInTransferPath)
                            {
                                results.ImportItems.Add(item);
                            }
                        }

                        // When every item was filtered out, the drop shows no effect and no worker
                        // starts.
                        if (results.ImportItems.Count == 0)
                        {
                            e.Effects = DragDropEffects.None;
                            return;
                        }

                        //unload player maybe
                        _SoundPlayer.Stop();                           //but that's probably unnecessary
                        // A new worker is created for each import and its three handlers are
                        // attached before RunWorkerAsync. The ImportResults list is passed as the
                        // DoWork argument, and the import grid replaces the updater while it runs.
                        ImportWorker = new BackgroundWorker();
                        ImportWorker.WorkerSupportsCancellation = true;
                        ImportWorker.WorkerReportsProgress = true;
                        ImportWorker.DoWork += new DoWorkEventHandler(ImportWorker_ImportSoundFiles);
                        ImportWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(ImportWorker_ImportSoundFilesCompleted);
                        ImportWorker.ProgressChanged += new ProgressChangedEventHandler(ImportWorker_ProgressChangedEventHandler);
                        grdImport.Visibility = System.Windows.Visibility.Visible;
                        automaticUpdater.Visibility = System.Windows.Visibility.Hidden;
                        ImportWorker.RunWorkerAsync(results);
                    }
                }
            }
            else
            {
                e.Effects = DragDropEffects.None;                 
            }
        }

        private void dataGridResults_MouseWheel(object sender, MouseWheelEventArgs e)
        {

        }
        #endregion


        #region Events Browser:
        //Fill tree - general function, refer to actual drive - possibly other functions here
        private void browserFillTree()
        {
            // The tree gets a single root record for settings.sBrowserDrive, which replaces any
            // earlier tree.
            ObservableCollection<ExplorerView.DirectoryRecord> dirs = new ObservableCollection<ExplorerView.DirectoryRecord>() { new ExplorerView.DirectoryRecord() { Info = new DirectoryInfo(settings.sBrowserDrive) } };
            this.treeBrowser.ItemsSource = dirs;
            //expand first
            foreach (var item in this.treeBrowser.Items)
            {
                // ContainerFromItem returns null while WPF has not generated the item's container
                // yet; in that case no node is expanded.
                TreeViewItem tvi = (TreeViewItem)this.treeBrowser.ItemContainerGenerator.ContainerFromItem(item);
                if (tvi != null)
                {
                    tvi.IsExpanded = true;
                    break;//first only
                }
            }
        }

        #region COPY&PASTE FROM PRV RIGHT-CLICK
        private void dgdBrowser_RightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A right click in the browser grid softly stops playback.
            _SoundPlayer.StopSoft();
        }

        #endregion


        #region Tree options:
        //Change drive - must content.string in cmbBrowser...
        private void cmbBrowser_DropDownClosed(object sender, EventArgs e)
        {
            // With the store option on, the tree's current selection is saved as a favourite
            // before the tree is rebuilt for the new drive.
            if (chkBrowserStore.IsChecked == true)
            {
                AddBrowserFav();
            }
            // An opaque light-blue foreground shows the drive text. The favourite and
            // folder-picker paths use an alpha of 0, which makes the combo text fully transparent.
            cmbBrowser.Foreground = new SolidColorBrush(Color.FromArgb(255, 186, 214, 249));
            settings.sBrowserDrive = cmbBrowser.SelectedItem.ToString();
            browserFillTree();
        }
        //Change location - must be a .Value of cmbFavourists
        private void cmbBrowserFavs_DropDownClosed(object sender, EventArgs e)
        {
            if (cmbBrowserFavs.SelectedValue != null)
            {
                // Skips an empty value and an entry whose ToString is the ComboBoxItem type name,
                // so only string entries become the browser root.
                string sVal = cmbBrowserFavs.SelectedValue.ToString();
                if (sVal != "System.Windows.Controls.ComboBoxItem" && sVal != "")
                {
                    cmbBrowser.Foreground = new SolidColorBrush(Color.FromArgb(0, 39, 56, 85));
                    settings.sBrowserDrive = sVal;
                    browserFillTree();
                }
            }
        }
        private void btnBrowserAddFav_Click(object sender, RoutedEventArgs e)
        {
            AddBrowserFav();
        }
        private void AddBrowserFav()
        {
            // Does nothing without a tree selection. Otherwise the selected folder goes to the top
            // of the favourites list, which is then saved to settings.
            var dr = this.treeBrowser.SelectedItem as ExplorerView.DirectoryRecord;
            if (dr == null) return;
            int counter = 0;
            string mys = dr.FullPath;
            //Make sure we don't add drive as folder...
            foreach (char c in mys)
            {
                // The loop counts the path length. A three-character path such as "C:\" is a drive
                // root and is not added.
                counter++;
            }
            //add to combo
            if (counter != 3 && dr.FullPath != "")
            {
                // Duplicates are not checked, so adding a folder again lists it twice. The list is
                // capped at 24 by dropping the last entry.
                cmbBrowserFavs.Items.Insert(0, dr.FullPath);
                lblInfo.Content = "LOCATION ADDED!!";
                InfoAnimation_BeginStoryboard.Storyboard.Begin();
                if (cmbBrowserFavs.Items.Count > 24)
                {
                    cmbBrowserFavs.Items.RemoveAt(cmbBrowserFavs.Items.Count - 1);
                }
            }

            // Add folders to settings.settings

            global::ElveZo.Properties.Settings.Default.cmbBrowserFavs = "";
            // All current items are saved as one comma-terminated string, for example
            // "D:\a,D:\b,". This save also runs when nothing was added.
            StringBuilder sb = new StringBuilder();
            foreach (object o in cmbBrowserFavs.Items)
            {
                sb.Append(o.ToString() + ",");
            }
            global::ElveZo.Properties.Settings.Default.cmbBrowserFavs = sb.ToString();
            global::ElveZo.Properties.Settings.Default.Save();
        }

        public void chkBrowserShowAll_Checked(object sender, RoutedEventArgs e)
        {
            // Only the combo's items are cleared; the saved string is replaced the next time
            // AddBrowserFav saves.
            cmbBrowserFavs.Items.Clear();
        }


        #region Browser Changes

        #region Datagrid column formattings
        /// <summary>
        /// Removes some columns and formats those that remain
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void dbdBrowser_AutoGeneratingColumn(
            object sender, Microsoft.Windows.Controls.DataGridAutoGeneratingColumnEventArgs e)
        {
            //Columns to show:
            var bFields = new List<string>() { "Name", "Length", "Extension", "Directory" };

            //Hide all other columns that are auto-generate (property "Cancel")
            if (!bFields.Contains(e.PropertyName))
            {
                // Cancelling the event removes the column from the grid, so only Name, Length,
                // Extension and Directory remain.
                e.Cancel = true;
                return;
            }

            //Space out TitleCased fields
            e.Column.Header = e.Column.Header.ToString().MixedCaseToSpace();
        }
        #endregion

        #region Browse and open local folder picker
        private void btnBrowserBrowse_Click(object sender, RoutedEventArgs e)
        {
            // With the store option on, the current tree selection is saved as a favourite before
            // the picker opens.
            if (chkBrowserStore.IsChecked == true)
            {
                AddBrowserFav();
            }
            var dialog = new System.Windows.Forms.FolderBrowserDialog();
            dialog.Description = "Select a Folder";
            // The picker always starts at c:\. Only an OK result changes the browser root.
            dialog.SelectedPath = @"c:\";
            dialog.ShowNewFolderButton = true;
            var result = dialog.ShowDialog();

            if (result == System.Windows.Forms.DialogResult.OK)
            {
                //Show as favorite
                cmbBrowser.Foreground = new SolidColorBrush(Color.FromArgb(0, 39, 56, 85));
                settings.sBrowserDrive = dialog.SelectedPath;
                browserFillTree();
            }
        }
        #endregion

        #region Browser drag and drop
        private void dgdBrowser_Drop(object sender, System.Windows.DragEventArgs e)
        {
            //Handle folders only
            if (e.Data is System.Windows.DataObject &&
                ((System.Windows.DataObject)e.Data).ContainsFileDropList())
            {
                // Only the first dropped entry is used. An entry with no extension is taken as a
                // folder, so a folder named "a.b" is ignored while an extensionless file is
                // accepted.
                try
                {
                    FileInfo file = new FileInfo(
                        ((string[])e.Data.GetData(DataFormats.FileDrop)
                        )[0]
                    );

                    if (file.Extension != "")
                        return;

                    // FileInfo.ToString gives back the path as it was passed in, and that path
                    // becomes the new tree root.
                    settings.sBrowserDrive = file.ToString();
                    browserFillTree();
                }
                catch (Exception ex)
                {
                    // Failures are logged under the "SettingTransferPath" label instead of being
                    // shown.
                    Utils.LogWrite(
                        LogEventType.Error, "SettingTransferPath: " + ex.ToString()
                    );
                }
            }
        }
        #endregion

        #region Right click browser opens file thingy in its place
        private void mnuBrowserOpenContainingFolder(object sender, RoutedEventArgs e)
        {
            // Close the menu
            HideBrowserMenuRight_BeginStoryboard.Storyboard.Begin();

            //Clean code / reuse
            OpenContainingFolder();
        }
        #endregion

        #region Copy an associated file to Transfer
        /// <summary>
        /// Copies every selected file to the transfer path, overwriting existing copies because
        /// bCopyAlways is set before each copy. A failure, which CopyFileToTransferPath reports
        /// itself, is written to debug output and not announced as copied.
        /// </summary>
        private void CopyFile()
        {
            // An empty string from CopyFileToTransferPath marks a failed copy. The status
            // animation starts again for each file that was copied.
            int numfiles = 0;
            string e;
            foreach (SelectedRow r in GetFilesInfo())
            {
                bCopyAlways = true;
                e = CopyFileToTransferPath(r);
                if (e.Length == 0)
                {
                    Debug.WriteLine("couldnt copy file:" + r.sFullPath);
                    continue;
                }
                numfiles++;

                lblInfo.Content = "FILE COPIED!!";
                InfoAnimation_BeginStoryboard.Storyboard.Begin();
            }
        }

        private void mnuBrowserCopyFIle_Click(object sender, RoutedEventArgs e)
        {
            HideBrowserMenuRight_BeginStoryboard.Storyboard.Begin();
            // bCopyAlways is set here and again inside CopyFile before each copy.
            bCopyAlways = true;
            CopyFile();
        }

        #endregion

        #region Delete a selected file

        /// <summary>
        /// Send a file from browser to recycle bin
        /// </summary>
        private void DeleteFile()
        {
            // Playback stops before the delete. File.Delete removes the file directly without the
            // Recycle Bin, while DeleteFiles does use it.
            _SoundPlayer.Stop();
            //Getting info about right selected ListViewItem in search results
            SelectedRow r = GetFileInfo();
            try
            {
                File.Delete(r.sFullPath);
                lblInfo.Content = "FILE DELETED!!";
                InfoAnimation_BeginStoryboard.Storyboard.Begin();
            }
            catch (Exception e)
            {
                Utils.LogWrite(LogEventType.Error, "DeleteFile: " + e.ToString());
            }
        }

        /// <summary>
        /// For each selected file, the audio file and then its waveform cache file sCachePath +
        /// sFilenameOnly + ".wf" (for example "C:\cache\kick.wf") go to the Recycle Bin. Because
        /// the name is plain concatenation, sCachePath needs a trailing separator.
        /// </summary>
        private void DeleteFiles()
        {
            _SoundPlayer.Stop();
            foreach (SelectedRow r in GetFilesInfo())
            {
                try
                {
                    // When the cache file is missing, the second DeleteFile throws after the audio
                    // file is already gone. The error is logged and that file gets no "FILE
                    // DELETED" message.
                    FileSystem.DeleteFile(r.sFullPath, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                    FileSystem.DeleteFile(this.sCachePath + r.sFilenameOnly + ".wf", UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                    lblInfo.Content = "FILE DELETED!!";
                    InfoAnimation_BeginStoryboard.Storyboard.Begin();
                }
                catch (Exception e)
                {
                    Utils.LogWrite(LogEventType.Error, "DeleteFiles: " + e.ToString());
                }
            }
        }
        #endregion
        #region rightclick RIGHT CONTEXT MENU

        private void mnuBrowserOpenFolder_Click(object sender, RoutedEventArgs e)
        {
            HideBrowserMenuLeft_BeginStoryboard1.Storyboard.Begin();
            var dr = this.treeBrowser.SelectedItem as ExplorerView.DirectoryRecord;
            if (dr == null)
                return;

            _SoundPlayer.Stop();
            // The selected tree folder opens in Windows Explorer.
            Process.Start("explorer.exe", dr.FullPath);
        }
        private void mnuBrowserAddFolderToDB_Click(object sender, RoutedEventArgs e)
        {
            // Queues the selected tree folder as the only item of a background import. It needs
            // INSERT rights and returns silently while another import runs or when no folder is
            // selected.
            if (ChkPrevileges("INSERT", dbc))
            {
                HideBrowserMenuLeft_BeginStoryboard1.Storyboard.Begin();
                _SoundPlayer.Stop();
                if (ImportWorker != null && ImportWorker.IsBusy)
                    return;

                var dr = this.treeBrowser.SelectedItem as ExplorerView.DirectoryRecord;
                if (dr == null)
                    return;

                ImportResults results = new ImportResults();

                results.ImportItems.Add(dr.FullPath);
                if (results.ImportItems.Count == 0)
                    return;

                ImportWorker = new BackgroundWorker();
                ImportWorker.WorkerSupportsCancellation = true;
                ImportWorker.WorkerReportsProgress = true;
                ImportWorker.DoWork += new DoWorkEventHandler(ImportWorker_ImportSoundFiles);
                ImportWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(ImportWorker_ImportSoundFilesCompleted);
                ImportWorker.ProgressChanged += new ProgressChangedEventHandler(ImportWorker_ProgressChangedEventHandler);
                grdImport.Visibility = System.Windows.Visibility.Visible;
                automaticUpdater.Visibility = System.Windows.Visibility.Hidden; //here, it means something is runnning in bg
                ImportWorker.RunWorkerAsync(results);
            }
        }
        private void mnuBrowserDeleteFolder_Click(object sender, RoutedEventArgs e)
        {
            HideBrowserMenuLeft_BeginStoryboard1.Storyboard.Begin();
            var dr = this.treeBrowser.SelectedItem as ExplorerView.DirectoryRecord;
            if (dr == null)
                return;
            // The folder is deleted only after a Yes answer (id 6) and goes to the Recycle Bin.
            // The tree is rebuilt afterwards whether or not the delete failed.
            if (ShowQuestion("Are you sure you want to delete folder?", dr.FullPath) != 6)
                return;

            _SoundPlayer.Stop();
            try
            {
                FileSystem.DeleteDirectory(dr.FullPath, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                lblInfo.Content = "FOLDER DELETED!!";
                InfoAnimation_BeginStoryboard.Storyboard.Begin();
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "DeleteFolder: " + ex.ToString());
            }
            browserFillTree();
        }



        #endregion

        #endregion
        #endregion
        #endregion

        #region "Show Message / UI helpers"
        /// <summary>
        /// Errors are logged before the dialog opens. The static self window, cast to IWin32Window,
        /// is the owner, and button id 1 (OK) is the default.
        /// </summary>
        public static void ShowMessage(LogEventType severity, string source, string message)
        {
            if (severity == LogEventType.Error)
                Utils.LogWrite(severity, source + ": " + message);
            string caption = (severity == LogEventType.Error ? "ElveZo Error" : "ElveZo");
            using (TaskDialog taskDialog = new TaskDialog())
            {
                taskDialog.PositionRelativeToWindow = true;
                taskDialog.WindowTitle = caption;
                taskDialog.AllowDialogCancellation = true;
                taskDialog.MainInstruction = source;
                taskDialog.MainIcon = (severity == LogEventType.Error ? TaskDialogIcon.Error : TaskDialogIcon.Information);
                taskDialog.Content = message;
                taskDialog.CommonButtons |= TaskDialogCommonButtons.Ok;
                taskDialog.DefaultButton = 1;
                taskDialog.Show((System.Windows.Forms.IWin32Window)self);
            }
        }

        /// <summary>
        /// Same as the other ShowMessage, but the dialog's owner is given as a raw window handle.
        /// </summary>
        public static void ShowMessage(LogEventType severity, IntPtr window, string source, string message)
        {
            if (severity == LogEventType.Error)
                Utils.LogWrite(severity, source + ": " + message);
            string caption = (severity == LogEventType.Error ? "ElveZo Error" : "ElveZo");
            using (TaskDialog taskDialog = new TaskDialog())
            {
                taskDialog.PositionRelativeToWindow = true;
                taskDialog.WindowTitle = caption;
                taskDialog.AllowDialogCancellation = true;
                taskDialog.MainInstruction = source;
                taskDialog.MainIcon = (severity == LogEventType.Error ? TaskDialogIcon.Error : TaskDialogIcon.Information);
                taskDialog.Content = message;
                taskDialog.CommonButtons |= TaskDialogCommonButtons.Ok;
                taskDialog.DefaultButton = 1;
                taskDialog.Show(window);
            }
        }

        public static void ShowError(IntPtr window, string source, string message)
        {
            ShowMessage(LogEventType.Error, window, source, message);
        }

        /// <summary>
        /// Only http: and file: links clicked in the dialog are opened through the shell; other
        /// schemes and other notifications are ignored.
        /// </summary>
        private static bool MyTaskDialogCallback(ActiveTaskDialog taskDialog, TaskDialogNotificationArgs args, object callbackData)
        {
            if (args.Notification == TaskDialogNotification.HyperlinkClicked)
            {
                if (args.Hyperlink.StartsWith("http:", StringComparison.InvariantCultureIgnoreCase) || args.Hyperlink.StartsWith("file:", StringComparison.InvariantCultureIgnoreCase))
                {
                    Process.Start(new ProcessStartInfo() { FileName = args.Hyperlink, UseShellExecute = true });
                }
            }
            return false;
        }

        /// <summary>
        /// Adds an expandable footer holding the context text. Hyperlinks are enabled and routed to
        /// MyTaskDialogCallback.
        /// </summary>
        public static void ShowMessage(LogEventType severity, string source, string message, string context)
        {
            if (severity == LogEventType.Error)
                Utils.LogWrite(severity, source + ": " + message);
            string caption = (severity == LogEventType.Error ? "ElveZo Error" : "ElveZo");
            using (TaskDialog taskDialog = new TaskDialog())
            {
                taskDialog.PositionRelativeToWindow = true;
                taskDialog.WindowTitle = caption;
                taskDialog.AllowDialogCancellation = true;
                taskDialog.MainInstruction = source;
                taskDialog.MainIcon = (severity == LogEventType.Error ? TaskDialogIcon.Error : TaskDialogIcon.Information);
                taskDialog.Content = message;
                taskDialog.ExpandFooterArea = true;
                taskDialog.EnableHyperlinks = true;
                taskDialog.ExpandedControlText = "Less info..";
                taskDialog.ExpandedInformation = context;
                taskDialog.CollapsedControlText = "More info...";
                taskDialog.CommonButtons |= TaskDialogCommonButtons.Ok;
                taskDialog.DefaultButton = 1;
                taskDialog.Callback = new TaskDialogCallback(MyTaskDialogCallback);
                taskDialog.Show((System.Windows.Forms.IWin32Window)self);
            }
        }

        public static void ShowError(string source, string message)
        {
            ShowMessage(LogEventType.Error, source, message);
        }

        public static void ShowError(string source, string message, string details)
        {
            ShowMessage(LogEventType.Error, source, message, details);
        }

        /// <summary>
        /// Returns the id of the pressed button: 6 for Yes, 7 for No. No is the default, and
        /// callers treat any result other than 6, including a cancelled dialog, as a refusal.
        /// </summary>
        public static int ShowQuestion(string source, string message)
        {
            string caption = "ElveZo";
            using (TaskDialog taskDialog = new TaskDialog())
            {
                taskDialog.PositionRelativeToWindow = true;
                taskDialog.WindowTitle = caption;
                taskDialog.AllowDialogCancellation = true;
                taskDialog.MainInstruction = source;
                taskDialog.MainIcon = TaskDialogIcon.Information;
                taskDialog.Content = message;
                taskDialog.CommonButtons |= TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No;
                taskDialog.DefaultButton = 7;
                return taskDialog.Show((System.Windows.Forms.IWin32Window)self);
            }
        }
       
        #endregion

       
        private void VisibilityImportGrid(bool visible)
        {
            // Hidden instead of collapsed, so the import grid keeps its layout space.
            this.grdImport.Visibility = (visible) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
        }

        private void SetImportLabel(string content)
        {
           
            lblImport.Content = content;
        }

        /// <summary>
        /// Can be called off the UI thread. BeginInvoke queues the label update on the label's
        /// dispatcher without waiting, and the folder text is truncated to 40 characters by
        /// Utils.TruncatePath.
        /// </summary>
        public void SearchDirHandler(ref string sCurrentFolder, ref bool bCancel)
        {
            UpdateImportLabelDelegate updateImportLabel = SetImportLabel;
            this.lblImport.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, updateImportLabel, Utils.TruncatePath(sCurrentFolder, 40));
            
        }

    }
}

/*
 * Handles a group of main-window actions: adding audio files to a tag list, sorting it, setting or
 * clearing a file's playback region, and drawing the waveform markers and play head. Several
 * methods open a short-lived decode-only BASS stream on the file to read its length and channels,
 * then free it again. That stream is separate from the player's own mixer stream. Database edits
 * go through a controller chosen per call: a fresh one while the import worker is busy, otherwise
 * the shared one. Marker and play-head drawing share the fields len, pos, _zoomed,
 * _zoomStartBytes/_zoomEndBytes and mrkEndTime, so DrawMarkers must run before DrawPlayHead uses
 * len in unzoomed mode.
 */
using System;
using System.Windows;

namespace ElveZo {
public partial class WindowMain : System.Windows.Window, System.Windows.Forms.IWin32Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector {
    /// <summary>
    /// Adds one file to the taglistFiles table, or, if the file is already listed, only updates its
    /// check mark. New rows get their length and channel count by probing the file with BASS.
    /// </summary>
    private void AddTagListFile(string filename, string description, bool ischecked) {
        // Check if file is already in taglist
        bool isInList = false;
        // Trimmed, upper-cased names are compared, so "a.wav " and "A.WAV" count as the same file.
        string inFileName = filename.Trim().ToUpper();
        foreach (System.Data.DataRow row in taglistFiles.Rows) {
            string csvFileName = row["Name"].ToString().Trim().ToUpper();
            if (inFileName == csvFileName) {
                isInList = true;
                // A duplicate can only be switched on here. An unchecked duplicate leaves the
                // existing row's "_" value as it was.
                if (ischecked) {
                    row["_"] = true;
                    break;
                } else {
                    break;
                }
            }
        }
        // A duplicate never adds a second row, whatever ischecked says.
        if (isInList) return;

        System.Data.DataRow newRow = taglistFiles.NewRow();
        newRow["Name"] = filename;
        newRow["Description"] = description;

        // These defaults stay in place if probing fails, so such a file is still added, with
        // length 0 and 0 channels.
        int stream = 0;
        Un4seen.Bass.BASS_CHANNELINFO info = new Un4seen.Bass.BASS_CHANNELINFO();
        int chans = 0;
        double length = 0.0;
        // The player is stopped and BASS initialized before the probe, so stream creation has an
        // initialized library to work with.
        _SoundPlayer.Stop();
        _SoundPlayer.InitBASS();
        // BASS_STREAM_DECODE creates a stream that is only read, not played. Any failure is logged
        // instead of shown, and the method carries on to add the row.
        try {
            // create a stream channel
            stream = Un4seen.Bass.Bass.BASS_StreamCreateFile(filename, 0, 0, Un4seen.Bass.BASSFlag.BASS_STREAM_DECODE);
            if (stream == 0) {
                Utils.LogWrite(LogEventType.Error, String.Format("AddTagListFile: Couldn't create BASS stream (error = {0})", Un4seen.Bass.Bass.BASS_ErrorGetCode()));
            }
            // get the stream's info (including number of channels)
            else if (!Un4seen.Bass.Bass.BASS_ChannelGetInfo(stream, info)) {
                Utils.LogWrite(LogEventType.Error, String.Format("AddTagListFile: Couldn't get BASS channel info (error = {0})", Un4seen.Bass.Bass.BASS_ErrorGetCode()));
            }
            else {
                // The length in bytes (BASS_POS_BYTE) is converted to seconds using the stream's
                // own format.
                length = Un4seen.Bass.Bass.BASS_ChannelBytes2Seconds(stream, Un4seen.Bass.Bass.BASS_ChannelGetLength(stream, Un4seen.Bass.BASSMode.BASS_POS_BYTE));
                chans = info.chans;
            }
        }
        catch (Exception exc) {
            Utils.LogWrite(LogEventType.Error, String.Format("AddTagListFile: {0}", exc.Message));
        }
        finally {
            // The probe stream is freed on every path, including exceptions, whenever it was
            // created.
            if (stream != 0) {
                Un4seen.Bass.Bass.BASS_StreamFree(stream);
            }
        }

        newRow["_"] = ischecked;
        // Convert.ToInt64 rounds to the nearest whole second, with halves going to even: 3.7
        // becomes 4 and 2.5 becomes 2.
        newRow["Length"] = Utils.StringTime(Convert.ToInt64(length));
        newRow["Channels"] = chans.ToString();
        taglistFiles.Rows.Add(newRow);
        // AcceptChanges marks the new row as unchanged, so the table holds no pending additions.
        taglistFiles.AcceptChanges();
    }

    /// <summary>
    /// Sorts the tag list by the clicked column and shows an up or down arrow template on that
    /// column only.
    /// </summary>
    private void tagListGridViewColumnHeaderClickedHandler(object sender, System.Windows.RoutedEventArgs e) {
        System.Windows.Controls.GridViewColumnHeader headerClicked = e.OriginalSource as System.Windows.Controls.GridViewColumnHeader;
        // Padding headers are the empty filler to the right of the last column and are ignored.
        if (headerClicked != null && headerClicked.Role != System.Windows.Controls.GridViewColumnHeaderRole.Padding) {
            System.ComponentModel.ListSortDirection direction;
            // A new column always starts ascending. Clicking the same column again flips the
            // direction: Name gives ascending, Name again gives descending, then Length gives
            // ascending.
            if (headerClicked != _lastTaglistHeaderClicked) {
                direction = System.ComponentModel.ListSortDirection.Ascending;
            }
            else {
                if (_lastTaglistDirection == System.ComponentModel.ListSortDirection.Ascending) {
                    direction = System.ComponentModel.ListSortDirection.Descending;
                }
                else {
                    direction = System.ComponentModel.ListSortDirection.Ascending;
                }
            }

            // The header text is used as the sort property, so it must equal a column name of the
            // bound rows. A non-text header passes null.
            string headerName = headerClicked.Column.Header as string;
            SortTagList(headerName, direction);

            if (direction == System.ComponentModel.ListSortDirection.Ascending) {
                headerClicked.Column.HeaderTemplate = Resources["HeaderTemplateArrowUp"] as System.Windows.DataTemplate;
            }
            else {
                headerClicked.Column.HeaderTemplate = Resources["HeaderTemplateArrowDown"] as System.Windows.DataTemplate;
            }

            // Only the previously sorted column loses its arrow. If the same column is clicked
            // again, its template was just replaced above.
            if (_lastTaglistHeaderClicked != null && _lastTaglistHeaderClicked != headerClicked) {
                _lastTaglistHeaderClicked.Column.HeaderTemplate = null;
            }

            // These two fields carry the toggle state between clicks.
            _lastTaglistHeaderClicked = headerClicked;
            _lastTaglistDirection = direction;
        }
    }

    /// <summary>
    /// Replaces any earlier sort with a single sort on sortBy. The default view is shared by every
    /// control bound to the same ItemsSource, so they are all sorted.
    /// </summary>
    private void SortTagList(string sortBy, System.ComponentModel.ListSortDirection direction) {
        System.ComponentModel.ICollectionView dataView = System.Windows.Data.CollectionViewSource.GetDefaultView(bradavanTaglist.ItemsSource);
        if (dataView == null) {
            return;
        }

        // Clearing first keeps a single sort key, so keys from earlier clicks do not stack up.
        dataView.SortDescriptions.Clear();
        System.ComponentModel.SortDescription sd = new System.ComponentModel.SortDescription(sortBy, direction);
        dataView.SortDescriptions.Add(sd);
        // Refresh re-applies the new sort to the view.
        dataView.Refresh();
    }

    /// <summary>
    /// Holding Ctrl while turning the wheel nudges the pitch slider. Without Ctrl, only SnapFocus
    /// runs.
    /// </summary>
    private void Window_MouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e) {
        if ((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Control) == System.Windows.Forms.Keys.Control) {
            System.Windows.Input.Keyboard.Focus(sliderPitch);
            if (e.Delta > 0) {
                // Each wheel event moves the slider by a fixed 3000 in the wheel's direction,
                // whatever the size of Delta.
                sliderPitch.Value += 3000d;
            }
            else {
                sliderPitch.Value -= 3000d;
            }
        }

        // Runs after every wheel event, with or without Ctrl.
        SnapFocus();
    }

    /// <summary>
    /// Opens the description editor for the selected WAVE file on tab 0. If the dialog reports a
    /// change, the new description is written to the database and to the grid row.
    /// </summary>
    private void ShowInjectWindow() {
        // Check if in use by another thread
        DatabaseController_New newdbc = null;
        // A busy import worker gets its own controller, so the shared dbc is not used from two
        // threads at once.
        if (ImportWorker != null && ImportWorker.IsBusy) {
            newdbc = new DatabaseController_New();
        }
        else {
            newdbc = dbc;
        }

        // Check user's permission
        if (ChkPrevileges("UPDATE", newdbc)) {
            // Database names containing "(S)" are treated as server databases, which are the only
            // ones allowed to be edited during an import.
            if (_SoundPlayer.ImportingStarted() && !settings.strDatabase.Contains("(S)")) {
                ShowMessageBox(true, "Renaming NOT Allowed during Importing!\r\n  Unless you are using a Server Database!!", false);
                return;
            }
            // Only tab 0 supports this action; on other tabs the method does nothing beyond the
            // permission check and Close.
            if (TabState == 0) {
                _SoundPlayer.Stop();
                // The player's stream is stopped and freed before the dialog, so playback is
                // released while the file is edited.
                Un4seen.Bass.Bass.BASS_ChannelStop(_SoundPlayer.Stream);
                Un4seen.Bass.Bass.BASS_StreamFree(_SoundPlayer.Stream);
                SelectedRow selrow = GetFileInfo();
                // Non-WAVE files and missing files end the method with an error before any dialog
                // appears.
                if (!selrow.isWaveFile()) {
                    ShowError("Injection", "Only WAVE files are supported for this feature", selrow.sSourceFilename);
                    return;
                }

                if (!System.IO.File.Exists(selrow.sFullPath)) {
                    ShowError("Injection", "File doesn't exist", selrow.sSourceFilename);
                    return;
                }

                // ShowDialog blocks until the dialog closes; bChanged and newDescription are read
                // only after that.
                WindowInject window = new WindowInject();
                window.index = selrow.index;
                window.Description = selrow.sDescription;
                window.Filename = selrow.sFullPath;
                window.ShowDialog();
                if (window.bChanged) {
                    if (newdbc.Open()) {
                        // A return value of 0 means no record was updated. Only on success is the
                        // in-memory grid row changed, so grid and database stay in step.
                        if (newdbc.UpdateDescription(selrow.id, window.newDescription) == 0) {
                            ShowError("ShowInjectWindow", "Couldn't update current database", "Record id=" + selrow.id.ToString());
                        }
                        else {
                            // The selected grid item is assumed to be the same row GetFileInfo
                            // described.
                            System.Data.DataRowView theRow = (System.Data.DataRowView)dataGridResults.SelectedItem;
                            theRow.Row["description"] = window.newDescription;
                        }
                        newdbc.Close();
                    }
                }
            }
        }
        // Reached after every path that does not return early.
        newdbc.Close();
    }

    /// <summary>
    /// Hides the main menu, then runs the same action as the Edit Description command.
    /// </summary>
    private void mnuEditDescription_Clk(object sender, System.Windows.RoutedEventArgs e) {
        HideMainMenu_BeginStoryboard.Storyboard.Begin();
        ShowInjectWindow();
    }

    /// <summary>
    /// Saves the yellow selection (_rangeStart to _rangeEnd, in bytes) as the file's playback
    /// region. It writes start and length in seconds to the database, _SoundTimes, the grid and the
    /// file, then redraws the markers.
    /// </summary>
    private void MarkPlaybackRegion() {
        // Tab 3 never supports playback regions.
        if (TabState == 3) return;

        // Check if in use by another thread
        DatabaseController_New newdbc = null;
        if (ImportWorker != null && ImportWorker.IsBusy) {
            newdbc = new DatabaseController_New();
        }
        else {
            newdbc = dbc;
        }

        // Check user's permission
        if (ChkPrevileges("UPDATE", newdbc)) {
            string currentDBinUse = cmbDBHotSwap.SelectedValue.ToString();
            // The same import rule as the other editing actions applies. Split-stereo playback is
            // refused as well.
            if (_SoundPlayer.ImportingStarted() && !settings.strDatabase.Contains("(S)")) {
                ShowMessageBox(true, "Marking Playback Regions NOT Allowed while Importing!\r\n           Unless you are using a Server Database!!", false);
                return;
            }
            else if (_SoundPlayer._IsSplitStereo) {
                ShowMessageBox(true, "\r\nMarking Playback Regions is NOT Allowed \r\n           for Split Stereo Files!", false);
                return;
            }
            // row must be highlighted yellow
            if (selectionRange.Visibility == System.Windows.Visibility.Visible) {
                // A region can only be saved while the yellow selection is visible; otherwise the
                // user is told how to make one.
                string where = "MarkPlaybackRegion";
                SelectedRow info = GetFileInfo();
                string filename = info.sFullPath;
                // Only WAVE files are handled; for other files nothing happens.
                if (info.isWaveFile()) {
                    // X coordinate where the mouse is down. This is where the stream will set position
                    if (selectionRange.Visibility == this.Visibility) {
                        // The x coordinate of the last mouse-down (clkDown) is mapped to a byte
                        // offset within the current zoom window. That offset becomes the new
                        // playback position.
                        int actualWidth = Convert.ToInt32(grdWaveform.ActualWidth);
                        long pos = WF2.GetBytePositionFromX(clkDown, actualWidth, _zoomStart, _zoomEnd);

                        // Remove Selected range and red playhead
                        selectionBox.Visibility = Visibility.Collapsed;
                        // All selection and silence overlays are collapsed before the new markers
                        // are drawn.
                        selectionZoom.Visibility = Visibility.Collapsed;
                        selectionRange.Visibility = Visibility.Collapsed;
                        mrkStart.Visibility = Visibility.Collapsed;
                        mrkEnd.Visibility = Visibility.Collapsed;

                        // Calculate new yellow markers
                        double seconds_pixel = 0;
                        int yellowMrkIn = 0;
                        int yellowMrkOut = 0;
                        int zoomedBytesIn = 0;
                        mrkSync.Visibility = Visibility.Hidden;

                        // read wavefile size either from one of the streams
                        int stream = 0;
                        // _rangeStart and _rangeEnd are byte offsets from the file start, whether
                        // or not the view is zoomed.
                        long fileBytes = _rangeStart;   // in bytes
                        long fileBytesOut = _rangeEnd;
                        double LengthSeconds = 0;       // in seconds
                        double StartSeconds = 0;
                        double EndSeconds = 0;

                        // always try to init...
                        int device = 0;
                        // BASS_Init is attempted each time. A false return, such as from an
                        // already initialized device, is not treated as an error and the method
                        // goes on.
                        if (Un4seen.Bass.Bass.BASS_Init(device, 44100, Un4seen.Bass.BASSInit.BASS_DEVICE_DEFAULT, System.IntPtr.Zero)) {
                            Un4seen.Bass.BASSError be = Un4seen.Bass.Bass.BASS_ErrorGetCode();
                            if (be != Un4seen.Bass.BASSError.BASS_OK) {
                                ShowError(where, String.Format("Couldn't init BASS (error = {0})", Un4seen.Bass.Bass.BASS_ErrorGetCode()));
                                return;
                            }
                        }

                        try {
                            // A separate decode-only stream is opened just to measure the file.
                            // The player's stream is left untouched.
                            stream = Un4seen.Bass.Bass.BASS_StreamCreateFile(filename, 0, 0, Un4seen.Bass.BASSFlag.BASS_STREAM_DECODE);
                            if (stream == 0) {
                                ShowError(where, String.Format("Couldn't open BASS stream {0} (error = {1})", System.IO.Path.GetFileName(filename), Un4seen.Bass.Bass.BASS_ErrorGetCode()));
                                return;
                            }

                            // len is a shared field; here it becomes the whole file length in
                            // bytes and is used below unless the view is zoomed.
                            len = Un4seen.Bass.Bass.BASS_ChannelGetLength(stream);
                            LengthSeconds = Un4seen.Bass.Bass.BASS_ChannelBytes2Seconds(stream, len);
                            StartSeconds = Un4seen.Bass.Bass.BASS_ChannelBytes2Seconds(stream, fileBytes);
                            EndSeconds = Un4seen.Bass.Bass.BASS_ChannelBytes2Seconds(stream, fileBytesOut);
                            // The end is clamped so that a selection past the end of the file
                            // cannot store a length beyond the file.
                            if (EndSeconds > LengthSeconds) {
                                EndSeconds = LengthSeconds;
                            }
                        }
                        catch (Exception ex) {
                            ShowError(where + ": Couldn't read playback region size", System.IO.Path.GetFileName(filename), ex.Message);
                            return;
                        }
                        finally {
                            if (stream != 0) {
                                Un4seen.Bass.Bass.BASS_StreamFree(stream);
                            }
                        }

                        // Calculate width pixel in seconds. Smallest unit the waveform will be drawn
                        if (_zoomed) {
                            // When zoomed, only the visible byte span is spread across the grid's
                            // width.
                            len = _zoomEndBytes - _zoomStartBytes;
                        }
                        // Despite its name, seconds_pixel holds bytes per pixel. Example: len
                        // 1,000,000 bytes over 500 px gives 2000 bytes/px, so _rangeStart 200,000
                        // lands at x = 100.
                        seconds_pixel = len / grdWaveform.ActualWidth;
                        yellowMrkIn = (int)Math.Round((double)_rangeStart / seconds_pixel);
                        yellowMrkOut = (int)Math.Round((double)_rangeEnd / seconds_pixel);
                        // if zoomed, put the marker on its actual position
                        if (_zoomed) {
                            // Zoomed example: a window of 100,000 to 300,000 bytes over 500 px
                            // gives 400 bytes/px. _rangeStart 200,000 gives 500, minus 250 for the
                            // zoom start, which puts the marker at x = 250.
                            zoomedBytesIn = (int)Math.Round((double)_zoomStartBytes / seconds_pixel);
                            yellowMrkIn = yellowMrkIn - zoomedBytesIn;
                            yellowMrkOut = yellowMrkOut - zoomedBytesIn;
                        }
                        // The play head is drawn at the region's start pixel.
                        mrkPlayHead.Margin = new System.Windows.Thickness { Left = (double)yellowMrkIn };

                        try {
                            // Save to database
                            if (newdbc.Open()) {
                                // Values are written as invariant text with two decimals, so 3.5
                                // becomes "3.50" in any locale. If UpdateStart returns 0,
                                // UpdateLength is skipped and the method returns.
                                if ((newdbc.UpdateStart(info.id, StartSeconds.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)) == 0) || (newdbc.UpdateLength(info.id, (EndSeconds - StartSeconds).ToString("F2", System.Globalization.CultureInfo.InvariantCulture)) == 0)) {
                                    ShowError(where, "Couldn't update current database", "Record id=" + info.id.ToString());
                                    newdbc.Close();
                                    return;
                                }
                            }
                            else {
                                ShowError(where, "Couldn't open current database");
                                return;
                            }

                            // Update the SoundTimes dictionary
                            _SoundTimes[info.id].Start = StartSeconds;
                            _SoundTimes[info.id].isActive = true;
                            _SoundTimes[info.id].Length = EndSeconds - StartSeconds;
                            _SoundTimes[info.id].FileLength = LengthSeconds;
                            // Clearing isCalculated makes DrawMarkers call Calculate again, so its
                            // byte values are rebuilt from the new seconds. A missing id throws
                            // and is reported by the catch below.
                            _SoundTimes[info.id].isCalculated = false;

                            // Update Datagrid
                            System.Data.DataRowView theRow = (System.Data.DataRowView)dataGridResults.SelectedItem;
                            // The grid shows whole seconds, rounded, while the database keeps two
                            // decimals.
                            theRow.Row["start"] = Utils.StringTime((long)Math.Round(Convert.ToDouble(StartSeconds, System.Globalization.CultureInfo.InvariantCulture)));
                            theRow.Row["length"] = Utils.StringTime((long)Math.Round(Convert.ToDouble(EndSeconds - StartSeconds, System.Globalization.CultureInfo.InvariantCulture)));

                            newdbc.Close();

                            // The player's mixer channel is moved to the clicked byte position,
                            // and so is the second stream for split stereo.
                            Un4seen.Bass.AddOn.Mix.BassMix.BASS_Mixer_ChannelSetPosition(_SoundPlayer.Stream, pos);
                            if (_SoundPlayer._IsSplitStereo) {
                                Un4seen.Bass.AddOn.Mix.BassMix.BASS_Mixer_ChannelSetPosition(_SoundPlayer.Stream2, pos);
                            }

                            // try to save playback region to file, then advance one record
                            if (SavePlaybackRegion(info, StartSeconds, (EndSeconds - StartSeconds))) {
                                // Markers and the message are updated only when SavePlaybackRegion
                                // reports success. Database and _SoundTimes are already updated
                                // either way.
                                mrkInYellow.Visibility = Visibility.Hidden;
                                mrkOutYellow.Visibility = Visibility.Hidden;
                                lblInfo.Content = "MARKERS ADDED!!";
                                InfoAnimation_BeginStoryboard.Storyboard.Begin();
                                // A zoomed view is reset to the full waveform; otherwise the
                                // markers are redrawn in place.
                                if (_zoomed) {
                                    UnZoomWaveformFull();
                                }
                                else {
                                    DrawMarkers();
                                }
                                DrawPlayHead();
                            }
                        }
                        catch (Exception e2) {
                            ShowError(where, e2.Message);
                        }
                    }
                    else {
                        // Reached when the selection's visibility differs from the window's own;
                        // the view is only unzoomed.
                        UnZoomWaveformFull();
                    }
                }
            }
            else {
                ShowMessageBox(true, "Hold Shift and Select a Yellow Range First\r\n             to Set a Playback Region!", false);
            }
        }
        // Reached on paths that do not return early.
        newdbc.Close();
    }

    /// <summary>
    /// Hides the main menu before saving the region.
    /// </summary>
    private void mnuMarkPlaybackRegion_Clk(object sender, System.Windows.RoutedEventArgs e) {
        HideMainMenu_BeginStoryboard.Storyboard.Begin();
        MarkPlaybackRegion();
    }

    private void mnuRemovePlaybackRegion_Clk(object sender, System.Windows.RoutedEventArgs e) {
        HideMainMenu_BeginStoryboard.Storyboard.Begin();
        System.Collections.Generic.List<SelectedRow> info = GetFilesInfo();
        // More than three selected files are handed to a progress window under the "rm_playback"
        // key; up to three are processed here at once, with the message shown.
        if (info.Count > 3) {
            // display progress window
            WindowRemoveDuplicatesProgress window = new WindowRemoveDuplicatesProgress("rm_playback");
            window.ShowDialog();
        }
        else {
            RemovePlaybackRegion();
        }
    }

    private void btnOpenInWaveEditor_Clk(object sender, System.Windows.RoutedEventArgs e) {
        OpenInWaveEditor();
    }

    private void btnSpotToTrack_Clk(object sender, System.Windows.RoutedEventArgs e) {
        // The flag is cleared before SpotToTrack runs, so the shared field carries this button's
        // choice into it.
        XfertoPTBinOnly = false;
        SpotToTrack();
    }

    private void btnAddToTaglist_Clk(object sender, System.Windows.RoutedEventArgs e) {
        AddToTaglist();
    }

    private void btnOpenContainingFolder_Clk(object sender, System.Windows.RoutedEventArgs e) {
        OpenContainingFolder();
    }

    private void btnCopyToTransferPath_Clk(object sender, System.Windows.RoutedEventArgs e) {
        CopyFile();
    }

    private void btnPlayRandom_Clk(object sender, System.Windows.RoutedEventArgs e) {
        // Selects, scrolls to and focuses a random row. An empty grid does nothing.
        if (dataGridResults.Items.Count > 0) {
            // Do the FOCUS stuff first or a double-click will cause the First row to be selected on a double-click of the Play Random button
            // adding the below line fixes the double-click issue.
            System.Windows.Input.Keyboard.Focus(dataGridResults);
            _SoundPlayer.Stop();
            int count = dataGridResults.Items.Count;
            // Next's upper bound is exclusive, so the index is in 0..count-1 and always valid.
            int randomNumber = RandomNumber(0, count);
            dataGridResults.SelectedItem = dataGridResults.Items[randomNumber];
            dataGridResults.ScrollIntoView(dataGridResults.Items[randomNumber]);
            // UpdateLayout makes the grid create the row container after scrolling. Without it,
            // ContainerFromItem can return null for a virtualized row not yet shown.
            dataGridResults.UpdateLayout();
            Microsoft.Windows.Controls.DataGridRow row = (Microsoft.Windows.Controls.DataGridRow)dataGridResults.ItemContainerGenerator.ContainerFromItem(dataGridResults.Items[randomNumber]);
            // Focus moves only when a container exists.
            if (row != null) {
                row.MoveFocus(new System.Windows.Input.TraversalRequest(System.Windows.Input.FocusNavigationDirection.Next));
            }
            dgdGlobalRowChanged(null);
        }
    }
    /// <summary>
    /// Returns a value in [min, max), with max exclusive, using a Random created on each call.
    /// </summary>
    private int RandomNumber(int min, int max) {
        System.Random random = new System.Random();
        return random.Next(min, max);
    }

    /// <summary>
    /// Compares the local clock with a fixed cutoff. Before it, the method returns; from then on,
    /// it shows a message, starts the updater executable if present, and quits.
    /// </summary>
    private void TimeBomb() {
        System.DateTime bomb = new System.DateTime(2013, 6, 1);
        System.DateTime now = System.DateTime.Now;
        if (now < bomb) {
            return;
        }
        // else Kaboomb!
        System.Windows.MessageBox.Show("                   BOOOM!!!\r\nThis Beta is Expired and just exploded into a million tiny pieces!!\r\nIt will try to update to the latest version now....8)");
        // The relative path is resolved against the process's current directory, not necessarily
        // the install folder.
        if (System.IO.File.Exists("wyUpdate.exe")) {
            System.Diagnostics.Process.Start("wyUpdate.exe");
            // quit is called whether or not the updater was found.
            quit(null, null);
        }
        else {
            System.Windows.MessageBox.Show("Auto-Updater not found in Install Directory");
            quit(null, null);
        }
        quit(null, null);
    }

    /// <summary>
    /// Each click flips bImage and starts the matching cover-art animation: grow when bImage was
    /// true, shrink when it was false.
    /// </summary>
    private void imgID3_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
        if (bImage) {
            CoverArtGrow_BeginStoryboard.Storyboard.Begin();
            bImage = false;
            return;
        }
        bImage = true;
        CoverArtShrink_BeginStoryboard1.Storyboard.Begin();
    }

    private void mnuStartOpenDB_Click(object sender, System.Windows.RoutedEventArgs e) {
        OpenDatabase();
    }

    private void mnuStartNewDatabase_Clk(object sender, System.Windows.RoutedEventArgs e) {
        CreateDatabase();
    }


    /// <summary>
    /// Public entry point that always shows the "MARKERS REMOVED!!" message and hides the in/out
    /// markers.
    /// </summary>
    public void RemovePlaybackRegion() {
        RemovePlaybackRegion(true);
    }

    /// <summary>
    /// Resets each selected WAVE file's playback region to the whole file: start 0 and length equal
    /// to the file length. It does this in the database, _SoundTimes, the grid and the file.
    /// animation controls whether the message is shown.
    /// </summary>
    private void RemovePlaybackRegion(bool animation) {
        // Check if in use by another thread
        DatabaseController_New newdbc = null;
        // As in the other editors, a busy import worker gets its own controller.
        if (ImportWorker != null && ImportWorker.IsBusy) {
            newdbc = new DatabaseController_New();
        }
        else {
            newdbc = dbc;
        }

        // Check user's permission
        if (ChkPrevileges("UPDATE", newdbc)) {
            if (_SoundPlayer.ImportingStarted() && !settings.strDatabase.Contains("(S)")) {
                ShowMessageBox(true, "Removal of Playback Regions NOT Allowed\r\n                  While Importing!\r\n  Unless you are using a Server Database!!", false);
                return;
            }

            // Only tab 0 is handled.
            if (TabState == 0) {
                // get all the selected files
                string where = "RemovePlaybackRegion";
                // GetFilesInfo returns every selected row, so several files are reset in one call.
                System.Collections.Generic.List<SelectedRow> info = GetFilesInfo();
                int i = 0;
                foreach (SelectedRow row in info) {
                    // get the file info of selected wave file from datagrid
                    string filename = row.sFullPath;
                    // A missing file ends the whole method, so selected rows after it are left
                    // unchanged and Close is skipped.
                    if (!System.IO.File.Exists(filename)) {
                        return;
                    }

                    if (row.isWaveFile()) {
                        // always try to init...
                        int device = 0;
                        // A false return from BASS_Init is not treated as an error and the loop
                        // goes on.
                        if (Un4seen.Bass.Bass.BASS_Init(device, 44100, Un4seen.Bass.BASSInit.BASS_DEVICE_DEFAULT, System.IntPtr.Zero)) {
                            Un4seen.Bass.BASSError be = Un4seen.Bass.Bass.BASS_ErrorGetCode();
                            if (be != Un4seen.Bass.BASSError.BASS_OK) {
                                ShowError(where, String.Format("Couldn't init BASS (error = {0})", Un4seen.Bass.Bass.BASS_ErrorGetCode()));
                                return;
                            }
                        }

                        // read wavefile size
                        int stream = 0;
                        double StartTime = 0;
                        double LengthSeconds = 0;    // in seconds

                        try {
                            // A decode-only probe stream reads the full file length in seconds,
                            // which becomes the stored length.
                            stream = Un4seen.Bass.Bass.BASS_StreamCreateFile(filename, 0, 0, Un4seen.Bass.BASSFlag.BASS_STREAM_DECODE);
                            if (stream == 0) {
                                ShowError(where, String.Format("Couldn't open BASS stream {0} (error = {1})", System.IO.Path.GetFileName(filename), Un4seen.Bass.Bass.BASS_ErrorGetCode()));
                                return;
                            }

                            LengthSeconds = Un4seen.Bass.Bass.BASS_ChannelBytes2Seconds(stream, Un4seen.Bass.Bass.BASS_ChannelGetLength(stream));
                        }
                        catch (Exception ex) {
                            ShowError(where + ": Couldn't read playback region size", System.IO.Path.GetFileName(filename), ex.Message);
                            return;
                        }
                        finally {
                            if (stream != 0) {
                                Un4seen.Bass.Bass.BASS_StreamFree(stream);
                            }
                        }

                        try {
                            string sConn = String.Format("Data Source={0}; Version=3; New=False; FailIfMissing=True", settings.strDatabase);
                            // The controller is opened once per file and closed after each file's
                            // grid update. A failed open ends the method.
                            if (!newdbc.Open())
                                return;
                            // Save to database
                            if ((newdbc.UpdateStart(row.id, "0") == 0) || (newdbc.UpdateLength(row.id, LengthSeconds.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)) == 0)) {
                                // Reached when either update reports 0 records. UpdateLength is
                                // not called if UpdateStart already failed.
                                ShowError(where, "Couldn't update current Database", "Record id=" + row.id.ToString());
                                newdbc.Close();
                                return;
                            }
                            StartTime = 0;

                            // Update the SoundTimes dictionary
                            _SoundTimes[row.id].Start = 0;
                            // isActive false means DrawMarkers and DrawPlayHead no longer treat
                            // this file as having a region.
                            _SoundTimes[row.id].isActive = false;
                            _SoundTimes[row.id].Length = LengthSeconds;
                            _SoundTimes[row.id].FileLength = LengthSeconds;
                            _SoundTimes[row.id].isCalculated = false;

                            // Update Datagrid
                            foreach (System.Data.DataRowView theRow in dataGridResults.SelectedItems) {
                                // Grid rows are matched by their "id" column, so only the row for
                                // this file is changed.
                                int id = Convert.ToInt32(theRow.Row["id"].ToString());
                                if (id == row.id) {
                                    theRow.Row["start"] = Utils.StringTime((long)Math.Round(Convert.ToDouble(StartTime, System.Globalization.CultureInfo.InvariantCulture)));
                                    theRow.Row["length"] = Utils.StringTime((long)Math.Round(Convert.ToDouble(LengthSeconds, System.Globalization.CultureInfo.InvariantCulture)));
                                    break;
                                }
                            }
                            newdbc.Close();
                            // attempt to write BEXT metadata to wav file
                            if (SavePlaybackRegion(row, StartTime, LengthSeconds)) {
                                // display info message
                                if (animation) {
                                    // With animation off, markers and message are left alone,
                                    // which suits many files processed in a row.
                                    lblInfo.Content = "MARKERS REMOVED!!";
                                    InfoAnimation_BeginStoryboard.Storyboard.Begin();

                                    mrkIn.Visibility = Visibility.Hidden;
                                    mrkOut.Visibility = Visibility.Hidden;
                                }
                            }
                            i++;
                        }
                        catch (Exception e) {
                            ShowError(where, e.Message);
                        }
                    }
                }
            }
        }
        newdbc.Close();
    }

    /// <summary>
    /// Positions the in/out playback-region markers and, when Skip Silence is on, the start/end
    /// silence markers. It does this by converting byte offsets to pixels across grdWaveform's
    /// width, and it sets the shared len and pos for DrawPlayHead.
    /// </summary>
    private void DrawMarkers() {
        // Every marker starts hidden, so only those whose conditions hold below become visible.
        mrkSync.Visibility = Visibility.Hidden;
        SelectedRow selrow = GetFileInfo();
        mrkStart.Visibility = Visibility.Hidden;
        mrkEnd.Visibility = Visibility.Hidden;
        mrkIn.Visibility = Visibility.Hidden;
        mrkOut.Visibility = Visibility.Hidden;

        // Region markers need playback markers enabled, tab 0 and a WAVE file.
        if (!(bool)mnuDisablePlaybackMarkers.IsChecked && TabState == 0 && selrow.isWaveFile()) {
            // Calculate is run only when isCalculated is false, as it is after a region was saved
            // or removed.
            if (!_SoundTimes[selrow.id].isCalculated) {
                _SoundTimes[selrow.id].Calculate();
            }
            // the marker margin max reads are limited by the length of the parent grid, so convert its
            // length in seconds to pixel length
            double sec_px = 0;
            int mkrIn = 0;
            int mkrOut = 0;

            // Width for one pixel in seconds. Smallest unit the waveform will be drawn
            if (_zoomed == false) {
                // Region markers are placed only when not zoomed. Example: FileBytes 1,000,000
                // over 500 px gives 2000 bytes/px, so StartBytes 100,000 is x = 50.
                len = _SoundTimes[selrow.id].FileBytes;
                sec_px = (double)len / grdWaveform.ActualWidth;
                mkrIn = (int)Math.Round((double)_SoundTimes[selrow.id].StartBytes / sec_px);
                mkrOut = (int)Math.Round((double)(_SoundTimes[selrow.id].StartBytes + _SoundTimes[selrow.id].LengthBytes) / sec_px);
            }
            if (!_zoomed && _SoundTimes[selrow.id].isActive) {
                mrkIn.Margin = new System.Windows.Thickness { Left = (double)mkrIn };
                // The out marker is drawn 15 px left of its computed x.
                mrkOut.Margin = new System.Windows.Thickness { Left = (double)(mkrOut - 15) };
                // mrkIn shows when the region starts after byte 0, or when its length is neither 0
                // nor the whole file. mrkOut shows only in the second case.
                if ((_SoundTimes[selrow.id].LengthBytes != _SoundTimes[selrow.id].FileBytes && _SoundTimes[selrow.id].LengthBytes != 0) || _SoundTimes[selrow.id].StartBytes > 0) {
                    mrkIn.Visibility = Visibility.Visible;
                }
                if (_SoundTimes[selrow.id].LengthBytes != _SoundTimes[selrow.id].FileBytes && _SoundTimes[selrow.id].LengthBytes != 0) {
                    mrkOut.Visibility = Visibility.Visible;
                }
                // if markers are visible, set playback start position to mrkIn
                if (mrkIn.Visibility == Visibility.Visible || mrkOut.Visibility == Visibility.Visible) {
                    // pos is also the shared field DrawPlayHead uses, so the play head starts at
                    // the region start.
                    pos = _SoundTimes[selrow.id].StartBytes;
                    Un4seen.Bass.AddOn.Mix.BassMix.BASS_Mixer_ChannelSetPosition(_SoundPlayer.Stream, pos);
                }
            }
        }

        // Silence markers are drawn only when Skip Silence is on and no region in-marker is
        // showing.
        if (mnuSkipSilence.IsChecked && mrkIn.Visibility == Visibility.Hidden) {
            // does the file need to be wave file
            if (!selrow.isUnCompressedFile()) {
                // Compressed files get no silence markers. The shared len is then left as set
                // above.
                return;
            }

            // Width for one pixel in seconds. Smallest unit the waveform will be drawn
            double sec_px = 0;
            int mkrStart = 0;
            int mkrEnd = 0;
            int zoomedBytesIn = 0;
            int bytesFromPoints = 0;

            // Points in bytes
            System.Windows.Point pointFiltered = GetSilence(selrow.sFullPath, 800);
            // GetSilence returns a start offset in X and an end offset in Y, both in bytes.
            int sIn = (int)pointFiltered.X;
            int sOut = (int)pointFiltered.Y;

            if (_zoomed == false) {
                // Width for one pixel in seconds. Smallest unit the waveform will be drawn
                len = Un4seen.Bass.Bass.BASS_ChannelGetLength(_SoundPlayer.Stream);
                // Unzoomed: bytes per pixel come from the player's current stream length.
                sec_px = (double)len / grdWaveform.ActualWidth;
                mkrStart = (int)Math.Round((double)sIn / sec_px);
                mkrEnd = (int)Math.Round((double)sOut / sec_px);
            }
            else if (_zoomed == true) {
                // Width for one pixel in seconds. Smallest unit the waveform will be drawn
                len = _zoomEndBytes - _zoomStartBytes;
                sec_px = (double)len / grdWaveform.ActualWidth;
                // if zoomed, put the marker at its actual position
                zoomedBytesIn = (int)Math.Round((double)_zoomStartBytes / sec_px);
                mkrStart = (int)Math.Round((double)sIn / sec_px);
                mkrEnd = (int)Math.Round((double)sOut / sec_px);
                mkrStart = mkrStart - zoomedBytesIn;
                mkrEnd = mkrEnd - zoomedBytesIn;
            }
            // The end marker, like mrkOut, is drawn 15 px left of its computed x.
            mrkStart.Margin = new System.Windows.Thickness { Left = (double)mkrStart };
            mrkEnd.Margin = new System.Windows.Thickness { Left = (double)(mkrEnd - 15) };

            mrkStart.Visibility = Visibility.Visible;
            // Clickable area for mrkEnd is too small if we are at the tail end, so.... don't show it
            // Also, Filter out weird sounds...
            if (((bytesFromPoints = (sOut - sIn)) > 55000) && sOut > 100000) {
                // The end marker needs a span over 55,000 bytes and an end past 100,000 bytes.
                // Example: 20,000 to 90,000 spans 70,000 but ends before 100,000, so it stays
                // hidden. It must also sit at least 2 px inside the grid's width.
                if (mkrEnd + 2 < (int)grdWaveform.ActualWidth) {
                    mrkEnd.Visibility = Visibility.Visible; // Don't show if bleeding over edge of window
                }
                else {
                    // A value of -1 tells DrawPlayHead that there is no silence end at which to
                    // stop or advance.
                    mrkEndTime = -1;
                }
            }
            else {
                mrkEndTime = -1;
            }
        }
        else {
            // With no silence markers, len is still set to the player's stream length for
            // DrawPlayHead.
            len = Un4seen.Bass.Bass.BASS_ChannelGetLength(_SoundPlayer.Stream);
        }
    }

    /// <summary>
    /// Moves the red play head to pos and enforces the active end point for the current mode. Loop
    /// wraps to the zoom start or region start; Continue/Shuffle advance to the next record;
    /// otherwise playback stops.
    /// </summary>
    private void DrawPlayHead() {
        // Width for one pixel in seconds. Smallest unit the waveform will be drawn
        double sec_px = 0;
        int yellowMrkIn = 0;


        // Unzoomed mode relies on len as last set by DrawMarkers or MarkPlaybackRegion.
        if (_zoomed == false) {
            sec_px = (double)len / grdWaveform.ActualWidth;
            yellowMrkIn = (int)Math.Round((double)pos / sec_px);
        }
        else if (_zoomed == true) {
            // pos is made relative to the zoom window here. The loop and plain-stop branches add
            // the offset back.
            len = _zoomEndBytes - _zoomStartBytes;
            pos = pos - _zoomStartBytes;
            sec_px = (double)len / grdWaveform.ActualWidth;
            yellowMrkIn = (int)Math.Round((double)pos / sec_px);
        }


        try {
            // Any exception from setting the margin is ignored, so one failed draw does not stop
            // the end checks below.
            mrkPlayHead.Margin = new System.Windows.Thickness { Left = (double)yellowMrkIn };  // logs an error sometimes if header already went away
        }
        catch {
        }
        // This is computed before pos gets the zoom offset back, so the offset is added here to
        // measure from the file start.
        double currentSeconds = Un4seen.Bass.Bass.BASS_ChannelBytes2Seconds(_SoundPlayer.Stream, _zoomed ? pos + _zoomStartBytes : pos);
        // responsible for stopping playback at the end marker, and skipping  
        // sections that are not between markers when "Continuous" is checked
        if (chkLoopPlayback.IsChecked != null && (bool)chkLoopPlayback.IsChecked) {
            // Loop mode: a zoomed view wraps to its start once pos passes the zoom end.
            if (_zoomed) {
                pos = pos + _zoomStartBytes;
                if (pos >= _zoomEndBytes) {
                    Un4seen.Bass.AddOn.Mix.BassMix.BASS_Mixer_ChannelSetPosition(_SoundPlayer.Stream, _zoomStartBytes);
                }
            }
            else if (currentSeconds >= mrkEndTime && mrkEndTime != -1) {    // if there are silence markers
                // A silence end point, when set, moves to the next record even in loop mode.
                PlayNextRecord();
            }
            else if (TabState == 0 && !(bool)mnuDisablePlaybackMarkers.IsChecked) {
                // Region looping applies only to uncompressed files that have an active region in
                // _SoundTimes.
                SelectedRow selrow = GetFileInfo();
                if (_SoundTimes.ContainsKey(selrow.id)) {
                    if (selrow.isUnCompressedFile()) {
                        if (_SoundTimes[selrow.id].isActive && _SoundTimes[selrow.id].isPlaybackRegion()) {
                            double endTime = _SoundTimes[selrow.id].Start + _SoundTimes[selrow.id].Length;
                            // Uses a strict ">" test. Example: Start 2.0 and Length 3.0 jump back
                            // to 2.0 s once the play head passes 5.0 s.
                            if (currentSeconds > endTime) {
                                pos = Convert.ToInt64(Un4seen.Bass.Bass.BASS_ChannelSeconds2Bytes(_SoundPlayer.Stream, _SoundTimes[selrow.id].Start));
                                Un4seen.Bass.AddOn.Mix.BassMix.BASS_Mixer_ChannelSetPosition(_SoundPlayer.Stream, pos);
                            }
                        }
                    }
                }
            }
        }
        else if (chkContinue.IsChecked != null && (bool)chkContinue.IsChecked || chkShuffle.IsChecked != null && (bool)chkShuffle.IsChecked) {
            // Continue/Shuffle: reaching the silence end advances to the next record.
            if (currentSeconds >= mrkEndTime && mrkEndTime != -1) {
                PlayNextRecord();
            }
            // Reaching an active region's end (">=") also advances.
            if (TabState == 0 && !(bool)mnuDisablePlaybackMarkers.IsChecked) {
                SelectedRow selrow = GetFileInfo();
                if (_SoundTimes.ContainsKey(selrow.id)) {
                    if (_SoundTimes[selrow.id].isActive && _SoundTimes[selrow.id].isPlaybackRegion()) {
                        double endTime = _SoundTimes[selrow.id].Start + _SoundTimes[selrow.id].Length;
                        if (currentSeconds >= endTime) {
                            PlayNextRecord();
                        }
                    }
                }
            }
        }
        else {
            // No mode checked: playback stops at the silence end and hides the play head.
            if (currentSeconds >= mrkEndTime && mrkEndTime != -1) {
                mrkPlayHead.Visibility = Visibility.Hidden;
                _SoundPlayer.Stop();
            }
            // In a zoomed view, playback stops once it reaches the zoom end.
            if (_zoomed) {
                pos = pos + _zoomStartBytes;
                if (pos >= _zoomEndBytes) {
                    _SoundPlayer.Stop();
                }
            }
            // An active region's end stops playback and hides the play head.
            if (TabState == 0 && !(bool)mnuDisablePlaybackMarkers.IsChecked) {
                SelectedRow selrow = GetFileInfo();
                if (_SoundTimes.ContainsKey(selrow.id) && _SoundTimes[selrow.id].isActive && _SoundTimes[selrow.id].isPlaybackRegion()) {
                    double endTime = _SoundTimes[selrow.id].Start + _SoundTimes[selrow.id].Length;
                    if (currentSeconds >= endTime) {
                        mrkPlayHead.Visibility = Visibility.Hidden;
                        _SoundPlayer.Stop();
                    }
                }
            }
        }
    }

}
}

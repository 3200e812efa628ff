/*
 * Handlers in this part of the main window manage the transfer folder, copy or decode audio files
 * for hand-off, switch the main tabs, and push files into another running application by
 * keystrokes. A transfer path comes from a folder drop or a button and then passes through
 * FinalizeTransferPath, which refreshes the label and the peek tree. CopyFileToTransferPath and
 * CopyFileToTemplist each turn a SelectedRow into a destination path, reusing an existing file,
 * cutting a region, or copying or decoding the whole file. RegionSpotting builds a TargetApp
 * profile from the selected target item, and XferToPool uses that profile to pick a route: a
 * plugin path, SpotToTrack, or a generic keystroke-and-clipboard sequence.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;


namespace ElveZo
{
    /// <summary>
    /// Interaction logic for WindowMain
    /// </summary>
    public partial class WindowMain : Window
    {
        /// <summary>
        /// Accepts a drop only when it carries a file drop list. Only the first dropped entry is
        /// used, and it counts as a folder only when FileInfo reports no extension: "C:\Audio\SFX"
        /// is taken, "C:\Audio\a.wav" is ignored, and so is a folder named "Take.01", because ".01"
        /// reads as an extension.
        /// </summary>
        private void btnTransferPath_Drop(object sender, DragEventArgs e)
        {
            if (e.Data is DataObject && ((DataObject)e.Data).ContainsFileDropList())
            {
                try
                {
                    // Items after index 0 are ignored. Any exception while reading the drop is
                    // written to the log, and the setting is left as it was.
                    FileInfo droppedFile = new FileInfo(((string[])e.Data.GetData(DataFormats.FileDrop))[0]);

                    if (droppedFile.Extension == "")
                    {
                        settings.strTransferPath = droppedFile.ToString();
                        // Passing true also rebuilds the peek tree entries, so the new folder
                        // shows up there.
                        FinalizeTransferPath(true);
                    }
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Error, "SettingTransferPath: " + ex);
                }
            }
        }

        /// <summary>
        /// Applies settings.strTransferPath to the UI after it changes. Choosing a path here always
        /// unticks the follow-session-folder option, so a folder set by hand is not replaced by the
        /// session folder. The label shows the path truncated to 40 characters, the tooltip shows
        /// it in full, and the path is written out only when auto-switching is ticked.
        /// </summary>
        private void FinalizeTransferPath(bool bUpdatePeekTree = false)
        {
            if (chkFollowSessionFolder.IsChecked == true && chkFollowSessionFolder.IsChecked != null)
            {
                chkFollowSessionFolder.IsChecked = false;
            }

            lblTransferPath.Content = Utils.TruncatePath(settings.strTransferPath, 40);
            lblTransferPath.ToolTip = settings.strTransferPath;

            if (bUpdatePeekTree)
            {
                PeekTreePathsAdd();

            }

            if (chkAutoSwitchingPaths.IsChecked == true && chkAutoSwitchingPaths.IsChecked != null)
            {
                WritePath();
            }
        }

        /// <summary>
        /// Ctrl-click opens Explorer with the current transfer folder selected and changes nothing.
        /// A plain click picks a new path and then saves settings together with both grids'
        /// layouts.
        /// </summary>
        private void btnTransferPath_Click(object sender, RoutedEventArgs e)
        {
            if ((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Control) == System.Windows.Forms.Keys.Control)
            {
                System.Diagnostics.Process.Start("explorer.exe", string.Format("/select, \"{0}\"", settings.strTransferPath));
            }
            else
            {
                SetTransferPath();

                settings.SaveSettings(dataGridResults, dgdDetails);
            }
        }

        private void mnuCopyFile_Click(object sender, RoutedEventArgs e)
        {
            CopyFile();
        }

        /// <summary>
        /// Produces the path to hand to the target for one row. It returns "" when the transfer
        /// folder is unset or missing, when the source is gone, or when the copy fails. It returns
        /// the source path itself when file referencing is on and no region applies. Otherwise it
        /// returns the destination path of an existing or newly written file. Any running playback
        /// is stopped first.
        /// </summary>
        private string CopyFileToTransferPath(SelectedRow ritem)
        {
            _SoundPlayer.Stop();
            string rf = "";

            bool isTargetZoomedFile = false;
            bool isSourceZoomedFile = false;


            // A null path and a folder that is not on disk each stop here with a prompt to choose
            // a folder, and nothing is copied.
            if (settings.strTransferPath == null)
            {
                ShowMessageBox(true, "                 Target file Transfer Path Not Set!!\r\n         Please select one now using (Ctrl+Shift+T)", false);
                return rf;
            }

            DirectoryInfo dstFolder = new DirectoryInfo(settings.strTransferPath);

            if (!dstFolder.Exists)
            {
                ShowMessageBox(true, "                 Target file Transfer Path Does Not Exist!!\r\n         Please select one now using (Ctrl+Shift+T)", false);
                return rf;
            }

            string filepath = ritem.sFolder;
            string filename = ritem.sSourceFilename;
            // The existence check builds the path from sFolder and sSourceFilename, while the copy
            // below reads from sFullPath.
            FileInfo srcFile = new FileInfo(filepath + "\\" + filename);
            if (!srcFile.Exists)
            {
                ShowMessageBox(true, "                \r\n                Source File Missing!!", false);

                return "";
            }

            // The row currently selected in the grid decides which region applies. While zoomed,
            // the zoom range is used only if ritem is that same row.
            SelectedRow SelectedItem = GetFileInfo();
            if (_zoomed)
            {
                if (SelectedItem.sFullPath.CompareTo(ritem.sFullPath) == 0)
                {
                    isTargetZoomedFile = true;
                }
            }
            else
            {
                // When not zoomed, playback markers apply only on the results tab (TabState 0),
                // when the entry is active and markers are not disabled. They are looked up by the
                // selected row's id, whichever row ritem is.
                if (TabState == 0 && _SoundTimes[SelectedItem.id].isActive && !mnuDisablePlaybackMarkers.IsChecked)
                {
                    isSourceZoomedFile = true;

                }
            }



            // With referencing on, no region, and no forced copy, the source is handed over as-is
            // and nothing is written. bCopyAlways works as a one-shot: any call that reaches the
            // copy branch clears it.
            if ((mnuReferenceFile.IsChecked) && (isTargetZoomedFile == false) && (isSourceZoomedFile == false) && (bCopyAlways == false))
            {
                return ritem.sFullPath;
            }
            else
            {
                bCopyAlways = false;
            }

            // Maps the length choice to ritem.maxlength: index 0 gives 246, 1 gives 31, 2 gives
            // 64, 3 gives 128 and 4 gives 180. Any other index, such as -1 for no selection,
            // leaves the row's previous maxlength in place.
            switch (cmbMaxFileLength.SelectedIndex)
            {
                case 0:
                    ritem.maxlength = 246;
                    break;
                case 1:
                    ritem.maxlength = 31;
                    break;
                case 2:
                    ritem.maxlength = 64;
                    break;
                case 3:
                    ritem.maxlength = 128;
                    break;
                case 4:
                    ritem.maxlength = 180;
                    break;
            }


            string dstFilename = "";
            if (isTargetZoomedFile)
            {
                // The region name is built from _zoomStart/_zoomEnd, while the bytes cut below
                // come from _zoomStartBytes/_zoomEndBytes, so both pairs must describe the same
                // range.
                dstFilename = ritem.CreateRegionName(cmbFileNaming.SelectedIndex, _zoomStart, _zoomEnd, settings.strTransferPath.Length);
            }
            else if (isSourceZoomedFile)
            {
                // Marker times are calculated lazily on first use. If the entry is not active
                // after calculating, the flag is cleared and the row is handled as a whole-file
                // copy with a plain name.
                if (_SoundTimes[SelectedItem.id].isCalculated == false)
                {
                    _SoundTimes[SelectedItem.id].Calculate();
                }

                if (_SoundTimes[SelectedItem.id].isActive)
                {
                    dstFilename = ritem.CreateRegionName(cmbFileNaming.SelectedIndex, _SoundTimes[SelectedItem.id].StartBytes, (_SoundTimes[SelectedItem.id].StartBytes + _SoundTimes[SelectedItem.id].LengthBytes), settings.strTransferPath.Length);
                }
                else
                {
                    isSourceZoomedFile = false;
                    dstFilename = ritem.CreateName(cmbFileNaming.SelectedIndex, settings.strTransferPath.Length);
                }
            }
            else
            {
                dstFilename = ritem.CreateName(cmbFileNaming.SelectedIndex, settings.strTransferPath.Length);
            }

            //Detect if file exists already - then just return path - faster PT Workflow! :))
            try
            {
                // A file already at the destination is returned at once and recorded in the
                // recent-transfer list without being copied again. An exception while building the
                // path is swallowed, and the code goes on to copy.
                FileInfo test1 = new FileInfo(settings.strTransferPath + "\\" + dstFilename);
                if (test1.Exists)
                {
                    rf = settings.strTransferPath + "\\" + dstFilename;
                    ptH.AddRecentTransferedFileItem(ritem.sFullPath, rf.ToString(), ritem.sFilenameOnly + ritem.sExtension, "");
                    return rf;
                }
            }
            catch
            {
            }

            if (isTargetZoomedFile)
            {
                // Writes only the zoomed byte range of the source into the destination file.
                rf = CreateRegionFile(ritem.sFullPath, settings.strTransferPath + "\\" + dstFilename, _zoomStartBytes, _zoomEndBytes);
            }
            else if (isSourceZoomedFile && ritem.isWaveFile())
            {
                try
                {
                    rf = CreateRegionFile(ritem.sFullPath, settings.strTransferPath + "\\" + dstFilename, _SoundTimes[SelectedItem.id].StartBytes, (_SoundTimes[SelectedItem.id].StartBytes + _SoundTimes[SelectedItem.id].LengthBytes));
                }
                catch (Exception ex)
                {
                    ShowMessage(LogEventType.Error, "CreateRegionFileError", "Couldn't copy file\n" + settings.strTransferPath + "\\" + dstFilename, ex.Message);
                }
            }
            else
            {

                // The wait cursor is restored in finally on every path. File.Copy is told not to
                // overwrite, so a file that appears between the existence check and the copy ends
                // in the error message and leaves rf empty.
                Cursor oldcursor = Cursor;
                try
                {
                    Cursor = Cursors.Wait;
                    System.IO.File.Copy(ritem.sFullPath, settings.strTransferPath + "\\" + dstFilename, false);
                    lblInfo.Content = "FILE COPIED!!";
                    InfoAnimation_BeginStoryboard.Storyboard.Begin();
                    rf = settings.strTransferPath + "\\" + dstFilename;

                    // Only successful copies reach the recent-transfer list. On failure rf stays
                    // "".
                    ptH.AddRecentTransferedFileItem(ritem.sFullPath, rf.ToString(), ritem.sFilenameOnly + ritem.sExtension, "");

                }
                catch (Exception ex)
                {
                    Cursor = oldcursor;
                    ShowMessage(LogEventType.Error, "CopyFileToTaglist", "Couldn't copy file\n" + settings.strTransferPath + "\\" + dstFilename, ex.Message);
                }
                finally
                {
                    Cursor = oldcursor;
                }
            }

            return rf;
        }


        /// <summary>
        /// Prepares a file in the system temp folder instead of the transfer folder and returns its
        /// full path, or "" on failure. Non-wave sources are decoded to .wav through WriteFileBass,
        /// and wave sources are copied byte for byte. There is no referencing shortcut and no
        /// marker region here: only the zoom range of the selected row applies.
        /// </summary>
        private string CopyFileToTemplist(SelectedRow ritem)
        {
            _SoundPlayer.Stop();

            string rf = "";

            bool isZoomedFile = false;


            string filepath = ritem.sFolder;
            string filename = ritem.sSourceFilename;
            FileInfo srcFile = new FileInfo(filepath + "\\" + filename);
            if (!srcFile.Exists)
            {
                ShowMessageBox(true, "                \r\n                Source File Missing!!", false);

                return "";
            }

            if (_zoomed)
            {
                SelectedRow SelectedRow = GetFileInfo();
                if (SelectedRow.sFullPath.CompareTo(ritem.sFullPath) == 0)
                {
                    isZoomedFile = true;
                }
            }




            // The same index-to-maxlength table as in CopyFileToTransferPath: 0 gives 246, 1 gives
            // 31, 2 gives 64, 3 gives 128, 4 gives 180.
            switch (cmbMaxFileLength.SelectedIndex)
            {
                case 0:
                    ritem.maxlength = 246;
                    break;
                case 1:
                    ritem.maxlength = 31;
                    break;
                case 2:
                    ritem.maxlength = 64;
                    break;
                case 3:
                    ritem.maxlength = 128;
                    break;
                case 4:
                    ritem.maxlength = 180;
                    break;
            }




            string dstFilename = "";
            if (isZoomedFile)
            {
                // The name builders receive the temp folder's length here, where the transfer-path
                // variant passes the transfer folder's length.
                dstFilename = ritem.CreateRegionName(cmbFileNaming.SelectedIndex, _zoomStart, _zoomEnd, System.IO.Path.GetTempPath().Length);
            }
            else
            {
                dstFilename = ritem.CreateName(cmbFileNaming.SelectedIndex, System.IO.Path.GetTempPath().Length);
            }

            // Remove any wildass characters from Filename:
            dstFilename = Utils.CorrectFilename(Regex.Replace(dstFilename, @"[^\u0000-\u007F]", "_"));

            // GetTempPath normally ends with a backslash already. The check only adds one when it
            // is absent, so the plain concatenation below never joins folder and name without a
            // separator.
            string destfullname = System.IO.Path.GetTempPath();
            if (destfullname.EndsWith("\\") == false)
            {
                destfullname += "\\";
            }

            // Decoded output is always wave, so the extension is forced: "take.mp3" becomes
            // "take.wav".
            if (!ritem.isWaveFile())
            {
                dstFilename = System.IO.Path.ChangeExtension(dstFilename, ".wav");
            }

            // Keeps only the last path segment, so anything the naming scheme put before a
            // separator is dropped and the file always lands directly in the temp folder.
            dstFilename = System.IO.Path.GetFileName(dstFilename);
            FileInfo test = new FileInfo(destfullname + dstFilename);
            // An existing temp file is reused and returned. Unlike the transfer-path version,
            // nothing is added to the recent-transfer list.
            if (test.Exists)
            {
                rf = destfullname + dstFilename;
                return rf;
            }

            if (isZoomedFile)
            {
                rf = CreateRegionFile(ritem.sFullPath, destfullname + dstFilename, _zoomStartBytes, _zoomEndBytes);
            }
            else
            {

                // The cursor is restored by hand on each path rather than in finally. An exception
                // thrown outside the try below, such as one from WriteFileBass, would leave the
                // wait cursor showing.
                Cursor oldcursor = Cursor;
                Cursor = Cursors.Wait;
                if (ritem.isWaveFile())
                {
                    try
                    {
                        System.IO.File.Copy(ritem.sFullPath, destfullname + dstFilename, false);
                        lblInfo.Content = "FILE COPIED!!";
                        InfoAnimation_BeginStoryboard.Storyboard.Begin();
                        rf = destfullname + dstFilename;
                    }
                    catch (Exception ex)
                    {
                        Cursor = oldcursor;
                        ShowMessage(LogEventType.Error, "ndoTaglistForPT", "Couldn't copy file\n" + destfullname + dstFilename, ex.Message);
                    }
                }
                else
                {
                    // A false result from WriteFileBass ends the call with "" after the error
                    // message. The third argument is passed as text along with the paths.
                    if (!WriteFileBass(ritem.sFullPath, destfullname + dstFilename, "BH unpacked " + ritem.sFullPath))
                    {
                        Cursor = oldcursor;
                        ShowMessage(LogEventType.Error, "CopyFileToTaglistForPT", "Couldn't decompress to file\n" + destfullname + dstFilename);

                        return rf;
                    }

                    lblInfo.Content = "FILE UNPACKED!!";
                    InfoAnimation_BeginStoryboard.Storyboard.Begin();
                    rf = destfullname + dstFilename;
                }
                Cursor = oldcursor;
            }

            return rf;
        }

        /// <summary>
        /// Each tab handler stops playback and sets TabState: 0 for results, 1 for taglist, 2 for
        /// options, 3 for browser. Other code reads that value, for example the marker check in
        /// CopyFileToTransferPath. The left expander is shown here only after a search and only for
        /// IsPro.
        /// </summary>
        private void tabResults_Checked(object sender, RoutedEventArgs e)
        {
            _SoundPlayer.Stop();
            TabState = 0;
            dataGridResults.Visibility = Visibility.Visible;

            if ((bSearched == true) && (IsPro))
            {
                expLeft.Visibility = Visibility.Visible;
            }
            grdWaveform.Opacity = 1;
            // chkContinue and chkShuffle are null-checked because a Checked handler can run before
            // every control is created. Opacity 1 marks them usable on this tab, and 0.2 on the
            // other tabs dims them.
            if (chkContinue != null) chkContinue.Opacity = 1;
            if (chkShuffle != null) chkShuffle.Opacity = 1;

            txtBoxSearch1.Focus();
        }

        private void tabTaglist_Checked(object sender, RoutedEventArgs e)
        {

            _SoundPlayer.Stop();
            // The taglist tab hides the peek tree, the left expander and the results grid, and
            // runs firstsearch like the options and browser tabs.
            grdPeekTree.Visibility = Visibility.Collapsed;
            TabState = 1;
            expLeft.Visibility = Visibility.Hidden;
            dataGridResults.Visibility = Visibility.Hidden;
            firstsearch();
            grdWaveform.Opacity = 1;
            if (chkContinue != null) chkContinue.Opacity = 0.2;
            if (chkShuffle != null) chkShuffle.Opacity = 0.2;

            System.Windows.Input.Keyboard.Focus(tabTaglist);
        }

        private void tabOptions_Checked(object sender, RoutedEventArgs e)
        {
            _SoundPlayer.Stop();
            // The options tab resets both slider labels to their plain captions and fades the
            // waveform to 0.4.
            lblBuffer.Content = "latency";
            lblDelay.Content = "delay";
            TabState = 2;
            expLeft.Visibility = Visibility.Hidden;
            dataGridResults.Visibility = Visibility.Hidden;
            firstsearch();
            grdWaveform.Opacity = 0.4;
            if (chkContinue != null) chkContinue.Opacity = 0.2;
            if (chkShuffle != null) chkShuffle.Opacity = 0.2;
        }
        private void tabBrowser_Checked(object sender, RoutedEventArgs e)
        {
            // Before any search, the browser tab restores the saved expander state and fills its
            // tree. After a search, the tree is left as it is.
            if (bSearched == false)
            {
                if(settings.expLeftExpanded)
                {
                    expLeft.IsExpanded = true;
                }
                browserFillTree();
            }

            _SoundPlayer.Stop();
            TabState = 3;
            expLeft.Visibility = Visibility.Hidden;
            dataGridResults.Visibility = Visibility.Hidden;
            firstsearch();
            grdWaveform.Opacity = 1;
            if (chkContinue != null) chkContinue.Opacity = 0.2;
            if (chkShuffle != null) chkShuffle.Opacity = 0.2;

            // Favourites are rebuilt on every visit from one comma-separated setting. "A,B" gives
            // two items with "A" selected. An empty setting gives a single empty item, because
            // Split still returns one element.
            cmbBrowserFavs.Items.Clear();
            string strRegsAv = ElveZo.Properties.Settings.Default.cmbBrowserFavs;
            char[] delimiterR = { ',' };
            foreach (string s in strRegsAv.Split(delimiterR))
            {
                this.cmbBrowserFavs.Items.Add(s);
            }
            cmbBrowserFavs.SelectedIndex = 0;

        }

        private void mnuBrowserOpenInWaveEditor_Click(object sender, RoutedEventArgs e)
        {
            // Both menus are hidden before the editor is opened, so neither stays on screen over
            // it.
            HideBrowserMenuRight_BeginStoryboard.Storyboard.Begin();
            HideMenuTaglist_BeginStoryboard.Storyboard.Begin();

            OpenInWaveEditor();
        }

        private void mnuSpotToTrack_Click(object sender, RoutedEventArgs e)
        {
            HideMainMenu_BeginStoryboard.Storyboard.Begin();
            // false tells SpotToTrack to place the file on a track; XferToPool sets true for the
            // bin-only case.
            XfertoPTBinOnly = false;
            SpotToTrack();
        }

        private void mnuBrowserSpotToTrack_Click(object sender, RoutedEventArgs e)
        {
            HideBrowserMenuRight_BeginStoryboard.Storyboard.Begin();
            XfertoPTBinOnly = false;
            SpotToTrack();

        }



        /// <summary>
        /// Builds a TargetApp profile from whichever target item is selected. Each profile holds a
        /// display name, the process name passed to GetProcessesByName, two keystroke pairs in
        /// SendKeys notation for transfer and spot, and the title text of the import dialog in
        /// English and German. Some profiles set the keystrokes to null. If no item matches, the
        /// new TargetApp's defaults are returned, apart from any keystroke override from the file.
        /// </summary>
        private TargetApp RegionSpotting()
        {
            TargetApp ret = new TargetApp();

            if (cmbItemNuendo5.IsSelected)
            {
                ret.sTargetApp = "Nuendo 5";
                ret.sTargetAppProc = "Nuendo5";
            }

            if (cmbItemNuendo6.IsSelected)
            {
                ret.sTargetApp = "Nuendo 6";
                ret.sTargetAppProc = "Nuendo6";
            }
            else if (cmbItemCubase5.IsSelected)
            {
                ret.sTargetApp = "Cubase 5";
                ret.sTargetAppProc = "Cubase5";
            }
            else if (cmbItemCubase6.IsSelected)
            {
                ret.sTargetApp = "Cubase 6";
                ret.sTargetAppProc = "Cubase6";
            }
            else if (cmbItemCubase7.IsSelected)
            {
                ret.sTargetApp = "Cubase 7";
                ret.sTargetAppProc = "Cubase7";
            }
            else if (cmbItemProTools.IsSelected)
            {
                ret.sTargetApp = "Pro Tools";
                ret.sTargetAppProc = "ProTools";

                ret.sKeysXfer1 = null;
                ret.sKeysXfer2 = null;
                ret.sKeysSpot1 = null;
                ret.sKeysSpot2 = null;
                ret.sImportPoolEng = null;
                ret.sImportPoolDeutsch = null;
                ret.sImportTrackEng = null;
                ret.sImportTrackDeutsch = null;

            }
            else if (cmbItemProTools10.IsSelected)
            {
                ret.sTargetApp = "Pro Tools 10";
                ret.sTargetAppProc = "ProTools";

                ret.sKeysXfer1 = null;
                ret.sKeysXfer2 = null;
                ret.sKeysSpot1 = null;
                ret.sKeysSpot2 = null;
                ret.sImportPoolEng = null;
                ret.sImportPoolDeutsch = null;
                ret.sImportTrackEng = null;
                ret.sImportTrackDeutsch = null;

            }
            else if (cmbItemPyramix.IsSelected)
            {
                ret.sTargetApp = "Pyramix";
                ret.sTargetAppProc = "Pyramix";

                ret.sKeysXfer1 = null;
                ret.sKeysXfer2 = null;
                ret.sKeysSpot1 = null;
                ret.sKeysSpot2 = null;
                ret.sImportPoolEng = null;
                ret.sImportPoolDeutsch = null;
                ret.sImportTrackEng = null;
                ret.sImportTrackDeutsch = null;
            }
            else if (cmbItemAudition.IsSelected)
            {
                ret.sTargetApp = "Audition";
                ret.sTargetAppProc = "Audition";

                ret.sKeysXfer1 = "^i";
                ret.sKeysXfer2 = "o";
                ret.sKeysSpot1 = "%i{Down}{Enter}";
                ret.sKeysSpot2 = "{Tab}{Tab}{Tab}{Tab}{Tab}";
                ret.sImportPoolEng = "Import";
                ret.sImportPoolDeutsch = "Import";
                ret.sImportTrackEng = "Insert";
                ret.sImportTrackDeutsch = "Insert";
            }
            else if (cmbItemPremiere.IsSelected)
            {
                ret.sTargetApp = "Premiere Pro";
                ret.sTargetAppProc = "Adobe Premiere Pro";

                ret.sKeysXfer1 = "^i";
                ret.sKeysXfer2 = "";
                ret.sKeysSpot1 = "^i";
                ret.sKeysSpot2 = "";
                ret.sImportPoolEng = "Import";
                ret.sImportPoolDeutsch = "Import";
                ret.sImportTrackEng = "Import";
                ret.sImportTrackDeutsch = "Import";


            }
            else if (cmbItemNuendo4.IsSelected)
            {
                ret.sTargetApp = "Nuendo 4";
                ret.sTargetAppProc = "Nuendo4";

                ret.sKeysXfer1 = "%fi";
                ret.sKeysXfer2 = "";
                ret.sKeysSpot1 = "%fi?";
                ret.sKeysSpot2 = "";
                ret.sImportPoolEng = "Import Medium";
                ret.sImportPoolDeutsch = "Medium importieren";
                ret.sImportTrackEng = "Import Audio";
                ret.sImportTrackDeutsch = "Audio importieren";

            }
            else if (cmbItemStudioOne.IsSelected)
            {
                ret.sTargetApp = "Studio One";
                ret.sTargetAppProc = "Studio One";

                ret.sKeysXfer1 = "^+o";
                ret.sKeysXfer2 = "n";
                ret.sKeysSpot1 = "^+o";
                ret.sKeysSpot2 = "n";
                ret.sImportPoolEng = "Import Files";
                ret.sImportPoolDeutsch = "Dateien importieren";
                ret.sImportTrackEng = "Import Files";
                ret.sImportTrackDeutsch = "Dateien importieren";

            }
            else if (cmbItemReaper.IsSelected)
            {
                ret.sTargetApp = "Reaper";
                ret.sTargetAppProc = "reaper";

                ret.sKeysXfer1 = "%im";
                ret.sKeysXfer2 = "";
                ret.sKeysSpot1 = "%im";
                ret.sKeysSpot2 = "";
                ret.sImportPoolEng = "Import file";
                ret.sImportPoolDeutsch = "Import file";
                ret.sImportTrackEng = "Import file";
                ret.sImportTrackDeutsch = "Import file";

            }
            else if (cmbItemSamplitude.IsSelected)
            {
                ret.sTargetApp = "Samplitude";
                ret.sTargetAppProc = "sam";

                ret.sKeysXfer1 = "^i";
                ret.sKeysXfer2 = "";
                ret.sKeysSpot1 = "w";
                ret.sKeysSpot2 = "";
                ret.sImportPoolEng = "Import Sample";
                ret.sImportPoolDeutsch = "Projekt importieren";
                ret.sImportTrackEng = "Open Audio File";
                ret.sImportTrackDeutsch = "Audiodatei laden";
            }
            else if (cmbItemSequoia.IsSelected)
            {
                ret.sTargetApp = "Sequoia";
                ret.sTargetAppProc = "Sequoia";

                ret.sKeysXfer1 = "^i";
                ret.sKeysXfer2 = "";
                ret.sKeysSpot1 = "w";
                ret.sKeysSpot2 = "";
                ret.sImportPoolEng = "Import";
                ret.sImportPoolDeutsch = "Projekt importieren";
                ret.sImportTrackEng = "Open Audio File";
                ret.sImportTrackDeutsch = "Audiodatei laden";
            }
            else if (cmbItemSonar.IsSelected)
            {
                ret.sTargetApp = "Sonar";
                // This entry picks between two process names from the radio button but keeps a
                // single display name. The entry below also changes the display name.
                if (radioSonarProducer.IsChecked == true)
                {
                    ret.sTargetAppProc = "SONARPDR";
                }
                else
                {
                    ret.sTargetAppProc = "SONARESL";
                }

                ret.sKeysXfer1 = "%f      ia";
                ret.sKeysXfer2 = "";
                ret.sKeysSpot1 = "%f      ia";
                ret.sKeysSpot2 = "";
                ret.sImportPoolEng = "Import Audio";
                ret.sImportPoolDeutsch = "Import Audio";
                ret.sImportTrackEng = "Import";
                ret.sImportTrackDeutsch = "Import";
            }
            else if (cmbItemSonarX1.IsSelected)
            {
                if (radioSonarProducer.IsChecked == true)
                {
                    ret.sTargetApp = "Sonar X1 Producer";
                    ret.sTargetAppProc = "SONARPDR";
                }
                else
                {
                    ret.sTargetApp = "Sonar X1 Essential";
                    ret.sTargetAppProc = "SONARESL";
                }

                ret.sKeysXfer1 = "%f      ma";
                ret.sKeysXfer2 = "";
                ret.sKeysSpot1 = "%f      ma";
                ret.sKeysSpot2 = "";
                ret.sImportPoolEng = "Import Audio";
                ret.sImportPoolDeutsch = "Import Audio";
                ret.sImportTrackEng = "Import";
                ret.sImportTrackDeutsch = "Import";
            }
            else if (cmbItemSoundForge9.IsSelected)
            {
                ret.sTargetApp = "Sound Forge 9";
                ret.sTargetAppProc = "Forge90";

                ret.sKeysXfer1 = "^o";
                ret.sKeysXfer2 = "";
                ret.sKeysSpot1 = "^o";
                ret.sKeysSpot2 = "";
                ret.sImportPoolEng = "Open";
                ret.sImportPoolDeutsch = "Open";
                ret.sImportTrackEng = "Open";
                ret.sImportTrackDeutsch = "Open";
            }
            else if (cmbItemVegas9.IsSelected)
            {
                // This entry and the next set only the English pool title. The German and track
                // titles keep whatever TargetApp starts with.
                ret.sTargetApp = "Vegas Baby!";
                ret.sTargetAppProc = "vegas90";

                ret.sKeysXfer1 = "%fim";
                ret.sKeysXfer2 = "";
                ret.sKeysSpot1 = "%fim";
                ret.sKeysSpot2 = "";
                ret.sImportPoolEng = "Open Audio File";
            }
            else if (cmbItemVegas10.IsSelected)
            {
                ret.sTargetApp = "Vegas Baby!";
                ret.sTargetAppProc = "vegas100";

                ret.sKeysXfer1 = "%fim";
                ret.sKeysXfer2 = "";
                ret.sKeysSpot1 = "%fim";
                ret.sKeysSpot2 = "";
                ret.sImportPoolEng = "Open Audio File";
            }
            else if (cmbItemWaveLab6.IsSelected)
            {
                ret.sTargetApp = "Wavelab 6";
                ret.sTargetAppProc = "WaveLab-app";

                ret.sKeysXfer1 = "^o";
                ret.sKeysXfer2 = "";
                ret.sKeysSpot1 = "^o";
                ret.sKeysSpot2 = "";
                ret.sImportPoolEng = "Open";
                ret.sImportPoolDeutsch = "Open";
                ret.sImportTrackEng = "Open";
                ret.sImportTrackDeutsch = "Open";
            }
            else if (cmbItemWaveLab7.IsSelected)
            {
                ret.sTargetApp = "Wavelab 7";
                ret.sTargetAppProc = "WaveLab 7";

                ret.sKeysXfer1 = "^o";
                ret.sKeysXfer2 = "";
                ret.sKeysSpot1 = "^o";
                ret.sKeysSpot2 = "";
                ret.sImportPoolEng = "Open";
                ret.sImportPoolDeutsch = "Open";
                ret.sImportTrackEng = "Open";
                ret.sImportTrackDeutsch = "Open";
            }
            else if (cmbItemFairlight.IsSelected)
            {
                ret.sTargetApp = "Fairlight";
                ret.sTargetAppProc = "Dream II";

                ret.sKeysXfer1 = "%fia";
                ret.sKeysXfer2 = "";
                ret.sKeysSpot1 = "%fia";
                ret.sKeysSpot2 = "";
                ret.sImportPoolEng = "Import Audio File(s)";
                ret.sImportPoolDeutsch = "Import Audio File(s)";
                ret.sImportTrackEng = "Import Audio File(s)";
                ret.sImportTrackDeutsch = "Import Audio File(s)";
            }

            // An optional keysOverride.txt in the documents path replaces both keystroke pairs for
            // any target. The file name is appended with no separator, so GetMyDocPath must return
            // a path that ends in one.
            string mydocpath = self.GetMyDocPath();
            if (System.IO.File.Exists(mydocpath + "keysOverride.txt"))
            {
                try
                {
                    System.IO.StreamReader file2 = System.IO.File.OpenText(mydocpath + "keysOverride.txt");
                    string text2 = file2.ReadToEnd();
                    file2.Close();
                    file2.Dispose();

                    // The fields are split on commas in the order Xfer1, Xfer2, Spot1, Spot2, so a
                    // keystroke containing a comma cannot be expressed. With "^i,o" only the first
                    // two are set, and then splits[2] throws. The empty catch swallows that,
                    // leaving both spot keys at the profile values.
                    string[] splits = text2.Split(',');
                    ret.sKeysXfer1 = splits[0];
                    ret.sKeysXfer2 = splits[1];
                    ret.sKeysSpot1 = splits[2];
                    ret.sKeysSpot2 = splits[3];

                }
                catch
                {
                }
            }

            return ret;

        }




        /// <summary>
        /// Turns one row into the path the target should import and returns "" when preparing
        /// fails. The label is updated with the action text only on the transfer-path route and
        /// only for a non-empty result; the temp route shows its own copy or unpack message.
        /// </summary>
        private string GetFileForSpotXferToPool(TargetApp app, SelectedRow ritem, string action)
        {
            string filepath = ritem.sFullPath;

            switch (cmbMaxFileLength.SelectedIndex)
            {
                case 0:
                    ritem.maxlength = 246;
                    break;
                case 1:
                    ritem.maxlength = 31;
                    break;
                case 2:
                    ritem.maxlength = 64;
                    break;
                case 3:
                    ritem.maxlength = 128;
                    break;
                case 4:
                    ritem.maxlength = 180;
                    break;
            }
            // The dstFilename and trackimport computed here are not used for the result. A missing
            // transfer path counts as length zero here, so CopyFileToTransferPath can still show
            // its message.
            string dstFilename = ritem.CreateName(cmbFileNaming.SelectedIndex, (settings.strTransferPath ?? "").Length);


            string trackimport = "";
            switch (cmbLanguage.SelectedIndex)
            {
                case 0:
                    trackimport = app.sImportTrackEng;
                    break;
                case 1:
                    trackimport = app.sImportTrackDeutsch;
                    break;
            }



            // Targets whose process name is "protools" go through the temp folder, except when
            // cmbItemProTools10 is selected. That item and every other target use the transfer
            // folder and its referencing and region rules.
            if (app.sTargetAppProc.ToLower().CompareTo("protools") == 0 && cmbItemProTools10.IsSelected == false)
            {

                filepath = CopyFileToTemplist(ritem);

            }
            else
            {
                filepath = CopyFileToTransferPath(ritem);

                if (filepath.Length > 0)
                {
                    lblInfo.Content = "FILE " + action + "!!";
                    InfoAnimation_BeginStoryboard.Storyboard.Begin();
                }
            }
            return filepath;
        }

        /// <summary>
        /// Set just before each SpotToTrack call: true from XferToPool, false from both spot menu
        /// items.
        /// </summary>
        public bool XfertoPTBinOnly { get; set; }

        /// <summary>
        /// Stops playback, builds the target profile and checks that the target process is running
        /// before taking one of several routes. Only the generic route drives the target directly
        /// with keystrokes.
        /// </summary>
        private void XferToPool()
        {
            _SoundPlayer.Stop();

            TargetApp spotXferApp = RegionSpotting();


            string trackimport = "";
            switch (cmbLanguage.SelectedIndex)
            {
                case 0:
                    trackimport = spotXferApp.sImportPoolEng;
                    break;
                case 1:
                    trackimport = spotXferApp.sImportPoolDeutsch;
                    break;
            }

            Process[] targetApps;

            // GetProcessesByName matches the process name without ".exe". An empty display name is
            // what tells the two messages apart: the target is not running, or no target is
            // chosen.
            targetApps = Process.GetProcessesByName(spotXferApp.sTargetAppProc);
            if (targetApps.Length == 0)
            {
                Focus();
                if (spotXferApp.sTargetApp != "")
                {
                    ShowMessageBox(true, "\r\n          " + spotXferApp.sTargetApp + " doesn't appear to be Running!", false);
                }
                else
                {
                    ShowMessageBox(true, "\r\n    No Target App is selected on the Options Page!", false);
                }
            }
            else
            {
                #region Nuendo&CubaseXfer
                // These five process names use the plugin route. Every selected row is prepared
                // and the whole array is passed on, so an entry can be "" for a row that failed.
                if ((spotXferApp.sTargetAppProc.ToLower().CompareTo("nuendo5") == 0) || (spotXferApp.sTargetAppProc.ToLower().CompareTo("nuendo6") == 0) || (spotXferApp.sTargetAppProc.ToLower().CompareTo("cubase5") == 0) || (spotXferApp.sTargetAppProc.ToLower().CompareTo("cubase6") == 0) || (spotXferApp.sTargetAppProc.ToLower().CompareTo("cubase7") == 0))
                {
                    if (IsNuendoPluginAvaiable() == false)
                    {
                        this.Focus();
                        // Only the answer code 6 from ShowQuestion starts the plugin install.
                        // Either way the transfer is abandoned for this call.
                        if (ShowQuestion("Can't Find " + spotXferApp.sTargetApp + " SKI plugin!!\r\nDo you want to install it now?", "") == 6)
                        {
                            installSKI();
                        }
                        return;

                    }



                    List<SelectedRow> selectedItems = GetFilesInfo();
                    string[] filepath = new string[selectedItems.Count];
                    int i = 0;
                    foreach (SelectedRow ritem1 in selectedItems)
                    {
                        filepath[i] = GetFileForSpotXferToPool(spotXferApp, ritem1, "X-ferred");
                        i++;
                    }
                    XferToPoolNuendo(filepath);
                }
                #endregion

                #region XferProTools
                else if (spotXferApp.sTargetAppProc.ToLower().CompareTo("protools") == 0)
                {
                    // This target is handed to SpotToTrack with the bin-only flag set, instead of
                    // being driven by keystrokes here.
                    XfertoPTBinOnly = true;
                    SpotToTrack();
                }
                #endregion

                else if (spotXferApp.sTargetAppProc.ToLower().CompareTo("pyramix") == 0)
                {
                   
                }

                #region Generic Xfer
                else
                {
                    // The generic route handles only the single selected row, even when several
                    // rows are selected.
                    SelectedRow ritem = GetFileInfo();


                    string filepath = GetFileForSpotXferToPool(spotXferApp, ritem, "X-ferred");
                    if (filepath.Length == 0)
                    {
                        return;
                    }


                    string editorwindow = "";
                    int hwnd = 0;

                    // Brings the first matching process's main window forward, then waits 400 ms
                    // plus the user delay before the first keystrokes so the window can take
                    // focus. A larger iDelay is the only tuning for slow targets.
                    SetForegroundWindow(targetApps[0].MainWindowHandle);
                    Thread.Sleep(400);
                    Thread.Sleep(iDelay);


                    System.Windows.Forms.SendKeys.SendWait(spotXferApp.sKeysXfer1);
                    Thread.Sleep(iDelay);




                    // The window in front after the keystrokes should be the import dialog, and
                    // its title is read to confirm that.
                    hwnd = GetForegroundWindow();


                    // Titles are read into a 256-character buffer, and a longer title is cut to
                    // that length before the Contains check.
                    const int nChar = 256;
                    StringBuilder ss = new StringBuilder(nChar);

                    // Obtain the title of the active window.

                    if (GetWindowText(hwnd, ss, nChar) > 0)
                    {

                        editorwindow = ss.ToString();

                        // The expected text comes from the pool titles in the chosen language. A
                        // null or empty title never matches, so such profiles always end at the
                        // message below.
                        if (!string.IsNullOrEmpty(trackimport) && editorwindow.Contains(trackimport))
                        {

                            System.Windows.Forms.SendKeys.SendWait(spotXferApp.sKeysXfer2);
                            Thread.Sleep(200);

                            //Copy in file name:

                            string strCopyTemp = "";
                            // The pasted path is taken from the returned filepath, and only rebuilt
                            // from the naming scheme when that is empty. It has to match the name
                            // GetFileForSpotXferToPool produced, or the dialog will point at a
                            // missing file.
                            if (filepath.Length > 0)
                            {
                                strCopyTemp = filepath;
                            }
                            else if ((_zoomed == false) && (mnuReferenceFile.IsChecked))
                            {
                                strCopyTemp = ritem.sFullPath;
                            }
                            else if ((_zoomed == false) && (!mnuReferenceFile.IsChecked))
                            {
                                strCopyTemp = ritem.CreateName(cmbFileNaming.SelectedIndex, settings.strTransferPath.Length);
                                strCopyTemp = settings.strTransferPath + "\\" + strCopyTemp;
                            }
                            else
                            {
                                strCopyTemp = ritem.CreateRegionName(cmbFileNaming.SelectedIndex, _zoomStart, _zoomEnd, settings.strTransferPath.Length);
                                strCopyTemp = settings.strTransferPath + "\\" + strCopyTemp;
                            }
                            // The path is pasted through the clipboard, which replaces its current
                            // content, then Enter confirms the dialog.
                            Clipboard.SetText(strCopyTemp);

                            System.Windows.Forms.SendKeys.SendWait("^v");
                            Thread.Sleep(200);
                            Thread.Sleep(iDelay);
                            System.Windows.Forms.SendKeys.SendWait("{ENTER}");

                            return;
                        }
                        // Shown when a title was read but does not contain the expected text. When
                        // GetWindowText returns 0, the method ends silently with no message.
                        ShowMessageBox(true, "      Can't Find " + spotXferApp.sTargetApp + " Import Window!!  \r\n     Is it Minmized?  Wrong DAW Target Language? \r\n  Try increasing your delay slider on the Options page!", false);
                        return;

                    }
                }
                #endregion
            }
        }
    }
}

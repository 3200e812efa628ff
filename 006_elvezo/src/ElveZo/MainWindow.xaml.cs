/*
 * Code-behind for the main window. It handles the VST plugin slots, rewrites a WAV file's bext and
 * axml chunks to store a playback region, and starts file drags from the peek tree and the results
 * grid. It also creates library entries and toggles the rewire mode of the player. For the server
 * database it validates the server key, opens the ODBC connection and fills the database combo
 * boxes, then checks the user's privileges. Shared state is the _SoundPlayer, the settings object,
 * the con connection, the static clsGetConnection fields and the two drag start points.
 * ConnectAndBindDB must set con before BindDatabases runs. It holds comboFlag at 0 meanwhile, so
 * the server combo's selection handler ignores the changes made while binding.
 */
namespace ElveZo
{
    #region Using directives
    using ElveZo.Configuration;
    using ElveZo.Chunks;
    using ElveZo.RewireMixer;
    using ElveZo.Resources;
    using Microsoft.Windows.Controls;
    using Microsoft.Win32;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;    // PropertyDescriptor.
    using System.Data;
    using System.Data.Odbc;
    using System.Diagnostics;
    using System.IO;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Input;
    using System.Windows.Markup;
    using System.Windows.Media.Animation;
    #endregion

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class WindowMain : System.Windows.Window, System.Windows.Forms.IWin32Window
    {
        // -----v------v------v------v------v------v------v----
        // GUI - I
        #region XAML
        #region Browser Startup

        #region VST Plugins
        private void btnShowVST4_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing until a plugin is chosen in the fourth slot's combo. VSTShow takes a
            // zero-based slot index, so 3 means slot four.
            if(cmbVST4.SelectedItem == null) { return; }
            _SoundPlayer.VSTShow(3);
        }

        /// <summary>
        /// Checking a bypass box bypasses that slot's plugin: checkbox N maps to VSTPlugins[N-1].
        /// The tooltip names the action the next click will perform, and the show button is hidden
        /// while the plugin is bypassed.
        /// </summary>
        private void chkBypassVST1_Checked(object sender, RoutedEventArgs e)
        {
            _SoundPlayer.VSTPlugins[0].SetByPass(true);
            chkBypassVST1.ToolTip = "enable";
            btnShowVST1.Visibility = Visibility.Hidden;

        }

        /// <summary>
        /// Reverses the checked handler: the plugin is active again, its show button returns and
        /// the tooltip offers bypass.
        /// </summary>
        private void chkBypassVST1_UnChecked(object sender, RoutedEventArgs e)
        {
            _SoundPlayer.VSTPlugins[0].SetByPass(false);
            chkBypassVST1.ToolTip = "bypass";
            btnShowVST1.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Same pattern for slot two, which is VSTPlugins[1].
        /// </summary>
        private void chkBypassVST2_Checked(object sender, RoutedEventArgs e)
        {
            _SoundPlayer.VSTPlugins[1].SetByPass(true);
            chkBypassVST2.ToolTip = "enable";
            btnShowVST2.Visibility = Visibility.Hidden;
        }

        private void chkBypassVST2_UnChecked(object sender, RoutedEventArgs e)
        {
            _SoundPlayer.VSTPlugins[1].SetByPass(false);
            chkBypassVST2.ToolTip = "bypass";
            btnShowVST2.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Same pattern for slot three, which is VSTPlugins[2].
        /// </summary>
        private void chkBypassVST3_Checked(object sender, RoutedEventArgs e)
        {
            _SoundPlayer.VSTPlugins[2].SetByPass(true);
            chkBypassVST3.ToolTip = "enable";
            btnShowVST3.Visibility = Visibility.Hidden;
        }

        private void chkBypassVST3_UnChecked(object sender, RoutedEventArgs e)
        {
            _SoundPlayer.VSTPlugins[2].SetByPass(false);
            chkBypassVST3.ToolTip = "bypass";
            btnShowVST3.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Same pattern for slot four, which is VSTPlugins[3].
        /// </summary>
        private void chkBypassVST4_Checked(object sender, RoutedEventArgs e)
        {
            _SoundPlayer.VSTPlugins[3].SetByPass(true);
            chkBypassVST4.ToolTip = "enable";
            btnShowVST4.Visibility = Visibility.Hidden;
        }

        private void chkBypassVST4_UnChecked(object sender, RoutedEventArgs e)
        {
            _SoundPlayer.VSTPlugins[3].SetByPass(false);
            chkBypassVST4.ToolTip = "bypass";
            btnShowVST4.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Playback is stopped before the path window opens. The window is modeless (Show, not
        /// ShowDialog) and owned by this window, so it stays above it.
        /// </summary>
        private void btnVSTPaths_Click(object sender, RoutedEventArgs e)
        {
            _SoundPlayer.Stop();
            lblPluginWarning.Visibility = Visibility.Hidden;
            WindowVSTPaths winvst = new WindowVSTPaths(_SoundPlayer);
            winvst.Owner = this;
            winvst.Show();
        }
        #endregion

        /// <summary>
        /// Writes a new WAV file to a temp path with updated bext and axml chunks, then copies it
        /// over the original. Returns true on success. On any failure it shows or logs the error
        /// and returns false. ritem.index is one-based, so the region goes to axml entry index-1;
        /// for example, row 3 writes entry 2.
        /// </summary>
        private bool SavePlaybackRegion(SelectedRow ritem, double start, double length)
        {
            BinaryWriter bnwrter = null;

            // Temp path for new playback file.
            string strTempName = System.IO.Path.GetTempFileName();
            // GetTempFileName creates an empty file. It is deleted at once because only its name,
            // with a .wav extension, is used for the new file.
            File.Delete(strTempName);
            string strNewPlaybackFile = System.IO.Path.ChangeExtension(strTempName, ".wav");

            string sFile = ritem.sFullPath;
            int i = ritem.index;

            string Description = "";

            // Stopping playback and releasing the audio engine frees the source file before it is
            // read and later replaced.
            _SoundPlayer.Stop();
            _SoundPlayer.KillBASS();
            int iTotalChunkSize = 0;
            int iLISTSize = 0;

            try
            {
                bnwrter = new BinaryWriter(File.Open(strNewPlaybackFile, FileMode.Create));

                using (WaveStreamReader WaveStreambyPath = new WaveStreamReader(sFile))
                {
                    AxmlChunk axc = null;

                    #region Update BEXT chuink
                    BextChunk bextChunk = null;
                    // Scans every chunk. If a signature occurs twice, the later chunk replaces the
                    // earlier one, and the comparison ignores case.
                    foreach (Chunk chunk in WaveStreambyPath.chunkList)
                    {
                        if (chunk.signature.ToLower().CompareTo("bext") == 0)
                        {
                            bextChunk = new BextChunk(chunk);
                        }
                        else if (chunk.signature.ToLower().CompareTo("axml") == 0)
                        {
                            axc = new AxmlChunk(chunk);
                        }
                    } // Got the BEXT chunk, axml chunk now.

                    // With no bext chunk, an empty one is made and the description comes from the
                    // file name; for example, "C:\snd\Kick 01.wav" gives "Kick 01".
                    if (bextChunk == null)
                    {// no bext chunk
                        bextChunk = new BextChunk();
                        Description = System.IO.Path.GetFileNameWithoutExtension(sFile);
                    }
                    else
                    {
                        Description = bextChunk.Description;
                        bextChunk.CodingHistory = bextChunk.CodingHistory.Trim();

                        // The marker is appended only once: the Contains check keeps repeated
                        // saves from adding it again. An empty history gets the marker alone.
                        if (bextChunk.CodingHistory.Length > 0)
                        {
                            if (!bextChunk.CodingHistory.Contains("ElveZo aXML Injected"))
                            {
                                bextChunk.CodingHistory = bextChunk.CodingHistory + "\r\nElveZo aXML Injected";
                            }
                        }
                        else
                        {
                            bextChunk.CodingHistory = "ElveZo aXML Injected";
                        }
                    }

                    // A file without an axml chunk gets a new, empty one that holds the region.
                    if (axc == null) // no axml chunk block
                    {
                        axc = new AxmlChunk();
                    }

                    // Both chunks get the same description, so the bext text and the axml entry
                    // match.
                    bextChunk.Description = Description;
                    axc.SetDescription(i - 1, Description);
                    // Start and length are converted to text by Utils.StringTime before they are
                    // stored in the axml entry.
                    axc.SetStart(i - 1, Utils.StringTime(start));
                    axc.SetTime(i - 1, Utils.StringTime(length));
                    #endregion

                    #region Get Header, calc padding length, apply to new wav file

                    // Get Header
                    WAVHDR header = Utils.WaveHeaderFill(WaveStreambyPath);

                    // ~~~ Align
                    int aligment = (int)(((header.wBlockAlign % 2) != 0) ? (header.wBlockAlign + 1) : header.wBlockAlign);

                    // Set the alignment 22/11/2012
                    bextChunk.aligment = aligment;
                    // The alignment above rounds an odd block align up to even (3 becomes 4, while
                    // 4 stays 4). It is set on both chunks before Align(0) is called.
                    bextChunk.Align(0);

                    axc.aligment = aligment;
                    axc.Align(0);

                    #endregion

                    #region Write Wave, BEXT and AXML
                    // Write WAVE Header
                    Utils.WaveHeaderdWrite(bnwrter, header);

                    // Write order is header, bext, axml, then the remaining chunks and the data.
                    // Each chunk adds len + 8 to the running total, covering its 4-byte id and
                    // 4-byte size field.
                    bextChunk.Save(bnwrter);
                    // Fix for data header position.
                    iTotalChunkSize += bextChunk.len + 8;

                    // The axml chunk follows the bext chunk, and its len + 8 is added to the total
                    // in the same way.
                    axc.Save(bnwrter);
                    // Fix for data header position.
                    iTotalChunkSize += axc.len + 8;
                    #endregion

                    #region Get data size and Write wave size soon
                    // size counts only the audio bytes copied from the data chunk and becomes the
                    // data length written at the end.
                    UInt32 size = 0;

                    foreach (Chunk item in WaveStreambyPath.chunkList)
                    {
                        // bext and axml were written above and fmt is covered by the header, so
                        // these three are skipped here. Signatures are compared in lower case.
                        if (((item.signature.ToLower().CompareTo("bext") != 0) && (item.signature.ToLower().CompareTo("axml") != 0)) && (item.signature.ToLower().CompareTo("fmt ") != 0))
                        {
                            if (item.signature.ToLower().CompareTo("data") == 0)
                            {
                                // The value returned by the data header writer is kept in
                                // iLISTSize and passed back when the lengths are patched at the
                                // end.
                                iLISTSize = Utils.DataHeaderdWrite(bnwrter, header);
                                // Audio is copied in 196608-byte (192 KB) blocks until Read
                                // returns 0. Only the count actually read is written each time.
                                byte[] buff = new byte[196608 /* 192 K */];
                                int readCount = 0;

                                while ((readCount = WaveStreambyPath.Read(buff, 0, 196608)) > 0)
                                {
                                    bnwrter.Write(buff, 0, readCount);
                                    size += Convert.ToUInt32(readCount);
                                }
                            }
                            else
                            {
                                // Any other chunk is aligned and copied unchanged, and its len + 8
                                // joins the total used for the RIFF size.
                                item.Align(aligment);
                                item.Save(bnwrter);
                                iTotalChunkSize += item.len + 8;
                            }
                        }
                    }
                    #endregion

                    // RIFF size = data + 44 - 8 + other chunks. For example, 1000 data bytes with
                    // a bext len of 602 and an axml len of 100 gives 1000 + 36 + 610 + 108 = 1754.
                    Utils.WaveDataHeaderLengthdWrite(bnwrter, (uint)(((size + 44) - 8) + iTotalChunkSize), size, iLISTSize);
                    // The writer is closed and set to null before the copy steps, so the catch
                    // block will not close it a second time.
                    bnwrter.Close();
                    bnwrter = null;
                    WaveStreambyPath.Close();
                }

                #region Backup original file
                {
                    // The backup name adds .bak after the existing extension: "a.wav" becomes
                    // "a.wav.bak".
                    string strBKupFile = System.IO.Path.ChangeExtension(sFile, System.IO.Path.GetExtension(sFile) + ".bak");
                    bool bSuccess = false;

                    // Each step below returns false after showing its own error. The finally block
                    // still runs, and so does the outer finally that removes the temp file.
                    try
                    {
                        // Delete previous backup.
                        if (File.Exists(strBKupFile))
                        {
                            try
                            {
                                File.Delete(strBKupFile);
                            }
                            catch (Exception exp)
                            {
                                ShowError("SavePlaybackRegion", "Couldn't delete backup file: " + strBKupFile, exp.Message);
                                return false;
                            }
                        }

                        // Create new backup.
                        try
                        {
                            File.Copy(sFile, strBKupFile);
                        }
                        catch (Exception exp)
                        {
                            ShowError("SavePlaybackRegion", "Couldn't create backup file: " + strBKupFile, exp.Message);
                            return false;
                        }

                        // Assign new file
                        try
                        {
                            // The original is deleted and the temp file is copied in its place. A
                            // copy rather than a move is used, so the outer finally can still
                            // delete the temp file.
                            if (File.Exists(sFile))
                            {
                                File.Delete(sFile);
                            }
                            File.Copy(strNewPlaybackFile, sFile);
                        }
                        catch (Exception exp)
                        {
                            ShowError("SavePlaybackRegion", "Couldn't move to file: " + sFile, exp.Message);
                            return false;
                        }

                        bSuccess = true;
                    }
                    finally
                    {
                        // The backup is removed only after the new file is in place. If removing
                        // it fails, the error is only logged and the method still returns true.
                        if ((bSuccess == true) && (File.Exists(strBKupFile) == true))
                        {
                            try
                            {
                                File.Delete(strBKupFile);
                            }
                            catch (Exception exp)
                            {
                                Utils.LogWrite(LogEventType.Error, "SavePlaybackRegion: Couldn't delete backup file: " + strBKupFile + "\t" + exp.Message);
                            }
                        }
                    }
                }
                #endregion
            }
            catch (Exception exc)
            {
                // Covers failures while reading or writing the new file. The writer is closed if
                // it is still open, and the original file is not touched.
                ShowError("SavePlaybackRegion: Couldn't save playback region for", System.IO.Path.GetFileName(sFile), exc.Message);

                if (bnwrter != null)
                {
                    bnwrter.Close();
                }
                return false;
            }
            finally
            {
                // Runs on every exit path, including the early returns above, so the temp WAV does
                // not stay behind. A failed delete is logged only as a warning.
                if (File.Exists(strNewPlaybackFile))
                {
                    try
                    {
                        File.Delete(strNewPlaybackFile);
                    }
                    catch (Exception exc)
                    {
                        Utils.LogWrite(LogEventType.Warning, "SavePlaybackRegion: Couldn't delete temporary file" + strNewPlaybackFile + "\n" + exc.Message);
                    }
                }
            }
            return true;
        }

        // -----v------v------v------v------v------v------v----
        // Video Panel
        #region This Region

        // Launch Elvezo 3.x Video Tutorial Web link.
        private void lblVideoLink_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Opens the link through the shell's default handler. Any exception is swallowed,
                // so a missing browser has no visible effect.
                System.Diagnostics.Process.Start("http://www.vendor.example/products/online-manual-3x-pc?showall=&start=5");
            }
            catch { }
        }

        #endregion
        #endregion

        #region DND Handling.
        /// <summary>
        /// Records a drag start point only when the press lands on a tree item named PlayListFile
        /// or RecentTransferedFile whose file still exists. Every other case resets the point to
        /// (0,0), which MouseMove treats as "no drag pending".
        /// </summary>
        private void treePeekTree_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Point p = e.GetPosition(treePeekTree);
            TreeItemDelete tvItem = UIHelpers.TryFindFromPoint<TreeItemDelete>(sender as UIElement, p);
            if (tvItem == null)
            {
                TreeViewItem tviRoot = UIHelpers.TryFindFromPoint<TreeViewItem>(sender as UIElement, p);
                if (tviRoot != null)
                {
                    string strTreeViewItemHeader = tviRoot.Header.ToString();
                    if (strTreeViewItemHeader == "Playlist" || strTreeViewItemHeader == "X-fers")
                    {
                        startPeekTreePoint.X = startPeekTreePoint.Y = 0;
                        return;
                    }
                    else
                    {
                        startPeekTreePoint.X = startPeekTreePoint.Y = 0;
                        return;
                    }
                }
                else
                {
                    startPeekTreePoint.X = startPeekTreePoint.Y = 0;
                    return;
                }
            }
            else
            {
                if ((tvItem.Name.CompareTo("PlayListFile") == 0) || (tvItem.Name.CompareTo("RecentTransferedFile") == 0))
                {
                    // The tooltip's first line holds the file path; any lines after it are
                    // ignored.
                    char[] splitter = { '\n' };
                    string[] split = tvItem.ToolTip.ToString().Split(splitter);
                    FileInfo fi = new FileInfo(split[0]);
                    if (fi.Exists)
                    {
                        startPeekTreePoint = p;
                        return;
                    }
                }
            }
            startPeekTreePoint.X = startPeekTreePoint.Y = 0;
        }

        private void treePeekTree_MouseMove(object sender, MouseEventArgs e)
        {
            // (0,0) is the sentinel for "no drag", so a press at exactly the tree's origin never
            // starts a drag.
            if ((startPeekTreePoint.X == 0) && (startPeekTreePoint.Y == 0))
            {
                return;
            }

            Point x = e.GetPosition(treePeekTree);
            Vector diff = this.startPeekTreePoint - x;
            // The pointer must move past the system's minimum drag distance on both axes while the
            // left button is still down.
            if ((e.LeftButton == MouseButtonState.Pressed) && (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance) && (Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance))
            {
                _SoundPlayer.Stop();
                List<string> listFiles = new List<string>();
                char[] splitter = { '\n' };
                // The dragged path comes from the tree's selected item, not from the item under
                // the original press point.
                TreeItemDelete item = treePeekTree.SelectedItem as TreeItemDelete;
                string[] split = item.ToolTip.ToString().Split(splitter);
                FileInfo fi = new FileInfo(split[0]);
                if (fi.Exists)
                {
                    listFiles.Add(split[0]);
                }
                if (listFiles.Count == 0)
                {
                    return;
                }
                string[] sFiles = listFiles.ToArray();
                string dndType = DataFormats.FileDrop;
                DataObject dataObj = new DataObject(dndType, sFiles);
                // Offers the file as a standard file drop that allows copy only. DoDragDrop
                // returns when the drop ends.
                DragDrop.DoDragDrop(treePeekTree, dataObj, DragDropEffects.Copy);
                e.Handled = true;
            }
        }
        #endregion

        private void scrollmousedowntest(object sender, MouseButtonEventArgs e)
        {

        }

        // -----v------v------v------v------v------v------v----
        #region Peek Tree Library Additions
        // add new Library
        private void btnPeekTreeLibraryAdd_Click(object sender, RoutedEventArgs e)
        {
            // The dialog only picks a name: CheckFileExists is false, so new names are allowed. No
            // file is created here, and only a tree node is added.
            System.Windows.Forms.SaveFileDialog sfd = new System.Windows.Forms.SaveFileDialog();
            sfd.Filter = "Library files (*.lib)|*.lib|All files (*.*)|*.*";
            sfd.FilterIndex = 1;
            sfd.RestoreDirectory = true;
            sfd.CheckFileExists = false;
            sfd.DefaultExt = "lib";
            sfd.Title = "Create Library File";

            System.Windows.Forms.DialogResult results = sfd.ShowDialog();
            if (results == System.Windows.Forms.DialogResult.OK)
            {
                TreeItemFolder tvi = new TreeItemFolder();
                tvi.label.Content = sfd.FileName;
                string path = tvi.label.Content.ToString();

                tvi.imgFolder.Visibility = Visibility.Collapsed;

                // Only the part after the last backslash is shown; for example,
                // "D:\libs\Drums.lib" appears as "Drums.lib".
                int i = path.LastIndexOf('\\');
                tvi.label.Content = path.Remove(0, i + 1);
                treeLibrary.Items.Add(tvi);
            }
        }

        private void mnuCreateNewLibrary_Clk(object sender, RoutedEventArgs e)
        {
            // Needs the CREATE privilege on the current database. The add handler is then called
            // with null arguments, which it does not read.
            if (ChkPrevileges("CREATE", dbc) == true)
            {
                btnPeekTreeLibraryAdd_Click(null, null);
            }
        }


        private void btnExportLibrary_Click(object sender, RoutedEventArgs e)
        {
        }
        #endregion // Peek Tree -- Library Additions

        // -----v------v------v------v------v------v------v----
        // Effects / First launch

        #region This region - hide first launch panel

        private void mnuHideStartScreen_Clk(object sender, RoutedEventArgs e)
        {
            // Runs the first search and then moves keyboard focus to the first search box.
            firstsearch();
            System.Windows.Input.Keyboard.Focus(txtBoxSearch1);
        }

        // Results DND Handling.
        private void dgdBrowser_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A press on a scrollbar clears the start point, so scrolling never turns into a drag.
            if (e.OriginalSource is System.Windows.Forms.ScrollBar)
            {
                startBrowserPoint.X = startBrowserPoint.Y = 0;
                return;
            }

            // Only a press on a grid row arms a drag; a press on empty grid space clears the
            // point.
            Microsoft.Windows.Controls.DataGridRow row = UIHelpers.TryFindFromPoint<Microsoft.Windows.Controls.DataGridRow>(sender as UIElement, e.GetPosition(dataGridResults));

            if (row == null)
            {
                startBrowserPoint.X = startBrowserPoint.Y = 0;
                return;
            }
            // This point is relative to the window (GetPosition(null)), and MouseMove measures
            // against the same reference.
            startBrowserPoint = e.GetPosition(null);
        }

        private void dgdBrowser_MouseMove(object sender, MouseEventArgs e)
        {
            if ((startBrowserPoint.X == 0) && (startBrowserPoint.Y == 0))
            {
                return;
            }

            Point x = e.GetPosition(null);

            Vector diff = startBrowserPoint - x;

            // The threshold is 0.01 on both axes, far below the system drag distance, so almost
            // any movement with the button held starts a drag. DoResultsDND's result sets Handled.
            if ((e.LeftButton == MouseButtonState.Pressed) && (Math.Abs(diff.X) > 0.01) && (Math.Abs(diff.Y) > 0.01))
            {
                e.Handled = DoResultsDND(false);
            }
        }

        /// <summary>
        /// Double-clicking a search box selects all of its text; the three handlers below do the
        /// same for their boxes.
        /// </summary>
        private void txtBoxSearch1_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            txtBoxSearch1.SelectAll();
        }

        private void txtBoxSearch2_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            txtBoxSearch2.SelectAll();
        }

        private void txtBoxSearch3_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            txtBoxSearch3.SelectAll();
        }

        private void txtBoxSearch4_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            txtBoxSearch4.SelectAll();
        }

        private void btnReWire_Click(object sender, RoutedEventArgs e)
        {
            // Switching rewire mode on stops playback, sets Mixer to 0 and sets the flag. BASS is
            // then freed and initialised again, and the VST plugins are set up once more on the
            // new instance. Switching it off is left to KillReWire.
            if (_SoundPlayer._IsRewireEnabled == false)
            {
                _SoundPlayer.Stop();
                _SoundPlayer.Mixer = 0;
                _SoundPlayer._IsRewireEnabled = true;

                Un4seen.Bass.Bass.BASS_Free();
                _SoundPlayer.InitBASS();
                _SoundPlayer.VSTSetup();
            }
            else
            {
                _SoundPlayer.KillReWire();
            }
        }
        #endregion

        // -----v------v------v------v------v------v------v----
        #region Server Connect & Bind + to Hock that up

        // Connect and bind.
        private void btnConnect_Click(object sender, RoutedEventArgs e)
        {
            // msgflag 0 marks the interactive path, which checks the key, refills the server combo
            // and reports success.
            ConnectAndBindDB(0, txtServerIP.Text, txtServerUser.Text, txtServerPassword.Password);
        }


        /// <summary>
        /// Downloads the key list as XML into a DataSet. If the key is in the Keys table and equals
        /// the key reported by the server, settings are saved and true is returned. Every other
        /// case returns false. The server query uses the admin credentials stored in settings.
        /// </summary>
        public bool CheckKey(string IP,string USER,string PASS,string keyTOCheck)
        {
            string strKeysUrl = "http://keys.example/XML/cubeSQLSerialNos.xml";       
            DataSet serversetds = new DataSet();

            try
            {
                serversetds.ReadXml(strKeysUrl);
                        
            }
            catch (Exception )
            {                
                // After a failed download the DataSet has no tables, so the method falls through
                // to return false.
                System.Windows.Forms.MessageBox.Show("Can't download server key validation file.  Are you connected to the Internet??");
            }
            
            if (serversetds.Tables.Count !=0)
            {
                // Single quotes are doubled for the DataTable filter syntax; for example, "ab'c"
                // becomes "ab''c". The key is also trimmed first.
                DataRow[] drCollection = serversetds.Tables["Keys"].Select("Key='"+keyTOCheck.Trim().Replace("'", "''")+"'");

                if (drCollection.Length>0)
                {
                    string serverKEY = getConnectedServerKey(IP, settings.strAdminServerUser, settings.strAdminServerPass);
                    string validKEY = Convert.ToString(drCollection[0]["Key"]).Trim();

                    if (serverKEY == validKEY)
                    {
                        // The grid layouts are saved along with the settings when the key matches.
                        settings.SaveSettings(dataGridResults, dgdDetails);
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Asks the server for its KEY_VALUE preference and returns the trimmed "value" column of
        /// the first row. It returns "" when there are no rows, and also after showing a message on
        /// any error. Fill opens and closes the connection itself.
        /// </summary>
        public string getConnectedServerKey(string IP, string USER, string PASS)
        {
            try
            {
                OdbcConnection conforKey = new OdbcConnection();
                conforKey.ConnectionString = "Driver={cubeSQL ODBC};Server=" + IP.Trim() + ";Uid=" + USER.Trim() + ";Pwd=" + PASS.Trim() + ";";
                OdbcCommand cmd = new OdbcCommand("SHOW PREFERENCE KEY_VALUE;", conforKey);
               
                OdbcDataAdapter sda = new OdbcDataAdapter(cmd);
                DataTable dt = new DataTable();
                sda.Fill(dt);
                if (dt.Rows.Count == 0)
                {
                    return "";
                }
                else
                {
                    return Convert.ToString(dt.Rows[0]["value"]).Trim();
                }
            }
            catch (Exception)
            {
                System.Windows.MessageBox.Show("Can not connect to Server to validate key.", "Error");
                return "";
            }
        }

        /// <summary>
        /// msgflag 0 is the interactive connect and 1 the quiet one. isValidKey -1 means the key
        /// was validated on CheckDate. The key is checked again when isValidKey is 0 or the last
        /// check is more than 7 days old; for example, checked on day 1 and connected on day 9
        /// gives 8 days, so it is checked again.
        /// </summary>
        public void ConnectAndBindDB(int msgflag, string IP, string user, string pass)
        {
            if (msgflag == 0)
            {//check for valid cubeSql key.
                TimeSpan keyAge = DateTime.Now.Date.Subtract(Convert.ToDateTime(settings.CheckDate).Date);
                if (settings.isValidKey == 0 || (settings.isValidKey == -1 && keyAge.Days > 7))
                {                    
                    if (!CheckKey(IP, settings.strAdminServerUser, settings.strAdminServerPass, settings.severKey))
                    {                        
                        // On a failed check the key dialog opens as a modal window and the cached
                        // state is left as it was. The connection below then depends on that
                        // state.
                        ShowKeyWindow(IP, settings.strAdminServerUser, settings.strAdminServerPass);                                                                       
                    }
                    else
                    {
                        // A successful check caches the result and restarts the 7-day window from
                        // today.
                        settings.isValidKey = -1;
                        settings.CheckDate = DateTime.Now.Date.ToString();                        
                    }
                }
            }

            // Computed again because CheckDate may have changed above. The connection is attempted
            // only with a cached valid key that is at most 7 days old; otherwise nothing happens.
            TimeSpan checkAge = DateTime.Now.Date.Subtract(Convert.ToDateTime(settings.CheckDate).Date);
            if (settings.isValidKey == -1 && checkAge.Days <= 7)
            {
                try
                {
                    // Any previous connection is closed before a new one replaces it in con.
                    if (con != null)
                    {
                        con.Close();
                        con = null;
                    }
                    con = new OdbcConnection();
                    con.ConnectionString = "Driver={cubeSQL ODBC};Server=" + IP.Trim() + ";Uid=" + user.Trim() + ";Pwd=" + pass.Trim() + ";";
                    // comboFlag 0 keeps cmbServer_SelectionChanged inactive while BindDatabases
                    // fills the combos. If binding throws, the reset to 1 is skipped.
                    comboFlag = 0; BindDatabases(msgflag); comboFlag = 1;

                    if (msgflag == 0)
                        System.Windows.MessageBox.Show("Connection established successfully to cubeSQL.", "Message");
                }
                catch (Exception ex)
                {
                    // The quiet path reports a fallback to local databases. The interactive path
                    // matches the error text to tell a full server apart from other connection
                    // errors.
                    if (msgflag == 1)
                        System.Windows.MessageBox.Show("Can not connect to Server Database....Reverting to Local Databases Only", "Error");
                    else
                    {
                        if (ex.Message.Contains("maximum number of allowed connections"))
                        {
                            System.Windows.MessageBox.Show("Maximum cubeSQL Server Connections Reached! Please try again later!");
                        }
                        else
                        {
                            System.Windows.MessageBox.Show("Error occured in connection :" + ex.Message, "Error");
                        }

                    }
                    // On any failure con is left null.
                    con = null;
                }
            }
        }

        /// <summary>
        /// Rebuilds the server entries from the server's database list, which it reads through con.
        /// msgflag 0 or 1 also refills cmbServer, adds a "Select" placeholder, picks the current
        /// database in the hot-swap combo and sets the static connection fields.
        /// </summary>
        public void BindDatabases(int msgflag)
        {
            if (msgflag == 1 || msgflag == 0)
            {
                if (cmbServer.Items.Count > 0)
                    cmbServer.Items.Clear();
            }

            for (int i = 0; i < settings.MRUDatabases.Count; i++)
            {
                if (((string)settings.MRUDatabases[i].Name).StartsWith("(S)"))
                {
                    // Removes every "(S)" entry; i-- keeps the loop from skipping the next one.
                    // With [local.db, (S)a, (S)b], removing (S)a at index 1 leaves (S)b at index
                    // 1, which the next pass checks.
                    settings.MRUDatabases.RemoveAt(i);
                    i--;
                }
            }

            OdbcCommand cmd = new OdbcCommand("SHOW DATABASES;", con);
            OdbcDataAdapter sda = new OdbcDataAdapter(cmd);
            DataTable dt = new DataTable();
            sda.Fill(dt);

            if (dt.Rows.Count != 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    cmbDBHotSwapItem item = new cmbDBHotSwapItem();

                    // Column 0 holds the database name, and both Path and Name get the prefix; for
                    // example, "music" becomes "(S)music" with type "s".
                    item.Path = "(S)" + Convert.ToString(dt.Rows[i][0]);
                    item.Name = "(S)" + Convert.ToString(dt.Rows[i][0]);
                    item.type = "s";

                    if (msgflag == 1 || msgflag == 0)
                    {
                        cmbServer.Items.Add(item);
                    }

                    // Each server database goes to the MRU list only if Contains does not already
                    // find it there.
                    if (!settings.MRUDatabases.Contains(item))
                        settings.MRUDatabases.Add(item);
                }
            }
            else
            {
                System.Windows.MessageBox.Show("Databases not found.", "Message");
            }

            if (msgflag == 1 || msgflag == 0)
            {
                cmbDBHotSwapItem item1 = new cmbDBHotSwapItem();
                item1.Path = "";
                item1.Name = "Select";
                item1.type = "";
                // The placeholder has an empty Path and sits at index 0 of cmbServer. The
                // selection handler reacts to that empty path, and chkServerEnable_Click skips
                // index 0.
                cmbServer.Items.Insert(0, item1);

                cmbDBHotSwap.Items.Refresh();
                cmbServer.DisplayMemberPath = "Name";
                cmbServer.SelectedItem = item1;

                int iIndex = 0;

                // Finds the MRU entry whose Path equals strDatabase, ignoring case. If none
                // matches, iIndex stays 0 and the first entry is used.
                for (int i = 0; i < settings.MRUDatabases.Count; i++)
                {
                    if (settings.MRUDatabases[i].Path.ToLower().CompareTo(settings.strDatabase.ToLower()) == 0)
                    {
                        iIndex = i;
                        break;
                    }
                }

                // A server entry ("s") sets the server name without its "(S)" prefix and takes the
                // credentials from the text boxes. Any other entry is treated as a local sqlite
                // file given by its path.
                if (settings.MRUDatabases[iIndex].type == "s")
                {
                    clsGetConnection.whichCon = "cube";
                    clsGetConnection.dbName = settings.MRUDatabases[iIndex].Name.Replace("(S)", "");
                    clsGetConnection.ipAddress = txtServerIP.Text.Trim();
                    clsGetConnection.userName = txtServerUser.Text.Trim();
                    clsGetConnection.pass = txtServerPassword.Password;
                }
                else
                {
                    clsGetConnection.whichCon = "sqlite";
                    clsGetConnection.dbName = settings.MRUDatabases[iIndex].Path;
                }
                cmbDBHotSwap.SelectedIndex = iIndex;
            }
        }
        #endregion // Database Routines
        
        // -----v------v------v------v------v------v------v----
        #region Event handlers
        // -----v------v------v------v------v------v------v----
        private void chkShuffle_Checked(object sender, RoutedEventArgs e)
        {
            // The null checks skip the handler while the controls are not yet assigned. Turning
            // shuffle on also turns continue on and flashes a notice.
            if ( (chkShuffle != null) && (lblInfo != null) )
            {
                chkContinue.IsChecked = true;
                ShuffleMode(false);
                lblInfo.Content = "SHUFFLE MODE ON!!";
                InfoAnimation_BeginStoryboard.Storyboard.Begin();
            }        
        }

        private void chkShuffle_UnChecked(object sender, RoutedEventArgs e)
        {
            // The "off" notice appears only after a search has been made (bSearched).
            if ( (chkShuffle != null) && (lblInfo != null) && (bSearched == true))
            {
                lblInfo.Content = "SHUFFLE MODE OFF!!";
                InfoAnimation_BeginStoryboard.Storyboard.Begin();
            }       
        }

        private void cmbServer_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignored while comboFlag is 0, that is, while BindDatabases is filling the combos.
            if (comboFlag == 1)
            {
                cmbDBHotSwapItem item = (cmbDBHotSwapItem)cmbServer.SelectedItem;
                if (item != null)
                {
                    // Three cases: a server item (type "s"), a local item with a path, or the
                    // "Select" placeholder with an empty path, which only resets the hot-swap
                    // combo to its first entry.
                    if (item.type != null && !string.IsNullOrEmpty(item.type) && item.type == "s")
                    {
                        clsGetConnection.whichCon = "cube";
                        // "(S)music" becomes "music" for the server connection.
                        clsGetConnection.dbName = item.Name.Replace("(S)", "");
                        clsGetConnection.ipAddress = txtServerIP.Text.Trim();
                        clsGetConnection.userName = txtServerUser.Text.Trim();
                        clsGetConnection.pass = txtServerPassword.Password;

                        // For a server item strDatabase keeps the prefixed name. Path and Name are
                        // both "(S)name" for these items, so BindDatabases' path lookup still
                        // finds it.
                        settings.strDatabase = item.Name;                        

                        lblDBHotSwap.Content = Utils.TruncatePath(item.Path,40);                        
                        lblDBHotSwap.ToolTip = item.Path;
                        lblDBLocation.Content = Utils.TruncatePath(item.Path,40);                        
                        lblDBLocation.ToolTip = item.Path;                       
                        cmbDBHotSwap.SelectedItem = item;
                    }
                    else if (item.Path != "")
                    {
                        clsGetConnection.whichCon = "sqlite";
                        clsGetConnection.dbName = item.Path;
                        // For a local item the stored database is the file path itself. The labels
                        // show it cut down to 40 characters, with the full path in the tooltip.
                        settings.strDatabase = item.Path;

                        lblDBHotSwap.Content = Utils.TruncatePath(item.Path,40);                        
                        lblDBHotSwap.ToolTip = item.Path;
                        lblDBLocation.Content = Utils.TruncatePath(item.Path,40);                        
                        lblDBLocation.ToolTip = item.Path;                       
                        cmbDBHotSwap.SelectedItem = item;
                    }
                    else
                        cmbDBHotSwap.SelectedIndex = 0;
                }
            }
        }

        /// <summary>
        /// Handles the Unchecked event of the chkServerEnable control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void chkServerEnable_Unchecked(object sender, RoutedEventArgs e)
        {
            Storyboard ServerIPHide = (Storyboard)this.FindResource("ServerIPHide");            
            this.BeginStoryboard(ServerIPHide);
        }

        /// <summary>
        /// Handles the Click event of the chkServerEnable control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void chkServerEnable_Click(object sender, RoutedEventArgs e)
        {
            // The show animation starts on every click, before the checked state is tested.
            Storyboard ServerIPShow = (Storyboard)this.FindResource("ServerIPShow");            
            this.BeginStoryboard(ServerIPShow);

            // Starts at 1 to skip the "Select" placeholder at index 0, which was never added to
            // the MRU list.
            int iRemoveStart = 1; 
            if (chkServerEnable.IsChecked != true)
            {
                // Remove unwanted items.
                for (int i = iRemoveStart; i < cmbServer.Items.Count; i++)
                {
                    settings.MRUDatabases.Remove((cmbDBHotSwapItem)cmbServer.Items[i]);
                }
                
                cmbDBHotSwap.Items.Refresh();

                // After the server entries are gone, the first hot-swap entry is selected and used
                // as a local sqlite database.
                cmbServer.Items.Clear();
                cmbDBHotSwap.SelectedIndex = 0;

                {
                    // Select the first Item
                    cmbDBHotSwapItem dbItem = (cmbDBHotSwapItem)cmbDBHotSwap.SelectedItem;
                    clsGetConnection.whichCon = "sqlite";
                    clsGetConnection.dbName = dbItem.Path;
                    settings.strDatabase = dbItem.Path;
                    lblDBHotSwap.Content = Utils.TruncatePath(dbItem.Path,40);                
                    lblDBHotSwap.ToolTip = dbItem.Path;
                    lblDBLocation.Content = Utils.TruncatePath(dbItem.Path,40);                
                    lblDBLocation.ToolTip = dbItem.Path;
                }
            }
        }


        //-------------------------------------------------------------
        // SERVER AUTHORIZATION
        //-------------------------------------------------------------
        public void ShowKeyWindow(string ip, string user, string pass)
        {
            // Opens the key dialog modally, so the caller waits until it closes.
            WindowCubeKey me = new WindowCubeKey(ip,user,pass);
            me.ShowDialog();
        }

        // Called In either case when  serverconnection established
        public bool CheckServerDbExist(string IP,string user,string pass)
        {
            bool retVal = false;
            TimeSpan checkAge = DateTime.Now.Date.Subtract(Convert.ToDateTime(settings.CheckDate).Date);
            if (settings.isValidKey == -1 && checkAge.Days <= 7)
            {
                try
                {
                    OdbcConnection conforKey = new OdbcConnection();
                    conforKey.ConnectionString = "Driver={cubeSQL ODBC};Server=" + IP.Trim() + ";Uid=" + user.Trim() + ";Pwd=" + pass.Trim() + ";";
                    OdbcCommand cmd = new OdbcCommand("SHOW DATABASES;", conforKey);
                    OdbcDataAdapter sda = new OdbcDataAdapter(cmd);
                    DataTable dt = new DataTable();
                    sda.Fill(dt);
                    if (dt.Rows.Count != 0)
                    {
                        // Quotes are doubled for the DataTable filter, and the "(S)" prefix is
                        // removed before matching the databasename column.
                        DataRow[] dr = dt.Select("databasename='" + settings.strDatabase.Replace("(S)", "").Replace("'", "''") + "'");
                       
                        if (dr.Length == 1)
                        {
                            retVal = true;
                        }
                        else
                        {
                            retVal = false;
                        }
                    }
                }
                catch (Exception)
                {
                    retVal = false;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Local databases always pass. For a server database ("(S)"), the user's privilege rows
        /// are read, with column 0 the privilege and column 1 the database. A row grants access
        /// when its privilege is the one requested or ADMIN and its database is the current one or
        /// "*"; for example, ("CREATE","*") grants CREATE, while ("READ","music") does not.
        /// </summary>
        public bool ChkPrevileges(string preveleges, DatabaseController_New dbcNew)
        {
            bool flag = false;           
            if (settings.strDatabase.StartsWith("(S)"))
            {
                // If the connection fails to open, false is returned without a message.
                if (dbcNew.Open() == true)
                {
                    try
                    {
                        OdbcCommand cmd = new OdbcCommand("show my privileges;", (OdbcConnection)dbcNew.dbConnection);
                        OdbcDataAdapter sda = new OdbcDataAdapter(cmd);
                        DataTable dt = new DataTable();
                        sda.Fill(dt);
                        if (dt.Rows.Count != 0)
                        {
                            for (int i = 0; i < dt.Rows.Count; i++)
                            {
                                if (Convert.ToString(dt.Rows[i][0]) == preveleges.ToString() || Convert.ToString(dt.Rows[i][0]) == "ADMIN")
                                {
                                    if (Convert.ToString(dt.Rows[i][1]) == settings.strDatabase.Replace("(S)", "") || Convert.ToString(dt.Rows[i][1]) == "*")
                                    {
                                        flag = true;
                                        break;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // An empty privilege list counts as permitted.
                            flag = true;
                        }

                    }
                    catch (Exception ex)
                    {
                        // On a query error only the full-server case gets a message; every error
                        // returns false.
                        if (ex.Message.Contains("maximum number of allowed connections"))
                        {
                            System.Windows.MessageBox.Show("Maximum cubeSQL Server Connections Reached! Please try again later!");

                        }
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            else
            {
                flag = true;
            }

            if (flag)
            {
                return true;
            }
            else
            {
                // The warning is shown only when the privilege rows were read and none matched.
                System.Windows.Forms.MessageBox.Show("You don't have sufficient privileges for this operation. ", "Warning");
                return false;
            }
        }

        #endregion // Server Connect & Bind +

        /// <summary>
        /// Handles the GotFocus event of the txtServerIP control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void txtServerIP_GotFocus(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Handles the GotFocus event of the txtServerUser control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void txtServerUser_GotFocus(object sender, RoutedEventArgs e)
        {
            // Focusing the user box selects its text so that typing replaces it; the password box
            // below does the same.
            this.txtServerUser.SelectAll();
        }

        /// <summary>
        /// Handles the GotFocus event of the txtServerPassword control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void txtServerPassword_GotFocus(object sender, RoutedEventArgs e)
        {
            this.txtServerPassword.SelectAll();
        }
    }
}
#endregion

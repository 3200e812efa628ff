/*
 * Polls a host audio application for its active project over two named pipes, sends it files for
 * pooling or spotting as tab-separated text commands, handles entries picked in the peek tree, and
 * saves an audio file with a byte region cut out. The timer handler holds NuendoLockInput while it
 * asks for the project path, then hands the reply to NuendoSessionSwitching, which derives the
 * project label and an Audio folder from it. Commands go through CallNuendo, and success means the
 * reply equals "ok" in any letter case. Saving an edit needs sFileWithoutRegionName to name an
 * already written cut file, such as the temporary file CreateFileWithoutRegion produces. The save
 * then backs up, replaces and updates the database row or the browser grid.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using Un4seen.Bass;
using ElveZo.Configuration;

namespace ElveZo
{
    public partial class WindowMain : Window, System.Windows.Forms.IWin32Window
    {
        /// <summary>
        /// Timer handler that refreshes nuendoProject.ProjectName from the host's plugin and
        /// updates the labels and, optionally, the transfer path. Any exception is logged and
        /// clears the project name.
        /// </summary>
        private void OnNuendoTimedEvent(Object source, EventArgs e)
        {
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            try
            {
                // The mutex is taken inside the try, so every early return below still passes
                // through the finally and releases it. Those returns skip the closing log line.
                NuendoLockInput.WaitOne();
                // Only these five exact, case-sensitive names go on. Any other setting, including
                // an empty one, returns without touching the project state.
                if ((settings.AppName != "Nuendo5" && settings.AppName != "Nuendo6" && settings.AppName != "Cubase5" && settings.AppName != "Cubase6" && settings.AppName != "Cubase7") || settings.AppName == "")
                {
                    return;
                }

                // When the plugin is not available, the stored project and its label are cleared.
                // When only the process is missing (below), the previous values stay.
                if (!IsNuendoPluginAvaiable())
                {
                    nuendoProject.ProjectName = "";
                    lblActiveProject.Content = "(none)";
                    lblActiveProject.ToolTip = "";
                    return;
                }
                Process[] ps = Process.GetProcessesByName(settings.AppName);
                if (ps.Length == 0)
                {
                    return;
                }
                if (settings.AppName.ToLower().CompareTo("nuendo5") == 0 ||
                    settings.AppName.ToLower().CompareTo("nuendo6") == 0 ||
                    settings.AppName.ToLower().CompareTo("cubase5") == 0 ||
                    settings.AppName.ToLower().CompareTo("cubase6") == 0 ||
                    settings.AppName.ToLower().CompareTo("cubase7") == 0)
                {
                    // The request is sent on the _IN pipe and the reply is read on a separate _OUT
                    // pipe. Each Connect call has no timeout, so it waits until the matching
                    // server side is listening.
                    string inMsg = Utils.szString("project path");
                    string outMsg = "";
                    using (var pipeClient = new NamedPipeClientStream(".", "ElveZoNuendoPipe_IN", PipeDirection.Out))
                    {
                        pipeClient.Connect();
                        Encoding DataEncoding = Encoding.ASCII;
                        Encoding DataEncodingSrc = Encoding.Unicode;
                        // The UTF-16 request is converted to ASCII bytes before writing. The using
                        // block closes the outgoing pipe before the reply pipe is opened.
                        byte[] binary = DataEncodingSrc.GetBytes(inMsg);
                        byte[] convBytes = Encoding.Convert(DataEncodingSrc, DataEncoding, binary);
                        pipeClient.Write(convBytes, 0, convBytes.Length);
                    }
                    using (var pipeClient = new NamedPipeClientStream(".", "ElveZoNuendoPipe_OUT", PipeDirection.In))
                    {
                        pipeClient.Connect();
                        int _byte;
                        StringBuilder sb = new StringBuilder();
                        // The reply is read one byte at a time up to a terminating 0 byte. Each
                        // byte becomes one char, so the reply is treated as single-byte text.
                        while ((_byte = pipeClient.ReadByte()) != 0)
                        {
                            sb.Append(Convert.ToChar(_byte));
                        }
                        outMsg = sb.ToString();
                    }
                    // The plugin's "couldn't open active project" reply, in any letter case, is
                    // stored as an empty name. NuendoSessionSwitching then shows "(none)".
                    nuendoProject.ProjectName = outMsg.ToLower().CompareTo("couldn't open active project") == 0 ? "" : outMsg;
                    NuendoSessionSwitching();
                    // With auto-switching on, the transfer path is left to ReadPath instead of
                    // being derived by NuendoSessionSwitching.
                    if (chkAutoSwitchingPaths.IsChecked == true && nuendoProject.ProjectName != "")
                    {
                        ReadPath();
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "OnNuendoTimedEvent: " + ex.Message);
                nuendoProject.ProjectName = "";
            }
            finally
            {
                NuendoLockInput.ReleaseMutex();
            }
            Utils.LogWrite(LogEventType.Information, "--- NUENDO timed: project " + nuendoProject.ProjectName);
        }

        /// <summary>
        /// Splits the full project path at its last backslash into a folder and a file name. For
        /// example, "D:\Proj\Song.npr" has length 16 and its last backslash at index 7, so
        /// Remove(16 - 9) gives "D:\Proj", the media path becomes "D:\Proj\Audio", and the label
        /// shows "Song.npr".
        /// </summary>
        private void NuendoSessionSwitching()
        {
            // An empty name and the literal "No active persistent project" both count as no
            // project.
            if (nuendoProject.ProjectName != "" && nuendoProject.ProjectName != "No active persistent project")
            {
                string dMediaPath = nuendoProject.ProjectName;
                var pos = nuendoProject.ProjectName.LastIndexOf('\\');
                var len = nuendoProject.ProjectName.Length;
                dMediaPath = nuendoProject.ProjectName.Remove(nuendoProject.ProjectName.Length - (len - pos));
                dMediaPath += "\\Audio";
                string projName = nuendoProject.ProjectName.Remove(0, pos + 1);
                lblActiveProject.Content = Utils.TruncatePath(projName, 35);
                lblActiveProject.ToolTip = nuendoProject.ProjectName;
                // The derived Audio folder becomes the transfer path only when auto-switching is
                // off. When it is on, OnNuendoTimedEvent calls ReadPath after this method.
                if (chkAutoSwitchingPaths.IsChecked == false)
                {
                    settings.strTransferPath = dMediaPath;
                    lblTransferPath.Content = dMediaPath;
                    lblTransferPath.Content = Utils.TruncatePath(settings.strTransferPath, 40);
                    lblTransferPath.ToolTip = settings.strTransferPath;
                }
            }
            else
            {
                lblActiveProject.Content = "(none)";
                lblActiveProject.ToolTip = "";
            }
        }
        
        /// <summary>
        /// Sends every file in one command of the form "xfertopool file", then a tab before each
        /// path. An empty array still sends the bare command. It returns true only for an "ok"
        /// reply and reports anything else in a message box.
        /// </summary>
        public bool XferToPoolNuendo(string[] files)
        {
            string toNuendo = "xfertopool file";
            foreach (string file in files)
            {
                toNuendo = toNuendo + "\t" + file;
            }
            // The limit is 4 * 1024 * 1024 = 4,194,304 characters of command text, checked before
            // anything is sent.
            if (toNuendo.Length > 4 * 1024 * 1024)
            {
                ShowMessageBox(true, "\r\n    Error during Xfer: Too many files selected - please reduce the count", false);
                return false;
            }
            string result = CallNuendo(toNuendo);
            if (result.ToLower().CompareTo("ok") == 0)
            {
                Utils.LogWrite(LogEventType.Information, "Succesful Nuendo XferToPool");
                lblInfo.Content = "FILE XFERed!!";
                InfoAnimation_BeginStoryboard.Storyboard.Begin();
            }
            else
            {
                this.Focus();
                ShowMessageBox(true, "\r\n      Error: Nuendo XferToPool: " + result, false);
            }
            if (result.ToLower().CompareTo("ok") != 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Spots files into the host with one or more "insert file" commands. Each command carries
        /// tab-separated fields: path, description, two placement values, an offset and a length in
        /// seconds. Only the last command's reply decides the return value and the message shown.
        /// HangUpNuendo runs after all commands.
        /// </summary>
        public bool NuendoSpotWithHandles(string[] files)
        {
            // The currently selected file is opened only to turn the zoom byte offsets into
            // seconds. The handle is freed right after.
            SelectedRow ritem = GetFileInfo();
            int handle = Bass.BASS_StreamCreateFile(substPath(ritem.sFullPath), 0L, 0L, BASSFlag.BASS_UNICODE);
            double startLine = Bass.BASS_ChannelBytes2Seconds(handle, _zoomStartBytes);
            double endLine = Bass.BASS_ChannelBytes2Seconds(handle, _zoomEndBytes);
            if (handle != 0)
                Bass.BASS_StreamFree(handle);
            // The length is taken before rounding, and only startLine is rounded for use. For
            // example, a start of 1.234 s and an end of 3.5 s give a length of 2.266 and an offset
            // of 1.23.
            double length = endLine - startLine;
            string toNuendo;
            string result = "";
            startLine = Math.Round(startLine, 2);
            endLine = Math.Round(endLine, 2);
            string description;
            // The region description is used only when the menu option is checked and IsV4 holds.
            // Otherwise the plain file name is used.
            if (mnuRegionName.IsChecked == true && IsV4)
            {
                description = ritem.sDescription;
            }
            else
            {
                description = ritem.sFilenameOnly;
            }
            string fPath;
            if (_zoomed)
            {
                if (chkSpotWithHandles.IsChecked == true && IsV4)
                {
                    // With the reference option, the host is pointed at the original file, and the
                    // zoom range is passed as offset and length.
                    if (mnuReferenceFile.IsChecked == true)
                    {
                        toNuendo = "insert file\t" + substPath(ritem.sFullPath) + "\t" + description + "\t" + "0" + "\t" + "0" + "\t" + startLine + "\t" + length;
                    }
                    else
                    {
                        // The combo index picks the name length limit, for example index 1 gives
                        // 31. Any other index leaves ritem.maxlength as it was before CreateName
                        // uses it.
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
                        fPath = ritem.CreateName(cmbFileNaming.SelectedIndex, settings.strTransferPath.Length);
                        // File.Copy does not overwrite. Any exception, including an existing
                        // target, is swallowed, and the command below still names the target path
                        // in the transfer folder.
                        try
                        {
                            File.Copy(substPath(ritem.sFullPath), settings.strTransferPath + @"\" + fPath, false);
                        }
                        catch
                        {
                        }
                        toNuendo = "insert file\t" + settings.strTransferPath + @"\" + fPath + "\t" + description + "\t" + "0" + "\t" + "0" + "\t" + startLine + "\t" + length;
                    }
                    result = CallNuendo(toNuendo);
                }
                else
                {
                    // Zoomed without handles, each file is sent whole: offset 0 and its full
                    // decoded length in seconds.
                    foreach (string file in files)
                    {
                        int hs = Bass.BASS_StreamCreateFile(file, 0L, 0L, BASSFlag.BASS_UNICODE);
                        double l = Bass.BASS_ChannelBytes2Seconds(hs, Bass.BASS_ChannelGetLength(hs));
                        if (hs != 0)
                            Bass.BASS_StreamFree(hs);
                        toNuendo = "insert file\t" + file + "\t" + description + "\t" + "0" + "\t" + "0" + "\t" + "0" + "\t" + l;
                        result = CallNuendo(toNuendo);
                    }
                }
            }
            else
            {
                // Unzoomed, files are placed one after another. With spot-in-line on, myStart
                // accumulates the durations, so files of 2.0 s, 3.5 s and 1.0 s get 0, 2.0 and
                // 5.5. Otherwise start counts 0, 1, 2 per file.
                int start = 0;
                double myStart = 0;
                foreach (string file in files)
                {
                    int hs = Bass.BASS_StreamCreateFile(file, 0L, 0L, BASSFlag.BASS_UNICODE);
                    double l = Bass.BASS_ChannelBytes2Seconds(hs, Bass.BASS_ChannelGetLength(hs));
                    if (hs != 0)
                        Bass.BASS_StreamFree(hs);
                    toNuendo = "insert file\t" + file + "\t" + description + "\t" + start + "\t" + myStart + "\t" + startLine + "\t" + length;
                    result = CallNuendo(toNuendo);
                    if (chkSpotInLine.IsChecked == true)
                    {
                        myStart += l;
                    }
                    else
                    {
                        start++;
                    }
                }
            }
            HangUpNuendo();
            if (result.ToLower().CompareTo("ok") == 0)
            {
                Utils.LogWrite(LogEventType.Information, "Succesfully Spotted with handles to Nuendo/Cubase");
                lblInfo.Content = "SPOTTED!!";
                InfoAnimation_BeginStoryboard.Storyboard.Begin();
            }
            else
            {
                this.Focus();
                ShowMessageBox(true, "\r\n     Error: Nuendo Spot with Handles: " + result, false);
            }
            if (result.ToLower().CompareTo("ok") != 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Clicking a peek-tree item switches TabState to 4. The left tree is hidden only when
        /// chkPeekTree is unchecked, and then the selected item is handled.
        /// </summary>
        private void treePeektreeItem_MouseUp(object sender, MouseButtonEventArgs e)
        {
            TabState = 4;
            if (chkPeekTree.IsChecked == false)
            {
                HideLeftTree_BeginStoryboard.Storyboard.Begin();
                expLeft.IsExpanded = false;
            }
            treePeektreeItemSelectedHandlerD();
        }

        /// <summary>
        /// Return reruns the search. OemPlus copies the selected recent search, found by its key,
        /// into the favourites through ptH.
        /// </summary>
        private void treePeektreeItem_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Return)
            {
                e.Handled = true;
                FillResults(true, 0);
            }
            else if (e.Key == Key.OemPlus)
            {
                TreeItemDelete selectedItem = treePeekTree.SelectedItem as TreeItemDelete;
                if (selectedItem == null) 
                    return;
                // Items without a key, such as group headers, are ignored.
                if (selectedItem.sKey.Length > 0) 
                    ptH.AddFaveSearchTerms(settings.RecentSearches[selectedItem.sKey]);
            }
        }

        /// <summary>
        /// Plays a file given by its full path. The player is stopped first, and the path is split
        /// into folder, file name and a description without extension. _bCopiedToTransfer is set
        /// before dgdGlobalRowChanged loads the row.
        /// </summary>
        public void treePeektreePlayItem(string sFn)
        {
            _SoundPlayer.StopSoft();
            SelectedRow ritem = new SelectedRow();
            FileInfo fi = new FileInfo(sFn.ToString());
            ritem.sFolder = fi.Directory.ToString();
            ritem.sSourceFilename = fi.Name.ToString();
            ritem.sDescription = Path.GetFileNameWithoutExtension(ritem.sSourceFilename);
            _bCopiedToTransfer = true;
            dgdGlobalRowChanged(ritem);
        }
            

        /// <summary>
        /// Acts on the selected peek-tree item according to its Name, which marks the item kind,
        /// and uses sKey to look it up in the matching settings collection. Recent and favourite
        /// searches expect at least four tab-separated fields and values, because indexes 0 to 3
        /// are read.
        /// </summary>
        private void treePeektreeItemSelectedHandlerD()
        {
            TreeItemDelete selectedItem = treePeekTree.SelectedItem as TreeItemDelete;
            if (selectedItem != null)
            {
                string key = selectedItem.sKey;
                // All four suggestion helpers have callFunction set to 0 while the search boxes
                // are refilled. They are set back to 1 before FillResults runs.
                if (_acmBingSuggestion1 != null)
                    _acmBingSuggestion1.callFunction = 0;
                if (_acmBingSuggestion2 != null)
                    _acmBingSuggestion2.callFunction = 0;
                if (_acmBingSuggestion3 != null)
                    _acmBingSuggestion3.callFunction = 0;
                if (_acmBingSuggestion4 != null)
                    _acmBingSuggestion4.callFunction = 0;
                if (selectedItem.Name.CompareTo("RecentSearchItems") == 0)
                {
                    string[] fields = settings.RecentSearches[key].Fields.Split('\t');
                    string[] values = settings.RecentSearches[key].Values.Split('\t');
                    cboSearch1.Text = fields[0].ToString();
                    // With the thesaurus on, the second field box keeps its current choice and the
                    // second text box is cleared rather than restored.
                    if (chkThesaurus.IsChecked == false)
                    {
                        cboSearch2.Text = fields[1].ToString();
                    }
                    cboSearch3.Text = fields[2].ToString();
                    cboSearch4.Text = fields[3].ToString();
                    if (chkThesaurus.IsChecked == false)
                    {
                        txtBoxSearch2.Text = values[1].ToString();
                    }
                    else
                    {
                        txtBoxSearch2.Text = "";
                        if (_acmBingSuggestion1 != null)
                            _acmBingSuggestion1.callFunction = 1;
                    }
                    // Clearing first means the following assignment changes the text even when the
                    // stored value equals the current text.
                    txtBoxSearch1.Text = "";
                    txtBoxSearch1.Text = values[0].ToString();
                    txtBoxSearch3.Text = values[2].ToString();
                    txtBoxSearch4.Text = values[3].ToString();
                    if (_acmBingSuggestion1 != null)
                        _acmBingSuggestion1.callFunction = 1;
                    if (_acmBingSuggestion2 != null)
                        _acmBingSuggestion2.callFunction = 1;
                    if (_acmBingSuggestion3 != null)
                        _acmBingSuggestion3.callFunction = 1;
                    if (_acmBingSuggestion4 != null)
                        _acmBingSuggestion4.callFunction = 1;
                    FillResults(false, 0);
                }
                else if (selectedItem.Name.CompareTo("FaveSearchItems") == 0)
                {
                    // Unlike recent searches, the second field combo is always restored here. The
                    // second text box is set and then cleared again when the thesaurus is on.
                    string[] fields = settings.FaveSearches[key].Fields.Split('\t');
                    string[] values = settings.FaveSearches[key].Values.Split('\t');
                    cboSearch1.Text = fields[0].ToString();
                    cboSearch2.Text = fields[1].ToString();
                    cboSearch3.Text = fields[2].ToString();
                    cboSearch4.Text = fields[3].ToString();
                    txtBoxSearch2.Text = values[1].ToString();
                    txtBoxSearch3.Text = values[2].ToString();
                    txtBoxSearch4.Text = values[3].ToString();
                    if (chkThesaurus.IsChecked == false)
                    {
                        txtBoxSearch2.Text = values[1].ToString();
                    }
                    else
                    {
                        txtBoxSearch2.Text = "";
                        if (_acmBingSuggestion1 != null)
                            _acmBingSuggestion1.callFunction = 1;
                    }
                    txtBoxSearch1.Text = values[0].ToString();
                    if (_acmBingSuggestion1 != null)
                        _acmBingSuggestion1.callFunction = 1;
                    if (_acmBingSuggestion2 != null)
                        _acmBingSuggestion2.callFunction = 1;
                    if (_acmBingSuggestion3 != null)
                        _acmBingSuggestion3.callFunction = 1;
                    if (_acmBingSuggestion4 != null)
                        _acmBingSuggestion4.callFunction = 1;
                    FillResults(false, 0);
                }
                else if (selectedItem.Name.CompareTo("PlayListFile") == 0)
                {
                    // Playlist entries keep their full file path in the tooltip, which is split
                    // into folder and file name for the player row.
                    _SoundPlayer.StopSoft();
                    SelectedRow ritem = new SelectedRow();
                    FileInfo fi = new FileInfo(selectedItem.ToolTip.ToString());
                    ritem.sFolder = fi.Directory.ToString();
                    ritem.sSourceFilename = fi.Name.ToString();
                    ritem.sDescription = Path.GetFileNameWithoutExtension(ritem.sSourceFilename);
                    dgdGlobalRowChanged(ritem);
                }
                else if (selectedItem.Name.CompareTo("RecentTransferedFile") == 0)
                {
                    _SoundPlayer.StopSoft();
                    SelectedRow ritem = new SelectedRow();
                    // Transferred-file entries look up the source path by key in
                    // settings.RecentTransferedFiles.
                    FileInfo fi = new FileInfo(settings.RecentTransferedFiles[key].sSrcFile.ToString());
                    ritem.sFolder = fi.Directory.ToString();
                    ritem.sSourceFilename = fi.Name.ToString();
                    ritem.sDescription = Path.GetFileNameWithoutExtension(ritem.sSourceFilename);
                    dgdGlobalRowChanged(ritem);
                }
                else if (selectedItem.Name.CompareTo("RecentXferPath") == 0)
                {
                    // A recent transfer path taken from the tooltip becomes the transfer path and
                    // is applied through FinalizeTransferPath.
                    settings.strTransferPath = selectedItem.ToolTip.ToString();
                    FinalizeTransferPath(false);
                }
            }
        }

        /// <summary>
        /// Replaces the selected file with the cut work file in sFileWithoutRegionName. The result
        /// is always a .wav next to the original, and the database row or browser grid is updated
        /// afterwards. While ImportWorker is busy, a separate DatabaseController_New is used
        /// instead of the shared dbc.
        /// </summary>
        private void mnuSaveEditedFile_Clk(object sender, RoutedEventArgs e)
        {
            DatabaseController_New dbNew = null;
            if (ImportWorker != null && ImportWorker.IsBusy)
            {
                dbNew = new DatabaseController_New();
            }
            else
            {
                dbNew = dbc;
            }
            if (ChkPrevileges("UPDATE", dbNew))
            {
                // Work goes on only when preflag is 0 and a work file name is set. Only TabState
                // 0, 1 and 3 supply a row, and any other state returns.
                if (preflag == 0)
                {
                    HideMainMenu_BeginStoryboard.Storyboard.Begin();
                    if (sFileWithoutRegionName.Length == 0) return;
                    SelectedRow ritem = null;
                    string extension;
                    switch (TabState)
                    {
                        case 0:
                            ritem = GetFileInfo();
                            e.Handled = true;
                            break;
                        case 1:
                            ritem = GetFileInfo();
                            e.Handled = true;
                            break;
                        case 3:
                            ritem = GetFileInfo();
                            e.Handled = true;
                            break;
                    }
                    if (ritem == null) return;
                    extension = Path.GetExtension(ritem.sFullPath);
                    // For anything other than .wav or .bwf, the original is deleted and replaced
                    // by a .wav. The user must confirm, and any answer other than the value 6
                    // aborts.
                    if (extension.ToLower().CompareTo(".wav") != 0 && extension.ToLower().CompareTo(".bwf") != 0)
                    {
                        if (ShowQuestion("Non-WAVE files have to be Converted and Replaced!!!\r\nIt will also be replaced in the Database if done from the Results page.", "Press Yes to Save or No to exit.\r\n\r\nWarning: This action can NOT be undone!!!") != 6)
                        {
                            return;
                        }
                    }
                    // Playback is stopped and BASS shut down before it is initialised again here,
                    // so the original file can be deleted or overwritten.
                    _SoundPlayer.Stop();
                    _SoundPlayer.KillBASS();
                    if (sFileWithoutRegionName.Length > 0 && File.Exists(sFileWithoutRegionName))
                    {
                        int handle = 0;
                        if (Bass.BASS_Init(handle, 44100, BASSInit.BASS_DEVICE_DEFAULT, IntPtr.Zero))
                        {
                            BASSError error = Bass.BASS_ErrorGetCode();
                            if (error != BASSError.BASS_OK)
                            {
                                ShowError("mnuSaveEditedFile_Clk", string.Format("Couldn't init BASS (error = {0})", Bass.BASS_ErrorGetCode()));
                                return;
                            }
                        }

                        int stream = 0;
                        double length = 0;
                        BASS_CHANNELINFO info = new BASS_CHANNELINFO();

                        // The target always has a .wav extension. For example, "C:\a\b.mp3"
                        // becomes "C:\a\b.wav", and the backup below becomes "C:\a\b.wav.bak".
                        string WorkFileName = Path.ChangeExtension(ritem.sFullPath, ".wav");

                        try
                        {
                            // The work file is opened only to read its channel count and length in
                            // seconds. Both go to the database update on the results tab.
                            stream = Bass.BASS_StreamCreateFile(sFileWithoutRegionName, 0, 0, BASSFlag.BASS_UNICODE);
                            if (stream == 0)
                            {
                                ShowError("mnuSaveEditedFile_Clk", string.Format("Couldn't open BASS stream {0} (error = {1})", Path.GetFileName(sFileWithoutRegionName), Bass.BASS_ErrorGetCode()));
                                return;
                            }
                            if (!Bass.BASS_ChannelGetInfo(stream, info))
                            {
                                ShowError("mnuSaveEditedFile_Clk", string.Format("Couldn't get BASS channel info (error = {0})", Bass.BASS_ErrorGetCode()));
                                return;
                            }
                            length = Bass.BASS_ChannelBytes2Seconds(stream, Bass.BASS_ChannelGetLength(stream));
                        }
                        catch (Exception ex)
                        {
                            ShowError("mnuSaveEditedFile_Clk: Couldn't read file without region", WorkFileName, ex.Message);
                            dgdGlobalRowChanged(null);
                            chkAutoPlay.IsChecked = bAutoPlayBeforeFileWithoutRegionName;
                            return;
                        }
                        finally
                        {
                            if (stream != 0)
                                Bass.BASS_StreamFree(stream);
                        }

                        // copy for backup
                        string sBackupFileName = Path.ChangeExtension(WorkFileName, Path.GetExtension(WorkFileName) + ".bak");
                        bool sBackupCreated = false;
                        // Backup, delete and replace run in order, and each failure returns. The
                        // finally still deletes the work file on those returns. The backup is
                        // removed only once the replacement has succeeded, so a failed replace
                        // leaves the .bak on disk.
                        try
                        {
                            // A backup is made only when a .wav already exists at the target. Any
                            // stale .bak from an earlier run is deleted first.
                            if (File.Exists(WorkFileName))
                            {
                                if (File.Exists(sBackupFileName))
                                {
                                    try
                                    {
                                        File.Delete(sBackupFileName);
                                    }
                                    catch (Exception ex)
                                    {
                                        ShowError("mnuSaveEditedFile_Clk", "Couldn't delete backup file: " + sBackupFileName, ex.Message);
                                        dgdGlobalRowChanged(null);
                                        chkAutoPlay.IsChecked = bAutoPlayBeforeFileWithoutRegionName;
                                        return;
                                    }
                                }
                                try
                                {
                                    File.Copy(WorkFileName, sBackupFileName);
                                }
                                catch (Exception ex)
                                {
                                    ShowError("mnuSaveEditedFile_Clk", "Couldn't create backup file: " + sBackupFileName, ex.Message);
                                    dgdGlobalRowChanged(null);
                                    chkAutoPlay.IsChecked = bAutoPlayBeforeFileWithoutRegionName;
                                    return;
                                }
                            }

                            // delete original file (if not the same)
                            if (WorkFileName.CompareTo(ritem.sFullPath) != 0)
                            {
                                try
                                {
                                    File.Delete(ritem.sFullPath);
                                }
                                catch (Exception ex)
                                {
                                    ShowError("mnuSaveEditedFile_Clk", "Couldn't delete file: " + ritem.sFullPath, ex.Message);
                                    dgdGlobalRowChanged(null);
                                    chkAutoPlay.IsChecked = bAutoPlayBeforeFileWithoutRegionName;
                                    return;
                                }
                            }
                            // replace file
                            try
                            {
                                if (File.Exists(WorkFileName))
                                {
                                    File.Delete(WorkFileName);
                                }
                                File.Copy(sFileWithoutRegionName, WorkFileName);
                            }
                            catch (Exception ex)
                            {
                                ShowError("mnuSaveEditedFile_Clk", "Couldn't move to file: " + WorkFileName, ex.Message);
                                dgdGlobalRowChanged(null);
                                chkAutoPlay.IsChecked = bAutoPlayBeforeFileWithoutRegionName;
                                return;
                            }
                            // Set only after the copy succeeds. It marks the backup as no longer
                            // needed.
                            sBackupCreated = true;
                        }
                        finally
                        {
                            // delete backup, if it's still there
                            if (sBackupCreated && File.Exists(sBackupFileName))
                            {
                                try
                                {
                                    File.Delete(sBackupFileName);
                                }
                                catch (Exception ex)
                                {
                                    Utils.LogWrite(LogEventType.Error, "mnuSaveEditedFile_Clk: Couldn't delete backup file: " + sBackupFileName + "\t" + ex.Message);
                                }
                            }

                            // delete work file, if it's still there
                            try
                            {
                                File.Delete(sFileWithoutRegionName);
                            }
                            catch (Exception ex)
                            {
                                Utils.LogWrite(LogEventType.Error, "mnuSaveEditedFile_Clk: Couldn't delete work file: \t" + sFileWithoutRegionName + ex.Message);
                            }
                        }

                        lblInfo.Content = "FILE SAVED!!";
                        InfoAnimation_BeginStoryboard.Storyboard.Begin();

                        // On the results tab, the database record and the grid row are rewritten
                        // with the new file name, channel count, length and type. On the browser
                        // tab, a non-wave source makes the grid rebind to the selected folder's
                        // files so the renamed file appears.
                        switch (TabState)
                        {
                            case 0:
                                RemovePlaybackRegion(false);
                                string sConnection = string.Format(@"Data Source={0}; Version=3; New=False; FailIfMissing=True", settings.strDatabase);
                                if (!dbNew.Open())
                                {
                                    ShowError("mnuSaveEditedFile_Clk", "Couldn't open current database");
                                }
                                else if (dbNew.UpdateFilename(ritem.id, WorkFileName, length, info.chans) == 0)
                                {
                                    ShowError("mnuSaveEditedFile_Clk", "Couldn't update current database", "Record id=" + ritem.id.ToString());
                                }
                                else
                                {
                                    DataRowView drvResults;
                                    drvResults = (DataRowView)dataGridResults.SelectedItem;
                                    drvResults.Row["filename"] = Path.GetFileName(WorkFileName);
                                    drvResults.Row["channels"] = info.chans.ToString();
                                    drvResults.Row["type"] = "WAVE";
                                    drvResults.Row["length"] = Utils.StringTime(Convert.ToInt64(length));
                                }
                                dbNew.Close();
                                break;
                            case 3:
                                if (!ritem.isWaveFile())
                                {
                                    Binding dgdBrowserBinding = new Binding("SelectedItem.Files");
                                    dgdBrowserBinding.Source = treeBrowser;
                                    dgdBrowser.SetBinding(DataGrid.ItemsSourceProperty, dgdBrowserBinding);
                                }
                                break;
                            default:
                                break;
                        }
                        // AutoPlay is off while the row is reloaded and is then restored to the
                        // value saved before editing.
                        chkAutoPlay.IsChecked = false;
                        dgdGlobalRowChanged(null);
                        chkAutoPlay.IsChecked = bAutoPlayBeforeFileWithoutRegionName;
                        _SoundPlayer.VSTSetup();
                    }
                }
            }
            dbNew.Close();
        }

        private void grdMainMenu_MouseUp(object sender, MouseButtonEventArgs e)
        {
            HideMainMenu_BeginStoryboard.Storyboard.Begin();
        }

        /// <summary>
        /// Writes a copy of ritem's file without the byte range from..to into a temporary file and
        /// returns its path. It returns "" when the writer fails or the extension is not .wav,
        /// .bwf, .mp3, .ogg, .aif or .aiff. Wave files use WriteFileWithoutRegionWave, and the
        /// other formats are decoded through BASS.
        /// </summary>
        private string CreateFileWithoutRegion(SelectedRow ritem, long from, long to)
        {
            string sSourceFilename = ritem.sFullPath;
            string sTempFilename = "";
            string extension = Path.GetExtension(sSourceFilename);
            bool ok = false;
            using (TemporaryFile tempFile = new TemporaryFile())
            {
                tempFile.canDeleted = false;
                sTempFilename = tempFile.FilePath;
                if (extension.ToLower().CompareTo(".wav") == 0 || extension.ToLower().CompareTo(".bwf") == 0)
                {
                    ok = WriteFileWithoutRegionWave(sSourceFilename, sTempFilename, from, to);
                }
                else if (extension.ToLower().CompareTo(".mp3") == 0)
                {
                    ok = WriteFileWithoutRegionBass(sSourceFilename, sTempFilename, from, to);
                }
                else if (extension.ToLower().CompareTo(".ogg") == 0)
                {
                    ok = WriteFileWithoutRegionBass(sSourceFilename, sTempFilename, from, to);
                }
                else if (extension.ToLower().CompareTo(".aif") == 0)
                {
                    ok = WriteFileWithoutRegionBass(sSourceFilename, sTempFilename, from, to);
                }
                else if (extension.ToLower().CompareTo(".aiff") == 0)
                {
                    ok = WriteFileWithoutRegionBass(sSourceFilename, sTempFilename, from, to);
                }
            }
            if (!ok)
                return "";
            else
                return sTempFilename;
        }

        /// <summary>
        /// Decodes sourceFile with BASS and writes a PCM WAVE file to destFile. The file has a
        /// header, a bext chunk and the decoded bytes before from and after to, so from and to are
        /// byte offsets in the decoded stream. It returns true on success. On failure it reports
        /// the error, deletes the partial file and returns false.
        /// </summary>
        private bool WriteFileWithoutRegionBass(string sourceFile, string destFile, long from, long to)
        {
            BinaryWriter bw = null;
            DateTime stime = DateTime.Now;
            int handle = 0;
            long length = 0;
            BASS_CHANNELINFO chi = new BASS_CHANNELINFO();

            int bassHandle = 0;
            if (Bass.BASS_Init(bassHandle, 44100, BASSInit.BASS_DEVICE_DEFAULT, IntPtr.Zero))
            {
                BASSError error = Bass.BASS_ErrorGetCode();
                if (error != BASSError.BASS_OK)
                {
                    ShowError("WriteFileWithoutRegionBass", string.Format("Couldn't init BASS (error = {0})", Bass.BASS_ErrorGetCode()));
                    return false;
                }
            }
            try
            {
                // BASS_STREAM_DECODE makes the stream a decoding channel, so ChannelGetData pulls
                // sample data without playing it.
                handle = Bass.BASS_StreamCreateFile(sourceFile, 0L, 0L, BASSFlag.BASS_UNICODE | BASSFlag.BASS_STREAM_DECODE);
                if (handle == 0)
                {
                    ShowError("WriteFileWithoutRegionBass", string.Format("Couldn't open BASS stream {0} (error = {1})", Path.GetFileName(sourceFile), Bass.BASS_ErrorGetCode()));
                    return false;
                }
                if (!Bass.BASS_ChannelGetInfo(handle, chi))
                {
                    ShowError("WriteFileWithoutRegionBass", string.Format("Couldn't get BASS channel info (error = {0})", Bass.BASS_ErrorGetCode()));
                    return false;
                }
                length = Bass.BASS_ChannelGetLength(handle);
                bw = new BinaryWriter(File.Open(destFile, FileMode.Create));
                ElveZo.Chunks.BextChunk bext = new ElveZo.Chunks.BextChunk();
                bext.Description = Path.GetFileNameWithoutExtension(destFile);
                // The details table is locked while the "description" row is searched. When there
                // is no such row, the bext description stays as the file name without extension.
                lock (detailsTable)
                {
                    foreach (DataRow row in detailsTable.Rows)
                    {
                        string key = row["Field"].ToString();
                        string value = row["Value"].ToString();
                        if (key.CompareTo("description") == 0)
                        {
                            bext.Description = value;
                            break;
                        }
                    }
                }
                // The header is sized for the remaining data. For example, a length of 1,000,000
                // with a cut from 100,000 to 300,000 leaves 800,000 bytes.
                WAVHDR whdr = Utils.WaveHeaderFill(chi, (length - (to - from)));
                // The bext alignment is the block align rounded up to an even value. For example,
                // 3 becomes 4, and 4 stays 4.
                int dword = (int)(whdr.wBlockAlign % 2 != 0 ? whdr.wBlockAlign + 1 : whdr.wBlockAlign);
                bext.aligment = dword;
                bext.Align(0);
                
                Utils.WaveHeaderdWrite(bw, whdr);
                bext.Save(bw);
                int bextLenInt = bext.len + 8;
                // The bext chunk size plus its 8-byte chunk header is added to the header length
                // before the data header is written. dp keeps that header's position for the final
                // length update.
                whdr.len += (uint)(bext.len + 8);
                
                int dp = Utils.DataHeaderdWrite(bw, whdr); // get data pointer for lengh update
                byte[] buf = new byte[20000];
                uint dlen = 0;
                // The first pass copies bytes 0..from in 20,000-byte reads. When fewer than one
                // read remain, only those are written and the loop stops. With from = 100,000,
                // five full reads leave l at 0, and the sixth read writes nothing and ends it.
                if (from > 0)
                {
                    long l = from;
                    Bass.BASS_ChannelSetPosition(handle, (long)0);
                    int even;
                    while ((even = Bass.BASS_ChannelGetData(handle, buf, 20000)) != -1)
                    {
                        if (l < even)
                        {
                            bw.Write(buf, 0, (int)l);
                            dlen += Convert.ToUInt32(l);
                            break;
                        }
                        bw.Write(buf, 0, even);
                        dlen += Convert.ToUInt32(even);
                        l -= even;
                    }
                }
                // The second pass seeks to the cut end and copies length - to bytes. With the
                // numbers above, that is 700,000 bytes.
                if (length > to)
                {
                    long l = length - to;
                    Bass.BASS_ChannelSetPosition(handle, to, BASSMode.BASS_POS_BYTES);
                    int even;
                    while ((even = Bass.BASS_ChannelGetData(handle, buf, 20000)) != -1)
                    {
                        if (l < even)
                        {
                            bw.Write(buf, 0, (int)l);
                            dlen += Convert.ToUInt32(l);
                            // end of file
                            break;
                        }
                        bw.Write(buf, 0, even);
                        dlen += Convert.ToUInt32(even);
                        l -= even;
                    }
                }
                // The final update writes the RIFF size as dlen + 36 header bytes + the bext
                // chunk, and the data size as dlen.
                Utils.WaveDataHeaderLengthdWrite(bw, (uint)(dlen + 44 - 8 + bextLenInt), (uint)dlen, dp);
                bw.Close();
                // Clearing bw on success keeps the finally from deleting the finished file. On an
                // exception bw stays set, so the finally closes it and deletes the partial output.
                bw = null;
                return true;
            }
            catch (Exception ex)
            {
                ShowError("WriteFileWithoutRegionBass: Couldn't create file without region", Path.GetFileName(destFile), ex.Message);
                if (bw != null)
                    bw.Close();
                return false;
            }
            finally
            {
                if (bw != null)
                {
                    bw.Close();
                    try
                    {
                        File.Delete(destFile);
                    }
                    catch (Exception ex)
                    {
                        Utils.LogWrite(LogEventType.Error, string.Format("Couldn't delete after error file without region {0}\r\n\t{1}", Path.GetFileName(destFile), ex.Message));
                    }
                }
                if (handle != 0)
                    Bass.BASS_StreamFree(handle);
            }
        }
    }
}

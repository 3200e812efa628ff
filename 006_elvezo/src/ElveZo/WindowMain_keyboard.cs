/*
 * Routes the main window's keyboard shortcuts to playback, search, editing and file actions.
 * Window_KeyDown splits on the modifier state read from WinForms Control.ModifierKeys, testing
 * Ctrl, then Alt, then Shift, then none, and runs the Shift and unmodified shortcuts only while
 * bFocus is false. OnAccessKeyPressed handles Alt letters for tabs, the main menu and the About
 * screen. Window_KeyUp handles Enter to search, Delete for record and file deletion, plain Delete
 * and Ctrl+T for destructive edits, Ctrl+S to save and Backspace for recent searches. While
 * sFileWithoutRegionName is non-empty an edit is pending, and a second edit is refused until it is
 * saved or cancelled.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using ElveZo;
using ElveZo.Configuration;
using System.Windows.Markup;
using Keys = System.Windows.Forms.Keys;
using Screen = System.Windows.Forms.Screen;
using DataGridRow = Microsoft.Windows.Controls.DataGridRow;


namespace ElveZo
{

    public partial class WindowMain : Window, IComponentConnector
    {

        /// <summary>
        /// Handles shortcuts on key-down. Ctrl is tested first, so Ctrl+Shift combinations enter
        /// the Ctrl branch and test Shift inside their own case. Ctrl+S, Ctrl+Delete and
        /// Ctrl+Backspace are not cases here: they reach the end of the Ctrl branch and are acted
        /// on in Window_KeyUp, which is a separate event and still fires.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {

            // Modifier state comes from the static Control.ModifierKeys, which reads the keyboard
            // as it is now rather than a value carried in the event args.
            if ((System.Windows.Forms.Control.ModifierKeys & Keys.Control) == Keys.Control)
            {

                switch (e.Key)
                {

                    case Key.F1:

                        // The monitor is chosen from the window's centre point, so a window
                        // spanning two screens docks or centres on the screen holding its centre.
                        // The working area excludes the taskbar.
                        Rectangle workingRect = Screen.GetWorkingArea(new System.Drawing.Point((int)this.self.Left + (int)(this.self.ActualWidth / 2),
                                (int)this.self.Top + (int)(this.self.ActualHeight / 2)));

                        int workingHeight = workingRect.Height;
                        int workingWidth = workingRect.Width;
                        int workingLeft = workingRect.Location.X;
                        int workingTop = workingRect.Location.Y;

                        // Full working-area width of the current monitor is the marker for the
                        // docked state.
                        if (this.self.Width == workingWidth)
                        {
                            // Leaving the docked state sets Width and Height to 0 around the
                            // centring lines, and the centre is computed from ActualWidth and
                            // ActualHeight as they stand when these lines run.
                            this.self.Width = 0;
                            self.Left = workingLeft + (workingWidth - self.ActualWidth) / 2;
                            // The vertical centre is offset by workingTop so the window stays on
                            // the same monitor.
                            self.Top = workingTop + (workingHeight - self.ActualHeight) / 2;
                            self.Height = 0;
                        }
                        else
                        {
                            // Docking example: a working area of 1920x1040 at (0,0) gives Left 0,
                            // Height 520, Top 0 + 1040 - 520 = 520 and Width 1920, which fills the
                            // lower half. For an odd height such as 1041, Height is 520 and Top is
                            // 521, so the bottom edge still meets the working area's bottom.
                            this.self.Left = workingLeft;
                            this.self.Height = workingHeight / 2;
                            // ActualHeight has not yet been updated to the new Height here, so Top
                            // is computed from the new Height instead.
                            this.self.Top = workingTop + workingHeight - this.self.Height;
                            // Width is set last and to exactly workingWidth, which is the value
                            // the docked check above reads on the next Ctrl+F1.
                            this.self.Width = workingWidth;
                        }

                        e.Handled = true;
                        return;

                    // Ctrl+D, F, G and H focus the four search boxes in order and select their
                    // text. The same letters without modifiers do the same further down.
                    case Key.D:
                        Keyboard.Focus(txtBoxSearch1);
                        SelectTextOnFocus();
                        e.Handled = true;
                        return;

                    case Key.F:
                        Keyboard.Focus(txtBoxSearch2);
                        SelectTextOnFocus();
                        e.Handled = true;
                        return;

                    case Key.G:
                        Keyboard.Focus(txtBoxSearch3);
                        SelectTextOnFocus();
                        e.Handled = true;
                        return;

                    case Key.H:
                        Keyboard.Focus(txtBoxSearch4);
                        SelectTextOnFocus();
                        e.Handled = true;
                        return;

                    case Key.I:

                        // Playback is stopped before either import path opens.
                        _SoundPlayer.Stop();

                        if ((System.Windows.Forms.Control.ModifierKeys & Keys.Shift) == Keys.Shift)
                        {

                            if (IsV4)
                            {
                                // The dialog receives dbc and this window, and ShowDialog blocks
                                // until it is closed.
                                WindowImport wWindowImport = new WindowImport(dbc, this);
                                wWindowImport.ShowDialog();
                            }

                        }
                        else
                        {
                            mnuImportFiles_Click(this, null);
                        }

                        e.Handled = true;
                        // Focus returns to the first search box after the dialog or the menu
                        // handler returns.
                        Keyboard.Focus(txtBoxSearch1);

                        return;

                    case Key.L:
                        // These menu handlers are called directly with null arguments, as if their
                        // menu items had been clicked.
                        btnPeekTreeLibraryAdd_Click(null, null);
                        e.Handled = true;
                        return;

                    case Key.M:
                        mnuRemovePlaybackRegion_Clk(null, null);
                        e.Handled = true;
                        return;

                    case Key.N:

                        // Playback is stopped before a new database is created or another is
                        // opened, and focus then goes to the first search box.
                        _SoundPlayer.Stop();
                        CreateDatabase();
                        e.Handled = true;
                        txtBoxSearch1.Focus();

                        return;

                    case Key.O:
                        _SoundPlayer.Stop();
                        OpenDatabase();
                        e.Handled = true;
                        Keyboard.Focus(txtBoxSearch1);
                        return;

                    case Key.W:
                        _SoundPlayer.Stop();
                        SetWaveEditor();
                        e.Handled = true;
                        return;

                    case Key.Q:
                        // quit is called with a null sender and null args.
                        quit(null, null);
                        e.Handled = true;
                        return;

                    case Key.T:
                        // While a selection range is shown, Ctrl+T returns here without setting
                        // Handled and without reaching base.OnKeyDown. The trim itself is carried
                        // out in Window_KeyUp when the key is released.
                        if (selectionRange.Visibility == Visibility.Visible)
                        {
                            return;
                        }
                        // With no range visible, Ctrl+Shift+T calls SetTransferPath, and Ctrl+T
                        // alone only shows the hint about selecting a range with Shift.
                        if ((System.Windows.Forms.Control.ModifierKeys & Keys.Shift) == Keys.Shift)
                        {
                            SetTransferPath();
                        }
                        else
                        {
                            ShowMessageBox(true, "Hold Shift and Select a Yellow Range First\r\n          to Destructively Trim a Region!", false);
                        }                      

                        e.Handled = true;
                        return;


                }//end switch


                // Any Ctrl combination not matched above arrives here, is passed to the base
                // OnKeyDown, and is then marked handled.
                base.OnKeyDown(e);
                e.Handled = true;

            }
            else if ((System.Windows.Forms.Control.ModifierKeys & Keys.Alt) == Keys.Alt)
            {

            }
            else if ((System.Windows.Forms.Control.ModifierKeys & Keys.Shift) == Keys.Shift)
            {

                // bFocus is the text-box-focused flag, as the Delete handling in Window_KeyUp
                // shows. While it is set, Shift letters are left unhandled, so typed capitals are
                // not taken as commands.
                if (!bFocus)
                {

                    switch (e.Key)
                    {

                        // Shift+U is matched but does nothing and leaves the event unhandled.
                        case Key.U:
                            break;

                        case Key.A:
                            // Shift+A, Shift+H and Shift+V each check one of the three record
                            // display menu items.
                            mnuDisplayAllRecords.IsChecked = true;
                            e.Handled = true;
                            break;

                        case Key.H:
                            mnuDisplayHiddenRecords.IsChecked = true;
                            e.Handled = true;
                            break;

                        case Key.S:

                            // Shift+S toggles shuffle. Turning it off also stops the player;
                            // turning it on does not start playback here.
                            if (chkShuffle.IsChecked == true && chkShuffle.IsChecked == true)
                            {
                                chkShuffle.IsChecked = false;
                                _SoundPlayer.Stop();
                            }
                            else
                            {
                                chkShuffle.IsChecked = true;
                            }

                            e.Handled = true;
                            break;

                        case Key.T:

                            // Shift+T switches the thesaurus through ThesaurusDisabled and
                            // ThesaurusEnabled rather than by setting the checkbox directly.
                            if (chkThesaurus.IsChecked == true && chkThesaurus.IsChecked == true)
                            {
                                ThesaurusDisabled();
                            }
                            else
                            {
                                ThesaurusEnabled();
                            }

                            e.Handled = true;
                            break;

                        case Key.V:
                            mnuDisplayVisibleRecords.IsChecked = true;
                            e.Handled = true;
                            break;

                    }//end switch

                }//endif

            }
            else
            {

                // Unmodified keys act as commands only while bFocus is false.
                if (!bFocus)
                {

                    // On the Browser tab with chkIgnoreKeyCommands checked, keys jump within the
                    // grid instead of running commands. The method returns here for every key in
                    // that state and leaves e.Handled unset.
                    if (TabState == (int)SearchResultsTabState.Browser)
                    {
                        if (chkIgnoreKeyCommands.IsChecked == true && chkIgnoreKeyCommands.IsChecked == true)
                        {

                            // Rows are scanned from the top and the first match wins. The match
                            // uses e.Key.ToString(), so pressing B looks for "B", a digit key
                            // yields "D1" and a function key "F5". StartsWith is case-sensitive,
                            // so a row "bell" does not match B.
                            for (int i = 0; i < dgdBrowser.Items.Count; i++)
                            {

                                // ContainerFromIndex returns null for rows that have no generated
                                // container, such as virtualized rows that are off screen. Those
                                // rows are skipped.
                                DataGridRow dgr = (DataGridRow)dgdBrowser.ItemContainerGenerator.ContainerFromIndex(i);

                                if (dgr == null)
                                    continue;

                                // Only the first column's cell is compared, and only when it is
                                // rendered as a TextBlock.
                                TextBlock tb = dgdBrowser.Columns[0].GetCellContent(dgr) as TextBlock;

                                if (tb != null && tb.Text.StartsWith(e.Key.ToString()))
                                {

                                    object obj = dgdBrowser.Items[i];
                                    dgdBrowser.SelectedItem = obj;
                                    dgdBrowser.ScrollIntoView(obj);
                                    // Focus moves from the matched row's container to the next
                                    // element, and the loop stops after one match.
                                    dgr.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                                    break;

                                }

                            }//endfor

                            return;

                        }
                    }


                    // sr is read by the Escape case below and is null when GetFileInfo finds no
                    // row.
                    SelectedRow sr = GetFileInfo();

                    long samplerate = sr != null ? sr.samplerate : 0;

                    switch (e.Key)
                    {

                        case Key.A:
                            // A unzooms the waveform fully; Z unzooms it by one level.
                            UnZoomWaveformFull();
                            e.Handled = true;
                            break;

                        // Keys listed with only a break are recognised but do nothing and leave
                        // the event unhandled.
                        case Key.B:
                            break;

                        case Key.C:

                            if (TabState == (int)SearchResultsTabState.Browser)
                            {
                                if (chkIgnoreKeyCommands.IsChecked == true && chkIgnoreKeyCommands.IsChecked == true)
                                {
                                    return;
                                }
                            }

                            CopyFile();
                            e.Handled = true;
                            break;

                        case Key.D:
                            Keyboard.Focus(txtBoxSearch1);
                            SelectTextOnFocus();
                            e.Handled = true;
                            break;

                        case Key.E:

                            // E toggles the expLeft expander only when IsPro is set. Otherwise the
                            // method returns and the key stays unhandled.
                            if (!IsPro)
                                return;

                            if (!expLeft.IsExpanded)
                            {
                                expLeft.IsExpanded = true;
                            }
                            else
                            {
                                expLeft.IsExpanded = false;
                            }
                            e.Handled = true;

                            break;

                        case Key.F:
                            Keyboard.Focus(txtBoxSearch2);
                            SelectTextOnFocus();
                            e.Handled = true;
                            break;

                        case Key.G:
                            Keyboard.Focus(txtBoxSearch3);
                            SelectTextOnFocus();
                            e.Handled = true;
                            break;

                        case Key.H:
                            Keyboard.Focus(txtBoxSearch4);
                            SelectTextOnFocus();
                            e.Handled = true;
                            break;

                        case Key.I:
                            break;

                        case Key.J:
                            break;

                        case Key.K:
                            break;

                        case Key.L:
                            // L loops playback and M marks a playback region. Ctrl+M, in the Ctrl
                            // branch, removes the region.
                            LoopPlayback();
                            e.Handled = true;
                            break;

                        case Key.M:
                            MarkPlaybackRegion();
                            e.Handled = true;
                            break;

                        case Key.N:
                            break;

                        case Key.O:
                            // O opens the folder that contains the selected file.
                            OpenContainingFolder();
                            e.Handled = true;
                            break;

                        case Key.P:
                            break;

                        case Key.Q:

                            // Q flips chkDirection. False becomes true, while true or null becomes
                            // false, because null does not equal false.
                            if (chkDirection.IsChecked == false && chkDirection.IsChecked == false)
                            {
                                chkDirection.IsChecked = true;
                            }
                            else
                            {
                                chkDirection.IsChecked = false;
                            }

                            e.Handled = true;

                            break;

                        case Key.R:
                            // R opens the inject window.
                            ShowInjectWindow();
                            e.Handled = true;
                            break;

                        case Key.S:
                            // XfertoPTBinOnly is cleared before SpotToTrack, so S always runs that
                            // transfer with the flag false, whatever an earlier action left in it.
                            XfertoPTBinOnly = false;
                            SpotToTrack();
                            e.Handled = true;
                            break;

                        case Key.T:
                            // T adds to the taglist, W opens the wave editor and X transfers to
                            // the pool.
                            AddToTaglist();
                            e.Handled = true;
                            break;

                        case Key.U:
                            break;

                        case Key.V:
                            break;

                        case Key.W:
                            OpenInWaveEditor();
                            e.Handled = true;
                            break;

                        case Key.X:
                            XferToPool();
                            e.Handled = true;
                            break;

                        case Key.Y:
                            break;

                        case Key.Z:
                            UnZoomWaveOneLevel();
                            e.Handled = true;
                            break;

                        // Number pad keys 0 to 9 set pitch steps through SetPitch. The sign comes
                        // from bPitch, which Subtract and Add set below.
                        case Key.NumPad0:
                            SetPitch(0);
                            e.Handled = true;
                            break;

                        case Key.NumPad1:
                            SetPitch(1);
                            e.Handled = true;
                            break;

                        case Key.NumPad2:
                            SetPitch(2);
                            e.Handled = true;
                            break;

                        case Key.NumPad3:
                            SetPitch(3);
                            e.Handled = true;
                            break;

                        case Key.NumPad4:
                            SetPitch(4);
                            e.Handled = true;
                            break;

                        case Key.NumPad5:
                            SetPitch(5);
                            e.Handled = true;
                            break;

                        case Key.NumPad6:
                            SetPitch(6);
                            e.Handled = true;
                            break;

                        case Key.NumPad7:
                            SetPitch(7);
                            e.Handled = true;
                            break;

                        case Key.NumPad8:
                            SetPitch(8);
                            e.Handled = true;
                            break;

                        case Key.NumPad9:
                            SetPitch(9);
                            e.Handled = true;
                            break;

                        case Key.LWin:
                            break;

                        case Key.RWin:
                            break;

                        case Key.Apps:
                            break;

                        case Key.Sleep:
                            break;

                        case Key.Multiply:
                            break;

                        case Key.Separator:
                            break;

                        case Key.Decimal:
                            break;

                        case Key.Divide:
                            break;

                        case Key.F1:
                            // F1 turns shuffle mode on through ShuffleMode(true). F5 and F12 both
                            // redraw the waveform.
                            ShuffleMode(true);
                            e.Handled = true;
                            break;

                        case Key.F2:
                            break;

                        case Key.F3:
                            break;

                        case Key.F4:
                            break;

                        case Key.F5:
                            RedrawWaveform();
                            e.Handled = true;
                            break;

                        case Key.F6:
                            break;

                        case Key.F7:
                            break;

                        case Key.F8:
                            break;

                        case Key.F9:
                            break;

                        case Key.F10:
                            break;

                        case Key.F11:
                            break;

                        case Key.F12:
                            RedrawWaveform();
                            e.Handled = true;
                            break;

                        case Key.Subtract: // negative pitch
                            // Subtract only sets bPitch and shows a message. The slider does not
                            // move until a number pad key calls SetPitch.
                            lblInfo.Content = "Pitch Set Negative!!";
                            InfoAnimation_BeginStoryboard.Storyboard.Begin();
                            bPitch = true;
                            e.Handled = true;
                            break;

                        case Key.Add: // positive pitch
                            lblInfo.Content = "Pitch Set Positive!!";
                            InfoAnimation_BeginStoryboard.Storyboard.Begin();
                            bPitch = false;
                            e.Handled = true;
                            break;

                        case Key.Escape:

                            // On Escape, a pending edited file is dropped by re-running the row
                            // change for the current row, as selecting a file does; the Delete
                            // message names that as the way to cancel. If shuffle is on, it is
                            // then switched off, playback stops, continue is cleared, and the
                            // marker and Minto panel are hidden.
                            if (sFileWithoutRegionName.Length > 0)
                            {
                                dgdGlobalRowChanged(sr);
                            }

                            if (chkShuffle.IsChecked == true && chkShuffle.IsChecked == true)
                            {
                                chkShuffle.IsChecked = false;
                                lblMarker.Visibility = Visibility.Hidden;
                                _SoundPlayer.Stop();
                                lblInfo.Content = "Minto Mode Disabled!!";
                                chkContinue.IsChecked = false;
                                InfoAnimation_BeginStoryboard.Storyboard.Begin();
                                HideMinto_BeginStoryboard1.Storyboard.Begin();
                            }

                            e.Handled = true;
                            break;

                        case Key.Oem2:   // Slash

                            // Plays a random entry through the random-play button handler.
                            btnPlayRandom_Clk(this, null);
                            e.Handled = true;

                            break;

                    }//end switch

                }//endif

            }//endif

        }//end method



        /// <summary>
        /// Sets sliderPitch to the current file's sample rate, moved by value twelfths of that
        /// rate: upward when bPitch is false and downward when it is true. At 48000 Hz a step is
        /// 4000, so value 3 gives 60000 or 36000. At 44100 Hz integer division gives a step of
        /// 3675, so value 2 gives 51450. Value 0 leaves the rate unchanged and shows "Pitch Reset"
        /// instead of a signed label. The row from GetFileInfo is read directly, so a file must be
        /// selected.
        /// </summary>
        private void SetPitch(int value)
        {

            SelectedRow sr = GetFileInfo();

            long samplerate = sr.samplerate;

            if (!bPitch)
            {
                sliderPitch.Value = samplerate + ((samplerate / 12) * value);
                lblInfo.Content = "Pitch +" + value.ToString();
            }
            else
            {
                sliderPitch.Value = samplerate - ((samplerate / 12) * value);
                lblInfo.Content = "Pitch -" + value.ToString();
            }

            if (value == 0)
                lblInfo.Content = "Pitch Reset";

            InfoAnimation_BeginStoryboard.Storyboard.Begin();

        }
        /// <summary>
        /// Handles Alt access keys not claimed elsewhere. Events already handled or scoped are
        /// skipped, as are targets other than none or this.label. Keys are uppercased, so lower and
        /// upper case letters match alike. B, O, T and R stop playback, check the tab's toggle and
        /// move focus to the next element. A stops playback and shows the About storyboard, M shows
        /// the main menu, F shows folder contents, and C and V are consumed with no action.
        /// </summary>
        private void OnAccessKeyPressed(object sender, AccessKeyPressedEventArgs e)
        {

            if (e.Handled || e.Scope != null)
                return;

            if (e.Target == null || e.Target == this.label)
            {

                if (e.Key == null)
                    return;

                if ((Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt)
                {

                    switch (e.Key.ToUpper())
                    {
                        case "A":
                            _SoundPlayer.Stop();
                            ShowAboutScreen_BeginStoryboard.Storyboard.Begin();
                            TraversalRequest request = new TraversalRequest(FocusNavigationDirection.Next);
                            this.MoveFocus(request);
                            e.Handled = true;
                            break;
                        case "B":
                            _SoundPlayer.Stop();
                            tabBrowser.IsChecked = true;
                            TraversalRequest request1 = new TraversalRequest(FocusNavigationDirection.Next);
                            this.MoveFocus(request1);
                            e.Handled = true;
                            break;
                        case "C":
                            e.Handled = true;
                            break;
                        case "F":
                            ShowFolderContents();
                            e.Handled = true;
                            break;
                        case "M":
                            ShowMainMenu_BeginStoryboard.Storyboard.Begin();
                            e.Handled = true;
                            break;
                        case "O":
                            _SoundPlayer.Stop();
                            tabOptions.IsChecked = true;
                            TraversalRequest request2 = new TraversalRequest(FocusNavigationDirection.Next);
                            this.MoveFocus(request2);
                            e.Handled = true;
                            break;
                        case "T":
                            _SoundPlayer.Stop();
                            tabTaglist.IsChecked = true;
                            TraversalRequest request3 = new TraversalRequest(FocusNavigationDirection.Next);
                            this.MoveFocus(request3);
                            e.Handled = true;
                            break;
                        case "R":
                            _SoundPlayer.Stop();
                            tabResults.IsChecked = true;
                            TraversalRequest request4 = new TraversalRequest(FocusNavigationDirection.Next);
                            this.MoveFocus(request4);
                            e.Handled = true;
                            break;
                        case "V":
                            e.Handled = true;
                            break;

                    }

                    // Clearing Target on handled keys keeps the access key from also reaching the
                    // element it is bound to. Unhandled letters keep their target.
                    e.Target = e.Handled ? null : e.Target;

                }

            }

            return;

        }

        /// <summary>
        /// Selects the first result row, moves focus on from its container, scrolls it into view
        /// and sets bFirstIndex. Any exception is discarded. If the row has no generated container,
        /// dgrow is null and MoveFocus throws; the selection is then kept, but the scroll and
        /// bFirstIndex are skipped. An empty grid changes nothing.
        /// </summary>
        private void SelectFirstIndex()
        {

            try
            {

                if (dataGridResults.Items.Count > 0)
                {
                    dataGridResults.SelectedItem = dataGridResults.Items[0];
                    DataGridRow dgrow = (DataGridRow)dataGridResults.ItemContainerGenerator.ContainerFromItem(dataGridResults.Items[0]);
                    dgrow.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                    dataGridResults.ScrollIntoView(dataGridResults.Items[0]);
                    bFirstIndex = true;
                }

            }
            catch
            {

            }

        }
        /// <summary>
        /// Runs the key-up actions. Each block returns once it acts, so the checks run in this
        /// order: Enter, Delete, Ctrl+T, Ctrl+S, then Backspace. Modifiers are read from
        /// Control.ModifierKeys at release time, so they must still be held when the key comes up.
        /// </summary>
        private void Window_KeyUp(object sender, KeyEventArgs e)
        {

            if (e.Key == Key.Return || e.Key == Key.Return)
            {

                // Enter runs a search when a text box has focus or Ctrl is held, but only on the
                // Results tab. Elsewhere it falls through to the checks below, none of which match
                // Return.
                if (bFocus || (System.Windows.Forms.Control.ModifierKeys & Keys.Control) == Keys.Control)
                {

                    if (TabState == (int)SearchResultsTabState.Results)
                    {
                        // After the results are filled, the extra search boxes are shown again,
                        // the suggestion list is collapsed and WF2 is cleared.
                        FillResults(true, 0);
                        txtBoxSearch2.Visibility = Visibility.Visible;
                        txtBoxSearch3.Visibility = Visibility.Visible;
                        txtBoxSearch4.Visibility = Visibility.Visible;
                        cboSearch4.Visibility = Visibility.Visible;
                        this.lbSuggestion.Visibility = Visibility.Collapsed;
                        this.WF2 = null;
                        e.Handled = true;
                        return;
                    }

                }

            }

            if (e.Key == Key.Delete)
            {

                if (bFocus)      //Don't Allow while textbox is focused.
                {
                    return;
                }

                // Ctrl+Shift+Delete deletes files from disk for the current tab, Ctrl+Delete
                // removes database or taglist records, and Ctrl+Alt+Delete does nothing. Each
                // returns without reaching the plain Delete edit.
                if ((System.Windows.Forms.Control.ModifierKeys & Keys.Control) == Keys.Control)
                {

                    if ((System.Windows.Forms.Control.ModifierKeys & Keys.Shift) == Keys.Shift)
                    {

                        switch (TabState)
                        {

                            case (int)SearchResultsTabState.Results:
                                e.Handled = true;
                                mnu_DeleteFile_Click(null, e);
                                break;

                            case (int)SearchResultsTabState.Taglist:
                                e.Handled = true;
                                mnuTaglistDeleleteFileFromDiskSilent_Click(null, e);
                                break;

                            case (int)SearchResultsTabState.Browser:
                                e.Handled = true;

                                // After DeleteFiles, dgdBrowser's ItemsSource is bound afresh to
                                // treeBrowser.SelectedItem.Files, so the grid reloads the list
                                // from the tree's selected item.
                                DeleteFiles();

                                Binding bnds = new Binding("SelectedItem.Files");
                                bnds.Source = treeBrowser;

                                this.dgdBrowser.SetBinding(ItemsControl.ItemsSourceProperty, bnds);
                                break;
                        }


                        return;

                    }
                    else
                    {

                        // Ctrl+Delete on the Browser or Options tab matches no case and does
                        // nothing.
                        if ((System.Windows.Forms.Control.ModifierKeys & Keys.Alt) != Keys.Alt)
                        {

                            switch (TabState)
                            {
                                case (int)SearchResultsTabState.Results:
                                    e.Handled = true;
                                    mnu_DeleteRecord_Click(null, e);
                                    break;
                                case (int)SearchResultsTabState.Taglist:
                                    e.Handled = true;
                                    mnuTagListDeleteFileFromDisk_Click(null, e);
                                    break;
                            }

                        }

                    }

                    return;

                }
                else
                {

                    // Plain Delete removes the selected range from the file. A pending edit blocks
                    // it first; then, with no visible range, only the tab's shortcut hint is
                    // shown.
                    if ((sFileWithoutRegionName.Length) > 0)
                    {
                        ShowMessageBox(true, "File must be saved before a 2nd edit can be made.\r\nUse (Ctrl+S) to Save or select another file to Cancel", false);
                        e.Handled = true;
                        return;
                    }



                    if (selectionRange.Visibility != Visibility.Visible)
                    {

                        switch (TabState)
                        {
                            case (int)SearchResultsTabState.Results:
                                ShowMessageBox(true, "            Use (Ctrl+DEL) to Delete Records...\r\n or Use (Ctrl+SHIFT+DEL) to Delete Files Permanently!!\r\nTo Delete a range, hold Shift while selecting the Waveform", false);
                                e.Handled = true;
                                break;
                            case (int)SearchResultsTabState.Taglist:
                                ShowMessageBox(true, "            Use (Ctrl+DEL) to Delete Taglist Records...\r\n or Use (Ctrl+SHIFT+DEL) to Delete Files Permanently!!", false);
                                e.Handled = true;
                                break;
                            case (int)SearchResultsTabState.Browser:
                                ShowMessageBox(true, "            Use (Ctrl+SHIFT+DEL) to Delete Files Permanently!!", false);
                                e.Handled = true;
                                break;

                        }

                        return;

                    }

                    // Each tab listed reads the same GetFileInfo row. A TabState outside these
                    // four leaves row null, and the edit ends there.
                    SelectedRow row = null;

                    switch (TabState)
                    {

                        case (int)SearchResultsTabState.Results:
                            row = GetFileInfo();
                            e.Handled = true;
                            break;

                        case (int)SearchResultsTabState.Taglist:
                            row = GetFileInfo();
                            e.Handled = true;
                            break;

                        case (int)SearchResultsTabState.Browser:
                            row = GetFileInfo();
                            e.Handled = true;
                            break;

                        case (int)SearchResultsTabState.Options:
                            row = GetFileInfo();
                            e.Handled = true;
                            break;

                    }


                    if (row == null)
                        return;

                    if (_SoundPlayer._IsSplitStereo == false)
                    {

                        // While importing, editing is refused unless the database name contains
                        // "(S)", which the message calls a server database.
                        if (_SoundPlayer.ImportingStarted() && !settings.strDatabase.Contains("(S)"))
                        {
                            ShowMessageBox(true, "  Destructive Editing NOT Allowed while Importing!\r\n  Unless you are using a Server Database!!", false);
                            return;
                        }

                        string strExt = System.IO.Path.GetExtension(row.sFullPath);

                        // Only .wav and .bwf are edited without asking, compared in lower case.
                        // Any other extension, including none, needs ShowQuestion to return 6, the
                        // Win32 IDYES code. Any other answer ends the edit.
                        if (strExt.ToLower().CompareTo(".wav") != 0 && strExt.ToLower().CompareTo(".bwf") != 0 && ShowQuestion("Non-WAVE files have to be Converted and Replaced!!\r\nIt will also be replaced in the Database if done from the Results page.", "Press Yes to Save or No to exit.\r\n\r\nWarning: This action can NOT be undone!!!") != 6)
                        {
                            e.Handled = true;
                            return;
                        }

                        // The returned path becomes the pending edit. An empty string ends the
                        // edit before any player or display state changes.
                        sFileWithoutRegionName = CreateFileWithoutRegion(row, _rangeStart, _rangeEnd);

                        if (sFileWithoutRegionName.Length == 0)
                        {
                            return;
                        }

                        // pos is a BASS byte position taken from _rangeStart. In a file with the
                        // range removed, for example bytes 100000 to 300000, position 100000 is
                        // where the audio that followed the range now begins.
                        pos = _rangeStart;
                        // The autoplay setting is saved, cleared while the edited file is loaded,
                        // and restored after the waveform is drawn.
                        bAutoPlayBeforeFileWithoutRegionName = chkAutoPlay.IsChecked == true;
                        // sr1 carries only the folder, file name and description of the edited
                        // file, and these are what WaveformCreate is given.
                        SelectedRow sr1 = new SelectedRow();
                        sr1.sFolder = System.IO.Path.GetDirectoryName(sFileWithoutRegionName);
                        sr1.sSourceFilename = System.IO.Path.GetFileName(sFileWithoutRegionName);
                        sr1.sDescription = row.sDescription;

                        // The player is reinitialised, and the old stream is stopped and freed
                        // before the new file plays. The zoom history and range overlays are reset
                        // because they describe the old file.
                        _SoundPlayer.InitBASS();
                        chkAutoPlay.IsChecked = false;
                        chkContinue.IsChecked = false;
                        _SoundPlayer.Stop();
                        _SoundPlayer.VSTInit = false;
                        Un4seen.Bass.Bass.BASS_StreamFree(_SoundPlayer.Stream);
                        Un4seen.Bass.Bass.BASS_ChannelStop(_SoundPlayer.Stream);

                        zoomList.Clear();
                        _zoomStart = _zoomEnd = -1;

                        selectionRange.Visibility = System.Windows.Visibility.Collapsed;
                        selectionZoom.Visibility = System.Windows.Visibility.Collapsed;

                        grdMediaEdited.Visibility = System.Windows.Visibility.Visible;
                        mrkOutYellow.Visibility = Visibility.Hidden;
                        mrkInYellow.Visibility = Visibility.Hidden;

                        lblMarker.Content = "Press Ctrl+S to Save the File";
                        lblMarker.Visibility = Visibility.Visible;

                        // The edited file is played only to create its stream. Its length goes
                        // into len, the mixer position is set to pos, and StopSoft then halts it.
                        _SoundPlayer.Play(sFileWithoutRegionName);

                        len = Un4seen.Bass.Bass.BASS_ChannelGetLength(_SoundPlayer.Stream);
                        Un4seen.Bass.AddOn.Mix.BassMix.BASS_Mixer_ChannelSetPosition(_SoundPlayer.Stream, pos);
                        _SoundPlayer.StopSoft();

                        // The waveform is rebuilt from sr1, so it shows the edited file, and the
                        // play head is redrawn.
                        WaveformCreate(sr1);
                        DrawPlayHead();

                        chkAutoPlay.IsChecked = bAutoPlayBeforeFileWithoutRegionName;

                        mrkStart.Visibility = Visibility.Hidden;
                        mrkEnd.Visibility = Visibility.Hidden;
                    }
                    else
                    {
                        // Split stereo files cannot be edited. Only a message is shown, and
                        // e.Handled is still set below.
                        ShowMessageBox(true, "\r\n  Editing is NOT Allowed for Split Stereo Files!", false);
                    }

                    e.Handled = true;

                    return;

                }//endif

            }// delete

            // Ctrl+T keeps only the selected range. The tab switch sets e.Handled before the range
            // check, so releasing Ctrl+T with no visible range is still marked handled and does
            // nothing. This path has no import check and no file type question.
            if (e.Key == Key.T && (System.Windows.Forms.Control.ModifierKeys & Keys.Control) == Keys.Control)
            {

                SelectedRow row = null;

                switch (TabState)
                {

                    case (int)SearchResultsTabState.Results:
                        row = GetFileInfo();
                        e.Handled = true;
                        break;

                    case (int)SearchResultsTabState.Taglist:
                        row = GetFileInfo();
                        e.Handled = true;
                        break;

                    case (int)SearchResultsTabState.Browser:
                        row = GetFileInfo();
                        e.Handled = true;
                        break;

                    case (int)SearchResultsTabState.Options:
                        row = GetFileInfo();
                        e.Handled = true;
                        break;

                }

                if (selectionRange.Visibility != Visibility.Visible)
                {
                    return;
                }

                if (row == null)
                {
                    return;
                }

                if (_SoundPlayer._IsSplitStereo == false)
                {

                    if ((sFileWithoutRegionName.Length) > 0)
                    {
                        ShowMessageBox(true, "File must be saved before a 2nd edit can be made.\r\nUse (Ctrl+S) to Save or select another file to Cancel", false);
                        e.Handled = true;
                        return;
                    }

                    // The result is stored in the same sFileWithoutRegionName field. A trimmed
                    // file therefore also stays pending until Ctrl+S and blocks further edits.
                    sFileWithoutRegionName = CreateFileFromRegion(row, _rangeStart, _rangeEnd);

                    if (sFileWithoutRegionName.Length == 0)
                    {
                        return;
                    }

                    pos = _rangeStart;
                    bAutoPlayBeforeFileWithoutRegionName = chkAutoPlay.IsChecked == true;
                    SelectedRow sr1 = new SelectedRow();
                    sr1.sFolder = System.IO.Path.GetDirectoryName(sFileWithoutRegionName);
                    sr1.sSourceFilename = System.IO.Path.GetFileName(sFileWithoutRegionName);
                    sr1.sDescription = row.sDescription;

                    // The trimmed file is loaded in the same order as in the Delete path: reset
                    // the player, clear zoom and overlays, play to get the stream and length, seek
                    // to pos and soft-stop, then redraw. The start and end markers are left as
                    // they were.
                    _SoundPlayer.InitBASS();
                    chkAutoPlay.IsChecked = false;
                    chkContinue.IsChecked = false;
                    _SoundPlayer.Stop();
                    Un4seen.Bass.Bass.BASS_StreamFree(_SoundPlayer.Stream);
                    Un4seen.Bass.Bass.BASS_ChannelStop(_SoundPlayer.Stream);

                    zoomList.Clear();
                    _zoomStart = _zoomEnd = -1;

                    selectionRange.Visibility = System.Windows.Visibility.Collapsed;
                    selectionZoom.Visibility = System.Windows.Visibility.Collapsed;

                    grdMediaEdited.Visibility = System.Windows.Visibility.Visible;
                    mrkOutYellow.Visibility = Visibility.Hidden;
                    mrkInYellow.Visibility = Visibility.Hidden;

                    lblMarker.Content = "Press Ctrl+S to Save the File";
                    lblMarker.Visibility = Visibility.Visible;

                    _SoundPlayer.Play(sFileWithoutRegionName);

                    len = Un4seen.Bass.Bass.BASS_ChannelGetLength(_SoundPlayer.Stream);
                    Un4seen.Bass.AddOn.Mix.BassMix.BASS_Mixer_ChannelSetPosition(_SoundPlayer.Stream, pos);

                    _SoundPlayer.StopSoft();

                    WaveformCreate(sr1);
                    DrawPlayHead();

                    chkAutoPlay.IsChecked = bAutoPlayBeforeFileWithoutRegionName;
                }
                else
                {
                    ShowMessageBox(true, "\r\n  Trimming is NOT Allowed for Split Stereo Files!", false);
                }

                e.Handled = true;

                return;

            }// trim range

            // Ctrl+S saves the pending edited file through the save menu handler, on release
            // rather than on press.
            if (e.Key == Key.S && (System.Windows.Forms.Control.ModifierKeys & Keys.Control) == Keys.Control)
            {
                mnuSaveEditedFile_Clk(this, e);
                e.Handled = true;
                return;
            }


            // Backspace without Ctrl moves through recent searches with true, and Ctrl+Backspace
            // with false. Both act only while no text box has focus, and in either case the key-up
            // is marked handled.
            if (e.Key == Key.Back && (System.Windows.Forms.Control.ModifierKeys & Keys.Control) != Keys.Control)
            {
                if (!bFocus)
                {
                    moveRecentSearch(true);
                }

                e.Handled = true;
                return;
            }

            if (e.Key == Key.Back && (System.Windows.Forms.Control.ModifierKeys & Keys.Control) == Keys.Control)
            {
                if (!bFocus)
                {
                    moveRecentSearch(false);
                }

                e.Handled = true;
            }

        }


    }//end class

}//end namespace

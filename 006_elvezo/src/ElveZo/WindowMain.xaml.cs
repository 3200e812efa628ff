/*
 * Glue code for the main window: it steps through stored recent searches, keeps option controls
 * and their labels in step, listens for drive and inter-process messages through a window hook,
 * tracks mounted volumes, saves state and releases the audio library on close, and rebuilds and
 * refills the results grid. Recent-search stepping keeps a shared position in settings and writes
 * the chosen entry back into the four field/value search boxes. FillResults is the main search
 * path: it cleans the search terms, fills the table from the SQLite or the other backend, runs the
 * one-time firstsearch setup, puts back the user's sort and selects the first row. Closing copies
 * control values into settings and saves them before the audio library is freed and the hook is
 * removed.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Windows;
using System.Linq;
using System.Data.SQLite;
using System.ComponentModel;
using System.Windows.Forms;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Runtime.InteropServices;
using System.Text;
using System.Data;
using Un4seen.Bass.AddOn.Vst;
using System.Security.Cryptography;
using System.Collections; // for ArrayList
using System.Globalization; // for CultureInfo
using System.Collections.Generic;
using System.Collections.ObjectModel; // for ObservableCollection<>
using Microsoft.Windows;
using Microsoft.Windows.Controls;
using System.Windows.Data; //CollectionViewSource
using UltraID3Lib;
using ElveZo.Configuration;
using ElveZo.Configuration.Windows.WinForms;


namespace ElveZo
{
    /// <summary>
    /// WindowMain : A Window that interacts with the user
    /// </summary>
    public partial class WindowMain : Window
    {
        #region Recent Searches
        /// <summary>
        /// Moves the recent-search position one step back or forward, clamps it to the list and
        /// loads that entry into the search boxes. Example with 3 entries and no current position
        /// (-1): the index starts at 3, so Back gives 2, the newest end of the list, and Forward
        /// gives 4, which is clamped to 2. With 0 entries the index ends at -1 and nothing is
        /// loaded.
        /// </summary>
        private void moveRecentSearch( bool bBack )
        {
            // A negative index means no entry is selected yet, so counting starts just past the
            // last entry.
            if (settings.RecentSearchIndex < 0)
            {
                settings.RecentSearchIndex = settings.RecentSearches.Count;
            }

            if (bBack)
            {
                settings.RecentSearchIndex--;
            }
            else
            {
                settings.RecentSearchIndex++;
            }

            if (settings.RecentSearchIndex < 0 )
            {
                settings.RecentSearchIndex = 0;
            }

            // Clamping to Count - 1 sets the index to -1 when the list is empty, and the check
            // below then skips the load.
            if ( settings.RecentSearchIndex > settings.RecentSearches.Count - 1 )
            {
                settings.RecentSearchIndex = settings.RecentSearches.Count - 1;
            }

            int i = settings.RecentSearchIndex;
            if ( i > -1 )
            {
                int j = 0;
                string sKey = "";
                // Finds the key at the given position by counting through the order in which the
                // Keys collection enumerates.
                foreach( string key in settings.RecentSearches.Keys )
                {
                    if ( j == settings.RecentSearchIndex )
                    {
                        sKey = key;
                        break;
                    }
                    j++;
                }
                if ( sKey.Length > 0 )
                {
                    storedSearchTermItem item = settings.RecentSearches[sKey];
                    string Fields = item.Fields;
                    string Values = item.Values;
                    // Fields and Values are tab-separated, and each must hold at least four parts,
                    // one per search box, since indexes 0 to 3 are read without checks.
                    string[] sPath = Fields.Split('\t');
                    string[] sValues = Values.Split('\t');

                    cboSearch1.Text = sPath[0].ToString();
                    cboSearch2.Text = sPath[1].ToString();
                    cboSearch3.Text = sPath[2].ToString();
                    cboSearch4.Text = sPath[3].ToString();

                    txtBoxSearch1.Text = sValues[0].ToString();
                    txtBoxSearch2.Text = sValues[1].ToString();
                    txtBoxSearch3.Text = sValues[2].ToString();
                    txtBoxSearch4.Text = sValues[3].ToString();
                    }
            }
        }
        #endregion

        #region Options Page Controls
        private void chkHeadTail_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, and the cast assumes the box is never in the
            // indeterminate state.
            if ( (bool) chkHeadTail.IsChecked)
            {
                lblHeadTail.Visibility = Visibility.Visible;
                sldHeadTail.IsEnabled = true;
            }
            else
            {
                lblHeadTail.Visibility = Visibility.Hidden;
                sldHeadTail.IsEnabled = false;
            }
        }

        private void chkGaps_Click(object sender, RoutedEventArgs e)
        {
            if ((bool)chkGaps.IsChecked)
            {
                lblGaps.Visibility = Visibility.Visible;
                sldGaps.IsEnabled = true;
            }
            else
            {
                lblGaps.Visibility = Visibility.Hidden;
                sldGaps.IsEnabled = false;
            }
        }

        /// <summary>
        /// Toss-to-mono and crash-to-mono exclude each other: checking one clears the other.
        /// chkCrashToMono_Click does the reverse.
        /// </summary>
        private void chkTossToMono_Click(object sender, RoutedEventArgs e)
        {
            if ( (bool) chkTossToMono.IsChecked )
            {
                chkCrashToMono.IsChecked = false;
            }
        }

        /// <summary>
        /// Stripping metadata resets the swap choice to its first entry.
        /// </summary>
        private void chkStripMetaData_Click(object sender, RoutedEventArgs e)
        {
            if ((bool)chkStripMetaData.IsChecked)
            {
                cmbSwap.SelectedIndex = 0;
            }
        }

        private void chkCrashToMono_Click(object sender, RoutedEventArgs e)
        {
            if ((bool)chkCrashToMono.IsChecked)
            {
                chkTossToMono.IsChecked = false;
            }
        }

        private void chkNormalizeVolume_Click(object sender, RoutedEventArgs e)
        {
        }

        private void sldGaps_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // ValueChanged can fire while the XAML is still loading, before the named fields are
            // set, so both are checked for null.
            if (sldGaps != null && lblGaps != null)
            {
                // Convert.ToInt32 rounds to the nearest whole number, with halves going to the
                // even one (-12.5 gives -12). The label then reads "-12 db", while the slider
                // value -91 is shown as "Inf".
                string temp = Convert.ToInt32(sldGaps.Value).ToString();
                if (sldGaps.Value == -91)
                {
                    lblGaps.Content = "Inf";
                }
                else
                {
                    lblGaps.Content = temp + " db";
                }
            }
        }

        private void sldHeadTail_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (sldHeadTail != null && lblHeadTail != null)
            {
                string temp = Convert.ToInt32(sldHeadTail.Value).ToString();

                if (sldHeadTail.Value == -91)
                {
                    lblHeadTail.Content = "Inf";
                }
                else
                {
                    lblHeadTail.Content = temp + " db";
                }
            }
        }

        private void cmbOutputPath_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedItem is null when the list is cleared or nothing is chosen, and the stored
            // output path is then left unchanged.
            if (cmbOutputPath.SelectedItem == null)
            {
                return;
            }

            // The selected folder becomes the output path in settings, and the tooltip shows it in
            // full in case the box cuts it off.
            settings.strOutputPath = cmbOutputPath.SelectedItem.ToString();
            cmbOutputPath.ToolTip =  settings.strOutputPath;
        } 

        private void chkOverWriteFiles_Click(object sender, RoutedEventArgs e)
        {
            // The use-source-folder option is hidden while overwrite is on and shown again when
            // overwrite is off.
            if ((bool)chkOverWriteFiles.IsChecked)
            {
                chkUseSourceFolder.Visibility = Visibility.Hidden;
            }
            else
            {
                chkUseSourceFolder.Visibility = Visibility.Visible;
            }
        }


        private void chkUseSourceFolder_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Clears the three edit boxes, restores default settings and pushes them back into the
        /// controls. The defaults must be set before SetProgramControls so that the controls show
        /// the new values.
        /// </summary>
        private void btnReset_Click(object sender, RoutedEventArgs e)
        {
            // SelectAll then Cut empties each box. Any text it held is left on the clipboard.
            edtReplace.SelectAll();
            edtReplace.Cut();
            edtWith.SelectAll();
            edtWith.Cut();
            edtAddDescription.SelectAll();
            edtAddDescription.Cut();

            settings.SetDefaultsValues(false);
            SetProgramControls();
        }

        private void btnEnterRehab_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Lets the user pick an output folder and selects it in the output-path list, adding it to
        /// the list if it is new.
        /// </summary>
        private void btnBrowseOutputPath_Click(object sender, RoutedEventArgs e)
        {
            FolderBrowserDialog dlg = new FolderBrowserDialog();

            dlg.Description = "Browse for output rehab folder:";
            // The dialog opens at the folder chosen last.
            dlg.SelectedPath = sOutpuDir;
            DialogResult result = dlg.ShowDialog();

            if ( result != System.Windows.Forms.DialogResult.OK )
            {
                return;
            }

            string path = dlg.SelectedPath;
            if ( path == String.Empty )
            {
                return;
            }

            // A trailing backslash is added so that paths compare and join the same way as the
            // stored entries.
            if (!path.EndsWith("\\"))
            {
                path += "\\";
            }

            //Check for existing path in cmbOutputPath
            int iItem = -1;
            int iCount = 0;
            // Entries are compared after ToUpper, so "D:\Out\" and "d:\out\" count as the same
            // folder and no duplicate is added.
            foreach (string sItem in cmbOutputPath.Items)
            {
                if (sItem.ToUpper() == path.ToUpper())
                {
                    iItem = iCount;
                    break;
                }
                iCount++;
            }
            if (iItem != -1)
            {
                // Setting SelectedIndex raises cmbOutputPath_SelectionChanged, which stores the
                // path in settings.
                cmbOutputPath.SelectedIndex = iItem;
                sOutpuDir = path;
            }
            else
            {
                cmbOutputPath.Items.Add(path);
                cmbOutputPath.SelectedIndex = cmbOutputPath.Items.Count - 1;
                sOutpuDir = path;
            }
        }


        private void cmbName_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void cmbRemove_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void cmbSwap_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

		/// <summary>
		/// Window-message hook: handles device-change and copy-data messages and marks every other
		/// message as unhandled. It returns zero in every case.
		/// </summary>
		private IntPtr WndProc( IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled )
        {
            bool removed;

            switch ( msg )
            {
                case 0x0219: // WM_DEVICECHANGE
                    // Only device-change messages that carry a broadcast structure are handled.
                    // Those without one fall through as unhandled.
                    if ( lParam != IntPtr.Zero )
                    {
                        // Only remove-complete counts as a removal. Any other device event that
                        // carries a structure is treated as an arrival.
                        if ( ( int ) wParam == 0x8004 ) // DBT_DEVICEREMOVECOMPLETE
                        {
                            removed = true;
                        }
                        else
                        {
                            removed = false;
                        }

                        // Check whether a volume arrived at or was removed from a drive.
                        DEV_BROADCAST_HEADER hdr = ( DEV_BROADCAST_HEADER ) Marshal.PtrToStructure( lParam, typeof( DEV_BROADCAST_HEADER ) );
                        // The header is read first to learn the device type, and only volume
                        // broadcasts are read again as the larger volume structure.
                        if ( hdr.dbcd_devicetype == 2 ) // DBT_DEVTYP_VOLUME
                        {
                            // Note: DEV_BROADCAST_VOLUME is same mem layout as DEV_BROADCAST_UNIT
                            DEV_BROADCAST_VOLUME vol = ( DEV_BROADCAST_VOLUME ) Marshal.PtrToStructure( lParam, typeof( DEV_BROADCAST_VOLUME ) );
                            EventDrive( vol.dbcv_unitmask, removed );
                        }

                        handled = true;
                    }
                    break;
                case 0x004A: // WM_COPYDATA
                    {
                        // Copy-data messages are handled only when wParam carries the Ski flag.
                        // Others are passed on as unhandled.
                        if ( wParam.ToInt32() == ( int ) Bitflags.Ski )
                        {
                            COPYDATASTRUCT cds =
                                ( COPYDATASTRUCT ) System.Runtime.InteropServices.Marshal.PtrToStructure( lParam, typeof( COPYDATASTRUCT ) );
                            IntPtr pMessage = new IntPtr( cds.lpData );
                            // The payload is read as an ANSI string, and then its first cbData
                            // characters are copied into the builder.
                            String message = System.Runtime.InteropServices.Marshal.PtrToStringAnsi( pMessage );
                            StringBuilder b = new StringBuilder();
                            b.Append( message, 0, cds.cbData );

                        string order = "";
                        // dwData selects the command. Init and Exit clear the text and the stored
                        // project name. Add, Remove, Active and Deactive run OnNuendoTimedEvent
                        // only when follow-session-folder or auto-switching-paths is checked,
                        // while Exit runs it every time.
                        switch ( cds.dwData )
                        {
                            case ( int ) SkiOrder.Init:
                                b.Length = 0;
                                order = "SKI plugin started";
                                nuendoProject.ProjectName = "";
                                break;
                            case ( int ) SkiOrder.Add:
                                order = "SKI project added";
                                if ( (bool)chkFollowSessionFolder.IsChecked || (bool)chkAutoSwitchingPaths.IsChecked )
                                {
                                    OnNuendoTimedEvent( null, null );
                                }
                                break;
                            case ( int ) SkiOrder.Remove:
                                order = "SKI project removed";
                                if ( (bool)chkFollowSessionFolder.IsChecked || (bool)chkAutoSwitchingPaths.IsChecked )
                                {
                                    OnNuendoTimedEvent( null, null );
                                }
                                break;
                            case ( int ) SkiOrder.Active:
                                order = "SKI project activated";
                                if ( (bool)chkFollowSessionFolder.IsChecked || (bool)chkAutoSwitchingPaths.IsChecked )
                                {
                                    OnNuendoTimedEvent( null, null );
                                }
                                break;
                            case ( int ) SkiOrder.Deactive:
                                order = "SKI project deactivated";
                                if ( (bool)chkFollowSessionFolder.IsChecked || (bool)chkAutoSwitchingPaths.IsChecked )
                                {
                                    OnNuendoTimedEvent( null, null );
                                }
                                break;
                            case ( int ) SkiOrder.Exit:
                                b.Length = 0;
                                order = "SKI plugin stopped";
                                nuendoProject.ProjectName = "";
                                OnNuendoTimedEvent( null, null );
                                break;
                            default:
                                // Unknown commands are logged as errors here and are also written
                                // to the information log below.
                                order = string.Format( "Unknown SKI command {0}", cds.dwData );
                                Utils.LogWrite( LogEventType.Error, order + ": " + b.ToString() );
                                break;
                        }
                        Utils.LogWrite( LogEventType.Information, "+++ NUENDO: " + order + ": " + b.ToString() );
                        handled = true;
                    }
                    else
                    {
                        handled = false;
                    }
                    break;
                }
                default:
                    handled = false;
                    break;
            }
            return System.IntPtr.Zero;
        }

        // A USB device being inserted or removed is recorded in the array instances list
        private static void EventDrive( int iUnit, bool bRemoved )
        {
            char cFirstLetter = 'A';
            int i, index = -1;

            // Read flags to get letter. Stop at first one, since could be more than one flag (MP player, external drive, etc.)
            for ( i = 0; i < 27; ++i )
            {
                int mask = 0x01 << i;
                if ( ( iUnit & mask ) == mask ) // drive letter flag
                {
                    cFirstLetter = ( char ) ( cFirstLetter + i );
                    break;
                }
            }
            string drive = string.Concat( cFirstLetter, ":\\" );

            //// If in list, find index
            i = 0;
            // volumes is shared and static, so every search and change of it happens under its
            // lock.
            lock ( volumes )
            {
                foreach ( MountedVolume item in volumes )
                {
                    if ( item.Drive == drive ) // found it
                    {
                        index = i;
                        break;
                    }
                    ++i;
                }

                // Removing a drive that is not listed does nothing, and an arrival of a drive
                // already listed is ignored, so the list never holds duplicates.
                if ( bRemoved )
                {
                    if ( index != -1 ) // victim found
                    {
                        volumes.RemoveAt( index );
                    }
                }
                else if ( index == -1 ) // It is an arrival of a drive not yet listed.
                {
                    // The drive type is looked up by matching the DriveInfo name, such as "E:\".
                    // If no drive matches, the type stays Unknown.
                    DriveInfo[] systemDrives = DriveInfo.GetDrives();
                    DriveType driveType = DriveType.Unknown;
                    for ( i = 0; i < systemDrives.Length; i++ )
                    {
                        DriveInfo currentDrive = systemDrives[i];

                        if ( currentDrive.Name.CompareTo( drive ) == 0 )
                        {
                            driveType = currentDrive.DriveType;
                            break;
                        }
                    }

                    volumes.Add( new MountedVolume( drive, driveType ) );
                }
            }
        }
        #endregion

        /// <summary>
        /// Copies control values into settings, saves window placement and settings, then frees the
        /// audio engine and removes the message hook. Settings are saved while the grids still
        /// exist, because SaveSettings reads from them.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Clearing the selection first keeps selection-change handling from running on a row
            // while the window closes.
            dataGridResults.SelectedIndex = -1;
            settings.strServerPass = txtServerPassword.Password;
            settings.strServerIP = txtServerIP.Text;
            settings.strServerUser = txtServerUser.Text;
            // The enable flag is stored as 1 or 0, and an indeterminate box counts as 0.
            settings.EnableServerDB = chkServerEnable.IsChecked.GetValueOrDefault() ? 1 : 0;
            settings.treeFavoriteSearchesExpanded = treeFavoriteSearches.IsExpanded;
            settings.treeRecentSearchesExpanded = treeRecentSearches.IsExpanded;
            settings.treeXfersExpanded = treeXfers.IsExpanded;
            settings.treePlaylistExpanded = treePlaylist.IsExpanded;
            settings.treePathsExpanded = treePaths.IsExpanded;
            settings.gridSplitterSideBar = grdWaveform.RenderSize.Height;

            UserPreferences up = new UserPreferences();
            {
                up.WindowHeight = Height;
                up.WindowWidth = Width;
                up.WindowTop = Top;
                up.WindowLeft = Left;
                up.WindowState = WindowState;
            }
            up.Save();

            // If a VST box has no selection, SelectedItem is null and the exception is swallowed.
            // Boxes assigned before that one keep their new value, and the rest keep the old one.
            try
            {
                settings.VSTUsedPlugins[0] = cmbVST1.SelectedItem.ToString();
                settings.VSTUsedPlugins[1] = cmbVST2.SelectedItem.ToString();
                settings.VSTUsedPlugins[2] = cmbVST3.SelectedItem.ToString();
                settings.VSTUsedPlugins[3] = cmbVST4.SelectedItem.ToString();
            }
            catch ( Exception )
            {
            }

            settings.SaveSettings(dataGridResults, dgdDetails); 
 
            // The audio teardown order is: release BHRW, zero both stream handles, free plugins,
            // stop output and free BASS last.
            SoundPlayer.BHRW_Free();
            _SoundPlayer.Stream = 0;
            _SoundPlayer.Stream2 = 0;
            Un4seen.Bass.Bass.BASS_PluginFree(0);
            Un4seen.Bass.Bass.BASS_Stop();
            Un4seen.Bass.Bass.BASS_Free();

            {
                // detach the message hook
                if ( winForm != null )
                {
                    // The hook was attached to winForm's handle, so it is removed from that same
                    // handle.
                    HwndSource src = HwndSource.FromHwnd( winForm.Handle );
                    src.RemoveHook( WndProc );
                }

                Utils.LogWrite(LogEventType.Information, System.Windows.Forms.Application.ProductName + " stopped");
            }
        }

        /// <summary>
        /// Menu quit: disposes the peak meter, frees audio and closes. Close raises Closing, so
        /// Window_Closing still runs afterwards and saves settings.
        /// </summary>
        private void quit(object sender, RoutedEventArgs e)
        {
            if ( _SoundPlayer.peakLevelMeter != null )
            {
                _SoundPlayer.peakLevelMeter.Dispose();
                _SoundPlayer.peakLevelMeter = null;
            }
            SoundPlayer.BHRW_Free();
            _SoundPlayer.Stream = 0;
            _SoundPlayer.Stream2 = 0;
            Un4seen.Bass.Bass.BASS_PluginFree(0);
            Un4seen.Bass.Bass.BASS_Stop();
            Un4seen.Bass.Bass.BASS_Free();
            dataGridResults.SelectedIndex = -1;
            Close();
        }

        private void checkBoxShowGaps_Click(object sender, RoutedEventArgs e)
        {
            // The gap-length slider and its label are active only while the show-gaps box is
            // checked.
            if ( (bool) checkBoxShowGaps.IsChecked )
            {
                lblGapLength.Visibility = Visibility.Visible;
                sldGapLength.IsEnabled = true;
            }
            else
            {
                lblGapLength.Visibility = Visibility.Hidden;
                sldGapLength.IsEnabled = false;
            }
        }

        private void sldGapLength_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if ( sldGapLength != null && lblGapLength != null )
            {
                string temp = Convert.ToInt32( sldGapLength.Value ).ToString();
                // The slider is in milliseconds and is shown in seconds with two significant
                // digits. For example, 1500 gives "1.5 s" and 1234 gives "1.2 s".
                lblGapLength.Content = ( Convert.ToDouble( temp ) / 1000 ).ToString( "g2" ) + " s";
            }
        }

        /// <summary>
        /// Returns the channel count of a wave file, or a negative code: -3 for an empty stream, -2
        /// for a format that is neither PCM nor float, and -1 when opening or reading fails. The
        /// error is logged in that case.
        /// </summary>
        public int FileChannels(string m_fileName)
        {

            WaveStreamReader wr = null;
            // DoEvents lets pending UI messages run before the file is opened.
            System.Windows.Forms.Application.DoEvents();
            try
            {
                wr = new WaveStreamReader(m_fileName);

                if (wr.Length <= 0)
                    return -3;

                if (wr.FormatTag != WaveFormats.Pcm && wr.FormatTag != WaveFormats.Float)
                    return -2;

                return wr.Channels;

            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "FileChannels: " + ex.Message + " " + m_fileName);
                return -1;
            }
            finally
            {
                // The reader is closed on every return path, including the early error codes.
                if (wr != null)
                    wr.Close();
            }
        }

        #region Menu Browser, Options, Results, Thesaurus, Viewer
        #region Menu
        /// <summary>
        /// Each page command hides the main menu with its storyboard and checks the page's tab
        /// toggle. Setting Handled stops the click from bubbling to parent elements.
        /// </summary>
        private void menuBrowserPage(object sender, RoutedEventArgs e)
        {
            HideMainMenu_BeginStoryboard.Storyboard.Begin();
            tabBrowser.IsChecked = true;
            e.Handled = true;

        }

        private void menuOptionsPage(object sender, RoutedEventArgs e)
        {
            HideMainMenu_BeginStoryboard.Storyboard.Begin();
            tabOptions.IsChecked = true;
            e.Handled = true;
        }

        private void menuTaglistPage(object sender, RoutedEventArgs e)
        {
            HideMainMenu_BeginStoryboard.Storyboard.Begin();
            tabTaglist.IsChecked = true;
            e.Handled = true;
        }

        /// <summary>
        /// Only hides the menu and does not mark the event handled.
        /// </summary>
        private void menuResultsPage(object sender, RoutedEventArgs e)
        {
            HideMainMenu_BeginStoryboard.Storyboard.Begin();
        }

        private void menuViewerPage(object sender, RoutedEventArgs e)
        {
            HideMainMenu_BeginStoryboard.Storyboard.Begin();
            expRight.IsExpanded = false;
            e.Handled = true;
        }

        private void menuViewerClose(object sender, RoutedEventArgs e)
        {
        }

        private void menuAboutScreenShow(object sender, RoutedEventArgs e)
        {
            // Playback is stopped before the about screen is shown.
            _SoundPlayer.Stop();
            ShowAboutScreen_BeginStoryboard.Storyboard.Begin();
        }

        private void mnuCreateNewDatabase_Click(object sender, RoutedEventArgs e)
        {
            HideMainMenu_BeginStoryboard.Storyboard.Begin();
            CreateDatabase();
            e.Handled = true;
        }
        #endregion

        /// <summary>
        /// Runs the one-time setup after the first search (shows the result controls, sets controls
        /// by the IsV4 and IsPro flags, starts BASS and VST), then syncs the thesaurus box with
        /// settings on every call.
        /// </summary>
        private void firstsearch()
        {
            // TimeBomb runs on every call while IsV4 is set, not only on the first search.
            if (IsV4)
            {
                TimeBomb();
            }
            // bSearched makes the block below run once per window. This matters because the
            // context-menu item removal further down would otherwise remove a different item on
            // each call.
            if (!bSearched)
            {
                dataGridResults.SelectedIndex = -1;
                if (IsPro)
                {
                    expLeft.Visibility = Visibility.Visible;
                }
                btnBack.Visibility = Visibility.Visible;
                grdCommandBar.Visibility = Visibility.Visible;
                dataGridResults.Visibility = Visibility.Visible;
                Storyboard OnFirstSearchStoryboard = (Storyboard)this.FindResource("FirstSearch");
                this.BeginStoryboard(OnFirstSearchStoryboard);
                bSearched = true;
                if (IsV4)
                {
                    lblVersion.Content = "version 4.x";
                    lblFutureAddOn.Visibility = Visibility.Hidden;
                    cmbVSTPresets.Visibility = Visibility.Visible;
                    lblVSTPresets.Visibility = Visibility.Visible;
                    if (IsPro)
                    {
                        btnReWire.Visibility = Visibility.Visible;
                        chkThesaurus.Visibility = Visibility.Visible;
                        PeekTreeFill();
                        chkSocial.Visibility = Visibility.Visible;
                        grdRehabNamingOptions.Visibility = Visibility.Visible;
                        grdReHabCleanUp.Opacity = 1;
                    }
                }
                else
                {
                    treeLibrary.Visibility = Visibility.Collapsed;
                    treeGroup.Visibility = Visibility.Collapsed;
                    treeImports.Visibility = Visibility.Collapsed;
                    cmbVSTPresets.Visibility = Visibility.Hidden;
                    lblVSTPresets.Visibility = Visibility.Hidden;
                    grdRehabNamingOptions.Visibility = Visibility.Hidden;
                    mnuOptionsThesaurus.Visibility = Visibility.Collapsed;
                    mnuAutoComplete.Visibility = Visibility.Collapsed;
                    btnSettingsThesaurus.Visibility = Visibility.Hidden;
                    btnSettingsAutoComplete.Visibility = Visibility.Hidden;
                    chkSocial.Visibility = Visibility.Hidden;
                    // Drops the item at index 4 of the details grid's context menu, so the menu
                    // must hold at least five items at that point.
                    dgdDetails.ContextMenu.Items.RemoveAt( 4 );
                }
                // The left panel opens if it was expanded when settings were saved or if firstRun
                // is non-zero.
                if (settings.expLeftExpanded || settings.firstRun != 0)
                {
                    expLeft.IsExpanded = true;
                }
                if ((bool)chkDirection.IsChecked)
                {
                    chkDirection.IsChecked = false;
                }
                // BASS must be started before VSTSetup, which sets up effects on top of it.
                _SoundPlayer.InitBASS();
                _SoundPlayer.VSTSetup();
                // toggle VST enable button state twice
                chkVSTEnable.IsChecked = !chkVSTEnable.IsChecked;
                chkVSTEnable.IsChecked = !chkVSTEnable.IsChecked;

                // If the results tab is the one checked, the stored tab state is set to Browser.
                if ( tabResults.IsChecked == true )
                {
                    TabState = (int)TabType.Browser;
                }
            }
            if (settings.bThesaurus)
            {
                chkThesaurus.IsChecked = true;
            }
            else
            {
                chkThesaurus.IsChecked = false;
            }
        }

        #region Message Box
        /// <summary>
        /// Shows or hides the overlay message box with a storyboard. Nothing happens unless the
        /// visibility actually changes, so calling show again while it is already shown does not
        /// replace the message.
        /// </summary>
        public void ShowMessageBox(bool bShow, string sMessage, bool bShowCancel)
        {
            string sStoryboard = "";
            if (bShow)
            {
                sStoryboard = "ShowMessageBox";
            }
            else
            {
                sStoryboard = "HideMessageBox";
            }
            if (bShowMessageBox != bShow)
            {
                // The Cancel button is collapsed unless asked for. Both buttons only hide the box.
                if (!bShowCancel)
                {
                    btnMessageBox_Cancel.Visibility = Visibility.Collapsed;
                }
                else
                {
                    btnMessageBox_Cancel.Visibility = Visibility.Visible;
                }
                tbMessageBox.Text = sMessage;
                Storyboard OnShowMessageBoxStoryboard = (Storyboard)this.FindResource(sStoryboard);
                this.BeginStoryboard(OnShowMessageBoxStoryboard);
                bShowMessageBox = bShow;
            }
        }
        #endregion

        private void btnMessageBox_OKClick(object sender, RoutedEventArgs e)
        {
            ShowMessageBox(false, "", false);
        }

        private void btnMessageBox_CancelClick(object sender, RoutedEventArgs e)
        {
            ShowMessageBox(false, "", false);
        }
        #endregion

        #region App Updates
        /// <summary>
        /// Only makes the updater control visible, and it runs again when the updater's closing is
        /// aborted so that the control comes back.
        /// </summary>
        private void LoadSettings()
        {
            automaticUpdater.Visibility = Visibility.Visible;
        }
        private void automaticUpdater_ClosingAborted(object sender, EventArgs e)
        {
            LoadSettings();
        }
        private void mnuCheckForUpdates_Click(object sender, RoutedEventArgs e)
        {
            automaticUpdater.Visibility = Visibility.Visible;
            HideMainMenu_BeginStoryboard.Storyboard.Begin();
        }
        #endregion

        /// <summary>
        /// Adds one column to the sound table for each configured result column. date_added is
        /// typed as DateTime, the listed numeric names as Int32 and all others as string.
        /// </summary>
        public void CreateResultsColumns()
        {
            DataColumn[] keys = new DataColumn[1];
            foreach (System.Collections.Generic.KeyValuePair<string, SettingsDataGridColumn> pair in settings.resultColumns)
            {
                // Bracket quoting is stripped, so "[sample_rate]" becomes the column
                // "sample_rate".
                var key = pair.Key.Replace("[", "").Replace("]", "");
                if (key.CompareTo("date_added") == 0)
                {
                    // Columns.Add throws if the name already exists, so this should run once per
                    // table.
                    _SoundDataTable.Columns.Add(key, typeof(System.DateTime));
                }
                else if (key.CompareTo("id") == 0
                    || key.CompareTo("hide_me") == 0
                    || key.CompareTo("bitrate") == 0
                    || key.CompareTo("channels") == 0
                    || key.CompareTo("sample_rate") == 0
                    || key.CompareTo("index") == 0
                    || key.CompareTo("rating") == 0
					|| key.CompareTo("snap_point") == 0
                    )
                {
                    DataColumn column = new DataColumn();
                    column.DataType = System.Type.GetType("System.Int32");
                    column.ColumnName = key;
                    _SoundDataTable.Columns.Add(column);

                    if ( key.CompareTo( "id" ) == 0 )
                    {
                        // The id column becomes the table's primary key, so the DataTable rejects
                        // rows with a repeated id.
                        keys[ 0 ] = column;
                    }
                }
                else
                {
                    _SoundDataTable.Columns.Add(key, typeof(string));
                }
            }
            _SoundDataTable.PrimaryKey = keys;
        }

        #region Fill Result Grid
        /// <summary>
        /// Removes repeated words from a search term, ignoring case, keeping the first one with its
        /// own casing and joining what is left with single spaces. For example, "Kick kick  snare
        /// Kick" gives "Kick snare".
        /// </summary>
        private string RemoveDuplicateWords( string value )
        {
            if ( value.Length == 0 )
            {
                return "";
            }
            // Terms that contain " OR " (in upper case, with spaces) are returned unchanged, since
            // a word may appear on both sides of the OR.
            if ( value.Contains( " OR " ) )
            {
                return value;
            }
            string[] sArray = value.Split( ' ' );
            string sNewValue = "";
            for ( int i = 0; i < sArray.Length; i++ )
            {
                if ( sArray[i].Length > 0 )
                {
                    for ( int j = i + 1; j < sArray.Length; j++ )
                    {
                        // A later copy of the word is blanked rather than removed, so the outer
                        // loop skips it and it is left out of the result.
                        if ( sArray[i].ToLower().CompareTo( sArray[j].ToLower() ) == 0 )
                        {
                            sArray[j] = "";
                        }
                    }
                }
                if ( sArray[i].Length > 0 )
                {
                    sNewValue = sNewValue.ToString() + " " + sArray[i].ToString();
                }
            }
            return sNewValue.ToString().Trim();
        }

        /// <summary>
        /// Runs a search into the results grid: cleans the terms, fills the table from the active
        /// backend, keeps the user's sort, selects the first row and, if asked, records the terms
        /// as a recent search. importCount greater than zero means new samples were just added, so
        /// the terms are cleared and all rows are shown.
        /// </summary>
        public void FillResults( bool bUpdatePeekTree, int importCount = 0 )
        {
            //If adding new samples to DataTable, clear search terms
            if ( importCount > 0 ) 
            {
                txtBoxSearch1.Text = "";
                txtBoxSearch2.Text = "";
                txtBoxSearch3.Text = "";
                txtBoxSearch4.Text = "";
            }
            txtBoxSearch1.Text = RemoveDuplicateWords( txtBoxSearch1.Text );
            txtBoxSearch2.Text = RemoveDuplicateWords( txtBoxSearch2.Text );
            txtBoxSearch3.Text = RemoveDuplicateWords( txtBoxSearch3.Text );
            txtBoxSearch4.Text = RemoveDuplicateWords( txtBoxSearch4.Text );
            // The wait cursor is put back at the end. If the fill throws, the cursor stays as the
            // wait cursor.
            bInit = false;
            System.Windows.Input.Cursor currentCursor = Cursor;
            Cursor = System.Windows.Input.Cursors.Wait;
            HideMru();
            String columnSortMemberPath = null;
            System.Nullable<System.ComponentModel.ListSortDirection> sortDirection = null;
            int pos = 0;
            // Records the first sorted column and its position (pos counts from 1), because
            // refilling the source resets the grid's sort.
            foreach ( Microsoft.Windows.Controls.DataGridColumn column in dataGridResults.Columns )
            {
                ++pos;
                if ( column.SortDirection.HasValue )
                {
                    sortDirection = column.SortDirection;
                    columnSortMemberPath = column.SortMemberPath;
                    break;
                }
            }

            // whichCon chooses the backend: "sqlite" uses the SQLite fill and any other value uses
            // the CubeDB fill.
            if ( clsGetConnection.whichCon.CompareTo( "sqlite" ) == 0 )
            {
                FillResultForSqlite( importCount );
            }
            else
            {
                FillResultForCubeDB( importCount );
            }
            ClearDetails();
            firstsearch();
            // The saved sort is added back to the default view, and the column's arrow is restored
            // at index pos - 1.
            if ( !string.IsNullOrEmpty( columnSortMemberPath ) && sortDirection.HasValue )
            {
                SortDescription sd = new SortDescription( columnSortMemberPath, sortDirection.Value );
                CollectionView view = ( CollectionView ) CollectionViewSource.GetDefaultView( dataGridResults.ItemsSource );
                view.SortDescriptions.Add( sd );
                dataGridResults.Columns[pos - 1].SortDirection = sortDirection;
            }
            if ( dataGridResults.Items.Count > 0 )
            {
                // The row container can be null when the row has not been created, and any
                // resulting exception is swallowed. The first-row selection is made again by
                // SelectFirstIndex at the end.
                try
                {
                    dataGridResults.UpdateLayout();
                    dataGridResults.Focus();
                    Microsoft.Windows.Controls.DataGridRow row
                        = ( Microsoft.Windows.Controls.DataGridRow ) dataGridResults.ItemContainerGenerator.ContainerFromIndex( 0 );
                    object Item = dataGridResults.Items[0];
                    dataGridResults.SelectedItem = Item;
                    dataGridResults.ScrollIntoView( Item );
                    row.MoveFocus( new System.Windows.Input.TraversalRequest( System.Windows.Input.FocusNavigationDirection.Next ) );
                }
                catch
                {
                }
                if ( bUpdatePeekTree )
                {
                    StoreSearchTerms();
                    string[] sValues = { cboSearch1.Text, cboSearch2.Text, cboSearch3.Text, cboSearch4.Text };
                    string search2 = txtBoxSearch2.Text;
                    // When the thesaurus box is checked, the second term is left out of the
                    // recent-search entry, while the full terms are still stored by
                    // StoreSearchTerms.
                    if ( chkThesaurus.IsChecked.GetValueOrDefault() && chkThesaurus.IsChecked.HasValue )
                    {
                        search2 = "";
                    }
                    string[] sTerms = { txtBoxSearch1.Text, search2, txtBoxSearch3.Text, txtBoxSearch4.Text };
                    ptH.AddRecentSearchTerms( sValues, sTerms );
                }
            }
            else
            {
                // With no results, the peek-tree selection is cleared.
                TreeViewItem trvi = treePeekTree.SelectedItem as TreeViewItem;
                if ( trvi != null )
                {
                    trvi.IsSelected = false;
                }
            }
            // The waveform from the earlier selection is hidden: drawing is turned off, the label
            // is shown and every marker is hidden until a new row is loaded.
            bDrawWaveForm = false;
            lblWaveForm.Visibility = Visibility.Visible;
            mrkPlayHead.Visibility = Visibility.Hidden;
            mrkStart.Visibility = Visibility.Hidden;
            mrkEnd.Visibility = Visibility.Hidden;
            mrkIn.Visibility = Visibility.Hidden;
            mrkOut.Visibility = Visibility.Hidden;
            mrkSync.Visibility = Visibility.Hidden;
            Cursor = currentCursor;
            SelectFirstIndex();
        }
        #endregion
    }
}

/*
 * Loads search results into the main window's grid from either an ODBC server database or a local
 * SQLite database, and handles the grid's column menu, its keys and mouse clicks, and the
 * sample-rate lookup. Both fill methods follow the same path. Each picks one of three queries
 * (show all hidden records, one folder's contents, or the four search fields) and fetches rows
 * through a typed table adapter. Where the fetch can be limited, each runs a separate count query.
 * Each then converts every row into a display row in _SoundDataTable and a PlaybackRegion in
 * _SoundTimes, keyed by id. Column visibility, width and order live in settings.resultColumns,
 * keyed by the grid header with square brackets removed, and the context-menu handlers read and
 * write that shared map. The menu is built only after the grid has generated its columns.
 */
using System;
using System.Linq;
using System.Data;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Globalization;

using ElveZo.Configuration;

using Microsoft.Windows.Controls;

using System.Windows.Forms;

using System.Data.Common;

using System.Data.SQLite;

namespace ElveZo
{
    /// <summary>
    /// Interaction logic for WindowMain.xaml
    /// </summary>
    public partial class WindowMain : Window
    {
        /// <summary>
        /// Fills the grid from the ODBC server database. While ImportWorker is busy it opens a
        /// separate DatabaseController_New instead of the shared dbc, and it skips the whole fill
        /// when checkNumberOfConnections reports true after opening. importCount is passed to
        /// FillBy unchanged. The chosen controller is closed after the fill, and also when the fill
        /// was skipped.
        /// </summary>
        public void FillResultForCubeDB(int importCount = 0)
        {
            DatabaseController_New dc;
            int iCountRecords = 0;
            int iDataTableRows = 0;
            bool bDBControllerOpenable = true;

            if (ImportWorker != null && ImportWorker.IsBusy)
            {
                dc = new DatabaseController_New();

                if (dc.Open() && dc.checkNumberOfConnections())
                {
                    System.Windows.MessageBox.Show("Maximum Server Connections Reached!!......Please wait till importing is finished.");
                    bDBControllerOpenable = false;
                }
            }
            else
            {
                dc = this.dbc;
            }

            // bDBControllerOpenable is tested first, so a refused controller is not opened again.
            // Open must also succeed for anything to load; otherwise the grid keeps its previous
            // contents.
            if (bDBControllerOpenable && dc.Open())
            {
                ElveZoCubeData.soundDataTable soundDataTable = new ElveZoCubeData.soundDataTable();
                ElveZoCubeDataTableAdapters.soundTableAdapter ta = new ElveZoCubeDataTableAdapters.soundTableAdapter();
                // The adapter runs on the controller's existing connection, which must be an
                // OdbcConnection or the cast throws InvalidCastException.
                ta.Connection = (System.Data.Odbc.OdbcConnection)dc.dbConnection;

                // Show-all-hidden mode clears the four search texts and passes 1 and -1 where the
                // normal search passes settings.iHideMe and settings.iMaxRecords. The fetched row
                // count is then used as the total, with no separate count query.
                if (bShowAllHiddenRecords)
                {
                    txtBoxSearch1.Text = "";
                    txtBoxSearch2.Text = "";
                    txtBoxSearch3.Text = "";
                    txtBoxSearch4.Text = "";

                    ta.FillBy(soundDataTable, cboSearch1.Text, txtBoxSearch1.Text, cboSearch2.Text, txtBoxSearch2.Text, cboSearch3.Text, txtBoxSearch3.Text, cboSearch4.Text, txtBoxSearch4.Text, 1, -1, settings.hideRecordsWithIndexGt1, importCount);
                    iCountRecords = iDataTableRows = soundDataTable.Rows.Count;

                }
                else
                {
                    // A non-empty strShowFolderContent lists that folder's records instead of
                    // searching, so the search fields are ignored and the row count again serves
                    // as the total.
                    if (strShowFolderContent.Length > 0)
                    {
                        ta.FillByFolder(soundDataTable, strShowFolderContent, settings.iHideMe, -1);
                        iCountRecords = iDataTableRows = soundDataTable.Rows.Count;
                    }
                    else
                    {
                        // Only this search branch catches adapter errors. A message containing the
                        // connection-limit text gets its own notice, and any other failure gets
                        // the generic unreachable notice. Either way the displayed tables are
                        // emptied and the method returns before the label is updated.
                        try
                        {
                            ta.FillBy(soundDataTable, cboSearch1.Text, txtBoxSearch1.Text, cboSearch2.Text, txtBoxSearch2.Text, cboSearch3.Text, txtBoxSearch3.Text, cboSearch4.Text, txtBoxSearch4.Text, settings.iHideMe, settings.iMaxRecords, settings.hideRecordsWithIndexGt1, importCount);
                        }
                        catch (Exception e)
                        {
                            if (e.Message.Contains("maximum number of allowed connections"))
                            {
                                System.Windows.MessageBox.Show("Maximum cubeSQL Server Connections Reached! Please try again later!");
                            }
                            else
                            {
                                System.Windows.MessageBox.Show("cubeSQL Server can NOT be reached!!\r\nIf you are using an evaluation version, it might be time to restart the service!!");
                            }

                            _SoundDataTable.Rows.Clear();
                            _SoundTimes.Clear();
                            return;
                        }

                        // The rows shown can be fewer than the matches when the fetch is limited
                        // by settings.iMaxRecords, so the total comes from a scalar query built
                        // from the adapter's CountCommand text.
                        iDataTableRows = soundDataTable.Rows.Count;

                        DbCommand dbCommand = clsGetConnection.GetCommand();
                        dbCommand.CommandText = ta.CountCommand;

                        using (dbCommand)
                        {
                            // If dc.Open() returns false here, the count is not run and
                            // iCountRecords stays 0, so the label reads "of 0".
                            if (dc.Open())
                            {
                                dbCommand.Connection = dc.dbConnection;

                                try
                                {
                                    // Converting through the string form accepts whatever integer
                                    // type the driver returns. An empty or non-numeric result
                                    // throws FormatException, which the catch below reports like a
                                    // server failure.
                                    iCountRecords = System.Convert.ToInt32(System.Convert.ToString(dbCommand.ExecuteScalar()));
                                }
                                catch (Exception e)
                                {
                                    if (e.Message.Contains("maximum number of allowed connections"))
                                    {
                                        System.Windows.MessageBox.Show("Maximum cubeSQL Server Connections Reached! Please try again later!");
                                    }
                                    else
                                    {
                                        System.Windows.Forms.MessageBox.Show("cubeSQL Server can NOT be reached!!\r\nIf you are using an evaluation version, it might be time to restart the service!!");
                                    }
                                    // Unlike the search failure above, this return leaves the
                                    // previous grid contents in place.
                                    return;
                                }
                                finally
                                {
                                    // The finally closes the controller after the count, whether
                                    // the count succeeded or threw, before the early return takes
                                    // effect.
                                    dc.Close();
                                }
                            }
                        }
                    }
                }

                // Maps each mounted volume's stored folder prefix, which is "<-", the serial and
                // ">::\", to that volume's current drive, so that folders saved against a volume
                // serial can be shown with a real drive. A serial listed twice keeps the drive of
                // its last entry.
                Dictionary<string, string> dictVolumes = new Dictionary<string, string>();

                // The lock on volumes keeps the list from changing during enumeration by any other
                // code that locks it too.
                lock (volumes)
                {
                    foreach (var vol in volumes)
                    {
                        string mrv = "<-" + vol.Serial + ">::\\";

                        if (dictVolumes.ContainsKey(mrv))
                        {
                            dictVolumes[mrv] = vol.Drive;
                        }
                        else
                        {
                            dictVolumes.Add("<-" + vol.Serial + ">::\\", vol.Drive);
                        }
                    }
                }

                // The old results are cleared only here, after the fetch has succeeded, so
                // _SoundDataTable and _SoundTimes are rebuilt together from the new rows.
                _SoundDataTable.Rows.Clear();
                _SoundTimes.Clear();
                iDataTableRows = soundDataTable.Rows.Count;

                // Each fetched row yields one display row and one PlaybackRegion. Only the columns
                // named in settings.resultColumns are copied, and each such name must exist in the
                // fetched row or the DataRow indexer throws.
                foreach (ElveZoCubeData.soundRow sourceRow in soundDataTable.Rows)
                {
                    DataRow targetRow = _SoundDataTable.NewRow();
                    PlaybackRegion tr = new PlaybackRegion();

                    foreach (KeyValuePair<string, SettingsDataGridColumn> kvp in settings.resultColumns)
                    {
                        string sResultName = kvp.Key;

                        // start and length are parsed as invariant-culture doubles into the
                        // PlaybackRegion and shown through Utils.StringTime of the value truncated
                        // to long. An empty value leaves the cell unset and the region field at
                        // its default.
                        if (sResultName.CompareTo("start") == 0 || sResultName.CompareTo("length") == 0)
                        {
                            string cc = sourceRow[sResultName].ToString();

                            if (cc != null && cc.Length > 0)
                            {
                                if (sResultName.CompareTo("start") == 0)
                                {
                                    // A start of exactly "0", after trimming, marks the region
                                    // inactive. Any other start, such as "1500", makes it active,
                                    // though the extension test below can still turn it off.
                                    tr.isActive = (cc.Trim() == "0" ? false : true);
                                    tr.Start = Convert.ToDouble(cc, CultureInfo.InvariantCulture);
                                    targetRow[sResultName] = Utils.StringTime((long)tr.Start);
                                }
                                else
                                {
                                    tr.Length = Convert.ToDouble(cc, CultureInfo.InvariantCulture);
                                    targetRow[sResultName] = Utils.StringTime((long)tr.Length);
                                }
                            }
                        }
                        else if (sResultName.ToLower().CompareTo("date_added") != 0)
                        {
                            // For timecode, a non-negative integer is shown through
                            // Utils.StringTime2, and an empty or non-integer value becomes an
                            // empty string. A negative integer such as -5 leaves the cell unset.
                            if (sResultName.CompareTo("timecode") == 0)
                            {
                                string cc = sourceRow[sResultName].ToString();

                                if (cc != null && cc.Length > 0)
                                {
                                    int i;
                                    bool ib = int.TryParse(cc, out i);

                                    if (ib == true)
                                    {
                                        if (i >= 0)
                                        {
                                            targetRow[sResultName] = Utils.StringTime2(Convert.ToInt32(cc));
                                        }
                                    }
                                    else
                                    {
                                        targetRow[sResultName] = "";
                                    }
                                }
                                else
                                {
                                    targetRow[sResultName] = "";
                                }
                            }
                            else if (sResultName.ToLower().CompareTo("folder") == 0)
                            {
                                bool bReplaced = false;
                                string strFolderName = sourceRow[sResultName].ToString();

                                foreach (KeyValuePair<string, string> vols in dictVolumes)
                                {
                                    if (strFolderName.StartsWith(vols.Key))
                                    {
                                        targetRow[sResultName] = strFolderName.Replace(vols.Key, vols.Value);
                                        bReplaced = true;
                                        break;
                                    }
                                }

                                if (!bReplaced)
                                {
                                    targetRow[sResultName] = sourceRow[sResultName];
                                }
                            }
                            else
                            {
                                targetRow[sResultName] = sourceRow[sResultName];
                            }
                        }
                        else
                        {
                            // date_added is matched case-insensitively. A value the current
                            // culture can parse is copied unchanged. Otherwise an
                            // invariant-culture parse that allows white space stores the resulting
                            // DateTime. A value that neither parse accepts leaves the cell unset,
                            // and the initial DateTime.Now is only a placeholder that TryParse
                            // overwrites.
                            DateTime dt = DateTime.Now;

                            if (DateTime.TryParse(sourceRow[sResultName].ToString(), out dt))
                            {
                                targetRow[sResultName] = sourceRow[sResultName];
                            }
                            else if (DateTime.TryParse(sourceRow[sResultName].ToString(), CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out dt))
                            {
                                targetRow[sResultName] = DateTime.Parse(sourceRow[sResultName].ToString(), CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces);
                            }
                        }

                    }

                    // The playback path is built from the converted display cells, so it already
                    // carries any drive substitution, and an unset folder or filename cell gives
                    // an empty string. A trailing backslash is ensured before joining, so
                    // "E:\Sounds" becomes "E:\Sounds\".
                    string path = targetRow["folder"].ToString();

                    if (!path.EndsWith("\\"))
                    {
                        path += "\\";
                    }

                    string filename = targetRow["filename"].ToString();
                    // Only the result of substPath goes into tr.FileName; the displayed folder
                    // cell keeps the text it had before substPath.
                    tr.FileName = this.substPath(path) + filename;

                    // The extension check runs only when the folder no longer starts with "<-".
                    // Otherwise the region keeps the activity set from start. When the check runs,
                    // any file not ending in .wav or .bwf (case-insensitive), such as "hit.mp3",
                    // is marked inactive.
                    if (!path.StartsWith("<-"))
                    {
                        string ext = System.IO.Path.GetExtension(tr.FileName).ToLower();
                        if (ext != ".wav" && ext != ".bwf")
                        {
                            tr.isActive = false;
                        }
                    }

                    // Each region is keyed by the source row's id, parsed from its string form.
                    _SoundTimes.Add(Convert.ToInt32(sourceRow["id"].ToString()), tr);
                    _SoundDataTable.Rows.Add(targetRow);
                }
                // Shows rows fetched against the total; in show-all and folder modes both numbers
                // are the same.
                lblWaveForm.Content = String.Format("Displaying {0} of {1} records found", iDataTableRows, iCountRecords);
            }
            dc.Close();
        }

        /// <summary>
        /// Fills the grid from the local SQLite database with the same three query modes and the
        /// same row conversion as FillResultForCubeDB. It has no import-time connection check and
        /// no exception handling, so adapter or count errors propagate to the caller.
        /// </summary>
        public void FillResultForSqlite(int importCount = 0)
        {
            ElveZoData.soundDataTable soundDataTable = new ElveZoData.soundDataTable();
            ElveZoDataTableAdapters.soundTableAdapter ta = new ElveZoDataTableAdapters.soundTableAdapter();
            // The adapter gets its connection from clsGetConnection, which must return a
            // SQLiteConnection for the cast to succeed.
            ta.Connection = (SQLiteConnection)clsGetConnection.GetConnection();

            int iCountRecords;
            int iDataTableRows;

            if (bShowAllHiddenRecords)
            {
                txtBoxSearch1.Text = "";
                txtBoxSearch2.Text = "";
                txtBoxSearch3.Text = "";
                txtBoxSearch4.Text = "";

                // As in the ODBC version, 1 and -1 take the places of settings.iHideMe and
                // settings.iMaxRecords, and the row count doubles as the total.
                ta.FillBy(soundDataTable, cboSearch1.Text, txtBoxSearch1.Text, cboSearch2.Text, txtBoxSearch2.Text, cboSearch3.Text, txtBoxSearch3.Text, cboSearch4.Text, txtBoxSearch4.Text, 1, -1, settings.hideRecordsWithIndexGt1, importCount);
                iCountRecords = iDataTableRows = soundDataTable.Rows.Count;

            }
            else
            {
                if (strShowFolderContent.Length > 0)
                {
                    ta.FillByFolder(soundDataTable, strShowFolderContent, settings.iHideMe, -1);
                    iCountRecords = iDataTableRows = soundDataTable.Rows.Count;
                }
                else
                {
                    // A failure here is not caught, and because the tables are cleared only later,
                    // the previous results stay displayed.
                    ta.FillBy(soundDataTable, cboSearch1.Text, txtBoxSearch1.Text, cboSearch2.Text, txtBoxSearch2.Text, cboSearch3.Text, txtBoxSearch3.Text, cboSearch4.Text, txtBoxSearch4.Text, settings.iHideMe, settings.iMaxRecords, settings.hideRecordsWithIndexGt1, importCount);
                    iDataTableRows = soundDataTable.Rows.Count;

                    DbCommand dbCommand = clsGetConnection.GetCommand();
                    dbCommand.CommandText = ta.CountCommand;

                    using (dbCommand)
                    {
                        // The count runs on a connection taken from clsGetConnection, opened for
                        // this one scalar and closed right after it.
                        dbCommand.Connection = clsGetConnection.GetConnection();
                        dbCommand.Connection.Open();
                        iCountRecords = Convert.ToInt32(dbCommand.ExecuteScalar().ToString());
                        dbCommand.Connection.Close();
                    }
                }
            }

            // Same volume-prefix map as in FillResultForCubeDB; a later duplicate of a serial
            // wins.
            Dictionary<string, string> dictVolumes = new Dictionary<string, string>();

            lock (volumes)
            {
                foreach (var vol in volumes)
                {
                    string mrv = "<-" + vol.Serial + ">::\\";

                    if (dictVolumes.ContainsKey(mrv))
                    {
                        dictVolumes[mrv] = vol.Drive;
                    }
                    else
                    {
                        dictVolumes.Add("<-" + vol.Serial + ">::\\", vol.Drive);
                    }
                }
            }

            _SoundDataTable.Rows.Clear();
            _SoundTimes.Clear();
            iDataTableRows = soundDataTable.Rows.Count;

            // This conversion loop matches the one in FillResultForCubeDB field for field, so the
            // two must be changed together to keep both databases displaying alike.
            foreach (ElveZoData.soundRow sourceRow in soundDataTable.Rows)
            {
                DataRow targetRow = _SoundDataTable.NewRow();
                PlaybackRegion tr = new PlaybackRegion();

                foreach (KeyValuePair<string, SettingsDataGridColumn> kvp in settings.resultColumns)
                {
                    string sResultName = kvp.Key;

                    if (sResultName.CompareTo("start") == 0 || sResultName.CompareTo("length") == 0)
                    {
                        string cc = sourceRow[sResultName].ToString();

                        if (cc != null && cc.Length > 0)
                        {
                            if (sResultName.CompareTo("start") == 0)
                            {
                                // As above, a start of "0" marks the region inactive unless the
                                // value is empty, in which case isActive stays at its default.
                                tr.isActive = (cc.Trim() == "0" ? false : true);
                                tr.Start = Convert.ToDouble(cc, CultureInfo.InvariantCulture);
                                targetRow[sResultName] = Utils.StringTime((long)tr.Start);
                            }
                            else
                            {
                                tr.Length = Convert.ToDouble(cc, CultureInfo.InvariantCulture);
                                targetRow[sResultName] = Utils.StringTime((long)tr.Length);
                            }
                        }
                    }
                    else if (sResultName.ToLower().CompareTo("date_added") != 0)
                    {
                        if (sResultName.CompareTo("timecode") == 0)
                        {
                            string cc = sourceRow[sResultName].ToString();

                            if (cc != null && cc.Length > 0)
                            {
                                int i;
                                bool ib = int.TryParse(cc, out i);

                                if (ib == true)
                                {
                                    if (i >= 0)
                                    {
                                        targetRow[sResultName] = Utils.StringTime2(Convert.ToInt32(cc));
                                    }
                                }
                                else
                                {
                                    targetRow[sResultName] = "";
                                }
                            }
                            else
                            {
                                targetRow[sResultName] = "";
                            }
                        }
                        else if (sResultName.ToLower().CompareTo("folder") == 0)
                        {
                            bool bReplaced = false;
                            string strFolderName = sourceRow[sResultName].ToString();

                            foreach (KeyValuePair<string, string> vols in dictVolumes)
                            {
                                if (strFolderName.StartsWith(vols.Key))
                                {
                                    targetRow[sResultName] = strFolderName.Replace(vols.Key, vols.Value);
                                    bReplaced = true;
                                    break;
                                }
                            }

                            if (!bReplaced)
                            {
                                targetRow[sResultName] = sourceRow[sResultName];
                            }
                        }
                        else
                        {
                            targetRow[sResultName] = sourceRow[sResultName];
                        }
                    }
                    else
                    {
                        DateTime dt = DateTime.Now;

                        // The current culture is tried first; the invariant parse below is used
                        // only when that fails.
                        if (DateTime.TryParse(sourceRow[sResultName].ToString(), out dt))
                        {
                            targetRow[sResultName] = sourceRow[sResultName];
                        }
                        else if (DateTime.TryParse(sourceRow[sResultName].ToString(), CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out dt))
                        {
                            targetRow[sResultName] = DateTime.Parse(sourceRow[sResultName].ToString(), CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces);
                        }
                    }
                }

                string path = targetRow["folder"].ToString();

                if (!path.EndsWith("\\"))
                {
                    path += "\\";
                }

                string filename = targetRow["filename"].ToString();
                tr.FileName = this.substPath(path) + filename;

                // Paths still carrying an unmatched "<-" volume prefix skip the .wav/.bwf test.
                if (!path.StartsWith("<-"))
                {
                    string ext = System.IO.Path.GetExtension(tr.FileName).ToLower();
                    if (ext != ".wav" && ext != ".bwf")
                    {
                        tr.isActive = false;
                    }
                }

                _SoundTimes.Add(Convert.ToInt32(sourceRow["id"].ToString()), tr);
                _SoundDataTable.Rows.Add(targetRow);
            }
            lblWaveForm.Content = String.Format("Displaying {0} of {1} records found", iDataTableRows, iCountRecords);
        }

        /// <summary>
        /// Runs once the grid has generated its columns, because the menu and the saved layout need
        /// the actual column objects. It builds the header context menu: Show All, Reset to
        /// Defaults, a separator, then one checkable item for each settings.resultColumns entry
        /// whose key equals a grid header with brackets removed. Items appear in settings order,
        /// not grid order.
        /// </summary>
        private void dataGridResults_AutoGeneratedColumns(object sender, EventArgs e)
        {
            cxMenuResults = new System.Windows.Controls.ContextMenu();

            System.Windows.Controls.MenuItem mnuItemShowAll = new System.Windows.Controls.MenuItem();
            mnuItemShowAll.Header = "Show All";
            mnuItemShowAll.IsCheckable = false;
            cxMenuResults.Items.Add(mnuItemShowAll);
            mnuItemShowAll.Click += new System.Windows.RoutedEventHandler(dataGridResultsShowAll_Click);

            System.Windows.Controls.MenuItem mnuItemResetToDefaults = new System.Windows.Controls.MenuItem();
            mnuItemResetToDefaults.Header = "Reset to Defaults";
            mnuItemResetToDefaults.IsCheckable = false;
            cxMenuResults.Items.Add(mnuItemResetToDefaults);
            mnuItemResetToDefaults.Click += new System.Windows.RoutedEventHandler(dataGridResultsRestoreDefaults_Click);

            Separator sep = new Separator();
            cxMenuResults.Items.Add(sep);

            foreach (KeyValuePair<string, SettingsDataGridColumn> kvp in settings.resultColumns)
            {
                foreach (var dgc in this.dataGridResults.Columns)
                {
                    string strHeader = dgc.Header.ToString().Replace("[", "").Replace("]", "");

                    if (kvp.Key.CompareTo(strHeader) == 0)
                    {
                        System.Windows.Controls.MenuItem mnuItemResult = new System.Windows.Controls.MenuItem();
                        mnuItemResult.Header = dgc.Header;
                        // IsChecked is set before the Checked and Unchecked handlers are attached
                        // below, so building the menu does not write back into settings.
                        mnuItemResult.IsChecked = (kvp.Value.Visilibity == true ? true : false);

                        // hide_me is always hidden, whatever its saved visibility.
                        dgc.Visibility = (kvp.Value.Visilibity == true && kvp.Key.ToString().CompareTo("hide_me") != 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden);

                        // A DisplayWidth or DisplayOrder of -1 means no saved value, so the grid's
                        // generated width or position is kept.
                        if (kvp.Value.DisplayWidth != -1.0)
                        {
                            dgc.Width = (Microsoft.Windows.Controls.DataGridLength)kvp.Value.DisplayWidth;
                        }

                        if (kvp.Value.DisplayOrder != -1)
                        {
                            dgc.DisplayIndex = kvp.Value.DisplayOrder;
                        }

                        // hide_me and path get their layout applied but no menu item, so the user
                        // cannot toggle them; the break also ends the header search for this key.
                        if (kvp.Key.ToString().CompareTo("hide_me") == 0 || kvp.Key.ToString().CompareTo("path") == 0)
                        {
                            break;
                        }

                        cxMenuResults.Items.Add(mnuItemResult);

                        mnuItemResult.Click += new System.Windows.RoutedEventHandler(this.dataGridResultsMenuItem_Click);
                        mnuItemResult.Checked += new System.Windows.RoutedEventHandler(this.dataGridResultsMenuItem_Checked);
                        mnuItemResult.Unchecked += new System.Windows.RoutedEventHandler(this.dataGridResultsMenuItem_Unchecked);
                        // A key matches at most one header, so the inner search stops at the first
                        // match.
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// The items are not IsCheckable, so WPF does not toggle them on click. This handler flips
        /// IsChecked itself, which in turn raises the Checked or Unchecked handler.
        /// </summary>
        private void dataGridResultsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.MenuItem mnuItem = sender as System.Windows.Controls.MenuItem;

            if (mnuItem.IsChecked)
            {
                mnuItem.IsChecked = false;
            }
            else
            {
                mnuItem.IsChecked = true;
            }
        }

        /// <summary>
        /// Hides a column when its menu item is unchecked, unless it is the last column marked
        /// visible in settings.
        /// </summary>
        private void dataGridResultsMenuItem_Unchecked(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.MenuItem mnuItem = sender as System.Windows.Controls.MenuItem;
            string sHeader = mnuItem.Header.ToString();

            if (settings.resultColumns.ContainsKey(sHeader.Replace("[", "").Replace("]", "")))
            {
                int iCount = 0;
                SettingsDataGridColumn col;

                foreach (KeyValuePair<string, SettingsDataGridColumn> kvp in settings.resultColumns)
                {
                    col = kvp.Value;

                    if (col.Visilibity)
                    {
                        iCount++;
                    }
                }

                // With one visible column left, the item is checked again, which raises the
                // Checked handler and keeps that column shown.
                if (iCount == 1)
                {
                    mnuItem.IsChecked = true;
                    ShowMessageBox(true, "\r\n           At least one Column needs to be left Visible!!", false);
                    return;
                }

                sHeader = sHeader.Replace("[", "").Replace("]", "");
                settings.resultColumns[sHeader].Visilibity = false;
                string strHeader;

                // Before hiding, every grid column's current width and position are saved into
                // settings, so manual resizing and reordering survive. Each bracket-stripped grid
                // header is looked up as a key in settings.resultColumns.
                foreach (var dgc in this.dataGridResults.Columns)
                {
                    strHeader = dgc.Header.ToString().Replace("[", "").Replace("]", "");
                    settings.resultColumns[strHeader].DisplayWidth = dgc.ActualWidth;
                    settings.resultColumns[strHeader].DisplayOrder = dgc.DisplayIndex;

                    if (sHeader.CompareTo(strHeader) == 0)
                    {
                        dgc.Visibility = System.Windows.Visibility.Hidden;
                    }
                }
            }
        }

        /// <summary>
        /// Shows the column again and saves the current layout of every column, as the Unchecked
        /// handler does but without its last-column check.
        /// </summary>
        private void dataGridResultsMenuItem_Checked(object sender, RoutedEventArgs e)
        {
            // The item is taken from e.Source, not sender.
            System.Windows.Controls.MenuItem mnuItem = e.Source as System.Windows.Controls.MenuItem;
            string sHeader = mnuItem.Header.ToString();

            if (settings.resultColumns.ContainsKey(sHeader.Replace("[", "").Replace("]", "")))
            {
                sHeader = sHeader.Replace("[", "").Replace("]", "");
                settings.resultColumns[sHeader].Visilibity = true;
                string strHeader;

                foreach (var dgc in this.dataGridResults.Columns)
                {
                    strHeader = dgc.Header.ToString().Replace("[", "").Replace("]", "");
                    settings.resultColumns[strHeader].DisplayWidth = dgc.ActualWidth;
                    settings.resultColumns[strHeader].DisplayOrder = dgc.DisplayIndex;

                    if (sHeader.CompareTo(strHeader) == 0)
                    {
                        dgc.Visibility = System.Windows.Visibility.Visible;
                    }
                }
            }
        }

        /// <summary>
        /// After a drag reorder, copies every column's width and DisplayIndex into settings so the
        /// new layout is kept.
        /// </summary>
        private void dataGridResults_ColumnReordered(object sender, Microsoft.Windows.Controls.DataGridColumnEventArgs e)
        {
            string strHeader;

            foreach (var dgc in this.dataGridResults.Columns)
            {
                strHeader = dgc.Header.ToString().Replace("[", "").Replace("]", "");
                settings.resultColumns[strHeader].DisplayWidth = dgc.ActualWidth;
                settings.resultColumns[strHeader].DisplayOrder = dgc.DisplayIndex;
            }
        }

        /// <summary>
        /// Makes every grid column visible and records it as visible in settings, along with its
        /// current width and position.
        /// </summary>
        private void dataGridResultsShowAll_Click(object sender, RoutedEventArgs e)
        {
            string strHeader;

            foreach (var dgc in this.dataGridResults.Columns)
            {
                strHeader = dgc.Header.ToString().Replace("[", "").Replace("]", "");
                dgc.Visibility = System.Windows.Visibility.Visible;
                settings.resultColumns[strHeader].DisplayWidth = dgc.ActualWidth;
                settings.resultColumns[strHeader].DisplayOrder = dgc.DisplayIndex;
                settings.resultColumns[strHeader].Visilibity = true;
            }
        }

        private void dataGridResultsRestoreDefaults_Click(object sender, RoutedEventArgs e)
        {
            settings.SetDefaultValuesResultsGrid();

            cxMenuResults.Items.Clear();

            System.Windows.Controls.MenuItem mnuItemShowAll = new System.Windows.Controls.MenuItem();
            mnuItemShowAll.Header = "Show All";
            mnuItemShowAll.IsCheckable = false;
            cxMenuResults.Items.Add(mnuItemShowAll);
            mnuItemShowAll.Click += new System.Windows.RoutedEventHandler(dataGridResultsShowAll_Click);

            System.Windows.Controls.MenuItem mnuItemResetToDefaults = new System.Windows.Controls.MenuItem();
            mnuItemResetToDefaults.Header = "Reset to Defaults";
            mnuItemResetToDefaults.IsCheckable = false;
            cxMenuResults.Items.Add(mnuItemResetToDefaults);
            mnuItemResetToDefaults.Click += new System.Windows.RoutedEventHandler(dataGridResultsRestoreDefaults_Click);

            Separator sep = new Separator();
            cxMenuResults.Items.Add(sep);

            foreach (KeyValuePair<string, SettingsDataGridColumn> kvp in settings.resultColumns)
            {
                foreach (var dgc in this.dataGridResults.Columns)
                {
                    string strHeader = dgc.Header.ToString().Replace("[", "").Replace("]", "");

                    if (kvp.Key.CompareTo(strHeader) == 0)
                    {
                        System.Windows.Controls.MenuItem mnuItemResult = new System.Windows.Controls.MenuItem();
                        mnuItemResult.Header = dgc.Header;
                        mnuItemResult.IsChecked = true;

                        if (kvp.Value.DisplayWidth != -1.0)
                        {
                            dgc.Width = (Microsoft.Windows.Controls.DataGridLength)kvp.Value.DisplayWidth;
                        }

                        if (kvp.Value.DisplayOrder != -1)
                        {
                            dgc.DisplayIndex = kvp.Value.DisplayOrder;
                        }

                        // The check mark is set before the handlers are attached, so Unchecked
                        // does not fire and the last-visible-column rule is not applied to the
                        // defaults.
                        if (kvp.Value.Visilibity == false)
                        {
                            mnuItemResult.IsChecked = false;
                            dgc.Visibility = System.Windows.Visibility.Hidden;
                        }
                        else
                        {
                            dgc.Visibility = System.Windows.Visibility.Visible;
                        }

                        cxMenuResults.Items.Add(mnuItemResult);

                        mnuItemResult.Click += new System.Windows.RoutedEventHandler(this.dataGridResultsMenuItem_Click);
                        mnuItemResult.Checked += new System.Windows.RoutedEventHandler(this.dataGridResultsMenuItem_Checked);
                        mnuItemResult.Unchecked += new System.Windows.RoutedEventHandler(this.dataGridResultsMenuItem_Unchecked);
                    }
                }
            }
        }

        /// <summary>
        /// Stops playback, then walks up the visual tree from the clicked element to the nearest
        /// cell or column header. A click on a cell, or on something inside neither, starts the
        /// main-menu storyboard. A click on a header attaches the results context menu to that
        /// header.
        /// </summary>
        private void dataGridResults_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            this._SoundPlayer.Stop();

            DependencyObject dep = (DependencyObject)e.OriginalSource;

            while ((dep != null) && !(dep is Microsoft.Windows.Controls.DataGridCell) && !(dep is Microsoft.Windows.Controls.Primitives.DataGridColumnHeader))
            {
                dep = VisualTreeHelper.GetParent(dep);
            }

            if (dep == null)
            {
                this.ShowMainMenu_BeginStoryboard.Storyboard.Begin();
            }
            else
            {
                if (dep is Microsoft.Windows.Controls.DataGridCell)
                {
                    this.ShowMainMenu_BeginStoryboard.Storyboard.Begin();
                }
                else if (dep is Microsoft.Windows.Controls.Primitives.DataGridColumnHeader)
                {
                    Microsoft.Windows.Controls.Primitives.DataGridColumnHeader dgch = dep as Microsoft.Windows.Controls.Primitives.DataGridColumnHeader;
                    dgch.ContextMenu = this.cxMenuResults;
                };
            }
        }

        /// <summary>
        /// Double-click opens the file in the wave editor only while the matching menu option is
        /// checked.
        /// </summary>
        private void dataGridResults_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (this.mnuDoubleClickToOpen.IsChecked)
            {
                this.OpenInWaveEditor();
            }
        }

        /// <summary>
        /// A left click passes null, so dgdGlobalRowChanged works from the grid's current selection
        /// instead of a given row.
        /// </summary>
        private void dgdGlobal_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            dgdGlobalRowChanged(null);
        }

        /// <summary>
        /// Handled is set so the grid does not also act on these keys, for example moving to the
        /// next row on Return or to the next cell on Left and Right. Ctrl is read through the
        /// Windows Forms ModifierKeys property, and Ctrl+Return is swallowed without retriggering.
        /// </summary>
        private void dgdGlobal_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Return:
                    if ((System.Windows.Forms.Control.ModifierKeys & Keys.Control) != Keys.Control) {
                        RetriggerPlayback();
                    }
                    e.Handled = true;
                    break;

                case Key.Oem3:
                    RetriggerPlayback();
                    e.Handled = true;                               // `/~ key to retrigger playback
                    break;

                case Key.Left:
                    SkipReverse();
                    e.Handled = true;
                    break;

                case Key.Right:
                    SkipForward();
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// The row-moving keys are handled on key-up, after the grid has moved the selection on
        /// key-down, so dgdGlobalRowChanged sees the new row. The old waveform image is cleared
        /// first.
        /// </summary>
        private void dgdGlobal_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Down:
                    imgWaveform.Source = null;
                    dgdGlobalRowChanged(null);
                    e.Handled = true;
                    break;

                case Key.Up:
                    imgWaveform.Source = null;
                    dgdGlobalRowChanged(null);
                    e.Handled = true;
                    break;

                case Key.Space:
                    // The first Space while bFirstIndex is set loads the selected row's file info
                    // and hides the label instead of starting playback; later presses start or
                    // stop the transport.
                    if (bFirstIndex)
                    {
                        bFirstIndex = false;

                        lblWaveForm.Visibility = System.Windows.Visibility.Hidden;
                        SelectedRow sr = GetFileInfo();
                        dgdGlobalRowChanged(sr);
                    }
                    else
                    {
                        TransportStartStop();
                    }

                    e.Handled = true;
                    break;

                case Key.PageUp:
                    imgWaveform.Source = null;
                    dgdGlobalRowChanged(null);
                    e.Handled = true;
                    break;

                case Key.PageDown:
                    imgWaveform.Source = null;
                    dgdGlobalRowChanged(null);
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// Returns the current details' sample rate: the Value of the row whose Field is
        /// "sample_rate", parsed as an int, or 0 when that row is absent or not an integer. Any
        /// combo selection other than index 0 replaces it with the forced rate.
        /// </summary>
        private int DetailsSampleRate()
        {
            int iRate = 0;

            // detailsTable is locked while its rows are read, so any writer that locks it cannot
            // change them mid-scan.
            lock (detailsTable) { 
                foreach (DataRow dr in detailsTable.Rows)
                {
                    string field = dr["Field"].ToString();
                    string value = dr["Value"].ToString();

                    if (field.CompareTo("sample_rate") == 0)
                    {
                        // TryParse already stores the number; the ternary converts the same text
                        // again, or sets 0 when parsing fails.
                        iRate = (int.TryParse(value, out iRate) ? Convert.ToInt32(value) : 0);
                        break;
                    }
                }
            }

            if (cmbSampleRate.SelectedIndex != 0)
            {
                iRate = ForcedSampleRate();
            }

            return iRate;
        }

        /// <summary>
        /// Maps the combo index to a fixed rate, so index 4 gives 96000. Index 0, or any index
        /// outside 1 to 6, gives 0.
        /// </summary>
        private int ForcedSampleRate()
        {
            int iRate = 0;

            switch (cmbSampleRate.SelectedIndex)
            {
                case 1:
                    iRate = 44100;
                    break;

                case 2:
                    iRate = 48000;
                    break;

                case 3:
                    iRate = 88200;
                    break;

                case 4:
                    iRate = 96000;
                    break;

                case 5:
                    iRate = 176400;
                    break;

                case 6:
                    iRate = 192000;
                    break;

                case 0:
                    break;
            }

            // Every call also copies the pitch slider into the player, so DetailsSampleRate
            // applies the pitch only when a rate is forced.
            _SoundPlayer.Pitch = (float)sliderPitch.Value;

            return iRate;
        }

        /// <summary>
        /// On a new selection, any previous waveform is reset and its image cleared, and playback
        /// stops through StopSoft. Loading the new row is left to the mouse and key-up handlers.
        /// </summary>
        private void dgdGlobal_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (WF2 != null)
                WF2.Reset();

            imgWaveform.Source = null;
            _SoundPlayer.StopSoft();
        }

        /// <summary>
        /// Turns a database field name into a display title. Underscores become spaces and square
        /// brackets are removed; the first character and each one after a space are upper-cased,
        /// and all others are lower-cased. For example, "[sample_rate]" becomes "Sample Rate". A
        /// name that is empty after bracket removal makes Substring throw.
        /// </summary>
        private string PimpMyDBField(string sName)
        {
            string strName = sName.Replace("_", " ").ToString();
            strName = strName.Replace("[", "").ToString();
            strName = strName.Replace("]", "").ToString();

            string strReturnString = strName.Substring(0, 1).ToUpper();

            // Each character's case depends only on the character before it in the cleaned name,
            // so "BIT__DEPTH" gives "Bit  Depth", keeping both spaces.
            for (int i = 1; i < strName.Length; i++)
            {
                string x = strName.Substring(i - 1, 1);
                switch (x)
                {
                    case " ":
                        strReturnString = strReturnString.ToString() + strName.Substring(i, 1).ToUpper();
                        break;

                    default:
                        strReturnString = strReturnString.ToString() + (strName.Substring(i, 1)).ToLower();
                        break;
                }
            };

            return strReturnString.ToString();
        }
    }
}

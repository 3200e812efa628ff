/*
 * Menu and event handlers of the main window: deleting the current database file, clearing every
 * record, drag-and-drop onto the import, group and library trees, and choosing and applying a
 * drive-serial remapping. They share window state: settings (current database path, MRU list,
 * substitution serial and drive), the dbc connection field, the volumes list, and the static
 * connection choice in clsGetConnection. After a handler changes the database or the mapping, it
 * calls FillResults to refresh the results grid.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Media.TextFormatting;
using System.Windows.Shapes;
using ElveZo;
using System.Linq;
using WPFMessageBoxTextFormatting;
using Microsoft.Win32;
using WPFTextSearchHighlighter;

namespace ElveZo
{
    public partial class WindowMain : Window, System.Windows.Forms.IWin32Window
    {
        private void deleteCurrentDB(object sender, RoutedEventArgs e)
        {
            // A path starting with "(S)" is a cubeSQL server database, not a local file, so it
            // cannot be removed with File.Delete.
            if (settings.strDatabase.StartsWith("(S)"))
            {
                ShowMessageBox(true, "       Can NOT Delete a cubeSQL Database!!!\r\n  This needs to be done from the cubeSQL Server", false);
            }
            else
            {
                // Deletion only goes ahead when ShowQuestion returns 6; any other answer leaves
                // everything untouched.
                if (ShowQuestion("Do you want to delete current database ?", settings.strDatabase) == 6)
                {
                    // The open connection is closed before deleting, so that it does not hold the
                    // database file open during File.Delete.
                    if (dbc != null)
                        dbc.Close();

                    try
                    {
                        File.Delete(settings.strDatabase);
                        FileInfo fi1 = new FileInfo(settings.strDatabase);

                        // Only the first MRU entry whose path contains the deleted path is
                        // removed. Because the match is a substring test, a longer path that
                        // contains this one can match too.
                        for (int idx = 0; idx < settings.MRUDatabases.Count; idx++)
                        {
                            if (settings.MRUDatabases[idx].Path.Contains(settings.strDatabase))
                            {
                                settings.MRUDatabases.RemoveAt(idx);
                                break;
                            }
                        }

                        cmbDBHotSwap.Items.Refresh();
                        // If any hot-swap entries remain, the first one becomes the current
                        // database: the labels, the connection kind and the connection name are
                        // all set from it before a new controller is opened and the grid is
                        // refilled.
                        if (cmbDBHotSwap.Items.Count > 0)
                        {
                            cmbDBHotSwap.SelectedIndex = 0;
                            settings.strDatabase = ((cmbDBHotSwapItem)cmbDBHotSwap.Items[0]).Path;
                            lblDBHotSwap.Content = Utils.TruncatePath(settings.strDatabase, 40);
                            lblDBHotSwap.ToolTip = settings.strDatabase;
                            lblDBLocation.Content = Utils.TruncatePath(settings.strDatabase, 40);
                            lblDBLocation.ToolTip = settings.strDatabase;

                            // The same "(S)" prefix rule as above picks the connection kind for
                            // the next database.
                            if ((settings.strDatabase).StartsWith("(S)"))
                            {
                                clsGetConnection.whichCon = "cube";
                            }
                            else
                            {
                                clsGetConnection.whichCon = "sqlite";
                            }

                            clsGetConnection.dbName = settings.strDatabase;
                            dbc = new DatabaseController_New();
                            dbc.Open();
                            FillResults(false, 0);
                            lblInfo.Content = "DATABASE DELETED!!";
                            InfoAnimation_BeginStoryboard.Storyboard.Begin();
                        }
                        else
                        {
                            // With no database left to switch to, the grid is only emptied and dbc
                            // is not reopened.
                            dataGridResults.Items.Clear();
                        }

                    }
                    catch (Exception ex)
                    {
                        // When the delete fails but the file is still there, the connection closed
                        // earlier is reopened so the window keeps a working database.
                        if (dbc != null && File.Exists(settings.strDatabase))
                            dbc.Open();
                        ShowError("DeleteDatabase", ex.Message);
                    }
                }
            }
        }

        private void mnuDeleteCurrentDatabase_Click(object sender, RoutedEventArgs e)
        {
            deleteCurrentDB(sender, e);
        }

        private void mnuClearDatabaseRecords_Click(object sender, RoutedEventArgs e)
        {
            // This local controller hides the dbc field, so the window's own connection is neither
            // used nor closed here.
            DatabaseController_New dbc = new DatabaseController_New();
            // The privilege check runs only if Open succeeds, because && stops at the first false
            // value.
            if (dbc.Open() && ChkPrevileges("DELETE", dbc))
            {
                if (ShowQuestion("Do you want to delete all records in current database ?", "") == 6)
                {
                    // The connection is closed on every path once privileges have been checked.
                    dbc.deleteAllRecords();
                    dbc.Close();
                    FillResults(false, 0);
                    lblInfo.Content = "RECORDS CLEARED!!";
                    InfoAnimation_BeginStoryboard.Storyboard.Begin();
                }
                else
                    dbc.Close();
            }
            else
                dbc.Close();
        }



        private void treeImports_Drop(object sender, DragEventArgs e)
        {
            // Only drops that carry a file drop list are handled; any other data is ignored.
            if (e.Data is DataObject && ((DataObject)e.Data).ContainsFileDropList())
                try
                {
                    String[] FileList = ((String[])e.Data.GetData(DataFormats.FileDrop));
                    // Only the first dropped path is examined. An empty list or a failed cast
                    // throws, and the catch below only logs it.
                    FileInfo fi = new FileInfo(FileList[0]);

                    // Only a path with an empty extension opens the import dialog. It is shown
                    // modally and uses the window's current dbc.
                    if ((fi.Extension == ""))
                    {
                        WindowImport wi = new WindowImport(dbc, this);
                        wi.ShowDialog();
                    }
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Error, "treeImportsError: " + ex);
                }
        }

        private void treeGroup_Drop(object sender, DragEventArgs e)
        {
            // Works the same way as the import tree drop: the first dropped path, if it has no
            // extension, opens the modal import dialog.
            if (e.Data is DataObject && ((DataObject)e.Data).ContainsFileDropList())
                try
                {
                    String[] FileList = ((String[])e.Data.GetData(DataFormats.FileDrop));
                    FileInfo fi = new FileInfo(FileList[0]);

                    if ((fi.Extension == ""))
                    {
                        WindowImport wi = new WindowImport(dbc, this);
                        wi.ShowDialog();
                    }
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Error, "treeGroupError: " + ex);
                }
        }

        private void treeLibrary_Drop(object sender, DragEventArgs e)
        {
            // Only a file drop list is accepted, and any exception while reading it is logged
            // under its own tag.
            if (e.Data is DataObject && ((DataObject)e.Data).ContainsFileDropList())
                try
                {
                    String[] FileList = ((String[])e.Data.GetData(DataFormats.FileDrop));
                    FileInfo fi = new FileInfo(FileList[0]);
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Error, "treeLibraryError: " + ex);
                }
        }



        private void chkContinue_Unchecked(object sender, RoutedEventArgs e)
        {
            // Unchecking Continue also forces Shuffle off.
            chkShuffle.IsChecked = false;
        }

        private void btnSettingsDriveMap_Click(object sender, RoutedEventArgs e)
        {
            // The "from" list always starts with an empty entry. The saved substitution serial, if
            // any, comes second, followed by the distinct numeric serials taken from the stored
            // ids.
            List<string> allIds = dbc.GetHDIds();
            List<string> fromList = new List<string>();
            fromList.Add("");
            if (settings.substSerial.Length > 0) fromList.Add(settings.substSerial);
            bool bHasSubst = false;

            Dictionary<string, string> ids = new Dictionary<string, string>();

            if (allIds.Count > 0)
            {
                foreach (string id in allIds)
                {
                    string[] hdInLabel;
                    // Only ids longer than maxListLength are parsed. The text before the first '>'
                    // loses its first two characters, so for example "xx12345>rest" gives "12345".
                    if (id.Length > maxListLength)
                    {
                        hdInLabel = id.Split('>');
                        if (hdInLabel.Length > 0 && hdInLabel[0].Length > 2)
                        {
                            bool bBreak = false;
                            string ss = hdInLabel[0].Substring(2);
                            if (settings.substSerial.Length > 0)
                            {
                                // A serial equal to the saved one is flagged and not added again,
                                // because it already sits at index 1.
                                if (ss.CompareTo(settings.substSerial) == 0) bBreak = bHasSubst = true;
                            }
                            if (!bBreak)
                            {
                                int an = -1;
                                bool isNumeric = int.TryParse(ss, out an);
                                if (isNumeric)
                                {
                                    // The dictionary is used only to drop duplicate serials; its
                                    // values stay empty.
                                    if (!ids.ContainsKey(ss)) ids.Add(ss, "");
                                }
                            }
                        }
                    }
                }
            }

            fromList.AddRange(ids.Keys);

            cmbReMapingIDFrom.Items.Clear();
            foreach (String s in fromList)
            {
                cmbReMapingIDFrom.Items.Add(s);
            }
            
            // Index 1 is selected only when the saved serial was actually found among the ids.
            // Otherwise the empty entry is chosen, even if the saved serial is listed.
            if (bHasSubst)
            {
                cmbReMapingIDFrom.SelectedIndex = 1;
            }
            else
            {
                cmbReMapingIDFrom.SelectedIndex = 0;
            }

            bool bFound = false;
            cmbReMapingIDTo.Items.Clear();
            cmbReMapingIDTo.Items.Add("");
            // The "to" list follows the same pattern: an empty entry, then the saved drive, then
            // the drives of volumes without the NoRootDirectory flag, skipping the saved drive.
            if (settings.substDrive.Length>0) cmbReMapingIDTo.Items.Add(settings.substDrive);

            foreach (MountedVolume mv in volumes)
            {
                if ((mv.Type & DriveType.NoRootDirectory) != DriveType.NoRootDirectory)
                {
                    bool bBreak = false;
                    if (settings.substDrive.Length > 0)
                    {
                        if (mv.Drive.CompareTo(settings.substDrive) == 0) bBreak = bFound = true;
                    }
                    if (!bBreak) cmbReMapingIDTo.Items.Add(mv.Drive);
                }
            }

            if (bFound)
            {
                cmbReMapingIDTo.SelectedIndex = 1;
            }
            else
            {
                cmbReMapingIDTo.SelectedIndex = 0;
            }
        }

        private void btnReMappingSelect_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens until both combos have a selection.
            if (cmbReMapingIDFrom.SelectedValue == null || cmbReMapingIDTo.SelectedValue == null) return;

            string from = cmbReMapingIDFrom.SelectedValue.ToString();
            string to = cmbReMapingIDTo.SelectedValue.ToString();
            
            // With drive mapping on and both values non-empty, the chosen serial is written
            // straight onto the first volume whose drive matches, then saved in settings.
            if (settings.bDriveMapping && from.Length > 0 && to.Length > 0)
            {
                // volumes is locked so this change does not interleave with other code that locks
                // the same list.
                lock (volumes)
                {
                    int no = 0;
                    foreach (MountedVolume mv in volumes)
                    {
                        if (mv.Drive == to)
                        {
                            mv.Serial = from;
                            break;
                        }
                        no++;
                    }
                }
                settings.substSerial = from;
                settings.substDrive = to;
            }
            else
            {
                // In every other case, including an empty from or to value, the values are only
                // saved and the volume list is rebuilt by FillVolumes.
                settings.substSerial = from;
                settings.substDrive = to;
                FillVolumes();
            }

            // The results are refilled on both paths so the grid reflects the new mapping.
            FillResults(false, 0);
        }
    }
}

/*
 * Keeps the main window's database indexes in line with the four search-field combos, runs the
 * taglist context menu, handles a few main-menu and command-bar visuals, and cuts a byte range of
 * an audio file into a new region file. Each taglist handler first runs the taglist hide-menu
 * storyboard. The handlers then work on the shared taglistFiles table, which bradavanTaglist
 * displays. The removal handlers copy the rows to keep into a fresh table from CreateTagListTable
 * and compare row counts to see whether anything changed. Only then do they refill taglistFiles
 * and pick a new current row. Region files go through CreateRegionFile, which picks a writer from
 * the source file's extension and logs the transfer whether or not the write succeeded.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Documents;
using System.Windows.Shapes;
using System.Windows.Media.Animation;

using System.Windows.Forms;
using System.Runtime.InteropServices;

using System.Data;
using System.IO;
using System.Data.SQLite;

using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;

using System.Media;

using ElveZo.Configuration;

using TaskDialogInterop;


using System.Windows.Threading;


using Microsoft.Windows.Controls;

using System.ComponentModel;
using System.Runtime.CompilerServices;

using Microsoft.VisualBasic;

using System.Windows.Markup;

using System.Windows.Interop;

using com.izArtTFTD.ExtLibs.Input;

using Un4seen.Bass;

using System.Resources;

namespace ElveZo
{
    /// <summary>
    /// Interaction logic for WindowMain.xaml
    /// </summary>



    public partial class WindowMain : System.Windows.Window, System.Windows.Forms.IWin32Window
    {

        /// <summary>
        /// Builds one index column list from each of the four search combos and hands all four to
        /// CreateIndex on a newly opened database controller. A "+" in a combo entry becomes ",",
        /// so an entry such as "Artist+Title" reaches CreateIndex as "Artist,Title". Errors raised
        /// while opening or indexing are shown to the user. Anything thrown outside that inner
        /// block is swallowed silently by the outer catch.
        /// </summary>
        void rebuildIndexes()
        {
            try
            {
                // If any of the four combos has no selection, SelectedItem is null and ToString
                // throws here. The outer catch absorbs that, so no index is rebuilt and no error
                // is shown.
                string[] aIndexes = new string[4] { cboSearch1.SelectedItem.ToString().Replace("+",","),
                                                    cboSearch2.SelectedItem.ToString().Replace("+",","),
                                                    cboSearch3.SelectedItem.ToString().Replace("+", ","),
                                                    cboSearch4.SelectedItem.ToString().Replace("+",",") };


                // A new controller is created on every call and closed in the finally below, so no
                // connection outlives a single rebuild.
                DatabaseController_New currentDB = new DatabaseController_New();

                try
                {
                    // The early return still passes through the finally, so Close runs even when
                    // Open failed.
                    if (!currentDB.Open())
                    {
                        ShowError("rebuildIndexes", "Couldn't open current database");
                        return;
                    }

                    currentDB.CreateIndex(aIndexes);
                }
                catch (Exception ex)
                {
                    ShowError("rebuildIndexes", ex.Message);
                    return;
                }
                finally
                {
                    // Runs after a successful index build, after a failed Open and after a caught
                    // exception alike.
                    currentDB.Close();
                }            
            }
            catch {  }
        }


        /// <summary>
        /// Stores the chosen field in settings before rebuilding, because rebuildIndexes reads the
        /// combos themselves rather than settings. With the thesaurus box checked, the second combo
        /// is moved to the same index. If that changes cboSearch2's selection, its own handler
        /// fires and rebuilds the indexes a second time.
        /// </summary>
        private void cboSearch1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection, for example while the combo's items are being replaced, is ignored
            // so that rebuildIndexes never sees an empty first field from this handler.
            if (cboSearch1.SelectedItem == null)
                return;

            settings.strSearch1Field = cboSearch1.SelectedItem.ToString();
            rebuildIndexes();

            if (chkThesaurus.IsChecked == true)
            {
                cboSearch2.SelectedIndex = cboSearch1.SelectedIndex;
            }


        }

        /// <summary>
        /// Same pattern as the first combo: save the field name to settings, then rebuild all four
        /// indexes from the current combo selections.
        /// </summary>
        private void cboSearch2_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cboSearch2.SelectedItem == null)
                return;

            settings.strSearch2Field = cboSearch2.SelectedItem.ToString();
            rebuildIndexes();

        }

        private void cboSearch3_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cboSearch3.SelectedItem == null)
                return;

            settings.strSearch3Field = cboSearch3.SelectedItem.ToString();
            rebuildIndexes();

        }

        private void cboSearch4_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cboSearch4.SelectedItem == null)
                return;

            settings.strSearch4Field = cboSearch4.SelectedItem.ToString();
            rebuildIndexes();
        }


        //
        // Taglist handlers
        //

        private DataTable CreateTagListTable()
        {
            // Builds the column layout shared by all taglist copies. "_" is the Boolean check box
            // column, "Name" holds the file path the handlers compare against, and the remaining
            // columns are text. ImportRow copies values by column name, so these names must match
            // taglistFiles for rows to survive the copy-and-refill cycle intact.
            DataTable tagTemp = new DataTable();
            tagTemp.Columns.Add("_", typeof(System.Boolean));
            tagTemp.Columns.Add("Name", typeof(string));
            tagTemp.Columns.Add("Description", typeof(string));

            tagTemp.Columns.Add("Length", typeof(string));
            tagTemp.Columns.Add("Channels", typeof(string));

            return tagTemp;
        }

        /// <summary>
        /// Removes the files returned by GetFilesInfo from the list only, leaving the disk
        /// untouched. The first pass keeps the unselected rows and remembers the last selected name
        /// in table order. The second pass finds that name among the displayed items and takes the
        /// item after it as the new current one. Example: with rows A, B, C, D and B and C
        /// selected, the remembered name is C, the next displayed item is D, and D becomes current.
        /// If D itself were selected, there is no next item and the first remaining row is chosen.
        /// </summary>
        private void mnuTaglistDeleteFileFromList_Click(object sender, RoutedEventArgs e)
        {
            HideMenuTaglist_BeginStoryboard.Storyboard.Begin();


            List<SelectedRow> aSelectedFilesCheck = GetFilesInfo();
            DataTable tagTemp = CreateTagListTable();
            // Add files that doesn't in aSelectedFilesCheck

            string sLastCurrentName = "";
            bool foundItem = false;
            bool bCurrentFound = false;
            foreach (DataRow dr in taglistFiles.Rows)
            {
                foundItem = false;
                foreach (SelectedRow selectedRowInfo in aSelectedFilesCheck)
                {
                    // The path in the row and the path from the selection are both trimmed and
                    // upper-cased, so differences in case or surrounding spaces still count as a
                    // match.
                    if (dr["Name"].ToString().Trim().ToUpper().CompareTo(selectedRowInfo.sFullPath.Trim().ToUpper()) == 0)
                    {
                        foundItem = true;
                        break;
                    }
                }

                if (!foundItem)
                    tagTemp.ImportRow(dr);
                else
                // save last item before deleted
                {
                    // This is overwritten on every match, so after the loop it holds the last
                    // selected row in table order. It stays empty when nothing matched.
                    sLastCurrentName = dr["Name"].ToString().Trim().ToUpper();
                }

            }


            // search for current item

            bCurrentFound = false;

            foundItem = false;
            // This walks the displayed items before taglistFiles is refilled, so the rows being
            // removed are still in the view. The walk follows view order, which may differ from
            // the table order used above.
            foreach (DataRowView dr in bradavanTaglist.Items)
            {
                DataRow drw = dr.Row;

                string sCurrentName = drw["Name"].ToString().Trim().ToUpper();

                // Two states: search for the remembered name, and once it is found, take the very
                // next item as the successor and stop.
                if (!foundItem)
                {
                    if (sCurrentName.CompareTo(sLastCurrentName) == 0)  // exactly this item need to find
                    {
                        foundItem = true;
                        continue;
                    }
                }
                else
                {
                    // we found last deleted item - use next as current
                    sLastCurrentName = sCurrentName;
                    bCurrentFound = true;
                    break;

                }

            }


            tagTemp.AcceptChanges();

            // Equal counts mean no selected path matched a row, which includes an empty selection.
            // The list and the current item are then left exactly as they were.
            if (tagTemp.Rows.Count == taglistFiles.Rows.Count)  // list wasn't changed
            {
                // Do nothing with the list
                return;
            }

            // The table is emptied and the kept rows are imported back, rather than rows being
            // deleted in place. The bound view therefore sees the reduced set in the original
            // order.
            taglistFiles.Clear();

            foreach (DataRow dr in tagTemp.Rows)
            {
                taglistFiles.ImportRow(dr);
            }
            taglistFiles.AcceptChanges();

            // The successor is looked up again by name in the refreshed view. If two rows share
            // that name, the first one in the view is selected.
            if (bCurrentFound)  // set next to deleted filename as current item
            {
                foreach (DataRowView dr in bradavanTaglist.Items)
                {
                    DataRow drw = dr.Row;
                    if (drw["Name"].ToString().Trim().ToUpper().CompareTo(sLastCurrentName) == 0) // exact item
                    {
                        bradavanTaglist.SelectedItem = dr;
                        break;
                    }
                }
            }
            else // use first item as current item
            {
                // The loop breaks after the first item, so this selects the first remaining row.
                // When the list is now empty, nothing is selected.
                foreach (DataRowView dr in bradavanTaglist.Items)
                {
                    bradavanTaglist.SelectedItem = dr;
                    break;
                }
            }


            bradavanTaglist.Focus();
        }

        /// <summary>
        /// Follows the same selection tracking and unchanged-list check as the list-only removal.
        /// DeleteFiles is called after that check and before taglistFiles is cleared. An exception
        /// from DeleteFiles leaves the handler with the list still unchanged.
        /// </summary>
        private void mnuTagListDeleteFileFromDisk_Click(object sender, RoutedEventArgs e)
        {
            HideMenuTaglist_BeginStoryboard.Storyboard.Begin();


            List<SelectedRow> aSelectedFilesCheck = GetFilesInfo();
            DataTable tagTemp = CreateTagListTable();
            // Add files that doesn't in aSelectedFilesCheck

            string sLastCurrentName = "";
            bool foundItem = false;
            bool bCurrentFound = false;
            foreach (DataRow dr in taglistFiles.Rows)
            {
                foundItem = false;
                foreach (SelectedRow selectedRowInfo in aSelectedFilesCheck)
                {
                    if (dr["Name"].ToString().Trim().ToUpper().CompareTo(selectedRowInfo.sFullPath.Trim().ToUpper()) == 0)
                    {
                        foundItem = true;
                        break;
                    }
                }

                if (!foundItem)
                    tagTemp.ImportRow(dr);
                else
                // save last item before deleted
                {
                    sLastCurrentName = dr["Name"].ToString().Trim().ToUpper();
                }

            }

            // search for current item

            bCurrentFound = false;

            foundItem = false;
            foreach (DataRowView dr in bradavanTaglist.Items)
            {
                DataRow drw = dr.Row;

                string sCurrentName = drw["Name"].ToString().Trim().ToUpper();

                if (!foundItem)
                {
                    if (sCurrentName.CompareTo(sLastCurrentName) == 0)  // exactly this item need to find
                    {
                        foundItem = true;
                        continue;
                    }
                }
                else
                {
                    // we found last deleted item - use next as current
                    sLastCurrentName = sCurrentName;
                    bCurrentFound = true;
                    break;

                }

            }

            // Ok - found deleted record.
            // Now check if we deleted last one


            // Accept to list items what will remain in list.
            tagTemp.AcceptChanges();
            if (tagTemp.Rows.Count == taglistFiles.Rows.Count) // list wasn't changed
            {
                // Do nothing with the list
                return;
            }

            // Reached only when at least one selected path matched a row in the list.
            DeleteFiles(); // Delete Actuall Files on disk
            taglistFiles.Clear();

            // Add to list files that wasn't deleted


            foreach (DataRow dr in tagTemp.Rows)
            {
                taglistFiles.ImportRow(dr);
            }
            taglistFiles.AcceptChanges();

            if (bCurrentFound)  // set next to deleted filename as current item
            {
                foreach (DataRowView dr in bradavanTaglist.Items)
                {
                    DataRow drw = dr.Row;
                    if (drw["Name"].ToString().Trim().ToUpper().CompareTo(sLastCurrentName) == 0) // exact item
                    {
                        bradavanTaglist.SelectedItem = dr;
                        break;
                    }

                }

            }
            else // use first item as current item
            {
                foreach (DataRowView dr in bradavanTaglist.Items)
                {
                    bradavanTaglist.SelectedItem = dr;
                    break;
                }
            }


            // Keyboard.Focus is used here, so keyboard input goes straight to the list after the
            // removal.
            Keyboard.Focus(bradavanTaglist);
        }

        /// <summary>
        /// Runs the same steps as mnuTagListDeleteFileFromDisk_Click, including the DeleteFiles
        /// call, the successor selection and the keyboard focus at the end.
        /// </summary>
        private void mnuTaglistDeleleteFileFromDiskSilent_Click(object sender, RoutedEventArgs e)
        {
            HideMenuTaglist_BeginStoryboard.Storyboard.Begin();


            List<SelectedRow> aSelectedFilesCheck = GetFilesInfo();
            DataTable tagTemp = CreateTagListTable();
            // Add files that doesn't in aSelectedFilesCheck

            string sLastCurrentName = "";
            bool foundItem = false;
            bool bCurrentFound = false;
            foreach (DataRow dr in taglistFiles.Rows)
            {
                foundItem = false;
                foreach (SelectedRow selectedRowInfo in aSelectedFilesCheck)
                {
                    if (dr["Name"].ToString().Trim().ToUpper().CompareTo(selectedRowInfo.sFullPath.Trim().ToUpper()) == 0)
                    {
                        foundItem = true;
                        break;
                    }
                }

                if (!foundItem)
                    tagTemp.ImportRow(dr);
                else
                // save last item before deleted
                {
                    sLastCurrentName = dr["Name"].ToString().Trim().ToUpper();
                }

            }

            // search for current item

            bCurrentFound = false;

            foundItem = false;
            foreach (DataRowView dr in bradavanTaglist.Items)
            {
                DataRow drw = dr.Row;

                string sCurrentName = drw["Name"].ToString().Trim().ToUpper();

                if (!foundItem)
                {
                    if (sCurrentName.CompareTo(sLastCurrentName) == 0)  // exactly this item need to find
                    {
                        foundItem = true;
                        continue;
                    }
                }
                else
                {
                    // we found last deleted item - use next as current
                    sLastCurrentName = sCurrentName;
                    bCurrentFound = true;
                    break;

                }

            }

            // Ok - found deleted record.
            // Now check if we deleted last one


            // Accept to list items what will remain in list.
            tagTemp.AcceptChanges();
            if (tagTemp.Rows.Count == taglistFiles.Rows.Count) // list wasn't changed
            {
                // Do nothing with the list
                return;
            }

            DeleteFiles(); // Delete Actuall Files on disk

            taglistFiles.Clear();

            // Add to list files that wasn't deleted

            foreach (DataRow dr in tagTemp.Rows)
            {
                taglistFiles.ImportRow(dr);
            }
            taglistFiles.AcceptChanges();

            if (bCurrentFound)  // set next to deleted filename as current item
            {
                foreach (DataRowView dr in bradavanTaglist.Items)
                {
                    DataRow drw = dr.Row;
                    if (drw["Name"].ToString().Trim().ToUpper().CompareTo(sLastCurrentName) == 0) // exact item
                    {
                        bradavanTaglist.SelectedItem = dr;
                        break;
                    }

                }

            }
            else // use first item as current item
            {
                foreach (DataRowView dr in bradavanTaglist.Items)
                {
                    bradavanTaglist.SelectedItem = dr;
                    break;
                }
            }


            Keyboard.Focus(bradavanTaglist);
        }


        /// <summary>
        /// Hides the taglist menu, then opens the description editor through ShowInjectWindow.
        /// </summary>
        private void mnuTaglistEditDescription_Click(object sender, RoutedEventArgs e)
        {
            HideMenuTaglist_BeginStoryboard.Storyboard.Begin();


            ShowInjectWindow();

        }

        /// <summary>
        /// Keeps only the rows whose "_" box is unchecked. Unlike the selection-based removals,
        /// this chooses no new current item and moves no focus.
        /// </summary>
        private void mnuTaglistRemoveCheckedFilesFromList_Click(object sender, RoutedEventArgs e)
        {
            HideMenuTaglist_BeginStoryboard.Storyboard.Begin();


            DataTable tagTemp = CreateTagListTable();

            foreach (DataRow dr in taglistFiles.Rows)
            {
                if (!Convert.ToBoolean(dr["_"]))
                {
                    tagTemp.ImportRow(dr);
                }

            }

            tagTemp.AcceptChanges();

            // Equal counts mean no row was checked, so the table is not rebuilt.
            if (tagTemp.Rows.Count == taglistFiles.Rows.Count) // no items checked
            {
                return;
            }


            taglistFiles.Clear();

            // Add to list files that wasn't deleted
            foreach (DataRow dr in tagTemp.Rows)
            {
                taglistFiles.ImportRow(dr);
            }


            taglistFiles.AcceptChanges();
        }

        /// <summary>
        /// Collects the trimmed paths of checked rows while building the table of unchecked rows.
        /// The list is refilled first and the files are deleted afterwards. A file whose deletion
        /// fails is logged, but it has already left the list, and the loop goes on with the next
        /// path.
        /// </summary>
        private void mnuTaglsitDeleteCheckedFilesFromDisk_Click(object sender, RoutedEventArgs e)
        {
            HideMenuTaglist_BeginStoryboard.Storyboard.Begin();


            List<string> aSelectedFilesCheck = new List<string>();


            DataTable tagTemp = CreateTagListTable();

            foreach (DataRow dr in taglistFiles.Rows)
            {

                if (!Convert.ToBoolean(dr["_"]))
                {
                    tagTemp.ImportRow(dr);
                }
                else
                {
                    aSelectedFilesCheck.Add(dr["Name"].ToString().Trim());
                }

            }

            tagTemp.AcceptChanges();

            if (tagTemp.Rows.Count == taglistFiles.Rows.Count) // no items checked
            {
                return;
            }

            taglistFiles.Clear();

            // Add to list files that wasn't deleted
            foreach (DataRow dr in tagTemp.Rows)
            {
                taglistFiles.ImportRow(dr);
            }


            taglistFiles.AcceptChanges();



            foreach (string sCurrentName in aSelectedFilesCheck)
            {
                try
                {
                    // Paths that no longer exist are skipped, so only real I/O or access errors
                    // reach the log.
                    if (File.Exists(sCurrentName))
                        File.Delete(sCurrentName);
                }
                catch (Exception ex)
                {

                    Utils.LogWrite(LogEventType.Error, "mnuTaglsitDeleteCheckedFilesFromDisk_Click: " + ex);
                }

            }
        }

        /// <summary>
        /// Clears every check box. AcceptChanges then marks all edited rows as Unchanged.
        /// </summary>
        private void mnuTaglistUncheckCheckedFiles_Click(object sender, RoutedEventArgs e)
        {
            HideMenuTaglist_BeginStoryboard.Storyboard.Begin();


            foreach (DataRow dr in taglistFiles.Rows)
            {

                if (Convert.ToBoolean(dr["_"]))
                {
                    dr["_"] = false;
                }
            }

            taglistFiles.AcceptChanges();
        }


        /// <summary>
        /// Empties the list completely, whatever is checked or selected.
        /// </summary>
        private void mnuTaglistClearList_Click(object sender, RoutedEventArgs e)
        {
            HideMenuTaglist_BeginStoryboard.Storyboard.Begin();


            taglistFiles.Clear();
            taglistFiles.AcceptChanges();
        }

        /// <summary>
        /// Sets every row's check box to true. This mirrors the uncheck handler above.
        /// </summary>
        private void mnuTaglistCheckFiles_Click(object sender, RoutedEventArgs e)
        {
            HideMenuTaglist_BeginStoryboard.Storyboard.Begin();


            foreach (DataRow dr in taglistFiles.Rows)
            {

                if (!Convert.ToBoolean(dr["_"]))
                {
                    dr["_"] = true;
                }
            }

            taglistFiles.AcceptChanges();
        }

        /// <summary>
        /// Writes the list as numbered keys starting from 1 (TagFile1, TagDesc1, TagCheck1, and so
        /// on) plus a count under Elvezo.Taglist. Load reads the same layout back.
        /// </summary>
        private void mnuTaglistSave_Click(object sender, RoutedEventArgs e)
        {
            // The menu is hidden before the modal dialog opens, so it is not left showing behind
            // it.
            HideMenuTaglist_BeginStoryboard.Storyboard.Begin();


            SaveFileDialog savefile = new SaveFileDialog();


            // Set filter for file extension and default file extension
            savefile.Filter = "Taglist (*.taglist)|*.taglist|All files (*.*)|*.*";
            savefile.FilterIndex = 1;
            savefile.RestoreDirectory = true;
            savefile.CheckFileExists = false;
            // Default file name
            savefile.DefaultExt = "taglist";
            savefile.Title = "Save Taglist";

            // See if SaveFileDialog was successful for getting filename
            System.Windows.Forms.DialogResult result;
            result = savefile.ShowDialog();

            if (result != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }

            string sFilename = savefile.FileName;

            try
            {

                // The chosen file is created through CreateSettings and then loaded into a
                // SetReader. The keys are updated on that reader and written back by saveToConfig.
                CreateSettings(sFilename);

                SetReader sr = new SetReader();

                sr.loadFromConfig(sFilename);

                int nFileCount = 0;

                // The count is written first. Load reads entries 1 through this count only, so
                // keys numbered above it are never read back.
                sr.UpdateKey("Elvezo.Taglist", taglistFiles.Rows.Count.ToString());

                foreach (DataRow dr in taglistFiles.Rows)
                {
                    nFileCount++;

                    string sFilenameKey = dr["Name"].ToString().Trim();
                    string sFilenameValue = dr["Description"].ToString();
                    // Boolean.ToString yields "True" or "False", which Convert.ToBoolean in the
                    // load handler parses back.
                    string sFilenameChecked = dr["_"].ToString();


                    sr.UpdateKey("Elvezo.TagFile" + nFileCount.ToString(), sFilenameKey);
                    sr.UpdateKey("Elvezo.TagDesc" + nFileCount.ToString(), sFilenameValue);
                    sr.UpdateKey("Elvezo.TagCheck" + nFileCount.ToString(), sFilenameChecked);
                }

                sr.saveToConfig();

            }
            catch (Exception ex)
            {
                // Any failure to create, read or write the file lands here, with the file name
                // shown alongside the message.
                ShowError("Cannot save taglist file", sFilename, ex.Message);
            }



        }

        /// <summary>
        /// Reads a taglist written by the save handler. The count defaults to "-1", so a missing or
        /// non-numeric Elvezo.Taglist key is reported as a corrupt file. A count of zero keeps the
        /// current list. A positive count clears the list and adds each numbered entry through
        /// AddTagListFile.
        /// </summary>
        private void mnuTaglistLoad_Click(object sender, RoutedEventArgs e)
        {
            HideMenuTaglist_BeginStoryboard.Storyboard.Begin();




            string sFilename = "";

            try
            {
                OpenFileDialog openFileDialog1 = new OpenFileDialog();


                // Set filter for file extension and default file extension
                openFileDialog1.Filter = "Taglist (*.taglist)|*.taglist|All files (*.*)|*.*";
                openFileDialog1.FilterIndex = 1;
                openFileDialog1.RestoreDirectory = true;

                openFileDialog1.Title = "Load Taglist";

                // See if OpenFileDialog was successful for getting filename
                System.Windows.Forms.DialogResult result;
                result = openFileDialog1.ShowDialog();

                if (result != System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }
                sFilename = openFileDialog1.FileName;

                SetReader sr = new SetReader();

                sr.loadFromConfig(sFilename);

                int nTaglistFilesCount = -1;

                // The default "-1" makes a missing key indistinguishable from a negative count.
                // Both fail the check below.
                string sTaglistFilesCount = SettingsProgram.ReadString(ref sr, "Elvezo.Taglist", "-1").ToString();
                bool bTaglistFilesCountConvert = int.TryParse(sTaglistFilesCount.ToString(), out nTaglistFilesCount);



                if ((bTaglistFilesCountConvert == false) || (nTaglistFilesCount < 0))
                {
                    ShowError("Wrong or corrupted taglist file", sFilename);
                    return;
                }


                // This returns before the clear below, so loading an empty taglist leaves the
                // existing rows in place.
                if (nTaglistFilesCount == 0)
                    return;


                // Before add to the list clear current
                taglistFiles.Rows.Clear();


                // Keys are 1-based to match the save handler. With Elvezo.Taglist=3 and no
                // TagFile2 key, the loop still runs three times and adds two rows.
                for (int i = 0; i < nTaglistFilesCount; i++)
                {
                    string sTaglistFile = SettingsProgram.ReadString(ref sr, "Elvezo.TagFile" + (i+1).ToString(), "").ToString();
                    string sTaglistFileDescription = SettingsProgram.ReadString(ref sr, "Elvezo.TagDesc" + (i+1).ToString(), "").ToString();
                    // Entries without a TagCheck key load as checked. Text that Convert.ToBoolean
                    // cannot parse throws into the catch below and leaves the entries added so far
                    // in the list.
                    string sTaglistFileChecked = SettingsProgram.ReadString(ref sr, "Elvezo.TagCheck" + (i+1).ToString(), "true").ToString();

                    // Entries with an empty or missing file name are skipped rather than added as
                    // blank rows.
                    if (sTaglistFile.Length > 0)
                        AddTagListFile(sTaglistFile, sTaglistFileDescription, Convert.ToBoolean(sTaglistFileChecked));

                }


            }
            catch (Exception ex)
            {
                ShowError("Cannot open taglist file", sFilename, ex.Message);
            }



        }


        #region Main Menu Handlers



        /// <summary>
        /// Does nothing at all, not even hide the menu, unless ChkPrevileges grants DELETE on dbc.
        /// After a Yes to the confirmation, the removal runs in a modal progress window owned by
        /// this window, which is given the "rm_duplicates" task name.
        /// </summary>
        private void menuItemRemoveDuplicates_Click(object sender, RoutedEventArgs e)
        {
            if (ChkPrevileges("DELETE", dbc))
            {
                HideMainMenu_BeginStoryboard.Storyboard.Begin();

                MessageBoxResult mrRemovingConfirmation = ShowQuestion( "Are you sure you want to remove duplicates?",
                                 "Duplicate records with dates less than the most recently added will be removed from the database.\r\n\r\nThis action cannot be undone.");

                if (mrRemovingConfirmation != MessageBoxResult.Yes)
                {
                    return;
                }

                WindowRemoveDuplicatesProgress sw = new WindowRemoveDuplicatesProgress("rm_duplicates");
                sw.Owner = this;
                sw.ShowDialog();
            }
        }




        #endregion


        /// <summary>
        /// Clicking this element starts the initial search.
        /// </summary>
        private void rtnStart_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            firstsearch();
        }



        /// <summary>
        /// Strips the Effect from each listed element. The unchecked handler below only shows a
        /// message and restores nothing, so the shadows come back only after a restart.
        /// </summary>
        private void mnuDropShadows_Checked(object sender, RoutedEventArgs e)
        {
            grdMainMenu.Effect = null;
            rctCommandBar.Effect = null;
            imgDatabase.Effect = null;
            imgTip.Effect = null;
            imgRSS.Effect = null;
            imgBinoculars.Effect = null;
            grdMenuTaglist.Effect = null;
            grdBrowserMenuRight.Effect = null;
        }


        private void mnuDropShadows_UnChecked(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.MessageBox.Show("To Re-Enable Drop Shadows you must restart ElveZo!!");
        }


        /// <summary>
        /// The grow animation runs only while drop shadows are unchecked. Any exception from
        /// starting the storyboard is ignored, so hovering can never raise an error.
        /// </summary>
        private void grdCommandBar_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (mnuDropShadows.IsChecked == true)
            {
                // do nothing no glow!!
            }
            else
            {
                try
                {
                    Command_Bar_Grow_BeginStoryboard.Storyboard.Begin();
                }
                catch {  }

            }
        }



        /// <summary>
        /// This is the shrink counterpart of the mouse-enter handler, under the same drop-shadow
        /// condition and with the same swallowed exceptions.
        /// </summary>
        private void grdCommandBar_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (mnuDropShadows.IsChecked == true)
            {
                // do nothing no glow!!
            }
            else
            {
                try
                {
                    Command_Bar_Shrink_BeginStoryboard.Storyboard.Begin();
                }
                catch {  }

            }
        }


        private void btnArrow1_GotFocus(object sender, RoutedEventArgs e)
        {

        }

        private void btnArrow1_LostFocus(object sender, RoutedEventArgs e)
        {

        }


        private void btnArrow2_GotFocus(object sender, RoutedEventArgs e)
        {

        }

        private void btnArrow2_LostFocus(object sender, RoutedEventArgs e)
        {

        }



        private void btnArrow3_GotFocus(object sender, RoutedEventArgs e)
        {

        }

        private void btnArrow3_LostFocus(object sender, RoutedEventArgs e)
        {

        }



        private void btnArrow4_GotFocus(object sender, RoutedEventArgs e)
        {

        }

        private void btnArrow4_LostFocus(object sender, RoutedEventArgs e)
        {

        }


        /// <summary>
        /// Marking the click handled stops the routed event from bubbling to parent elements.
        /// </summary>
        private void btnArrow1_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
        }


        private void btnArrow2_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
        }


        /// <summary>
        /// Stops any sound preview, hides the third and fourth result lists if they are on screen,
        /// then shows the group-by view for the third search field. The click is marked handled so
        /// it does not bubble further.
        /// </summary>
        private void btnArrow3_Click(object sender, RoutedEventArgs e)
        {
            _SoundPlayer.Stop();
            if (bradavanSearch4.IsVisible == true) // its in view, but not showing 4th , so close all
            {
                bradavanSearch4.Visibility = Visibility.Hidden;
            }

            if (bradavanSearch3.IsVisible == true) // its in view 
            {
                bradavanSearch3.Visibility = Visibility.Hidden;
            }

            ShowGroupBy(cboSearch3, bradavanSearch3);
            e.Handled = true;
        }

        /// <summary>
        /// Same as the third arrow, but it opens the group-by view for the fourth search field in
        /// bradavanSearch4.
        /// </summary>
        private void btnArrow4_Click(object sender, RoutedEventArgs e)
        {
            _SoundPlayer.Stop();
            if (bradavanSearch4.IsVisible == true) // its in view, but not showing 4th , so close all
            {
                bradavanSearch4.Visibility = Visibility.Hidden;
            }

            if (bradavanSearch3.IsVisible == true) // its in view 
            {
                bradavanSearch3.Visibility = Visibility.Hidden;
            }

            ShowGroupBy(cboSearch4, bradavanSearch4);
            e.Handled = true;
        }


        /// <summary>
        /// Decodes sourceFile through BASS and writes the decoded bytes from "from" up to "to" into
        /// destFile as a WAV with a BEXT chunk. The offsets are positions in the decoded output,
        /// not in the source file. The method returns true only when the copy finishes. Every
        /// failure after the output file is opened deletes the partial file in the finally block.
        /// </summary>
        private bool WriteRegionFileBass(string sourceFile, string destFile, long from, long to)
        {
            BinaryWriter binWriter = null;

            int chan = 0;
            BASS_CHANNELINFO info = new BASS_CHANNELINFO();

            int device = 0;
            // A false return from BASS_Init does not stop the method. Only a true return followed
            // by a non-OK error code aborts it.
            if (Bass.BASS_Init(device, 44100, BASSInit.BASS_DEVICE_DEFAULT, IntPtr.Zero))
            {
                BASSError be = Bass.BASS_ErrorGetCode();
                if (be != BASSError.BASS_OK)
                {
                    ShowError("WriteRegionFileBass", string.Format("Couldn't init BASS (error = {0})", Bass.BASS_ErrorGetCode()));
                    return false;
                }
            }

            try
            {
                // The DECODE flag makes the stream produce sample data on request through
                // BASS_ChannelGetData instead of playing it on a device.
                chan = Bass.BASS_StreamCreateFile(sourceFile, 0, 0, BASSFlag.BASS_STREAM_DECODE);
                if (chan == 0)
                {
                    ShowError("WriteRegionFileBass", string.Format("Couldn't open BASS stream {0} (error = {1})",
                        System.IO.Path.GetFileName(sourceFile), Bass.BASS_ErrorGetCode()));

                    return false;
                }


                if (!Bass.BASS_ChannelGetInfo(chan, info))
                {
                    ShowError("WriteRegionFileBass", string.Format("Couldn't get BASS channel info (error = {0})", Bass.BASS_ErrorGetCode()));
                    return false;
                }

                // create binary writer
                binWriter = new BinaryWriter(File.Open(destFile, FileMode.Create));

                // create BEXT chunk
                Chunks.BextChunk bextChunk = new Chunks.BextChunk();

                // fill defaults describtions
                bextChunk.Description = System.IO.Path.GetFileNameWithoutExtension(destFile);

                // get custom describtion from details table
                lock (detailsTable)
                {
                    // The BEXT description defaults to the destination name without its extension.
                    // The first details row whose Field compares equal to "description" replaces
                    // that default. The lock keeps other users of detailsTable out while it is
                    // scanned.
                    foreach (DataRow row in detailsTable.Rows)
                    {
                        string strField = row["Field"].ToString();
                        string strValue = row["Value"].ToString();

                        if (strField.CompareTo("description") == 0)
                        {
                            bextChunk.Description = strValue;
                            break;
                        }
                    }
                }

                // The header is filled for to - from data bytes. The RIFF length is corrected
                // after the copy anyway, using the byte count actually written.
                WAVHDR hdrData = Utils.WaveHeaderFill(info, to - from);
                // The block alignment is rounded up to an even value. A block align of 3 becomes
                // 4, while 4 stays 4.
                int align = (int)((hdrData.wBlockAlign % 2 == 0) ? hdrData.wBlockAlign : hdrData.wBlockAlign + 1);

                // update bext chunk
                bextChunk.aligment = align;
                bextChunk.Align(0);

                // write headers


                Utils.WaveHeaderdWrite(binWriter, hdrData);
                bextChunk.Save(binWriter);
                // The 8 bytes added to the chunk length are the chunk's own ID and size fields.
                // This gives the full space the BEXT chunk takes in the file.
                int dataHdrPos = bextChunk.len + 8;

                hdrData.len += (uint)(bextChunk.len + 8);
                int dataHeaderPos = Utils.DataHeaderdWrite(binWriter, hdrData);


                // transer data
                byte[] data = new byte[10000 * sizeof(short)];

                // This counts down as chunks are written, so it always holds how many bytes are
                // still owed to the region.
                long toBeRead = to - from;

                uint written = 0;
                int length;

                // set position
                Bass.BASS_ChannelSetPosition(chan, from, BASSMode.BASS_POS_BYTES);

                // The buffer holds 20000 bytes. With from = 0 and to = 50000, two full reads leave
                // toBeRead at 10000. The third read returns 20000, more than is owed, so only
                // 10000 bytes are written and the loop ends with written = 50000. A return of -1
                // also ends the loop, so a short source yields a shorter region.
                while ((length = Bass.BASS_ChannelGetData(chan, data, data.Length)) != -1)
                {
                    if (toBeRead < length)
                    {
                        binWriter.Write(data, 0, (int)toBeRead);
                        written += Convert.ToUInt32(toBeRead);
                        break;
                    }

                    binWriter.Write(data, 0, length);
                    written += Convert.ToUInt32(length);
                    toBeRead -= length;
                }


                // The RIFF size is the data bytes, plus the 44-byte basic WAV header minus its
                // first 8 bytes (the RIFF ID and size fields), plus the BEXT chunk. For written =
                // 50000 and a 602-byte chunk, that gives 50000 + 36 + 610 = 50646.
                Utils.WaveDataHeaderLengthdWrite(binWriter, (written + 44 - 8 + (uint)dataHdrPos), written, dataHeaderPos);

                binWriter.Close();

                // Nulling the writer marks the file as finished. The finally block deletes the
                // output only while binWriter is still set.
                binWriter = null;

            }
            catch (Exception ex)
            {
                ShowError("WriteRegionFileBass: Couldn't create region file", System.IO.Path.GetFileName(destFile), ex.Message);
                // The writer is closed here but left non-null, so the finally block closes it
                // again and deletes the partial file before false is returned.
                if (binWriter != null)
                {
                    binWriter.Close();
                }

                return false;
            }
            finally
            {
                // Only a failure after the output file was opened leaves binWriter set. Early
                // returns before that point skip the deletion.
                if (binWriter != null)
                {
                    binWriter.Close();

                    // delete file with error
                    try
                    {
                        File.Delete(destFile);
                    }
                    catch (Exception ex)
                    {
                        Utils.LogWrite(LogEventType.Error, string.Format("Couldn't delete after error region file {0}\r\n\t{1}",
                            System.IO.Path.GetFileName(destFile), ex.Message));
                    }
                }

                // The decoding stream is freed on every path once it has been created, whether the
                // copy succeeded or not.
                if (chan != 0)
                {
                    Bass.BASS_StreamFree(chan);
                }
            }

            return true;

        }




        /// <summary>
        /// Chooses the writer from the source extension, compared in lower case. ".wav" and ".bwf"
        /// go to WriteRegionFileWave, while ".mp3", ".ogg", ".aif" and ".aiff" go to
        /// WriteRegionFileBass. A file named "Take.AIFF" therefore takes the BASS path. Any other
        /// extension writes nothing and leaves result false. The method returns destFile on success
        /// and an empty string otherwise.
        /// </summary>
        private string CreateRegionFile(string sourceFile, string destFile, long from, long to)
        {
            bool result = false;
            string fileExt = System.IO.Path.GetExtension(sourceFile);
            if ((fileExt.ToLower().CompareTo(".wav") == 0) || (fileExt.ToLower().CompareTo(".bwf") == 0))
            {
                result = WriteRegionFileWave(sourceFile, destFile, from, to);
            }
            else if (fileExt.ToLower().CompareTo(".mp3") == 0)
            {
                result = WriteRegionFileBass(sourceFile, destFile, from, to);
            }
            else if (fileExt.ToLower().CompareTo(".ogg") == 0)
            {
                result = WriteRegionFileBass(sourceFile, destFile, from, to);
            }
            else if (fileExt.ToLower().CompareTo(".aif") == 0)
            {
                result = WriteRegionFileBass(sourceFile, destFile, from, to);
            }
            else if (fileExt.ToLower().CompareTo(".aiff") == 0)
            {
                result = WriteRegionFileBass(sourceFile, destFile, from, to);
            }


            {
                //log Shared Transfer

                string sFilename = System.IO.Path.GetFileName(sourceFile.ToString());

                // The transfer is recorded with the source path, destination path and bare file
                // name. This happens even when the write failed or the extension was not handled.
                ptH.AddRecentTransferedFileItem(sourceFile.ToString(), destFile.ToString(), sFilename.ToString(), "");

            }
            // An empty return string is how callers learn that no region file was produced.
            if (result == false)
            {
                return "";
            }

            return destFile;
        }





    }

}

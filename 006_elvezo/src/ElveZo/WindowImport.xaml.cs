/*
 * A WPF dialog that collects an import name, a group and a folder, then adds a new import node to
 * the main window's import tree. The chosen folder lives in the folderpath field, which
 * btnSelect_Click sets and btnImport_Click reads, so a folder must be picked before the import can
 * go ahead. Creating a group inserts it into cmbSetGroup, selects it for the import, and adds a
 * matching group node, coloured by the current cmbColor choice, to the main window's group tree.
 * The nine colour swatch handlers only set cmbColor's index, which group creation then copies.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;
using System.Security.Cryptography;
using System.Data.SQLite;
using System.Windows.Forms;
using TaskDialogInterop;

namespace ElveZo
{
    public partial class WindowImport : Window
    {
        DatabaseController_New _dbc;
        WindowMain _main;
        /// <summary>
        /// Empty means no folder is chosen; btnSelect_Click sets it, or resets it to empty on
        /// cancel, and btnImport_Click stops while it is empty.
        /// </summary>
        String folderpath = "";
        int idImport = 0;
        public WindowImport(DatabaseController_New dbc, WindowMain main)
        {
            this.InitializeComponent();
            this._dbc = dbc;
            this._main = main;
        }

        void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Aborts when the name or the folder is empty; the import goes ahead only when both are
        /// filled in.
        /// </summary>
        void btnImport_Click(object sender, RoutedEventArgs e)
        {
            string importname;
            importname = this.txtImportName.Text.ToString();
            // Verify if any inputs are incorrect and abort if needed
            if (importname == "" || folderpath == "")
            {
                // This message is also shown when only the name is missing, replacing any
                // "Selected Folder is" text.
                this.lblFolder.Content = "No Folder Selected!!";
                return;
            }
            ComboBoxItem comboboxItemByCode;
            // Assumes an item is selected in cmbSetGroup and that it is a ComboBoxItem.
            comboboxItemByCode = (ComboBoxItem)this.cmbSetGroup.SelectedItem;
            // The "(none)" entry maps to an empty group, so selecting "(none)" gives "" while a
            // created group "Drums" gives "Drums".
            string group = Convert.ToString(comboboxItemByCode.Content) == "(none)" ? "" : Convert.ToString(comboboxItemByCode.Content);
            // The date argument is today's date at midnight, turned into text with the current
            // culture's format.
            TreeItemCheck newImportItem = new TreeItemCheck(folderpath, Convert.ToString(DateTime.Now.Date), group, importname);
            newImportItem.label.Text = importname;
            newImportItem.rescan.Visibility = Visibility.Visible;
            if (importname != "")
            {
                //Create a new import in the treeview
                WindowMain.self.treeImports.Items.Add(newImportItem);
            }
            importname = "";
            this.Close();
        }

        void btnCreateGroup_Click(object sender, RoutedEventArgs e)
        {
            string create;
            create = this.txtCreateGroup.Text.ToString();
            //Create a new group in the combobox
            if (create != "")
            {
                // Inserting at index 1 leaves index 0 where it is and puts the newest group right
                // after it; selecting index 1 makes that group the one the next import uses.
                this.cmbSetGroup.Items.Insert(1, new ComboBoxItem { Content = create });
                this.cmbSetGroup.SelectedIndex = 1;
                TreeItemCheck group = new TreeItemCheck();
                group.label.Text = create;
                group.color.Visibility = Visibility.Visible;
                // The swatch choice is copied here, so the colour must be picked before the group
                // is created; indices 0 to 8 match the nine Color handlers.
                group.color.SelectedIndex = this.cmbColor.SelectedIndex;
                // The node goes to the tree on WindowMain.self, not through the _main field.
                WindowMain.self.treeGroup.Items.Add(group);
                this.txtCreateGroup.Clear();
            }
            create = "";
        }

        void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            //clear the inputs
            this.txtCreateGroup.Clear();
        }


        void Color0_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.cmbColor.SelectedIndex = 0;
        }

        void Color1_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.cmbColor.SelectedIndex = 1;
        }

        void Color2_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.cmbColor.SelectedIndex = 2;
        }

        void Color3_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.cmbColor.SelectedIndex = 3;
        }

        void Color4_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.cmbColor.SelectedIndex = 4;
        }

        void Color5_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.cmbColor.SelectedIndex = 5;
        }

        void Color6_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.cmbColor.SelectedIndex = 6;
        }

        void Color7_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.cmbColor.SelectedIndex = 7;
        }

        void Color8_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.cmbColor.SelectedIndex = 8;
        }

        void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // DragMove needs the left button held down, which is true inside this handler, so the
            // window can be dragged from anywhere on its surface.
            this.DragMove();
        }
        void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.txtBlockMoreInfo.Visibility = Visibility.Hidden;
            this.txtImportName.Focus();
        }

        void btnSelect_Click(object sender, RoutedEventArgs e)
        {
            FolderBrowserDialog dlg = new FolderBrowserDialog();
            dlg.Description = "Browse for Folder with Audio Files to Import in the current Database";
            dlg.ShowNewFolderButton = false;
            // The Windows Forms dialog returns a Windows Forms DialogResult, so the comparison
            // below names that type in full to keep it apart from the WPF one.
            DialogResult f = dlg.ShowDialog();
            if (f == System.Windows.Forms.DialogResult.OK)
            {
                lblFolder.Content = "Selected Folder is: " + dlg.SelectedPath;
                folderpath = dlg.SelectedPath;
            }
            else
            {
                // Cancelling clears any earlier choice, so an old folder is never reused without
                // being seen.
                lblFolder.Content = "";
                folderpath = "";
            }
        }


    }
}

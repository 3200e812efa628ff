/*
 * Shows the saved search terms from the shared settings' Search1Values in a list bound to a
 * one-column DataTable named "root". Typing filters that table with a LIKE row filter. Removing
 * selected rows deletes matching terms from settings, saves through the main window, and rebuilds
 * the list. FillList, called on load, builds dataThesaurus, which the filter then reads.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Interop;

namespace ElveZo {
    public partial class WindowAutoComplete : Window {

        WindowMain main;
        SettingsProgram settings;

        /// <summary>
        /// Holds the unfiltered table from the last FillList; it stays empty until the window has
        /// loaded.
        /// </summary>
        private DataTable dataThesaurus = new DataTable();

        #region General Events

        public WindowAutoComplete(WindowMain mainIn) {
            InitializeComponent();
            main = mainIn;
            settings = WindowMain.settings;
        }

        private void btnClose_Click(object sender, RoutedEventArgs e) {
            Close();
        }

        /// <summary>
        /// Matching ignores case and trims the row text, and every stored term equal to a selected
        /// row is removed. removedOne is set for any selected row even when nothing matched, so
        /// settings are saved whenever the selection is not empty.
        /// </summary>
        private void bthRemove_Click(object sender, RoutedEventArgs e) {
            bool removedOne = false;
            foreach (DataRowView row in bradavanAutoComplete.SelectedItems) {
                // Removing at x shifts the next item into slot x, so x is stepped back to check
                // that slot again and adjacent duplicates are removed too.
                for (int x = 0; x < WindowMain.settings.Search1Values.Count; x++) {
                    string foo = settings.Search1Values[x].SearchTerms.ToLower();
                    if (foo.Equals(Convert.ToString( row["root"]).ToLower().Trim())) {
                        WindowMain.settings.Search1Values.RemoveAt(x);
                        x--;
                    }
                }
                removedOne = true;
            }

            if (removedOne == true) {
                main.SaveSettings();
            }
            // Rebuilding from settings drops the removed terms from view and clears the selection.
            FillList();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            // Begin dragging the window
            base.OnMouseLeftButtonDown(e);
            // Lets the user drag the window by pressing anywhere on it.
            this.DragMove();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) {
            bradavanAutoComplete.ItemContainerStyle = (Style)(this.FindResource("ListViewItemStyle1"));
            FillList();
        }

        public void FillList() {
            System.Data.DataTable data = new DataTable();

            data.Columns.Add("root");
            for (int x = 0; x < settings.Search1Values.Count; x++) {
                System.Data.DataRow row;
                row = data.NewRow();
                row["root"] = settings.Search1Values[x].SearchTerms.ToString(); ;
                data.Rows.Add(row);
            }

            dataThesaurus = data;
            // Each call binds a new table, so earlier filtered views are discarded.
            bradavanAutoComplete.DataContext = data;
            bradavanAutoComplete.UnselectAll();
        }

        private void txtBoxSearchThesaurus_TextChanged(object sender, TextChangedEventArgs e) {
            // Empty or whitespace-only text restores the full list through FillList.
            if (txtBoxSearchThesaurus.Text.Trim() != null &&
                   txtBoxSearchThesaurus.Text.Trim() != "") {
                DataView dv = dataThesaurus.DefaultView;
                // Each keystroke replaces the filter on the full table's view; for example, typing
                // 50% builds "root like '%50[%]%'", which matches terms that contain a literal
                // 50%.
                dv.RowFilter = " root like '%" + EscapeLikeValue(txtBoxSearchThesaurus.Text.Trim()) + "%'";
                // ToTable copies the matching rows, so the list binds to a snapshot while
                // dataThesaurus keeps every row.
                DataTable dt = dv.ToTable();
                bradavanAutoComplete.DataContext = dt;
                bradavanAutoComplete.UnselectAll();

            } else {
                FillList();
            }
        }

        #endregion

        // Escapes quotes and wildcard characters for a LIKE expression in a row filter
        private static string EscapeLikeValue(string value) {
            // Wildcard and bracket characters are wrapped in brackets so they match literally, and
            // a single quote is doubled so it does not end the string; for example, O'Neil becomes
            // O''Neil.
            StringBuilder sb = new StringBuilder(value.Length);
            foreach (char c in value) {
                if (c == '*' || c == '%' || c == '[' || c == ']')
                    sb.Append('[').Append(c).Append(']');
                else if (c == '\'')
                    sb.Append("''");
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }

    }
}

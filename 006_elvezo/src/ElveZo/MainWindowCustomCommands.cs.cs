/*
 * Four static routed UI commands for the details grid's context menu, with their Executed and
 * CanExecute handlers. Each Executed handler reads the selected row of WindowMain.self.dgdDetails,
 * takes its "Field" and "Value" columns as strings and passes them to the WindowMain.self method
 * of the same name. Nothing is passed when no row is selected or when the field is "start" or
 * "length". Each CanExecute handler enables its command unconditionally. The commands are built
 * once in the static constructor, so the properties return the same instances on every call.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;



namespace ElveZo
{
    /// <summary>
    /// Menu customizations
    /// </summary>
    public class DetailsGridContextMenuCommands
    {
        /// <summary>
        /// Each field is assigned once in the static constructor and exposed only through the
        /// read-only property of the same name.
        /// </summary>
        private static RoutedUICommand _RemoveEntitiesWith;
        private static RoutedUICommand _HideEntitiesWith;
        private static RoutedUICommand _ShowEntitiesWith;
        private static RoutedUICommand _SearchEntitiesWith;

        static DetailsGridContextMenuCommands()
        {
            // The first argument is the display text, the second the command name, and the third
            // the owner type under which WPF registers the command.
            _RemoveEntitiesWith = new RoutedUICommand("Remove Entities With", "RemoveEntitiesWith", typeof(DetailsGridContextMenuCommands));
            _HideEntitiesWith = new RoutedUICommand("Hide Entities With", "HideEntitiesWith", typeof(DetailsGridContextMenuCommands));
            _ShowEntitiesWith = new RoutedUICommand("Show Entities With", "ShowEntitiesWith", typeof(DetailsGridContextMenuCommands));
            _SearchEntitiesWith = new RoutedUICommand("Search Entities With", "SearchEntitiesWith", typeof(DetailsGridContextMenuCommands));
        }

        public static RoutedUICommand RemoveEntitiesWith
        {
            get
            {
                return _RemoveEntitiesWith;
            }
        }

        public static RoutedUICommand HideEntitiesWith
        {
            get
            {
                return _HideEntitiesWith;
            }
        }

        public static RoutedUICommand ShowEntitiesWith
        {
            get
            {
                return _ShowEntitiesWith;
            }
        }

        public static RoutedUICommand SearchEntitiesWith
        {
            get
            {
                return _SearchEntitiesWith;
            }
        }

        public static void RemoveEntitiesWith_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The direct cast gives null when nothing is selected, which the next check handles,
            // but any selected item that is not a DataRowView would throw InvalidCastException.
            DataRowView dr = (DataRowView)WindowMain.self.dgdDetails.SelectedItem;
            if (dr == null)
                return;

            DataRow row = dr.Row;
            string field = row["Field"].ToString();
            string value = row["Value"].ToString();
            // Rows named "start" or "length" are dropped, so a row with Field "start" and Value
            // "0" triggers nothing, while any other field/value pair is passed on unchanged.
            if (field.CompareTo("start") == 0 || field.CompareTo("length") == 0)
                return;

            WindowMain.self.RemoveEntitiesWith(field, value);
        }

        public static void RemoveEntitiesWith_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Enabled even with no selection, so the menu item stays clickable and the Executed
            // handler then returns without acting.
            e.CanExecute = true;
        }

        public static void HideEntitiesWith_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            DataRowView dr = (DataRowView)WindowMain.self.dgdDetails.SelectedItem;
            if (dr == null)
                return;

            DataRow row = dr.Row;
            string field = row["Field"].ToString();
            string value = row["Value"].ToString();
            if (field.CompareTo("start") == 0 || field.CompareTo("length") == 0)
                return;

            // Same selection and field checks as RemoveEntitiesWith_Executed; only the
            // WindowMain.self method that receives the pair differs.
            WindowMain.self.HideEntitiesWith(field, value);
        }

        public static void HideEntitiesWith_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        public static void ShowEntitiesWith_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            DataRowView dr = (DataRowView)WindowMain.self.dgdDetails.SelectedItem;
            if (dr == null)
                return;

            DataRow row = dr.Row;
            string field = row["Field"].ToString();
            string value = row["Value"].ToString();
            if (field.CompareTo("start") == 0 || field.CompareTo("length") == 0)
                return;

            // Uses the same guards as the other handlers, so "start" and "length" rows are never
            // shown by value either.
            WindowMain.self.ShowEntitiesWith(field, value);
        }

        public static void ShowEntitiesWith_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        public static void SearchEntitiesWith_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            DataRowView dr = (DataRowView)WindowMain.self.dgdDetails.SelectedItem;
            if (dr == null)
                return;

            DataRow row = dr.Row;
            string field = row["Field"].ToString();
            string value = row["Value"].ToString();
            if (field.CompareTo("start") == 0 || field.CompareTo("length") == 0)
                return;

            // Passes the pair unchanged to the main window, and an empty Value cell arrives as an
            // empty string.
            WindowMain.self.SearchEntitiesWith(field, value);
        }

        public static void SearchEntitiesWith_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }
    }
}

/*
 * Proposes the current database file name without its extension in a text box and passes the
 * edited name to the main window's RenameDatabase.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.IO;

namespace ElveZo
{
    public partial class WindowRenameDB : Window
    {
        WindowMain main;

        public WindowRenameDB(WindowMain mainLocal)
        {
            InitializeComponent();
            main = mainLocal;
            // The comparison is ordinal, so "music.db" becomes "music" while "music.DB" is shown
            // unchanged.
            FileInfo fi = new FileInfo(WindowMain.settings.strDatabase);
            // Only a trailing ".db" extension is removed from the name.
            this.txtboxRename.Text = fi.Name.EndsWith(".db", StringComparison.Ordinal) ? fi.Name.Substring(0, fi.Name.Length - 3) : fi.Name;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void btnRename_Click(object sender, RoutedEventArgs e)
        {
            // Input that is only whitespace is ignored and the dialog stays open; otherwise the
            // trimmed name is sent and the dialog closes.
            if (this.txtboxRename.Text.Trim() != "")
            {
                main.RenameDatabase(this.txtboxRename.Text.Trim());
                this.Close();
            }
        }

        private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // Lets the window be moved by pressing the left button anywhere on it.
            DragMove();
        }
    }
}

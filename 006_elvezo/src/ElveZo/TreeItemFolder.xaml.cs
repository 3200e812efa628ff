/*
 * Code-behind for a tree item whose name label can be renamed in place. Double-clicking the label
 * swaps it for a text box holding the current name, and Enter copies the text back and restores
 * the label. Focus handlers show a translucent highlight, using rectangleLib instead of rectangle
 * when imgLibrary is visible. Label focus and editing are reported through WindowMain.self.bFocus,
 * and bControlFocus marks a rename in progress.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ElveZo
{
    /// <summary>
    /// Interaction logic for TreeItemFolder.xaml
    /// </summary>
    public partial class TreeItemFolder : UserControl
    {

        /// <summary>
        /// True from a double-click that starts a rename until Enter ends it. UseControl_GotFocus
        /// adds no highlight while it is set.
        /// </summary>
        bool bControlFocus = false;

        public TreeItemFolder()
        {
            InitializeComponent();
        }

        private void btnTreeMouseUp_Delete(object sender, MouseButtonEventArgs e)
        {

        }

        private void btnTreeMouseUp_Add(object sender, MouseButtonEventArgs e)
        {

        }

        private void TreeViewItem_GotFocus(object sender, RoutedEventArgs e)
        {

        }

        private void TreeViewItem_FocusableChanged(object sender, DependencyPropertyChangedEventArgs e)
        {

        }

        private void txtBoxName_KeyUp(object sender, KeyEventArgs e)
        {

        }

        private void label_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            WindowMain.self.bFocus = true;
        }

        private void label_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            WindowMain.self.bFocus = false;
        }

        private void label_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Renaming is offered only while the library image is not visible.
            if (imgLibrary.Visibility != Visibility.Visible)
            {
                bControlFocus = true;
                rectangle.Visibility = Visibility.Hidden;
                WindowMain.self.bFocus = true;
                label.Visibility = Visibility.Hidden;
                txtbox.Visibility = Visibility.Visible;
                txtbox.Text = label.Content.ToString();
                // Focus followed by SelectAll lets typing replace the old name straight away.
                txtbox.Focus();
                txtbox.SelectAll();
            }
        }

        private void txtbox_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Enter commits the new name. Any other key leaves the text box open.
            if (e.Key == Key.Enter || e.Key == Key.Enter)
            {
                label.Content = txtbox.Text;
                label.Visibility = Visibility.Visible;
                txtbox.Visibility = Visibility.Hidden;
                WindowMain.self.bFocus = false;
                bControlFocus = false;
            }
        }

        private void txtbox_LostFocus(object sender, RoutedEventArgs e)
        {

        }

        private void UseControl_GotFocus(object sender, RoutedEventArgs e)
        {
            // The nested if has no braces, so the else pairs with the imgLibrary check, and both
            // branches are skipped while a rename is in progress.
            if(!bControlFocus)
            if (imgLibrary.Visibility != Visibility.Visible)
            {
                rectangle.Visibility = Visibility.Visible;
                rectangle.Opacity = 0.2;
            }
            else
            {
                rectangleLib.Visibility = Visibility.Visible;
                rectangleLib.Opacity = 0.2;
            }
        }

        private void UseControl_LostFocus(object sender, RoutedEventArgs e)
        {
            // Unlike GotFocus, this hides the highlight whatever bControlFocus holds.
            if (imgLibrary.Visibility != Visibility.Visible)
            {
                rectangle.Visibility = Visibility.Hidden;
                rectangle.Opacity = 0.0;
            }
            else
            {
                rectangleLib.Visibility = Visibility.Hidden;
                rectangleLib.Opacity = 0.0;
            }
        }
    }


}

/*
 * A splash window that the user can drag by its body with the left mouse button and close with its
 * button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace ElveZo
{
    /// <summary>
    /// Interaction logic for WindowSplashScreen.xaml
    /// </summary>
    public partial class WindowSplashScreen : Window
    {
        public WindowSplashScreen()
        {
            this.InitializeComponent();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // DragMove needs the left button held down, and this handler only runs while it is.
            DragMove();
        }

        private void btnClose_Clk(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}

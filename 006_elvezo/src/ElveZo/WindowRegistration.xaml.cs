/*
 * Shows the mac text in a dialog and, when the button is pressed, opens a mailto request that
 * carries it to the system's default mail handler, then closes. The constructor empties mac, so
 * the caller must assign it after construction and before the window loads for it to appear in
 * rtMac.
 */
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Documents;

namespace ElveZo
{
    /// <summary>
    /// Interaction logic for WindowRegistration.xaml
    /// </summary>
    public partial class WindowRegistration
    {
        public string mac = "";

        public WindowRegistration()
        {
            InitializeComponent();
            mac = "";
        }
        private void mnuQuit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // With an empty mac nothing is sent but the window still closes; a failure to start
            // the mail handler is only logged.
            if (mac.Length > 0)
            {
                try
                {
                    string to = string.Format("mailto:{0}?Subject={1}&Body={2}&Body={3}&Body={4}", "support@vendor.example", "PC Demo Request", "Please allow up to 24 Hours for your Demo Version to arrive!!", "", mac);
                    System.Diagnostics.Process.Start(to);
                    Utils.LogWrite(LogEventType.Information, "Sucessfully sent registration e-mail: " + to);
                }
                catch (System.Exception err)
                {
                    Utils.LogWrite(LogEventType.Error, "Unable to send registration e-mail: " + err.Message);
                }

            }
            Close();
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            rtMac.Document.Blocks.Clear();
            rtMac.Document.Blocks.Add(new Paragraph(new Run(mac)));
        }
    }

}

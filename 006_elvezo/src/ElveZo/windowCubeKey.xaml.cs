/*
 * Lets the user enter a cubeSQL server key and admin credentials, and accepts the key only if it
 * appears in a downloaded XML key list and also equals the key the connected server reports.
 * CheckKey reads the list and then calls getConnectedServerKey, which queries the server at the IP
 * given to the constructor. On success the key, the credentials and today's date go into
 * WindowMain.settings and are saved. On failure the key box is cleared and lblMarker is shown.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Input;
using System.Windows.Forms;
using System.Data.Odbc;
using System.Xml;

namespace ElveZo
{
    public partial class WindowCubeKey : Window
    {

         private string IP = "";
        private string USER = "";
        private string  PASS= "";

        public WindowCubeKey(string ip, string user, string pass)
        {
            InitializeComponent();
            IP = ip;
            USER = user;
            PASS = pass;
            lblMarker.Visibility = System.Windows.Visibility.Hidden;
            // The admin fields start out with the values from the saved settings.
            txtAdminPassword.Password = WindowMain.settings.strAdminServerPass;
            txtAdminUser.Text = WindowMain.settings.strAdminServerUser;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            lblMarker.Visibility = System.Windows.Visibility.Hidden;
            if (CheckKey())
            {
                WindowMain.settings.isValidKey = -1;
                WindowMain.settings.severKey = txtKey.Text.Trim();
                // The date is stored as culture-formatted text, with its time part at midnight.
                WindowMain.settings.CheckDate = DateTime.Now.Date.ToString();
                WindowMain.settings.strAdminServerPass = txtAdminPassword.Password.Trim();
                WindowMain.settings.strAdminServerUser = txtAdminUser.Text.Trim();
                WindowMain.settings.SaveSettingsForConnect();
                this.Close();
            }
            else
            {
                txtKey.Text = "";
                lblMarker.Visibility = System.Windows.Visibility.Visible;
            }
        }

        /// <summary>
        /// Returns false when the download fails, when the key is not listed, or when the server's
        /// key differs. Only the first matching row is compared.
        /// </summary>
        public bool CheckKey()
        {
            string url = "http://licensing.example/XML/cubeSQLSerialNos.xml";
            DataSet ds = new DataSet();
            try
            {
                using (XmlTextReader reader = new XmlTextReader(url))
                {
                    reader.DtdProcessing = DtdProcessing.Prohibit;
                    ds.ReadXml(reader);
                }
            }
            catch
            {
                System.Windows.MessageBox.Show("Can't download server key validation file.  Are you connected to the Internet??");
            }
            // A failed download leaves the DataSet with no tables, so after the message the check
            // ends as false.
            if (ds.Tables.Count != 0)
            {
                // Single quotes are doubled for the filter expression, so a typed ab'c becomes
                // Key='ab''c'.
                DataRow[] dc = ds.Tables["Keys"].Select("Key='" + txtKey.Text.Trim().Replace("'", "''") + "'");
                if (dc.Length > 0)
                {
                    if (getConnectedServerKey() == Convert.ToString(dc[0]["Key"]).Trim())
                        return true;
                    else return false;
                }
                else return false;
            }
            else
            {
                return false;
            }
        }

        public string getConnectedServerKey()
        {
            try
            {
                OdbcConnection conn = new OdbcConnection();
                // The connection uses the admin user and password typed on the form, not the user
                // and pass given to the constructor.
                conn.ConnectionString = "Driver={cubeSQL ODBC};Server=" + IP.Trim() + ";Uid=" + txtAdminUser.Text.Trim() + ";Pwd=" + txtAdminPassword.Password.Trim() + ";";
                OdbcCommand command = new OdbcCommand("SHOW PREFERENCE KEY_VALUE;", conn);
                OdbcDataAdapter adap = new OdbcDataAdapter(command);
                DataTable table = new DataTable();
                // Fill opens and closes the connection itself.
                adap.Fill(table);
                // Returns the first row's value column, trimmed, or an empty string when no row
                // comes back or the query throws.
                if (table.Rows.Count == 0)
                    return "";
                return Convert.ToString(table.Rows[0]["value"]).Trim();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Can not connect to Server to validate key.", "Error");
                return "";
            }
        }


        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            lblMarker.Visibility = System.Windows.Visibility.Hidden;

            // The modifier state is read through Windows Forms. Both Ctrl+W and a plain Escape
            // close the window.
            if ((System.Windows.Forms.Control.ModifierKeys & Keys.Control) == Keys.Control)
            {
                switch (e.Key)
                {
                    case System.Windows.Input.Key.W:
                        this.Close();
                        e.Handled = true;
                        break;
                    default: break;
                }
            }
            else
            {
                switch (e.Key)
                {
                    case System.Windows.Input.Key.Escape:
                        this.Close();
                        e.Handled = true;
                        break;
                    default: break;
                }
            }
        }
        private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // Pressing the left button anywhere this event reaches starts a drag of the whole
            // window.
            this.DragMove();
        }

        private void txtKey_GotFocus(object sender, RoutedEventArgs e)
        {
            // Focusing the key box hides the error marker, as a key press or a new save attempt
            // also does.
            lblMarker.Visibility = System.Windows.Visibility.Hidden;
        }
    }
}

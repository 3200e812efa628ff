/*
 * Shows the window for an expired trial, where the user can quit, extend the trial with a code,
 * launch the external activation program or open the online store. The file also holds
 * WaveStreamException, a plain exception type with the three usual constructors. EnumWindows lists
 * top-level or child window handles through the Win32 EnumWindows and EnumChildWindows callbacks,
 * and EnumWindowsCollection holds the result. Each GetWindows call fills a fresh collection,
 * invoking OnWindowEnum once per handle; a subclass can override it to filter handles or to stop
 * early.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;

namespace ElveZo
{
    /// <summary>
    /// Interaction logic for WindowExpired.xaml
    /// </summary>
    public partial class WindowExpired : Window
    {
        [DllImport("user32", CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        public static extern bool SetForegroundWindow(IntPtr hwnd);
        private string extension = "";

        public WindowExpired()
        {
            InitializeComponent();
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The owner is set on load so that this dialog stays above the main window.
            this.Owner = WindowMain.self;
        }
        private void btnQuit_Click(object sender, RoutedEventArgs e)
        {
            
            // Quitting closes the main window as well, not just this dialog.
            this.Close();
            WindowMain.self.Close();
        }
        private void btnExtend_Click(object sender, RoutedEventArgs e)
        {
            extension = txtCode.Text.ToString();
            // An empty code does nothing and shows no message.
            if(extension != "")
            {
                bool go = false;
                try
                {
                    // go becomes true only if ExtendTrial returns without throwing. Every catch
                    // shows the same title with the exception's own message, and the specific
                    // exception types must come before the general Exception catch.
                    TurboActivate.ExtendTrial(extension);
                    go = true;
                                                    
                }
                catch (InternetException ee)
                {
                    WindowMain.ShowError("Authorization Error:", ee.Message);
                }
                catch (ProductDetailsException ee)
                {
                    WindowMain.ShowError("Authorization Error:", ee.Message);
                }
                catch (TrialExtUsedException ee)
                {
                    WindowMain.ShowError("Authorization Error:", ee.Message);
                }
                catch (TrialExtExpiredException ee)
                {
                    WindowMain.ShowError("Authorization Error:", ee.Message);
                }
                catch (GeneralTurboActivateException ee)
                {
                    WindowMain.ShowError("Authorization Error:", ee.Message);
                }
                catch(Exception ee)
                {
                    WindowMain.ShowError("Authorization Error:", ee.Message);
                }

                if (go)
                {
                    // On success only this dialog closes; the main window stays open, and the user
                    // is asked to relaunch.
                    MessageBox.Show("Trial Extension Sucessfull! \r\n Please Re-Launch ElveZo Now!!");
                    Close();
                }
                
            }
        }

        private void btnActivate_Click(object sender, RoutedEventArgs e)
        {
            Process proc = new Process();
            // The activation program is looked for in the folder of the running executable.
            proc.StartInfo.FileName = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath), "TurboActivate.exe");
            proc.EnableRaisingEvents = true;
            // Exited is raised only because EnableRaisingEvents is set. The handler belongs to the
            // main window, so the main window reacts when the program ends.
            proc.Exited += new EventHandler(WindowMain.self.p_Exited);
            proc.Start();
        }

        private void lblStore_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Any failure to start the browser is ignored.
                Process.Start("http://www.vendor-shop.example/store");
            }
            catch
            {
            }
        }

        private void txtCode_GotFocus(object sender, RoutedEventArgs e)
        {
            // The box is cleared on every focus, so a typed code is lost if the box loses focus
            // and regains it.
            txtCode.Clear();
        }
}
    public class WaveStreamException : Exception
    {
        public WaveStreamException()
            : base()
        { }
        public WaveStreamException(string message)
            : base(message)
        { }
        public WaveStreamException(string message, Exception innerException)
            : base(message, innerException)
        { }
    }
    public class EnumWindows
    {
        private delegate int EnumWindowsProc(IntPtr hwnd, int lParam);

        /// <summary>
        /// Win32 calls the EnumWindowsProc delegate once per window and keeps enumerating while it
        /// returns nonzero.
        /// </summary>
        private class UnManagedMethods
        {
            [DllImport("user32")]
            public static extern int EnumWindows(EnumWindowsProc lpEnumFunc, int lParam);

            [DllImport("user32")]
            public static extern int EnumChildWindows(IntPtr hWndParent,
                EnumWindowsProc lpEnumFunc, int lParam);
        }

        /// <summary>
        /// Remains null until GetWindows is called for the first time.
        /// </summary>
        private EnumWindowsCollection items;

        public EnumWindowsCollection Items
        {
            get
            {
                return items;
            }
        }

        public void GetWindows()
        {
            // A new collection is created on each call, so results from an earlier enumeration are
            // never mixed in.
            items = new EnumWindowsCollection();

            UnManagedMethods.EnumWindows(new
                EnumWindowsProc(WindowEnum), 0);
        }

        public void GetWindows(IntPtr hWndParent)
        {
            items = new EnumWindowsCollection();

            UnManagedMethods.EnumChildWindows(hWndParent,
                new EnumWindowsProc(WindowEnum), 0);
        }

        /// <summary>
        /// Returning 0 makes Win32 stop the enumeration immediately, so OnWindowEnum can end the
        /// listing by returning false.
        /// </summary>
        private int WindowEnum(IntPtr hWnd, int lParam)
        {
            if (OnWindowEnum(hWnd))
            {
                return 1;
            }
            else
                return 0;
        }

        protected virtual bool OnWindowEnum(IntPtr hWnd)
        {
            // The base version accepts every handle and never stops early.
            items.Add(hWnd);
            return true;
        }

        public EnumWindows()
        {
        }
    }


    /// <summary>
    /// ReadOnlyCollectionBase offers no public way to add, so this Add is the only way items enter.
    /// The indexer casts the stored items back to EnumWindowsItem.
    /// </summary>
    public class EnumWindowsCollection : System.Collections.ReadOnlyCollectionBase
    {
        public void Add(IntPtr hWnd)
        {
            EnumWindowsItem newItem = new EnumWindowsItem(hWnd);
            InnerList.Add(newItem);
        }

        public EnumWindowsCollection()
        {
        }

        public EnumWindowsItem this[int index]
        {
            get
            {
                return (EnumWindowsItem)InnerList[index];
            }
        }
    }
}

/*
 * Routes the helper library's debug output into the in-app extra log and writes a startup header.
 * MyTraceListener hands both Write and WriteLine text to ExtraLog.AddLogItem as is, adding no line
 * break. InitDebugListener needs MainWindowViewModel.Instance, since it reads its Version first.
 * It then installs the listener, writes all info, and logs licence details or a free-version
 * block.
 */
using elvezo.Helper;
using elvezo.ViewModels;
using System;

namespace elvezo.Services
{
    public class MyTraceListener : DebugListener
    {
        public void Write(string message)
        {
            elvezoFactory.Instance.ExtraLog.AddLogItem(message);
        }
        public void WriteLine(string message)
        {
            elvezoFactory.Instance.ExtraLog.AddLogItem(message);
        }
    }

    public static class DebugExtension
    {
        #region // Fields

        private static MyTraceListener _listener = new MyTraceListener();

        #endregion

        #region // Methods

        public static void InitDebugListener()
        {
            Utils.Version = MainWindowViewModel.Instance.Version.ToString();
            Utils.Listeners = _listener;
            Utils.WriteAllInfo(true);

            if (LicenseWindowViewModel.Instance != null)
                LicenseWindowViewModel.Instance.WriteLicenseInfoToLogFile(true);
            else
            {
                Utils.DeepLogWriteSimple("============= License Info =================");
                Utils.DeepLogWriteSimple("Free Version");
                Utils.DeepLogWriteSimple("============================================");
            }

        }

        #endregion
    }
}

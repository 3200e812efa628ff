namespace elvezo.Permission
{
    /// <summary>
    /// The shorter call forms the app's spotting code uses (not silent, not Premiere Pro).
    /// </summary>
    public partial class Permission
    {
        public static int IsProgramRunning(int iApplication)
        {
            return IsProgramRunning(iApplication, false);
        }

        public static void CheckAutomation(int bundleId, int appId)
        {
            CheckAutomation(bundleId, appId, false);
        }
    }
}

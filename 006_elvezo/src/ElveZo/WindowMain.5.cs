/*
 * Holds the main window's static state, shared by every part of the partial class and reachable
 * without an instance, and declares private delegate types for single-item, boolean or string
 * callbacks.
 */
namespace ElveZo {
    using ElveZo.Configuration;
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Forms;

    public partial class WindowMain : Window, System.Windows.Forms.IWin32Window {
        #region Members
        /// <summary>
        /// Starts null, so readers must check it before use.
        /// </summary>
        public static WindowMain self = null;
        public static IWin32Window winForm = null;
        public static SettingsProgram settings = null;
        public static WindowSettings windowSettings = null;
        public static IList<MountedVolume> volumes = new List<MountedVolume>();
        /// <summary>
        /// The parameterless constructor makes an unnamed mutex that the creating thread does not
        /// yet own.
        /// </summary>
        public static Mutex NuendoLockInput = new Mutex();
        /// <summary>
        /// Left null, unlike the mutex above, so it has to be created before any wait or release.
        /// </summary>
        public static Mutex ElveZoNuendoMutex = null;
        public static NuendoProject nuendoProject = new NuendoProject();
        public static String ProToolsProject = "";
        #endregion Members

        #region Delegates
        private delegate void BuldWaveFormFlusher(SelectedRow item);
        private delegate void TAIsActivatedDelegate();
        private delegate void UpdateImportLabelDelegate(String content);
        private delegate void VisibleImportGridDelegate(bool visible);
        #endregion Delegates
    }
}

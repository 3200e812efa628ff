/*
 * Holds the main application settings as public fields, with many defaults computed at
 * construction from Utils folders and the current time. HotSwapDBModel describes a database by
 * name, path and connection string. The constructor makes sure LastDBItem points at the default
 * database that GetDefaultDB builds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using elvezo.Helper;

namespace elvezo.Models.Options
{
    public class HotSwapDBModel
    {
        public string Name;
        public string FullPath;
        public string ConnectionString;
    }

    public class MainOption
    {
        public HotSwapDBModel LastDBItem;
        public List<HotSwapDBModel> LastPrimaryDBItems = new List<HotSwapDBModel>();
        public bool IsPitchSliderLock;
        /// <summary>
        /// Nullable, so it can hold null as well as true and false. It starts at false.
        /// </summary>
        public bool? IsPitchSliderMode = false;
        public bool IsDirection;
        public bool IsContinue;
        public bool IsShuffle;
        public bool IsAutoPlay = true;
        public bool IsLoopPlayback = true;
        public float Volume = 0.5f;
        public bool IsDMixFold;
        public bool IsMS;
        public bool IsTC;
        public bool IsElvezoConnect;
        public bool IsMono;
        public bool IsStereo = true;
        public bool IsLRC;
        public bool IsQuad;
        public bool Is5_1;
        public bool Is7_1;
        public bool IsTransferPath;
        public bool IsTempFolder = true;
        public bool IsVisibleQAP = true;
        public bool IsEditPanelLayout;
        public bool IsPaneClosedInOptionView;
        /// <summary>
        /// Starts at the enum's zero value.
        /// </summary>
        public OptionTabs LastOpenedOptionTab;
        public string DefaultDBFolder = Utils.GetAppDatabasePath();
        public string TransferPath = Utils.GetDocumentFolder();
        public string CloudPackUserID = "";
        public double LeftPanelWidth = 30;
        public double RightPanelWidth = 30;
        public bool IsVisibleLeftPanel = true;
        public bool IsVisibleRightPanel = true;
        public double BottomPanelHeight = 18;
        public double QAPPanelWidth = 30;
        public int LayoutIndex = 1;
        public bool IsWindowMaximized = true;
        /// <summary>
        /// All four window values start at int.MinValue, so code reading them can tell a stored
        /// value from the initial one.
        /// </summary>
        public int WindowX = int.MinValue;
        public int WindowY = int.MinValue;
        public int WindowW = int.MinValue;
        public int WindowH = int.MinValue;
        public string LastLicensePath = "";
        /// <summary>
        /// All three dates are local DateTime.Now ticks, in 100-nanosecond units, taken when the
        /// instance is constructed. A loaded value assigned afterwards replaces them.
        /// </summary>
        public long LastKillDate = DateTime.Now.Ticks;
        public long LastCPDate = DateTime.Now.Ticks;
        public long LastRSSDate = DateTime.Now.Ticks;
        public string LastUsedLicenseInfo = "";
        /// <summary>
        /// Update versions already announced ("@" before one the user chose not to be reminded of),
        /// when that choice was made and when the last update message was shown (ticks).
        /// </summary>
        public string AlertedVersion = "";
        /// <summary>
        /// Both start at 0.
        /// </summary>
        public long NotRemindDate;
        public long LastUpdateMsgTime;
        public int LogInServerIndex;
        public string LogInUserEmail = "";
        public bool IsTrial;
        public string TrialUserEmail = "";
        public string TrialUserQuantity = "1";
        public bool IsMarkerGridReadOnly;
        public double MarkerGridOpacity = 1;
        public bool IsEditiXMLEnable = true;
        public int SnapshotCount = 2;
        public int HeaderSnapshotIndex;
        public bool IsIncludeSubfolders = true;
        public double ResultsListFontSize = 12;
        public string strRSSversionWhiteList = "";
        public string RSSReadList = "";
        public bool IsSubscribedToMailjet;
        public string InstalledReaperPath = "";
        public bool ClientsOffline;
        public bool IsAutoLSConnect;
        public string LSIPAddress = "";
        public int LSPort = 9000;
        public string LLSUserName = string.Empty;
        public string LLSPassword = string.Empty;

        public MainOption()
        {
            // LastDBItem has no initializer, so it is always null here and the default is always
            // assigned. A serializer setting LastDBItem afterwards overwrites it.
            if (LastDBItem == null)
            {
                LastDBItem = GetDefaultDB();
            }
        }

        public HotSwapDBModel GetDefaultDB()
        {
            // Returns a new instance on each call. FullPath and ConnectionString are the same
            // Path.Combine result, so for a database folder D both are D\elvezo.db on Windows.
            return new HotSwapDBModel
            {
                Name = "elvezo",
                FullPath = Path.Combine(Utils.GetAppDatabasePath(), "elvezo.db"),
                ConnectionString = Path.Combine(Utils.GetAppDatabasePath(), "elvezo.db")
            };
        }
    }
}

/*
 * Holds the program's user settings in public fields and moves them between memory and a `.config`
 * file next to the executable, through `SetReader`. The constructor builds the sorted list of
 * result-grid fields, the per-user data folder and default database path, and the empty MRU
 * collections, then calls `SetDefaultsValues`. `ReadSettings` overwrites the fields from
 * `"Elvezo.*"` and `"GridResults.*"` keys. Each key is read through `ReadString` or `ReadValue`,
 * so an empty or unreadable value falls back to a default. `SaveSettings` writes the same keys
 * back, taking column layout from a live `DataGrid`, and `SaveSettingsForConnect` writes only the
 * server and key subset. Numbered lists are stored as a count key plus numbered entry keys, and
 * reader and writer agree on which key of each entry marks it as present.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.IO;

using ElveZo.Configuration;
using ElveZo.Configuration.Windows;
using Microsoft.Windows.Controls;

namespace ElveZo
{
    /// <summary>
    /// One instance carries all settings; other code reads and assigns its public fields directly.
    /// The lists and MRU dictionaries are created once in the constructor, and `ReadSettings` adds
    /// to them rather than recreating them.
    /// </summary>
    public class SettingsProgram
    {
        private const string sDefSerialNumber = "";

        /// <summary>
        /// Comma-separated list of the 40 result-grid field names. After the constructor splits,
        /// trims, strips brackets and sorts them, they must line up one-to-one with
        /// `resultFieldsDefault`, which is kept in that sorted order.
        /// </summary>
        public const string resultFieldsString = "id, folder, filename, description, sample_rate, path, start, length, bitrate, channels, date_added, type, cd_title, artist, coding_history, original_date, originator_ref, originator, timecode, category_short, category, [index], comment, episode, frame_rate, [group], library, location, project_name, rating, tape, scene, snap_point, take, track_title, composer, designer, publisher, genre, hide_me";

        public SettingsProgram()
        {
            resultFields = resultFieldsString.Split(',');
            for (int i = 0; i < resultFields.Length; i++)
            {
                // Strips the brackets around `[index]` and `[group]`, leaving plain keys such as
                // `"index"` and `"group"`. These keys are used for `resultColumns` and for the
                // `GridResults.<name>` config keys.
                resultFields[i] = resultFields[i].Trim().Replace("[", "").Replace("]", "");
            }
            // Sorting puts the names in the same order as `resultFieldsDefault`, so index i in
            // both arrays is the same field. For example, index 2 is `"category"` here and the
            // third default entry has `DisplayName=category`. A new field needs its default
            // inserted at the matching sorted position.
            Array.Sort<String>(resultFields);
            // Every field starts with a blank `SettingsDataGridColumn`, so later `ContainsKey`
            // checks succeed for each known name. `Add` would throw on a duplicate name in the
            // field list.
            resultColumns = new Dictionary<string, SettingsDataGridColumn>();
            for (int i = 0; i < resultFields.Length; i++)
            {
                resultColumns.Add(new KeyValuePair<string, SettingsDataGridColumn>(resultFields[i], new SettingsDataGridColumn()));
            }
            // The settings file is the full executable path, lower-cased, with `".config"`
            // appended. For example, `C:\Apps\ElveZo.exe` uses `c:\apps\elvezo.exe.config`.
            sPath = System.Windows.Forms.Application.ExecutablePath.ToLower() + ".config";
            // Builds the per-user data folder under the Personal special folder. A trailing
            // backslash is ensured before and after the subfolder name, so a file name can be
            // appended directly. The folder is created when absent, together with any missing
            // parents.
            string  pa = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            if (!pa.EndsWith("\\"))
            {
                pa = pa + "\\";
            }
            pa += "Elvezo 3.x";
            if (!pa.EndsWith("\\"))
            {
                pa = pa + "\\";
            }
            if (!Directory.Exists(pa))
            {
                Directory.CreateDirectory(pa);
            }
            // The database file name is built from the part of the Windows account name after the
            // backslash. For an account named DOMAIN\sam it becomes "ElveZo.sam.db". An account
            // name with no backslash has no element [1] and throws here.
            strDefDatabase = @"ElveZo." + System.Security.Principal.WindowsIdentity.GetCurrent().Name.Split(new char[] { '\\' })[1] + ".db";
            // `GetFileName` keeps only the file-name part before the data folder is prefixed. The
            // result is the full default database path that `ReadSettings` uses as the fallback
            // for `Elvezo.Database`.
            strDefDatabase = pa + Path.GetFileName(strDefDatabase);

            MRUDatabases = new List<cmbDBHotSwapItem>();

            // Both drive defaults are the root of drive C. `SetDefaultsValues` copies them into
            // `sCacheDrive` and `sBrowserDrive`, and `ReadSettings` uses them as fallbacks.
            strDefCacheDrive = @"C:" + @"\";
            strDefBrowserDrive = @"C:" + @"\";
            // Each MRU dictionary is created with 999 passed to its constructor. `ReadSettings`
            // later calls `SetMaximumCapacity` with the count it reads for each of the five lists
            // it loads.
            FaveSearches = new MruDictionary<String, storedSearchTermItem>(999);
            RecentSearches = new MruDictionary<String, storedSearchTermItem>(999);
            PlayListItems = new MruDictionary<String, storedPlayListItem>(999);
            RecentTransferedFiles = new MruDictionary<String, storedTransferedFile>(999);
            RecentXferPaths = new MruDictionary<string, storedPlayListItem>(999);
            // The four search-term lists are filled by splitting tab-separated config values in
            // `ReadSettings`, and are joined back the same way in `SaveSettings`.
            Search1Values = new List<bradavanSearchMRUItem>();
            Search2Values = new List<bradavanSearchMRUItem>();
            Search3Values = new List<bradavanSearchMRUItem>();
            Search4Values = new List<bradavanSearchMRUItem>();
            VSTPaths = new List<string>();
            VSTPlugins = new List<string>();
            VSTBlackList = new List<string>();
            VSTUsedPlugins = new List<string>();
            // `VSTUsedPlugins` gets four empty slots up front because `ReadSettings` assigns
            // loaded names by index instead of adding them. An empty stored entry leaves its slot
            // empty, and `SaveSettings` writes every slot, so the saved count is normally 4.
            for (int i = 0; i < 4; i++)
            {
                VSTUsedPlugins.Add("");
            }
            // `serialNumber` starts empty and is filled only from the `Elvezo.Hashsum` key, so
            // `isValid` returns false until a read supplies it. `SetDefaultsValues` runs last
            // because it copies the drive defaults assigned above into the live fields.
            this.serialNumber = "";
            this.SetDefaultsValues(true);
        }
        /// <summary>
        /// Number of `Elvezo.DatabaseMRU` keys that `ReadSettings` reads and `SaveSettings` blanks
        /// before writing. The keys are numbered from 1, so the default covers `DatabaseMRU1` to
        /// `DatabaseMRU20`.
        /// </summary>
        public int MRU_DB_COUNT = 20;
        /// <summary>
        /// Sorted, bracket-free field names built by the constructor; index-aligned with
        /// `resultFieldsDefault`.
        /// </summary>
        private string[] resultFields;
        /// <summary>
        /// Default layout of each result-grid column as tab-separated `Name=Value` pairs, parsed by
        /// `SettingsDataGridColumn.FromString`. Entries must stay in the sorted order of
        /// `resultFields`. Both `SetDefaultValuesResultsGrid` and `ReadSettings` pick the default
        /// for field i by position, not by the `DisplayName` inside the string.
        /// </summary>
        private string[] resultFieldsDefault = {
                  // Default for displayName, int displayOrder, double displayWidth, bool visibility  
           "Visilibity=False\tDisplayName=artist\tDisplayOrder=13\tDisplayWidth=-1",
           "Visilibity=False\tDisplayName=bitrate\tDisplayOrder=8\tDisplayWidth=-1",
           "Visilibity=True\tDisplayName=category\tDisplayOrder=1\tDisplayWidth=-1",
           "Visilibity=False\tDisplayName=category_short\tDisplayOrder=19\tDisplayWidth=-1",
           "Visilibity=False\tDisplayName=cd_title\tDisplayOrder=12\tDisplayWidth=-1",
           "Visilibity=False\tDisplayName=channels\tDisplayOrder=9\tDisplayWidth=-1",
           "Visilibity=False\tDisplayName=coding_history\tDisplayOrder=14\tDisplayWidth=-1",
           "Visilibity=False\tDisplayName=comment\tDisplayOrder=22\tDisplayWidth=-1",
           "Visilibity=False\tDisplayName=composer\tDisplayOrder=35\tDisplayWidth=-1",
           "Visilibity=False\tDisplayName=date_added\tDisplayOrder=10\tDisplayWidth=-1",
           "Visilibity=True\tDisplayName=description\tDisplayOrder=2\tDisplayWidth=-1",
           "Visilibity=False\tDisplayName=designer\tDisplayOrder=36\tDisplayWidth=-1",
           "Visilibity=False\tDisplayName=episode\tDisplayOrder=23\tDisplayWidth=-1",
           "Visilibity=True\tDisplayName=filename\tDisplayOrder=3\tDisplayWidth=-1",
           "Visilibity=False\tDisplayName=folder\tDisplayOrder=20\tDisplayWidth=-1",
           "Visilibity=False\tDisplayName=frame_rate\tDisplayOrder=24\tDisplayWidth=-1",
           "Visilibity=False\tDisplayName=genre\tDisplayOrder=38\tDisplayWidth=-1",
           "Visilibity=False\tDisplayName=group\tDisplayOrder=25\tDisplayWidth=-1",
           "Visilibity=False\tDisplayName=hide_me\tDisplayOrder=39\tDisplayWidth=-1",
           "Visilibity=False\tDisplayName=id\tDisplayOrder=0\tDisplayWidth=-1",
           "Visilibity=False\tDisplayName=index\tDisplayOrder=21\tDisplayWidth=-1",
           "Visilibity=True\tDisplayName=length\tDisplayOrder=7\tDisplayWidth=-1",
           "Visilibity=False\tDisplayName=library\tDisplayOrder=26\tDisplayWidth=-1",
           "Visilibity=False\tDisplayName=location\tDisplayOrder=27\tDisplayWidth=-1",
           "Visilibity=False\tDisplayName=original_date\tDisplayOrder=15\tDisplayWidth=-1",
           "Visilibity=False\tDisplayName=originator\tDisplayOrder=17\tDisplayWidth=-1",
           "Visilibity=False\tDisplayName=originator_ref\tDisplayOrder=16\tDisplayWidth=-1",
           "Visilibity=False\tDisplayName=path\tDisplayOrder=5\tDisplayWidth=-1",
           "Visilibity=False\tDisplayName=project_name\tDisplayOrder=28\tDisplayWidth=-1",
           "Visilibity=False\tDisplayName=publisher\tDisplayOrder=37\tDisplayWidth=-1",
           "Visilibity=False\tDisplayName=rating\tDisplayOrder=29\tDisplayWidth=-1",
           "Visilibity=False\tDisplayName=sample_rate\tDisplayOrder=4\tDisplayWidth=-1",
           "Visilibity=False\tDisplayName=scene\tDisplayOrder=31\tDisplayWidth=-1",
           "Visilibity=False\tDisplayName=snap_point\tDisplayOrder=32\tDisplayWidth=-1",
           "Visilibity=False\tDisplayName=start\tDisplayOrder=6\tDisplayWidth=-1",
           "Visilibity=False\tDisplayName=take\tDisplayOrder=33\tDisplayWidth=-1",
           "Visilibity=False\tDisplayName=tape\tDisplayOrder=30\tDisplayWidth=-1",
           "Visilibity=False\tDisplayName=timecode\tDisplayOrder=18\tDisplayWidth=-1",
           "Visilibity=False\tDisplayName=track_title\tDisplayOrder=34\tDisplayWidth=-1",
           "Visilibity=True\tDisplayName=type\tDisplayOrder=11\tDisplayWidth=-1"
                  
                  };
        
        /// <summary>
        /// Token table for `ReadValue`: index 0 is `"False"` and index 1 is `"True"`. Calls passing
        /// default index 0 yield `"False"` for an unrecognised or unreadable value, and the
        /// returned text is always one of these two, which `Convert.ToBoolean` accepts.
        /// </summary>
        private string[] sBoolTokens =
        {
            "False",
            "True"
         };
        /// <summary>
        /// Upper limits and fallback counts for the five peek-tree MRU lists. `ReadSettings`
        /// replaces each with the count found in the file, except for recent searches.
        /// `SaveSettings` writes each as the list's count key and blanks unused slots up to it.
        /// </summary>
        public int iPeekTreeMaxFaves = 100;
        public int iPeekTreeMaxRecentTransferedFiles = 25;
        public int iPeekTreeMaxRecentPlaylist = 10;
        public int iPeekTreeMaxRecentXferPaths = 25;
        public int iPeekTreeMaxRecentSearches = 25;

        /// <summary>
        /// Full path of the `.config` file; every read and save method loads from it afresh.
        /// </summary>
        public string sPath;
        
        public string strDatabase;

        /// <summary>
        /// Recently used databases. `ReadSettings` appends one item per non-empty `DatabaseMRU` key
        /// without clearing the list first. `SaveSettings` writes the items back as `DatabaseMRU1`,
        /// `DatabaseMRU2` and so on.
        /// </summary>
        public IList<cmbDBHotSwapItem> MRUDatabases;

        public string sCacheDrive;
        public string sBrowserDrive;
        public MruDictionary<String, storedSearchTermItem> RecentSearches;
        public MruDictionary<String, storedSearchTermItem> FaveSearches;
        public MruDictionary<String, storedPlayListItem>  PlayListItems;
        public MruDictionary<String,storedTransferedFile>  RecentTransferedFiles;
        public MruDictionary<string, storedPlayListItem> RecentXferPaths;

        public IList<bradavanSearchMRUItem> Search1Values;
        public IList<bradavanSearchMRUItem> Search2Values;
        public IList<bradavanSearchMRUItem> Search3Values;
        public IList<bradavanSearchMRUItem> Search4Values;
        public int RecentSearchIndex = -1;
        public int FaveSearchIndex = -1;
        /// <summary>
        /// Reset to 1000 by `SetDefaultsValues`; this class neither reads it from nor writes it to
        /// the file.
        /// </summary>
        public int iMaxRecords;
        /// <summary>
        /// Loaded from `Elvezo.HideMe`: -1 when that value is empty or unreadable, 0 when its text
        /// is not an integer.
        /// </summary>
        public int iHideMe;
        /// <summary>
        /// 1 or 0 after `ReadSettings`. Any positive stored value, unparsable text or an empty
        /// value gives 1; zero or negative gives 0.
        /// </summary>
        public int firstRun;
        public string strTransferPath;
        public string strOutputPath;

        public string strWaveEditor;
        public string strPlayApplication;

        public string strAudio1;
        public string strAudio2;
        public string strAudio3;

        public string strSearch1Field;
        public string strSearch2Field;
        public string strSearch3Field;
        public string strSearch4Field;

        /// <summary>
        /// Fallbacks used when the matching key reads empty. `strAudio1` falls back to an empty
        /// string rather than to `strDefAudio`.
        /// </summary>
        public string strDefAudio        = "No sound";
        public string strDefSearch1Field = "Description";
        public string strDefSearch2Field = "Filename";
        public string strDefSearch3Field = "Category";
        public string strDefSearch4Field = "Folder";

        /// <summary>
        /// Tab-separated search terms as last read or written. `SaveSettings` rebuilds each from
        /// its `Search*Values` list before storing it, and `ReadSettings` passes the current value
        /// as the fallback.
        /// </summary>
        public string strStoredSearches = "";
        public string strSearch1Values = "";
        public string strSearch2Values = "";
        public string strSearch3Values = "";
        public string strSearch4Values = "";
        
        /// <summary>
        /// `serialNumber` is loaded from the file, while `licenceNumber` and `hashNumber` are
        /// computed by `SetDefaultsValues`. `isValid` compares the first two.
        /// </summary>
        public string serialNumber;
        public string licenceNumber;
        public string hashNumber;

        public string strDefDatabase = "";
        public string strDefTransferPath = "";

        public bool autocomplete;
        public string strDefCacheDrive   = "";
        public string strDefBrowserDrive = "";
        public bool treeGroupExpanded;
        public bool treeImportsExpanded;
        public bool treeFavoriteSearchesExpanded;
        public bool treeRecentSearchesExpanded;
        public bool treePathsExpanded;
        public bool treePlaylistExpanded;
        public bool treeXfersExpanded;
        public bool expLeftExpanded;

        /// <summary>
        /// Copied into the tree flags by `SetDefaultsValues`. Nothing in this class assigns them,
        /// so at construction every tree flag starts false.
        /// </summary>
        public Boolean defTreeGroupExpanded;
        public Boolean defTreeImportsExpanded;
        public Boolean defTreeFavoriteSearchesExpanded;
        public Boolean defTeeRecentSearchesExpanded;
        public Boolean deftreePathsExpanded;
        public Boolean defTreePlaylistExpanded;
        public Boolean defTreeXfersExpanded;
        public Boolean defExpLeftExpanded;
        /// <summary>
        /// Four fixed from/to pairs stored as `Elvezo.SubstPathFrom0..3` and `SubstPathTo0..3`.
        /// Reader and writer both loop exactly four times, so the arrays must keep length 4.
        /// </summary>
        public String[] sSubstPathsFrom = { "", "", "", "" };
        public String[] sSubstPathsTo = { "", "", "", "" };
        /// <summary>
        /// True unless the stored `Elvezo.DriveMapping` text equals `"false"`, ignoring case.
        /// </summary>
        public bool bDriveMapping;
        
        public int AppIndex = -1;
        public String AppName = "";

        /// <summary>
        /// Filled only from the `Search1Values` terms in `ReadSettings`, and appended to on every
        /// read.
        /// </summary>
        public ArrayList AutoCompletelist = new ArrayList();

        public String strServerIP = "";
        public String strServerUser = "";
        public String strServerPass = "";
        public String strAdminServerUser = "";
        public String strAdminServerPass = "";
        /// <summary>
        /// Both integers are loaded with `int.TryParse`, so text that is not an integer stores 0.
        /// </summary>
        public int   EnableServerDB = 0;
        public int   isValidKey = 0;
        /// <summary>
        /// Reset to 200 by `SetDefaultsValues`. It is loaded with `double.TryParse`, so unreadable
        /// text gives 0.
        /// </summary>
        public double gridSplitterSideBar;
        /// <summary>
        /// Starts as the text of midnight eight days before today, in the current culture's format.
        /// `SetDefaultsValues` recomputes the same value, and `ReadSettings` keeps it only when the
        /// key reads empty.
        /// </summary>
        public String CheckDate = (DateTime.Now.Date.AddDays(-8)).ToString();
        public String severKey = "";

        public bool hideRecordsWithIndexGt1 = false;
        public bool bThesaurus;

        public String disabledIDs = "";
        public String disabledUserIDs = "";
        public bool isInternalDisabled = false;
        public bool isVSTEnabled = false;
        /// <summary>
        /// The count fields hold the numbers read from the `*Count` keys. `SaveSettings` ignores
        /// them and writes the actual list sizes instead.
        /// </summary>
        public int iVSTPathsCount;
        public List<string> VSTPaths;
        public int iVSTPluginsCount;
        public List<string> VSTPlugins;
        public int iVSTBlackListCount;
        public List<string> VSTBlackList;
        public string VSTLastScanned = "";
        public int iVSTUsedPluginsCount;
        public List<string> VSTUsedPlugins;
        public String substDrive = "";
        public String substSerial = "";
        /// <summary>
        /// Layout per field name. Each entry is created blank in the constructor, then replaced
        /// from the built-in defaults, from the file, or from the live grid. `SaveSettings` writes
        /// each entry as `GridResults.&lt;name&gt;`.
        /// </summary>
        public System.Collections.Generic.IDictionary<string, SettingsDataGridColumn> resultColumns;

       /// <summary>
       /// Resets the scalar settings to their defaults and recomputes the licence values. It leaves
       /// the MRU dictionaries, search lists, VST lists, substitution paths and column layouts as
       /// they are. After a failed `ReadSettings`, any entries already loaded into those
       /// collections therefore stay.
       /// </summary>
       public void SetDefaultsValues(bool init)
       {
           // Recomputed on every call, including the reset after a failed read, so the value
           // `isValid` compares against is never taken from the file.
           this.hashNumber = Utils.GetDiskHashSum("c");
           this.licenceNumber = Utils.GetLicHashSum(this.hashNumber);
           // 1 is the same value `ReadSettings` produces when `Elvezo.FirstRun` reads empty.
           firstRun = 1;
           this.strDatabase = "";
           this.strTransferPath = "";
           this.strOutputPath = "";
           this.strWaveEditor = "";
           this.strPlayApplication = "";
           iMaxRecords = 1000;
           iHideMe = -1;
           this.sCacheDrive = strDefCacheDrive;
           this.sBrowserDrive = strDefBrowserDrive;

           strAudio1 = "";
           strAudio2 = strDefAudio;
           strAudio3 = strDefAudio;

           strSearch1Field = strDefSearch1Field;
           strSearch2Field = strDefSearch2Field;
           strSearch3Field = strDefSearch3Field;
           strSearch4Field = strDefSearch4Field;

           // The tree flags take the `def*` values; `ReadSettingsPeekTreeExpanded` and
           // `ReadSettings` overwrite them from the file.
           this.treeGroupExpanded = this.defTreeGroupExpanded;
           this.treeImportsExpanded = this.defTreeImportsExpanded ;
           this.treeFavoriteSearchesExpanded = this.defTreeFavoriteSearchesExpanded;
           this.treeRecentSearchesExpanded = this.defTeeRecentSearchesExpanded;
           this.treePathsExpanded = this.deftreePathsExpanded;
           this.treePlaylistExpanded = this.defTreePlaylistExpanded;
           this.treeXfersExpanded = this.defTreeXfersExpanded;
           this.expLeftExpanded = this.defExpLeftExpanded; 

           // Server connection fields get fixed defaults here. `ReadSettings` passes these current
           // values as fallbacks, so they remain whenever the matching key reads empty.
           this.strServerIP = "localhost";
           this.strServerUser = "admin";
           this.strServerPass = "admin";
           this.strAdminServerUser = "admin"; ;
           this.strAdminServerPass = "admin";
           this.EnableServerDB = 0 ;
           this.isValidKey = 0;
           this.CheckDate = DateTime.Now.Date.AddDays(-8).ToString();
           this.severKey = "";
           this.hideRecordsWithIndexGt1 = false;
           this.gridSplitterSideBar = 200;

           this.disabledIDs = "";
           this.disabledUserIDs = "";
           this.isInternalDisabled = false;
       }

       /// <summary>
       /// Restores every result column to its built-in layout. Field i takes
       /// `resultFieldsDefault[i]`, so the two arrays must have the same length and the same sorted
       /// order. A default string that `FromString` rejects leaves that column unchanged.
       /// </summary>
       public void SetDefaultValuesResultsGrid()
       {
           for (int i = 0; i < resultFields.Length; i++)
           {
               SettingsDataGridColumn c;
               c = new SettingsDataGridColumn();
               if (c.FromString(resultFieldsDefault[i]))
               {
                    if (resultColumns.ContainsKey(resultFields[i]))
                   {
                       resultColumns[resultFields[i]] = c;
                   }
               }
           }

       }
       const string MISSING_TOKEN = "-1";
       /// <summary>
       /// Reads `Name` and matches it against `Tokens`, comparing trimmed, upper-cased text, then
       /// returns the token's own spelling. For example, a stored `" true"` matches `"True"` at
       /// index 1 and returns `"True"`. A stored `"yes"` matches nothing, logs an error when `bLog`
       /// is set, and returns `Tokens[DefaultValue]`. `DefaultValue` must be a valid index, since
       /// every fallback path reads that token.
       /// </summary>
       private string ReadValue(ref SetReader cfgAppSettings, String Name,
           ref string[] Tokens, int DefaultValue, bool bLog)
       {
           int i, iFoundIndex;
           int iTokenIndex = DefaultValue;
           string sToken;
           String msg;
           try
           {
               // Any exception here, including calling `ToString` on a null value, goes to the
               // catch and selects the default token.
               sToken = cfgAppSettings.GetValue(Name).ToString();
               iFoundIndex = -1;
               for (i = 0; i < Tokens.Length; i++)
               {
                   if (sToken.Trim().ToUpper() == Tokens[i].Trim().ToUpper())
                   {
                       iFoundIndex = i;
                       break;
                   }
               }
               if (-1 == iFoundIndex)
               {
                   msg = String.Format("  {0} = {1} (default) because {2} incorrect",
                       Name, Tokens[DefaultValue], sToken);
                   if (bLog)
                   {
                       Utils.LogWrite(LogEventType.Error, msg);
                   }
               }
               else
               {
                   msg = String.Format("  {0} = {1}",
                      Name, Tokens[iFoundIndex]);
                   if (bLog)
                   {
                       Utils.LogWrite(LogEventType.Information, msg);
                   }
               }
           }
           catch (Exception)
           {
               msg = String.Format("  {0} = {1} (default)",
                  Name, Tokens[DefaultValue]);
               if (bLog)
               {
                   Utils.LogWrite(LogEventType.Warning, msg);
               }
               // Any negative index means not found, so -2 has the same effect as -1:
               // `iTokenIndex` keeps the default index.
               iFoundIndex = -1 * 2;
           }
           if (iFoundIndex >= 0)
           {
               iTokenIndex = iFoundIndex;
           }
           return Tokens[iTokenIndex];
       }
       /// <summary>
       /// Returns the stored text for `Name`, or `DefaultValue` when the value is the empty string
       /// or the lookup throws. When `bLog` is set, successful reads are logged at Warning level
       /// too. Callers throughout `ReadSettings` rely on both the empty and the exception paths
       /// ending at `DefaultValue`.
       /// </summary>
       static public string ReadString(ref SetReader cfgAppSettings, String Name, String DefaultValue, bool bLog)
       {
           string s;
           String msg;
           try
           {
               s = cfgAppSettings.GetValue(Name);
               if (s == string.Empty)
               {
                   s = DefaultValue;
               }
               msg = String.Format("  {0} = {1}",
                  Name, s);
               if (bLog)
               {
                   Utils.LogWrite(LogEventType.Warning, msg);
               }
           }
           catch (Exception)
           {
               s = DefaultValue;
               // When the default is empty, the log line says `"Empty string"` instead of printing
               // nothing after the equals sign.
               if (DefaultValue.Length > 0)
               {
                   msg = String.Format("  {0} = {1} (default)",
                       Name, DefaultValue);
               }
               else
               {
                   msg = String.Format("  {0} = {1} (default)",
                  Name, "Empty string");
               }
               if (bLog)
               {
                   Utils.LogWrite(LogEventType.Warning, msg);
               }
           }
           return s;
       }

       /// <summary>
       /// Reloads the config file and refreshes only the seven peek-tree expansion flags, without
       /// logging. Each flag uses `ReadValue` with default index 0, so an unrecognised value leaves
       /// it false. `ExpLeftExpanded` is not among them; `ReadSettings` reads that one.
       /// </summary>
       public void ReadSettingsPeekTreeExpanded()
       {
           SetReader cfgAppSettings = new SetReader();
           cfgAppSettings.loadFromConfig(sPath);
           bool bLog = false;
           this.treeGroupExpanded = Convert.ToBoolean(ReadValue(ref cfgAppSettings,
                 "Elvezo.TreeGroupExpanded", ref sBoolTokens, 0, bLog)); // do not log
           this.treeImportsExpanded = Convert.ToBoolean(ReadValue(ref cfgAppSettings,
               "Elvezo.TreeImportsExpanded", ref sBoolTokens, 0, bLog)); // do not log
           this.treeFavoriteSearchesExpanded = Convert.ToBoolean(ReadValue(ref cfgAppSettings,
               "Elvezo.TreeFavoriteSearchesExpanded", ref sBoolTokens, 0, bLog)); // do not log
           this.treeRecentSearchesExpanded = Convert.ToBoolean(ReadValue(ref cfgAppSettings,
               "Elvezo.TreeRecentSearchesExpanded", ref sBoolTokens, 0, bLog)); // do not log
           this.treePathsExpanded = Convert.ToBoolean(ReadValue(ref cfgAppSettings,
               "Elvezo.TreePathsExpanded", ref sBoolTokens, 0, bLog)); // do not log
           this.treePlaylistExpanded = Convert.ToBoolean(ReadValue(ref cfgAppSettings,
               "Elvezo.TreePlaylistExpanded", ref sBoolTokens, 0, bLog)); // do not log
           this.treeXfersExpanded = Convert.ToBoolean(ReadValue(ref cfgAppSettings,
               "Elvezo.TreeXfersExpanded", ref sBoolTokens, 0, bLog)); // do not log
 
           }
       /// <summary>
       /// Loads every setting from the config file in a fixed order and returns true if no
       /// exception escaped. Most values fall back to a default when unreadable, but some
       /// conversions throw and end the whole read early. One example is `Convert.ToBoolean` on
       /// `hideRecordsWithIndexGt1`. On that path, and only when `bLogValues` is true, the scalar
       /// fields are reset and logged; collection entries already added stay.
       /// </summary>
       public bool ReadSettings(Boolean bLogValues)
       {
           bool bOk;
           bOk = true;
           try
           {
               Utils.LogWrite(LogEventType.Information, "Read settings file:");

               int n;
               
               SetReader cfgAppSettings = new SetReader();
               cfgAppSettings.loadFromConfig(sPath);
               {
                   String s;
                   // The fallback passed here is the recent-searches maximum, which is positive,
                   // so an empty `FirstRun` value yields `firstRun` = 1. An integer at or below 0
                   // gives 0 and one above gives 1: `"-3"` gives 0 and `"7"` gives 1. Unparsable
                   // text gives 1.
                   s = ReadString(ref cfgAppSettings, "Elvezo.FirstRun", (iPeekTreeMaxRecentSearches).ToString(), false).ToString();
                   int i = 1;
                   Boolean b = int.TryParse(s.ToString(), out i);
                   if (b == true)
                   {
                       firstRun = (i <= 0 ? 0 : 1);
                   }
                   else
                   {
                       firstRun = 1;
                   }

                   i = firstRun;
               }
               this.strDatabase = ReadString(ref cfgAppSettings, "Elvezo.Database", strDefDatabase, bLogValues);
               // read MRU DBs
               {
                  
                   cmbDBHotSwapItem cD;
                   // Reads `DatabaseMRU1` to `DatabaseMRU20`. Blank entries are skipped, so gaps
                   // in the numbering create no empty items. Each item's `Name` is only the
                   // file-name part of the stored path.
                   for (n = 0; n < MRU_DB_COUNT; n++)
                   {
                       String s;
                       s = ReadString(ref cfgAppSettings, "Elvezo.DatabaseMRU" + (n + 1), "", bLogValues);
                       if (s.Length > 0)
                       {
                           cD = new cmbDBHotSwapItem();
                           cD.Name = Path.GetFileName(s);
                           cD.Path = s;
                           MRUDatabases.Add(cD);
                       }
                   }
               }
               this.strTransferPath = ReadString(ref cfgAppSettings, "Elvezo.TransferPath", strDefTransferPath, bLogValues);
               this.strOutputPath = ReadString(ref cfgAppSettings, "Elvezo.OutputPath", "", bLogValues);
               this.strWaveEditor = ReadString(ref cfgAppSettings, "Elvezo.WaveEditor", "", bLogValues);
               this.strPlayApplication = ReadString(ref cfgAppSettings, "Elvezo.PlayApplication", "", bLogValues);
               strAudio1 = ReadString(ref cfgAppSettings, "Elvezo.Audio1", "", bLogValues);
               strAudio2 = ReadString(ref cfgAppSettings, "Elvezo.Audio2", strDefAudio, bLogValues);
               strAudio3 = ReadString(ref cfgAppSettings, "Elvezo.Audio3", strDefAudio, bLogValues);
               strSearch1Field = ReadString(ref cfgAppSettings, "Elvezo.Search1Field", strDefSearch1Field, bLogValues);
               strSearch2Field = ReadString(ref cfgAppSettings, "Elvezo.Search2Field", strDefSearch2Field, bLogValues);
               strSearch3Field = ReadString(ref cfgAppSettings, "Elvezo.Search3Field", strDefSearch3Field, bLogValues);
               strSearch4Field = ReadString(ref cfgAppSettings, "Elvezo.Search4Field", strDefSearch4Field, bLogValues);
               strSearch1Field = ReadString(ref cfgAppSettings, "Elvezo.Search1Field", strDefSearch1Field, bLogValues);
               this.sCacheDrive = ReadString(ref cfgAppSettings, "Elvezo.CacheDrive", strDefCacheDrive, bLogValues);
               this.sBrowserDrive = ReadString(ref cfgAppSettings, "Elvezo.BrowserDrive", strDefBrowserDrive, bLogValues);
               // Each search box's terms are one tab-separated string. Empty pieces from doubled
               // or trailing tabs are skipped, so `"rain\t\tthunder"` yields two items. Only the
               // first box's terms also go into `AutoCompletelist`.
               strSearch1Values = ReadString(ref cfgAppSettings, "Elvezo.Search1Values", strSearch1Values, bLogValues);
               foreach (String s in strSearch1Values.Split('\t'))
               {
                   if (s.Length > 0)
                   {
                       Console.WriteLine(s);
                       
                       bradavanSearchMRUItem _bradavanSearchMRUItem;
                       _bradavanSearchMRUItem = new bradavanSearchMRUItem();
                       _bradavanSearchMRUItem.SearchTerms = s;
                       Search1Values.Add(_bradavanSearchMRUItem);
                       AutoCompletelist.Add((String)s);
                   }
               }
               strSearch2Values = ReadString(ref cfgAppSettings, "Elvezo.Search2Values", strSearch2Values, bLogValues);
               foreach (String s in strSearch2Values.Split('\t'))
               {
                   if (s.Length > 0)
                   {
                       Console.WriteLine(s);
                       bradavanSearchMRUItem _bradavanSearchMRUItem;
                       _bradavanSearchMRUItem = new bradavanSearchMRUItem();
                       _bradavanSearchMRUItem.SearchTerms = s;
                       Search2Values.Add(_bradavanSearchMRUItem);
                   }
               }
               strSearch3Values = ReadString(ref cfgAppSettings, "Elvezo.Search3Values", strSearch3Values, bLogValues);
               foreach (String s in strSearch3Values.Split('\t'))
               {
                   if (s.Length > 0)
                   {
                       Console.WriteLine(s);
                       bradavanSearchMRUItem _bradavanSearchMRUItem;
                       _bradavanSearchMRUItem = new bradavanSearchMRUItem();
                       _bradavanSearchMRUItem.SearchTerms = s;
                       Search3Values.Add(_bradavanSearchMRUItem);
                   }
               }
               strSearch4Values = ReadString(ref cfgAppSettings, "Elvezo.Search4Values", strSearch4Values, bLogValues);
               foreach (String s in strSearch4Values.Split('\t'))
               {
                   if (s.Length > 0)
                   { Console.WriteLine(s);
                       bradavanSearchMRUItem _bradavanSearchMRUItem;
                       _bradavanSearchMRUItem = new bradavanSearchMRUItem();
                       _bradavanSearchMRUItem.SearchTerms = s;
                       Search4Values.Add(_bradavanSearchMRUItem);
                   }
               }

              {
                  int k;
                  k = -1;
                  String s;

                  // The recent-searches count is clamped. Zero, negative, unparsable, or above
                  // `iPeekTreeMaxRecentSearches` all become that maximum. With the default maximum
                  // of 25, a stored 10 gives 10 and a stored 40 gives 25. Unlike the other lists,
                  // the maximum itself is not replaced by the stored count.
                  s = ReadString(ref cfgAppSettings, "Elvezo.RecentSearchesCount", (iPeekTreeMaxRecentSearches).ToString(), false).ToString();
                  int i = 1;
                  Boolean b = int.TryParse(s.ToString(), out k);
                  if (b == true)
                  {
                      k = (k <= 0 || k > iPeekTreeMaxRecentSearches ? iPeekTreeMaxRecentSearches : k);
                  }
                  else
                  {
                      k = iPeekTreeMaxRecentSearches;
                  }
                      if (k > 0)
                      {
                          RecentSearches.SetMaximumCapacity(k);
                          // Slots are read from the highest index down to 0. Slot 0, which
                          // `SaveSettings` writes from the first item the dictionary enumerates,
                          // is therefore added last. Slots with an empty header are skipped, which
                          // is how `SaveSettings` marks unused slots.
                          for (i = k - 1; i >= 0; i--)
                          {
                              String header;
                              header = ReadString(ref cfgAppSettings, "Elvezo.RecentSearchesHeader" + i, "", false);
                              if (header.Length > 0)
                              {
                                  storedSearchTermItem _storedSearchTermItem;
                                  _storedSearchTermItem = new storedSearchTermItem();
                                  _storedSearchTermItem.Header = header.ToString();
                                  // An empty date falls back to today's short date, and an empty
                                  // time falls back to the slot number as text.
                                  _storedSearchTermItem.Date = ReadString(ref cfgAppSettings, "Elvezo.RecentSearchesDate" + i, DateTime.Now.ToShortDateString(), false);
                                  _storedSearchTermItem.Time = ReadString(ref cfgAppSettings, "Elvezo.RecentSearchesTime" + i, i.ToString(), false);
                                  _storedSearchTermItem.Fields = ReadString(ref cfgAppSettings, "Elvezo.RecentSearchesFields" + i, "", false);
                                  _storedSearchTermItem.Values = ReadString(ref cfgAppSettings, "Elvezo.RecentSearchesValues" + i, "", false);
                                  storedSearchTermItem _storedSearchTermItem1;
                                  // When two slots produce the same `Key`, the one read first, the
                                  // higher slot, is kept and the later one is dropped.
                                  if (!RecentSearches.TryGetValue(_storedSearchTermItem.Key, out _storedSearchTermItem1))
                                  {
                                      RecentSearches.Add(_storedSearchTermItem.Key, _storedSearchTermItem);
                                  }
                              }
                          }
                      }

                  // Favourites, playlist, transferred files and transfer paths share one pattern.
                  // A parsed count, whatever its value, replaces the matching `iPeekTreeMax`
                  // field, and unparsable text keeps the old maximum. A count of zero or less
                  // loads nothing and also makes the next save write no slots for that list.
                  s = ReadString(ref cfgAppSettings, "Elvezo.FaveSearchesCount", (iPeekTreeMaxFaves).ToString(), false).ToString();
                  b = int.TryParse(s.ToString(), out k);
                  if (b == true)
                  {
                      iPeekTreeMaxFaves = (k);
                  }
                  else
                  {
                      k = iPeekTreeMaxFaves;
                  }
                      if (k > 0)
                      {
                          FaveSearches.SetMaximumCapacity(k);
                          for (i = k - 1; i >= 0; i--)
                          {
                              String header;
                              header = ReadString(ref cfgAppSettings, "Elvezo.FaveSearchesHeader" + i, "", false);
                              if (header.Length > 0)
                              {
                                  storedSearchTermItem _storedSearchTermItem;
                                  _storedSearchTermItem = new storedSearchTermItem();
                                  _storedSearchTermItem.Header = header.ToString();
                                  _storedSearchTermItem.Date = ReadString(ref cfgAppSettings, "Elvezo.FaveSearchesDate" + i, DateTime.Now.ToShortDateString(), false);
                                  _storedSearchTermItem.Time = ReadString(ref cfgAppSettings, "Elvezo.FaveSearchesTime" + i, i.ToString(), false);
                                  _storedSearchTermItem.Fields = ReadString(ref cfgAppSettings, "Elvezo.FaveSearchesFields" + i, "", false);
                                  _storedSearchTermItem.Values = ReadString(ref cfgAppSettings, "Elvezo.FaveSearchesValues" + i, "", false);
                                  storedSearchTermItem _storedSearchTermItem1;
                                  if (!FaveSearches.TryGetValue(_storedSearchTermItem.Key, out _storedSearchTermItem1))
                                  {
                                      FaveSearches.Add(_storedSearchTermItem.Key, _storedSearchTermItem);
                                  }
                              }
                          }
                      }

                  s = ReadString(ref cfgAppSettings, "Elvezo.storedPlaylistCount", (iPeekTreeMaxRecentPlaylist).ToString(), false).ToString();
                  b = int.TryParse(s.ToString(), out k);
                  if (b == true)
                  {
                      iPeekTreeMaxRecentPlaylist = ( k);
                  }
                  else
                  {
                      k = iPeekTreeMaxRecentPlaylist;
                  } 
                      if (k > 0)
                      {
                          PlayListItems.SetMaximumCapacity(k);
                          for (i = k - 1; i >= 0; i--)
                          {
                              String filename;
                              // A playlist slot counts as used only when its file name is not
                              // empty; the folder is read only for those slots.
                              filename = ReadString(ref cfgAppSettings, "Elvezo.storedPlaylistFileName" + i, "", false);
                              if (filename.Length > 0)
                              {
                                  storedPlayListItem _storedPlayListItem;
                                  _storedPlayListItem = new storedPlayListItem();
                                  _storedPlayListItem.sFilename = filename.ToString();
                                  _storedPlayListItem.sFolder = ReadString(ref cfgAppSettings, "Elvezo.storedPlaylistFolder" + i, "", false);
                                  storedPlayListItem _storedPlayListItem1;
                                  if (!PlayListItems.TryGetValue(_storedPlayListItem.Key, out _storedPlayListItem1))
                                  {
                                      PlayListItems.Add(_storedPlayListItem.Key, _storedPlayListItem);
                                  }
                              }
                          }
                      }

                    s = ReadString(ref cfgAppSettings, "Elvezo.RecentTransferedFilesCount", (iPeekTreeMaxRecentTransferedFiles).ToString(), false).ToString();
                    b = int.TryParse(s.ToString(), out k);
                    if (b == true)
                    {
                        iPeekTreeMaxRecentTransferedFiles = ( k);
                    }
                    else
                    {
                        k = iPeekTreeMaxRecentTransferedFiles;
                    } 
                      if (k > 0)
                      {
                          RecentTransferedFiles.SetMaximumCapacity(k);
                          for (i = k - 1; i >= 0; i--)
                          {
                              String sSrcFile;
                              String sDstFile;
                              String sName;
                              String sRgn;
                              // All four keys of a slot are read first, but only the source file
                              // name decides whether the slot holds an entry. `SaveSettings`
                              // blanks exactly that key for unused slots.
                              sSrcFile = ReadString(ref cfgAppSettings, "Elvezo.RecentTransferedFilesSrcFn" + i, "", false);
                              sDstFile = ReadString(ref cfgAppSettings, "Elvezo.RecentTransferedFilesDstFn" + i, "", false);
                              sName = ReadString(ref cfgAppSettings, "Elvezo.RecentTransferedFilesName" + i, "", false);
                              sRgn = ReadString(ref cfgAppSettings, "Elvezo.RecentTransferedFilesRgn" + i, "", false);
                              if (sSrcFile.Length > 0)
                              {
                                  storedTransferedFile _storedTransferedFile;
                                  _storedTransferedFile = new storedTransferedFile();
                                  _storedTransferedFile.sSrcFile = sSrcFile.ToString();
                                  _storedTransferedFile.sDstFile = sDstFile.ToString();
                                  _storedTransferedFile.sName = sName.ToString();
                                  _storedTransferedFile.sRgn = sRgn.ToString();
                                  storedTransferedFile _storedTransferedFile1;
                                  if (!RecentTransferedFiles.TryGetValue(_storedTransferedFile.Key, out _storedTransferedFile1))
                                  {
                                      RecentTransferedFiles.Add(_storedTransferedFile.Key, _storedTransferedFile);
                                  }
                              }
                          }
                      }

                      s = ReadString(ref cfgAppSettings, "Elvezo.RecentXferPathsCount", (iPeekTreeMaxRecentXferPaths).ToString(), false).ToString();
                      b = int.TryParse(s.ToString(), out k);
                      if (b == true)
                      {
                          iPeekTreeMaxRecentXferPaths = (k);
                      }
                      else
                      {
                          k = iPeekTreeMaxRecentXferPaths;
                      } 
                      if (k > 0)
                      {
                          RecentXferPaths.SetMaximumCapacity(k);
                          for (i = k - 1; i >= 0; i--)
                          {
                              String folder;
                              folder = ReadString(ref cfgAppSettings, "Elvezo.RecentXferPathsFolder" + i, "", false);
                              if (folder.Length > 0)
                              {
                                  // Transfer paths reuse `storedPlayListItem` with only `sFolder`
                                  // set; the folder key alone marks a slot as used.
                                  storedPlayListItem _storedPlayListItem;
                                  _storedPlayListItem = new storedPlayListItem();
                                  _storedPlayListItem.sFolder = folder;

                                  storedPlayListItem _storedPlayListItem1;
                                  if (!RecentXferPaths.TryGetValue(_storedPlayListItem.Key, out _storedPlayListItem1))
                                  {
                                      RecentXferPaths.Add(_storedPlayListItem.Key, _storedPlayListItem);
                                  }
                              }
                          }
                      }
                      k = -1;
                      // An empty value falls back to `"-1"`. Text that is not an integer gives 0,
                      // because `TryParse` sets its out value to 0 on failure and the result is
                      // stored without checking `b`.
                      s = ReadString(ref cfgAppSettings, "Elvezo.HideMe", "-1", false).ToString();
                      b = int.TryParse(s.ToString(), out k);
                      iHideMe = ( k);

                      // Supplies the value `isValid` compares with the licence value from
                      // `SetDefaultsValues`; an empty key leaves it empty.
                      serialNumber = ReadString(ref cfgAppSettings, "Elvezo.Hashsum", "", false);

                     this.expLeftExpanded = Convert.ToBoolean(ReadValue(ref cfgAppSettings,
                         "Elvezo.ExpLeftExpanded", ref sBoolTokens, 0, bLogValues));
                          // Each result column reads `GridResults.<field>`, falling back to its
                          // positional default string. A string `FromString` rejects leaves the
                          // column as it was, which after construction is the blank column made in
                          // the constructor.
                          for (i = 0; i < resultFields.Length; i++)
                          {
                              String res;
                              res = String.Format("GridResults.{0}",
                                  resultFields[i]);
                              String d = ReadString(ref cfgAppSettings,
                                  res, resultFieldsDefault[i], false); // can be large block of string
                              SettingsDataGridColumn setCol;
                              setCol = new SettingsDataGridColumn();
                              if (setCol.FromString(d))
                              {
                                  if (resultColumns.ContainsKey(resultFields[i]))
                                  {
                                      resultColumns[resultFields[i]] = setCol;
                                  }
                              }
                          }
                          {
                              String sDriveMapping;
                                // Only the text `"false"`, in any casing, turns mapping off, and
                                // an empty value falls back to `"false"`. Any other text, even
                                // `"0"` or `"no"`, turns it on.
                                sDriveMapping = ReadString(ref cfgAppSettings, "Elvezo.DriveMapping", "false", false).ToString();
                                if (sDriveMapping.ToLower().CompareTo("false") == 0)
                                {
                                    bDriveMapping = false;
                                }
                                else
                                {
                                  bDriveMapping = true; 
                                }
                                {
                                    for (int j = 0; j < 4; j++)
                                    {
                                        // Exactly four substitution pairs are read, with empty
                                        // strings where the keys read empty.
                                        sSubstPathsFrom[j] = ReadString(ref cfgAppSettings, "Elvezo.SubstPathFrom" + j, "",
                                            bLogValues);
                                        sSubstPathsTo[j] = ReadString(ref cfgAppSettings, "Elvezo.SubstPathTo" + j, "",
                                            bLogValues);
                                    }
                                }
                              // Server values fall back to whatever the fields already hold, which
                              // after construction are the `SetDefaultsValues` defaults. The two
                              // password reads pass false for logging, so this method never writes
                              // their values to the log.
                              this.strServerIP = ReadString(ref cfgAppSettings, "Elvezo.ServerIP", strServerIP, bLogValues);
                              this.strServerUser = ReadString(ref cfgAppSettings, "Elvezo.ServerUser", strServerUser, bLogValues);
                              this.strServerPass = ReadString(ref cfgAppSettings, "Elvezo.ServerPass", strServerPass, false);
                              this.strAdminServerUser = ReadString(ref cfgAppSettings, "Elvezo.AdminServerUser", strAdminServerUser, bLogValues);
                              this.strAdminServerPass = ReadString(ref cfgAppSettings, "Elvezo.AdminServerPass", strAdminServerPass, false);
                              // `TryParse` stores 0 into the field when the text is not an
                              // integer.
                              int.TryParse(ReadString(ref cfgAppSettings, "Elvezo.EnableServerDB", "0", bLogValues), out this.EnableServerDB);
                              int.TryParse(ReadString(ref cfgAppSettings, "Elvezo.isValidKey", "0", bLogValues), out this.isValidKey);
                              this.CheckDate = ReadString(ref cfgAppSettings, "Elvezo.CheckDate", this.CheckDate, bLogValues);
                              this.severKey = ReadString(ref cfgAppSettings, "Elvezo.severKey", this.severKey, false);
                              // `Convert.ToBoolean` accepts only `"True"` or `"False"` in any
                              // casing, with optional surrounding white space. Other text such as
                              // `"1"` throws `FormatException`, which ends the read in the outer
                              // catch with a false result.
                              this.hideRecordsWithIndexGt1 = Convert.ToBoolean(ReadString(ref cfgAppSettings, "Elvezo.hideRecordsWithIndexGt1", "false",
                                  bLogValues));
                              this.isInternalDisabled = Convert.ToBoolean(ReadString(ref cfgAppSettings, "Elvezo.isInternalDisabled", "false",
                                  isInternalDisabled));
                              this.disabledIDs = ReadString(ref cfgAppSettings, "Elvezo.disabledIDs", disabledIDs, bLogValues);
                              this.disabledUserIDs = ReadString(ref cfgAppSettings, "Elvezo.disabledUserIDs", disabledUserIDs, bLogValues);
                              // Text that `double.TryParse` cannot read sets the splitter width to
                              // 0, not 200.
                              double.TryParse(ReadString(ref cfgAppSettings, "Elvezo.gridSplitterSideBar", "200",
                                  bLogValues), out this.gridSplitterSideBar);

                              k = -1;
                                  // Each VST list has a count key and numbered entries from 0. The
                                  // count read here decides how many entries are read, so numbered
                                  // keys above it are ignored and a negative count reads none.
                                  // Empty entries are skipped, and the rest are appended to the
                                  // lists the constructor created.
                                  s = ReadString(ref cfgAppSettings, "Elvezo.VSTPathsCount", "0", false).ToString();
                                  b = int.TryParse(s.ToString(), out k);
                                  if (b == true)
                                  {
                                      iVSTPathsCount = ( k);
                                  }
                                  else
                                  {
                                      this.iVSTPathsCount = 0;
                                  } 
                                      if (this.iVSTPathsCount > 0)
                                      {
                                          for (i = 0; i < this.iVSTPathsCount; i ++)
                                          {
                                              String VSTItem;
                                              VSTItem = ReadString(ref cfgAppSettings, "Elvezo.VSTPath" + i, "", false);
                                              if (VSTItem.Length > 0)
                                              {
                                                  VSTPaths.Add(VSTItem);
                                              }
                                          }
                                      }

                                  k = -1;
                                  s = ReadString(ref cfgAppSettings, "Elvezo.VSTPluginsCount", "0", false).ToString();
                                  b = int.TryParse(s.ToString(), out k);
                                  if (b == true)
                                  {
                                      iVSTPluginsCount = (k);
                                  }
                                  else
                                  {
                                      this.iVSTPluginsCount = 0;
                                  } 
                                  if (this.iVSTPluginsCount > 0)
                                  {
                                      for (i = 0; i < this.iVSTPluginsCount; i++)
                                      {
                                          String VSTItem;
                                          VSTItem = ReadString(ref cfgAppSettings, "Elvezo.VSTPlugin" + i, "", false);
                                          if (VSTItem.Length > 0)
                                          {
                                              VSTPlugins.Add(VSTItem);
                                          }
                                      }
                                  }

                                  k = -1;
                                  s = ReadString(ref cfgAppSettings, "Elvezo.VSTBlackListCount", "0", false).ToString();
                                  b = int.TryParse(s.ToString(), out k);
                                  if (b == true)
                                  {
                                      iVSTBlackListCount = (k);
                                  }
                                  else
                                  {
                                      this.iVSTBlackListCount = 0;
                                  }
                                  if (this.iVSTBlackListCount > 0)
                                  {
                                      for (i = 0; i < this.iVSTBlackListCount; i++)
                                      {
                                          String VSTItem;
                                          VSTItem = ReadString(ref cfgAppSettings, "Elvezo.VSTBlackList" + i, "", false);
                                          if (VSTItem.Length > 0)
                                          {
                                              VSTBlackList.Add(VSTItem);
                                          }
                                      }
                                  }
                                  this.VSTLastScanned = ReadString(ref cfgAppSettings, "Elvezo.VSTLastScanned", "", bLogValues);

                                  k = -1;
                                  s = ReadString(ref cfgAppSettings, "Elvezo.VSTUsedPluginsCount", "0", false).ToString();
                                  b = int.TryParse(s.ToString(), out k);
                                  if (b == true)
                                  {
                                      iVSTUsedPluginsCount = ( k);
                                  }
                                  else
                                  {
                                      this.iVSTUsedPluginsCount = 0;
                                  }
                                      // Used plugins are written into the existing slots by index
                                      // instead of appended, so slot positions survive a round
                                      // trip. An empty value leaves its slot unchanged. An index
                                      // past the last slot throws, which ends the read through the
                                      // outer catch.
                                      if (iVSTUsedPluginsCount > 0)
                                      {
                                          for (i = 0; i < iVSTUsedPluginsCount; i ++)
                                          {
                                              String VSTItem;
                                              VSTItem = ReadString(ref cfgAppSettings, "Elvezo.VSTUsedPlugins" + i, "", false);
                                              if (VSTItem.Length > 0)
                                              {
                                                  VSTUsedPlugins[i] = VSTItem;
                                              }
                                          }
                                      }
                              // Same token rule as the tree flags: only `"true"` in some casing,
                              // possibly padded, yields true.
                              this.isVSTEnabled = Convert.ToBoolean(ReadValue(ref cfgAppSettings,
                                  "Elvezo.isVSTEnabled", ref sBoolTokens, 0, bLogValues));

                              // Read without logging; empty values give empty strings.
                              this.substDrive = ReadString(ref cfgAppSettings,
                                  "Elvezo.SubstDrive", "", false).ToString();
                              this.substSerial = ReadString(ref cfgAppSettings,
                                  "Elvezo.SubstSerial", "", false).ToString();
          }
               }
           }
           catch (Exception e)
           {
               // catch any compatibility errors
               bOk = false;
               // Defaults are restored only when logging is requested. With `bLogValues` false,
               // the fields keep whatever was read before the exception, and the method still
               // returns false.
               if (bLogValues)
               {
                   Utils.LogWrite(LogEventType.Error, "Read settings exception - all default:" + e.Message);
                   this.SetDefaultsValues(true);
                   if (bLogValues)
                   {
                       Utils.LogWrite(LogEventType.Information, "  Elvezo.Database = " + strDatabase.ToString());
                       Utils.LogWrite(LogEventType.Information, "  Elvezo.TransferPath = " + strTransferPath);
                       Utils.LogWrite(LogEventType.Information, "  Elvezo.OutputPath = " + strOutputPath);
                       Utils.LogWrite(LogEventType.Information, "  Elvezo.WaveEditor = " + strWaveEditor);
                       Utils.LogWrite(LogEventType.Information, "  Elvezo.PlayApplication = " + strPlayApplication);
                       Utils.LogWrite(LogEventType.Information, "  Elvezo.Audio1 = " + strAudio1);
                       Utils.LogWrite(LogEventType.Information, "  Elvezo.Audio2 = " + strAudio2);
                       Utils.LogWrite(LogEventType.Information, "  Elvezo.Audio3 = " + strAudio3);
                       Utils.LogWrite(LogEventType.Information, "  Elvezo.Search1Field = " + strSearch1Field);
                       Utils.LogWrite(LogEventType.Information, "  Elvezo.Search2Field = " + strSearch2Field);
                       Utils.LogWrite(LogEventType.Information, "  Elvezo.Search3Field = " + strSearch3Field);
                       Utils.LogWrite(LogEventType.Information, "  Elvezo.Search4Field = " + strSearch4Field);
                       Utils.LogWrite(LogEventType.Information, "  Elvezo.CacheDrive = " + this.sCacheDrive);
                       Utils.LogWrite(LogEventType.Information, "  Elvezo.BrowserDrive = " + this.sBrowserDrive);
                       Utils.LogWrite(LogEventType.Information, "  Elvezo.TreeGroupExpanded = " + this.treeGroupExpanded.ToString());
                       Utils.LogWrite(LogEventType.Information, "  Elvezo.TreeImportsExpanded = " + this.treeImportsExpanded.ToString());
                       Utils.LogWrite(LogEventType.Information, "  Elvezo.TreeFavoriteSearchesExpanded = " + this.treeFavoriteSearchesExpanded.ToString());
                       Utils.LogWrite(LogEventType.Information, "  Elvezo.TreeRecentSearchesExpanded = " + this.treeRecentSearchesExpanded.ToString());
                       Utils.LogWrite(LogEventType.Information, "  Elvezo.TreePathsExpanded = " + this.treePathsExpanded.ToString());
                       Utils.LogWrite(LogEventType.Information, "  Elvezo.TreePlaylistExpanded = " + this.treePlaylistExpanded.ToString());
                       Utils.LogWrite(LogEventType.Information, "  Elvezo.TreeXfersExpanded = " + this.treeXfersExpanded.ToString());
                       Utils.LogWrite(LogEventType.Information, "  Elvezo.ExpLeftExpanded = " + this.expLeftExpanded.ToString());
                       Utils.LogWrite(LogEventType.Information, "  Elvezo.VSTPathsCount = " + this.iVSTPathsCount.ToString());
                       Utils.LogWrite(LogEventType.Information, "  Elvezo.VSTPluginsCount = " + this.iVSTPluginsCount.ToString());
                       Utils.LogWrite(LogEventType.Information, "  Elvezo.VSTBlackListCount = " + this.iVSTBlackListCount.ToString());
                       Utils.LogWrite(LogEventType.Information, "  Elvezo.VSTLastScanned = " + this.VSTLastScanned);
                       Utils.LogWrite(LogEventType.Information, "  Elvezo.VSTUsedPluginsCount = " + this.iVSTUsedPluginsCount.ToString());
                       Utils.LogWrite(LogEventType.Information, "  Elvezo.isVSTEnabled = " + this.isVSTEnabled.ToString());
                       Utils.LogWrite(LogEventType.Information, "  Elvezo.SubstDrive = " + this.substDrive);
                       Utils.LogWrite(LogEventType.Information, "  Elvezo.SubstSerial = " + this.substSerial);
                   }
               }
           }
           return bOk;
       }

       /// <summary>
       /// Loads the current file, updates only the server address, admin credentials, key, check
       /// date and `isValidKey`, then saves. `ServerUser`, `ServerPass` and `EnableServerDB` are
       /// not written by this method.
       /// </summary>
       public void SaveSettingsForConnect()
       {
           SetReader cfgAppSettings = new SetReader();
           cfgAppSettings.loadFromConfig(sPath);

           cfgAppSettings.UpdateKey("Elvezo.ServerIP", this.strServerIP);
           cfgAppSettings.UpdateKey("Elvezo.AdminServerUser", this.strAdminServerUser);
           cfgAppSettings.UpdateKey("Elvezo.AdminServerPass", this.strAdminServerPass);
           cfgAppSettings.UpdateKey("Elvezo.severKey", this.severKey);
           cfgAppSettings.UpdateKey("Elvezo.CheckDate", this.CheckDate);
           cfgAppSettings.UpdateKey("Elvezo.isValidKey", Convert.ToString(this.isValidKey));
           cfgAppSettings.saveToConfig();

       }
       /// <summary>
       /// Writes every setting back to the config file. It loads the current file, updates keys in
       /// roughly the order `ReadSettings` reads them, and takes the result-grid layout from the
       /// columns of `dataGridResults`. Numbered lists are written from slot 0, and unused slots
       /// are blanked on the key `ReadSettings` checks for each entry. `dataGridResults` must not
       /// be null, because its `Columns` are enumerated.
       /// </summary>
       public void SaveSettings(DataGrid dataGridResults, DataGrid dgdDetail)
       {
           SetReader cfgAppSettings = new SetReader();
           cfgAppSettings.loadFromConfig(sPath);
           cfgAppSettings.UpdateKey("Elvezo.FirstRun", firstRun.ToString());
           cfgAppSettings.UpdateKey("Elvezo.Database", strDatabase);
           int n;
           // All twenty MRU keys are blanked first, so a shorter list leaves no older paths in
           // higher-numbered keys. The list is then written from `DatabaseMRU1`, and
           // `ReadSettings` reads back only up to `MRU_DB_COUNT` keys.
           for (n = 0; n < MRU_DB_COUNT; n++)
           {
               cfgAppSettings.UpdateKey("Elvezo.DatabaseMRU" + (n + 1), "");
           }
           int o;
           o = 0;
           for (n = 0; n < MRUDatabases.Count; n++)
           {
               cfgAppSettings.UpdateKey("Elvezo.DatabaseMRU" + (n + 1), MRUDatabases[n].Path);
               o++;
           }
           cfgAppSettings.UpdateKey("Elvezo.TransferPath", strTransferPath);
           cfgAppSettings.UpdateKey("Elvezo.OutputPath", strOutputPath);
           cfgAppSettings.UpdateKey("Elvezo.PlayApplication", strPlayApplication);
           cfgAppSettings.UpdateKey("Elvezo.WaveEditor", strWaveEditor);
           cfgAppSettings.UpdateKey("Elvezo.Audio1", strAudio1);
           cfgAppSettings.UpdateKey("Elvezo.Audio2", strAudio2);
           cfgAppSettings.UpdateKey("Elvezo.Audio3", strAudio3);
           cfgAppSettings.UpdateKey("Elvezo.Search1Field", strSearch1Field);
           cfgAppSettings.UpdateKey("Elvezo.Search2Field", strSearch2Field);
           cfgAppSettings.UpdateKey("Elvezo.Search3Field", strSearch3Field);
           cfgAppSettings.UpdateKey("Elvezo.Search4Field", strSearch4Field);

           // Rebuilds each tab-separated string from its list, skipping empty terms and putting a
           // tab only between items. For example, terms `"a"`, `""`, `"b"` give `"a\tb"`, which
           // `ReadSettings` splits back into two items.
           strSearch1Values = "";
           for (n = 0; n < Search1Values.Count; n++)
           {
               if (Search1Values[n].SearchTerms.Length > 0)
               {
                   if (strSearch1Values.Length > 0)
                   {
                       strSearch1Values = strSearch1Values+ "\t";
                   }
                   strSearch1Values += Search1Values[n].SearchTerms;
               }
           }
           strSearch2Values = "";
           for (n = 0; n < Search2Values.Count; n++)
           {
               if (Search2Values[n].SearchTerms.Length > 0)
               {
                   if (strSearch2Values.Length > 0)
                   {
                       strSearch2Values = strSearch2Values + "\t";
                   }
                   strSearch2Values += Search2Values[n].SearchTerms;
               }
           }
           strSearch3Values = "";
           for (n = 0; n < Search3Values.Count; n++)
           {
               if (Search3Values[n].SearchTerms.Length > 0)
               {
                   if (strSearch3Values.Length > 0)
                   {
                       strSearch3Values = strSearch3Values + "\t";
                   }
                   strSearch3Values += Search3Values[n].SearchTerms;
               }
           }
           strSearch4Values = "";
           for (n = 0; n < Search4Values.Count; n++)
           {
               if (Search4Values[n].SearchTerms.Length > 0)
               {
                   if (strSearch4Values.Length > 0)
                   {
                       strSearch4Values = strSearch4Values + "\t";
                   }
                   strSearch4Values += Search4Values[n].SearchTerms;
               }
           }
           cfgAppSettings.UpdateKey("Elvezo.Search1Values", strSearch1Values);
           cfgAppSettings.UpdateKey("Elvezo.Search2Values", strSearch2Values);
           cfgAppSettings.UpdateKey("Elvezo.Search3Values", strSearch3Values);
           cfgAppSettings.UpdateKey("Elvezo.Search4Values", strSearch4Values);

           // The count key stores the maximum, not the number of items, and `ReadSettings` uses it
           // to size its read loop. Items are written from slot 0 in enumeration order. With a
           // maximum of 25 and 3 items, slots 0 to 2 are filled and headers 3 to 24 are blanked.
           cfgAppSettings.UpdateKey("Elvezo.RecentSearchesCount", (iPeekTreeMaxRecentSearches).ToString());
           n = 0;
           int p = (iPeekTreeMaxRecentSearches > RecentSearches.Count ? RecentSearches.Count : iPeekTreeMaxRecentSearches); 
           IEnumerator<KeyValuePair<String, storedSearchTermItem>>   itRecentSearches;
           itRecentSearches = RecentSearches.GetEnumerator();
           KeyValuePair<String, storedSearchTermItem> key;
           while (itRecentSearches.MoveNext())
           {
               if (n > p)
               {
                   break;
               }
               key = itRecentSearches.Current;
               cfgAppSettings.UpdateKey("Elvezo.RecentSearchesHeader" + n, key.Value.Header.ToString());
               cfgAppSettings.UpdateKey("Elvezo.RecentSearchesDate" + n, key.Value.Date.ToString());
               cfgAppSettings.UpdateKey("Elvezo.RecentSearchesTime" + n, key.Value.Time.ToString());
               cfgAppSettings.UpdateKey("Elvezo.RecentSearchesFields" + n, key.Value.Fields.ToString());
               cfgAppSettings.UpdateKey("Elvezo.RecentSearchesValues" + n, key.Value.Values.ToString());
               n++;
           }
           // Only the header is cleared for unused slots. `ReadSettings` skips any slot whose
           // header is empty, so the other stale keys of that slot are never read.
           for (; n < iPeekTreeMaxRecentSearches; n++)
           {
               cfgAppSettings.UpdateKey("Elvezo.RecentSearchesHeader" + n, "");
           }
           cfgAppSettings.UpdateKey("Elvezo.FaveSearchesCount", (iPeekTreeMaxFaves).ToString());
           n = 0;
           p = (iPeekTreeMaxFaves > FaveSearches.Count ? FaveSearches.Count : iPeekTreeMaxFaves); 
           itRecentSearches = FaveSearches.GetEnumerator();
           while (itRecentSearches.MoveNext())
           {
               if (n > p )
               {
                   break;
               }
               key = itRecentSearches.Current;
               cfgAppSettings.UpdateKey("Elvezo.FaveSearchesHeader" + n, key.Value.Header.ToString());
               cfgAppSettings.UpdateKey("Elvezo.FaveSearchesDate" + n, key.Value.Date.ToString());
               cfgAppSettings.UpdateKey("Elvezo.FaveSearchesTime" + n, key.Value.Time.ToString());
               cfgAppSettings.UpdateKey("Elvezo.FaveSearchesFields" + n, key.Value.Fields.ToString());
               cfgAppSettings.UpdateKey("Elvezo.FaveSearchesValues" + n, key.Value.Values.ToString());
               n++;
           }
           for (; n < iPeekTreeMaxFaves; n++)
           {
               cfgAppSettings.UpdateKey("Elvezo.FaveSearchesHeader" + n, "");
           }

           // The playlist count key also stores the maximum, which sets how many slots the next
           // read examines.
           cfgAppSettings.UpdateKey("Elvezo.storedPlaylistCount", iPeekTreeMaxRecentPlaylist.ToString());
           n = 0;
           p = iPeekTreeMaxRecentPlaylist > PlayListItems.Count ? PlayListItems.Count : iPeekTreeMaxRecentPlaylist;
           IEnumerator<KeyValuePair<string, storedPlayListItem>> itPlayListItem;
           KeyValuePair<String, storedPlayListItem> key2;
           itPlayListItem = PlayListItems.GetEnumerator(); 
           while (itPlayListItem.MoveNext())
           {
               if (n > p )
               {
                   break;
               }
               key2 = itPlayListItem.Current;
               cfgAppSettings.UpdateKey("Elvezo.storedPlaylistFileName" + n, key2.Value.sFilename.ToString());
               cfgAppSettings.UpdateKey("Elvezo.storedPlaylistFolder" + n, key2.Value.sFolder.ToString());
               n++;
           }
           // Unused playlist slots are marked by an empty `FileName`, the key `ReadSettings`
           // checks first.
           for (; n < iPeekTreeMaxRecentPlaylist; n++)
           {
               cfgAppSettings.UpdateKey("Elvezo.storedPlaylistFileName" + n, "");
           }

           cfgAppSettings.UpdateKey("Elvezo.RecentTransferedFilesCount", iPeekTreeMaxRecentTransferedFiles.ToString());
           n = 0;
           p = iPeekTreeMaxRecentTransferedFiles > RecentTransferedFiles.Count ? RecentTransferedFiles.Count : iPeekTreeMaxRecentTransferedFiles;
           IEnumerator<KeyValuePair<string, storedTransferedFile>> itRecentList;
           KeyValuePair<String, storedTransferedFile> key3;
           itRecentList = RecentTransferedFiles.GetEnumerator();
           while (itRecentList.MoveNext())
           {
               if (n > p)
               {
                   break;
               }
               key3 = itRecentList.Current;
               cfgAppSettings.UpdateKey("Elvezo.RecentTransferedFilesSrcFn" + n, key3.Value.sSrcFile.ToString());
               cfgAppSettings.UpdateKey("Elvezo.RecentTransferedFilesDstFn" + n, key3.Value.sDstFile.ToString());
               cfgAppSettings.UpdateKey("Elvezo.RecentTransferedFilesName" + n, key3.Value.sName.ToString());
               cfgAppSettings.UpdateKey("Elvezo.RecentTransferedFilesRgn" + n, key3.Value.sRgn.ToString());
               n++;
           }
           // Unused transfer slots are marked by an empty `SrcFn`, matching the key that decides
           // presence in `ReadSettings`.
           for (; n < iPeekTreeMaxRecentTransferedFiles; n++)
           {
               cfgAppSettings.UpdateKey("Elvezo.RecentTransferedFilesSrcFn" + n, "");
           }

           cfgAppSettings.UpdateKey("Elvezo.RecentXferPathsCount", iPeekTreeMaxRecentXferPaths.ToString());
           n = 0;
           p = iPeekTreeMaxRecentXferPaths > RecentXferPaths.Count ? RecentXferPaths.Count : iPeekTreeMaxRecentXferPaths;
           IEnumerator<KeyValuePair<string, storedPlayListItem>> itRecentXferPaths;
           KeyValuePair<String, storedPlayListItem> key4;
           itRecentXferPaths = RecentXferPaths.GetEnumerator();
           while (itRecentXferPaths.MoveNext())
           {
               if (n > p)
               {
                   break;
               }
               key4 = itRecentXferPaths.Current;
               cfgAppSettings.UpdateKey("Elvezo.RecentXferPathsFolder" + n, key4.Value.sFolder.ToString());
               n++;
           }
           // Unused transfer-path slots get an empty `Folder`, the only key `ReadSettings` reads
           // for them.
           for (; n < iPeekTreeMaxRecentXferPaths; n++)
           {
               cfgAppSettings.UpdateKey("Elvezo.RecentXferPathsFolder" + n, "");
           }

              // `HideMe` is always saved as `"-1"`, and `serialNumber` is written back as it
              // currently stands.
              cfgAppSettings.UpdateKey("ElveZo.HideMe", "-1");
              cfgAppSettings.UpdateKey("ElveZo.Hashsum", serialNumber);

              // Copies the live grid layout into `resultColumns` before they are written. Headers
              // are formatted with `{0}`, so a non-text header uses its `ToString`. The `hide_me`
              // column is always stored hidden with width 0. Every other column records whether it
              // is `Visible`, its `DisplayIndex` and its `ActualWidth`.
              foreach ( DataGridColumn col in  dataGridResults.Columns)
              {
                  String strHeader;
                  strHeader = String.Format("{0}",col.Header);
                  if (this.resultColumns.ContainsKey(strHeader.Replace("[", "").Replace("]", ".")))
                  {
                      if (strHeader.CompareTo("hide_me") == 0)
                      {
                          this.resultColumns[strHeader].Visilibity = false;
                          this.resultColumns[strHeader].DisplayName = col.Header.ToString();
                          this.resultColumns[strHeader].DisplayOrder = col.DisplayIndex;
                          this.resultColumns[strHeader].DisplayWidth = 0;
                      }
                      else
                      {
                          this.resultColumns[strHeader].Visilibity = (col.Visibility == Visibility.Visible);
                          this.resultColumns[strHeader].DisplayName = col.Header.ToString();
                          this.resultColumns[strHeader].DisplayOrder = col.DisplayIndex;
                          this.resultColumns[strHeader].DisplayWidth = col.ActualWidth;
                      }
                     
                  }
              }
        
           cfgAppSettings.UpdateKey("Elvezo.TreeGroupExpanded", this.treeGroupExpanded.ToString());
           cfgAppSettings.UpdateKey("Elvezo.TreeImportsExpanded", this.treeImportsExpanded.ToString());
           cfgAppSettings.UpdateKey("Elvezo.TreeFavoriteSearchesExpanded", this.treeFavoriteSearchesExpanded.ToString());
           cfgAppSettings.UpdateKey("Elvezo.TreeRecentSearchesExpanded", this.treeRecentSearchesExpanded.ToString());
           cfgAppSettings.UpdateKey("Elvezo.TreePathsExpanded", this.treePathsExpanded.ToString());
           cfgAppSettings.UpdateKey("Elvezo.TreePlaylistExpanded", this.treePlaylistExpanded.ToString());
           cfgAppSettings.UpdateKey("Elvezo.TreeXfersExpanded", this.treeXfersExpanded.ToString());
           cfgAppSettings.UpdateKey("Elvezo.ExpLeftExpanded", this.expLeftExpanded.ToString()); 
           // Every entry is written through `SettingsDataGridColumn.ToString` as
           // `GridResults.<name>`, including entries that no grid column matched. `ReadSettings`
           // passes this format back to `FromString`.
           foreach ( KeyValuePair<String, SettingsDataGridColumn> colString in this.resultColumns)
           {
               cfgAppSettings.UpdateKey(String.Format("GridResults.{0}", colString.Key), colString.Value.ToString());
           }
           cfgAppSettings.UpdateKey("Elvezo.CacheDrive", this.sCacheDrive);
           cfgAppSettings.UpdateKey("Elvezo.BrowserDrive", this.sBrowserDrive);
           // Saved as `"True"` or `"False"`. `ReadSettings` treats only `"false"` in any casing as
           // off, so both values round-trip.
           cfgAppSettings.UpdateKey("Elvezo.DriveMapping", this.bDriveMapping.ToString());
           {
               int i;
               for (i = 0; i < 4; i ++)
               {
                   cfgAppSettings.UpdateKey("Elvezo.SubstPathFrom" + i, this.sSubstPathsFrom[i]);
                   cfgAppSettings.UpdateKey("Elvezo.SubstPathTo" + i, this.sSubstPathsTo[i]);
               }
               cfgAppSettings.UpdateKey("Elvezo.ServerIP", this.strServerIP);
               cfgAppSettings.UpdateKey("Elvezo.ServerUser", this.strServerUser);
               cfgAppSettings.UpdateKey("Elvezo.ServerPass", this.strServerPass);
               cfgAppSettings.UpdateKey("Elvezo.AdminServerUser", this.strAdminServerUser);
               cfgAppSettings.UpdateKey("Elvezo.AdminServerPass", this.strAdminServerPass);
               cfgAppSettings.UpdateKey("Elvezo.EnableServerDB", Convert.ToString(this.EnableServerDB));
               cfgAppSettings.UpdateKey("Elvezo.isValidKey", Convert.ToString(this.isValidKey));
               cfgAppSettings.UpdateKey("Elvezo.CheckDate", this.CheckDate);
               cfgAppSettings.UpdateKey("Elvezo.severKey", this.severKey);
               cfgAppSettings.UpdateKey("Elvezo.gridSplitterSideBar", this.gridSplitterSideBar.ToString());
               cfgAppSettings.UpdateKey("Elvezo.hideRecordsWithIndexGt1", this.hideRecordsWithIndexGt1.ToString());
               cfgAppSettings.UpdateKey("Elvezo.isInternalDisabled", this.isInternalDisabled.ToString());
               cfgAppSettings.UpdateKey("Elvezo.disabledIDs", this.disabledIDs);
               cfgAppSettings.UpdateKey("Elvezo.disabledUserIDs", this.disabledUserIDs);
               // Each VST list writes its actual size as the count and entries 0 to Count-1.
               // Numbered keys left over from a longer earlier list are not cleared, but
               // `ReadSettings` stops at the count and ignores them.
               cfgAppSettings.UpdateKey("Elvezo.VSTPathsCount", this.VSTPaths.Count.ToString());
                    if ( this.VSTPaths.Count > 0)
                    {
                        n = 0;
                        for (; n < this.VSTPaths.Count; n++)
                        {
                            cfgAppSettings.UpdateKey("Elvezo.VSTPath" + n, this.VSTPaths[n]);
                        }
                    }
               cfgAppSettings.UpdateKey("Elvezo.VSTPluginsCount", this.VSTPlugins.Count.ToString());
                    if (this.VSTPlugins.Count > 0)
                    {
                        n = 0;
                        for (; n < this.VSTPlugins.Count; n++)
                        {
                            cfgAppSettings.UpdateKey("Elvezo.VSTPlugin" + n, this.VSTPlugins[n]);
                        }
                    }

               cfgAppSettings.UpdateKey("Elvezo.VSTBlackListCount", this.VSTBlackList.Count.ToString());
                    if (this.VSTBlackList.Count > 0)
                    {
                        n = 0;
                        for (; n < this.VSTBlackList.Count; n++)
                        {
                            cfgAppSettings.UpdateKey("Elvezo.VSTBlackList" + n, this.VSTBlackList[n]);
                        }
                    }
               cfgAppSettings.UpdateKey("Elvezo.VSTLastScanned", this.VSTLastScanned);

               // `VSTUsedPlugins` keeps the four slots made by the constructor, so this normally
               // writes a count of 4 and four entries, some possibly empty.
               cfgAppSettings.UpdateKey("Elvezo.VSTUsedPluginsCount", this.VSTUsedPlugins.Count.ToString());
                    if (this.VSTUsedPlugins.Count > 0)
                    {
                        n = 0;
                        for (; n < this.VSTUsedPlugins.Count; n++)
                        {
                            cfgAppSettings.UpdateKey("Elvezo.VSTUsedPlugins" + n, this.VSTUsedPlugins[n]);
                        }
                    }
               cfgAppSettings.UpdateKey("Elvezo.isVSTEnabled", this.isVSTEnabled.ToString());

               cfgAppSettings.UpdateKey("Elvezo.SubstDrive", this.substDrive);
               cfgAppSettings.UpdateKey("Elvezo.SubstSerial", this.substSerial);

          
               // `saveToConfig` runs only after every key above has been updated; an exception
               // earlier in the method skips it.
               cfgAppSettings.saveToConfig();
           }
       }

       /// <summary>
       /// Returns true only when `licenceNumber` and `serialNumber` are both non-empty and equal as
       /// strings. `licenceNumber` is computed in `SetDefaultsValues` from the disk hash;
       /// `serialNumber` is read from `Elvezo.Hashsum`. Before `ReadSettings` runs, `serialNumber`
       /// is empty and the result is false.
       /// </summary>
       public bool isValid()
       {
           if (licenceNumber == String.Empty || serialNumber == String.Empty) 
           {
               return false; // we have a problem
           }
           if (licenceNumber == serialNumber)
           {
               return true;
           }
           else
           {
               return false;
           }
       }
    }
}

/*
 * Holds every settings group of the application in one shared object, loads each group from an XML
 * file and writes it back. Open and Save derive the file name from the type name with "Option"
 * removed, send it through GetEffectiveSettingsPath so an active external location can redirect
 * it, and run XmlSerializer. When a file is missing or unreadable they fall back to a freshly
 * constructed default. ReadOptions must run before the option properties are used: it first
 * initialises the external location when an EXT.settings flag file exists, then opens every group,
 * then repairs and migrates values that span several groups. Saving happens in bulk through
 * WriteOptions, one group at a time through the Save helpers, or for dirty panels through
 * SaveWhenPanelChanged; result-list header layouts can also be kept as numbered snapshot files.
 */
using Avalonia.Controls;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Models.Options;
using elvezo.Services;
using elvezo.ViewModels.Options;
using elvezo.ViewModels.Tools;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace elvezo.Models
{
    /// <summary>
    /// Option groups are plain properties that ReadOptions fills by deserialisation. Until it runs,
    /// every group except DetailsHeaderOption is null, so callers depend on ReadOptions having
    /// completed.
    /// </summary>
    public class elvezoOptions
    {
        #region Singleton
        /// <summary>
        /// Created lazily on first access without locking. The constructor does no work, so the
        /// shared instance stays empty until ReadOptions is called on it.
        /// </summary>
        private static elvezoOptions? _Instance = null;
        public static elvezoOptions Instance
        {
            get
            {
                if (_Instance == null)
                {
                    _Instance = new();
                }

                return _Instance;
            }
        }
        #endregion Singleton

        #region Path Utilities
        /// <summary>
        /// Same folder that Open and Save combine with the settings file names before any external
        /// redirection is applied.
        /// </summary>
        public static string GetBaseFolderPath()
        {
            // Delegate to the platform-aware Utils method
            return Utils.GetAppDataPath();
        }
                
        /// <summary>
        /// Gets the correct settings file path considering any active external settings location
        /// </summary>
        /// <param name="localPath">The local settings path</param>
        /// <returns>The effective settings path that should be used</returns>
        public static string GetEffectiveSettingsPath(string localPath)
        {
            // The file name is only used in the log message. When external settings are active,
            // the whole local path is handed to ExternalSettingsManager and its result replaces
            // it. With no external location, a path such as ".../Main.settings" comes back
            // unchanged.
            string settingsFilename = Path.GetFileName(localPath);
            
            if (ExternalSettingsManager.Instance.IsUsingExternalSettings)
            {

                string externalPath = ExternalSettingsManager.Instance.GetSettingsPath(localPath);
                Utils.LogWrite(LogEventType.Normal, 
                    $"Settings path for {settingsFilename} is external: {externalPath}",
                    Utils.srcfilename(), Utils.srcmethod(), Utils.srcline());
                return externalPath;
            }
            
            return localPath;
        }
        #endregion
        #region Options Property Declirations
        /// <summary>
        /// Each group maps to one settings file named after its type minus "Option", e.g.
        /// GeneralOption to General.settings and ResultsListSnapshot0Option to
        /// ResultsListSnapshot0.settings, whatever the property is called.
        /// </summary>
        public GeneralOption GeneralOption { get; set; }
        public AudioOption AudioOption { get; set; }
        public AutoCompleteOption AutoCompleteOption { get; set; }
        public CPMOption CPMOption { get; set; }
        public MainOption MainOption { get; set; }
        public MetadataUCSOption MetadataUCSOption { get; set; }
        public PersonalizeOption PersonalizeOption { get; set; }
        public ReMappingOption ReMappingOption { get; set; }
        public ResultsListSnapshot0Option ResultListHeaderOption { get; set; }
        public SearchPanelOption SearchPanelOption { get; set; }
        public ServerOption ServerOption { get; set; }
        public TargetAppsOption TargetAppsOption { get; set; }
        public ThesaurusOption ThesaurusOption { get; set; }
        public TransfersOption TransfersOption { get; set; }
        public WaveformOption WaveformOption { get; set; }
        public NodeTreeOption NodeTreeOption { get; set; }
        public RenameTransferOption RenameTransferOption { get; set; }
        public RenameBatchOption RenameBatchOption { get; set; }
        public ProcessOption ProcessOption { get; set; }
        public PluginScanOption PluginScanOption { get; set; }
        public StoreOption StoreOption { get; set; }
        
        // In-memory application state, not written to the settings files
        private Dictionary<string, object> _appState = new();
        
        /// <summary>
        /// Returns 0 when the key was never set or holds something other than an int.
        /// </summary>
        public int GetWaveformsLoaded()
        {
            if (_appState.TryGetValue("PSEWaveformsLoaded", out var value) && value is int count)
                return count;
            return 0;
        }
        
        public void SetWaveformsLoaded(int count)
        {
            _appState["PSEWaveformsLoaded"] = count;
        }
        
        /// <summary>
        /// Reads, adds one and writes back: starting from an empty state the first call stores and
        /// returns 1, the second returns 2.
        /// </summary>
        public int IncrementWaveformsLoaded()
        {
            int count = GetWaveformsLoaded();
            count++;
            SetWaveformsLoaded(count);
            return count;
        }
        /// <summary>
        /// DetailsHeaderOption is the only group given an instance at construction; ReadOptions and
        /// WriteOptions do not touch it.
        /// </summary>
        public TaglistOption TaglistOption { get; set; }
        public DetailsHeaderOption DetailsHeaderOption { get; set; } = new();
        public DetailsPanelOption DetailsPanelOption { get; set; }
        public ManageDatabaseOption ManageDatabaseOption { get; set; }
        public NodeTreeSnapshotOption NodeTreeSnapshotOption { get; set; }
        public UCSTreeSnapshotOption UCSTreeSnapshotOption { get; set; }
        public FactoryOption FactoryOption { get; set; }
        public InfoStripOption InfoStripOption { get; set; }
        public BackupHistoryOption BackupHistory { get; set; }
        public ImportOption ImportOption { get; set; }
        public SearchStoreOption SearchStoreOption { get; set; }
        public XferStoreOption XferStoreOption { get; set; }
        public HistoryStoreOption HistoryStoreOption { get; set; }
        public BurnInOption BurnInOption { get; set; }
        public TextFileImportOption TextFileImportOption { get; set; }
        public TextFileExportOption TextFileExportOption { get; set; }
        public GeneratorOption GeneratorOption { get; set; }
        #endregion

        /// <summary>
        /// Set by Open only when no Audio.settings file exists at all; a corrupt file that gets
        /// deleted there does not set it.
        /// </summary>
        public bool isAudioSettingMissed = false;

        // Flag to prevent concurrent settings saves
        private bool isSaving = false;
        // Timestamp of last save to prevent duplicate saves in quick succession
        private DateTime lastSaveTime = DateTime.MinValue;

        public elvezoOptions()
        {

        }

        public void ReadOptions(bool alreadyRead = false)
        {
            // Passing true makes the call a no-op, so a caller can skip a second load.
            if (alreadyRead)
                return;

            // Check and initialize external settings FIRST, before loading any settings
            Utils.LogWrite(LogEventType.Normal, 
                $"ReadOptions - Checking external settings status before loading options...",
                Utils.srcfilename(), Utils.srcmethod(), Utils.srcline());
                
            // Check for the EXT.settings file that indicates external settings should be used
            string extSettingsPath = Path.Combine(Utils.GetAppDataPath(), "EXT.settings");
            // Only the existence of EXT.settings in the local app data folder matters; its
            // contents are not read here. External initialisation has to finish before any Open
            // call, because Open resolves each file through GetEffectiveSettingsPath.
            bool hasExternalSettingsFlag = File.Exists(extSettingsPath);
            
            if (hasExternalSettingsFlag)
            {
                try
                {
                    Utils.LogWrite(LogEventType.Normal, 
                        $"ReadOptions - Found EXT.settings flag, initializing external settings...",
                        Utils.srcfilename(), Utils.srcmethod(), Utils.srcline());
                        
                    if (ExternalSettingsManager.Instance != null)
                    {
                        bool result = ExternalSettingsManager.Instance.InitializeExternalSettings(true);
                        Utils.LogWrite(LogEventType.Normal, 
                            $"ReadOptions - Using external settings: {ExternalSettingsManager.Instance.IsUsingExternalSettings}, " +
                            $"Path: {ExternalSettingsManager.Instance.ActiveLocationPath ?? "None"}, Init result: {result}",
                            Utils.srcfilename(), Utils.srcmethod(), Utils.srcline());
                    }
                    else
                    {
                        Utils.LogWrite(LogEventType.Error,
                            $"ReadOptions - External settings manager instance is null",
                            Utils.srcfilename(), Utils.srcmethod(), Utils.srcline());
                    }
                }
                catch (Exception ex)
                {
                    // A failure is only logged and loading goes on, so the option files then come
                    // from whatever location GetEffectiveSettingsPath reports.
                    Utils.LogWrite(LogEventType.Fatal,
                        $"ReadOptions - Error initializing external settings: {ex.Message}",
                        Utils.srcfilename(), Utils.srcmethod(), Utils.srcline());
                }
            }
            else
            {
                Utils.LogWrite(LogEventType.Normal, 
                    $"ReadOptions - No EXT.settings flag found, using local settings",
                    Utils.srcfilename(), Utils.srcmethod(), Utils.srcline());
            }

            // NOW load all settings after external settings are initialized
            try
            {
                Utils.LogWrite(LogEventType.Normal, 
                    $"ReadOptions - Loading all settings...",
                    Utils.srcfilename(), Utils.srcmethod(), Utils.srcline());

                // All groups must be loaded before the second block, which reads NodeTreeOption,
                // InfoStripOption, DetailsPanelOption and others together. If anything throws
                // partway, every property after the failing line keeps its previous value, null on
                // a first load.
                MainOption = (MainOption)Open(typeof(MainOption));
                GeneralOption = (GeneralOption)Open(typeof(GeneralOption));
                AudioOption = (AudioOption)Open(typeof(AudioOption));
                AutoCompleteOption = (AutoCompleteOption)Open(typeof(AutoCompleteOption));
                CPMOption = (CPMOption)Open(typeof(CPMOption));
                MetadataUCSOption = (MetadataUCSOption)Open(typeof(MetadataUCSOption));
                PersonalizeOption = (PersonalizeOption)Open(typeof(PersonalizeOption));
                ReMappingOption = (ReMappingOption)Open(typeof(ReMappingOption));
                SearchPanelOption = (SearchPanelOption)Open(typeof(SearchPanelOption));
                ServerOption = (ServerOption)Open(typeof(ServerOption));
                TargetAppsOption = (TargetAppsOption)Open(typeof(TargetAppsOption));
                ThesaurusOption = (ThesaurusOption)Open(typeof(ThesaurusOption));
                TransfersOption = (TransfersOption)Open(typeof(TransfersOption));
                WaveformOption = (WaveformOption)Open(typeof(WaveformOption));
                NodeTreeOption = (NodeTreeOption)Open(typeof(NodeTreeOption));
                RenameTransferOption = (RenameTransferOption)Open(typeof(RenameTransferOption));
                RenameBatchOption = (RenameBatchOption)Open(typeof(RenameBatchOption));
                ProcessOption = (ProcessOption)Open(typeof(ProcessOption));
                PluginScanOption = (PluginScanOption)Open(typeof(PluginScanOption));
                TaglistOption = (TaglistOption)Open(typeof(TaglistOption));
                DetailsPanelOption = (DetailsPanelOption)Open(typeof(DetailsPanelOption));
                ManageDatabaseOption = (ManageDatabaseOption)Open(typeof(ManageDatabaseOption));
                NodeTreeSnapshotOption = (NodeTreeSnapshotOption)Open(typeof(NodeTreeSnapshotOption));
                UCSTreeSnapshotOption = (UCSTreeSnapshotOption)Open(typeof(UCSTreeSnapshotOption));
                FactoryOption = (FactoryOption)Open(typeof(FactoryOption));
                InfoStripOption = (InfoStripOption)Open(typeof(InfoStripOption));
                BackupHistory = (BackupHistoryOption)Open(typeof(BackupHistoryOption));
                SearchStoreOption = (SearchStoreOption)Open(typeof(SearchStoreOption));
                HistoryStoreOption = (HistoryStoreOption)Open(typeof(HistoryStoreOption));
                XferStoreOption = (XferStoreOption)Open(typeof(XferStoreOption));
                ImportOption = (ImportOption)Open(typeof(ImportOption));
                StoreOption = (StoreOption)Open(typeof(StoreOption));
                BurnInOption = (BurnInOption)Open(typeof(BurnInOption));
                TextFileImportOption = (TextFileImportOption)Open(typeof(TextFileImportOption));
                TextFileExportOption = (TextFileExportOption)Open(typeof(TextFileExportOption));
                GeneratorOption = (GeneratorOption)Open(typeof(GeneratorOption));
                
                Utils.LogWrite(LogEventType.Normal, 
                    $"ReadOptions - All settings loaded successfully",
                    Utils.srcfilename(), Utils.srcmethod(), Utils.srcline());
            }
            catch (Exception ex)
            {
                // Execution continues into the second block even after a failure, so a group left
                // null there raises an exception that is logged as error 02.
                Utils.LogWrite(LogEventType.Fatal, "ReadOptions 01 Error: " + ex.Message,
                    Utils.srcfilename(), Utils.srcmethod(), Utils.srcline());
            }

            try
            {
                // Edit layout mode is not restored from disk; it always starts off.
                MainOption.IsEditPanelLayout = false;

                // Keeps the transfer path among the known store paths. If TransferPath is not
                // listed, PrevTransferPath is used when it is listed; otherwise both fall back to
                // the default transfer folder. Example: stores {A, B}, TransferPath C,
                // PrevTransferPath B gives TransferPath B.
                if (!NodeTreeOption.PathsStores.Contains(InfoStripOption.TransferPath))
                {
                    if (NodeTreeOption.PathsStores.Contains(InfoStripOption.PrevTransferPath))
                    {
                        InfoStripOption.TransferPath = InfoStripOption.PrevTransferPath;
                    }
                    else
                    {
                        InfoStripOption.TransferPath = Utils.GetTransferPathFolder();
                        InfoStripOption.PrevTransferPath = Utils.GetTransferPathFolder();
                    }
                }
                // After the step above, PrevTransferPath is copied from TransferPath whenever it
                // is not itself a listed store, so an invalid previous path never survives the
                // load.
                if (!NodeTreeOption.PathsStores.Contains(InfoStripOption.PrevTransferPath))
                {
                    InfoStripOption.PrevTransferPath = InfoStripOption.TransferPath;
                }
                // Opened after the transfer path repair rather than with the other groups. When no
                // file is read, Open returns an instance seeded with the default header list.
                ResultListHeaderOption = (ResultsListSnapshot0Option)Open(typeof(ResultsListSnapshot0Option));
                if (ResultListHeaderOption != null)
                {
                    foreach (HeaderOption option in ResultListHeaderOption.HeaderOptions)
                    {
                        // Migrates the old column name "group" to "groups" in saved header
                        // layouts; the same rename is applied to the details fields below.
                        if (option.Name == "group")
                        {
                            option.Name = "groups";
                        }
                    }
                }
                // A missing or empty field list is replaced with a new list built from the default
                // header options, so the loop below always has entries to check.
                if (DetailsPanelOption.UserDefinedFields == null || DetailsPanelOption.UserDefinedFields.Count == 0)
                {
                    DetailsPanelOption.UserDefinedFields = new List<HeaderOption>(GeneralDataService.HeaderOptionDefaultList);
                }
                if(DetailsPanelOption.UserDefinedFields!=null)
                {
                    foreach (HeaderOption option in DetailsPanelOption.UserDefinedFields)
                    {
                        if (option.Name == "group")
                        {
                            option.Name = "groups";
                        }
                    }
                }

                if(SearchPanelOption!=null && SearchPanelOption.SearchCheckedFields!=null)
                {
                    // Drops at most one entry: the first key that is "group" or "groups". The
                    // break is required because removing from a Dictionary while enumerating it
                    // makes the next iteration throw.
                    foreach (KeyValuePair<string, bool> kv in SearchPanelOption.SearchCheckedFields)
                    {
                        if (kv.Key == "group")
                        {
                            SearchPanelOption.SearchCheckedFields.Remove(kv.Key);
                            break;
                        }
                        if (kv.Key == "groups")
                        {
                            SearchPanelOption.SearchCheckedFields.Remove(kv.Key);
                            break;
                        }
                    }
                }

                // Rebuilds the audio device and alert sound lists, so AudioOption and
                // PersonalizeOption must already be loaded. If the Sounds folder cannot be read,
                // the exception skips every remaining step in this block.
                InitAudioOption();

                // Prunes backup entries whose database file no longer exists and writes the result
                // immediately.
                InitBackupHistory();

                // Each group's Init runs after deserialisation, so it sees the values read from
                // disk or the defaults of a freshly constructed instance.
                SearchPanelOption.Init();
                GeneralOption.Init();
                ManageDatabaseOption.Init();
                RenameTransferOption.Init();
                RenameBatchOption.Init();
                ProcessOption.Init();
                TextFileImportOption.Init();
                TextFileExportOption.Init();

                // Appends each default header whose Name is missing from the loaded layout, so
                // columns added to the default list appear for users with older files; existing
                // entries and their order stay as they are. Example: loaded {name, size} with
                // defaults {name, size, groups} ends as {name, size, groups}.
                ResultsListSnapshot0Option add = ResultListHeaderOption;
                foreach(var item in GeneralDataService.HeaderOptionDefaultList)
                {
                    HeaderOption opt = add.HeaderOptions.Where(x=>x.Name == item.Name).FirstOrDefault();
                    if(opt == null)
                    {
                        add.HeaderOptions.Add(item);
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Fatal, "ReadOptions 02 Error: " + ex.Message,
                    Utils.srcfilename(), Utils.srcmethod(), Utils.srcline());
            }
        }

		/// <summary>
		/// Saves all option objects to their settings files.
		/// </summary>
		public void WriteOptions()
        {
            // Prevent concurrent saves that could cause the settings file to be deleted
            if (isSaving)
            {
                return;
            }

            // Prevent rapid duplicate saves (within 1 second)
            if ((DateTime.Now - lastSaveTime).TotalSeconds < 1)
            {
                Utils.LogWrite(LogEventType.Normal,
                    "Skipping duplicate settings save (already saved within last second)",
                    Utils.srcfilename(), Utils.srcmethod(), Utils.srcline());
                return;
            }

            // Both guards are set before any file is touched. isSaving turns away a call made
            // while this one is still running, and lastSaveTime makes any call within one second
            // of the start of the previous save return early: a call 0.4 s later is skipped, one
            // 1.2 s later proceeds. An exception from one Save stops the remaining groups, and
            // finally still clears isSaving.
            isSaving = true;
            lastSaveTime = DateTime.Now;
            try
            {
                Save(GeneralOption);
                Save(AudioOption);
                Save(AutoCompleteOption);
                Save(CPMOption);
                Save(MainOption);
                Save(MetadataUCSOption);
                Save(PersonalizeOption);
                Save(ReMappingOption);
                Save(ResultListHeaderOption);
                Save(SearchPanelOption);
                Save(ServerOption);
                Save(TargetAppsOption);
                Save(ThesaurusOption);
                Save(TransfersOption);
                Save(WaveformOption);
                Save(NodeTreeOption);
                Save(RenameTransferOption);
                Save(RenameBatchOption);
                Save(ProcessOption);
                Save(PluginScanOption);
                Save(TaglistOption);
                Save(DetailsPanelOption);
                Save(ManageDatabaseOption);
                Save(NodeTreeSnapshotOption);
                Save(UCSTreeSnapshotOption);
                Save(FactoryOption);
                Save(InfoStripOption);
                Save(BackupHistory);
                Save(SearchStoreOption);
                Save(HistoryStoreOption);
                Save(XferStoreOption);
                Save(ImportOption);
                Save(StoreOption);
                Save(BurnInOption);
                Save(TextFileImportOption);
                Save(TextFileExportOption);
            }
            catch(Exception ex)
            {
                Utils.LogWrite(LogEventType.Fatal, $"Error saving settings: {ex.Message}", Utils.srcfilename(), Utils.srcmethod(), Utils.srcline());
            }
            finally
            {
                isSaving = false;
            }
        }

        /// <summary>
        /// The single-group helpers each write one file directly through Save, without
        /// WriteOptions' re-entrancy and one-second guards.
        /// </summary>
        public void SaveMetadataUCSOption()
        {
            Save(MetadataUCSOption);
        }

        public void SaveCPMOption()
        {
            Save(CPMOption);
        }

        public void SaveStoreOption()
        {
            Save(StoreOption);
        }

        public void SaveInfoStripOption()
        {
            Save(InfoStripOption);
        }

        public void SaveSearchStoreOption()
        {
            Save(SearchStoreOption);
        }

        public void SaveHistoryStoreOption()
        {
            Save(HistoryStoreOption);
        }

        public void SaveSearchPanelOption()
        {
            Save(SearchPanelOption);
        }

        public void SaveXferStoreOption()
        {
            Save(XferStoreOption);
        }

        public void SaveNodeTreeOption()
        {
            Save(NodeTreeOption);
        }

        public void SaveTargetAppOption()
        {
            Save(TargetAppsOption);
        }
        
        public void SaveTransferOption()
        {
            Save(TransfersOption);
        }

        private void InitBackupHistory()
        {
            // Called from ReadOptions. Entries are collected first and removed afterwards, because
            // a List cannot change while foreach enumerates it.
            if(BackupHistory == null || BackupHistory.BackupHistory == null)
            {
                return;
            }

            List<Options.BackupHistory> remove = new List<Options.BackupHistory>();

            foreach(var item in BackupHistory.BackupHistory)
            {
                if(!File.Exists(item.DBPath)) 
                {
                    remove.Add(item);
                }
            }
            foreach(var item in  remove) 
            {
                BackupHistory.BackupHistory.Remove(item);
            }

            // Written back even when nothing was removed.
            Save(BackupHistory);
        }

        public void RenameBacupHistory(string oldName, string newName, string backupFolder)
        {
            // Updates entries whose DBPath equals oldName exactly, then renames the matching zip
            // backups in backupFolder.
            if (BackupHistory == null || BackupHistory.BackupHistory == null)
            {
                return;
            }
            foreach (var item in BackupHistory.BackupHistory)
            {
                if(item.DBPath == oldName)  item.DBPath = newName;
            }
            // rename the backup zipped database files containing the old name
            try
            {
                // The pattern selects zips containing the old database name without its extension.
                // Only names that split into exactly two parts on "-" are renamed, keeping the
                // part after the dash: with oldName "Old.db", newName "New.db" and file
                // "Old-7.zip", the split gives ["Old", "7.zip"] and the file becomes "New-7.zip".
                // A name with a second dash is left as it is.
                string[] files = Directory.GetFiles(backupFolder, "*"+Path.GetFileNameWithoutExtension(oldName)+"*.zip");
                foreach(var file in files)
                {
                    try
                    {
                        string newNameWithoutExt = Path.GetFileNameWithoutExtension(newName);
                        var split = Path.GetFileName(file).Split("-",StringSplitOptions.RemoveEmptyEntries);
                        if(split.Length == 2)
                        {
                            File.Move(file, Path.Combine(backupFolder,newNameWithoutExt+"-"+split[1]));
                        }
                    }
                    catch { }
                }
            }
            catch { }
            // Errors on single files or on the folder are swallowed, and the history is written
            // whether or not any file was renamed.
            Save(BackupHistory);
        }
        /// <summary>
        /// Removes every entry whose file name contains the file name of dbPath, a substring match
        /// (e.g. "a.db" also matches "data.db"), and reports whether any was found. The removal
        /// stays in memory because nothing is saved here, and backupFolder is not read.
        /// </summary>
        public bool FindBackupHistory(string dbPath, string backupFolder)
        {
            if (BackupHistory == null || BackupHistory.BackupHistory == null)
            {
                return false;
            }
            List<Options.BackupHistory> removed = new List<Options.BackupHistory>();
            foreach (var item in BackupHistory.BackupHistory)
            {
                if (Path.GetFileName(item.DBPath).Contains(Path.GetFileName(dbPath)))
                {
                    removed.Add(item);
                }
            }
            foreach (var item in removed)
            {
                BackupHistory.BackupHistory.Remove(item);
            }
            return removed.Count > 0;
        }
        /// <summary>
        /// Uses the same substring match as FindBackupHistory and then saves. With isRemoveBackup,
        /// zips whose names contain dbPath's file name including its extension are deleted, e.g.
        /// pattern "*Lib.db*.zip", whereas the rename pattern drops the extension. The deletion
        /// runs once per matched entry, so passes after the first find nothing left.
        /// </summary>
        public void RemoveBackupHistory(string dbPath, string backupFolder, bool isRemoveBackup = false)
        {
            if (BackupHistory == null || BackupHistory.BackupHistory == null)
            {
                return;
            }
            List<Options.BackupHistory> removed = new List<Options.BackupHistory>();
            foreach (var item in BackupHistory.BackupHistory)
            {
                if(Path.GetFileName(item.DBPath).Contains(Path.GetFileName(dbPath)))
                {
                    removed.Add(item);
                }
            }
            foreach(var item in removed)
            {
                BackupHistory.BackupHistory.Remove(item);
                if(isRemoveBackup)
                {
                    try
                    {
                        string[] files = Directory.GetFiles(backupFolder,"*"+Path.GetFileName(dbPath) +"*.zip");
                        foreach (var file in files)
                        {
                            try
                            {
                                File.Delete(file);
                            }
                            catch { }
                        }
                    }
                    catch { }
                }
            }
            Save(BackupHistory);
        }
        public void SaveBackupHistory()
        {
            Save(BackupHistory);
        }

        /// <summary>
        /// Writes only the groups whose option panel view model is marked dirty, clearing each flag
        /// just before its save. The rename panel's flag covers both RenameTransferOption and
        /// RenameBatchOption.
        /// </summary>
        public void SaveWhenPanelChanged()
        {
            if (AudioOptionViewModel.Instance != null
                && AudioOptionViewModel.Instance.IsDirty)
            {
                AudioOptionViewModel.Instance.IsDirty = false;
                Save(AudioOption);
            }

            if (GeneralOptionViewModel.Instance != null
                && GeneralOptionViewModel.Instance.IsDirty)
            {
                GeneralOptionViewModel.Instance.IsDirty = false;
                Save(GeneralOption);
            }

            if (TargetAppsOptionViewModel.Instance.IsDirty)
            {
                TargetAppsOptionViewModel.Instance.IsDirty = false;
                Save(TargetAppsOption);
            }

            if (TransferOptionViewModel.Instance != null
                && TransferOptionViewModel.Instance.IsDirty)
            {
                TransferOptionViewModel.Instance.IsDirty = false;
                Save(TransfersOption);
            }

            if (WaveformOptionViewModel.Instance != null
                && WaveformOptionViewModel.Instance.IsDirty)
            {
                WaveformOptionViewModel.Instance.IsDirty = false;
                Save(WaveformOption);
            }

            if (RenameViewModel.Instance != null
                && RenameViewModel.Instance.IsDirty
            )
            {
                RenameViewModel.Instance.IsDirty = false;
                Save(RenameTransferOption);
                Save(RenameBatchOption);
            }

            if (ProcessViewModel.Instance != null
                && ProcessViewModel.Instance.IsDirty
            )
            {
                ProcessViewModel.Instance.IsDirty = false;
                Save(ProcessOption);
            }
        }

        public void SaveNodeTreeSnapshotOption()
        {
            Save(NodeTreeSnapshotOption);
        }

        public void SaveMainOption()
        {
            Save(MainOption);
        }

        public void SaveHeaderOption()
        {
            Save(ResultListHeaderOption);
        }

        /// <summary>
        /// Writes the current result-list header layout to ResultsListSnapshot{idx}.settings in the
        /// local app data folder. With idx "0" this is the same file name that Open and Save use
        /// for ResultListHeaderOption when no external location is active.
        /// </summary>
        public void StoreHeaderSnapshot(string idx)
        {
            SaveHeaderSnapshot(ResultListHeaderOption, idx);
        }

        /// <summary>
        /// Replaces the in-memory header layout only; it reaches the main settings file on the next
        /// SaveHeaderOption or WriteOptions. Returns false and keeps the current layout when the
        /// snapshot file is absent or unreadable.
        /// </summary>
        public bool RestoreHeaderSnapshot(string idx)
        {
            ResultsListSnapshot0Option? opt = OpenHeaderSnapshot(typeof(ResultsListSnapshot0Option),idx) as ResultsListSnapshot0Option;
            if(opt == null)
            {
                return false;
            }

            ResultListHeaderOption = opt;

            return true;
        }

        #region Serialize and Deserialize To and From XML

        /// <summary>
        /// Opens the result list header snapshot file with the passed index
        /// </summary>
        /// <param name="type">The type of the Option to be opened</param>
        /// <param name="idx">The index of the snapshot</param>
        /// <returns></returns>
        private object OpenHeaderSnapshot(Type type, string idx)
        {
            // Always reads from the local app data folder, ignoring any external location. The
            // nested types of the option class are passed to XmlSerializer as extra known types.
            // An unreadable file is deleted and null is returned, the same as for a missing file.
            string baseName = "ResultsListSnapshot" + idx;
            string settingsFileName = Path.Combine(Utils.GetAppDataPath(), baseName + ".settings");
            if (File.Exists(settingsFileName))
            {
                try
                {
                    Utils.LogWrite(LogEventType.Normal, "settings." + baseName + " Loading...", Utils.srcfilename(), Utils.srcmethod(), Utils.srcline());

                    // The using declaration closes the reader when the try block ends, before the
                    // catch runs, so the delete there is not blocked by an open handle.
                    XmlSerializer serializer = new XmlSerializer(type, type.GetNestedTypes());
                    using TextReader tr = new StreamReader(settingsFileName);
                    var ret = serializer.Deserialize(tr);

                    Utils.LogWrite(LogEventType.Normal, "settings." + baseName + " Completed.", Utils.srcfilename(), Utils.srcmethod(), Utils.srcline());
                    return ret;
                }
                catch (Exception e)
                {
                    Utils.LogWrite(LogEventType.Normal, "settings." + baseName + " Error >>> " + e.Message, Utils.srcfilename(), Utils.srcmethod(), Utils.srcline());

                    //If we cant read the xml settings correctly, its  probably corrupt
                    File.Delete(settingsFileName);
                }
            }
            return null;
        }
        public object Open(Type type)
        {
            // The file name is the type name with every "Option" removed: typeof(CPMOption) reads
            // CPM.settings and typeof(BackupHistoryOption) reads BackupHistory.settings.
            string baseName = type.Name.Replace("Option", "");
            string settingsFileName = Path.Combine(Utils.GetAppDataPath(),baseName + ".settings");
            // Check if we should use an external settings location
            string effectiveSettingsFileName = GetEffectiveSettingsPath(settingsFileName);
            
            if (File.Exists(effectiveSettingsFileName))
            {
                // Read the text input
                try
                {
                    Utils.LogWrite(LogEventType.Normal, "settings." + baseName + " Loading...", Utils.srcfilename(), Utils.srcmethod(), Utils.srcline());

                    // The using block disposes the reader even when Deserialize throws, so the
                    // file is already closed when the catch deletes it.
                    var serializer = new XmlSerializer(type, type.GetNestedTypes());                    
                    using (TextReader tr = new StreamReader(effectiveSettingsFileName))
                    {
                        var ret = serializer.Deserialize(tr);

                        //Do any necessary manual settings re-creation after the dezerialisation has completed
                        if(ret is AudioOption audio) {
                            // AudioOption gets a post-load hook here, paired with the
                            // BeforeSerialization call in Save.
                            audio.AfterDeserialization();
                        }

                        Utils.LogWrite(LogEventType.Normal, "settings." + baseName + " Completed.", Utils.srcfilename(), Utils.srcmethod(), Utils.srcline());

                        return ret;
                    }
                }
                catch (Exception e)
                {
                    // Once the unreadable file is deleted, the default instance created below
                    // takes its place and is written on the next save. The error is logged at
                    // Normal level.
                    Utils.LogWrite(LogEventType.Normal, "settings." + baseName + " Error >>> " + e.Message, Utils.srcfilename(), Utils.srcmethod(), Utils.srcline());
                    
                    //If we can't read the xml settings correctly, it's probably corrupt
                    File.Delete(effectiveSettingsFileName);
                }
            }
            else
            {
                // Only a missing Audio file raises the flag; other missing groups just get
                // defaults.
                if (baseName.Equals("Audio"))
                {
                    isAudioSettingMissed = true;
                }
            }

            // Fallback for a missing or unreadable file. The header layout gets a new list made
            // with ToList from the default headers; every other type gets an instance from its
            // parameterless constructor. Assembly.CreateInstance returns null when the type name
            // is not found in the executing assembly.
            if (type == typeof(ResultsListSnapshot0Option))
            {
                var rlst = Assembly.GetExecutingAssembly().CreateInstance(type.FullName) as ResultsListSnapshot0Option;
                rlst.HeaderOptions = GeneralDataService.HeaderOptionDefaultList.ToList();
                return rlst;
            }
             
            return Assembly.GetExecutingAssembly().CreateInstance(type.FullName);
        }

        /// <summary>
        /// Saves the passed object as the result list header snapshot with the passed index,
        /// eg index 1 is saved as "ResultsListSnapshot1.settings"
        /// </summary>
        /// <param name="obj">The object to serialize out to a file.</param>
        /// <param name="idx">The index of the snapshot</param>
        public void SaveHeaderSnapshot(object obj, string idx)
        {
            // Uses the same path rule as OpenHeaderSnapshot, so snapshots are always written
            // locally, even when an external location is active.
            Type type = obj.GetType();


            string baseName = "ResultsListSnapshot" + idx;
            string settingsFileName = Path.Combine(Utils.GetAppDataPath(), baseName + ".settings");

            //Delete the file so there isn't a bunch of backups
            if (File.Exists(settingsFileName))
            {
                File.Delete(settingsFileName);
            }
            var serializer = new XmlSerializer(type, type.GetNestedTypes());

            // The writer is disposed when the method returns, which flushes and closes the file.
            using var writer = new XmlTextWriter(settingsFileName, null);
            writer.Formatting = Formatting.Indented;
            serializer.Serialize(writer, obj);
        }

        /// <summary>
        /// Saves the passed object to a file named the same as the Option type for the passed in object. 
        /// Eg Option type SavedSearchOption is saved as "SavedSearch.settings"
        /// </summary>
        /// <param name="obj">The object to serialize out to a file.</param>
        public void Save(object obj)
        {

            // The type comes from the runtime object, so the file name follows the actual class; a
            // null argument throws here before any file is touched.
            Type type = obj.GetType();
            string baseName = type.Name.Replace("Option", "");

            // Check if this is the AudioOption and call BeforeSerialization
            if (obj is AudioOption audioOption)
            {
                // Runs on every path that goes through Save, including WriteOptions and
                // SaveWhenPanelChanged, so the hook always precedes serialisation.
                audioOption.BeforeSerialization();
            }

            string settingsFileName = Path.Combine(Utils.GetAppDataPath(), baseName + ".settings");
            
            // Apply external settings path if needed
            string effectiveSettingsFileName = GetEffectiveSettingsPath(settingsFileName);
            
            if(baseName != "HistoryStore")
            {
                Utils.LogWrite(LogEventType.Normal, $"Saving {baseName} to {effectiveSettingsFileName}", Utils.srcfilename(), Utils.srcmethod(), Utils.srcline());
            }

            //Delete the file so there isn't a bunch of backups
            if (File.Exists(effectiveSettingsFileName))
            {
                File.Delete(effectiveSettingsFileName);
            }
            
            // Make sure target directory exists
            string directoryPath = Path.GetDirectoryName(effectiveSettingsFileName);
            // An external location's folder may not exist yet, and the writer does not create
            // missing directories.
            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }
            
            var serializer = new XmlSerializer(type, type.GetNestedTypes());

            using var writer = new XmlTextWriter(effectiveSettingsFileName, null);
            writer.Formatting = Formatting.Indented;
            serializer.Serialize(writer, obj);
        }
        #endregion
        /// <summary>
        /// Refreshes the audio devices first, then rebuilds the alert sound list from .wav files in
        /// Assets/Sounds under the application path; the extension check ignores case. Files are
        /// sorted by full path and numbered from 0, e.g. Alarm.wav gets Id 0 and Bell.wav Id 1.
        /// SetDefaultAlertSound runs last so it sees the new list.
        /// </summary>
        public void InitAudioOption()
        {
            ChangeAudioOption();
                        
            PersonalizeOption.AlertSoundList.Clear();
            int idx = 0;

            string appPath = Utils.GetAppLocalPath();
            List<string> list = new List<string>(Directory.GetFiles(Path.Combine(appPath,"Assets","Sounds")))
                .Where(x=>Path.GetExtension(x).ToLower() == ".wav").ToList();

            list.Sort();
            foreach(string item in list)
            {
                PersonalizeOption.AlertSoundList.Add(new AlertSound()
                {
                    Id = idx++,
                    Path = item,
                    Name = Path.GetFileNameWithoutExtension(item),
                });
            }
            PersonalizeOption.SetDefaultAlertSound();
        }

        /// <summary>
        /// Rebuilds the enabled-device list from the audio library. Each loop walks device indices
        /// from 0 until BASS_GetDeviceInfo returns false. DeviceID keeps the library index, so
        /// disabled devices leave gaps: enabled devices 0 and 2 get IDs 0 and 2 at list positions 0
        /// and 1.
        /// </summary>
        public void ChangeAudioOption(bool bInitOutputDevice = false)
        {
            AudioOption.AudioDeviceList.Clear();
            AudioOption.AudioOutputList.Clear();
            if (bInitOutputDevice)
            {
                AudioOption.OutputDevice = "";
            }

            int idxDefaultOutput = 0;
            bass.BASS_DEVICEINFO info = new bass.BASS_DEVICEINFO();
            for (int i = 0; bass.BASS_GetDeviceInfo(i, ref info); i++)
            {
                if ((info.flags & bass.BASS_DEVICE_ENABLED) > 0)
                {
                    AudioOption.AudioDeviceList.Add(new AudioDevice()
                    {
                        DeviceName = Marshal.PtrToStringAnsi(info.name),
                        DeviceID = i
                    }); ;
                }
            }

            // This second pass finds the first device flagged as default; if none is flagged,
            // idxDefaultOutput stays 0.
            for (int i = 0; bass.BASS_GetDeviceInfo(i, ref info); i++)
            {
                if ((info.flags & bass.BASS_DEVICE_DEFAULT) > 0)
                {
                    idxDefaultOutput = i;
                    break;
                }
            }

            // An empty OutputDevice, whether never set or cleared through bInitOutputDevice,
            // selects a device: the system default index on macOS, index 0 on other systems.
            if (AudioOption.OutputDevice == "")
            {
                if(Utils.IsMacOS())
                    AudioOption.SetAudioDeviceIndex(idxDefaultOutput);
                else
                {
                    AudioOption.SetAudioDeviceIndex(0);
                }
            }

            Utils.UserLogWrite(LogEventType.Normal, "ChangeAudioOption: Audio Device: " + AudioOption.OutputDevice);
         }

        /// <summary>
        /// Sets an external directory where settings should be stored
        /// </summary>
        /// <param name="path">Path to the directory containing settings</param>
        public void SetExternalSettingsPath(string path)
        {
            // A null, empty or nonexistent path only produces a log entry; nothing else changes.
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
            {
                Utils.LogWrite(LogEventType.Fatal, 
                    $"Cannot set external settings path: {path} - path is invalid or doesn't exist",
                    Utils.srcfilename(), Utils.srcmethod(), Utils.srcline());
                return;
            }

            // The flag is set in memory before the location is prepared; it reaches disk only when
            // GeneralOption is later saved.
            GeneralOption.IsExternalSettings = true;
            
            // Check if this is already a settings location, or if it needs a new identifier
            if (!SettingsIdentifier.IsValidSettingsLocation(path))
            {
                // Not a valid settings directory yet, create identifiers
                SettingsIdentifier.CreateSettingsIdentifier(path);
            }
            
            // Scan for any settings in the new location and select it
            ExternalSettingsManager.Instance.ScanForExternalSettings();
            // After the scan, initialisation lets later Open and Save calls be redirected through
            // GetEffectiveSettingsPath. The following SaveWhenPanelChanged writes only groups
            // whose panels are dirty, so clean groups are not written to the new location by this
            // call.
            ExternalSettingsManager.Instance.InitializeExternalSettings();
            
            // Save settings to write to external location
            SaveWhenPanelChanged();
            
            Utils.LogWrite(LogEventType.Normal, 
                $"Set external settings path to: {path}",
                Utils.srcfilename(), Utils.srcmethod(), Utils.srcline());
        }

        /// <summary>
        /// Unlike the other single-group helpers, this one checks for null and logs exceptions
        /// instead of letting them propagate to the caller.
        /// </summary>
        public void SaveGeneratorOption()
        {
            try
            {
                if (GeneratorOption != null)
                {
                    Utils.LogWrite(LogEventType.Normal, 
                        $"Saving Generator settings", 
                        Utils.srcfilename(), Utils.srcmethod(), Utils.srcline());
                    Save(GeneratorOption);
                }
                else
                {
                    Utils.LogWrite(LogEventType.Error,
                        $"Cannot save GeneratorOption: null reference",
                        Utils.srcfilename(), Utils.srcmethod(), Utils.srcline());
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Fatal, 
                    $"Error saving GeneratorOption: " + ex.Message, 
                    Utils.srcfilename(), Utils.srcmethod(), Utils.srcline());
            }
        }
    }
}

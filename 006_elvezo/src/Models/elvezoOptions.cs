/*
 * Loads, keeps and writes the application's option objects, each stored as its own XML ".settings"
 * file. Files go in the app data folder, or in an external location when the external settings
 * manager reports it is active. ReadOptions must run first: it checks for the external-settings
 * flag, deserializes every option through Open (falling back to a new default instance when a file
 * is missing or unreadable), and then repairs and initializes the loaded values. WriteOptions and
 * the many Save* helpers all write through Save, which derives the file name from the object's
 * type in the same way Open does, so both sides agree on each path. The class also enumerates
 * audio devices and alert sounds, and keeps backup-history entries and backup zip files in line
 * with database files.
 */
using Avalonia;
using elvezo.Database;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Models.Options;
using elvezo.Services;
using elvezo.ViewModels;
using elvezo.ViewModels.Options;
using elvezo.ViewModels.Tools;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Xml;
using System.Xml.Serialization;
using static elvezo.Services.bass;

namespace elvezo.Models
{
    /// <summary>
    /// Lazily created single instance shared through Instance; option properties stay null until
    /// ReadOptions fills them.
    /// </summary>
    public class elvezoOptions
    {
        // 싱글톤 인스턴스
        private static elvezoOptions _Instance;
        /// <summary>
        /// Set to true by Open when no Audio.settings file exists, so callers can tell a first run
        /// apart from an empty saved audio configuration; nothing here sets it back to false.
        /// </summary>
        public bool isAudioSettingMissed = false;
        // 저장 중인지 여부를 추적하는 변수
        private bool isSaving = false;

        /// <summary>
        /// Creates the instance on first access with no locking, so the first caller decides when
        /// construction happens.
        /// </summary>
        public static elvezoOptions Instance
        {
            get
            {
                if (_Instance == null)
                {
                    _Instance = new elvezoOptions();
                }
                return _Instance;
            }
        }

        // 기본 설정 폴더 경로를 반환합니다.
        public static string GetBaseFolderPath()
        {
            return Utils.GetAppDataPath();
        }

        // 지역 설정 경로를 통해 외부 설정 경로 또는 원래 경로 사용
        public static string GetEffectiveSettingsPath(string localPath)
        {
            // The file name is used only for the log line; the returned path comes whole from
            // either the external manager or the caller.
            string fileName = Path.GetFileName(localPath);

            // 외부 설정이 활성화되었는지 확인
            if (ExternalSettingsManager.Instance.IsUsingExternalSettings)
            {
                // 외부 설정 경로 반환
                string externalPath = ExternalSettingsManager.Instance.GetSettingsPath(localPath);
                // Logged on every Open and Save while external settings are active, so one line
                // appears per option file touched.
                Utils.LogWrite(LogEventType.Information,
                    $"Settings path for {fileName} is external: {externalPath}");
                return externalPath;
            }

            // 기본 로컬 설정 사용
            return localPath;
        }

        #region Options

        /// <summary>
        /// Each option's file name comes from its type name with "Option" removed, not from the
        /// property name. GeneralOption maps to General.settings, and BackupHistory below maps to
        /// BackupHistory.settings through its type BackupHistoryOption.
        /// </summary>
        public GeneralOption GeneralOption { get; set; }
        public AudioOption AudioOption { get; set; }
        public AutoCompleteOption AutoCompleteOption { get; set; }
        public CPMOption CPMOption { get; set; }
        public MainOption MainOption { get; set; }
        public MetadataUCSOption MetadataUCSOption { get; set; }
        public PersonalizeOption PersonalizeOption { get; set; }
        public ReMappingOption ReMappingOption { get; set; }
        /// <summary>
        /// Loaded and saved as ResultsListSnapshot0.settings because its type is
        /// ResultsListSnapshot0Option; the header snapshot methods build file names from the same
        /// prefix.
        /// </summary>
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
        public MeterPanelOption MeterPanelOption { get; set; }

        // 기존 호환성을 위한 메서드들
        public int GetWaveformsLoaded()
        {
            // The value is stored boxed in _appState; a missing key or a value that is not an int
            // gives 0, so a fresh instance starts counting from zero.
            if (_appState.TryGetValue("PSEWaveformsLoaded", out var value) && value is int intValue)
            {
                return intValue;
            }
            return 0;
        }

        /// <summary>
        /// Overwrites any previous value; the count lives only in this instance's _appState, which
        /// no save path here writes to disk.
        /// </summary>
        public void SetWaveformsLoaded(int count)
        {
            _appState["PSEWaveformsLoaded"] = count;
        }

        /// <summary>
        /// Read, add one, then write back; for example a stored 4 becomes 5, and 5 is returned. The
        /// three steps are not atomic.
        /// </summary>
        public int IncrementWaveformsLoaded()
        {
            int count = GetWaveformsLoaded();
            count++;
            SetWaveformsLoaded(count);
            return count;
        }

        public TaglistOption TaglistOption { get; set; }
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
        public DetailsHeaderOption DetailsHeaderOption { get; set; } = new DetailsHeaderOption();
        public TextFileImportOption TextFileImportOption { get; set; }
        public TextFileExportOption TextFileExportOption { get; set; }
        /// <summary>
        /// In-memory key/value state for the instance, used by the waveform counter methods above.
        /// </summary>
        private Dictionary<string, object> _appState = new Dictionary<string, object>();
        public GeneratorOption GeneratorOption { get; set; }

        // 마지막 저장 시간 추적
        private DateTime lastSaveTime = DateTime.MinValue;

        #endregion
        public elvezoOptions()
        {
        }


        /// <summary>
        /// Must run before any other member that reads an option property, since every option is
        /// null until this method assigns it. Passing true skips all loading and fix-ups.
        /// </summary>
        public void ReadOptions(bool alreadyRead = false)
        {
            if (alreadyRead) return;
            Utils.LogWrite(LogEventType.Information, "ReadOptions - Checking external settings status before loading options...");
            // The EXT.settings flag file is always looked up in the local app data folder.
            // External settings must be initialized before the Open calls below, because Open
            // resolves each path through GetEffectiveSettingsPath.
            var externalFlagFilePath = Path.Combine(Utils.GetAppDataPath(), "EXT.settings");
            if (File.Exists(externalFlagFilePath))
            {
                try
                {
                    Utils.LogWrite(LogEventType.Information, "ReadOptions - Found EXT.settings flag, initializing external settings...");
                    if (ExternalSettingsManager.Instance != null)
                    {
                        // Any exception here is only logged, and loading then continues with
                        // whatever path state the manager ended up in.
                        bool initResult = ExternalSettingsManager.Instance.InitializeExternalSettings(true);
                        Utils.LogWrite(LogEventType.Information, $"ReadOptions - Using external settings: {ExternalSettingsManager.Instance.IsUsingExternalSettings}, " +
                                                                $"Path: {ExternalSettingsManager.Instance.ActiveLocationPath ?? "None"}, Init result: {initResult}");
                    }
                    else
                    {
                        Utils.LogWrite(LogEventType.Warning, "ReadOptions - External settings manager instance is null");
                    }
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Error, $"ReadOptions - Error initializing external settings: {ex.Message}");
                }
            }
            else
            {
                Utils.LogWrite(LogEventType.Information, "ReadOptions - No EXT.settings flag found, using local settings");
            }


            try
            {
                // Open handles its own read and parse errors by returning a default instance, so
                // this catch is reached only by other failures. Such a failure stops the sequence
                // and leaves every later property null.
                Utils.LogWrite(LogEventType.Information, "ReadOptions - Loading all settings...");
                // 기본 옵션들 로드
                MainOption = Open(typeof(MainOption)) as MainOption;
                GeneralOption = Open(typeof(GeneralOption)) as GeneralOption;
                AudioOption = Open(typeof(AudioOption)) as AudioOption;
                AutoCompleteOption = Open(typeof(AutoCompleteOption)) as AutoCompleteOption;
                CPMOption = Open(typeof(CPMOption)) as CPMOption;
                MetadataUCSOption = Open(typeof(MetadataUCSOption)) as MetadataUCSOption;
                PersonalizeOption = Open(typeof(PersonalizeOption)) as PersonalizeOption;
                ReMappingOption = Open(typeof(ReMappingOption)) as ReMappingOption;
                SearchPanelOption = Open(typeof(SearchPanelOption)) as SearchPanelOption;
                ServerOption = Open(typeof(ServerOption)) as ServerOption;
                TargetAppsOption = Open(typeof(TargetAppsOption)) as TargetAppsOption;
                ThesaurusOption = Open(typeof(ThesaurusOption)) as ThesaurusOption;
                TransfersOption = Open(typeof(TransfersOption)) as TransfersOption;
                WaveformOption = Open(typeof(WaveformOption)) as WaveformOption;
                NodeTreeOption = Open(typeof(NodeTreeOption)) as NodeTreeOption;
                RenameTransferOption = Open(typeof(RenameTransferOption)) as RenameTransferOption;
                RenameBatchOption = Open(typeof(RenameBatchOption)) as RenameBatchOption;
                ProcessOption = Open(typeof(ProcessOption)) as ProcessOption;
                PluginScanOption = Open(typeof(PluginScanOption)) as PluginScanOption;
                MeterPanelOption = Open(typeof(MeterPanelOption)) as MeterPanelOption;
                TaglistOption = Open(typeof(TaglistOption)) as TaglistOption;
                DetailsPanelOption = Open(typeof(DetailsPanelOption)) as DetailsPanelOption;
                ManageDatabaseOption = Open(typeof(ManageDatabaseOption)) as ManageDatabaseOption;
                NodeTreeSnapshotOption = Open(typeof(NodeTreeSnapshotOption)) as NodeTreeSnapshotOption;
                UCSTreeSnapshotOption = Open(typeof(UCSTreeSnapshotOption)) as UCSTreeSnapshotOption;
                FactoryOption = Open(typeof(FactoryOption)) as FactoryOption;
                InfoStripOption = Open(typeof(InfoStripOption)) as InfoStripOption;
                BackupHistory = Open(typeof(BackupHistoryOption)) as BackupHistoryOption;
                SearchStoreOption = Open(typeof(SearchStoreOption)) as SearchStoreOption;
                HistoryStoreOption = Open(typeof(HistoryStoreOption)) as HistoryStoreOption;
                XferStoreOption = Open(typeof(XferStoreOption)) as XferStoreOption;
                ImportOption = Open(typeof(ImportOption)) as ImportOption;
                StoreOption = Open(typeof(StoreOption)) as StoreOption;
                BurnInOption = Open(typeof(BurnInOption)) as BurnInOption;
                TextFileImportOption = Open(typeof(TextFileImportOption)) as TextFileImportOption;
                TextFileExportOption = Open(typeof(TextFileExportOption)) as TextFileExportOption;
                GeneratorOption = Open(typeof(GeneratorOption)) as GeneratorOption;
                Utils.LogWrite(LogEventType.Information, "ReadOptions - All settings loaded successfully");
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "ReadOptions 01 Error: " + ex.Message);
            }


            try
            {
                // Cleared on every load, so any stored edit-panel layout state never survives a
                // restart.
                MainOption.IsEditPanelLayout = false;

                // Keeps TransferPath pointing at a known store path. If it is not in PathsStores,
                // the previous path is used when that one is known. Otherwise both are reset to
                // the folder from Utils.GetTransferPathFolder. For example, stores {A, B} with
                // TransferPath C and PrevTransferPath B give TransferPath B.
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
                // Runs after the check above, so an unknown PrevTransferPath is aligned with the
                // TransferPath that was just settled.
                if (!NodeTreeOption.PathsStores.Contains(InfoStripOption.PrevTransferPath))
                {
                    InfoStripOption.PrevTransferPath = InfoStripOption.TransferPath;
                }

                // Loaded here rather than in the first block, so a failure in the earlier fix-ups
                // leaves it null. Open already supplies the default header list when the file is
                // missing.
                ResultListHeaderOption = Open(typeof(ResultsListSnapshot0Option)) as ResultsListSnapshot0Option;
                if (ResultListHeaderOption != null)
                {
                    // Renames a stored "group" column to "groups" in place, so headers saved under
                    // the old name match current field names.
                    foreach (var header in ResultListHeaderOption.HeaderOptions)
                    {
                        if (header.Name == "group")
                        {
                            header.Name = "groups";
                        }
                    }
                }

                // An empty or missing list is replaced with a new list holding the default header
                // entries; the same "group" rename is then applied.
                if (DetailsPanelOption.UserDefinedFields == null || DetailsPanelOption.UserDefinedFields.Count == 0)
                {
                    DetailsPanelOption.UserDefinedFields = new List<HeaderOption>(GeneralDataService.HeaderOptionDefaultList);
                }
                if (DetailsPanelOption.UserDefinedFields != null)
                {
                    foreach (var header in DetailsPanelOption.UserDefinedFields)
                    {
                        if (header.Name == "group")
                        {
                            header.Name = "groups";
                        }
                    }
                }
                // Removes a "group" or "groups" key from the checked search fields. The loop
                // breaks right after the first removal, so only one of the two is removed per load
                // if both are present.
                if (SearchPanelOption != null && SearchPanelOption.SearchCheckedFields != null)
                {
                    foreach (var item in SearchPanelOption.SearchCheckedFields)
                    {
                        if (item.Key == "group")
                        {
                            SearchPanelOption.SearchCheckedFields.Remove(item.Key); break;
                        }
                        else if (item.Key == "groups")
                        {
                            SearchPanelOption.SearchCheckedFields.Remove(item.Key); break;
                        }
                    }
                }


                // Audio devices and alert sounds are rebuilt from the machine on every load.
                // InitBackupHistory also prunes entries and saves BackupHistory straight away.
                InitAudioOption();
                InitBackupHistory();

                // Each Init runs on the deserialized or default object; a null option here throws
                // into the catch below, and every step after it is skipped.
                SearchPanelOption.Init();
                GeneralOption.Init();
                ManageDatabaseOption.Init();
                RenameTransferOption.Init();
                RenameBatchOption.Init();
                ProcessOption.Init();
                TextFileImportOption.Init();
                TextFileExportOption.Init();
                // Appends any default header whose Name is missing from the loaded list, so
                // columns introduced later still appear. For example, with defaults {name,
                // duration} and a stored {name}, duration is added at the end.
                var bradavan = ResultListHeaderOption;
                foreach (var item in GeneralDataService.HeaderOptionDefaultList)
                {
                    if (bradavan.HeaderOptions.Where(x => x.Name == item.Name).FirstOrDefault() == null)
                    {
                        bradavan.HeaderOptions.Add(item);
                    }
                }

            }
            catch (Exception ex)
            {
                // Errors in the fix-up phase are only logged, so ReadOptions never throws to its
                // caller.
                Utils.LogWrite(LogEventType.Error, "ReadOptions 02 Error: " + ex.Message);
            }

        }
        /// <summary>
        /// Writes 37 options one after another; GeneratorOption is written by SaveGeneratorOption
        /// instead. The time stamp is taken before writing, so a call 0.8 s after the previous one
        /// is skipped even if that earlier save failed partway. Because lastSaveTime starts at
        /// DateTime.MinValue, the first call always passes the check.
        /// </summary>
        public void WriteOptions()
        {
            // 이미 저장 중이면 중복 저장 방지
            if (isSaving) return;

            // 최근 1초 이내에 이미 저장했으면 스킵
            if ((DateTime.Now - lastSaveTime).TotalSeconds < 1.0)
            {
                Utils.LogWrite(LogEventType.Information, "Skipping duplicate settings save (already saved within last second)");
                return;
            }

            // Set before the writes and cleared in finally, so a call made while this one is still
            // writing returns at once, and an exception cannot leave saving blocked.
            isSaving = true;
            lastSaveTime = DateTime.Now;

            try
            {
                // A null option throws at GetType inside Save; the catch then skips all options
                // listed after it.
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
                Save(MeterPanelOption);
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
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "Error saving settings: " + ex.Message);
            }
            finally
            {
                isSaving = false;
            }
        }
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
        /// <summary>
        /// Drops history entries whose DBPath file no longer exists and saves the result, even when
        /// nothing was removed.
        /// </summary>
        void InitBackupHistory()
        {
            // BackupHistory.BackupHistory Check
            if (BackupHistory == null || BackupHistory.BackupHistory == null)
            {
                return;
            }
            List<BackupHistory> del = new List<BackupHistory>();
            foreach (var item in BackupHistory.BackupHistory)
            {
                // Candidates are collected first and removed in a second loop, because removing
                // from the list while enumerating it would throw.
                if (!File.Exists(item.DBPath))
                {
                    del.Add(item);
                }
            }
            foreach (var item in del)
            {
                BackupHistory.BackupHistory.Remove(item);
            }
            Save(BackupHistory);
        }
        /// <summary>
        /// Updates every history entry whose DBPath equals oldName exactly, then renames matching
        /// backup zips in backupFolder. BackupHistory is saved even if the file renames fail.
        /// </summary>
        public void RenameBacupHistory(string oldName, string newName, string backupFolder)
        {
            // BackupHistory.BackupHistory Check
            if (BackupHistory == null || BackupHistory.BackupHistory == null)
            {
                return;
            }
            foreach (var item in BackupHistory.BackupHistory)
            {
                if (item.DBPath == oldName)
                {
                    item.DBPath = newName;
                }
            }

            // 백업 파일명도 변경
            try
            {
                // Matches any zip whose name contains oldName's stem; for old "Library.db" the
                // pattern is "*Library*.zip". A missing folder throws here and is swallowed, so
                // the entry rename still gets saved.
                string[] backupFiles = Directory.GetFiles(backupFolder, "*" + Path.GetFileNameWithoutExtension(oldName) + "*.zip");
                foreach (var backupFile in backupFiles)
                {
                    try
                    {
                        string fileName = Path.GetFileNameWithoutExtension(newName);
                        // For "Library-01.zip" and new name "Sounds.db", the parts are ["Library",
                        // "01.zip"] and the file becomes "Sounds-01.zip". A name with more or
                        // fewer dashes, such as "My-Library-01.zip", is left as it is.
                        var words = Path.GetFileName(backupFile).Split("-", StringSplitOptions.RemoveEmptyEntries);
                        // A failed move, for example because the target file exists, is ignored,
                        // and the loop goes on with the next file.
                        if (words.Length == 2)
                            File.Move(backupFile, Path.Combine(backupFolder, fileName + "-" + words[1]));
                    }
                    catch
                    {
                    }
                }
            }
            catch { }
            Save(BackupHistory);
        }
        /// <summary>
        /// Removes entries whose file name contains dbPath's file name and reports whether any were
        /// removed. The change stays in memory until BackupHistory is saved, for example by
        /// SaveBackupHistory.
        /// </summary>
        public bool FindBackupHistory(string dbPath, string backupFolder)
        {
            // BackupHistory.BackupHistory Check
            if (BackupHistory == null || BackupHistory.BackupHistory == null)
            {
                return false;
            }
            List<BackupHistory> del = new List<BackupHistory>();
            foreach (var item in BackupHistory.BackupHistory)
            {
                // This is a substring match on file names only, so "main.db" also matches an entry
                // for "old_main.db" in any folder.
                if (Path.GetFileName(item.DBPath).Contains(Path.GetFileName(dbPath)))
                {
                    del.Add(item);
                }
            }
            foreach (var item in del)
            {
                BackupHistory.BackupHistory.Remove(item);
            }
            // Returns true when at least one entry matched and was removed, and false when the
            // list is null or nothing matched.
            return del.Count > 0;
        }
        /// <summary>
        /// Uses the same substring match as FindBackupHistory and saves the result. When
        /// isRemoveBackup is set, it also deletes zips in backupFolder whose names contain dbPath's
        /// stem.
        /// </summary>
        public void RemoveBackupHistory(string dbPath, string backupFolder, bool isRemoveBackup = false)
        {
            // BackupHistory.BackupHistory Check
            if (BackupHistory != null && BackupHistory.BackupHistory != null)
            {
                List<BackupHistory> del = new List<BackupHistory>();
                foreach (var item in BackupHistory.BackupHistory)
                {
                    if (Path.GetFileName(item.DBPath).Contains(Path.GetFileName(dbPath)))
                    {
                        del.Add(item);
                    }
                }
                foreach (var item in del)
                {
                    BackupHistory.BackupHistory.Remove(item);
                }
                Save(BackupHistory);
            }

            if (isRemoveBackup)
            {
                try
                {
                    // For "Library.db" the pattern is "*Library*.zip", which also catches
                    // "MyLibrary-01.zip". Errors while listing or deleting files are swallowed one
                    // file at a time.
                    string[] backupFiles = Directory.GetFiles(backupFolder, "*" + Path.GetFileNameWithoutExtension(dbPath) + "*.zip");
                    foreach (var backupFile in backupFiles)
                    {
                        try
                        {
                            File.Delete(backupFile);
                        }
                        catch
                        {
                        }
                    }
                }
                catch { }
            }
        }
        public void SaveBackupHistory()
        {
            Save(BackupHistory);
        }

        /// <summary>
        /// Writes only the options whose view model reports IsDirty, clearing each flag before its
        /// Save. A dirty RenameViewModel writes both rename option files. Save exceptions are not
        /// caught here.
        /// </summary>
        public void SaveWhenPanelChanged()
        {
            if (AudioOptionViewModel.Instance != null && AudioOptionViewModel.Instance.IsDirty)
            {
                AudioOptionViewModel.Instance.IsDirty = false;
                Save(AudioOption);
            }
            if (GeneralOptionViewModel.Instance != null && GeneralOptionViewModel.Instance.IsDirty)
            {
                GeneralOptionViewModel.Instance.IsDirty = false;
                Save(GeneralOption);
            }
            if (TargetAppsOptionViewModel.Instance.IsDirty)
            {
                TargetAppsOptionViewModel.Instance.IsDirty = false;
                Save(TargetAppsOption);
            }
            if (TransferOptionViewModel.Instance != null && TransferOptionViewModel.Instance.IsDirty)
            {
                TransferOptionViewModel.Instance.IsDirty = false;
                Save(TransfersOption);
            }
            if (WaveformOptionViewModel.Instance != null && WaveformOptionViewModel.Instance.IsDirty)
            {
                WaveformOptionViewModel.Instance.IsDirty = false;
                Save(WaveformOption);
            }
            if (RenameViewModel.Instance != null && RenameViewModel.Instance.IsDirty)
            {
                RenameViewModel.Instance.IsDirty = false;
                Save(RenameTransferOption);
                Save(RenameBatchOption);
            }
            if (ProcessViewModel.Instance != null && ProcessViewModel.Instance.IsDirty)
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
        /// Writes the current result-list headers as ResultsListSnapshot{idx}.settings, always in
        /// the local app data folder. An idx of "0" gives the same local file name that Open and
        /// Save use for ResultListHeaderOption.
        /// </summary>
        public void StoreHeaderSnapshot(string idx)
        {
            SaveHeaderSnapshot(ResultListHeaderOption, idx);
        }
        /// <summary>
        /// Replaces the headers only in memory when the snapshot file loads. The "group" rename and
        /// default-header merge from ReadOptions are not applied, and nothing is persisted until
        /// SaveHeaderOption or WriteOptions runs.
        /// </summary>
        public bool RestoreHeaderSnapshot(string idx)
        {
            var header = OpenHeaderSnapshot(typeof(ResultsListSnapshot0Option), idx) as ResultsListSnapshot0Option;
            if (header == null) return false;
            ResultListHeaderOption = header;
            return true;
        }
        /// <summary>
        /// Reads the snapshot from the local app data folder, not through GetEffectiveSettingsPath.
        /// It returns null when the file is missing, and also when the file cannot be read, after
        /// deleting it.
        /// </summary>
        object OpenHeaderSnapshot(Type type, string idx)
        {
            string name = "ResultsListSnapshot" + idx;
            string path = Path.Combine(Utils.GetAppDataPath(), name + ".settings");
            if (File.Exists(path))
            {
                try
                {
                    Utils.LogWrite(LogEventType.Information, "settings." + name + " Loading...");
                    // Nested types of the option class are passed as extra types, so the
                    // serializer can handle members declared inside it.
                    XmlSerializer serializer = new XmlSerializer(type, type.GetNestedTypes());
                    using (TextReader r = new StreamReader(path))
                    {
                        var obj = serializer.Deserialize(r);
                        Utils.LogWrite(LogEventType.Information, "settings." + name + " Completed.");
                        return obj;
                    }
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Information, "settings." + name + " Error >>> " + ex.Message);
                    // Deleting the unreadable file means the next StoreHeaderSnapshot starts clean
                    // and later restores fail quietly instead of hitting the same error again.
                    File.Delete(path);
                }
            }
            return null;
        }

        /// <summary>
        /// Reads and deserializes one option file, and returns a new default instance when the file
        /// is missing or fails to parse. Callers cast the result with as, so a type mismatch turns
        /// into null rather than an exception.
        /// </summary>
        public object Open(Type type)
        {
            // Replace removes every "Option" in the name: MetadataUCSOption becomes "MetadataUCS",
            // and ResultsListSnapshot0Option becomes "ResultsListSnapshot0".
            string name = type.Name.Replace("Option", "");

            // 원래 경로 계산
            string localPath = Path.Combine(Utils.GetAppDataPath(), $"{name}.settings");

            // 외부 설정 활성화 상태에 따라 실제 경로 선택
            string path = GetEffectiveSettingsPath(localPath);

            // Only a missing Audio.settings sets isAudioSettingMissed; a corrupt Audio file is
            // deleted below without setting it.
            if (File.Exists(path))
            {
                try
                {
                    Utils.LogWrite(LogEventType.Information, "settings." + name + " Loading...");
                    XmlSerializer serializer = new XmlSerializer(type, type.GetNestedTypes());

                    using (TextReader r = new StreamReader(path))
                    {
                        var obj = serializer.Deserialize(r);

                        // AudioOption 객체인 경우 후처리 호출
                        if (obj is AudioOption audioOption)
                        {
                            // Runs inside the same using block as Deserialize, so post-processing
                            // sees exactly the values read from this file.
                            audioOption.AfterDeserialization();
                        }

                        Utils.LogWrite(LogEventType.Information, "settings." + name + " Completed.");
                        return obj;
                    }
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Information, "settings." + name + " Error >>> " + ex.Message);
                    // The unreadable file is deleted, and control then falls through to the
                    // default-instance code below. The logged error is the only trace left of the
                    // lost settings.
                    File.Delete(path);
                }
            }
            else if (name.Equals("Audio")) isAudioSettingMissed = true;

            // A new result-list header option gets a new list copied from the default header list,
            // so the list is not the shared default list itself.
            if (type == typeof(ResultsListSnapshot0Option))
            {
                var resultListHeaderOption = Assembly.GetExecutingAssembly().CreateInstance(type.FullName) as ResultsListSnapshot0Option;
                resultListHeaderOption.HeaderOptions = new List<HeaderOption>(GeneralDataService.HeaderOptionDefaultList);
                return resultListHeaderOption;
            }
            // Creates the type by full name from this assembly, which needs a public parameterless
            // constructor. A type that cannot be found in this assembly yields null.
            return Assembly.GetExecutingAssembly().CreateInstance(type.FullName);
        }

        /// <summary>
        /// Deletes any existing snapshot first, then writes indented XML. With a null encoding,
        /// XmlTextWriter writes UTF-8. No folder is created here, unlike Save.
        /// </summary>
        public void SaveHeaderSnapshot(object obj, string idx)
        {
            Type type = obj.GetType();
            string name = "ResultsListSnapshot" + idx;
            string path = Path.Combine(Utils.GetAppDataPath(), name + ".settings");
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            XmlSerializer serializer = new XmlSerializer(type, type.GetNestedTypes());

            using (XmlTextWriter writer = new XmlTextWriter(path, null))
            {
                writer.Formatting = Formatting.Indented;
                serializer.Serialize(writer, obj);
            }
        }
        /// <summary>
        /// Writes one option to the same path Open would read for its type. obj must not be null,
        /// because GetType is called on it first.
        /// </summary>
        public void Save(object obj)
        {
            Type type = obj.GetType();
            string name = type.Name.Replace("Option", "");

            // AudioOption 객체인 경우 전처리 호출
            if (obj is AudioOption audioOption)
            {
                // Called before the serializer is built, so any state it prepares is already in
                // place when the XML is written.
                audioOption.BeforeSerialization();
            }


            // 원래 로컬 경로 계산
            string localPath = Path.Combine(Utils.GetAppDataPath(), $"{name}.settings");

            // 외부 설정 활성화 상태에 따라 실제 저장 경로 선택
            string path = GetEffectiveSettingsPath(localPath);
            // The HistoryStore option is the only one whose saves are not logged.
            if (name != "HistoryStore")
            {
                Utils.LogWrite(LogEventType.Information, $"Saving {name} to {path}");
            }
            // The old file is deleted before the new one is written. If serialization then throws,
            // neither the old nor the new contents remain on disk.
            if (File.Exists(path)) File.Delete(path);

            // 디렉토리가 존재하는지 확인하고 없으면 생성
            string directory = Path.GetDirectoryName(path);
            // Creates the folder when it is missing, which matters for a new external settings
            // location.
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            XmlSerializer serializer = new XmlSerializer(type, type.GetNestedTypes());

            // Indented output with a null encoding, which gives UTF-8 XML, matching what Open
            // reads back with StreamReader.
            using (XmlTextWriter writer = new XmlTextWriter(path, null))
            {
                writer.Formatting = Formatting.Indented;
                serializer.Serialize(writer, obj);
            }
        }

        /// <summary>
        /// Requires AudioOption and PersonalizeOption to be loaded. It rebuilds the device list
        /// without resetting the chosen output device, then rebuilds the alert sound list.
        /// </summary>
        public void InitAudioOption()
        {
            ChangeAudioOption(false);

            PersonalizeOption.AlertSoundList.Clear();
            int idx = 0;
            // Reads the Sounds folder under the application's local path. If the folder is
            // missing, GetFiles throws; during ReadOptions that is caught and ends the fix-up
            // phase.
            var files = new List<string>(Directory.GetFiles(Path.Combine(Utils.GetAppLocalPath(), "Assets", "Sounds")));
            // The extension check ignores case, so "Beep.WAV" is kept and "Beep.mp3" is dropped.
            files = files.Where(x => Path.GetExtension(x).ToLower() == ".wav").ToList();
            files.Sort();
            foreach (var item in files)
            {
                // Ids follow the sorted order starting at 0, so with files a.wav and b.wav, a gets
                // Id 0 and b gets Id 1. Name is the file name without its extension.
                PersonalizeOption.AlertSoundList.Add(new AlertSound() { Id = idx++, Path = item, Name = Path.GetFileNameWithoutExtension(item) });
            }
            // Called after the list is filled, so the default alert sound is picked from the new
            // entries.
            PersonalizeOption.SetDefaultAlertSound();
        }
        /// <summary>
        /// Refills AudioDeviceList from the BASS device enumeration and picks a default only when
        /// no output device is set. Passing true clears OutputDevice first, which forces that
        /// default choice.
        /// </summary>
        public void ChangeAudioOption(bool bInitOutputDevice = false)
        {
            AudioOption.AudioDeviceList.Clear();
            AudioOption.AudioOutputList.Clear();
            // AudioOutputList is cleared above but not refilled in this method.
            if (bInitOutputDevice) AudioOption.OutputDevice = "";

            // default setting is index=0
            int idx = 0;

            // enumerate output devices
            BASS_DEVICEINFO info = default;
            // The loop ends when BASS_GetDeviceInfo returns false for index i. Only enabled
            // devices are added, each with its BASS index as DeviceID, so IDs can have gaps: with
            // device 1 disabled, the list holds IDs 0 and 2.
            for (int i = 0; BASS_GetDeviceInfo(i, ref info); i++)
            {
                if ((info.flags & BASS_DEVICE_ENABLED) > 0) // enabled device?
                {
                    // The device name is read as an ANSI string from the native pointer in
                    // info.name.
                    AudioOption.AudioDeviceList.Add(new AudioDevice()
                    {
                        DeviceName = Marshal.PtrToStringAnsi(info.name),
                        DeviceID = i
                    });
                }
            }
            // This is a second pass over all devices, including disabled ones. idx becomes the
            // first device flagged as default, and stays 0 when none is flagged.
            for (int i = 0; BASS_GetDeviceInfo(i, ref info); i++)
            {
                if ((info.flags & BASS_DEVICE_DEFAULT) > 0) // default device?
                {
                    idx = i;
                    break;
                }
            }
            // An output device loaded from settings is kept as it is; only an empty value gets the
            // default index.
            if (AudioOption.OutputDevice == "")
            {

                // macOS uses the index of the system default device found above; every other
                // platform passes index 0.
                if (Utils.IsMacOS())
                {
                    AudioOption.SetAudioDeviceIndex(idx);
                }
                else
                {
                    AudioOption.SetAudioDeviceIndex(0);
                }
            }
            Utils.UserLogWrite(LogEventType.Information, "ChangeAudioOption: Audio Device: " + AudioOption.OutputDevice);
        }


        // 외부 설정 경로 설정
        public void SetExternalSettingsPath(string path)
        {
            // A null, empty or missing folder is logged and leaves all state unchanged.
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
            {
                Utils.LogWrite(LogEventType.Error, $"Cannot set external settings path: {path} - path is invalid or doesn't exist");
                return;
            }

            // GeneralOption에 설정 저장
            GeneralOption.IsExternalSettings = true;

            // 경로 식별자 파일 확인 및 생성
            if (!SettingsIdentifier.IsValidSettingsLocation(path))
            {
                // Creates the identifier only when the location does not already count as a valid
                // settings location, so an existing identifier is kept.
                SettingsIdentifier.CreateSettingsIdentifier(path);
            }

            // 외부 설정 관리자에 경로 스캔 요청
            ExternalSettingsManager.Instance.ScanForExternalSettings();

            // 외부 설정 초기화 시도
            ExternalSettingsManager.Instance.InitializeExternalSettings(false);

            // 설정 즉시 저장
            SaveWhenPanelChanged();

            // Logged after scanning, initialization and saving have all run. SaveWhenPanelChanged
            // writes only the options whose view models are marked dirty.
            Utils.LogWrite(LogEventType.Information, $"Set external settings path to: {path}");
        }
        /// <summary>
        /// Writes GeneratorOption on its own, and logs instead of throwing when it is null or the
        /// save fails.
        /// </summary>
        public void SaveGeneratorOption()
        {
            try
            {
                if (GeneratorOption != null)
                {
                    Utils.LogWrite(LogEventType.Information, "Saving Generator settings");
                    Save(GeneratorOption);
                }
                else
                {
                    Utils.LogWrite(LogEventType.Warning, "Cannot save GeneratorOption: null reference");
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Error saving GeneratorOption: {ex.Message}");
            }
        }
    }
}

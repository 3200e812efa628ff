/*
 * Imports audio files into the sound database on a BackgroundWorker. DoWork gathers file paths,
 * either by scanning the chosen folders or by taking the rescan list. It prescans every file with
 * BASS for length, channel info and split state. It then parses each file's tags, builds a Sound
 * record and adds it through the database provider inside transactions that are committed every
 * 5000 files and at the end. Unless cancelled, it then writes or updates the Import row, passes
 * the new sounds to the provider's import and group linking calls, and puts the ImportResults into
 * the event result. Progress reaches the info bar through UpdateProgressChanged on the UI
 * scheduler, and RunWorkerCompleted hides the bar, shows a summary and rereads the node tree. The
 * prescan caches must be filled before the import loop runs, because AddFileToDB takes length and
 * channel info only from them, while the static CreateSound reads BASS info itself.
 */
using Avalonia.Controls;
using elvezo.Database;
using elvezo.Database.Domain.Entities;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Models;
using elvezo.Models.Options;
using elvezo.Permission;
using elvezo.Services;
using elvezo.Theme.UI.Controls;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.NodeTree;
using elvezo.ViewModels.Tools;
using ReactiveUI;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Input;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Tags;

namespace elvezo.FileImport
{
    /// <summary>
    /// One instance carries one run. The per-file collections are cleared only in the constructor,
    /// and AddFileToDB adds to _filesSVMDic with Dictionary.Add, which throws on a key that is
    /// already present.
    /// </summary>
    public class ImportBackgroundWorker : BackgroundWorker
    {
        /// <summary>
        /// Holds the smallest id among this run's records after the last commit, or 0 when no
        /// record got an id. At 0, DoCancel does nothing, and the import-id and group linking calls
        /// in DoWork are skipped.
        /// </summary>
        private long _lastSoundId;
        /// <summary>
        /// Import settings passed to the constructor. Its importName labels the info bar, and
        /// IsUseDriveLetter sets useDriveId of a new Import and decides whether EncodePath adds a
        /// volume id. DoWork works on the ImportResults passed as e.Argument.
        /// </summary>
        public ImportResults _ImportResult;
        /// <summary>
        /// The progress bar created by ShowProgressInfobar. It is updated only inside main-thread
        /// scheduled work and hidden in RunWorkerCompleted.
        /// </summary>
        private BHInfoBar _Infobar;
        /// <summary>
        /// Bound to the bar's Cancel button; it runs OnCancelImporting.
        /// </summary>
        private ICommand _CancelCommand;

        /// <summary>
        /// The value of ImportWindowViewModel.Instance at construction. The run reads IsRescan,
        /// IsNewImport, IsExistingImport, the chosen import and group, and NewFiles from it.
        /// </summary>
        private ImportWindowViewModel _importOption = ImportWindowViewModel.Instance;
        /// <summary>
        /// Static cache of SMB mount points, shared by every worker and by CreateSound.
        /// GetSMBFolders refills it only when forced.
        /// </summary>
        private static List<string> _smbFolder = new List<string>();
        /// <summary>
        /// Prescan result: BASS channel info per full path. A null value or a missing key makes
        /// AddFileToDB return 0 for that file.
        /// </summary>
        private Dictionary<string, BASS_CHANNELINFO> _fileChannelInfos = new Dictionary<string, BASS_CHANNELINFO>();
        /// <summary>
        /// Prescan result: length in seconds per full path, or 0 when BASS could not open the file.
        /// AddFileToDB copies it into parms.length.
        /// </summary>
        private Dictionary<string, double> _fileLengthDic = new Dictionary<string, double>();
        /// <summary>
        /// Paths for which DetectSplitFileService.IsSplitFile returned a value above -1.
        /// AddFileToDB gives these files is_split -3 instead of -1.
        /// </summary>
        private HashSet<string> _splitFiles = new HashSet<string>();
        /// <summary>
        /// Every record AddFileToDB built in this run, keyed by full path. After the last commit
        /// DoWork takes the smallest id from it and links the id-less records by path.
        /// RunWorkerCompleted shows up to 4000 of the records that have an id.
        /// </summary>
        private Dictionary<string, Sound> _filesSVMDic = new Dictionary<string, Sound>();

        /// <summary>
        /// Mount points from the forced GetSMBFolders call in this run. AddFileToDB tests file
        /// paths against them with StartsWith.
        /// </summary>
        private List<string> SMBFolders = new();
        /// <summary>
        /// Maps an import item to its NAS host; DoWork fills it for items under an SMB mount. The
        /// value is null when FindNasServerForPath found no host, and AddFileToDB then drops
        /// /Volumes/ instead of putting a host in.
        /// </summary>
        private Dictionary<string, string> SMBFolder2Hostnames = new();

        // Flag to enable/disable parallel processing
        private bool _useParallelProcessing = true;

        /// <summary>
        /// Throttle state for the sequential prescan. NewDetectSplitFiles reports at most once per
        /// 200 ms, unless the folder name changes or the last file is reached.
        /// </summary>
        private DateTime _lastPrescanUpdate = DateTime.MinValue;
        private string _lastPrescanFolder = "";

        /// <summary>
        /// Wires the three worker events, creates the cancel command and shows the info bar at
        /// once, before any RunWorkerAsync call. _ImportResult must be set before
        /// ShowProgressInfobar, because that method reads importName.
        /// </summary>
        public ImportBackgroundWorker(ImportResults importResult)
        {
            WorkerSupportsCancellation = true;
            WorkerReportsProgress = true;
            DoWork += NewImportBackgroundWorker_DoWork;
            RunWorkerCompleted += ImportBackgroundWorker_RunWorkerCompleted;
            ProgressChanged += ImportBackgroundWorker_ProgressChanged;

            _CancelCommand = ReactiveCommand.Create(OnCancelImporting);
            _ImportResult = importResult;

            // Empties the prescan and record caches. Later, the parallel prescan replaces three of
            // them with new objects instead of clearing them.
            ClearData();
            ShowProgressInfobar();
        }

        /// <summary>
        /// Clears the four per-run collections. _filesSVMDic must start empty, because a path
        /// already in it would make the Add in AddFileToDB throw.
        /// </summary>
        private void ClearData()
        {
            _splitFiles.Clear();
            _filesSVMDic.Clear();
            _fileChannelInfos.Clear();
            _fileLengthDic.Clear();
        }

        /// <summary>
        /// CancelAsync only sets CancellationPending. The main import loop and the parallel prescan
        /// check it before each file, and a cancel that is still pending after the loop sends
        /// DoWork into DoCancel.
        /// </summary>
        private void OnCancelImporting()
        {
            CancelAsync();
        }

        /// <summary>
        /// Creates the bar in indeterminate mode with a range of 0 to 100; UpdateProgressChanged
        /// later fills its value, title and text. The close button is hidden, so while importing
        /// only Cancel is offered, and RunWorkerCompleted hides the bar.
        /// </summary>
        private void ShowProgressInfobar()
        {
            string title = "Importing...";
            string msg = $"Import Name: " + _ImportResult.importName;
            ProgressType type = ProgressType.Indeterminate;
            _Infobar = Utils.ShowProgressInfoBar(type, title, msg, true, true, _CancelCommand);
            _Infobar.ProgressMin = 0.0;
            _Infobar.ProgressMax = 100.0;
            _Infobar.ProgressValue = 0;
            _Infobar.IsVisibleCloseButton = false;
            _Infobar.IsVisibleCancelButton = true;
        }

        /// <summary>
        /// Handler for ReportProgress events. It passes the percentage and user state to
        /// UpdateProgressChanged, which DoWork also calls directly.
        /// </summary>
        private void ImportBackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            UserState retState = e.UserState as UserState;
            UpdateProgressChanged(e.ProgressPercentage, retState);
        }

        /// <summary>
        /// Updates the info bar from any thread by scheduling the work on
        /// RxApp.MainThreadScheduler. The text in userState.fileName selects the mode: a
        /// "Scanning:" or "Prescan:" prefix shows a percent computed from the two counts and
        /// ignores percentage, while any other text with a positive total shows the percentage the
        /// caller gives. ProgressText is set to fileName in every mode.
        /// </summary>
        private void UpdateProgressChanged(double percentage, UserState userState)
        {
            // A null state leaves the bar unchanged.
            if (userState == null)
                return;

            RxApp.MainThreadScheduler.Schedule(() =>
            {
                var fileName = userState?.fileName;
                if (fileName?.StartsWith("Scanning:") == true || fileName?.StartsWith("Prescan:") == true)
                {
                    // Show actual progress during directory scanning and prescan phases
                    if (userState.total > 0)
                    {
                        // Example: 250 of 1000 gives 25; 1 of 3 gives 33.33, rounded to 33.
                        double scanPercent = Math.Round((100.0 * userState.proccessed) / userState.total);
                        _Infobar.ProgressValue = scanPercent;
                        _Infobar.Title = $"Scanning . . . ({userState.proccessed} of {userState.total} - {scanPercent}%)";
                    }
                    else
                    {
                        // The directory-scan callback sends a total of 0 because no count is known
                        // yet, so the bar shows 0 with a wait title and the folder name as its
                        // text.
                        _Infobar.ProgressValue = 0;
                        _Infobar.Title = "Please wait...";
                    }
                }
                else if (userState.total > 0)
                {
                    // percentage comes from DoWork as the rounded share of processed files; for
                    // example, 37 of 120 gives 30.83, shown as 31.
                    _Infobar.ProgressValue = percentage;
                    _Infobar.Title = $"Importing . . . ({userState.proccessed} of {userState.total} - {percentage}%)";
                }
                // Set in every mode, so the last phase text or folder name is always visible under
                // the title.
                _Infobar.ProgressText = userState.fileName;
            });
        }

        /// <summary>
        /// Runs after DoWork ends, whether by error, cancel or success. It clears the importing
        /// flag DoWork set, tells the user the outcome, and in the finally block rereads imports
        /// and groups so the node tree shows the new or updated Import.
        /// </summary>
        private void ImportBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            _Infobar.Hide();
            MainWindowViewModel.Instance.IsImporting = false;

            // Surface the worker's error (if any) instead of silently logging empty results
            if (e.Error != null)
            {
                // An exception from DoWork arrives in e.Error, and reading e.Result would then
                // throw. The handler therefore logs the error, shows it for 20 seconds and
                // returns.
                Helper.Utils.LogWrite(LogEventType.Error, $"Import failed with error: {e.Error.Message}");
                Helper.Utils.DeepLogWrite($"Import exception: {e.Error}");
                Utils.ShowInfoMessage(LogEventType.Error, "Import Failed:", e.Error.Message, 20000, true, true);
                // This return comes before the try, so the finally block below does not run and
                // the node tree is not reread after an error.
                return;
            }

            try
            {
                // DoWork puts an ImportResults here only for a run that was not cancelled. A
                // cancelled run leaves a long (the smallest sound id), and an early return from
                // DoWork (BASS failed to start or no provider) leaves null; both take the
                // cancelled branch below.
                if (e.Result is ImportResults)
                {
                    ImportResults result = e.Result as ImportResults;
                    int retVal = result.code;
                    int procFiles = result.total;

                    // code holds DoWork's success count; a negative value ends the handler with no
                    // message. The return still runs the finally block.
                    if (retVal < 0)
                        return;

                    string message = "";

                    string title = "Importing Completed:";
                    if (_importOption.IsRescan)
                        title = "Import Rescan Completed:";

                    // Show the completion popup when there are errors (so the user sees them),
                    // when more than 30 files were imported, or after a rescan.
                    bool hasErrors = result.errors.Count > 0;
                    // The threshold counts successful files only: 31 imports shows the popup,
                    // while 30 only sets the status mark, unless there are errors or the run is a
                    // rescan.
                    bool exceedsPreferredCount = retVal > 30;

                    if (hasErrors)
                    {
                        message = $"Imported {retVal} from {procFiles} files" + Environment.NewLine +
                                  "Folder: " + result.folder + Environment.NewLine + Environment.NewLine +
                                  "For more detailed information, see the User.log";
                        // The popup's action opens User.log in the documents folder. It is
                        // scheduled on the task pool instead of running on the UI thread.
                        Utils.ShowInfoMessageWithAction(LogEventType.Success, title, message, "View Log", 
                            false, 20000, true, false, () =>
                        {
                            RxApp.TaskpoolScheduler.Schedule(() =>
                            {
                                var strFilePath = System.IO.Path.Combine(Helper.Utils.GetDocumentFolder(), "User.log");
                                Helper.Utils.OpenFolder(strFilePath);
                            });

                        });
                    }
                    else if (exceedsPreferredCount || _importOption.IsRescan)
                    {
                        message = $"Imported {retVal} from {procFiles} files" + Environment.NewLine +
                                  "Folder: " + result.folder + Environment.NewLine + Environment.NewLine +
                                  "For more detailed information, see the User.log";
                        // Same popup for a large import or any rescan without errors; the title
                        // set above tells a rescan apart.
                        Utils.ShowInfoMessageWithAction(LogEventType.Success, title, message, "View Log", 
                            false, 20000, true, false, () =>
                        {
                            RxApp.TaskpoolScheduler.Schedule(() =>
                            {
                                var strFilePath = System.IO.Path.Combine(Helper.Utils.GetDocumentFolder(), "User.log");
                                Helper.Utils.OpenFolder(strFilePath);
                            });
                        });
                    }
                    else
                    {
                        // Small import: just set the status mark.
                        Utils.SetMark($"Importing Completed", true, false);
                    }

                    // Update the files list
                    long soundId = result.result is long soundIdResult ? soundIdResult : 0;
                    // result.result holds the Import id that DoWork set, so a positive value means
                    // an Import row was created or chosen in this run.
                    if (soundId > 0 && _filesSVMDic.Values.Count > 0)
                    {
                        // Only records whose id is set are shown, in dictionary order and capped
                        // at 4000.
                        var firstRecord = _filesSVMDic.Values.Where(s => s.id != null).Take(4000).ToList();
                        if (firstRecord.Count > 0)
                        {
                            ResultsViewModel.Instance.ShowSoundRecordsFromData(firstRecord);
                        }
                    }

                    Helper.Utils.LogWrite(LogEventType.Information, $"Importing Completed!>>>>>>");
                }
                else
                {
                    // Reached on cancel and on DoWork's early returns, so this message also
                    // appears when BASS failed to start or no database provider was available.
                    Utils.ShowInfoMessage(LogEventType.Information, "Importing Cancelled:", "No new files were added to the database.", 0);

                    Helper.Utils.LogWrite(LogEventType.Information, $"Importing Cancelled>>>>>>");
                }

                return;
            }
            catch (Exception ex)
            {
                Helper.Utils.LogWrite(LogEventType.Error, $"Import RunWorkerCompleted error: {ex.Message} at {ex.StackTrace}");
                Helper.Utils.DeepLogWrite($"Import RunWorkerCompleted exception: {ex}");
            }
            finally
            {
                try
                {
                    // Runs after success, after cancel and after the exceptions caught above, but
                    // not after the e.Error return. Imports are reread before groups; a failure
                    // here is only logged.
                    NodeTreeViewModel.Instance.ReadImports();
                    NodeTreeViewModel.Instance.ReadGroups();
                }
                catch (Exception ex)
                {
                    Helper.Utils.DeepLogWrite($"Import ReadImports/ReadGroups error: {ex}");
                }
            }
        }


        /// <summary>
        /// Finds the server behind a mounted folder by reading the output of the mount command.
        /// Among lines whose mount point under /Volumes/ is a prefix of the full path, the longest
        /// point wins; the host is then taken from that line's SMB, NFS or AFP source and passed
        /// through Helper.Utils.CleanHostname. Returns null when no line matches or no pattern
        /// fits. It starts a process on each call, and CreateSound calls it for each file under an
        /// SMB mount.
        /// </summary>
        private static string FindNasServerForPath(string folderPath)
        {
            // GetFullPath makes relative input absolute, so the prefix test compares it with the
            // absolute mount points.
            folderPath = Path.GetFullPath(folderPath);
            var psi = new ProcessStartInfo
            {
                FileName = "mount",
                Arguments = "",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            // ReadToEnd blocks until mount closes its output.
            using var process = Process.Start(psi);
            using var reader = process.StandardOutput;
            var output = reader.ReadToEnd();
            var lines = output.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            string bestMount = null;
            string bestLine = null;
            foreach (var line in lines)
            {
                // Takes the mount point after " on " up to the next space; lines whose mount point
                // is not under /Volumes/ are ignored. Example: "//u@host/share on /Volumes/share
                // (smbfs, ...)" gives /Volumes/share.
                var mountMatch = Regex.Match(line, @" on (/Volumes/[^ ]+)");
                if (mountMatch.Success)
                {
                    var mountPath = mountMatch.Groups[1].Value;
                    if (folderPath.StartsWith(mountPath, StringComparison.Ordinal))
                    {
                        // The longest prefix wins: with /Volumes/a and /Volumes/a/b both mounted,
                        // the path /Volumes/a/b/c picks /Volumes/a/b.
                        if (bestMount == null || mountPath.Length > bestMount.Length)
                        {
                            bestMount = mountPath;
                            bestLine = line;
                        }
                    }
                }
            }
            if (bestLine != null)
            {
                // SMB: //user@server/share
                var smbMatch = Regex.Match(bestLine, @"\/\/(?:[^@]+)@([^\/]+)\/");
                if (smbMatch.Success)
                    return Helper.Utils.CleanHostname(smbMatch.Groups[1].Value);

                // NFS: server:/exportpath
                var nfsMatch = Regex.Match(bestLine, @"^([^:]+):\/");
                // NFS source "server:/export": the host is everything before the first ':' at the
                // start of the line.
                if (nfsMatch.Success)
                    return Helper.Utils.CleanHostname(nfsMatch.Groups[1].Value);

                // AFP: afp://user@server/share
                var afpMatch = Regex.Match(bestLine, @"afp:\/\/(?:[^@]+)@([^\/]+)\/");
                if (afpMatch.Success)
                    return Helper.Utils.CleanHostname(afpMatch.Groups[1].Value);
            }
            // No /Volumes/ mount contains the path, or its source matched none of the three forms.
            return null;
        }

        /// <summary>
        /// Returns the shared static list of SMB mount points. Without isForce it returns the
        /// cached list as it is, which stays empty until a forced call has run. With isForce it
        /// clears and refills the list, on macOS only, so on other systems a forced call leaves it
        /// empty. Callers get the list object itself, and DoWork stores that same object in
        /// SMBFolders.
        /// </summary>
        public static List<string> GetSMBFolders(bool isForce = false)
        {
            if (isForce)
            {
                _smbFolder.Clear();
                // Errors from the shell or from parsing are swallowed; the list keeps whatever
                // rows were added before the failure.
                try
                {
                    if (Helper.Utils.IsMacOS())
                    {
                        // Runs /sbin/mount through the shell helper and splits its output into
                        // rows at the platform newline.
                        var result = Services.Shell.Bash("/sbin/mount");
                        var rows = result.Split(Environment.NewLine, StringSplitOptions.None);

                        foreach (var row in rows)
                        {
                            if (row.Contains("smbfs"))
                            {
                                // Rows look like "source on /point (smbfs, ...)", so the third
                                // word is the mount point, and rows of four words or fewer are
                                // skipped. Example: "//u@h/s on /Volumes/s (smbfs, nodev)" adds
                                // /Volumes/s.
                                var ss = row.Split(" ", StringSplitOptions.RemoveEmptyEntries);
                                if (ss.Length > 3)
                                {
                                    _smbFolder.Add(ss[2]);
                                }
                            }
                        }

                    }
                }
                catch
                {

                }
            }
            return _smbFolder;
        }


        /// <summary>
        /// Runs on the worker thread after a cancelled run. With no record id (_lastSoundId is 0)
        /// or no provider it does nothing; otherwise it passes the smallest id of this run to
        /// OnRemoveSoundFromMaxId and blocks until that task ends.
        /// </summary>
        private void DoCancel()
        {
            if (_lastSoundId == 0)
                return;

            var provider = ((App)Avalonia.Application.Current).GetDBProvider();
            if (provider == null)
                return;

            provider.OnRemoveSoundFromMaxId(_lastSoundId).Wait();
        }

        /// <summary>
        /// Throttle state for SearchDirHandler. These fields are static and so shared by every
        /// worker; DoWork sets the callback before the directory scan and sets it back to null
        /// afterwards.
        /// </summary>
        static DateTime _lastSearchDirUpdate = DateTime.MinValue;
        static string _lastSearchDirFolder = "";
        static Action<string> _searchDirProgressCallback = null;
        /// <summary>Bool cancel handler for FindFiles.SearchProgress delegate</summary>
        /// <param name="sCurrentFolder">The current folder being searched</param>
        /// <param name="bCancel">True to stop searching</param>
        public static void SearchDirHandler(ref string sCurrentFolder, ref bool bCancel)
        {
            // Only the last path part is compared. Example: a scan moving from A/Rain to B/Rain
            // reports only once 200 ms have passed, because the name stays Rain.
            var currentFolder = Path.GetFileName(sCurrentFolder);
            if (((DateTime.Now - _lastSearchDirUpdate).TotalMilliseconds > 200 || currentFolder != _lastSearchDirFolder)
                && _searchDirProgressCallback != null)
            {
                _lastSearchDirUpdate = DateTime.Now;
                _lastSearchDirFolder = currentFolder;
                _searchDirProgressCallback(currentFolder);
            }
        }

        /// <summary>
        /// Compares the lowercased extension, dot included, against
        /// GeneralDataService.SoundExtensions, so "a.WAV" is tested as ".wav".
        /// </summary>
        public static bool IsSoundExtension(string file)
        {
            var extension = Path.GetExtension(file).ToLower();

            return Model.GeneralDataService.SoundExtensions.Contains(extension);
        }

        /// <summary>
        /// Collects sound files under path through FindFiles and reports each folder it visits
        /// through SearchDirHandler. The returned set is used as the file list of a fresh import.
        /// </summary>
        public static HashSet<string> SearchFiles(string path)
        {
            HashSet<string> retVal = new HashSet<string>();
            using (FindFiles findFiles = new FindFiles(true))
            {
                findFiles.SearchProgress = SearchDirHandler;
                // search files in path directory with "*.*" pattern.
                // FindFiles.Files property holds found filenames.
                try
                {
                    // A failed search returns the empty set.
                    if (!findFiles.Search(path, "*.*"))
                        return retVal;
                    foreach (var file in findFiles.Files)
                    {
                        // Names starting with '.' are skipped before the extension test.
                        if (Path.GetFileName(file).StartsWith("."))
                            continue;

                        if (IsSoundExtension(file))
                        {
                            retVal.Add(file);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception is logged at information level; the set keeps the files added
                    // before it was thrown.
                    Helper.Utils.LogWrite(LogEventType.Information, $"FindFiles.Search: {path}{Environment.NewLine}{ex.Message}");
                }
            }

            return retVal;
        }

        /// <summary>
        /// Lists the folders DoWork may add to a fresh import. Systems other than macOS get five
        /// system folders; macOS gets three, with "Documents" joined onto the MyDocuments path.
        /// </summary>
        private string[] GetSpecialFolders()
        {
            if (Helper.Utils.IsMacOS() == false)
            {
                string[] specialFolders =
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    Environment.GetFolderPath(Environment.SpecialFolder.MyMusic),
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                };
                return specialFolders;
            }
            else
            {
                string[] specialFolders =
                {
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Documents"),
                    Environment.GetFolderPath(Environment.SpecialFolder.MyMusic),
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                };
                return specialFolders;
            }
        }

        /// <summary>
        /// Parses a time text into seconds. Spaces are removed first; the text is split on ':' into
        /// h:m:s, m:s or plain seconds, and text without ':' is split on '-' instead. Text with
        /// neither is parsed as one number. Failures return negative codes: -2 for an unreadable
        /// number, -3 for more than three parts, -4 for a conversion error. Examples: "1:02:03.5"
        /// gives 3723.5, "2:30,5" gives 150.5, "1-30" gives 90.
        /// </summary>
        private static double TimeString(string time_original)
        {
            double retTime = 0;
            char[] trimStart = { ':' };
            char[] trim = { '-' };
            char[] trim2 = { '.' };

            string str_cleanup = time_original.Replace(" ", "");

            string[] time_split = str_cleanup.Split(trimStart);

            int nCount = time_split.Length;
            if (nCount == 0)
                return -1;
            else if (nCount == 1)
            {
                // Only used when there is no ':'; a dash split with more parts replaces the colon
                // split.
                string[] time_split2 = str_cleanup.Split(trim);

                int nCount2 = time_split2.Length;
                if (nCount2 > nCount)
                {
                    time_split = time_split2;
                    nCount = nCount2;
                }
                else
                {
                    double dTime;
                    // The invariant culture is tried first, so "12.5" reads as 12.5 everywhere;
                    // the current culture is tried next, which accepts "12,5" where a comma is the
                    // decimal separator.
                    if (double.TryParse(str_cleanup, NumberStyles.Float, CultureInfo.InvariantCulture, out dTime) ||
                        double.TryParse(str_cleanup, out dTime))
                        return dTime;
                    else
                        return -2;
                }
            }

            for (int i = 0; i < nCount; i++)
            {
                // Empty parts count as zero, so ":30" reads as 30 seconds and "1::" as one hour,
                // 3600.
                if (time_split[i].Length == 0)
                {
                    time_split[i] = "00";
                }
            }

            try
            {
                switch (nCount)
                {
                    case 1:
                        retTime += Convert.ToDouble(time_split[0]);
                        break;
                    case 2:
                        // Minutes and hours must be whole numbers, because "1.5:00" throws in
                        // ToInt32 and ends as -4. Only the seconds part accepts a fraction, with
                        // ',' read as '.'.
                        retTime += Convert.ToInt32(time_split[0]) * 60 +
                                   Convert.ToDouble(time_split[1].Replace(",", "."), CultureInfo.InvariantCulture);
                        break;
                    case 3:
                        retTime += Convert.ToInt32(time_split[0]) * 60 * 60 + Convert.ToInt32(time_split[1]) * 60 +
                                   Convert.ToDouble(time_split[2].Replace(",", "."), CultureInfo.InvariantCulture);
                        break;
                    default:
                        // Four or more parts, such as "1:2:3:4", are rejected.
                        return -3;
                }
            }
            catch (Exception ex)
            {
                Helper.Utils.LogWrite(LogEventType.Error, $"Utils.TimeString: {ex.Message}");
                // Every conversion failure is logged and mapped to -4; callers treat any negative
                // result as no time.
                return -4;
            }

            return retTime;
        }

        /// <summary>
        /// Body of the import, run on the worker thread. The phases run in order: gather file
        /// paths, start BASS, prescan all files for length, channel info and split state, then
        /// import file by file inside transactions. After that, unless cancelled, it writes the
        /// Import row, links sounds to it and to the group, and sets e.Result; on cancel it calls
        /// DoCancel and leaves the smallest id in e.Result. Exceptions in the gathering and BASS
        /// steps are logged, and the run goes on.
        /// </summary>
        private void NewImportBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            MainWindowViewModel.Instance.IsImporting = true;
            Helper.Utils.LogWrite(LogEventType.Information, $"Importing START>>>>>>>");

            // The argument must be an ImportResults; the cast throws otherwise, and the error
            // reaches RunWorkerCompleted as e.Error.
            ImportResults import_info = (ImportResults)e.Argument;

            Helper.Utils.LogWrite(LogEventType.Information, "Cleaning up obsolete blacklist entries...");
            // Blacklist cleanup is skipped on rescans; the log line above is written either way.
            if (!import_info.IsRescan)
                BlackListManager.CleanupObsoleteEntries();

            HashSet<string> filenames = new HashSet<string>();
            List<string> importFolders = new List<string>();

            try
            {
                // A fresh import scans folders; a rescan takes the file list prepared in the
                // import window and scans nothing.
                if (!_importOption.IsRescan)
                {
                    //Adding special folders(Documents, MyMusic, Desktop)
                    foreach (string strFolder in GetSpecialFolders())
                    {
                        // For each special folder, an import item equal to it marks it as present
                        // and ends the search, while an import item that is a string prefix of it
                        // marks it as lying inside that item. It is added only when it lies inside
                        // an item and is not yet listed. Example: the item C:\Users\me adds
                        // C:\Users\me\Documents. Files found twice this way are absorbed by the
                        // path set below.
                        bool isParent = false;
                        bool isAlreadyExist = false;
                        foreach (string strImport in import_info.ImportItems)
                        {
                            if (strFolder.CompareTo(strImport) == 0)
                            {
                                isAlreadyExist = true;
                                break;
                            }

                            if (strFolder.StartsWith(strImport))
                                isParent = true;
                        }

                        if (isParent && !isAlreadyExist)
                            import_info.ImportItems.Add(strFolder);
                    }
                    
                  
                    // Update progress to show prescan is starting
                    UpdateProgressChanged(0, new UserState
                    {
                        fileName = "Prescan: " + Helper.Utils.TruncateMiddle(Path.GetFileName(Path.GetDirectoryName(import_info.ImportItems[0])), 20) + "...",
                        proccessed = 0,
                        total = 0
                    });

                    // Forces a fresh read of the SMB mounts for this run. The same call refreshes
                    // the static cache that CreateSound reads.
                    SMBFolders = GetSMBFolders(true);

                    // Set up the progress callback for live directory scanning feedback
                    _searchDirProgressCallback = folderName =>
                    {
                        // Called from SearchDirHandler for each reported folder. A total of 0
                        // makes the bar show the wait title, with the folder name as its text.
                        UpdateProgressChanged(0, new UserState
                        {
                            fileName = "Scanning: " + Helper.Utils.TruncateMiddle(folderName, 20),
                            proccessed = 0,
                            total = 0
                        });
                    };

                    foreach (string item in import_info.ImportItems)
                    {
                        // For an item under any SMB mount, the NAS host is looked up once here.
                        // AddFileToDB later matches folders to these items instead of running
                        // mount for each file.
                        if (SMBFolders.Where(x => item.StartsWith(x)).FirstOrDefault() != null)
                        {
                            Helper.Utils.LogWrite(LogEventType.Information, item + " is a SMB Folder");
                            // A failed lookup stores null, and AddFileToDB treats null as no host.
                            SMBFolder2Hostnames[item] = FindNasServerForPath(item);
                        }
                        // Folders are both searched and recorded in importFolders, which later
                        // forms the Import's FolderPath and scopes the blacklist. A single file is
                        // taken only when it has a sound extension; an item that is neither a
                        // folder nor a file is passed over without a message.
                        if (Directory.Exists(item))
                        {
                            importFolders.Add(item);
                            foreach (var file in SearchFiles(item))
                            {
                                // Full paths go into a HashSet, so a file reached through two
                                // import items is imported once.
                                filenames.Add(Path.GetFullPath(file));
                            }
                        }
                        else if (File.Exists(item) && IsSoundExtension(item))
                            filenames.Add(Path.GetFullPath(item));
                    }

                    // Clean up callback
                    _searchDirProgressCallback = null;
                }
                else
                {
                    // On a rescan, only folders that still exist are kept for FolderPath and the
                    // blacklist scope.
                    foreach (string item in import_info.ImportItems)
                    {
                        if (Directory.Exists(item))
                            importFolders.Add(item);
                    }
                    // Rescan files come from NewFiles, normalized to full paths so they match the
                    // paths used as cache keys.
                    filenames = _importOption.NewFiles.Select(x => Path.GetFullPath(x)).ToHashSet();
                }
            }
            catch (Exception ex)
            {
                // A failure while gathering is logged, and the run goes on with the paths gathered
                // so far.
                Helper.Utils.DeepLogWrite(ex.Message);
            }

            try
            {
                //Initialize the Bass sound system
                if (!Bass.BASS_Init(0, 44100, BASSInit.BASS_DEVICE_DEFAULT, IntPtr.Zero) && Bass.BASS_ErrorGetCode() != BASSError.BASS_ERROR_ALREADY)
                {
                    // BASS must be running for the prescan and stream calls, and an "already
                    // initialized" error counts as success. Any other failure ends DoWork with no
                    // result, which RunWorkerCompleted reports as cancelled.
                    return;
                }
            }
            catch (Exception ex)
            {
                Helper.Utils.DeepLogWrite(ex.Message);
            }

            // Without a database provider nothing is imported, and e.Result stays null.
            IDBProvider provider = ((App)Avalonia.Application.Current).GetDBProvider();
            if (provider == null)
                return;


            // Reset before the loop; it is set again from _filesSVMDic after the last commit.
            _lastSoundId = 0;

            int procFiles = 0;
            int successes = 0;
            int totalParsed = 0;
            int totalAdded = 0;

            // The prescan fills _fileChannelInfos, _fileLengthDic and _splitFiles, which
            // AddFileToDB needs, so it must finish before the loop below.
            if (_useParallelProcessing)
            {
                //Detect split files in parallel
                NewDetectSplitFilesParallel(filenames.ToArray());
            }
            else
            {
                //Detect split files (sequential fallback)
                NewDetectSplitFiles(filenames.ToArray());
            }

            // Reset progress bar for main import phase
            UpdateProgressChanged(0, null);

            // Each block of 5000 files shares one transaction. The commit inside the loop starts
            // the next transaction at once, and the last block is committed after the loop, also
            // after a cancel.
            provider.BeginTransaction();

            // Throttle progress updates: report only when the directory changes,
            // every 100ms, or on the last file.
            string _lastReportedDir = "";
            DateTime _lastReportedCallbackTime = DateTime.Now;

            foreach (var item2 in filenames)
            {
                // A cancel stops before the next file. Records already added stay in the open
                // transaction, which is still committed below before DoCancel runs.
                if (CancellationPending == true)
                    break;

                // On a rescan, blacklisted files are skipped but counted as processed, so they add
                // to total and not to successes.
                if (import_info.IsRescan)
                {
                    if (BlackListManager.IsFileBlacklisted(item2, importFolders))
                    {
                        Helper.Utils.LogWrite(LogEventType.Information, $"Skipping blacklisted file: {item2}");
                        procFiles += 1;
                        continue;
                    }
                }

                try
                {
                    // true means a record was built and AddSound returned a non-zero value; the
                    // three counters then grow together.
                    if (ImportSoundFile(item2, import_info.errors, import_info.IgnoreInjectorPlaybackRegions, importFolders))
                    {
                        successes += 1;
                        totalParsed += 1;
                        totalAdded += 1;
                    }
                    else
                    {
                        // A false result blacklists the file for the import folders, so later
                        // rescans skip it. The loop below logs the whole shared error collection,
                        // not only this file's errors.
                        BlackListManager.AddToBlackList(item2, "Import processing failed", importFolders);
                        Helper.Utils.LogWrite(LogEventType.Information, $"Failed to import {item2} - added to blacklist");

                        foreach (string str in import_info.errors)
                        {
                            Helper.Utils.LogWrite(LogEventType.Information, $"Failed to import {str}");
                        }
                        
                    }
                }
                catch (Exception ex)
                {
                    // An exception from one file is caught here so the run continues. The file is
                    // blacklisted, and its message is added to errors, which makes
                    // RunWorkerCompleted show the summary popup.
                    BlackListManager.AddToBlackList(item2, $"Import exception: {ex.Message}", importFolders);
                    Helper.Utils.LogWrite(LogEventType.Information, $"{ex.Message} {item2} - added to blacklist");
                    import_info.errors.Add($"{ex.Message} {item2}");
                }

                // Counted for successes and failures alike; blacklisted rescan skips were counted
                // above.
                procFiles += 1;

                // Throttled callback: fire on directory change or every 100ms
                string itemDir = Path.GetDirectoryName(item2) ?? "";
                // Compares the full directory path, so two folders with the same name still count
                // as a change here, unlike the prescan throttle, which compares only the last path
                // part.
                bool dirChanged = itemDir != _lastReportedDir;
                if (dirChanged)
                    _lastReportedDir = itemDir;
                // A report goes out after 100 ms, on a change of folder, or on the last file, so
                // the bar ends on the final count.
                bool shouldReport = (DateTime.Now - _lastReportedCallbackTime).TotalMilliseconds > 100
                    || dirChanged
                    || procFiles == filenames.Count;

                // Every 5000th processed file commits and begins a new transaction; at 5000 and
                // 10000 files the log shows the 1st and 2nd commit. These steps take this branch,
                // so they report the writing text instead of the folder name.
                if (procFiles % 5000 == 0)
                {
                    // In-flight commit: update progress to show writing phase
                    try
                    {
                        // The percent is rounded to a whole number: 5000 of 12000 gives 41.67,
                        // shown as 42.
                        UpdateProgressChanged((int)Math.Round((100.0 * procFiles) / filenames.Count), new UserState
                        {
                            fileName = "Writing records to Database",
                            proccessed = procFiles,
                            total = filenames.Count
                        });
                    }
                    catch { }
                    // Commit and the following BeginTransaction must stay paired, because the loop
                    // and the final commit assume a transaction is open.
                    provider.CommitTransaction();
                    Helper.Utils.DeepLogWrite("Importing: " + (procFiles / 5000).ToString() + "(th) Commit Transaction");
                    provider.BeginTransaction();
                }
                else if (shouldReport)
                {
                    // The timer restarts only when this branch reports; commit steps do not
                    // restart it.
                    _lastReportedCallbackTime = DateTime.Now;
                    // Update progress (on directory changes, timeout or the last file)
                    try
                    {
                        string currentDir = Path.GetFileName(_lastReportedDir);
                        // Folder names longer than 38 characters are cut to their first 35 plus
                        // "..."; only the last folder name is shown.
                        string fileName = "Importing: " + (currentDir.Length > 38 ? currentDir.Substring(0, 35) + "..." : currentDir);
                        UpdateProgressChanged((int)Math.Round((100.0 * procFiles) / filenames.Count), new UserState
                        {
                            fileName = fileName,
                            proccessed = procFiles,
                            total = filenames.Count
                        });
                    }
                    catch { }
                }
            }

            // Update progress to show final commit is starting
            UpdateProgressChanged(100, new UserState
            {
                fileName = "Writing records to Database",
                proccessed = procFiles,
                total = filenames.Count
            });

            // Final commit for the last partial block. It runs on cancel too, before the cancel
            // branch below.
            provider.CommitTransaction();
            Helper.Utils.DeepLogWrite($"Importing: Last Commit Transaction");


            // now we know which files are the minimal soundId
            // we will get the strored 'imported' files with soundId after minId
            if (_filesSVMDic.Values.Count > 0)
            {
                // Min over nullable ids skips nulls, so the result has no value when no record got
                // an id.
                var result = _filesSVMDic.Values.Min(x => x.id);
                if (result.HasValue)
                    _lastSoundId = result.Value;
            }

            // CancellationPending stays set after the loop, so a cancel that stopped the loop, or
            // one that came during the last file, lands in the else branch.
            if (CancellationPending == false)
            {
                long newImportId = 0;
                // A new import writes a new Import row, and an existing import merges folders into
                // its stored FolderPath. With neither flag set, newImportId stays 0 and no links
                // are made.
                if (_importOption.IsNewImport)
                {
                    try
                    {
                        // FolderPath joins the distinct encoded folders with "$$$". DateAdded and
                        // DateScanned use different date separators, slash and dash. useDriveId is
                        // 1 when drive letters are not used, which is also when EncodePath adds
                        // volume ids on Windows.
                        Import import = new Import
                        {
                            ImportName = import_info.importName,
                            FolderPath = string.Join("$$$", importFolders.Select(x => EncodePath(x))
                                                            .Distinct().ToArray()),
                            DateAdded = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"),
                            DateScanned = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                            useDriveId = _ImportResult.IsUseDriveLetter ? 0 : 1
                        };
                        Helper.Utils.DeepLogWrite("Importing: Adding Import...");
                        // Blocks on the provider's task; a failure leaves newImportId at 0, which
                        // skips the linking below.
                        newImportId = provider.AddImport(import).Result;
                        Helper.Utils.DeepLogWrite($"Importing: Added an Import! importId={newImportId}");
                    }
                    catch (Exception ex)
                    {
                        Helper.Utils.DeepLogWrite(ex.Message);
                    }
                }
                else if (_importOption.IsExistingImport)
                {
                    try
                    {
                        // An existing Import keeps its id, so sounds are linked to it and not to a
                        // new row.
                        newImportId = (long)_importOption.ImportItem.Model.idImport;

                        // The stored FolderPath is rewritten only when this run had folders; items
                        // given as single files add no folder.
                        if (importFolders.Count > 0)
                        {
                            Helper.Utils.DeepLogWrite($"Importing: Updating Import...");
                            // Example: a stored "A$$$B" plus folders B and C gives "A$$$B$$$C";
                            // empty parts of the stored text are dropped by the split.
                            var folderPath = _importOption.ImportItem.Model.FolderPath;
                            // Distinct applies to the stored and the new folders together, so a
                            // folder already in FolderPath is not appended again.
                            folderPath = String.Join("$$$", (folderPath ?? "").Split("$$$", StringSplitOptions.RemoveEmptyEntries)
                                                        .Concat(importFolders.Select(x => EncodePath(x)))
                                                        .Distinct().ToArray());
                            _importOption.ImportItem.Model.FolderPath = folderPath;
                            // Writes the updated model back and waits for the task.
                            provider.OnUpdateImport(_importOption.ImportItem.Model).Wait();
                            Helper.Utils.DeepLogWrite($"Importing: Updated an Import!");
                        }
                    }
                    catch (Exception ex)
                    {
                        Helper.Utils.DeepLogWrite(ex.Message);
                    }
                }

                // This will update ScanDate Info.
                if (_importOption.IsRescan)
                {
                    // On a rescan, the chosen Import's DateScanned is set to the current time and
                    // saved, in the dash format used for new imports.
                    try
                    {
                        Helper.Utils.DeepLogWrite($"Importing: Updating Date Scanned...");
                        _importOption.ImportItem.Model.DateScanned = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        provider.OnUpdateImport(_importOption.ImportItem.Model).Wait();
                        Helper.Utils.DeepLogWrite($"Importing: Updated Date Scanned!");
                    }
                    catch (Exception ex)
                    {
                        Helper.Utils.DeepLogWrite(ex.Message);
                    }
                }

                // Links need an Import id; at 0 (no import kind applies, or AddImport failed)
                // nothing is linked.
                if (newImportId > 0)
                {
                    try
                    {
                        if (_lastSoundId > 0)
                        {
                            Helper.Utils.DeepLogWrite($"Importing: Adding Import Sound Ids...");
                            // Passes the Import id and the smallest sound id of this run to the
                            // provider as strings.
                            provider.AddImportSoundId(newImportId.ToString(), _lastSoundId.ToString()).Wait();
                            Helper.Utils.DeepLogWrite($"Importing: Added Import Sound Ids!");
                        }

                        // Also link the records from _filesSVMDic to the import by their paths
                        if (_filesSVMDic.Count > 0)
                        {
                            // Records without a path are left out, and so are the records the id
                            // range above linked already (each sound is linked once). path holds
                            // the file name on macOS and the pc_path form elsewhere.
                            var existingPaths = _filesSVMDic.Values
                                .Where(s => !string.IsNullOrEmpty(s.path))
                                .Where(s => !(_lastSoundId > 0 && s.id >= _lastSoundId))
                                .Select(s => s.path!)
                                .ToList();
                            // Example: records with ids 40 and 41 plus one without an id, with
                            // _lastSoundId 40: only the path of the id-less record is sent. With
                            // _lastSoundId at 0, every record with a path is sent.
                            if (existingPaths.Count > 0)
                            {
                                Helper.Utils.DeepLogWrite($"Importing: Linking existing sounds by path, count={existingPaths.Count}");
                                provider.AddImportSoundIdsByPaths(newImportId, existingPaths).Wait();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Helper.Utils.DeepLogWrite($"Importing: AddImportSoundId error: {ex.Message}");
                    }
                }

                // Group linking uses the same smallest id as the import link. It needs a chosen
                // group with a model and a positive group id.
                if (_importOption.GroupItem != null && _importOption.GroupItem.Model != null && _lastSoundId > 0)
                {
                    try
                    {
                        long groupId = (long)_importOption.GroupItem.Model.idGroup;
                        if (groupId > 0)
                            provider.AddGroupSoundId(groupId.ToString(), _lastSoundId.ToString()).Wait();
                    }
                    catch (Exception ex)
                    {
                        Helper.Utils.DeepLogWrite(ex.Message);
                    }
                }

                // Store result in DoWorkEventArgs — never call UI code here.
                // RunWorkerCompleted handles all UI interaction on the main thread.
                import_info.code = successes;
                // total counts every file visited, including blacklisted skips and failures, while
                // code counts successes only. Example: 100 files with 3 failures and 2 skips give
                // code 95 and total 100.
                import_info.total = procFiles;
                // result carries the Import id, which RunWorkerCompleted reads to decide whether
                // to show records.
                import_info.result = newImportId;
                Helper.Utils.DeepLogWrite($"Importing: DoWork result set - successed={successes}, processed={procFiles}, importId={newImportId}");

                // Log blacklist statistics at the end of import
                try
                {
                    // Dedupes the import folders and drops empty entries, so each folder's
                    // blacklist count is logged once.
                    var processedFolders = new HashSet<string>();
                    foreach (var folder in importFolders)
                    {
                        if (!string.IsNullOrEmpty(folder))
                            processedFolders.Add(folder);
                    }
                    foreach (var folder in processedFolders)
                    {
                        int blacklistCount = BlackListManager.GetBlackListCount(folder);
                        if (blacklistCount > 0)
                        {
                            Helper.Utils.LogWrite(LogEventType.Information,
                                $"Blacklist for import folder {folder}: {blacklistCount} files");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Helper.Utils.LogWrite(LogEventType.Warning, $"Failed to get blacklist statistics: {ex.Message}");
                }

                // RunWorkerCompleted recognizes a finished, uncancelled run by this value being an
                // ImportResults.
                e.Result = import_info;

                return;
            }
            else  //Canceled 
            {
                // Cancel path: DoCancel passes the smallest id to the provider, and e.Result gets
                // that long, which RunWorkerCompleted treats as a cancel.
                DoCancel();
                e.Result = _lastSoundId;
                return;
            }
        }

        /// <summary>
        /// Builds a Sound for one file without writing it to the database and without the worker's
        /// prescan caches. A blacklisted file returns null with an error line; an unreadable file,
        /// a failed tag parse or an unsupported extension puts the file on the blacklist and
        /// returns null. Injector playback regions are ignored here, and CreateSound reads the BASS
        /// info itself. With isUseDriveId, the folder is rewritten with the volume serial number.
        /// </summary>
        public static elvezo.Database.Domain.Entities.Sound ScanAudioFile(string fileName, StringCollection strErrors, bool isUseDriveId, List<string> importFolders = null)
        {
            if (BlackListManager.IsFileBlacklisted(fileName, importFolders))
            {
                strErrors.Add($"File is blacklisted: {fileName}");
                return null;
            }

            try
            {
                // Opening with FileShare.None fails when the file cannot be held for reading with
                // no sharing, for example while it is open elsewhere, so such a file is
                // blacklisted before parsing.
                using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    // File access test - if this fails, the file is locked or inaccessible
                }
            }
            catch (Exception)
            {
                BlackListManager.AddToBlackList(fileName, "File access failed during scan", importFolders);
                return null;
            }

            string fileExt = Path.GetExtension(fileName);

            int retVal = 0;
            ImportingParameter parms = new ImportingParameter();
            // Set to true here, so ApplyMetadata never uses AXML regions for scanned files.
            parms.IgnoreInjectorPlaybackRegions = true;

            using (Chunks.ChunkParser parser = new Chunks.ChunkParser())
            {
                if (fileExt.ToLower().CompareTo(".wav") == 0 || fileExt.ToLower().CompareTo(".bwf") == 0)
                {
                    retVal = parser.ParseWaveTags(fileName, parms, strErrors);
                    // A .wav or .bwf that the WAVE parser answers with -1 is parsed again as AIFF.
                    if (retVal == -1)
                        retVal = parser.ParseAifTags(fileName, parms, strErrors);
                }
                else if (fileExt.ToLower().CompareTo(".mp3") == 0)
                {
                    retVal = parser.ParseMp3Tags(fileName, parms, strErrors);
                }
                else if (fileExt.ToLower().CompareTo(".ogg") == 0)
                {
                    retVal = parser.ParseOggTags(fileName, parms, strErrors);
                }
                else if (fileExt.ToLower().CompareTo(".aif") == 0)
                {
                    retVal = parser.ParseAifTags(fileName, parms, strErrors);
                }
                else if (fileExt.ToLower().CompareTo(".aiff") == 0)
                {
                    retVal = parser.ParseAifTags(fileName, parms, strErrors);
                }
                else if (fileExt.ToLower().CompareTo(".wma") == 0)
                {
                    retVal = parser.ParseWmaTags(fileName, parms, strErrors);
                }
                else if (fileExt.ToLower().CompareTo(".wmv") == 0)
                {
                    retVal = parser.ParseWmaTags(fileName, parms, strErrors);
                }
                else if (fileExt.ToLower().CompareTo(".m4a") == 0)
                {
                    retVal = parser.ParseMP4Tags(fileName, parms, strErrors);
                }
                else if (fileExt.ToLower().CompareTo(".mp4") == 0)
                {
                    retVal = parser.ParseMP4Tags(fileName, parms, strErrors);
                }
                else if (fileExt.ToLower().CompareTo(".aac") == 0)
                {
                    retVal = parser.ParseMP4Tags(fileName, parms, strErrors);
                }
                else if (fileExt.ToLower().CompareTo(".flac") == 0)
                {
                    retVal = parser.ParseFLACTags(fileName, parms, strErrors);
                }
                else if (fileExt.ToLower().CompareTo(".caf") == 0)
                {
                    // .caf is not parsed for tags; its record is built from BASS data, path data
                    // and defaults.
                    retVal = 1;
                }
                else
                {
                    // An unsupported extension leaves retVal at 0, so the file also goes through
                    // the parse-failure blacklisting below.
                    strErrors.Add($"{fileName} unsupported file extension");
                    BlackListManager.AddToBlackList(fileName, "Unsupported file extension", importFolders);
                }

                // Only 0 counts as failure; other results, including -1 when the AIFF retry also
                // returned -1, go on to building the record.
                if (retVal == 0)
                {
                    BlackListManager.AddToBlackList(fileName, "Failed to parse file tags", importFolders);
                    return null;
                }

                // parser.tags is read while the parser is still alive; the using block disposes it
                // only afterwards.
                Sound svm = CreateSound(fileName, parser.tags, parms, strErrors);

                if (isUseDriveId && svm != null)
                {
                    // Example: the folder D:\Sfx\Rain with root D:\ becomes "<-" + serial +
                    // ">::\Sfx\Rain". On macOS, folder already holds the display path when this
                    // runs.
                    var drive = Path.GetPathRoot(svm.folder);
                    var str_id = Helper.Utils.GetVolumeSerialNumber(drive);
                    svm.folder = "<-" + str_id + ">::\\" + svm.folder.Substring(drive.Length);
                }

                return svm;
            }
        }

        /// <summary>
        /// Builds a Sound from a file and its parsed tags, reading length and channel info from
        /// BASS directly. Returns null when BASS cannot open the stream, returns no channel info,
        /// or throws. Path fields depend on the platform: folder is the display path on macOS and
        /// the directory elsewhere, and path is the full file name on macOS and the pc_path form
        /// elsewhere. ApplyMetadata then layers tag values over these defaults.
        /// </summary>
        public static elvezo.Database.Domain.Entities.Sound CreateSound(string fileName, IList<Chunks.Tag> tags, ImportingParameter parms, StringCollection strErrors)
        {
            BASS_CHANNELINFO bass_channel_info = null;
            int stream = 0;
            double length = 0;

            string fileExt = Path.GetExtension(fileName);

            try
            {
                // A decode-only stream with prescan, so no output device is involved and the
                // length is measured over the whole file.
                stream = Bass.BASS_StreamCreateFile(fileName, 0, 0, BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_STREAM_PRESCAN);
                if (stream == 0)
                {
                    return null;
                }

                // Length in seconds, converted from the stream's length in bytes.
                length = Bass.BASS_ChannelBytes2Seconds(stream, Bass.BASS_ChannelGetLength(stream));

                // For extensions containing wma, mp4 or flac, the channel info comes from the tags
                // add-on, and a null TAG_INFO leaves it null, so the method returns null after the
                // stream is freed. .m4a and .aac contain none of these and take the other branch.
                if (fileExt.ToLower().Contains("wma") || fileExt.ToLower().Contains("mp4") || fileExt.ToLower().Contains("flac"))
                {
                    TAG_INFO tag = BassTags.BASS_TAG_GetFromFile(fileName);
                    if (tag != null)
                        bass_channel_info = tag.channelinfo;
                }
                else
                {
                    bass_channel_info = new BASS_CHANNELINFO();
                    // BASS_ChannelGetInfo fills the object passed in; false ends with null once
                    // the finally block has freed the stream.
                    if (!Bass.BASS_ChannelGetInfo(stream, bass_channel_info))
                    {
                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                Helper.Utils.DeepLogWrite($"{fileName} : {ex.Message}");
                return null;
            }
            finally
            {
                // Frees the stream on every way out of the try, early returns included.
                if (stream != 0)
                    Bass.BASS_StreamFree(stream);
            }

            // parms.length is set even when the method then returns null for missing channel info.
            parms.length = length;
            if (bass_channel_info == null)
                return null;

            UCSDataModel ucsStruct = null;
            // UCS lookup key: the file name up to the first '_', cut again at the first '-'.
            // Example: "ABC-2_Rain" gives "ABC". Names starting with '_' or without '_' get no
            // lookup, and an unknown key leaves ucsStruct null.
            string name = Path.GetFileNameWithoutExtension(fileName);
            int head = name.IndexOf('_');
            if (head > 0)
            {
                string cat = name.Substring(0, head);
                int dash = cat.IndexOf("-");
                if (dash > 0)
                {
                    cat = cat.Substring(0, dash);
                }
                UCSTreeViewModel.Instance.UCSCatIdDic.TryGetValue(cat, out ucsStruct);
            }

            // The file's directory; it feeds category and directory, the display path and the SMB
            // host replacement below.
            string strFoldePath = Path.GetDirectoryName(fileName);
            // category and directory take the last part of the folder path.
            var token = strFoldePath.Split(Path.DirectorySeparatorChar);
            DateTime datetime = File.GetLastWriteTime(fileName);

            // Builds the pc_path form: backslashes become slashes, "//" becomes "/Volumes/", and
            // "/Volumes/" is prefixed when missing. Example: \\server\share\a.wav gives
            // /Volumes/server/share/a.wav.
            string networkPath = Helper.Utils.GetNetworkPath(fileName);
            string pc_path = networkPath.Replace("\\", "/");
            pc_path = pc_path.Replace("//", "/Volumes/");

            if (!pc_path.StartsWith("/Volumes/"))
            {
                pc_path = "/Volumes/" + pc_path;
            }

            string rootFolder = Directory.GetDirectoryRoot(fileName);

            string display_path = strFoldePath;

            // Windows UNC path: pc_path is rebuilt from the file name so that the share name
            // replaces the server and share pair. Example: \\server\share\a\b.wav gives
            // /Volumes/share/a/b.wav.
            if (!Helper.Utils.IsMacOS() && rootFolder.StartsWith(@"\\"))   //Windows network share
            {
                rootFolder = Directory.GetDirectoryRoot(rootFolder);
                // Strips the leading \\ of the UNC root, turning \\server\share into server\share;
                // server then takes the part after the last backslash, here share.
                rootFolder = rootFolder.Substring(2);   //Removing two "\\"

                string server = rootFolder.Substring(rootFolder.LastIndexOf(@"\") + 1);
                pc_path = fileName;
                pc_path = pc_path.Replace(rootFolder, server);
                pc_path = pc_path.Replace(@"\\", @"\").Replace(@"\", @"/");
                pc_path = "/Volumes" + pc_path;
            }
            else
            {
                // In all other cases the root loses its backslashes (D:\ becomes D:) and replaces
                // /Volumes in pc_path. Example, if the network path stays D:\Sfx\a.wav:
                // /Volumes/D:/Sfx/a.wav becomes <PC D:>/D:/Sfx/a.wav. On macOS the root is / and
                // pc_path is not the value stored.
                rootFolder = rootFolder.Replace(@"\", "");
                pc_path = pc_path.Replace("/Volumes", "<PC " + rootFolder + ">");

                // Paths containing the folder name tested here keep their plain form. Others get a
                // <Mac Volume> marker: /Users/x becomes <Mac Volume>/Users/x and /Volumes/Disk
                // becomes <Mac Volume>/Disk, before the slashes turn into backslashes.
                if (!display_path.Contains("6TB_CPM"))
                {
                    if (display_path.StartsWith("/Users"))
                        display_path = "<Mac Volume>" + display_path;

                    else if (display_path.StartsWith("/Volumes"))
                        display_path = display_path.Replace("/Volumes", "<Mac Volume>");
                }

                display_path = display_path.Replace("/", @"\");

                // A file under a cached SMB mount gets a UNC-style display path. This uses the
                // static cache, which is empty until a forced GetSMBFolders call, and runs mount
                // again for each such file.
                if (GetSMBFolders(false).Where(x => fileName.StartsWith(x)).FirstOrDefault() != null )
                {
                    string matchedKey = FindNasServerForPath(Path.GetDirectoryName(fileName));
                    if (matchedKey != null)
                    {
                        // Example with host nas: /Volumes/share/Sfx becomes \\nas\share\Sfx;
                        // without a host, the next branch gives \\share\Sfx.
                        display_path = @"\\" + strFoldePath.Replace("/Volumes", matchedKey).Replace("/", @"\");
                    }
                    else
                    {
                        display_path = @"\\" + strFoldePath.Replace("/Volumes/", "").Replace("/", @"\");
                    }
                }
            }
            // The type name comes from BASS and is then overridden by parser flags in the order
            // WMA, AAC, FLAC, so the last flag that is set wins.
            string channel_type = GetTypeStringWithChannelType((int)bass_channel_info.ctype);
            channel_type = parms.isWMA ? "WMA" : channel_type;
            channel_type = parms.isMP4 ? "AAC" : channel_type;
            channel_type = parms.isFLAC ? "FLAC" : channel_type;

            // Get comments at import so table view can show them without on-demand reads.
            string fileComments = Permission.Permission.GetCommentsFromFile(fileName);

            string markers = "";
            List<MarkerClass.MarkerStruct> marker_list = MarkerClass.LoadMarkerInfo(fileName);
            if (marker_list != null)
            {
                markers = String.Join(", ", marker_list.Select(x => x.Text).ToArray());
            }

            // The values set here are defaults; ApplyMetadata may overwrite description, category,
            // rating, sync_point and other fields from tags. rating starts at 3, and id is null.
            Sound svm = new Sound
            {
                id = null,
                folder = Helper.Utils.IsMacOS() ? display_path : strFoldePath,
                group = "",
                comments = fileComments,
                filename = Path.GetFileName(fileName),
                description = Path.GetFileNameWithoutExtension(fileName),
                sample_rate = (long)bass_channel_info.freq,
                path = Helper.Utils.IsMacOS() ? fileName : pc_path,
                length = parms.length,
                bit_depth = bass_channel_info.origres,
                channels = bass_channel_info.chans,
                date_added = DateTime.Now.ToShortDateString(),
                is_edited = 0,
                type = channel_type,
                original_date = datetime.ToShortDateString(),
                sync_point = 0,
                rating = 3,
                markers = markers,
                category = token.Length == 0 ? "" : token[token.Length - 1],
                directory = token.Length == 0 ? "" : token[token.Length - 1],
                is_split = 0
            };
            // ApplyMetadata works on this same object and returns it.
            return ApplyMetadata(svm, fileExt, tags, ucsStruct, parms);

        }

        /// <summary>
        /// Imports one file for DoWork. It returns false for a blacklisted file, a file that cannot
        /// be opened with no sharing, a failed parse or an unsupported extension, and when
        /// AddFileToDB returns 0. Unlike ScanAudioFile it blacklists nothing itself; DoWork does
        /// that on false.
        /// </summary>
        private bool ImportSoundFile(string fileName,
                                    StringCollection strErrors, bool isIgnoreInjectorPlaybackRegions,
                                    List<string> importFolders = null)
        {
            if (BlackListManager.IsFileBlacklisted(fileName, importFolders))
                return false;
            // Test if file is accessible before processing
            try
            {
                // Same access test as in ScanAudioFile, but a locked file only returns false here.
                using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    // File access test - if this fails, the file is locked or inaccessible
                }
            }
            catch (Exception)
            {
                return false;
            }

            string fileExt = Path.GetExtension(fileName);

            int retVal = 0;
            ImportingParameter parms = new ImportingParameter();
            // The region flag comes from the import settings and decides whether ApplyMetadata
            // reads AXML regions.
            parms.IgnoreInjectorPlaybackRegions = isIgnoreInjectorPlaybackRegions;

            using (Chunks.ChunkParser parser = new Chunks.ChunkParser())
            {
                if (fileExt.ToLower().CompareTo(".wav") == 0 || fileExt.ToLower().CompareTo(".bwf") == 0)
                {
                    retVal = parser.ParseWaveTags(fileName, parms, strErrors);
                    // Same AIFF retry as in ScanAudioFile.
                    if (retVal == -1)
                        retVal = parser.ParseAifTags(fileName, parms, strErrors);
                }
                else if (fileExt.ToLower().CompareTo(".mp3") == 0)
                {
                    retVal = parser.ParseMp3Tags(fileName, parms, strErrors);
                }
                else if (fileExt.ToLower().CompareTo(".ogg") == 0)
                {
                    retVal = parser.ParseOggTags(fileName, parms, strErrors);
                }
                else if (fileExt.ToLower().CompareTo(".aif") == 0)
                {
                    retVal = parser.ParseAifTags(fileName, parms, strErrors);
                }
                else if (fileExt.ToLower().CompareTo(".aiff") == 0)
                {
                    retVal = parser.ParseAifTags(fileName, parms, strErrors);
                }
                else if (fileExt.ToLower().CompareTo(".wma") == 0)
                {
                    retVal = parser.ParseWmaTags(fileName, parms, strErrors);
                }
                else if (fileExt.ToLower().CompareTo(".wmv") == 0)
                {
                    retVal = parser.ParseWmaTags(fileName, parms, strErrors);
                }
                else if (fileExt.ToLower().CompareTo(".m4a") == 0)
                {
                    retVal = parser.ParseMP4Tags(fileName, parms, strErrors);
                }
                else if (fileExt.ToLower().CompareTo(".mp4") == 0)
                {
                    retVal = parser.ParseMP4Tags(fileName, parms, strErrors);
                }
                else if (fileExt.ToLower().CompareTo(".aac") == 0)
                {
                    retVal = parser.ParseMP4Tags(fileName, parms, strErrors);
                }
                else if (fileExt.ToLower().CompareTo(".flac") == 0)
                {
                    retVal = parser.ParseFLACTags(fileName, parms, strErrors);
                }
                else if (fileExt.ToLower().CompareTo(".caf") == 0)
                {
                    // .caf skips tag parsing and goes straight to AddFileToDB.
                    retVal = 1;
                }
                else
                {
                    // Only an error line is added; retVal stays 0, so the method returns false.
                    strErrors.Add(fileName + " unsupported file extension");
                }

                if (retVal == 0)
                {
                    return false;
                }

                // The tags are passed while the parser is still alive; AddFileToDB's return value
                // replaces the parse result.
                retVal = AddFileToDB(fileName, parser.tags, parms, strErrors);
            }

            if (retVal == 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds a Sound for one file from the prescan caches and the tags, keeps it in
        /// _filesSVMDic, applies metadata and adds it through the provider, returning AddSound's
        /// result. Returns 0 without a record when the prescan stored no channel info, and 0 when
        /// no provider is available, in which case the record stays in _filesSVMDic. The path
        /// handling matches CreateSound, except that SMB hosts come from SMBFolder2Hostnames
        /// instead of running mount.
        /// </summary>
        private int AddFileToDB(string fileName,
                                IList<Chunks.Tag> tags, ImportingParameter parms,
                                StringCollection strErrors, string group = "")
        {
            BASS_CHANNELINFO bass_channel_info = null;
            // Both lookups rely on the prescan; a file missing from _fileLengthDic keeps the
            // length parms already holds.
            if (_fileChannelInfos.ContainsKey(fileName))
                bass_channel_info = _fileChannelInfos[fileName];

            if (_fileLengthDic.ContainsKey(fileName))
                parms.length = _fileLengthDic[fileName];

            if (bass_channel_info == null)
            {
                return 0;
            }

            Services.UCSDataModel ucsStruct = null;
            string name = Path.GetFileNameWithoutExtension(fileName);
            // Same UCS key as in CreateSound: the text before the first '_', cut at the first '-'.
            int head = name.IndexOf('_');
            if (head > 0)
            {
                string cat = name.Substring(0, head);
                int dash = cat.IndexOf("-");
                if (dash > 0)
                {
                    cat = cat.Substring(0, dash);
                }
                UCSTreeViewModel.Instance.UCSCatIdDic.TryGetValue(cat, out ucsStruct);
            }

            string fileExt = Path.GetExtension(fileName);
            string strFoldePath = Path.GetDirectoryName(fileName);
            var token = strFoldePath.Split(Path.DirectorySeparatorChar);
            DateTime datetime = File.GetLastWriteTime(fileName);

            string networkPath = Helper.Utils.GetNetworkPath(fileName);
            string pc_path = networkPath.Replace("\\", "/");
            pc_path = pc_path.Replace("//", "/Volumes/");

            if (!pc_path.StartsWith("/Volumes/"))
            {
                pc_path = "/Volumes/" + pc_path;
            }

            string rootFolder = Directory.GetDirectoryRoot(fileName);

            string display_path = strFoldePath;

            // Same Windows-share and other-path branches as in CreateSound; the examples given
            // there apply here.
            if (!Helper.Utils.IsMacOS() && rootFolder.StartsWith(@"\\")) //Windows network share
            {
                rootFolder = Directory.GetDirectoryRoot(rootFolder);
                rootFolder = rootFolder.Substring(2);   //Removing two "\\"

                string server = rootFolder.Substring(rootFolder.LastIndexOf(@"\") + 1);
                pc_path = fileName;
                pc_path = pc_path.Replace(rootFolder, server);
                pc_path = pc_path.Replace(@"\\", @"\").Replace(@"\", @"/");
                pc_path = "/Volumes" + pc_path;
            }
            else
            {
                rootFolder = rootFolder.Replace(@"\", "");
                pc_path = pc_path.Replace("/Volumes", "<PC " + rootFolder + ">");

                if (!display_path.Contains("6TB_CPM"))
                {
                    if (display_path.StartsWith("/Users"))
                        display_path = "<Mac Volume>" + display_path;

                    else if (display_path.StartsWith("/Volumes"))
                        display_path = display_path.Replace("/Volumes", "<Mac Volume>");
                }

                display_path = display_path.Replace("/", @"\");

                bool isFound = false;
                // The SMB test uses this run's mount list from DoWork rather than the static
                // cache.
                foreach (var smb in SMBFolders)
                {
                    if (fileName.StartsWith(smb))
                    {
                        isFound = true;
                        break;
                    }
                }
                if (isFound)
                {
                    // Takes the first import item contained in the folder path; when its host is
                    // not null, the host replaces /Volumes. Example: with item /Volumes/share
                    // mapped to nas, the folder /Volumes/share/Sfx shows as \\nas\share\Sfx.
                    var matchedKey = SMBFolder2Hostnames.Keys.FirstOrDefault(x => strFoldePath.Contains(x));
                    if (matchedKey != null && SMBFolder2Hostnames[matchedKey] != null)
                    {
                        display_path = @"\\" + strFoldePath.Replace("/Volumes", SMBFolder2Hostnames[matchedKey]).Replace("/", @"\");
                    }
                    else
                    {
                        display_path = @"\\" + strFoldePath.Replace("/Volumes/", "").Replace("/", @"\");
                    }
                }
            }

            string channel_type = GetTypeStringWithChannelType((int)bass_channel_info.ctype);
            channel_type = parms.isWMA ? "WMA" : channel_type;
            channel_type = parms.isMP4 ? "AAC" : channel_type;
            channel_type = parms.isFLAC ? "FLAC" : channel_type;
            // is_split is -1 unless the prescan listed the file as split.
            long split_info = -1;
            if (_splitFiles.Contains(fileName))
                split_info = -3;   //File is split, need to fill the channel tag

            // Get comments at import so table view can show them without on-demand reads.
            string fileComments = Permission.Permission.GetCommentsFromFile(fileName);

            string markers = "";
            List<MarkerClass.MarkerStruct> marker_list = MarkerClass.LoadMarkerInfo(fileName);
            if (marker_list != null)
            {
                markers = string.Join(", ", marker_list.Select(x => x.Text).ToArray());
            }

            Sound svm = new Sound
            {
                id = null,
                folder = Helper.Utils.IsMacOS() ? display_path : strFoldePath,
                group = group,
                comments = fileComments,
                filename = Path.GetFileName(fileName),
                description = Path.GetFileNameWithoutExtension(fileName),
                sample_rate = (long)bass_channel_info.freq,
                path = Helper.Utils.IsMacOS() ? fileName : pc_path,
                length = parms.length,
                bit_depth = bass_channel_info.origres,
                channels = bass_channel_info.chans,
                date_added = DateTime.Now.ToShortDateString(),
                is_edited = 0,
                type = channel_type,
                original_date = datetime.ToShortDateString(),
                sync_point = 0,
                rating = 3,
                markers = markers,
                category = token.Length == 0 ? "" : token[token.Length - 1],
                directory = token.Length == 0 ? "" : token[token.Length - 1],
                is_split = split_info
            };

            // Keep the record for linking it to the import afterwards
            _filesSVMDic.Add(fileName, svm);

            // ApplyMetadata changes and returns the same object, so the record already kept in
            // _filesSVMDic carries the metadata too.
            svm = ApplyMetadata(svm, fileExt, tags, ucsStruct, parms);

            IDBProvider provider = ((App)Avalonia.Application.Current).GetDBProvider();
            if (provider == null)
                return 0;

            // Blocks on the provider task. Its integer becomes this method's result, and
            // ImportSoundFile treats 0 as failure.
            return provider.AddSound(svm).Result;
        }

        /// <summary>
        /// Layers tag values over the record by file type, following the metadata import options.
        /// The calls run in a fixed order and later ones overwrite earlier ones, so the order
        /// decides which source wins. Defaults are then filled: sync_point 0 and rating 3 when
        /// empty, and a description from the file name when it is empty or literally "description".
        /// </summary>
        private static Sound ApplyMetadata(Sound svm, string fileExt, IList<Chunks.Tag> tags,
                                            Services.UCSDataModel ucsStruct, ImportingParameter parms)
        {
            // Options are read once per record, so a change in the options affects only files
            // processed after it.
            MetadataUCSOption _metadata = elvezoOptions.Instance.MetadataUCSOption;

            // WAV/BWF order: ID3, BEXT, NMIX, SNDM, UCS (unless IsUCSHigh), LIST, iXML, then UCS
            // (when IsUCSHigh). With IsUCSHigh the UCS category beats LIST and iXML; without it,
            // LIST and iXML can overwrite it.
            if (fileExt.ToLower().CompareTo(".wav") == 0 || fileExt.ToLower().CompareTo(".bwf") == 0)
            {
                // With ID3 import off, track_title is cleared instead, so a WAV keeps no title
                // unless LIST or iXML supplies one.
                if (_metadata.IsID3Import)
                    svm = AddFileId3Parameters(svm, tags);
                else
                    svm.track_title = "";

                if (_metadata.IsBextImport)
                    svm = AddFileBextParameters(svm, tags, "WAV");

                if (_metadata.IsNMIXImport)
                    svm = AddFileNmixParameters(svm, tags);

                if (_metadata.IsSNDMImport)
                    svm = AddFileSndmParameters(svm, tags);

                if (!_metadata.IsUCSHigh)
                    svm = AddFileCatIDParameters(svm, ucsStruct);

                if (_metadata.IsLISTImport)
                    svm = AddFileLISTParameters(svm, tags);

                if (_metadata.IsiXMLImport)
                    svm = AddFileIxmlParameters(svm, tags);

                if (_metadata.IsUCSHigh)
                    svm = AddFileCatIDParameters(svm, ucsStruct);

                // Injector regions count only when AXML indexes exist and the import does not
                // ignore them.
                if (parms.countAxmlIndexes > 0 && parms.IgnoreInjectorPlaybackRegions == false)
                {
                    // Single region: Description, Start and Time are read from WAV.AXML; bad or
                    // negative times become 0, and the region is clamped to the end of the file.
                    if (parms.countAxmlIndexes == 1)
                    {
                        double multi_start = 0;
                        double multi_length = 0;
                        for (int i = 0; i < tags.Count; i++)
                        {
                            var tag = tags[i];

                            if (tag.Chunk.CompareTo("WAV.AXML") == 0)
                            {
                                if (tag.Name.CompareTo("Description") == 0)
                                {
                                    // Empty values and the two placeholder values in the condition
                                    // do not replace the description.
                                    if ((tag.Value.Length > 0) && (tag.Value != "Description") && (tag.Value != "Nuendo"))
                                        svm.description = tag.Value;
                                }
                                else if (tag.Name.CompareTo("Start") == 0)
                                {
                                    multi_start = TimeString(tag.Value);
                                    if (multi_start < 0)
                                    {
                                        multi_start = 0;
                                    }
                                }
                                else if (tag.Name.CompareTo("Time") == 0)
                                {
                                    multi_length = TimeString(tag.Value);
                                    if (multi_length < 0)
                                    {
                                        multi_length = 0;
                                    }
                                    // Example: a 10 s file with Start 4 and Time 8 gives a region
                                    // length of 6.
                                    if (multi_start + multi_length > parms.length)
                                    {
                                        multi_length = parms.length - multi_start;
                                    }
                                }
                            }
                        }

                        // Neither Start nor Time found means the region covers the whole file.
                        if (multi_start == 0 && multi_length == 0)
                            multi_length = parms.length;

                        // Example: for a 12.3456 s file, a region starting at 0 and lasting 12.34
                        // s is within 0.05 s of the file length, so this branch stores 12.35.
                        if (multi_start == 0 && Math.Abs(multi_length - parms.length) <= 0.05f)
                        {
                            svm.length = Math.Round(parms.length, 2);
                        }
                        else
                        {
                            multi_start = 0;
                            multi_length = parms.length;
                            svm.length = Math.Round(multi_length, 2);
                        }
                    }
                    else
                    {
                        // Several regions: descriptions are taken without the placeholder filter,
                        // a missing Start falls back to the running total, and each Time tag sets
                        // the stored length to the whole file length, rounded to two places.
                        double multi_start = 0;
                        double multi_length = 0;
                        double multi_last_length = 0;
                        int nAxml = 1;

                        for (int i = 0; i < tags.Count; i++)
                        {
                            var tag = tags[i];

                            if (tag.Chunk.CompareTo("WAV.AXML") == 0)
                            {
                                if (tag.Name.CompareTo("Description") == 0)
                                {
                                    if (tag.Value.Length > 0)
                                        svm.description = tag.Value;
                                }
                                else if (tag.Name.CompareTo("Start") == 0)
                                {
                                    multi_start = TimeString(tag.Value);
                                    if (multi_start < 0)
                                    {
                                        //No Start property
                                        if (i > 0)
                                        {
                                            multi_start = multi_last_length;
                                        }
                                        else
                                        {
                                            multi_start = 0;
                                        }
                                    }
                                }
                                else if (tag.Name.CompareTo("Time") == 0)
                                {
                                    multi_length = TimeString(tag.Value);
                                    if (multi_length < 0)
                                    {
                                        multi_length = 0;
                                    }
                                    if (multi_start + multi_length > parms.length)
                                    {
                                        multi_length = parms.length - multi_start;
                                    }

                                    nAxml++;
                                    multi_start = 0; //Ignore Start 
                                    multi_length = parms.length;
                                    svm.length = Math.Round(multi_length, 2);

                                    if (Convert.ToString(svm.sync_point).Trim() == "")
                                        svm.sync_point = 0;
                                    if (Convert.ToString(svm.rating).Trim() == "")
                                        svm.rating = 3;

                                    multi_last_length += multi_length;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Convert.ToString of a null value gives an empty string, so an unset
                    // sync_point becomes 0 and an unset rating becomes 3.
                    if (Convert.ToString(svm.sync_point).Trim() == "")
                        svm.sync_point = 0;
                    if (Convert.ToString(svm.rating).Trim() == "")
                        svm.rating = 3;
                }
            }
            else
            {
                // Each other type has one parser of its own; UCS values are applied only with
                // IsUCSHigh, after the tags.
                if (fileExt.ToLower().CompareTo(".mp3") == 0)
                {
                    // ID3v1 runs first and ID3v2 second, so v2 values win where both exist.
                    svm = AddFileMP3ID3v1Parameters(svm, tags);
                    svm = AddFileMP3ID3v2Parameters(svm, tags);

                    if (_metadata.IsUCSHigh)
                        svm = AddFileCatIDParameters(svm, ucsStruct);
                }
                else if (fileExt.ToLower().CompareTo(".ogg") == 0)
                {
                    svm = AddFileOggParameters(svm, tags);

                    if (_metadata.IsUCSHigh)
                        svm = AddFileCatIDParameters(svm, ucsStruct);
                }
                else if (fileExt.ToLower().CompareTo(".aif") == 0 || fileExt.ToLower().CompareTo(".aiff") == 0)
                {
                    // AIFF follows the WAV order with NMIX and LIST left out, and with the AIF
                    // chunk tags placed after BEXT.
                    if (_metadata.IsID3Import)
                        svm = AddFileId3Parameters(svm, tags);
                    else
                        svm.track_title = "";

                    if (_metadata.IsBextImport)
                        svm = AddFileBextParameters(svm, tags, "AIF");

                    // Apply AIF chunks only when at least one relevant AIF tag exists.
                    if (parms.isAnno || parms.isAppl || parms.isAuth || parms.isName)
                        svm = AddFileAifParameters(svm, tags);

                    if (_metadata.IsSNDMImport)
                        svm = AddFileSndmParameters(svm, tags);

                    if (!_metadata.IsUCSHigh)
                        svm = AddFileCatIDParameters(svm, ucsStruct);

                    if (_metadata.IsiXMLImport)
                        svm = AddFileIxmlParameters(svm, tags);

                    if (_metadata.IsUCSHigh)
                        svm = AddFileCatIDParameters(svm, ucsStruct);

                    // Region handling matches the WAV branch but reads AIF.AXML tags, and it also
                    // fills the defaults inside the single-region branch.
                    if (parms.countAxmlIndexes > 0 && parms.IgnoreInjectorPlaybackRegions == false)
                    {
                        if (parms.countAxmlIndexes == 1)
                        {
                            double multi_start = 0;
                            double multi_length = 0;
                            for (int i = 0; i < tags.Count; i++)
                            {
                                var tag = tags[i];

                                if (tag.Chunk.CompareTo("AIF.AXML") == 0)
                                {
                                    if (tag.Name.CompareTo("Description") == 0)
                                    {
                                        if ((tag.Value.Length > 0) && (tag.Value != "Description") && (tag.Value != "Nuendo"))
                                            svm.description = tag.Value;
                                    }
                                    else if (tag.Name.CompareTo("Start") == 0)
                                    {
                                        multi_start = TimeString(tag.Value);
                                        if (multi_start < 0)
                                        {
                                            multi_start = 0;
                                        }
                                    }
                                    else if (tag.Name.CompareTo("Time") == 0)
                                    {
                                        multi_length = TimeString(tag.Value);
                                        if (multi_length < 0)
                                        {
                                            multi_length = 0;
                                        }
                                        if (multi_start + multi_length > parms.length)
                                        {
                                            multi_length = parms.length - multi_start;
                                        }
                                    }
                                }
                            }

                            if (multi_start == 0 && multi_length == 0)
                                multi_length = parms.length;

                            if (multi_start == 0 && Math.Abs(multi_length - parms.length) <= 0.05f)
                            {
                                svm.length = Math.Round(parms.length, 2);
                            }
                            else
                            {
                                multi_start = 0;
                                multi_length = parms.length;
                                svm.length = Math.Round(multi_length, 2);
                            }

                            if (Convert.ToString(svm.sync_point).Trim() == "")
                                svm.sync_point = 0;
                            if (Convert.ToString(svm.rating).Trim() == "")
                                svm.rating = 3;
                        }
                        else
                        {
                            double multi_start = 0;
                            double multi_length = 0;
                            double multi_last_length = 0;
                            int nAxml = 1;

                            for (int i = 0; i < tags.Count; i++)
                            {
                                var tag = tags[i];

                                if (tag.Chunk.CompareTo("AIF.AXML") == 0)
                                {
                                    if (tag.Name.CompareTo("Description") == 0)
                                    {
                                        if (tag.Value.Length > 0)
                                            svm.description = tag.Value;
                                    }
                                    else if (tag.Name.CompareTo("Start") == 0)
                                    {
                                        multi_start = TimeString(tag.Value);
                                        if (multi_start < 0)
                                        {
                                            //No Start property
                                            if (i > 0)
                                            {
                                                multi_start = multi_last_length;
                                            }
                                            else
                                            {
                                                multi_start = 0;
                                            }
                                        }
                                    }
                                    else if (tag.Name.CompareTo("Time") == 0)
                                    {
                                        multi_length = TimeString(tag.Value);
                                        if (multi_length < 0)
                                        {
                                            multi_length = 0;
                                        }
                                        if (multi_start + multi_length > parms.length)
                                        {
                                            multi_length = parms.length - multi_start;
                                        }

                                        nAxml++;
                                        multi_start = 0; //Ignore Start 
                                        multi_length = parms.length;
                                        svm.length = Math.Round(multi_length, 2);

                                        if (Convert.ToString(svm.sync_point).Trim() == "")
                                            svm.sync_point = 0;
                                        if (Convert.ToString(svm.rating).Trim() == "")
                                            svm.rating = 3;

                                        multi_last_length += multi_length;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        if (Convert.ToString(svm.sync_point).Trim() == "")
                            svm.sync_point = 0;
                        if (Convert.ToString(svm.rating).Trim() == "")
                            svm.rating = 3;
                    }
                }
                else if (fileExt.ToLower().CompareTo(".wma") == 0 || fileExt.ToLower().CompareTo(".wmv") == 0)
                {
                    // .wma and .wmv share the WMA tag mapping.
                    svm = AddFileWmaParameters(svm, tags);

                    if (_metadata.IsUCSHigh)
                        svm = AddFileCatIDParameters(svm, ucsStruct);
                }
                else if (fileExt.ToLower().CompareTo(".m4a") == 0 || fileExt.ToLower().CompareTo(".mp4") == 0 || fileExt.ToLower().CompareTo(".aac") == 0)
                {
                    // .m4a, .mp4 and .aac share the MP4 tag mapping.
                    svm = AddFileMP4Parameters(svm, tags);

                    if (_metadata.IsUCSHigh)
                        svm = AddFileCatIDParameters(svm, ucsStruct);
                }
                else if (fileExt.ToLower().CompareTo(".flac") == 0)
                {
                    svm = AddFileFLACParameters(svm, tags);
                    if (_metadata.IsUCSHigh)
                        svm = AddFileCatIDParameters(svm, ucsStruct);
                }

                // The description is trimmed for every type except WAV/BWF, AIFF included, since
                // AIFF is handled in this else branch.
                svm.description = svm.description?.Trim();
                if (Convert.ToString(svm.sync_point).Trim() == "")
                    svm.sync_point = 0;
                if (Convert.ToString(svm.rating).Trim() == "")
                    svm.rating = 3;
            }

            // Final fallback for every type: a null, empty or "description" value (in any case)
            // becomes the file name without its extension, so Rain_01.wav gives Rain_01.
            if (svm.description == null || svm.description == "" || svm.description.ToLower() == "description")
            {
                svm.description = Path.GetFileNameWithoutExtension(svm.filename);
            }
            return svm;
        }
        /// <summary>
        /// Turns a folder into the form stored in an Import's FolderPath. The folder stays
        /// unchanged on macOS, for a new import that uses drive letters, and for an existing import
        /// that does not use drive ids; otherwise the drive root is replaced by the volume serial
        /// number. Example: D:\Sfx becomes "&lt;-" + serial + "&gt;::\Sfx".
        /// </summary>
        public string EncodePath(string strFolderPath)
        {
            if ((_importOption.IsNewImport && _ImportResult.IsUseDriveLetter) || Helper.Utils.IsMacOS()) return strFolderPath;
            // Reads ImportItem, so an existing import needs a chosen item here.
            if (_importOption.IsExistingImport && !_importOption.ImportItem.IsUseDriveID) return strFolderPath;

            var drive = Path.GetPathRoot(strFolderPath);
            var str_id = Helper.Utils.GetVolumeSerialNumber(drive);
            // The root's length is cut off, so the text after "::\" holds no drive part.
            return "<-" + str_id + ">::\\" + strFolderPath.Substring(drive.Length);
        }

        /// <summary>
        /// Maps FLAC tags onto the record. Contact and Comment overwrite only when non-empty; the
        /// other tags take any value. A Track that does not parse as an integer sets cue_number to
        /// 0.
        /// </summary>
        private static Sound AddFileFLACParameters(Sound svm, IList<Chunks.Tag> tags)
        {
            for (int i = 0; i < tags.Count; i++)
            {
                var tag = tags[i];

                if (tag.Chunk.CompareTo("FLAC") == 0)
                {
                    if (tag.Name.CompareTo("Album") == 0)
                    {
                        svm.cd_title = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Artist") == 0)
                    {
                        svm.artist = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Description") == 0)
                    {
                        svm.description = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Date") == 0)
                    {
                        svm.original_date = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Contact") == 0)
                    {
                        if (tag.Value.Length > 0)
                            svm.originator = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Comment") == 0)
                    {
                        if (tag.Value.Length > 0)
                            svm.comments = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Location") == 0)
                    {
                        svm.location = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Publisher") == 0)
                    {
                        svm.publisher = tag.Value;
                    }
                    // Title starts a second if-chain, so it is tested even after a match in the
                    // chain above.
                    if (tag.Name.CompareTo("Title") == 0)
                    {
                        svm.track_title = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Composer") == 0)
                    {
                        svm.composer = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Genre") == 0)
                    {
                        svm.genre = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Version") == 0)
                    {
                        svm.episode = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Copyright") == 0)
                    {
                        svm.copyright = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Organization") == 0)
                    {
                        svm.manufacturer = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Notes") == 0)
                    {
                        svm.notes = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Isrc") == 0)
                    {
                        svm.unique_id = tag.Value;
                    }
                    else if (tag.Name.CompareTo("License") == 0)
                    {
                        // Notes and License both write notes, so the later of the two in the tag
                        // list wins.
                        svm.notes = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Track") == 0)
                    {
                        svm.cue_number = Int64.TryParse(tag.Value, out long value) ? value : 0;
                    }
                }
            }

            return svm;
        }

        /// <summary>
        /// Maps MP4 tags. Title fills both track_title and description, Description goes to
        /// comments, and Comment is matched but not stored. A non-numeric Track sets cue_number to
        /// 0.
        /// </summary>
        private static Sound AddFileMP4Parameters(Sound svm, IList<Chunks.Tag> tags)
        {
            for (int i = 0; i < tags.Count; i++)
            {
                var tag = tags[i];

                if (tag.Chunk.CompareTo("MP4") == 0)
                {
                    if (tag.Name.CompareTo("Title") == 0)
                    {
                        svm.track_title = tag.Value;
                        svm.description = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Artist") == 0)
                    {
                        svm.artist = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Album") == 0)
                    {
                        svm.cd_title = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Comment") == 0)
                    {
                    }
                    else if (tag.Name.CompareTo("Track") == 0)
                    {
                        svm.cue_number = Int64.TryParse(tag.Value, out long value) ? value : 0;
                    }
                    else if (tag.Name.CompareTo("Genre") == 0)
                    {
                        svm.genre = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Year") == 0)
                    {
                        svm.original_date = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Description") == 0)
                    {
                        svm.comments = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Publisher") == 0)
                    {
                        svm.publisher = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Composer") == 0)
                    {
                        svm.composer = tag.Value;
                    }
                }
            }
            return svm;
        }

        /// <summary>
        /// Same field mapping as for MP4, read from WMA-chunk tags; it serves .wma and .wmv files.
        /// </summary>
        private static Sound AddFileWmaParameters(Sound svm, IList<Chunks.Tag> tags)
        {
            for (int i = 0; i < tags.Count; i++)
            {
                var tag = tags[i];

                if (tag.Chunk.CompareTo("WMA") == 0)
                {
                    if (tag.Name.CompareTo("Title") == 0)
                    {
                        svm.track_title = tag.Value;
                        svm.description = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Artist") == 0)
                    {
                        svm.artist = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Album") == 0)
                    {
                        svm.cd_title = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Comment") == 0)
                    {
                    }
                    else if (tag.Name.CompareTo("Track") == 0)
                    {
                        svm.cue_number = Int64.TryParse(tag.Value, out long value) ? value : 0;
                    }
                    else if (tag.Name.CompareTo("Genre") == 0)
                    {
                        svm.genre = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Year") == 0)
                    {
                        svm.original_date = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Description") == 0)
                    {
                        svm.comments = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Publisher") == 0)
                    {
                        svm.publisher = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Composer") == 0)
                    {
                        svm.composer = tag.Value;
                    }
                }
            }
            return svm;
        }

        /// <summary>
        /// Maps the AIFF text chunks: NAME goes to description when non-empty, AUTH to artist and
        /// ANNO to comments; APPL is matched but nothing is stored.
        /// </summary>
        private static Sound AddFileAifParameters(Sound svm, IList<Chunks.Tag> tags)
        {
            for (int i = 0; i < tags.Count; i++)
            {
                var tag = tags[i];

                if (tag.Chunk.CompareTo("AIF.NAME") == 0)
                {
                    if (tag.Name.CompareTo("Description") == 0)
                    {
                        if (tag.Value.Length > 0)
                            svm.description = tag.Value;
                    }
                }
                else if (tag.Chunk.CompareTo("AIF.AUTH") == 0)
                {
                    if (tag.Name.CompareTo("Description") == 0)
                    {
                        svm.artist = tag.Value;
                    }
                }
                else if (tag.Chunk.CompareTo("AIF.APPL") == 0)
                {
                    if (tag.Name.CompareTo("Description") == 0)
                    {
                        //Software
                    }
                }
                else if (tag.Chunk.CompareTo("AIF.ANNO") == 0)
                {
                    if (tag.Name.CompareTo("Description") == 0)
                    {
                        svm.comments = tag.Value;
                    }
                }
            }
            return svm;
        }

        /// <summary>
        /// Maps Vorbis comments by their upper-case names: VERSION goes to take, a non-empty
        /// DESCRIPTION to description, and TRACKNUMBER to cue_number, or 0 when it is not numeric.
        /// </summary>
        private static Sound AddFileOggParameters(Sound svm, IList<Chunks.Tag> tags)
        {
            for (int i = 0; i < tags.Count; i++)
            {
                var tag = tags[i];

                if (tag.Chunk.CompareTo("OGG.VORBIS") == 0)
                {
                    if (tag.Name.CompareTo("TITLE") == 0)
                    {
                        svm.track_title = tag.Value;
                    }
                    else if (tag.Name.CompareTo("ARTIST") == 0)
                    {
                        svm.artist = tag.Value;
                    }
                    else if (tag.Name.CompareTo("ALBUM") == 0)
                    {
                        svm.cd_title = tag.Value;
                    }
                    else if (tag.Name.CompareTo("VERSION") == 0)
                    {
                        svm.take = tag.Value;
                    }
                    else if (tag.Name.CompareTo("TRACKNUMBER") == 0)
                    {
                        svm.cue_number = Int64.TryParse(tag.Value, out long value) ? value : 0;
                    }
                    else if (tag.Name.CompareTo("DESCRIPTION") == 0)
                    {
                        if (tag.Value.Length > 0)
                            svm.description = tag.Value;
                    }
                    else if (tag.Name.CompareTo("GENRE") == 0)
                    {
                        svm.genre = tag.Value;
                    }
                    else if (tag.Name.CompareTo("DATE") == 0)
                    {
                        svm.original_date = tag.Value;
                    }
                    else if (tag.Name.CompareTo("LOCATION") == 0)
                    {
                        svm.location = tag.Value;
                    }
                }
            }
            return svm;
        }

        /// <summary>
        /// Applies the UCS entry found from the file name. Category, subcategory and short id are
        /// each replaced only when the entry's value is not empty, and with no entry the record is
        /// unchanged. Example: an entry with an empty SubCategory keeps the record's subcategory.
        /// </summary>
        private static Sound AddFileCatIDParameters(Sound svm, Services.UCSDataModel ucsStruct)
        {
            if (ucsStruct != null)
            {
                string cat = Convert.ToString(svm.category);
                string subcat = Convert.ToString(svm.subcategory);
                string catid = Convert.ToString(svm.short_id);
                if (ucsStruct.Category != "")
                {
                    cat = ucsStruct.Category;
                }
                if (ucsStruct.SubCategory != "")
                {
                    subcat = ucsStruct.SubCategory;
                }
                if (ucsStruct.CatShort != "")
                {
                    catid = ucsStruct.CatShort;
                }

                svm.category = cat;
                svm.subcategory = subcat;
                svm.short_id = catid;
            }
            return svm;
        }

        /// <summary>
        /// Maps MP3 ID3v2 tags. Besides the ID3v1 fields it fills comments from Description,
        /// publisher, composer, bpm, mood and unique_id. Title sets both track_title and
        /// description, and a non-numeric Track or Bpm becomes 0.
        /// </summary>
        private static Sound AddFileMP3ID3v2Parameters(Sound svm, IList<Chunks.Tag> tags)
        {
            for (int i = 0; i < tags.Count; i++)
            {
                var tag = tags[i];

                if (tag.Chunk.CompareTo("MP3.ID3v2") == 0)
                {
                    if (tag.Name.CompareTo("Title") == 0)
                    {
                        svm.track_title = tag.Value;
                        svm.description = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Artist") == 0)
                    {
                        svm.artist = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Album") == 0)
                    {
                        svm.cd_title = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Category") == 0)
                    {
                        svm.category = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Sub_Category") == 0)
                    {
                        svm.subcategory = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Track") == 0)
                    {
                        svm.cue_number = Int64.TryParse(tag.Value, out long value) ? value : 0;
                    }
                    else if (tag.Name.CompareTo("Genre") == 0)
                    {
                        svm.genre = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Year") == 0)
                    {
                        svm.original_date = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Description") == 0)
                    {
                        svm.comments = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Publisher") == 0)
                    {
                        svm.publisher = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Composer") == 0)
                    {
                        svm.composer = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Bpm") == 0)
                    {
                        svm.bpm = Int64.TryParse(tag.Value, out long value) ? value : 0;
                    }
                    else if (tag.Name.CompareTo("Mood") == 0)
                    {
                        svm.mood = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Ufid") == 0)
                    {
                        svm.unique_id = tag.Value;
                    }
                }
            }
            return svm;
        }

        /// <summary>
        /// Maps MP3 ID3v1 tags. It runs before ID3v2, whose values then replace these.
        /// </summary>
        private static Sound AddFileMP3ID3v1Parameters(Sound svm, IList<Chunks.Tag> tags)
        {
            for (int i = 0; i < tags.Count; i++)
            {
                var tag = tags[i];

                if (tag.Chunk.CompareTo("MP3.ID3v1") == 0)
                {
                    if (tag.Name.CompareTo("Title") == 0)
                    {
                        svm.track_title = tag.Value;
                        svm.description = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Artist") == 0)
                    {
                        svm.artist = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Album") == 0)
                    {
                        svm.cd_title = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Category") == 0)
                    {
                        svm.category = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Sub_Category") == 0)
                    {
                        svm.subcategory = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Track") == 0)
                    {
                        svm.cue_number = Int64.TryParse(tag.Value, out long value) ? value : 0;
                    }
                    else if (tag.Name.CompareTo("Genre") == 0)
                    {
                        svm.genre = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Year") == 0)
                    {
                        svm.original_date = tag.Value;
                    }
                }
            }
            return svm;
        }

        /// <summary>
        /// Maps tags from the iXML BWF section of WAV or AIFF onto the record, one tag name per
        /// field. Some fields have two sources, and the later tag in the list wins: cd_title from
        /// MediaAlbum or AudioCDName, track_title from MediaTrackTitle or Name, cue_number from
        /// MediaTrackNumber or ChannelIndex. The two time-reference halves are combined into a
        /// sample count that is stored only when positive.
        /// </summary>
        private static Sound AddFileIxmlParameters(Sound svm, IList<Chunks.Tag> tags)
        {
            string strLight = "";
            uint nTemp = 0;    //temporary number
            long sampleCount = 0;

            for (int i = 0; i < tags.Count; i++)
            {
                var tag = tags[i];

                if (tag.Chunk.CompareTo("WAV.IXML.BWF") == 0 || tag.Chunk.CompareTo("AIF.IXML.BWF") == 0)
                {
                    if (tag.Name.CompareTo("Description") == 0 && tag.Value != "Nuendo" && tag.Value != "Description")
                    {
                        svm.description = tag.Value;
                    }
                    else if (tag.Name.CompareTo("OriginationDate") == 0)
                    {
                        svm.original_date = tag.Value;
                    }
                    else if (tag.Name.CompareTo("OriginationTime") == 0)
                    {
                        svm.origination_time = tag.Value;
                    }
                    else if (tag.Name.CompareTo("TimeReferenceHigh") == 0)
                    {
                        if (uint.TryParse(tag.Value, out nTemp))
                        {
                            // The high half is ORed into bits 32 and up, while the low half
                            // assigns the whole count. Example: Low 5 followed by High 1 gives 1 ×
                            // 2^32 + 5 = 4294967301.
                            sampleCount |= ((long)nTemp << 32);
                        }
                    }
                    else if (tag.Name.CompareTo("TimeReferenceLow") == 0)
                    {
                        if (uint.TryParse(tag.Value, out nTemp))
                        {
                            sampleCount = nTemp;
                        }
                    }
                    else if (tag.Name.CompareTo("Originator") == 0)
                    {
                        svm.originator = tag.Value;
                    }
                    else if (tag.Name.CompareTo("OriginatorReference") == 0)
                    {
                        svm.originator_ref = tag.Value;
                    }
                    else if (tag.Name.CompareTo("CodingHistory") == 0)
                    {
                        svm.coding_history = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Umid") == 0)
                    {
                        svm.unique_id = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Scene") == 0)
                    {
                        svm.scene = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Take") == 0)
                    {
                        svm.take = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Tape") == 0)
                    {
                        svm.tape = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Project") == 0)
                    {
                        svm.project_name = tag.Value;
                    }
                    else if (tag.Name.CompareTo("TimecodeFlag") == 0)
                    {
                        // The flag is kept for a later Speed tag, with "NDF" shortened to "ND".
                        strLight = tag.Value;
                        if (strLight == "NDF")
                            strLight = "ND";
                    }
                    else if (tag.Name.CompareTo("Speed") == 0)
                    {
                        string strspeed = tag.Value;
                        // Fractional rates become decimal text, and the flag read so far is
                        // appended. Example: 30000/1001 after the flag NDF stores "29.97 ND"; with
                        // no flag read yet it stores "29.97 " with a trailing space.
                        if (strspeed == "24000/1001")
                            strspeed = "23.97";
                        else if (strspeed == "24/1")
                            strspeed = "24";
                        else if (strspeed == "25/1")
                            strspeed = "25";
                        else if (strspeed == "30000/1001")
                            strspeed = "29.97";
                        else if (strspeed == "30/1")
                            strspeed = "30";
                        strspeed += " " + strLight;

                        svm.frame_rate = strspeed;
                    }
                    else if (tag.Name.CompareTo("Note") == 0)
                    {
                        svm.notes = tag.Value;
                    }
                    else if (tag.Name.CompareTo("MediaAlbum") == 0)
                    {
                        svm.cd_title = tag.Value;
                    }
                    else if (tag.Name.CompareTo("AudioCDName") == 0)
                    {
                        svm.cd_title = tag.Value;
                    }
                    else if (tag.Name.CompareTo("AudioActor") == 0)
                    {
                        svm.composer = tag.Value;
                    }
                    else if (tag.Name.CompareTo("MediaCategoryPost") == 0)
                    {
                        svm.category = tag.Value;
                    }
                    else if (tag.Name.CompareTo("MusicalCategory") == 0)
                    {
                        svm.subcategory = tag.Value;
                    }
                    else if (tag.Name.CompareTo("MusicalInstrument") == 0)
                    {
                        svm.keywords = tag.Value;
                    }
                    else if (tag.Name.CompareTo("MediaComment") == 0)
                    {
                        svm.comments = tag.Value;
                    }
                    else if (tag.Name.CompareTo("MediaLibraryName") == 0)
                    {
                        svm.library = tag.Value;
                    }
                    else if (tag.Name.CompareTo("MediaRecordingLocation") == 0)
                    {
                        svm.location = tag.Value;
                    }
                    else if (tag.Name.CompareTo("MediaCompany") == 0)
                    {
                        svm.publisher = tag.Value;
                    }
                    else if (tag.Name.CompareTo("MediaTrackTitle") == 0)
                    {
                        svm.track_title = tag.Value;
                    }
                    else if (tag.Name.CompareTo("MediaArtist") == 0)
                    {
                        svm.artist = tag.Value;
                    }
                    else if (tag.Name.CompareTo("AudioSoundEditor") == 0)
                    {
                        svm.designer = tag.Value;
                    }
                    else if (tag.Name.CompareTo("MediaGenre") == 0)
                    {
                        svm.genre = tag.Value;
                    }
                    else if (tag.Name.CompareTo("AudioEpisode") == 0)
                    {
                        svm.episode = tag.Value;
                    }
                    else if (tag.Name.CompareTo("MediaTrackNumber") == 0)
                    {
                        svm.cue_number = Int64.TryParse(tag.Value, out long value) ? value : 0;
                    }
                    else if (tag.Name.CompareTo("MediaRating") == 0)
                    {
                        // A non-numeric MediaRating sets rating to 0, and ApplyMetadata later
                        // resets only empty ratings, not 0.
                        svm.rating = Int64.TryParse(tag.Value, out long value) ? value : 0;
                    }
                    else if (tag.Name.CompareTo("AudioSyncpoint") == 0)
                    {
                        svm.sync_point = Int64.TryParse(tag.Value, out long value) ? value : 0;
                    }
                    else if (tag.Name.CompareTo("SmfCopyRight") == 0)
                    {
                        svm.copyright = tag.Value;
                    }
                    else if (tag.Name.CompareTo("AudioSoundMixer") == 0)
                    {
                        svm.recordist = tag.Value;
                    }
                    else if (tag.Name.CompareTo("MediaLibraryManufacturerName") == 0)
                    {
                        svm.manufacturer = tag.Value;
                    }
                    else if (tag.Name.CompareTo("MediaRecordingMethod") == 0)
                    {
                        svm.microphone = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Name") == 0)
                    {
                        svm.track_title = tag.Value;
                    }

                    else if (tag.Name.CompareTo("ChannelIndex") == 0)
                    {
                        svm.cue_number = Int64.TryParse(tag.Value, out long value) ? value : 0;
                    }

                    else if (tag.Name.CompareTo("MusicalCharacter") == 0)
                    {
                        svm.mood = tag.Value;
                    }

                    else if (tag.Name.CompareTo("MusicalTempo") == 0)
                    {
                        // Parsed with the current culture, unlike the ACID tempo, which is parsed
                        // with the invariant culture.
                        svm.bpm = double.TryParse(tag.Value, out double value) ? value : 0;
                    }
                    else if (tag.Name.CompareTo("MediaTemplateCategory") == 0)
                    {
                        svm.short_id = tag.Value;
                    }
                    else if (tag.Name.CompareTo("MusicalStyle") == 0)
                    {
                        svm.style = tag.Value;
                    }

                }
            }

            // A time reference of 0 leaves timecode as it was, which for WAV may be a value BEXT
            // set earlier.
            if (sampleCount > 0)
                svm.timecode = sampleCount;

            return svm;
        }

        /// <summary>
        /// Maps WAV LIST INFO tags by name, one field per tag; Comments goes to comments and
        /// Sub_Category to subcategory.
        /// </summary>
        private static Sound AddFileLISTParameters(Sound svm, IList<Chunks.Tag> tags)
        {
            for (int i = 0; i < tags.Count; i++)
            {
                var tag = tags[i];

                if (tag.Chunk.CompareTo("WAV.LIST") == 0)
                {
                    if (tag.Name.CompareTo("CD_Title") == 0)
                    {
                        svm.cd_title = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Artist") == 0)
                    {
                        svm.artist = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Original_Date") == 0)
                    {
                        svm.original_date = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Originator") == 0)
                    {
                        svm.originator = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Category") == 0)
                    {
                        svm.category = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Comments") == 0)
                    {
                        svm.comments = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Library") == 0)
                    {
                        svm.library = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Location") == 0)
                    {
                        svm.location = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Track_Title") == 0)
                    {
                        svm.track_title = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Designer") == 0)
                    {
                        svm.designer = tag.Value;
                    }
                    else if (tag.Name.CompareTo("ProjectName") == 0)
                    {
                        svm.project_name = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Publisher") == 0)
                    {
                        svm.publisher = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Genre") == 0)
                    {
                        svm.genre = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Sub_Category") == 0)
                    {
                        svm.subcategory = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Copyright") == 0)
                    {
                        svm.copyright = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Recordist") == 0)
                    {
                        svm.recordist = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Keywords") == 0)
                    {
                        svm.keywords = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Manufacturer") == 0)
                    {
                        svm.manufacturer = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Microphone") == 0)
                    {
                        svm.microphone = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Notes") == 0)
                    {
                        svm.notes = tag.Value;
                    }
                }
            }
            return svm;
        }

        /// <summary>
        /// Maps SNDM tags from WAV or AIFF. CategoryShort is stored as subcategory, and Description
        /// overwrites description without any placeholder check.
        /// </summary>
        private static Sound AddFileSndmParameters(Sound svm, IList<Chunks.Tag> tags)
        {
            for (int i = 0; i < tags.Count; i++)
            {
                var tag = tags[i];

                if (tag.Chunk.CompareTo("WAV.SNDM") == 0 || tag.Chunk.CompareTo("AIF.SNDM") == 0)
                {
                    if (tag.Name.CompareTo("Artist") == 0)
                    {
                        svm.artist = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Category") == 0)
                    {
                        svm.category = tag.Value;
                    }
                    else if (tag.Name.CompareTo("CategoryShort") == 0)
                    {
                        svm.subcategory = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Comment") == 0)
                    {
                        svm.comments = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Composer") == 0)
                    {
                        svm.composer = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Description") == 0)
                    {
                        svm.description = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Designer") == 0)
                    {
                        svm.designer = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Genre") == 0)
                    {
                        svm.genre = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Originator") == 0)
                    {
                        svm.originator = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Library") == 0)
                    {
                        svm.library = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Location") == 0)
                    {
                        svm.location = tag.Value;
                    }
                    else if (tag.Name.CompareTo("ProjectName") == 0)
                    {
                        svm.project_name = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Publisher") == 0)
                    {
                        svm.publisher = tag.Value;
                    }
                    else if (tag.Name.CompareTo("CdTitle") == 0)
                    {
                        svm.cd_title = tag.Value;
                    }
                    else if (tag.Name.CompareTo("CopyRight") == 0)
                    {
                        svm.copyright = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Recordist") == 0)
                    {
                        svm.recordist = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Keywords") == 0)
                    {
                        svm.keywords = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Manufacturer") == 0)
                    {
                        svm.manufacturer = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Microphone") == 0)
                    {
                        svm.microphone = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Notes") == 0)
                    {
                        svm.notes = tag.Value;
                    }
                }
            }
            return svm;
        }

        /// <summary>
        /// Takes only the first NMIX Description, even an empty one, and then stops.
        /// </summary>
        private static Sound AddFileNmixParameters(Sound svm, IList<Chunks.Tag> tags)
        {
            for (int i = 0; i < tags.Count; i++)
            {
                var tag = tags[i];

                if (tag.Chunk.CompareTo("WAV.NMIX") == 0)
                {
                    if (tag.Name.CompareTo("Description") == 0)
                    {
                        svm.description = tag.Value;
                        break;
                    }
                }
            }
            return svm;
        }

        /// <summary>
        /// Maps the BEXT fields for the given format prefix (WAV or AIF), then reads scene, take,
        /// speed, tape, note and project out of the description text. A description with line
        /// breaks is read line by line as name=value; a single line is read as space-separated
        /// words through ExtractSpacedToken. Only values found non-empty overwrite the record.
        /// </summary>
        private static Sound AddFileBextParameters(elvezo.Database.Domain.Entities.Sound svm, IList<Chunks.Tag> tags, string prefix)
        {
            string description = "";
            uint nTemp = 0;    //temporary number
            long sampleCount = 0;

            for (int i = 0; i < tags.Count; i++)
            {
                var tag = tags[i];

                if (tag.Chunk.CompareTo(prefix + ".BEXT") == 0)
                {
                    // The placeholder values in the condition neither replace the description nor
                    // get parsed for keys.
                    if (tag.Name.CompareTo("Description") == 0 && tag.Value != "Description" && tag.Value != "Nuendo")
                    {
                        description = tag.Value;
                        svm.description = description;
                    }
                    else if (tag.Name.CompareTo("OriginationDate") == 0)
                    {
                        svm.original_date = tag.Value;
                    }
                    else if (tag.Name.CompareTo("TimeReferenceHigh") == 0)
                    {
                        if (uint.TryParse(tag.Value, out nTemp))
                        {
                            // Same half-combining as in the iXML mapping: the high half is ORed
                            // into the upper bits and the low half assigns the whole count.
                            sampleCount |= ((long)nTemp << 32);
                        }
                    }
                    else if (tag.Name.CompareTo("TimeReferenceLow") == 0)
                    {
                        if (uint.TryParse(tag.Value, out nTemp))
                        {
                            sampleCount = nTemp;
                        }
                    }
                    else if (tag.Name.CompareTo("Originator") == 0)
                    {
                        svm.originator = tag.Value;
                    }
                    else if (tag.Name.CompareTo("OriginatorReference") == 0)
                    {
                        svm.originator_ref = tag.Value;
                    }
                    else if (tag.Name.CompareTo("CodingHistory") == 0)
                    {
                        svm.coding_history = tag.Value;
                    }
                }
            }

            if (sampleCount > 0)
                svm.timecode = sampleCount;

            // With no usable description, the key parsing is skipped.
            if (description.Length == 0)
                return svm;

            bool isSpaced = true;
            char[] trimChar = { '\n' };    //line
            char[] trimSpace = { ' ' };
            char[] trimEqual = { '=' };
            // isSpaced stays true for text with line breaks and becomes false for a single line.
            string[] lines = description.Split(trimChar);
            // A description of one line is read as space-separated key=value words.
            if (lines.Length == 1)
            {
                lines = description.Split(trimSpace);

                if (lines.Length == 0)
                    return svm;

                isSpaced = false;
            }

            string projectMixer = "",
                strNote = "",
                strTape = "",
                strSpeed = "",
                strTake = "",
                strScene = "";

            if (isSpaced)
            {
                for (int i = 0; i < lines.Length; i++)
                {
                    // A value keeps only the text up to a second '=', so "sNOTE=a=b" gives "a".
                    string[] attribs = lines[i].Split(trimEqual);
                    // A line counts when it contains '=' and has a name of at least four
                    // characters. The name matches either whole or without its first character, so
                    // "sSCENE=12" and "scene=12" both set scene to "12".
                    if (attribs.Length > 1 && attribs[0].Length >= 4)
                    {
                        string strAttrib = attribs[0].Substring(1);
                        if (strAttrib.ToLower().CompareTo("scene") == 0 || attribs[0].ToLower().CompareTo("scene") == 0)
                            strScene = attribs[1].Trim();
                        else if (strAttrib.ToLower().CompareTo("take") == 0 || attribs[0].ToLower().CompareTo("take") == 0)
                            strTake = attribs[1].Trim();
                        else if (strAttrib.ToLower().CompareTo("speed") == 0 || attribs[0].ToLower().CompareTo("speed") == 0)
                            strSpeed = attribs[1].Trim();
                        else if (strAttrib.ToLower().CompareTo("tape") == 0 || attribs[0].ToLower().CompareTo("tape") == 0)
                            strTape = attribs[1].Trim();
                        else if (strAttrib.ToLower().CompareTo("project") == 0 || attribs[0].ToLower().CompareTo("project") == 0)
                            projectMixer = attribs[1].Trim();
                        else if (strAttrib.ToLower().CompareTo("note") == 0 || attribs[0].ToLower().CompareTo("note") == 0)
                            strNote = attribs[1].Trim();
                    }
                }
            }
            else
            {
                // Example: the single line "sSCENE=4 sTAKE=2 A" gives scene "4" and take "2 A".
                strScene = ExtractSpacedToken(lines, "scene");
                strTake = ExtractSpacedToken(lines, "take");
                strSpeed = ExtractSpacedToken(lines, "speed");
                strTape = ExtractSpacedToken(lines, "tape");
                strNote = ExtractSpacedToken(lines, "note");
                projectMixer = ExtractSpacedToken(lines, "project");
            }

            if (strScene.Length > 0)
                svm.scene = strScene;
            if (strTake.Length > 0)
                svm.take = strTake;
            if (strSpeed.Length > 0)
                svm.frame_rate = strSpeed;
            if (strTape.Length > 0)
                svm.tape = strTape;
            if (strNote.Length > 0)
                svm.notes = strNote;
            if (projectMixer.Length > 0)
                svm.project_name = projectMixer;

            return svm;
        }


        /// <summary>
        /// Looks for token among space-separated words. Words with '=' and a name of at least four
        /// characters are keys. The value of the matching key runs on over the later words without
        /// '=' up to the next key. Example: for "take", ["sSCENE=1", "sTAKE=2", "A", "sNOTE=x"]
        /// gives "2 A".
        /// </summary>
        private static string ExtractSpacedToken(string[] tokens, string token)
        {
            bool isFound = false;
            char[] trimEqual = { '=' };
            string retVal = "";
            for (int i = 0; i < tokens.Length; i++)
            {
                string[] attribs = tokens[i].Split(trimEqual);
                // A word without '=' is added to the value once the key is found, and is ignored
                // before that.
                if (attribs.Length == 1) { if (isFound) retVal += " " + tokens[i]; continue; }
                // Words with '=' but a name under four characters are skipped entirely; they
                // neither start nor end a value.
                if (attribs[0].Length >= 4)
                {
                    string strAttrib = attribs[0].Substring(1);
                    if (attribs.Length > 1)
                    {
                        if (isFound == false)
                        {
                            if (strAttrib.ToLower().CompareTo(token) == 0 || attribs[0].ToLower().CompareTo(token) == 0)
                            {
                                isFound = true;
                                retVal = attribs[1];
                            }
                            else
                                continue;
                        }
                        else if (isFound)
                        {
                            // The next key word ends the value.
                            break;
                        }
                    }
                }

            }

            // The trim removes the leading space added before appended words and any spaces around
            // the value.
            return retVal.Trim();
        }

        /// <summary>
        /// Maps ID3v2 tags embedded in WAV or AIFF, with a mapping different from the MP3 one:
        /// Artist goes to library, Comment to description and Description to comments, and both
        /// Category and Genre write category, the later tag winning. In the same pass it reads WAV
        /// ACID tags: tempo into bpm, root note into style and time signature into notes.
        /// </summary>
        private static Sound AddFileId3Parameters(Sound svm, IList<Chunks.Tag> tags)
        {
            for (int i = 0; i < tags.Count; i++)
            {
                var tag = tags[i];

                if (tag.Chunk.CompareTo("WAV.ID3v2") == 0 || tag.Chunk.CompareTo("AIF.ID3v2") == 0)
                {
                    if (tag.Name.CompareTo("Title") == 0)
                    {
                        svm.track_title = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Artist") == 0)
                    {
                        svm.library = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Album") == 0)
                    {
                        svm.cd_title = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Comment") == 0)
                    {
                        svm.description = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Track") == 0)
                    {
                        svm.cue_number = Int64.TryParse(tag.Value, out long value) ? value : 0;
                    }
                    else if (tag.Name.CompareTo("Category") == 0)
                    {
                        svm.category = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Sub_Category") == 0)
                    {
                        svm.subcategory = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Genre") == 0)
                    {
                        svm.category = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Year") == 0)
                    {
                        svm.original_date = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Description") == 0)
                    {
                        svm.comments = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Publisher") == 0)
                    {
                        svm.publisher = tag.Value;
                    }
                    else if (tag.Name.CompareTo("Composer") == 0)
                    {
                        svm.composer = tag.Value;
                    }
                }
                if (tag.Chunk.CompareTo("WAV.ACID") == 0)
                {
                    if (tag.Name.CompareTo("Tempo") == 0)
                    {
                        // Invariant parse, so "120.5" reads as 120.5 in every culture; text that
                        // fails to parse sets bpm to 0.
                        svm.bpm = Double.TryParse(tag.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : 0;
                    }
                    else if (tag.Name.CompareTo("RootNote") == 0)
                    {
                        if (!string.IsNullOrEmpty(tag.Value))
                            svm.style = tag.Value + " - (Acid Root Note)";
                    }
                    else if (tag.Name.CompareTo("TimeSignature") == 0)
                    {
                        if (!string.IsNullOrEmpty(tag.Value))
                            svm.notes = "Time Signature: " + tag.Value;
                    }
                }
            }
            return svm;
        }

        /// <summary>
        /// Turns a BASS channel type into a display name. When the MO3 flag is set, it is masked
        /// off and " (MO3)" is appended to the name of the remaining type. The numeric case labels
        /// are matched as written, and any value not listed gives "Unknown Type".
        /// </summary>
        private static string GetTypeStringWithChannelType(int ctype)
        {
            string str;
            string str2 = "";
            if ((ctype & (int)BASSChannelType.BASS_CTYPE_MUSIC_MO3) != 0)
            {
                ctype &= 1048319;
                str2 = " (MO3)";
            }
            switch (ctype)
            {
                case (int)BASSChannelType.BASS_CTYPE_SAMPLE:
                    str = "Sample";
                    break;
                case (int)BASSChannelType.BASS_CTYPE_RECORD:
                    str = "Recording Channel";
                    break;
                case (int)BASSChannelType.BASS_CTYPE_STREAM:
                    str = "User Stream";
                    break;
                case 65538:
                    str = "OGG";
                    break;
                case 65539:
                    str = "MP1";
                    break;
                case 65540:
                    str = "MP2";
                    break;
                case 65541:
                    str = "MP3";
                    break;
                case 65542:
                    str = "AIFF";
                    break;
                case 65543:
                    str = "CoreAudio";
                    break;
                case (int)BASSChannelType.BASS_CTYPE_STREAM_WAV:
                case (int)BASSChannelType.BASS_CTYPE_STREAM_WAV_PCM:
                case (int)BASSChannelType.BASS_CTYPE_STREAM_WAV_FLOAT:
                    str = "WAVE";
                    break;
                case (int)BASSChannelType.BASS_CTYPE_MUSIC_MOD:
                    str = "MOD";
                    break;
                case (int)BASSChannelType.BASS_CTYPE_MUSIC_MTM:
                    str = "MultiTracker";
                    break;
                case (int)BASSChannelType.BASS_CTYPE_MUSIC_S3M:
                    str = "ScreamTracker 3";
                    break;
                case (int)BASSChannelType.BASS_CTYPE_MUSIC_XM:
                    str = "FastTracker 2";
                    break;
                case (int)BASSChannelType.BASS_CTYPE_MUSIC_IT:
                    str = "Impulse Tracker";
                    break;
                case (int)BASSChannelType.BASS_CTYPE_MUSIC_MO3:
                    str = "Floating-point PCM WAVE";
                    break;
                default:
                    str = "Unknown Type";
                    break;
            }

            return str + str2;
        }

        /// <summary>
        /// Sequential prescan, used when _useParallelProcessing is false. For each file it stores
        /// the BASS length and channel info in the instance caches, and it adds the file to
        /// _splitFiles when DetectSplitFileService reports a split. Progress goes out at most every
        /// 200 ms, on a change of folder, and on the last file.
        /// </summary>
        private void NewDetectSplitFiles(string[] fileNames)
        {
            int nProcFiles = 0;
            foreach (string strFileName in fileNames)
            {
                nProcFiles += 1;

                // Check if directory changed or throttle interval passed
                var currentFolder = Path.GetFileName(Path.GetDirectoryName(strFileName));
                // Example: three files in one folder within 50 ms report on the first file (no
                // update yet, since the time starts at DateTime.MinValue) and on the third (last
                // file) only.
                if (((DateTime.Now - _lastPrescanUpdate).TotalMilliseconds > 200 || currentFolder != _lastPrescanFolder)
                    || nProcFiles == fileNames.Length)
                {
                    _lastPrescanUpdate = DateTime.Now;
                    _lastPrescanFolder = currentFolder;
                    UpdateProgressChanged(0, new UserState
                    {
                        fileName = "Prescan: " + Helper.Utils.TruncateMiddle(currentFolder, 20),
                        proccessed = nProcFiles,
                        total = fileNames.Length
                    });
                }

                string fileExt = Path.GetExtension(strFileName);

                BASS_CHANNELINFO tmpInfo = null;
                int hStream = 0;
                double time = 0;
                try
                {
                    hStream = Bass.BASS_StreamCreateFile(strFileName, 0, 0, BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_STREAM_PRESCAN);
                    if (hStream == 0)
                    {
                        // A file BASS cannot open gets length 0 and null channel info, which makes
                        // AddFileToDB return 0 for it later.
                        _fileLengthDic.Add(strFileName, 0);
                        _fileChannelInfos.Add(strFileName, tmpInfo);
                        continue;
                    }

                    // Length in seconds from the stream's byte length; it is stored before the
                    // channel info is read.
                    time = Bass.BASS_ChannelBytes2Seconds(hStream, Bass.BASS_ChannelGetLength(hStream));
                    _fileLengthDic.Add(strFileName, time);

                    if (fileExt.ToLower().Contains("wma") || fileExt.ToLower().Contains("mp4") || fileExt.ToLower().Contains("flac"))
                    {
                        TAG_INFO tag = BassTags.BASS_TAG_GetFromFile(strFileName);
                        if (tag != null)
                            tmpInfo = tag.channelinfo;
                    }
                    else
                    {
                        tmpInfo = new BASS_CHANNELINFO();
                        if (!Bass.BASS_ChannelGetInfo(hStream, tmpInfo))
                        {
                            // When BASS returns no channel info, the file keeps its length entry
                            // but gets no channel-info entry, so AddFileToDB returns 0 for it.
                            continue;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Helper.Utils.DeepLogWrite($"{strFileName} : {ex.Message}");
                    continue;
                }
                finally
                {
                    if (hStream != 0)
                        Bass.BASS_StreamFree(hStream);
                }

                // Stored after the stream is freed. Dictionary.Add throws on a repeated path; the
                // paths come from a HashSet, so each appears once.
                _fileChannelInfos.Add(strFileName, tmpInfo);

                //Skip a file which is already detected.
                if (_splitFiles.Where(x => x == strFileName).FirstOrDefault() == null)
                {
                    // Any result above -1 marks a split file; the channel count from BASS is
                    // passed with the path.
                    if (DetectSplitFileService.IsSplitFile(strFileName, tmpInfo.chans) > -1)
                    {
                        _splitFiles.Add(strFileName);
                    }
                }
            }
        }

        /// <summary>
        /// Parallel version of split file detection for better performance on multi-core systems.
        /// </summary>
        private void NewDetectSplitFilesParallel(string[] fileNames)
        {
            // Concurrent collections take the results from the worker threads; they replace the
            // instance caches once the loop ends.
            var fileChannelInfos = new ConcurrentDictionary<string, BASS_CHANNELINFO>();
            var fileLengthDic = new ConcurrentDictionary<string, double>();
            var splitFiles = new ConcurrentBag<string>();
            int processed = 0;
            object uiLock = new object();
            DateTime lastUIUpdate = DateTime.Now;

            // Limit parallelism to avoid overwhelming the system
            var parallelOptions = new ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount / 2)
            };

            // Uses half the processor count, at least one: 8 cores give 4 threads and 1 core gives
            // 1.
            Helper.Utils.DeepLogWrite($"Parallel prescan using {parallelOptions.MaxDegreeOfParallelism} threads");

            System.Threading.Tasks.Parallel.ForEach(fileNames, parallelOptions, strFileName =>
            {
                // A cancel skips the remaining files, and DoWork's loop then stops before its
                // first file.
                if (CancellationPending)
                    return;

                string fileExt = Path.GetExtension(strFileName);
                BASS_CHANNELINFO tmpInfo = null;
                int hStream = 0;
                double time = 0;

                try
                {
                    hStream = Bass.BASS_StreamCreateFile(strFileName, 0, 0, 
                        BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_STREAM_PRESCAN);
                    
                    if (hStream == 0)
                    {
                        // Same convention as the sequential prescan: a failed open stores length 0
                        // and null info.
                        fileLengthDic.TryAdd(strFileName, 0);
                        fileChannelInfos.TryAdd(strFileName, tmpInfo);
                        return;
                    }

                    time = Bass.BASS_ChannelBytes2Seconds(hStream, Bass.BASS_ChannelGetLength(hStream));
                    fileLengthDic.TryAdd(strFileName, time);

                    if (fileExt.ToLower().Contains("wma") || fileExt.ToLower().Contains("mp4") || fileExt.ToLower().Contains("flac"))
                    {
                        TAG_INFO tag = BassTags.BASS_TAG_GetFromFile(strFileName);
                        if (tag != null)
                            tmpInfo = tag.channelinfo;
                    }
                    else
                    {
                        tmpInfo = new BASS_CHANNELINFO();
                        if (!Bass.BASS_ChannelGetInfo(hStream, tmpInfo))
                        {
                            return;
                        }
                    }

                    // TryAdd keeps the first value stored for a path; each path occurs once in the
                    // input.
                    fileChannelInfos.TryAdd(strFileName, tmpInfo);
                    
                    // Thread-safe split file detection
                    if (DetectSplitFileService.IsSplitFile(strFileName, tmpInfo.chans) > -1)
                    {
                        splitFiles.Add(strFileName);
                    }
                }
                catch (Exception ex)
                {
                    Helper.Utils.DeepLogWrite($"{strFileName} : {ex.Message}");
                }
                finally
                {
                    if (hStream != 0)
                        Bass.BASS_StreamFree(hStream);
                }

                // Update progress periodically
                int currentProcessed = System.Threading.Interlocked.Increment(ref processed);
                bool shouldUpdate = false;
                // The lock makes the time check and its reset one step, so two threads crossing
                // 100 ms at the same moment send a single update between them.
                lock (uiLock)
                {
                    shouldUpdate = (DateTime.Now - lastUIUpdate).TotalMilliseconds > 100 || 
                                   currentProcessed == fileNames.Length;
                    if (shouldUpdate)
                        lastUIUpdate = DateTime.Now;
                }
                // The update runs outside the lock; UpdateProgressChanged only schedules work on
                // the UI thread.
                if (shouldUpdate)
                {
                    try
                    {
                        UpdateProgressChanged(0, new UserState
                        {
                            fileName = "Prescan: " + Helper.Utils.TruncateMiddle(Path.GetFileName(Path.GetDirectoryName(strFileName)), 20),
                            proccessed = currentProcessed,
                            total = fileNames.Length
                        });
                    }
                    catch { }
                }
            });

            // Copy results to instance variables
            _fileChannelInfos = fileChannelInfos.ToDictionary(x => x.Key, x => x.Value);
            // These assignments replace the instance dictionaries and the set, so anything they
            // held before the prescan is discarded.
            _fileLengthDic = fileLengthDic.ToDictionary(x => x.Key, x => x.Value);
            _splitFiles = splitFiles.ToHashSet();

            Helper.Utils.DeepLogWrite($"Parallel prescan completed: {processed} files processed");
        }

        /// <summary>
        /// Payload for progress updates. fileName also sets the mode: a "Scanning:" or "Prescan:"
        /// prefix makes UpdateProgressChanged compute the percent from the two counts instead of
        /// using the percentage passed in.
        /// </summary>
        private class UserState
        {
            public string fileName;
            public int proccessed;
            public int total;
        }
    }
}

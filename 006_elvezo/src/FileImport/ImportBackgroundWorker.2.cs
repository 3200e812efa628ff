/*
 * Runs a file import on a background thread. It gathers audio files from the chosen folders, or
 * from the option's file list on a rescan, then prescans each file with BASS to cache its length
 * and channel info and to detect split files. It then reads each file's tag chunks, builds a Sound
 * record with paths rewritten for the host platform and network mounts, and writes the records to
 * the database in transactions committed every 5000 files. The prescan must finish before the
 * import loop, because AddFileToDB takes channel info and length only from the prescan caches and
 * drops any file missing from them. After the loop it creates or updates the Import entry, links
 * the new sound ids to the import and group, and hands an ImportResults to the completion handler,
 * which hides the progress bar and shows a summary. Progress text reaches the UI through the
 * ReactiveUI main-thread scheduler, and cancellation from the bar's button is polled once per
 * file.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.ComponentModel;
using System.IO;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using elvezo.Services;
using elvezo.Database;
using System.Text.RegularExpressions;
using elvezo.Database.Domain.Entities;
using elvezo.Helper;
using elvezo.Models;
using elvezo.Models.Options;
using elvezo.Permission;
using elvezo.Rules;
using elvezo.Sound;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.NodeTree;
using elvezo.ViewModels.Tools;
using elvezo.Chunks;
using System.Collections;
using System.Collections.Specialized;
using elvezo.Helper.Db;
using elvezo.Theme.UI.Controls;
using System.Windows.Input;
using ReactiveUI;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Tags;
using Avalonia;
using Avalonia.Controls.Notifications;
using elvezo.Model.Enum;
using System.Collections.Concurrent;
using System.Reactive.Concurrency;
using System.Threading.Tasks;

namespace elvezo.FileImport;

public class ImportBackgroundWorker : BackgroundWorker
    {
        /// <summary>
        /// Progress payload handed to UpdateProgressChanged. A total of 0 leaves the bar's title as
        /// it is, so prescan states change only the text line under the bar.
        /// </summary>
        private class UserState
        {
            /// <summary>
            /// Text for the bar's progress line, such as a "Prescanning: ..." label or the name of
            /// the folder now being imported.
            /// </summary>
            public string fileName;
            /// <summary>
            /// Count of files handled so far, shown in the title as the first number of "N of
            /// total".
            /// </summary>
            public int proccessed = 0;
            /// <summary>
            /// Count of all files in the run; the title is rewritten only when this is above 0.
            /// </summary>
            public int total = 0;
        }

        /// <summary>
        /// Smallest id among the Sound records created in this run, read after the last commit.
        /// While it is 0, DoCancel does nothing and the import and group id links are skipped.
        /// </summary>
        private long _lastSoundId = 0;
        /// <summary>
        /// Import descriptor passed to the constructor. The progress bar shows its importName, and
        /// the new Import entry and EncodePath both read IsUseDriveLetter from it.
        /// </summary>
        public ImportResults _ImportResult;

        /// <summary>
        /// Shared import window options read throughout the run: IsRescan, IsNewImport,
        /// IsExistingImport, NewFiles, ImportItem and GroupItem.
        /// </summary>
        private ImportWindowViewModel _importOption;

        /// <summary>
        /// Prescan cache of BASS channel info per file path. A missing key or a null value makes
        /// AddFileToDB return 0, so that file is not stored.
        /// </summary>
        private Dictionary<string, BASS_CHANNELINFO> _fileChannelInfos = new Dictionary<string, BASS_CHANNELINFO>();

        /// <summary>
        /// Prescan cache of decoded length in seconds per path. A file BASS cannot open is stored
        /// with 0.
        /// </summary>
        private Dictionary<string, double> _fileLengthDic = new Dictionary<string, double>();

        /// <summary>
        /// Paths the prescan judged to be split files; AddFileToDB stores is_split -3 for these and
        /// -1 for all other files.
        /// </summary>
        private HashSet<string> _splitFiles = new HashSet<string>();

        /// <summary>
        /// Every Sound record AddFileToDB built in this run, keyed by full path. It supplies the
        /// smallest new id after the commit and the first 4000 records shown in the results view.
        /// </summary>
        private Dictionary<string, elvezo.Database.Domain.Entities.Sound> _filesSVMDic = new Dictionary<string, elvezo.Database.Domain.Entities.Sound>();

        /// <summary>
        /// Static cache of SMB mount points shared by every worker. Only GetSMBFolders with isForce
        /// true clears and refills it.
        /// </summary>
        private static List<string> _smbFolder = new List<string>();

        /// <summary>
        /// Reference to the SMB mount list taken at the start of DoWork. AddFileToDB tests each
        /// file path against it by plain string prefix.
        /// </summary>
        private List<string> SMBFolders = [];
        /// <summary>
        /// Maps an import item path to the NAS host found for it. A value may be null when no host
        /// could be read from the mount table, and AddFileToDB skips such entries.
        /// </summary>
        private Dictionary<string, string> SMBFolder2Hostnames = new Dictionary<string, string>();
        
        /// <summary>
        /// Chooses the parallel prescan over the sequential one; it is set to true here.
        /// </summary>
        private bool _useParallelProcessing = true;

        /// <summary>
        /// Progress bar created in the constructor. The progress and completion handlers use it
        /// without a null check, so it must exist before the worker starts.
        /// </summary>
        private BHInfoBar _Infobar;

        /// <summary>
        /// Command bound to the bar's cancel button. It calls CancelAsync, which sets
        /// CancellationPending for DoWork and the parallel prescan to poll.
        /// </summary>
        private ICommand _CancelCommand;
        /// <summary>
        /// Wires the three worker events, takes the shared options, clears the per-run caches and
        /// shows the progress bar at once, so the bar exists before RunWorkerAsync starts DoWork.
        /// Cancellation and progress support are switched on so that CancelAsync and ReportProgress
        /// do not throw.
        /// </summary>
        public ImportBackgroundWorker(ImportResults importResult)
        {
            WorkerSupportsCancellation = true;
            WorkerReportsProgress = true;
            DoWork += NewImportBackgroundWorker_DoWork;
            RunWorkerCompleted += ImportBackgroundWorker_RunWorkerCompleted;
            ProgressChanged += ImportBackgroundWorker_ProgressChanged;
            _CancelCommand = ReactiveCommand.Create(OnCancelImporting);
            _importOption = ImportWindowViewModel.Instance;
            _ImportResult = importResult;
            
            // Empties the caches so this worker never sees entries from an earlier run.
            ClearData();
            ShowProgressInfobar();
        }
        
        /// <summary>
        /// Empties the four per-run caches. The SMB lists are left as they are, because DoWork
        /// refreshes them on its own.
        /// </summary>
        private void ClearData()
        {
            _splitFiles.Clear();
            _filesSVMDic.Clear();
            _fileChannelInfos.Clear();
            _fileLengthDic.Clear();
        }
        
        /// <summary>
        /// Handler of the cancel command. DoWork stops before the next file once
        /// CancellationPending is true, commits what it has, and then calls DoCancel.
        /// </summary>
        private void OnCancelImporting()
        {
            CancelAsync();
        }
        
        /// <summary>
        /// Creates the bar with an infinite progress style and a 0 to 100 range. The close button
        /// is hidden and cancel is shown, so the user can stop the import but cannot dismiss the
        /// bar while it runs.
        /// </summary>
        private void ShowProgressInfobar()
        {
            string title = "Importing...";
            string message = "Import Name: " + _ImportResult.importName;
            var progressType = ProgressType.Infinite;
            _Infobar = Utils.ShowProgressInfoBar(progressType, title, message, true,true,_CancelCommand);
            _Infobar.ProgressMin = 0;
            _Infobar.ProgressMax = 100;
            _Infobar.ProgressValue = 0;
            _Infobar.IsVisibleCloseButton = false;
            _Infobar.IsVisibleCancelButton = true;
        }
        
        /// <summary>
        /// Unpacks the payload of a ReportProgress call and forwards it. A payload of any other
        /// type becomes null and is ignored by UpdateProgressChanged.
        /// </summary>
        private void ImportBackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            var userState = e.UserState as UserState;
            UpdateProgressChanged(e.ProgressPercentage, userState);
        }
        
        /// <summary>
        /// Updates the bar from any thread by scheduling the change on the ReactiveUI main-thread
        /// scheduler; DoWork and the parallel prescan call it directly instead of going through
        /// ReportProgress. A null state returns at once and leaves the bar unchanged. Example:
        /// percentage 25 with 250 of 1000 files sets the title to "Importing . . . (250 of 1000 -
        /// 25%)".
        /// </summary>
        private void UpdateProgressChanged(double percentage, UserState userState)
        {
            if (userState == null)
            {
                return;
            }
            // Avalonia controls may only be changed on the UI thread, so the change is queued
            // there rather than applied on the worker thread.
            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
            {
                _Infobar.ProgressValue = percentage;
                // Prescan states carry total 0, so during the prescan only the text line changes
                // and the title keeps its previous wording.
                if (userState.total > 0)
                {
                    _Infobar.Title = $"Importing . . . ({userState.proccessed} of {userState.total} - {percentage}%)";
                }
                _Infobar.ProgressText = userState.fileName;
            });
        }
        
        /// <summary>
        /// Runs after DoWork ends. Reading e.Result throws when DoWork threw, and that lands in the
        /// catch below as "Importing Failed". A result that is not an ImportResults, which is the
        /// sound id after a cancel or null after an early return from DoWork, shows the cancelled
        /// message.
        /// </summary>
        private void ImportBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The bar is hidden and the importing flag cleared before anything else, so both
            // happen on every outcome, including a failure.
            _Infobar.Hide();
            MainWindowViewModel.Instance.IsImporting = false;
            try
            {
                if (e.Result is ImportResults)
                {
                    ImportResults importResult = e.Result as ImportResults;
                    int code = importResult.code;
                    int total = importResult.total;
                    // A negative code ends the handler here with no message and no tree refresh.
                    if (code < 0)
                    {
                        return;
                    }

                    string message = "";
                    string title = "Importing Completed:";
                    if (_importOption.IsRescan)
                    {
                        title = "Import Rescan Completed:";
                    }
                    // Any collected error switches to a notice with a "View Log" action. Errors
                    // can be present even when every file was imported, because ImportSoundFile,
                    // the parsers and the failure handling in DoWork all add to the same
                    // collection.
                    if (importResult.errors.Count>0)
                    {
                        message = $"Imported {code} from {total} files" + Environment.NewLine + "Folder: " + importResult.folder + Environment.NewLine + Environment.NewLine + "For more detailed information, see the User.log";
                        
                        Utils.ShowInfoMessageWithAction(LogEventType.Success,title, message,
                            "View Log", false, 20_000, true, false,
                            () =>
                            {
                               // Opening the log folder is pushed to the task pool so the UI
                               // thread is not held while the folder opens.
                               Scheduler.Schedule(RxApp.TaskpoolScheduler,
                                    () => { Utils.OpenFolder(Path.Combine(Utils.GetDocumentFolder(), "User.log")); });
                               
                            });
                    }
                    else
                    {
                        // Outside a rescan, an import of 30 files or fewer only sets a short mark
                        // instead of showing a timed message. For example, code 31 shows the
                        // message and code 30 does not.
                        if (code > 30 || _importOption.IsRescan)
                        {
                            message = $"Imported {code} from {total} files" + Environment.NewLine + "Folder: " + importResult.folder + Environment.NewLine + Environment.NewLine + "For more detailed information, see the User.log";
                            Utils.ShowInfoMessage(LogEventType.Success,title, message, 20000, true, true);
                        }
                        else
                        {
                            Utils.SetMark("Importing Completed", true, false);
                        }
                        
                    }
                    long importId = importResult.result;
                    // Shows at most the first 4000 records built in this run, and only when an
                    // import id was produced.
                    if (importId > 0 && _filesSVMDic.Values.Count > 0)
                    {
                        ResultsViewModel.Instance.ShowSoundRecordsFromData(_filesSVMDic.Values.Take(4000).ToList());
                    }
                    // The tree gets the import id as text even when it is 0, and its groups are
                    // then reloaded.
                    NodeTreeViewModel.Instance.AddImport(importId.ToString());
                    NodeTreeViewModel.Instance.ReadGroups(null);
                    Utils.LogWrite(LogEventType.Information,"Importing Completed!>>>>>>");
                    
                }
                else
                {
                    Utils.ShowInfoMessage(LogEventType.Information,"Importing Cancelled:",
                        "No new files were added to the database.", 0, false, true);
                    Utils.LogWrite(LogEventType.Information,"Importing Cancelled>>>>>>");
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "Importing Failed: " + ex.Message);
                Utils.ShowInfoMessage(LogEventType.Error, "Importing Failed:", ex.Message, 0, false, true);
            }
        }

        /// <summary>
        /// Finds the network host behind a macOS mount. It runs mount, picks the /Volumes mount
        /// point that is the longest string prefix of the given folder, and reads a host from that
        /// line's source, returning null when no line fits or no host pattern matches. Example: for
        /// /Volumes/Lib/Rain and a line "//user@nas1/Lib on /Volumes/Lib (smbfs, ...)" the first
        /// pattern gives nas1, which is returned after Utils.CleanHostname.
        /// </summary>
        private static string FindNasServerForPath(string folderPath)
        {
            // 获取文件的完整路径
            folderPath = Path.GetFullPath(folderPath);

            // 执行mount命令
            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = "mount",  // 使用mount命令查看挂载信息
                Arguments = "",      // 不传递参数
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            // mount prints one mount per line in the form "source on mountpoint (options)". The
            // whole output is read before any parsing starts.
            using (Process process = Process.Start(psi))
            {
                using (StreamReader reader = process.StandardOutput)
                {
                    string output = reader.ReadToEnd();
                    // Splitting on both CR and LF with empty entries removed accepts either line
                    // ending.
                    string[] mountPoints = output.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                    string? bestMountPoint = null;
                    string? bestSource = null;

                    // 遍历所有挂载点，寻找匹配挂载点中最长的前缀
                    foreach (string line in mountPoints)
                    {
                        // The captured mount point stops at the first space after /Volumes/.
                        Match mountMatch = Regex.Match(line, @" on (/Volumes/[^ ]+)");
                        if (mountMatch.Success)
                        {
                            string mountPoint = mountMatch.Groups[1].Value;

                            // 检查folderPath是否以该挂载点开头
                            if (folderPath.StartsWith(mountPoint, StringComparison.Ordinal))
                            {
                                // 更新为最长的挂载点匹配
                                if (bestMountPoint == null || mountPoint.Length > bestMountPoint.Length)
                                {
                                    bestMountPoint = mountPoint;
                                    bestSource = line;  // 记录该挂载点的挂载信息
                                    
                                }
                            }
                        }
                    }

                    // 如果找到的挂载点，尝试提取SMB挂载点的来源（主机名）
                    if (bestSource != null)
                    {
                        // 解析SMB挂载点来源，提取主机名
                        Match smbMatch = Regex.Match(bestSource, @"\/\/(?:[^@]+)@([^\/]+)\/");
                        // The host patterns are tried in order: user@host after a double slash,
                        // then a host before ":/" at the start of the line, then the afp form. The
                        // first pattern that matches gives the host.
                        if (smbMatch.Success)
                        {
                            string hostname = smbMatch.Groups[1].Value;
                            return Utils.CleanHostname(hostname);
                        }
                        // 匹配挂载来源，格式通常为：hostname:/share/path
                        var nfsmatch = Regex.Match(bestSource, @"^([^:]+):\/");
                        if (nfsmatch.Success)
                        {
                            string hostname = nfsmatch.Groups[1].Value;
                            return Utils.CleanHostname(hostname);
                        }
                        
                        Match nasMatch = Regex.Match(bestSource, @"afp:\/\/(?:[^@]+)@([^\/]+)\/");
                        if (nasMatch.Success)
                        { 
                            string hostname = nasMatch.Groups[1].Value;
                            return Utils.CleanHostname(hostname);
                        }
                      
                    }
                }
            }

            return null; // 如果没有找到合适的挂载点或主机名，返回null
        }

        /// <summary>
        /// Returns the static list of macOS SMB mount points and refreshes it from /sbin/mount only
        /// when isForce is true. Without force it returns whatever the last refresh left, which is
        /// empty before any refresh and on other platforms. The caller receives the cached list
        /// itself, not a copy.
        /// </summary>
        public static List<string> GetSMBFolders(bool isForce = false)
        {
            if (isForce)
            {
                _smbFolder.Clear();

                try
                {
                    if (Utils.IsMacOS())
                    {

                        var output = Shell.Bash("/sbin/mount");
                        var lines = output.Split(Environment.NewLine);
                        foreach (var line in lines)
                        {
                            // Only lines that name the smbfs type are taken. In the "source on
                            // mountpoint (options)" layout the third space-separated word is the
                            // mount point.
                            if (line.Contains("smbfs"))
                            {
                                var contents = line.Split(" ", StringSplitOptions.RemoveEmptyEntries);
                                // More than three words are required so that index 2 exists and
                                // the line also has an options field after it.
                                if (contents.Length > 3)
                                {
                                    _smbFolder.Add(contents[2]);
                                }

                            }
                        }

                    }
                }
                catch
                {
                }

            }

            // After a failed refresh the list holds whatever was added before the failure, since
            // the catch above swallows every exception.
            return _smbFolder;

        }

        /// <summary>
        /// Runs when the import was cancelled. It passes the smallest id created in this run to
        /// OnRemoveSoundFromMaxId and blocks until that call completes. It does nothing when no
        /// record id was recorded or when there is no database provider.
        /// </summary>
        private void DoCancel()
        {
            if (_lastSoundId == 0)
            {
                return;
            }

            var dbProvider = ((App)Application.Current).GetDBProvider();
            if (dbProvider == null)
            {
                return;
            }
            // Wait blocks the worker thread, so RunWorkerCompleted fires only after this call has
            // finished.
            dbProvider.OnRemoveSoundFromMaxId(_lastSoundId).Wait();
        }
        
        /// <summary>
        /// Runs on the worker thread: collect files, start BASS, prescan, import in batches, then
        /// record the import and its links and set e.Result. It leaves without setting e.Result
        /// when BASS fails to start with an error other than already started, or when there is no
        /// database provider, and the completion handler shows both as a cancel.
        /// </summary>
        private void NewImportBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            MainWindowViewModel.Instance.IsImporting = true;
            Utils.LogWrite(LogEventType.Information,"Importing START>>>>>>>");
            ImportResults argument = (ImportResults)e.Argument;
            
            // 清理过期的黑名单条目
            Utils.LogWrite(LogEventType.Information, "Cleaning up obsolete blacklist entries...");
            // Obsolete blacklist entries are cleaned up only for a fresh import. A rescan keeps
            // the list so that known-bad files are skipped in the loop below.
            if (!argument.IsRescan)
            {
                BlackListManager.CleanupObsoleteEntries();
            }
            
            var soundFiles = new HashSet<string>();
            List<string> folders = new List<string>();
            try
            {
                // A fresh import walks the chosen items on disk; a rescan uses the file list
                // already held in the options.
                if (_importOption.IsRescan ==false)
                {
                    var specialFolders = GetSpecialFolders();
                    // A special folder is appended to the items when some chosen item is a string
                    // prefix of it and no item equals it. For example, choosing C:\Users\me adds
                    // C:\Users\me\Documents. The file set below removes any duplicate files that
                    // this produces.
                    foreach (var specialFolder in specialFolders)
                    {
                        {
                            bool isParent = false;
                            bool isItself = false;
                            
                            foreach (var importItem in argument.ImportItems)
                            {
                                // An exact match ends the scan of the remaining items and keeps
                                // the folder out, even if an earlier item was already a prefix of
                                // it.
                                if (specialFolder.CompareTo(importItem) == 0)
                                {
                                    isItself = true;
                                    break;
                                }

                                if (specialFolder.StartsWith(importItem))
                                {
                                    isParent = true;
                                }
                                
                                
                            }
                            
                            if ( isParent && !isItself )
                            {
                                argument.ImportItems.Add(specialFolder);
                            }
                        }
                        
                    }

                    // Shows the parent folder name of the first item, cut in the middle to 20
                    // characters. An empty item list throws here, and the catch below logs it, so
                    // the run continues with no files.
                    UpdateProgressChanged(0, new UserState()
                    {
                        fileName = "Prescanning: " + Utils.TruncateMiddle(Path.GetFileName(Path.GetDirectoryName(argument.ImportItems[0])), 20)+"...",
                        proccessed = 0,
                        total = 0
                    });
                    
                    // The SMB mount list is refreshed once per run. AddFileToDB relies on both
                    // SMBFolders and SMBFolder2Hostnames being filled here.
                    SMBFolders = GetSMBFolders(true);
                    foreach (var item in argument.ImportItems)
                    {
                        // An item counts as SMB when it starts with any SMB mount point.
                        var isSMB = SMBFolders.Where(x => item.StartsWith(x)).FirstOrDefault() != null;
                        if (isSMB)
                        {
                            Utils.LogWrite(LogEventType.Information ,$"{item} is a SMB Folder");
                            // The host lookup may return null. The null is stored anyway, and
                            // AddFileToDB skips entries whose value is null.
                            SMBFolder2Hostnames[item] = FindNasServerForPath(item);
                        }
                        
                        // Directories are searched through SearchFiles, and plain files are kept
                        // only when they have a sound extension. Full paths go into a set, so a
                        // file reached through two items is imported once.
                        if (Directory.Exists(item))
                        {
                            folders.Add(item);
                            var smFiles = SearchFiles(item);
                            foreach (var file in smFiles)
                            {
                                soundFiles.Add(Path.GetFullPath(file));
                            }
                        }
                        else
                        {
                            if (File.Exists(item) && IsSoundExtension(item))
                            {
                                soundFiles.Add(Path.GetFullPath(item));
                            }
                        }
                    }
                }
                else
                {
                    // In a rescan only existing directories are kept in folders, where they are
                    // used for blacklist checks and the import's folder list. The files themselves
                    // come from NewFiles.
                    foreach (var item in argument.ImportItems)
                    {
                        if (Directory.Exists(item))
                        {
                            folders.Add(item);
                        }
                    }
                    soundFiles = _importOption.NewFiles.Select(x=> Path.GetFullPath(x)).ToHashSet();
                }
                
            }
            catch (Exception ex)
            {
                // A failure while collecting is logged, and the import continues with the files
                // gathered before the failure.
                Utils.DeepLogWrite(ex.Message);
            }
            
            try
            {
                int iDevice = 0;
                // BASS must be started before streams can be opened in the prescan and in
                // CreateSound. An "already started" error means BASS is running in this process
                // and is accepted; any other error ends DoWork with no result.
                if (!Bass.BASS_Init(iDevice ,44100,BASSInit.BASS_DEVICE_DEFAULT,IntPtr.Zero))
                {
                    BASSError be = Bass.BASS_ErrorGetCode();    
                    if(be != BASSError.BASS_ERROR_ALREADY) 
                        return;
                }

            }
            catch (Exception ex)
            {
                // An exception thrown by the BASS call itself is only logged, and the run goes on.
                Utils.DeepLogWrite(ex.Message);
            }
            
            var dbProvider = ((App)Application.Current).GetDBProvider();
            if (dbProvider == null)
            {
                return;
            }

            // code, completed and added all count successful files. proccessed counts every
            // visited file, including blacklisted skips and failures, and becomes the total in the
            // summary.
            _lastSoundId = 0;
            int proccessed = 0;
            int code = 0;
            int completed = 0;
            int added = 0;
            // The prescan fills the three caches that AddFileToDB reads, so it must finish before
            // the import loop starts.
            if (_useParallelProcessing)
            {
                NewDetectSplitFilesParallel(soundFiles.ToArray());
            }
            else
            {
                NewDetectSplitFiles(soundFiles.ToArray());
            }
            // UpdateProgressChanged ignores a null state, so this call leaves the bar unchanged.
            UpdateProgressChanged(0, null);
            
            // One transaction covers each batch of up to 5000 files. AddFileToDB does not commit,
            // so records from a batch are only written when the batch is committed below.
            dbProvider.BeginTransaction();
            
            string strProcessedFolderPath = "";
            foreach (var filePath in soundFiles)
            {
                // Cancellation is polled once per file. Records added before the break are still
                // committed after the loop and then handed to DoCancel through the smallest new
                // id.
                if (CancellationPending)
                {
                    break;
                }
                
                // 在实际导入之前检查是否在黑名单中
                if (argument.IsRescan && BlackListManager.IsFileBlacklisted(filePath, folders))
                {
                    Utils.LogWrite(LogEventType.Information, $"Skipping blacklisted file: {filePath}");
                    proccessed++;
                    continue;
                }
                
                try
                {
                    // Returns true only when the file was parsed and AddSound returned a non-zero
                    // value.
                    bool success = ImportSoundFile(filePath, argument.errors, argument.IgnoreInjectorPlaybackRegions, folders);
                    if (success)
                    {
                        code++;
                        completed++;
                        added++;
                    }
                    else
                    {
                        // 文件处理失败，添加到黑名单
                        BlackListManager.AddToBlackList(filePath, "Import processing failed", folders);
                        // Failure reasons are not told apart here. Each failed file is blacklisted
                        // with the same generic reason, and every message gathered so far in the
                        // error list is logged again after each failure.
                        Utils.LogWrite(LogEventType.Information, $"Failed to import {filePath} - added to blacklist");
                        
                        foreach (var err in argument.errors)
                        {
                            Utils.LogWrite(LogEventType.Information, $"Failed to import {err}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // 处理失败，添加到黑名单
                    BlackListManager.AddToBlackList(filePath, $"Import exception: {ex.Message}", folders);
                    // An exception is blacklisted with its message, and it is also added to the
                    // error list that the completion handler checks.
                    Utils.LogWrite(LogEventType.Information, $"{ex.Message} {filePath} - added to blacklist");
                    argument.errors.Add(ex.Message + " " + filePath);
                }

                proccessed++;
                var folderPath = Path.GetDirectoryName(filePath) ?? "";
                var isFolderChanged = folderPath != strProcessedFolderPath;
                // Every 5000th file commits and opens a new transaction. The other files update
                // the bar only when the folder changes, which keeps UI calls to about one per
                // folder. Example: files 1 to 4999 report per folder, and file 5000 shows "Writing
                // records to Database" and commits the batch.
                if (proccessed % 5000 != 0)
                {
                    if (isFolderChanged)
                    {
                        strProcessedFolderPath = folderPath;
                        try
                        {
                            var filename = Path.GetFileName(folderPath);
                            // Folder names longer than 38 characters are cut to 35 characters plus
                            // "...", so a 40-character name becomes 38 characters.
                            var fileName ="Importing: " + (filename.Length>38?filename.Substring(0,35)+"...":filename);
                            // The percentage is rounded to a whole number; 250 of 1000 gives 25.
                            UpdateProgressChanged((int)Math.Round(100.0 * proccessed / soundFiles.Count), new UserState()
                            {
                                fileName = fileName,
                                proccessed = proccessed,
                                total = soundFiles.Count
                            });
                        }
                        catch
                        {
                        }
                    }
                }
                else
                {
                    try
                    {
                        UpdateProgressChanged((int)Math.Round(100.0 * proccessed / soundFiles.Count), new UserState()
                        {
                            fileName = "Writing records to Database",
                            proccessed = proccessed,
                            total = soundFiles.Count
                        });
                    }
                    catch
                    {
                    }
                    // Committing and then beginning at once means a batch is written as a unit
                    // while the loop keeps adding records to the next one.
                    dbProvider.CommitTransaction();
                    Utils.DeepLogWrite("Importing: " + (proccessed / 5000).ToString() + "(th) Commit Transaction");
                    dbProvider.BeginTransaction();
                }
            }
            
            // The final report at 100 percent comes before the last commit, which writes the
            // remainder of the last batch.
            UpdateProgressChanged(100, new UserState()
            {
                fileName = "Writing records to Database",
                proccessed = proccessed,
                total = soundFiles.Count
            });
            dbProvider.CommitTransaction();
            Utils.DeepLogWrite("Importing: Last Commit Transaction");
            
            // Min over nullable ids returns null for an empty run, and HasValue filters that case
            // out.
            var lastSound = _filesSVMDic.Values.Min(x => x.id);
            if (lastSound.HasValue)
            {
                this._lastSoundId = lastSound.Value;
            }
            // Only a run that was not cancelled records the import. A cancelled run goes to
            // DoCancel and returns the id instead of an ImportResults.
            if (!CancellationPending)
            {
                long iImportId = 0;
                // For a new import the folder paths are encoded, de-duplicated and joined with
                // "$$$". useDriveId is 0 when drive letters are used and 1 otherwise.
                if (_importOption.IsNewImport)
                {
                    try
                    {
                        var importItem = new Import
                        {
                            ImportName = argument.importName,
                            FolderPath = string.Join("$$$",
                                folders.Select(x => EncodePath(x)).Distinct()),
                            DateAdded = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"),
                            DateScanned = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"),
                            useDriveId = _ImportResult.IsUseDriveLetter ? 0 : 1
                        };
                        Utils.DeepLogWrite("Importing: Adding Import...");
                        // Blocks on the async call. If AddImport throws, iImportId stays 0 and the
                        // sound id link below is skipped.
                        iImportId = dbProvider.AddImport(importItem).Result;
                        Utils.DeepLogWrite("Importing: Added an Import!");
                        
                    }
                    catch(Exception ex)
                    {
                        Utils.DeepLogWrite(ex.Message);
                    }
                    
                }
                else if (_importOption.IsExistingImport)
                {
                    // For an existing import the stored folder list is split on "$$$", the newly
                    // encoded folders are appended, duplicates are removed, and the list is joined
                    // again. Example: a stored "A$$$B" plus folders B and C gives "A$$$B$$$C".
                    try
                    {
                        // The null-forgiving cast throws when the model has no id. The catch logs
                        // that, and iImportId stays 0.
                        iImportId = (long)_importOption.ImportItem.Model.idImport!;
                        if (folders.Count > 0)
                        {
                            Utils.DeepLogWrite("Importing: Updating Import...");
                            _importOption.ImportItem.Model.FolderPath = String.Join("$$$",
                                (_importOption.ImportItem.Model.FolderPath ?? "").Split("$$$", StringSplitOptions.RemoveEmptyEntries)
                                .Concat(folders.Select(x => EncodePath(x))).Distinct());
                            dbProvider.OnUpdateImport(_importOption.ImportItem.Model).Wait();
                            Utils.DeepLogWrite("Importing: Updated an Import!");
                        }
                    }
                    catch (Exception ex)
                    {
                        Utils.DeepLogWrite(ex.Message);
                        
                    }
                }

                // A rescan also stamps the current time on the selected import as its scan date.
                if (_importOption.IsRescan)
                {
                    try
                    {
                        Utils.DeepLogWrite("Importing: Updating Date Scanned...");
                        _importOption.ImportItem.Model.DateScanned = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                        dbProvider.OnUpdateImport(_importOption.ImportItem.Model).Wait();
                        Utils.DeepLogWrite("Importing: Updated Date Scanned!");
                    }
                    catch(Exception ex)
                    {
                        Utils.DeepLogWrite(ex.Message);
                    }
                }

                // The links run only when there is an import id and at least one new record. Both
                // ids are passed as strings, with the smallest new id as the second value.
                if (iImportId > 0 && _lastSoundId > 0)
                {
                    try
                    {
                        Utils.DeepLogWrite("Importing: Adding Import Sound Ids...");
                        dbProvider.AddImportSoundId(iImportId.ToString(), _lastSoundId.ToString()).Wait();
                        Utils.DeepLogWrite("Importing: Added Import Sound Ids!");
                    }
                    catch (Exception ex)
                    {
                        Utils.DeepLogWrite(ex.Message);
                    }
                }

                // The group link needs a selected group model with a positive id and at least one
                // new record.
                if (_importOption.GroupItem!=null &&  _importOption.GroupItem.Model!=null && _lastSoundId > 0)
                {
                    try
                    {
                        long idGroup = (long)_importOption.GroupItem.Model.idGroup!;
                        if (idGroup > 0)
                        {
                            dbProvider.AddGroupSoundId(idGroup.ToString(), _lastSoundId.ToString()).Wait();
                        }
                    }
                    catch (Exception ex)
                    {
                        Utils.DeepLogWrite(ex.Message);
                    }

                }
                
                // code counts successes and total counts every visited file, which is what the
                // summary shows as "Imported code from total files".
                argument.code = code;
                argument.total = proccessed;
                argument.result = iImportId;
                
                // 输出黑名单统计信息
                try
                {
                    // Empty folder strings are left out and each folder is counted only once.
                    var uniqueFolders = new HashSet<string>();
                    foreach (var folder in folders)
                    {
                        if (!string.IsNullOrEmpty(folder))
                        {
                            uniqueFolders.Add(folder);
                        }
                    }
                    
                    foreach (var folder in uniqueFolders)
                    {
                        int blacklistCount = BlackListManager.GetBlackListCount(folder);
                        if (blacklistCount > 0)
                        {
                            Utils.LogWrite(LogEventType.Information, $"Blacklist for import folder {folder}: {blacklistCount} files");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Warning, $"Failed to get blacklist statistics: {ex.Message}");
                }
                
                // The completion handler tells success from cancellation by the type of this
                // value.
                e.Result = argument;
            }
            else
            {
                // On cancel the result is a long rather than an ImportResults, which the
                // completion handler reports as cancelled.
                DoCancel();
                e.Result = _lastSoundId;

            }
        }
        
        /// <summary>
        /// Scan audio file using standard chunk parser (no caching)
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="strErrors"></param>
        /// <param name="isUseDriveId"></param>
        /// <param name="importFolders">导入文件夹列表，用于黑名单管理</param>
        /// <returns></returns>
        public static elvezo.Database.Domain.Entities.Sound ScanAudioFile(string fileName, StringCollection strErrors, bool isUseDriveId, List<string>? importFolders = null)
        {
            // 首先检查文件是否在黑名单中
            if (BlackListManager.IsFileBlacklisted(fileName, importFolders))
            {
                // A static scan that does not use the prescan caches. A blacklisted file adds a
                // message to strErrors and yields null.
                strErrors.Add($"File is blacklisted: {fileName}");
                return null;
            }
            
            // 检查文件是否可访问
            try
            {
                // Opening with FileShare.None fails while another handle holds the file in a
                // conflicting mode, so a file that is in use or unreadable is blacklisted and
                // skipped. The stream is closed as soon as the using statement ends.
                using var fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.None);
            }
            catch (Exception)
            {
                BlackListManager.AddToBlackList(fileName, "File access failed during scan", importFolders);
                return null;
            }
            
            // Picks the parser by the lower-cased extension, so ".WAV" is handled like ".wav". WAV
            // and BWF are parsed as wave first, and a result of -1 retries them as AIFF. CAF is
            // given 1 without parsing, so only its stream data reaches the record.
            var extension = Path.GetExtension(fileName);
            int tagsFileTypeId = 0;
            var parms = new ImportingParameter();
            // This is always true here, so ApplyMetadata skips AXML region handling for scanned
            // files.
            parms.IgnoreInjectorPlaybackRegions = true;
            
            using (var chunk = new ChunkParser())
            {
                if (extension.ToLower().CompareTo(".wav") == 0 || extension.ToLower().CompareTo(".bwf") == 0)
                {
                    tagsFileTypeId = chunk.ParseWaveTags(fileName, parms, strErrors);
                    if (tagsFileTypeId == -1)
                    {
                        tagsFileTypeId = chunk.ParseAifTags(fileName, parms, strErrors);
                    }
                }
                else if (extension.ToLower().CompareTo(".mp3") == 0)
                {
                    tagsFileTypeId = chunk.ParseMp3Tags(fileName, parms, strErrors);
                }
                else if (extension.ToLower().CompareTo(".ogg") == 0)
                {
                    tagsFileTypeId = chunk.ParseOggTags(fileName, parms, strErrors);
                }
                else if (extension.ToLower().CompareTo(".aif") == 0)
                {
                    tagsFileTypeId = chunk.ParseAifTags(fileName, parms, strErrors);
                }
                else if (extension.ToLower().CompareTo(".aiff") == 0)
                {
                    tagsFileTypeId = chunk.ParseAifTags(fileName, parms, strErrors);
                }
                else if (extension.ToLower().CompareTo(".wma") == 0)
                {
                    tagsFileTypeId = chunk.ParseWmaTags(fileName, parms, strErrors);
                }
                else if (extension.ToLower().CompareTo(".wmv") == 0)
                {
                    tagsFileTypeId = chunk.ParseWmaTags(fileName, parms, strErrors);
                }
                else if (extension.ToLower().CompareTo(".m4a") == 0)
                {
                    tagsFileTypeId = chunk.ParseMP4Tags(fileName, parms, strErrors);
                }
                else if (extension.ToLower().CompareTo(".mp4") == 0)
                {
                    tagsFileTypeId = chunk.ParseMP4Tags(fileName, parms, strErrors);
                }
                else if (extension.ToLower().CompareTo(".aac") == 0)
                {
                    tagsFileTypeId = chunk.ParseMP4Tags(fileName, parms, strErrors);
                }
                else if (extension.ToLower().CompareTo(".flac") == 0)
                {
                    tagsFileTypeId = chunk.ParseFLACTags(fileName, parms, strErrors);
                }
                else if (extension.ToLower().CompareTo(".caf") == 0)
                {
                    tagsFileTypeId = 1;
                }
                else
                {
                    // An unsupported extension leaves tagsFileTypeId at 0, so the check below
                    // blacklists the file a second time and returns null.
                    strErrors.Add(fileName + " unsupported file extension");
                    BlackListManager.AddToBlackList(fileName, "Unsupported file extension", importFolders);
                }
                
                // 如果变量为0表示读取元数据失败
                if (tagsFileTypeId == 0)
                {
                    // A result of 0 from any parser means its tags could not be read.
                    BlackListManager.AddToBlackList(fileName, "Failed to parse file tags", importFolders);
                    return null;
                }

                // CreateSound opens the file with BASS itself, so this method works outside an
                // import run without a prescan.
                var sound = CreateSound(fileName, chunk.tags, parms, strErrors);
                if (isUseDriveId && sound != null)
                {
                    // In the drive id form the root is replaced by the volume serial. For example,
                    // D:\Sounds\Rain becomes "<-", the serial, ">::\" and then Sounds\Rain.
                    var strRoot = Path.GetPathRoot(sound.folder);
                    var volumeID = Utils.GetVolumeSerialNumber(strRoot);
                    sound.folder = "<-"+volumeID + ">::\\" + sound.folder.Substring(strRoot.Length);
                   
                }
                return sound;
            }
        }
        
        /// <summary>
        /// Builds a Sound record from one file without the prescan caches. BASS supplies the length
        /// and channel info, the file name supplies a UCS lookup key, and the path is rewritten for
        /// the platform before ApplyMetadata merges the tags. It returns null when BASS cannot open
        /// the file or yields no channel info. It also sets parms.length, which ApplyMetadata uses
        /// for AXML regions.
        /// </summary>
        public static elvezo.Database.Domain.Entities.Sound CreateSound(string fileName, IList<Tag> tags,
            ImportingParameter parms, StringCollection strErrors)
        {

                int sampleChannel = 0;
                BASS_CHANNELINFO info = null;
                double dLength = 0;
                try
                {
                    // Opens a decode-only stream with prescan, so BASS reads the whole file and
                    // the length is exact rather than estimated.
                    sampleChannel = Bass.BASS_StreamCreateFile(fileName, 0, 0, BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_STREAM_PRESCAN);
                    
                    // A handle of 0 means BASS could not open the file, and no record is built.
                    if (sampleChannel == 0)
                    {
                        return null;   
                    }
      
                    // The stream length in bytes is converted to seconds for the record's length.
                    dLength = Bass.BASS_ChannelBytes2Seconds(sampleChannel,Bass.BASS_ChannelGetLength(sampleChannel));

                    var extention = Path.GetExtension(fileName);
                    // The extension is tested with Contains. So ".wma", ".mp4" and ".flac" take
                    // channel info from the tag library, while ".m4a" and the other types read it
                    // from the open stream.
                    var isTags = extention.ToLower().Contains("wma") || extention.ToLower().Contains("mp4") || extention.ToLower().Contains("flac");
                    
                    if (isTags)
                    {
                        TAG_INFO tag_info = BassTags.BASS_TAG_GetFromFile(fileName);
    
                        if (tag_info != null)  info = tag_info.channelinfo;
                    }
                    else
                    {
                        info = new BASS_CHANNELINFO();
                        if (!Bass.BASS_ChannelGetInfo(sampleChannel, info)) return null;
                    }
                  
                }
                catch (Exception ex)
                {
                    Utils.DeepLogWrite(fileName+" : "+ex.Message);
                    return null;
                }
                finally
                {
                    // The stream is freed on every path, including the early returns inside the
                    // try.
                    if(sampleChannel!=0) Bass.BASS_StreamFree(sampleChannel);
                }
        
                // Set even when the file is dropped below for having no info.
                parms.length = dLength;
      
                if (info == null) return null;
                UCSDataModel ucsStruct = null;
                // The UCS key is the file name up to its first underscore, cut again at the first
                // hyphen if there is one. For example, "DOORWood-Creak_Heavy_01" gives
                // "DOORWood-Creak" and then "DOORWood". A name that starts with an underscore or a
                // hyphen gets no lookup, and a key that is not found leaves ucsStruct null.
                var strName = Path.GetFileNameWithoutExtension(fileName);
                var index = strName.IndexOf('_');
                if (index > 0)
                {
                    var strKeyWord = strName.Substring(0, index);
                    var idx = strKeyWord.IndexOf("-");
                    if (idx > 0)
                    {
                        strKeyWord = strKeyWord.Substring(0, idx);
                    }
                    UCSTreeViewModel.Instance.UCSCatIdDic.TryGetValue(strKeyWord, out ucsStruct);
                }

                var extension = Path.GetExtension(fileName);
                var strFoldePath = Path.GetDirectoryName(fileName);
                // Category and directory take the last segment of the folder path.
                var tags_folder = strFoldePath.Split(Path.DirectorySeparatorChar);

                // The last write time becomes original_date unless a tag chunk sets that field
                // later.
                var dateTime = File.GetLastWriteTime(fileName);
                // Backslashes turn into slashes, and the first leading double slash turns into
                // "/Volumes/". Any result without that prefix gets it added, so strHost always
                // starts with "/Volumes/" at this point.
                string strHost =
                    Utils.GetNetworkPath(fileName).Replace("\\", "/").Replace("//", "/Volumes/"); // hostname in pc
                if (!strHost.StartsWith("/Volumes/"))
                    strHost = "/Volumes/" + strHost;
     
                var strRootFolder = Directory.GetDirectoryRoot(fileName);
                var strMountFolder = strFoldePath; // path in mac
                // On other systems a UNC root is rewritten to a /Volumes share path. Example:
                // "\\server\share\dir\a.wav" has root "\\server\share", giving strRootFolder
                // "server\share" and strTemp "share". The host string becomes "\\share\dir\a.wav",
                // then "/share/dir/a.wav", and finally "/Volumes/share/dir/a.wav".
                if ( !Utils.IsMacOS() && strRootFolder.StartsWith("\\\\" ) )
                {
                    strRootFolder = Directory.GetDirectoryRoot(strRootFolder).Substring(2);
                    var strTemp = strRootFolder.Substring(strRootFolder.LastIndexOf("\\") + 1);
                    strHost = fileName;
                    strHost = strHost.Replace(strRootFolder, strTemp);
                    strHost = strHost.Replace("\\\\", "\\").Replace("\\", "/");
                    strHost = "/Volumes" + strHost;

                }
                else
                {
                    // For a local drive the root loses its backslash, so "C:\" becomes "C:", and
                    // "/Volumes" in the host string becomes "<PC C:>". On macOS the same branch
                    // builds the mount folder form.
                    strRootFolder = strRootFolder.Replace("\\", "");
                    strHost = strHost.Replace("/Volumes", "<PC " + strRootFolder + ">");
                    // Folder paths that contain this literal marker are left as they are here and
                    // only have their slashes swapped below.
                    if (!strMountFolder.Contains("6TB_CPM"))
                    {
                        if (strMountFolder.StartsWith("/Users"))
                        {
                            strMountFolder = "<Mac Volume>" + strMountFolder;
                        }
                        else if (strMountFolder.StartsWith("/Volumes"))
                        {
                            // Example: "/Volumes/Lib/Rain" becomes "<Mac Volume>/Lib/Rain", and
                            // after the slash swap "<Mac Volume>\Lib\Rain".
                            strMountFolder = strMountFolder.Replace("/Volumes", "<Mac Volume>");
                        }
                    }
                    strMountFolder = strMountFolder.Replace("/", "\\");
                    // Uses the cached list without refreshing it. Callers outside DoWork need an
                    // earlier GetSMBFolders(true) call, or SMB paths are not recognised here.
                    var smbFolders = GetSMBFolders(false);
                    var isSMB = smbFolders.Where(x => fileName.StartsWith(x)).FirstOrDefault() != null;
                    if (isSMB)
                    {
                        // Example: with host nas1, "/Volumes/Lib/Rain" becomes "nas1/Lib/Rain" and
                        // then "\\nas1\Lib\Rain". Without a host it becomes "\\Lib\Rain".
                        var nas = FindNasServerForPath(Path.GetDirectoryName(fileName));
                        if (nas != null)
                        {
                            strMountFolder = "\\\\"+strFoldePath.Replace("/Volumes", nas).Replace("/", "\\");
                        }
                        else
                        {
                            strMountFolder = "\\\\" + strFoldePath.Replace("/Volumes/", "").Replace("/", "\\");
                        }
                    }
                }
                // The BASS channel type is overridden by the parser flags in the order WMA, AAC,
                // FLAC, so the last flag that is true decides the type.
                var strType = GetTypeStringWithChannelType((int)info.ctype);
                strType = parms.isWMA ? "WMA" : strType;
                strType = parms.isMP4 ? "AAC" : strType;
                strType = parms.isFLAC ? "FLAC" : strType;
                var strComments = elvezo.Permission.Permission.GetCommentsFromFile(fileName);
                
                string markers = "";
                // Marker texts are joined with ", ". When no marker info is loaded the field stays
                // empty.
                var marks = MarkerClass.LoadMarkerInfo(fileName);
                if (marks!=null)
                {
                    markers = String.Join(", ", marks.Select(x=>x.Text).ToArray());
                }
                
                // Defaults are rating 3, sync point 0 and is_split 0. On macOS the record stores
                // the mount folder and the raw path; elsewhere it stores the real folder and the
                // /Volumes-style host path. Category and directory both take the last folder
                // segment, and string Split always gives at least one element.
                var svm = new elvezo.Database.Domain.Entities.Sound
                {
                    id = null,
                    folder = Utils.IsMacOS() ? strMountFolder : strFoldePath,
                    group = "",
                    
                    comments = strComments,
                    filename = Path.GetFileName(fileName),
                   
                    description = Path.GetFileNameWithoutExtension(fileName),
                    sample_rate = (long?)info.freq,
                    path = Utils.IsMacOS() ? fileName : strHost,
                    length =   parms.length,
                    bit_depth =  (long?) info.origres,
                    channels =   info.chans,
                    date_added = DateTime.Now.ToShortDateString(),
                    is_edited = 0,
                    type = strType,
                    original_date = dateTime.ToShortDateString(),
                    sync_point = 0,
                    rating = 3,
                    markers = markers,
                    category = tags_folder.Length > 0 ? tags_folder[tags_folder.Length - 1] : "",
                    directory = tags_folder.Length > 0 ? tags_folder[tags_folder.Length - 1] : "",     //  "Directory" == Folder name where the file is located
                    is_split = 0
                };

                svm = ApplyMetadata(svm, extension, tags, ucsStruct, parms);

                return svm;
            
        }
        
        /// <summary>
        /// Import sound file with standard database operations (optimized for transaction usage)
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="strErrors"></param>
        /// <param name="isIgnoreInjectorPlaybackRegions"></param>
        /// <param name="importFolders">导入文件夹列表，用于黑名单管理</param>
        /// <returns></returns>
        private bool ImportSoundFile(string fileName, StringCollection strErrors, bool isIgnoreInjectorPlaybackRegions, List<string>? importFolders = null)
        {

            // 首先检查文件是否在黑名单中
            if (BlackListManager.IsFileBlacklisted(fileName, importFolders))
            {
                // A blacklisted file fails at once. Unlike ScanAudioFile, this method never adds
                // to the blacklist itself; DoWork does that when it gets false.
                return false;
            }

            // 检查文件是否可访问
            try
            {
                // The same exclusive-open test as ScanAudioFile. A file that is locked or
                // unreadable fails without being parsed.
                using var fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.None);
            }
            catch (Exception)
            {
                return false;
            }
            
            // The import-loop counterpart of ScanAudioFile. It uses the same parser dispatch but
            // passes the caller's IgnoreInjectorPlaybackRegions through, and it stores the record
            // through AddFileToDB using the prescan caches.
            var extension = Path.GetExtension(fileName);
            int tagsFileTypeId = 0;
            var parms = new ImportingParameter();
            parms.IgnoreInjectorPlaybackRegions = isIgnoreInjectorPlaybackRegions;
            
            using (var chunk = new ChunkParser())
            {

                if (extension.ToLower().CompareTo(".wav") == 0 || extension.ToLower().CompareTo(".bwf") == 0)
                {
                    tagsFileTypeId = chunk.ParseWaveTags(fileName, parms, strErrors);
                    if (tagsFileTypeId == -1)
                    {
                        tagsFileTypeId = chunk.ParseAifTags(fileName, parms, strErrors);
                    }
                    
                }
                else if (extension.ToLower().CompareTo(".mp3") == 0)
                {
                    tagsFileTypeId = chunk.ParseMp3Tags(fileName, parms, strErrors);
                }
                else if (extension.ToLower().CompareTo(".ogg") == 0)
                {
                    tagsFileTypeId = chunk.ParseOggTags(fileName, parms, strErrors);
                }
                else if (extension.ToLower().CompareTo(".aif") == 0)
                {
                    tagsFileTypeId = chunk.ParseAifTags(fileName, parms, strErrors);
                }
                else if (extension.ToLower().CompareTo(".aiff") == 0)
                {
                    tagsFileTypeId = chunk.ParseAifTags(fileName, parms, strErrors);
                }
                else if (extension.ToLower().CompareTo(".wma") == 0)
                {
                    tagsFileTypeId = chunk.ParseWmaTags(fileName, parms, strErrors);
                    
                }
                else if (extension.ToLower().CompareTo(".wmv") == 0)
                {
                    tagsFileTypeId = chunk.ParseWmaTags(fileName, parms, strErrors);
                    
                }
                else if (extension.ToLower().CompareTo(".m4a") == 0)
                {
                    tagsFileTypeId = chunk.ParseMP4Tags(fileName, parms, strErrors);
                    
                }
                else if (extension.ToLower().CompareTo(".mp4") == 0)
                {
                    tagsFileTypeId = chunk.ParseMP4Tags(fileName, parms, strErrors);
                    
                }
                else if (extension.ToLower().CompareTo(".aac") == 0)
                {
                    tagsFileTypeId = chunk.ParseMP4Tags(fileName, parms, strErrors);
                    
                }
                else if (extension.ToLower().CompareTo(".flac") == 0)
                {
                    tagsFileTypeId = chunk.ParseFLACTags(fileName, parms, strErrors);
                    
                }
                else if (extension.ToLower().CompareTo(".caf") == 0)
                {
                    tagsFileTypeId = 1;
                }
                else
                {
                    // The message is added, tagsFileTypeId stays 0, and the check below returns
                    // false.
                    strErrors.Add(fileName + " unsupported file extension");
                }

                // 如果变量为0表示读取元数据失败
                if (tagsFileTypeId == 0)
                {
                    return false;
                }

                // tagsFileTypeId is reused for the database result, so a 0 here means nothing was
                // stored.
                tagsFileTypeId = AddFileToDB(fileName, chunk.tags, parms, strErrors);

            }
         
            // 如果数据库添加失败，返回false
            if (tagsFileTypeId == 0)
            {
                return false;
            }
            
            return true;
            
            
        }
        
        /// <summary>
        /// Builds and stores one record from the prescan caches. It returns 0 when the file has no
        /// cached channel info or there is no database provider, and otherwise the value of
        /// AddSound. The record goes into _filesSVMDic before the metadata merge; because every
        /// Add* helper edits and returns the same object, the stored entry also carries the merged
        /// tags. Committing is left to DoWork.
        /// </summary>
        private int AddFileToDB(string fileName, IList<Tag> tags,
            ImportingParameter parms, StringCollection strErrors, string group = "")
        {

                BASS_CHANNELINFO info = null;
                // Channel info and length come only from the prescan, so this method must not run
                // before NewDetectSplitFiles or NewDetectSplitFilesParallel.
                if (_fileChannelInfos.ContainsKey(fileName))
                {
                    info = _fileChannelInfos[fileName];
                }

                if (_fileLengthDic.ContainsKey(fileName))
                {
                    parms.length = _fileLengthDic[fileName];
                }
                
                // A file BASS could not open during the prescan has a null or missing entry and is
                // not imported.
                if (info == null) return 0;
                
                // The same key rule as in CreateSound: the name up to the first underscore, then
                // cut at the first hyphen.
                UCSDataModel? ucsStruct = null;
                var strName = Path.GetFileNameWithoutExtension(fileName);
                var index = strName.IndexOf('_');
                if (index > 0)
                {
                    var strKeyWord = strName.Substring(0, index);
                    var idx = strKeyWord.IndexOf("-");
                    if (idx > 0)
                    {
                        strKeyWord = strKeyWord.Substring(0, idx);
                    }
                    UCSTreeViewModel.Instance.UCSCatIdDic.TryGetValue(strKeyWord, out ucsStruct);
                }
                
                

                var extension = Path.GetExtension(fileName);
                var strFoldePath = Path.GetDirectoryName(fileName);
                var tags_folder = strFoldePath.Split(Path.DirectorySeparatorChar);

                var dateTime = File.GetLastWriteTime(fileName);
                // The same host and mount path rewriting as in CreateSound. The two copies must be
                // changed together, or scanned and imported records will store different paths.
                string strHost =
                    Utils.GetNetworkPath(fileName).Replace("\\", "/").Replace("//", "/Volumes/"); // hostname in pc
                if (!strHost.StartsWith("/Volumes/"))
                    strHost = "/Volumes/" + strHost;
                var strRootFolder = Directory.GetDirectoryRoot(fileName);
                var strMountFolder = strFoldePath; // path in mac

                if ( !Utils.IsMacOS() && strRootFolder.StartsWith("\\\\" ) )
                {
                    strRootFolder = Directory.GetDirectoryRoot(strRootFolder).Substring(2);
                    var strTemp = strRootFolder.Substring(strRootFolder.LastIndexOf("\\") + 1);
                    strHost = fileName;
                    strHost = strHost.Replace(strRootFolder, strTemp);
                    strHost = strHost.Replace("\\\\", "\\").Replace("\\", "/");
                    strHost = "/Volumes" + strHost;

                }
                else
                {
                    strRootFolder = strRootFolder.Replace("\\", "");
                    strHost = strHost.Replace("/Volumes", "<PC " + strRootFolder + ">");
                    if (!strMountFolder.Contains("6TB_CPM"))
                    {
                        if (strMountFolder.StartsWith("/Users"))
                        {
                            strMountFolder = "<Mac Volume>" + strMountFolder;
                        }
                        else if (strMountFolder.StartsWith("/Volumes"))
                        {
                            strMountFolder = strMountFolder.Replace("/Volumes", "<Mac Volume>");
                        }
                    }
                    strMountFolder = strMountFolder.Replace("/", "\\");
                    
                    // Uses SMBFolders from the start of DoWork instead of the static cache.
                    bool isSMB = false;
                    foreach (var smbfolder in SMBFolders)
                    {
                        if (fileName.StartsWith(smbfolder))
                        {
                            isSMB = true;
                            break;
                        }
                    }
                    if (isSMB)
                    {
                        // Takes the first import item that occurs inside the folder path and has a
                        // known host. When several items fit, the dictionary's order decides which
                        // one is used.
                        string? strSmbPre = SMBFolder2Hostnames.Keys.Where(x => strFoldePath.Contains(x) && SMBFolder2Hostnames[x] != null).FirstOrDefault();
                        if (strSmbPre != null)
                        {
                            strMountFolder = "\\\\"+strFoldePath.Replace("/Volumes",  SMBFolder2Hostnames[strSmbPre]).Replace("/", "\\");
                        }
                        else
                        {
                            strMountFolder = "\\\\" + strFoldePath.Replace("/Volumes/", "").Replace("/", "\\");
                        }
                    }
                }
                var strType = GetTypeStringWithChannelType((int)info.ctype);
                strType = parms.isWMA ? "WMA" : strType;
                strType = parms.isMP4 ? "AAC" : strType;
                strType = parms.isFLAC ? "FLAC" : strType;
                // -1 marks an ordinary file and -3 a file the prescan detected as split, unlike
                // the 0 that CreateSound stores.
                int is_split = -1;
                if (_splitFiles.Contains(fileName))
                {
                    is_split = -3;
                }
                var strComments = elvezo.Permission.Permission.GetCommentsFromFile(fileName);
                
                string markers = "";
                var marks = MarkerClass.LoadMarkerInfo(fileName);
                if (marks!=null)
                {
                    markers = String.Join(", ", marks.Select(x=>x.Text).ToArray());
                }
                
                elvezo.Database.Domain.Entities.Sound svm = new elvezo.Database.Domain.Entities.Sound
                {
                    id = null,
                    folder = Utils.IsMacOS() ? strMountFolder : strFoldePath,
                    group = group,
                    
                    comments = strComments,
                    filename = Path.GetFileName(fileName),
                   
                    description = Path.GetFileNameWithoutExtension(fileName),
                    sample_rate = (long?)info.freq,
                    path = Utils.IsMacOS() ? fileName : strHost,
                    length =   parms.length,
                    bit_depth =  (long?) info.origres,
                    channels =   info.chans,
                    date_added = DateTime.Now.ToShortDateString(),
                    is_edited = 0,
                    type = strType,
                    original_date = dateTime.ToShortDateString(),
                    sync_point = 0,
                    rating = 3,
                    markers = markers,
                    category = tags_folder.Length > 0 ? tags_folder[tags_folder.Length - 1] : "",
                    directory = tags_folder.Length > 0 ? tags_folder[tags_folder.Length - 1] : "",     //  "Directory" == Folder name where the file is located
                    is_split = is_split
                };
                
                // Dictionary.Add throws on a repeated path. Paths are unique within a run because
                // the file list is a set and the cache is cleared in the constructor.
                _filesSVMDic.Add(fileName,svm);

                svm = ApplyMetadata(svm, extension, tags, ucsStruct, parms);


                // A missing provider returns 0 after the record was already put in _filesSVMDic.
                var dbProvider = ((App)Application.Current).GetDBProvider();
                if (dbProvider == null)
                {
                    return 0;
                }

                // 不在这里提交事务，让调用者处理
                return dbProvider.AddSound(svm).Result;
            
        }
        
        /// <summary>
        /// Merges tag chunks into the record in a fixed order, where later steps overwrite earlier
        /// ones; the steps are chosen by extension and by the import switches in the options. For
        /// WAV/BWF and AIF/AIFF the UCS lookup runs either before the chunk readers, so chunk
        /// values win, or last, so UCS values win, depending on IsUCSHigh. Finally, a missing
        /// sync_point or rating gets 0 or 3, and an empty or placeholder description falls back to
        /// the file name.
        /// </summary>
        private static elvezo.Database.Domain.Entities.Sound ApplyMetadata(elvezo.Database.Domain.Entities.Sound svm, string fileExt,
            IList<Tag> tags, UCSDataModel? ucsStruct,
            ImportingParameter parms)
        {
            // Holds the per-chunk import switches and IsUCSHigh, which together decide which
            // readers run and in what order.
            var rating = elvezo.Models.elvezoOptions.Instance.MetadataUCSOption;
            
            // 只收集AXML区域信息，但不自动设置marker
            // AXML区域被视为独立的、单独的音频文件，不需要强制标记
            if (fileExt.ToLower().CompareTo(".wav") == 0 || fileExt.ToLower().CompareTo(".bwf") == 0)
            {
                // With ID3 import off, track_title is cleared, so only a later chunk can fill it.
                if (rating.IsID3Import)
                {
                    svm = AddFileId3Parameters(svm, tags);
                }
                else
                {
                    svm.track_title = "";
                }

                if (rating.IsBextImport)
                {
                    svm = AddFileBextParameters(svm, tags, "WAV");
                }

                if (rating.IsNMIXImport)
                {
                    svm = AddFileNmixParameters(svm, tags);
                }

                if (rating.IsSNDMImport)
                {
                    svm = AddFileSndmParameters(svm, tags);
                }

                // UCS at low priority runs before LIST and iXML, so their category and subcategory
                // values can replace it.
                if (!rating.IsUCSHigh)
                {
                    svm = AddFileCatIDParameters(svm, ucsStruct);
                }

                if (rating.IsLISTImport)
                {
                    svm = AddFileLISTParameters(svm, tags);
                }

                if (rating.IsiXMLImport)
                {
                    svm = AddFileIxmlParameters(svm, tags);
                }

                // UCS at high priority runs after all chunk readers, so its non-empty fields win.
                if (rating.IsUCSHigh)
                {
                    svm = AddFileCatIDParameters(svm, ucsStruct);
                }

                // Region handling runs only when the parser counted AXML regions and the caller
                // did not ask to ignore them; ScanAudioFile always asks to ignore them.
                if (parms.countAxmlIndexes > 0 && !parms.IgnoreInjectorPlaybackRegions)
                {
                    if (parms.countAxmlIndexes == 1)
                    {
                        
                        // A single region reads its Description, Start and Time tags from the
                        // WAV.AXML chunk.
                        double start = 0.0f, time = 0.0f;
                        for (int v = 0; v < tags.Count; v++)
                        {
                            if (tags[v].Chunk.CompareTo("WAV.AXML") == 0)
                            {
                                if (tags[v].Name.CompareTo("Description") == 0)
                                {
                                    // Skips an empty description and the two literal placeholder
                                    // values, which would otherwise replace the file's
                                    // description.
                                    if (tags[v].Value.Length > 0 && (tags[v].Value != "Description") && (tags[v].Value != "Nuendo"))
                                    {
                                        svm.description = tags[v].Value;
                                    }
                                }
                                else if (tags[v].Name.CompareTo("Start") == 0)
                                {
                                    // TimeString returns negative codes on failure, and those are
                                    // treated as 0 here.
                                    start = TimeString(tags[v].Value);
                                    if (start < 0)
                                    {
                                        start = 0;
                                    }
                                }
                                else if (tags[v].Name.CompareTo("Time") == 0)
                                {
                                    time = TimeString(tags[v].Value);
                                    if (time < 0)
                                    {
                                        time = 0;
                                    }

                                    // The region is clamped to the file. Example: start 2 and time
                                    // 10 on an 8-second file give time 6.
                                    if (start + time > parms.length)
                                    {
                                        time = parms.length - start;
                                    }
                                }
                            }
                        }

                        // AXML区域独立处理：原AXML逻辑将Start=0处理为Start=Time，但出于独立处理AXML区域的需要，将取消此操作
                        if( start == 0 && time == 0 )
                        {
                            // No region bounds at all means the whole file.
                            time = parms.length;
                        } 
                        
                        
                        // Both branches set svm.length to parms.length rounded to two decimals,
                        // for example 12.3456 becomes 12.35, so the region bounds do not change
                        // the stored length.
                        if ((start == 0) && (Math.Abs(time - parms.length) <= 0.05))
                        {
                            svm.length = Math.Round(parms.length, 2);
                        }
                        else
                        {
                            
                            start = 0;
                            time = parms.length;
                            
                            svm.length = Math.Round(time, 2);
                        }
                    }
                    else
                    {
                        // With several regions, each Time tag counts one region and sets the
                        // length to the full file length. The last non-empty description wins
                        // here, without the placeholder filter of the single-region case.
                        double start = 0.0f, time = 0.0f;
                        int numAxmlMarkers = 1;
                        for (int v = 0; v < tags.Count; v++)
                        {

                            if (tags[v].Chunk.CompareTo("WAV.AXML") == 0)
                            {
                                if (tags[v].Name.CompareTo("Description") == 0)
                                {
                                    if (tags[v].Value.Length > 0)
                                    {
                                        svm.description = tags[v].Value;
                                    }
                                }
                                else if (tags[v].Name.CompareTo("Start") == 0)
                                {
                                    start = TimeString(tags[v].Value);
                                    if (start < 0)
                                    {
                                        // A Start that fails to parse after the first tag falls
                                        // back to the time summed so far; at the first tag it
                                        // falls back to 0.
                                        if (v>0)
                                        {
                                            start = time;
                                        }
                                        else
                                        {
                                            start = 0;
                                        }
                                    }
                                }
                                else if (tags[v].Name.CompareTo("Time") == 0)
                                {
                                    double itime = TimeString(tags[v].Value);
                                    
                                    if (itime < 0)
                                    {
                                        itime = 0;
                                    }

                                    // Clamps the region to the file the same way as the
                                    // single-region case.
                                    if (start + itime > parms.length)
                                    {
                                        itime = parms.length - start;
                                    }
                                    
                                    // AXML区域独立处理：取消原AXML逻辑中，对同一文件中，长度相近的连续下一个AXML区域的合并处理，防止相互影响
                                    // 其他垂直方向合并的逻辑继续保留
                                    numAxmlMarkers++;
                                    // The region bounds are reset to the whole file, so every
                                    // region ends up setting the same full length.
                                    start = 0;
                                    itime = parms.length;
                                    
                                    svm.length = Math.Round(itime, 2);
                                    // Convert.ToString of a null value gives an empty string, so a
                                    // missing sync_point becomes 0 and a missing rating becomes 3.
                                    if (System.Convert.ToString(svm.sync_point).Trim() == "")
                                    {
                                        svm.sync_point = 0;
                                    }
                                    if (System.Convert.ToString(svm.rating).Trim() == "")
                                    {
                                        svm.rating = 3;
                                    }

                                    // The running total is only used as the fallback start for a
                                    // later Start tag that fails to parse.
                                    time = time + itime;
                                }
                            }
                        }
                    }
                }
                else
                {
      
                    // Without region handling, the same defaults for a missing sync_point and
                    // rating are applied.
                    if (System.Convert.ToString(svm.sync_point).Trim() == "")
                    {
                        svm.sync_point = 0;
                    }
                    if (System.Convert.ToString(svm.rating).Trim() == "")
                    {
                        svm.rating = 3;
                    }

                }
                
               
            }
            else if (fileExt.ToLower().CompareTo(".mp3") == 0)
            {
                // ID3v1 is applied first and ID3v2 second, so a value found in both versions comes
                // from ID3v2.
                svm = AddFileMP3ID3v1Parameters(svm, tags);
                svm = AddFileMP3ID3v2Parameters(svm, tags);
                if (rating.IsUCSHigh)
                {
                    svm = AddFileCatIDParameters(svm, ucsStruct);
                }
            }
            else if (fileExt.ToLower().CompareTo(".ogg") == 0)
            {
                // The UCS lookup runs here only when it has high priority; for OGG, MP3, WMA, MP4
                // and FLAC the low-priority lookup is never applied.
                svm = AddFileOggParameters(svm, tags);
                if (rating.IsUCSHigh)
                {
                    svm = AddFileCatIDParameters(svm, ucsStruct);
                }
            }
            else if (fileExt.ToLower().CompareTo(".aif") == 0 || fileExt.ToLower().CompareTo(".aiff") == 0)
            {
                
                // AIF and AIFF follow the WAV order without the NMIX and LIST readers, and with
                // the AIF name chunks added.
                if (rating.IsID3Import)
                {
                    svm = AddFileId3Parameters(svm, tags);
                }
                else
                {
                    svm.track_title = "";
                }

                if (rating.IsBextImport)
                {
                    svm = AddFileBextParameters(svm, tags, "AIF");
                }

                
                // The AIF name, author, application and annotation chunks are read only when the
                // parser flagged at least one of them.
                if (parms.isAnno || parms.isAppl || parms.isAuth || parms.isName)
                {
                    svm = AddFileAifParameters(svm, tags);
                }
                
                if (rating.IsSNDMImport)
                {
                    svm = AddFileSndmParameters(svm, tags);
                }

                // The same low-priority UCS step as for WAV, placed before the iXML reader.
                if (!rating.IsUCSHigh)
                {
                    svm = AddFileCatIDParameters(svm, ucsStruct);
                }

                if (rating.IsiXMLImport)
                {
                    svm = AddFileIxmlParameters(svm, tags);
                }

                if (rating.IsUCSHigh)
                {
                    svm = AddFileCatIDParameters(svm, ucsStruct);
                }

                // AIF region handling uses the same rules as WAV but reads the AIF.AXML chunk.
                if ( parms.countAxmlIndexes > 0 && !parms.IgnoreInjectorPlaybackRegions)
                {
                    if (parms.countAxmlIndexes == 1)
                    {
                        
                        double start = 0.0f, time = 0.0f;
                        for (int v = 0; v < tags.Count; v++)
                        {
                            if (tags[v].Chunk.CompareTo("AIF.AXML") == 0)
                            {
                                if (tags[v].Name.CompareTo("Description") == 0)
                                {
                                    // The same empty and placeholder filter as the WAV
                                    // single-region case.
                                    if (tags[v].Value.Length > 0 && (tags[v].Value != "Description") && (tags[v].Value != "Nuendo"))
                                    {
                                        svm.description = tags[v].Value;
                                    }
                                }
                                else if (tags[v].Name.CompareTo("Start") == 0)
                                {
                                    start = TimeString(tags[v].Value);
                                    if (start < 0)
                                    {
                                        start = 0;
                                    }
                                }
                                else if (tags[v].Name.CompareTo("Time") == 0)
                                {
                                    time = TimeString(tags[v].Value);
                                    if (time < 0)
                                    {
                                        time = 0;
                                    }

                                    if (start + time > parms.length)
                                    {
                                        time = parms.length - start;
                                    }
                                    
                                }
                            }
                        }

                        if (start == 0 && time == 0)
                        {
                            time = parms.length;
                        }
                        
                        // As with WAV, both outcomes store the full length rounded to two
                        // decimals.
                        if ((start == 0) && (Math.Abs(time - parms.length) <= 0.05))
                        {
                            svm.length =Math.Round(parms.length, 2);
                        }
                        else
                        {
                            start = 0;
                            time = parms.length;
                            svm.length = Math.Round(time, 2);
                            
                        }
                        if (System.Convert.ToString(svm.sync_point).Trim() == "")
                        {
                            svm.sync_point = 0;
                        }

                        if (System.Convert.ToString(svm.rating).Trim() == "")
                        {
                            svm.rating = 3;
                        }
                    }
                    else
                    {
                        // The multi-region AIF loop repeats the WAV rules, with the last non-empty
                        // description winning.
                        double start = 0.0f, time = 0.0f;
                        int numAxmlMarkers = 1;
                        for (int v = 0; v < tags.Count; v++)
                        {

                            // Like the single-region branch above, this multi-region AIFF loop
                            // matches "AIF.AXML" tags.
                            if (tags[v].Chunk.CompareTo("AIF.AXML") == 0)
                            {
                                if (tags[v].Name.CompareTo("Description") == 0)
                                {
                                    if (tags[v].Value.Length > 0)
                                    {
                                        svm.description = tags[v].Value;
                                    }
                                }
                                else if (tags[v].Name.CompareTo("Start") == 0)
                                {
                                    // Same fallback for a bad Start as in the WAV loop.
                                    start = TimeString(tags[v].Value);
                                    if (start < 0)
                                    {
                                        if (v>0)
                                        {
                                            start = time;
                                        }
                                        else
                                        {
                                            start = 0;
                                        }
                                    }
                                }
                                else if (tags[v].Name.CompareTo("Time") == 0)
                                {
                                    double itime = TimeString(tags[v].Value);
                                    
                                    if (itime < 0)
                                    {
                                        itime = 0;
                                    }

                                    if (start + itime > parms.length)
                                    {
                                        itime = parms.length - start;
                                    }
                                    

                                    // Each region resets the bounds to the whole file and stores
                                    // the full length.
                                    numAxmlMarkers++;
                                    start = 0;
                                    itime = parms.length;
                                    
                                    svm.length = Math.Round(itime, 2);
                                    if (System.Convert.ToString(svm.sync_point).Trim() == "")
                                    {
                                        svm.sync_point = 0;
                                    }
                                    if (System.Convert.ToString(svm.rating).Trim() == "")
                                    {
                                        svm.rating = 3;
                                    }

                                    time = time + itime;
                                    
                                }
                                

                            }


                        }

                    }
                }
                else
                {
      
                    // Without region handling, the defaults 0 and 3 are applied for a missing sync
                    // point and rating.
                    if (System.Convert.ToString(svm.sync_point).Trim() == "")
                    {
                        svm.sync_point = 0;
                    }
                    if (System.Convert.ToString(svm.rating).Trim() == "")
                    {
                        svm.rating = 3;
                    }

                }
               
            }
            else if (fileExt.ToLower().CompareTo(".aiff") == 0)
            {
                svm = AddFileAifParameters(svm, tags);
                if (rating.IsUCSHigh)
                {
                    svm = AddFileCatIDParameters(svm, ucsStruct);
                }

                
            }
            else if (fileExt.ToLower().CompareTo(".wma") == 0 || fileExt.ToLower().CompareTo(".wmv") == 0)
            {
                // WMV files use the WMA reader because both are parsed by ParseWmaTags.
                svm = AddFileWmaParameters(svm, tags);
                if (rating.IsUCSHigh)
                {
                    svm = AddFileCatIDParameters(svm, ucsStruct);
                }
                
                
            }
            else if (fileExt.ToLower().CompareTo(".m4a") == 0 || fileExt.ToLower().CompareTo(".mp4") == 0 || fileExt.ToLower().CompareTo(".aac") == 0)
            {
                // M4A, MP4 and AAC share the MP4 reader, matching the shared ParseMP4Tags
                // dispatch.
                svm = AddFileMP4Parameters(svm, tags);
                if (rating.IsUCSHigh)
                {
                    svm = AddFileCatIDParameters(svm, ucsStruct);
                }
              
            }
            else if (fileExt.ToLower().CompareTo(".flac") == 0)
            {
                svm = AddFileFLACParameters(svm, tags);
                if (rating.IsUCSHigh)
                {
                    svm = AddFileCatIDParameters(svm, ucsStruct);
                }

              
            }
            

            // Every type except WAV and BWF gets the sync_point and rating defaults here as well;
            // WAV and BWF already received them in their own branch.
            if (fileExt.ToLower().CompareTo(".wav") != 0 && fileExt.ToLower().CompareTo(".bwf") != 0)
            {
                var description = svm.description;

                description = description.Trim();

                if (System.Convert.ToString(svm.sync_point).Trim() == "")
                {
                    svm.sync_point = 0;
                }
                if (System.Convert.ToString(svm.rating).Trim() == "")
                {
                    svm.rating = 3;
                }
            }
            

            // An empty, null or "description" value (in any case) falls back to the file name
            // without its extension.
            if (svm.description == null || svm.description == "" || svm.description.ToLower() == "description")
            {
                svm.description = Path.GetFileNameWithoutExtension(svm.filename);
            }
            

            return svm;
        }

        /// <summary>
        /// Returns the folder unchanged when a new import uses drive letters, on macOS, or when an
        /// existing import does not use the drive id. The &amp;&amp; binds tighter than ||, so the
        /// first test reads as (new import and drive letters) or macOS. In every other case it
        /// returns the volume-serial form.
        /// </summary>
        public string EncodePath(string strFolderPath)
        {
            if (_importOption.IsNewImport && _ImportResult.IsUseDriveLetter || Utils.IsMacOS())
            {
                return strFolderPath;
            }

            if (_importOption.IsExistingImport && _importOption.ImportItem.IsUseDriveID==false)
            {
                return strFolderPath;
            }
            
            var rootPath = Path.GetPathRoot(strFolderPath);
            var volumeID = Utils.GetVolumeSerialNumber(rootPath);
            // Example: D:\Sounds\Rain on a volume whose serial is S becomes "<-S>::\Sounds\Rain";
            // only the root is replaced.
            var strEncodedPath ="<-"+volumeID + ">::\\" + strFolderPath.Substring(rootPath.Length);
            return strEncodedPath;
        }
        
        /// <summary>
        /// Maps FLAC chunk tags onto record fields. The second if chain is independent of the
        /// first, so each tag is checked against both sets of names.
        /// </summary>
        private static elvezo.Database.Domain.Entities.Sound AddFileFLACParameters(elvezo.Database.Domain.Entities.Sound svm, IList<Tag> tags)
        {
            for (int u = 0; u < tags.Count; u++)
            {
                if (tags[u].Chunk.CompareTo("FLAC") == 0)
                {
                    if (tags[u].Name.CompareTo("Album") == 0)
                    {
                        svm.cd_title = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Artist") == 0)
                    {
                        svm.artist = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Description") == 0)
                    {
                        svm.description = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Date") == 0)
                    {
                        svm.original_date = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Contact") == 0)
                    {
                        // Contact and Comment replace the current values only when they are not
                        // empty.
                        if (tags[u].Value.Length > 0)
                        {
                            svm.originator = tags[u].Value;
                        }
                    }
                    else if (tags[u].Name.CompareTo("Comment") == 0)
                    {
                        if (tags[u].Value.Length > 0)
                        {
                            svm.comments = tags[u].Value;
                        }
                    }
                    else if (tags[u].Name.CompareTo("Location") == 0)
                    {
                        svm.location = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Publisher") == 0)
                    {
                        svm.publisher = tags[u].Value;
                    }


                    if (tags[u].Name.CompareTo("Title") == 0)
                    {
                        svm.track_title = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Composer") == 0)
                    {
                        svm.composer = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Genre") == 0)
                    {
                        svm.genre = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Version") == 0)
                    {
                        svm.episode = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Copyright") == 0)
                    {
                        svm.copyright = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Organization") == 0)
                    {
                        svm.manufacturer = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Notes") == 0)
                    {
                        svm.notes = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Isrc") == 0)
                    {
                        svm.unique_id = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("License") == 0)
                    {
                        // License also writes notes, so whichever of Notes and License comes later
                        // in the tag list wins.
                        svm.notes = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Track") == 0)
                    {
                        // A track number that fails to parse is stored as 0.
                        svm.cue_number = (long?)(long.TryParse(tags[u].Value, out long lret) ? lret : 0);
                    }
                }
            }

            return svm;
        }
        
        /// <summary>
        /// Maps MP4 chunk tags. Title fills both track_title and description, Comment is ignored,
        /// and Description goes into comments.
        /// </summary>
        private static elvezo.Database.Domain.Entities.Sound AddFileMP4Parameters(elvezo.Database.Domain.Entities.Sound svm, IList<Tag> tags)
        {
            for (int u = 0; u < tags.Count; u++)
            {
                if (tags[u].Chunk.CompareTo("MP4") == 0)
                {
                    if (tags[u].Name.CompareTo("Title") == 0)
                    {
                        svm.track_title = tags[u].Value;
                        svm.description = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Artist") == 0)
                    {
                        svm.artist = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Album") == 0)
                    {
                        svm.cd_title = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Comment") == 0)
                    {
                    }
                    else if (tags[u].Name.CompareTo("Track") == 0)
                    {
                        svm.cue_number = (long?)(long.TryParse(tags[u].Value, out long lret) ? lret : 0);
                    }
                    else if (tags[u].Name.CompareTo("Genre") == 0)
                    {
                        svm.genre = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Year") == 0)
                    {
                        svm.original_date = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Description") == 0)
                    {
                        svm.comments = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Publisher") == 0)
                    {
                        svm.publisher = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Composer") == 0)
                    {
                        svm.composer = tags[u].Value;
                    }

                }
            }

            return svm;
        }

        /// <summary>
        /// Maps WMA chunk tags with the same field mapping as the MP4 reader.
        /// </summary>
        private static elvezo.Database.Domain.Entities.Sound AddFileWmaParameters(elvezo.Database.Domain.Entities.Sound svm, IList<Tag> tags)
        {
            for (int u = 0; u < tags.Count; u++)
            {
                if (tags[u].Chunk.CompareTo("WMA") == 0)
                {
                    if (tags[u].Name.CompareTo("Title") == 0)
                    {
                        svm.track_title = tags[u].Value;
                        svm.description = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Artist") == 0)
                    {
                        svm.artist = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Album") == 0)
                    {
                        svm.cd_title = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Comment") == 0)
                    {
                    }
                    else if (tags[u].Name.CompareTo("Track") == 0)
                    {
                        svm.cue_number = (long?)(long.TryParse(tags[u].Value, out long lret) ? lret : 0);
                    }
                    else if (tags[u].Name.CompareTo("Genre") == 0)
                    {
                        svm.genre = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Year") == 0)
                    {
                        svm.original_date = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Description") == 0)
                    {
                        svm.comments = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Publisher") == 0)
                    {
                        svm.publisher = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Composer") == 0)
                    {
                        svm.composer = tags[u].Value;
                    }

                }
            }

            return svm;
        }
        
        /// <summary>
        /// Maps AIF text chunks. NAME fills description only when it is not empty, AUTH fills
        /// artist, ANNO fills comments, and APPL changes nothing.
        /// </summary>
        private static elvezo.Database.Domain.Entities.Sound AddFileAifParameters(elvezo.Database.Domain.Entities.Sound svm, IList<Tag> tags)
        {
            for (int u = 0; u < tags.Count; u++)
            {
                if (tags[u].Chunk.CompareTo("AIF.NAME") == 0)
                {
                    if (tags[u].Name.CompareTo("Description") == 0)
                    {
                        if (tags[u].Value.Length > 0)
                        {
                            svm.description = tags[u].Value;
                        }

                    }
                }
                else if (tags[u].Chunk.CompareTo("AIF.AUTH") == 0)
                {
                    if (tags[u].Name.CompareTo("Description") == 0)
                    {
                        svm.artist = tags[u].Value;
                    }
                }
                else if (tags[u].Chunk.CompareTo("AIF.APPL") == 0)
                {
                    if (tags[u].Name.CompareTo("Description") == 0)
                    {
                    }
                }
                else if (tags[u].Chunk.CompareTo("AIF.ANNO") == 0)
                {
                    if (tags[u].Name.CompareTo("Description") == 0)
                    {
                        svm.comments = tags[u].Value;
                    }
                }
            }

            return svm;
        }

        /// <summary>
        /// Maps Vorbis comment tags by exact upper-case names; VERSION goes into take and
        /// TRACKNUMBER into cue_number.
        /// </summary>
        private static elvezo.Database.Domain.Entities.Sound AddFileOggParameters(elvezo.Database.Domain.Entities.Sound svm, IList<Tag> tags)
        {
            for (int u = 0; u < tags.Count; u++)
            {
                if (tags[u].Chunk.CompareTo("OGG.VORBIS") == 0)
                {
                    if (tags[u].Name.CompareTo("TITLE") == 0)
                    {
                        svm.track_title = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("ARTIST") == 0)
                    {
                        svm.artist = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("ALBUM") == 0)
                    {
                        svm.cd_title = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("VERSION") == 0)
                    {
                        svm.take = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("TRACKNUMBER") == 0)
                    {
                        svm.cue_number = (long?)(long.TryParse(tags[u].Value, out long lret) ? lret : 0);
                    }
                    else if (tags[u].Name.CompareTo("DESCRIPTION") == 0)
                    {
                        if (tags[u].Value.Length > 0)
                        {
                            svm.description = tags[u].Value;
                        }
                    }
                    else if (tags[u].Name.CompareTo("GENRE") == 0)
                    {
                        svm.genre = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("DATE") == 0)
                    {
                        svm.original_date = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("LOCATION") == 0)
                    {
                        svm.location = tags[u].Value;
                    }
                }
            }

            return svm;
        }
        
        /// <summary>
        /// Replaces category, subcategory and short id with the UCS entry's values, but only those
        /// that are not empty strings. A null entry leaves the record untouched.
        /// </summary>
        private static elvezo.Database.Domain.Entities.Sound AddFileCatIDParameters(elvezo.Database.Domain.Entities.Sound svm, UCSDataModel? ucsStruct)
        {
            if (ucsStruct != null)
            {
                var strCategory = Convert.ToString(svm.category);
                var strSubCategory = Convert.ToString(svm.subcategory);
                var strCatId = Convert.ToString(svm.short_id);
                if (ucsStruct.Category != "")
                {
                    strCategory = ucsStruct.Category;
                }

                if (ucsStruct.SubCategory != "")
                {
                    strSubCategory = ucsStruct.SubCategory;
                }

                if (ucsStruct.CatShort != "")
                {
                    strCatId = ucsStruct.CatShort;
                }

                svm.category = strCategory;
                svm.subcategory = strSubCategory;
                svm.short_id = strCatId;
            }
            
            return svm;
        }
        
        /// <summary>
        /// Maps ID3v2 tags from MP3 files. Title fills both track_title and description,
        /// Description goes into comments, and Ufid into unique_id.
        /// </summary>
        private static elvezo.Database.Domain.Entities.Sound AddFileMP3ID3v2Parameters(elvezo.Database.Domain.Entities.Sound svm, IList<Tag> tags)
        {
            for (int u = 0; u < tags.Count; u++)
            {
                if (tags[u].Chunk.CompareTo("MP3.ID3v2") == 0)
                {
                    if (tags[u].Name.CompareTo("Title") == 0)
                    {
                        svm.track_title = tags[u].Value;
                        svm.description = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Artist") == 0)
                    {
                        svm.artist = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Album") == 0)
                    {
                        svm.cd_title = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Category") == 0)
                    {
                        svm.category = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Sub_Category") == 0)
                    {
                        svm.subcategory = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Track") == 0)
                    {
                        svm.cue_number = (long?)(long.TryParse(tags[u].Value, out long lret) ? lret : 0);
                    }
                    else if (tags[u].Name.CompareTo("Genre") == 0)
                    {
                        svm.genre = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Year") == 0)
                    {
                        svm.original_date = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Description") == 0)
                    {
                        svm.comments = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Publisher") == 0)
                    {
                        svm.publisher = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Composer") == 0)
                    {
                        svm.composer = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Bpm") == 0)
                    {
                        // A tempo that fails to parse is stored as 0.
                        svm.bpm = (long)(long.TryParse(tags[u].Value, out long lret) ? lret : 0);
                    }
                    else if (tags[u].Name.CompareTo("Mood") == 0)
                    {
                        svm.mood = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Ufid") == 0)
                    {
                        svm.unique_id = tags[u].Value;
                    }
                }
            }

            return svm;
        }

        /// <summary>
        /// Maps ID3v1 tags from MP3 files; this reader runs before the ID3v2 reader, which can
        /// overwrite its values.
        /// </summary>
        private static elvezo.Database.Domain.Entities.Sound AddFileMP3ID3v1Parameters(elvezo.Database.Domain.Entities.Sound svm, IList<Tag> tags)
        {
            for (int u = 0; u < tags.Count; u++)
            {
                if (tags[u].Chunk.CompareTo("MP3.ID3v1") == 0)
                {
                    if (tags[u].Name.CompareTo("Title") == 0)
                    {
                        svm.track_title = tags[u].Value;
                        svm.description = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Artist") == 0)
                    {
                        svm.artist = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Album") == 0)
                    {
                        svm.cd_title = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Category") == 0)
                    {
                        svm.category = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Sub_Category") == 0)
                    {
                        svm.subcategory = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Track") == 0)
                    {
                        svm.cue_number = (long?)(long.TryParse(tags[u].Value, out long lret) ? lret : 0);
                    }
                    else if (tags[u].Name.CompareTo("Genre") == 0)
                    {
                        svm.genre = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Year") == 0)
                    {
                        svm.original_date = tags[u].Value;
                    }
                }
            }

            return svm;
        }

        /// <summary>
        /// Maps iXML tags from either WAV or AIF files. The first chain covers broadcast-wave style
        /// names, and the independent second chain covers the media and musical names. The time
        /// reference is stored as timecode only when it is positive.
        /// </summary>
        private static elvezo.Database.Domain.Entities.Sound AddFileIxmlParameters(elvezo.Database.Domain.Entities.Sound svm, IList<Tag> tags)
        {
            var ptype = "";
            UInt32 result = 0;
            bool b = false;
            long tsamples = 0;

            for (int u = 0; u < tags.Count; u++)
            {
                if (tags[u].Chunk.CompareTo("WAV.IXML.BWF") == 0 || tags[u].Chunk.CompareTo("AIF.IXML.BWF") == 0)
                {
                    if (tags[u].Name.CompareTo("Description") == 0 && tags[u].Value != "Nuendo" && tags[u].Value != "Description")
                    {
                        svm.description = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("OriginationDate") == 0)
                    {
                        svm.original_date = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("OriginationTime") == 0)
                    {
                        svm.origination_time = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("TimeReferenceHigh") == 0)
                    {
                        // High ORs its value shifted by 32 bits into tsamples, and Low replaces
                        // tsamples outright. So the high half survives only when High comes after
                        // Low; for example, Low 100 then High 1 gives 4294967396.
                        b = UInt32.TryParse(tags[u].Value, out result);
                        if (b)
                        {
                            tsamples |= ((long)result << 32);
                        }
                    }
                    else if (tags[u].Name.CompareTo("TimeReferenceLow") == 0)
                    {
                        b = UInt32.TryParse(tags[u].Value, out result);
                        if(b)
                        {
                            tsamples = (long)result;
                        }
                    }
                    else if (tags[u].Name.CompareTo("Originator") == 0)
                    {
                        svm.originator = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("OriginatorReference") == 0)
                    {
                        svm.originator_ref = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("CodingHistory") == 0)
                    {
                        svm.coding_history = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Umid") == 0)
                    {
                        svm.unique_id = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Scene") == 0)
                    {
                        svm.scene = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Take") == 0)
                    {
                        svm.take = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Tape") == 0)
                    {
                        svm.tape = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Project") == 0)
                    {
                        svm.project_name = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("TimecodeFlag") == 0)
                    {
                        ptype = tags[u].Value;
                        // The timecode flag NDF is shortened to ND. The flag is appended to the
                        // speed, so it must come before the Speed tag to take effect.
                        if (ptype == "NDF" )
                        {
                            ptype = "ND";
                        }
                    }
                    else if (tags[u].Name.CompareTo("Speed") == 0)
                    {
                        var frameRate = tags[u].Value;
                        // Known rational speeds become decimal text, and others are kept as
                        // written. Example: "30000/1001" after a flag of NDF gives "29.97 ND";
                        // with no flag seen yet it gives "29.97 " with a trailing space.
                        if (frameRate == "24000/1001")
                        {
                            frameRate = "23.97";
                        }
                        else if (frameRate == "24/1")
                        {
                            frameRate = "24";
                        }
                        else if (frameRate == "25/1")
                        {
                            frameRate = "25";
                        }
                        else if (frameRate == "30000/1001")
                        {
                            frameRate = "29.97";
                        }
                        else if (frameRate == "30/1")
                        {
                            frameRate = "30";
                        }

                        frameRate = frameRate + " " + ptype;

                        
                        svm.frame_rate = frameRate;
                    }
                    else if (tags[u].Name.CompareTo("Note") == 0)
                    {
                        svm.notes = tags[u].Value;
                    }

                    if (tags[u].Name.CompareTo("MediaAlbum") == 0)
                    {
                        svm.cd_title = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("AudioCDName") == 0)
                    {
                        svm.cd_title = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("AudioActor") == 0)
                    {
                        svm.composer = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("MediaCategoryPost") == 0)
                    {
                        svm.category = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("MusicalCategory") == 0)
                    {
                        svm.subcategory = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("MusicalInstrument") == 0)
                    {
                        svm.keywords = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("MediaComment") == 0)
                    {
                        svm.comments = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("MediaLibraryName") == 0)
                    {
                        svm.library = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("MediaRecordingLocation") == 0)
                    {
                        svm.location = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("MediaCompany") == 0)
                    {
                        svm.publisher = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("MediaTrackTitle") == 0)
                    {
                        svm.track_title = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("MediaArtist") == 0)
                    {
                        svm.artist = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("AudioSoundEditor") == 0)
                    {
                        svm.designer = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("MediaGenre") == 0)
                    {
                        svm.genre = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("AudioEpisode") == 0)
                    {
                        svm.episode = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("MediaTrackNumber") == 0)
                    {
                        svm.cue_number = (long?)(long.TryParse(tags[u].Value, out long lret) ? lret : 0);
                    }
                    else if (tags[u].Name.CompareTo("MediaRating") == 0)
                    {
                        // A rating that fails to parse is stored as 0, not as the default 3,
                        // because the later default only replaces a null value.
                        svm.rating = (long?)(long.TryParse(tags[u].Value, out long lret) ? lret : 0);
                    }
                    else if (tags[u].Name.CompareTo("AudioSyncpoint") == 0)
                    {
                        svm.sync_point = (long?)(long.TryParse(tags[u].Value, out long lret) ? lret : 0);
                    }
                    else if (tags[u].Name.CompareTo("SmfCopyRight") == 0)
                    {
                        svm.copyright = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("AudioSoundMixer") == 0)
                    {
                        svm.recordist = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("MediaLibraryManufacturerName") == 0)
                    {
                        svm.manufacturer = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("MediaRecordingMethod") == 0)
                    {
                        svm.microphone = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Name") == 0)
                    {
                        svm.track_title = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("ChannelIndex") == 0)
                    {
                        svm.cue_number = (long?)(long.TryParse(tags[u].Value, out long lret) ? lret : 0);
                    }
                    else if (tags[u].Name.CompareTo("MusicalCharacter") == 0)
                    {
                        svm.mood = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("MusicalTempo") == 0)
                    {
                        // The tempo is parsed with the current culture, unlike the ACID tempo,
                        // which uses the invariant culture.
                        svm.bpm = (double?)(double.TryParse(tags[u].Value, out double lret) ? lret : 0);
                    }
                    else if (tags[u].Name.CompareTo("MediaTemplateCategory") == 0)
                    {
                        svm.short_id = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("MusicalStyle") == 0)
                    {
                        svm.style = tags[u].Value;
                    }
                }

            }

            // A zero or missing time reference keeps the previous timecode.
            if (tsamples > 0)
            {
                svm.timecode = tsamples;
                
            }
            
            return svm;
        }

        /// <summary>
        /// Maps WAV LIST chunk tags. The two if chains are independent, so each tag is checked
        /// against both lists of names.
        /// </summary>
        private static elvezo.Database.Domain.Entities.Sound AddFileLISTParameters(elvezo.Database.Domain.Entities.Sound svm, IList<Tag> tags)
        {
            for (int u = 0; u < tags.Count; u++)
            {
                if (tags[u].Chunk.CompareTo("WAV.LIST") == 0)
                {

                    if (tags[u].Name.CompareTo("CD_Title") == 0)
                    {
                        svm.cd_title = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Artist") == 0)
                    {
                        svm.artist = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Original_Date") == 0)
                    {
                        svm.original_date = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Originator") == 0)
                    {
                        svm.originator = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Category") == 0)
                    {
                        svm.category = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Comments") == 0)
                    {
                        svm.comments = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Library") == 0)
                    {
                        svm.library = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Location") == 0)
                    {
                        svm.location = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Track_Title") == 0)
                    {
                        svm.track_title = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Designer") == 0)
                    {
                        svm.designer = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("ProjectName") == 0)
                    {
                        svm.project_name = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Publisher") == 0)
                    {
                        svm.publisher = tags[u].Value;
                    }
                    if (tags[u].Name.CompareTo("Genre") == 0)
                    {
                        svm.genre = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Sub_Category") == 0)
                    {
                        svm.subcategory = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Copyright") == 0)
                    {
                        svm.copyright = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Recordist") == 0)
                    {
                        svm.recordist = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Keywords") == 0)
                    {
                        svm.keywords = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Manufacturer") == 0)
                    {
                        svm.manufacturer = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Microphone") == 0)
                    {
                        svm.microphone = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Notes") == 0)
                    {
                        svm.notes = tags[u].Value;
                    }
                }
            }

            return svm;
        }

        /// <summary>
        /// Maps SNDM chunk tags from WAV or AIF files; CategoryShort goes into subcategory.
        /// </summary>
        private static elvezo.Database.Domain.Entities.Sound AddFileSndmParameters(elvezo.Database.Domain.Entities.Sound svm, IList<Tag> tags)
        {
            for (int u = 0; u < tags.Count; u++)
            {
                if (tags[u].Chunk.CompareTo("WAV.SNDM") == 0 || tags[u].Chunk.CompareTo("AIF.SNDM") == 0)
                {
                    if (tags[u].Name.CompareTo("Artist") == 0)
                    {
                        svm.artist = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Category") == 0)
                    {
                        svm.category = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("CategoryShort") == 0)
                    {
                        svm.subcategory = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Comment") == 0)
                    {
                        svm.comments = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Composer") == 0)
                    {
                        svm.composer = tags[u].Value;

                    }
                    else if (tags[u].Name.CompareTo("Description") == 0)
                    {
                        svm.description = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Designer") == 0)
                    {
                        svm.designer = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Genre") == 0)
                    {
                        svm.genre = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Originator") == 0)
                    {
                        svm.originator = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Library") == 0)
                    {
                        svm.library = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Location") == 0)
                    {
                        svm.location = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("ProjectName") == 0)
                    {
                        svm.project_name = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Publisher") == 0)
                    {
                        svm.publisher = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("CdTitle") == 0)
                    {
                        svm.cd_title = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("CopyRight") == 0)
                    {
                        svm.copyright = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Recordist") == 0)
                    {
                        svm.recordist = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Keywords") == 0)
                    {
                        svm.keywords = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Manufacturer") == 0)
                    {
                        svm.manufacturer = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Microphone") == 0)
                    {
                        svm.microphone = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Notes") == 0)
                    {
                        svm.notes = tags[u].Value;
                    }
                }
            }

            return svm;
        }
        
        /// <summary>
        /// Takes only the first NMIX description and stops the loop there.
        /// </summary>
        private static elvezo.Database.Domain.Entities.Sound AddFileNmixParameters(elvezo.Database.Domain.Entities.Sound svm, IList<Tag> tags)
        {
            for (int u = 0; u < tags.Count; u++)
            {
                if (tags[u].Chunk.CompareTo("WAV.NMIX") == 0)
                {
                    if (tags[u].Name.CompareTo("Description") == 0)
                    {
                        svm.description = tags[u].Value;
                        break;
                    }
                }
            }

            return svm;
        }

        /// <summary>
        /// Reads the BEXT chunk whose name starts with the given prefix, such as "WAV.BEXT". It
        /// then parses the description for scene, take, speed, tape, note and project values, which
        /// replace the record's fields only when they are not empty.
        /// </summary>
        private static elvezo.Database.Domain.Entities.Sound AddFileBextParameters(elvezo.Database.Domain.Entities.Sound svm, IList<Tag> tags, string prefix)
        {
            var description = "";
            UInt32 result = 0;
            bool b = false;
            long tsamples = 0;
            
            for (int u = 0; u < tags.Count; u++)
			{
				// The chunk name is built from the prefix, so WAV and AIF files each read only
				// their own BEXT chunk.
				if (tags[u].Chunk.CompareTo(prefix+".BEXT") == 0)
				{
					if (tags[u].Name.CompareTo("Description") == 0 && tags[u].Value != "Description" && tags[u].Value != "Nuendo")
					{
						description = tags[u].Value;
						svm.description = description;
					}
					else if (tags[u].Name.CompareTo("OriginationDate") == 0)
					{
						svm.original_date = tags[u].Value;
					}
					else if (tags[u].Name.CompareTo("TimeReferenceHigh") == 0)
					{
                        // The same time reference rule as in the iXML reader: Low replaces the
                        // value and High ORs into it.
                        b = UInt32.TryParse(tags[u].Value, out result);
						if (b)
                            tsamples |= ((long)result << 32);
					}
					else if (tags[u].Name.CompareTo("TimeReferenceLow") == 0)
					{
                        b = UInt32.TryParse(tags[u].Value, out result);
                        if(b)
                             tsamples = (long)result;
					}
					else if (tags[u].Name.CompareTo("Originator") == 0)
					{
						svm.originator = tags[u].Value;
					}
					else if (tags[u].Name.CompareTo("OriginatorReference") == 0)
					{
						svm.originator_ref = tags[u].Value;
					}
					else if (tags[u].Name.CompareTo("CodingHistory") == 0)
					{
						svm.coding_history = tags[u].Value;
					}
				}
			}

            if (tsamples > 0)
            {
                svm.timecode = tsamples;
            }

            // Without a usable description there is nothing more to parse.
            if (description.Length == 0) return svm;

            var nType = 1; 
            
            char[] newLineDelimiter = { '\n' };
            char[] spaceDelimiter = { ' ' };
            char[] equalDelimiter = { '=' };
            
            // A description with several lines is read one key=value pair per line. A single-line
            // description is split on spaces and handed to ExtractSpacedToken, so that a value may
            // contain spaces.
            var descItems1 = description.Split(newLineDelimiter);
            // A description of one line is read as space-separated key=value words.
            if (descItems1.Length == 1)
            {
                descItems1 = description.Split(spaceDelimiter);
                if (descItems1.Length == 0) return svm;
                nType = 0;
            }

            string strScene = "", strTake = "", strSpeed = "", strTape = "", strNote = "", strProject = "";
            if (nType == 1)
            {
                
                for (int l = 0; l < descItems1.Length; l++)
                {
                    string[] energy_tmp_items = descItems1[l].Split(equalDelimiter);
                    // A key needs at least four characters and is matched either whole or with its
                    // first character dropped, case-insensitively. Example: "sSCENE=12" gives
                    // scene "12", and "TAKE=3" gives take "3".
                    if (energy_tmp_items.Length > 1 && energy_tmp_items[0].Length>=4)
                    {
                        string strKey = energy_tmp_items[0].Substring(1);
                        if (strKey.ToLower().CompareTo("scene") == 0 || energy_tmp_items[0].ToLower().CompareTo("scene") == 0)
                        {
                            strScene = energy_tmp_items[1].Trim();
                        }
                        else if (strKey.ToLower().CompareTo("take") == 0 || energy_tmp_items[0].ToLower().CompareTo("take") == 0)
                        {
                            strTake = energy_tmp_items[1].Trim();
                        }
                        else if (strKey.ToLower().CompareTo("speed") == 0 || energy_tmp_items[0].ToLower().CompareTo("speed") == 0)
                        {
                            strSpeed = energy_tmp_items[1].Trim();
                        }
                        else if (strKey.ToLower().CompareTo("tape") == 0 || energy_tmp_items[0].ToLower().CompareTo("tape") == 0)
                        {
                            strTape = energy_tmp_items[1].Trim();
                        }
                        else if (strKey.ToLower().CompareTo("project") == 0 || energy_tmp_items[0].ToLower().CompareTo("project") == 0)
                        {
                            strProject = energy_tmp_items[1].Trim();
                        }
                        else if (strKey.ToLower().CompareTo("note") == 0 || energy_tmp_items[0].ToLower().CompareTo("note") == 0)
                        {
                            strNote = energy_tmp_items[1].Trim();
                        }

                    }

                }


            }
            else
            {

                // Each key is searched for on its own across the space-separated words.
                strScene = ExtractSpacedToken(descItems1, "scene");
                strTake = ExtractSpacedToken(descItems1, "take");
                strSpeed = ExtractSpacedToken(descItems1, "speed");
                strTape = ExtractSpacedToken(descItems1, "tape");
                strNote = ExtractSpacedToken(descItems1, "note");
                strProject = ExtractSpacedToken(descItems1, "project");

            }


            if (strScene.Length > 0)
            {
                svm.scene = strScene;
            }
            if (strTake.Length > 0)
            {
                svm.take = strTake;
            }
            if (strSpeed.Length > 0)
            {
                svm.frame_rate = strSpeed;
            }
            if (strTape.Length > 0)
            {
                svm.tape = strTape;
            }
            if (strNote.Length > 0)
            {
                svm.notes = strNote;
            }
            if (strProject.Length > 0)
            {
                svm.project_name = strProject;
            }

            return svm;
        }
        
        /// <summary>
        /// Finds one key in space-separated key=value words and returns its value, trimmed, with
        /// any later words that have no '=' joined on. Example: for "sSCENE=12 sTAKE=3 sNOTE=door
        /// slam", the key "note" gives "door slam" and "scene" gives "12", because the next pair
        /// ends the value. A word with '=' but a key under four characters neither matches nor ends
        /// the value, and it is left out. When the key is absent the result is "".
        /// </summary>
        private static string ExtractSpacedToken(string[] tokens, string token)
        {
            bool bFind = false;
            char[] equalDelimiter = { '=' };
            string rets = "";
            for (int l = 0; l < tokens.Length; l++)
            {

                string[] energy_tmp_items = tokens[l].Split(equalDelimiter);
                // The key is compared with its first character dropped, or whole. Its value runs
                // on over later words without '=' and ends at the next pair.
                if (energy_tmp_items.Length == 1) { if (bFind) rets = rets + " " + tokens[l]; continue; }
                if (energy_tmp_items[0].Length >= 4)
                {
                    string strKey = energy_tmp_items[0].Substring(1);
                    if (energy_tmp_items.Length > 1)
                    {
                        if(!bFind)
                        {
                            if (strKey.ToLower().CompareTo(token) == 0 || energy_tmp_items[0].ToLower().CompareTo(token) == 0)
                            {
                                bFind = true;
                                rets = energy_tmp_items[1];
                            }
                            else
                            {
                                continue;
                            }
                        }
                        else if( bFind)
                        {
                            break;
                        }
                    }

                }

            }

            return rets.Trim();
        }
        
        /// <summary>
        /// Maps ID3v2 tags embedded in WAV or AIF files, plus the ACID chunk. Artist goes into
        /// library, Comment into description, and Description into comments. Genre also writes
        /// category, so whichever of Category and Genre comes later wins.
        /// </summary>
        private static elvezo.Database.Domain.Entities.Sound AddFileId3Parameters(elvezo.Database.Domain.Entities.Sound svm, IList<Tag> tags)
        {
            
            for (int u = 0; u < tags.Count; u++)
            {
                if (tags[u].Chunk.CompareTo("WAV.ID3v2") == 0 || tags[u].Chunk.CompareTo("AIF.ID3v2") == 0)
                {
                    if (tags[u].Name.CompareTo("Title") == 0)
                    {
                        svm.track_title = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Artist") == 0)
                    {
                        svm.library = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Album") == 0)
                    {
                        svm.cd_title = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Comment") == 0)
                    {
                        svm.description = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Track") == 0)
                    {
                        svm.cue_number = (long?)(long.TryParse(tags[u].Value, out long lret) ? lret : 0);
                    }
                    else if (tags[u].Name.CompareTo("Category") == 0)
                    {
                        svm.category = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Sub_Category") == 0)
                    {
                        svm.subcategory = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Genre") == 0)
                    {
                        svm.category = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Year") == 0)
                    {
                        svm.original_date = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Description") == 0)
                    {
                        svm.comments = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Publisher") == 0)
                    {
                        svm.publisher = tags[u].Value;
                    }
                    else if (tags[u].Name.CompareTo("Composer") == 0)
                    {
                        svm.composer = tags[u].Value;
                    }
                }
                if (tags[u].Chunk.CompareTo("WAV.ACID") == 0)
                {
                    if (tags[u].Name.CompareTo("Tempo") == 0)
                    {
                        // The tempo is parsed with the invariant culture, so "120.5" reads the
                        // same on any system locale. A value that fails to parse becomes 0.
                        var tempo = (double?)(double.TryParse(tags[u].Value, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out double lret) ? lret : 0);
                        svm.bpm = tempo;
                    }
                    else if (tags[u].Name.CompareTo("RootNote") == 0)
                    {
                        if (!string.IsNullOrEmpty(tags[u].Value))
                        {
                            // The root note is stored in style with a suffix that marks its
                            // source.
                            svm.style = tags[u].Value+ " - (Acid Root Note)";
                        }
                    }
                    else if (tags[u].Name.CompareTo("TimeSignature") == 0)
                    {
                        if (!string.IsNullOrEmpty(tags[u].Value))
                        {
                            svm.notes = "Time Signature: " + tags[u].Value;
                        }
                    }
                }
            }

            return svm;
        }
        
        /// <summary>
        /// Turns a BASS channel type into display text. When the MO3 flag bit is set, the type is
        /// masked with a fixed value and " (MO3)" is appended; the three WAV variants all become
        /// "WAVE", and any unlisted type becomes "Unknown Type".
        /// </summary>
        private static string GetTypeStringWithChannelType(int ctype)
        {
            string ss;
            string strMore = "";
            if ((ctype & (int)BASSChannelType.BASS_CTYPE_MUSIC_MO3) != 0)
            {
                ctype &= 0xFFEFF;
                strMore = " (MO3)";
            }


            switch (ctype)
            {
                case (int)BASSChannelType.BASS_CTYPE_SAMPLE:
                    ss = ("Sample");
                    break;
                case (int)BASSChannelType.BASS_CTYPE_RECORD:
                    ss = ("Recording Channel");
                    break;
                case (int)BASSChannelType.BASS_CTYPE_STREAM:
                    ss = ("User Stream");
                    break;
                case (int)BASSChannelType.BASS_CTYPE_STREAM_OGG:
                    ss = ("OGG");
                    break;
                case (int)BASSChannelType.BASS_CTYPE_STREAM_MP1:
                    ss = ("MP1");
                    break;
                case (int)BASSChannelType.BASS_CTYPE_STREAM_MP2:
                    ss = ("MP2");
                    break;
                case (int)BASSChannelType.BASS_CTYPE_STREAM_MP3:
                    ss = ("MP3");
                    break;
                case (int)BASSChannelType.BASS_CTYPE_STREAM_AIFF:
                    ss = ("AIFF");
                    break;
                case (int)BASSChannelType.BASS_CTYPE_STREAM_CA:
                    ss = ("CoreAudio");
                    break;
                case (int)BASSChannelType.BASS_CTYPE_STREAM_WAV:
                case (int)BASSChannelType.BASS_CTYPE_STREAM_WAV_PCM:
                case (int)BASSChannelType.BASS_CTYPE_STREAM_WAV_FLOAT:
                    ss = ("WAVE");
                    break;
                case (int)BASSChannelType.BASS_CTYPE_MUSIC_MOD:
                    ss = ("MOD");
                    break;
                case (int)BASSChannelType.BASS_CTYPE_MUSIC_MTM:
                    ss = ("MultiTracker");
                    break;
                case (int)BASSChannelType.BASS_CTYPE_MUSIC_S3M:
                    ss = ("ScreamTracker 3");
                    break;
                case (int)BASSChannelType.BASS_CTYPE_MUSIC_XM:
                    ss = ("FastTracker 2");
                    break;
                case (int)BASSChannelType.BASS_CTYPE_MUSIC_IT:
                    ss = ("Impulse Tracker");
                    break;
                case (int)BASSChannelType.BASS_CTYPE_MUSIC_MO3:
                    ss = ("Floating-point PCM WAVE");
                    break;

                default:
                    ss = ("Unknown Type");
                    break;
            }

            return ss + strMore;
        }
        
        /// <summary>
        /// Has an empty body, so progress reports from FindFiles are ignored and never cancel the
        /// search.
        /// </summary>
        public static void SearchDirHandler(ref string sCurrentFolder, ref bool bCancel)
        {
        }
        
        /// <summary>
        /// Checks the lower-cased extension against GeneralDataService.SoundExtensions, so "A.WAV"
        /// is tested as ".wav".
        /// </summary>
        public static bool IsSoundExtension(string file)
        {
            var extension = Path.GetExtension(file).ToLower();
            return elvezo.Model.GeneralDataService.SoundExtensions.Contains(extension);

        }
        
        /// <summary>
        /// Collects the sound files found under a path through FindFiles. Names that start with a
        /// dot are skipped. A failed search returns an empty set, and an exception is logged and
        /// returns whatever was gathered before it; FindFiles is always disposed.
        /// </summary>
        public static HashSet<string> SearchFiles(string path)
        {
            HashSet<string> soundFiles = new HashSet<string>();
            var ff = new FindFiles(true);


            ff.SearchProgress = SearchDirHandler;

            bool bSucc = true;
      

            try
            {
                bSucc = ff.Search(path, "*.*");
                if (!bSucc) return soundFiles;
                foreach (string fi in ff.Files)
                {
                    string strName = Path.GetFileName(fi);
                    if (!strName.StartsWith(".") && IsSoundExtension(fi))
                    {
                        soundFiles.Add(fi);
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Information,"FindFiles.Search: " + path + Environment.NewLine + ex.Message);
            }
            finally
            {
                ff.Dispose();
            }

            return soundFiles;
        }

        /// <summary>
        /// Lists the user folders that DoWork adds to an import when a chosen item is a prefix of
        /// them: five folders on Windows and three on macOS, where Documents is appended to the
        /// MyDocuments path.
        /// </summary>
        private string[] GetSpecialFolders()
        {
            if (!Utils.IsMacOS())
            {
                return new string[]
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    Environment.GetFolderPath(Environment.SpecialFolder.MyMusic),
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
                };
            }
      
            return new string[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Documents"),
                Environment.GetFolderPath(Environment.SpecialFolder.MyMusic),
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
            };
        }
        
        /// <summary>
        /// Parses an AXML time string into seconds. It accepts colon-separated parts,
        /// dash-separated parts, or a plain number, and returns a negative code on failure: -2 when
        /// nothing parses, -3 for more than three parts, -4 when a conversion throws. Examples:
        /// "1:02:03.5" gives 3723.5, "01-30" gives 90, and "45.5" gives 45.5.
        /// </summary>
        private static double TimeString(string time_original)
        {
            double secDuration = 0.0f;

            char[] delimiterChars = { ':' };
            char[] delimiterMinusChars = { '-' };
            char[] equalDelimiter = { '.' };

            // Spaces are removed first, so "1: 30" reads like "1:30".
            string strOri = time_original.Replace(" ", "");

            string[] timeStr_items = strOri.Split(delimiterChars);
            int timeStr_item_num = timeStr_items.Length;

            if(timeStr_item_num==0)
                return -1.0f;

            // A string with no colon is tried with dashes. Dashes are used only when they give
            // more than one part; otherwise the string is parsed as a whole number of seconds.
            if (timeStr_item_num == 1)
            {
                string[] timeStr_items_dash = strOri.Split(delimiterMinusChars);
                int timeStr_item_num_dash = timeStr_items_dash.Length;

                if (timeStr_item_num_dash > timeStr_item_num)
                {
                    timeStr_items = timeStr_items_dash;
                    timeStr_item_num = timeStr_item_num_dash;
                }
                else
                {
                    // 新增尝试：所有格式都失败时，直接尝试整体解析为秒数
                    if (double.TryParse(strOri, NumberStyles.Float, CultureInfo.InvariantCulture, out double totalSeconds) ||
                        double.TryParse(strOri, out totalSeconds))
                    {
                        return totalSeconds;
                    }
                    // Used when the string is neither a time with separators nor a number.
                    return -2.0f;
                }
            }

            for (int i = 0; i < timeStr_item_num; i++)
            {
                // Empty parts become "00". For example, ":30" reads as 0 minutes 30 seconds, and
                // "-5" reads as 5 seconds.
                if (timeStr_items[i].Length == 0)
                    timeStr_items[i] = "00";
            }

            try
            {
                // Only the last part may have a fraction, and a comma there is treated as a
                // decimal point; so "1:2,5" gives 62.5. The leading parts must be whole numbers.
                switch (timeStr_item_num)
                {
                    case 1:
                        secDuration += Convert.ToDouble(timeStr_items[0]);
                        break;

                    case 2:
                        secDuration += Convert.ToInt32(timeStr_items[0]) * 60 + Convert.ToDouble(timeStr_items[1].Replace(",", "."), CultureInfo.InvariantCulture);
                        break;

                    case 3:
                        secDuration += Convert.ToInt32(timeStr_items[0]) * 60 * 60 + Convert.ToInt32(timeStr_items[1]) * 60 + Convert.ToDouble(timeStr_items[2].Replace(",", "."), CultureInfo.InvariantCulture);
                        break;

                    default:
                        return -3.0f;

                }

            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error,"Utils.TimeString: " + ex.Message);
                // A part that is not a number, such as "1:ab", is logged and returns -4.
                return -4.0f;
            }


            return secDuration;
        }

        /// <summary>
        /// The sequential prescan. For each file it reports the folder name, opens a decode stream
        /// to cache the length and channel info, and asks DetectSplitFileService.IsSplitFile with
        /// the channel count whether the file is split; any result above -1 marks it as split. The
        /// channel info for a file is read the same way as in CreateSound.
        /// </summary>
        private void NewDetectSplitFiles(string[] fileNames)
        {
            foreach (var fileName in fileNames)
            {
                UpdateProgressChanged(0, new UserState()
                {
                    fileName = "Prescanning: " +  Utils.TruncateMiddle(Path.GetFileName(Path.GetDirectoryName(fileName)), 20),
                    proccessed = 0,
                    total = 0
                });
                var extension = Path.GetExtension(fileName);
                BASS_CHANNELINFO info = null;
                int sampleChannel = 0;
                double dLength = 0;
                try
                {
                    sampleChannel = Bass.BASS_StreamCreateFile(fileName, 0, 0, BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_STREAM_PRESCAN);
                    // A file BASS cannot open is cached with length 0 and null info, so
                    // AddFileToDB skips it later.
                    if (sampleChannel == 0)
                    {
                        _fileLengthDic.Add(fileName,0);
                        _fileChannelInfos.Add(fileName,info);
                        continue;
                    }
      
                    dLength = Bass.BASS_ChannelBytes2Seconds(sampleChannel,Bass.BASS_ChannelGetLength(sampleChannel));
                    _fileLengthDic.Add(fileName,dLength);
                    var isTags = extension.ToLower().Contains("wma") || extension.ToLower().Contains("mp4") || extension.ToLower().Contains("flac");
                    
                    if (isTags)
                    {
                        TAG_INFO tag_info = BassTags.BASS_TAG_GetFromFile(fileName);
    
                        if (tag_info != null)  info = tag_info.channelinfo;
                    }
                    else
                    {
                        info = new BASS_CHANNELINFO();
                        // When BASS cannot read the channel info, the file gets no info entry, and
                        // AddFileToDB returns 0 for it.
                        if (!Bass.BASS_ChannelGetInfo(sampleChannel, info)) continue;
                    }
           
                    
                }
                catch (Exception ex)
                {
                    Utils.DeepLogWrite(fileName+" : "+ex.Message);
                    // A failure is logged and the file is skipped without an info entry.
                    continue;
                }
                finally
                {
                    // The stream is freed on every path, including the continue statements inside
                    // the try.
                    if(sampleChannel!=0) Bass.BASS_StreamFree(sampleChannel);
                }
                
                _fileChannelInfos.Add(fileName,info);
                
                
                // A path is added to the split set only when it is not already there.
                var splitFile = _splitFiles.Where(x => x == fileName).FirstOrDefault();
                if (splitFile == null)
                {
                    int isSplit = DetectSplitFileService.IsSplitFile(fileName, info.chans);
                    if (isSplit > -1)
                    {

                        _splitFiles.Add(fileName);
  
                    }
                }
                
                
            }
        }
        
        /// <summary>
        /// The parallel prescan. It fills thread-safe collections from worker threads and replaces
        /// the three cache fields with copies once every file is done. Progress updates are
        /// throttled and the counter is shared through Interlocked. Cancellation is checked at the
        /// start of each file.
        /// </summary>
        private void NewDetectSplitFilesParallel(string[] fileNames)
        {
            // 使用线程安全的集合
            var fileChannelInfos = new ConcurrentDictionary<string, BASS_CHANNELINFO>();
            var fileLengthDic = new ConcurrentDictionary<string, double>();
            var splitFiles = new ConcurrentBag<string>();
            
            int processed = 0;
            object uiLock = new object();
            DateTime lastUIUpdate = DateTime.Now;
            
            // Uses half the processor count with a minimum of one; for example, 8 processors give
            // 4 threads and 1 processor gives 1.
            var options = new ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount / 2)
            };
            Utils.DeepLogWrite($"Parallel prescan using {options.MaxDegreeOfParallelism} threads");
            
            // A return inside the lambda ends only the current file; Parallel.ForEach continues
            // with the others.
            Parallel.ForEach(fileNames, options, fileName =>
            {
                // After cancel, each remaining file returns at once, so the loop drains quickly.
                if (CancellationPending) return;
                
                var extension = Path.GetExtension(fileName);
                BASS_CHANNELINFO info = null;
                int sampleChannel = 0;
                double dLength = 0;
                
                try
                {
                    sampleChannel = Bass.BASS_StreamCreateFile(fileName, 0, 0, BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_STREAM_PRESCAN);
                    
                    // A file BASS cannot open is cached with length 0 and null info, the same as
                    // in the sequential prescan.
                    if (sampleChannel == 0)
                    {
                        fileLengthDic.TryAdd(fileName, 0);
                        fileChannelInfos.TryAdd(fileName, null);
                        return;
                    }
                    
                    dLength = Bass.BASS_ChannelBytes2Seconds(sampleChannel, Bass.BASS_ChannelGetLength(sampleChannel));
                    fileLengthDic.TryAdd(fileName, dLength);
                    
                    var isTags = extension.ToLower().Contains("wma") || extension.ToLower().Contains("mp4") || extension.ToLower().Contains("flac");
                    
                    if (isTags)
                    {
                        TAG_INFO tag_info = BassTags.BASS_TAG_GetFromFile(fileName);
                        if (tag_info != null) info = tag_info.channelinfo;
                    }
                    else
                    {
                        info = new BASS_CHANNELINFO();
                        // When BASS cannot read the channel info, the file gets no info entry and
                        // leaves before it is counted for progress.
                        if (!Bass.BASS_ChannelGetInfo(sampleChannel, info)) return;
                    }
                    
                    fileChannelInfos.TryAdd(fileName, info);
                    
                    // 在并行循环中也检测分离文件，避免重复计算
                    var isSplit = DetectSplitFileService.IsSplitFile(fileName, info.chans);
                    // A result above -1 marks the file as split, the same rule as in the
                    // sequential prescan.
                    if (isSplit > -1)
                    {
                        splitFiles.Add(fileName);
                    }
                }
                catch (Exception ex)
                {
                    // An exception is logged, and the file is still counted for progress.
                    Utils.DeepLogWrite(fileName + " : " + ex.Message);
                }
                finally
                {
                    if (sampleChannel != 0) Bass.BASS_StreamFree(sampleChannel);
                }
                
                // 节流UI更新 - 每500ms或增加到500个文件时更新
                int currentProcessed = Interlocked.Increment(ref processed);
                bool shouldUpdate = false;
                
                // The lock guards lastUIUpdate, so only one thread at a time decides whether to
                // report and resets the timer.
                lock (uiLock)
                {
                    // Reports when more than 500 ms have passed, on the last file, or on every
                    // 500th file. For example, file 1000 always reports, even if the last update
                    // was 10 ms earlier.
                    shouldUpdate = (DateTime.Now - lastUIUpdate).TotalMilliseconds > 500 || 
                                  currentProcessed == fileNames.Length ||
                                  currentProcessed % 500 == 0;
                    
                    if (shouldUpdate)
                    {
                        lastUIUpdate = DateTime.Now;
                    }
                }
                
                if (shouldUpdate)
                {
                    try
                    {
                        // Progress stays at 0 percent during the prescan; the total is given, so
                        // the title shows the count.
                        UpdateProgressChanged(0, new UserState()
                        {
                            fileName = "Prescanning: " + Utils.TruncateMiddle(Path.GetFileName(Path.GetDirectoryName(fileName)), 20),
                            proccessed = currentProcessed,
                            total = fileNames.Length
                        });
                    }
                    catch 
                    {
                        // 如果Progress API有问题，跳过UI更新
                    }
                }
            });

            
            // 转换为现有类型 - Use Linq extensions
            _fileChannelInfos = fileChannelInfos.ToDictionary(x => x.Key, x => x.Value);
            // Copies the concurrent results into the fields that AddFileToDB reads. This runs
            // after Parallel.ForEach has returned, so no worker thread is still writing to them.
            _fileLengthDic = fileLengthDic.ToDictionary(x => x.Key, x => x.Value);
            _splitFiles = splitFiles.ToHashSet();
            // Logs the counted files, which can be fewer than the input when some files left
            // early.
            Utils.DeepLogWrite($"Parallel prescan completed: {processed} files processed");
        }
    }

/*
 * Keeps the in-memory database list in step with file-system events in the database folder, runs a
 * command queued until a cloud download finishes, and marks split files in an older database.
 * Folder events update AllDBNameList in place. Each branch that changes the list then calls
 * UpdateHotSwapDB and, when it exists, refreshes the options list. Split detection pages through
 * single-channel sound rows, checks each file and writes an is_split marker in one batch per page.
 * The busy state ends on the UI thread whether that work succeeds or throws.
 */
using elvezo.Database;
using elvezo.Helper;
using elvezo.Model.Services;
using elvezo.Models;
using elvezo.Services;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Options;
using elvezo.ViewModels.Tools;
using DynamicData;
using Microsoft.EntityFrameworkCore;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Text;

namespace elvezo.ViewModels;

public partial class MainWindowViewModel : ReactiveObject
{
    #region DetectSplitParam
    /// <summary>
    /// Three flags that are set separately; IsDetectSplitFile is true only when all three are true,
    /// and Reset clears all of them at once.
    /// </summary>
    public class DetectSplitParam
    {
        public bool IsNoException;
        public bool IsFromDnD;
        public bool IsOlderDB;
        public bool IsDetectSplitFile()
        {
            return IsNoException && IsFromDnD && IsOlderDB;
        }
        public void Reset()
        {
            IsNoException = false;
            IsFromDnD = false;
            IsOlderDB = false;
        }
    }
    #endregion
    #region SplitWFParams
    /// <summary>
    /// The values are set once by the constructor; the protected setters let only this class and
    /// its subclasses change them later.
    /// </summary>
    public class SplitWFParams
    {
        public SplitWFParams(bool isSplit, string pathSplit, string[] splitPaths, int splitCount)
        {
            IsSplit = isSplit;
            PathSplit = pathSplit;
            SplitPaths = splitPaths;
            SplitCount = splitCount;
        }
        public bool IsSplit { get; protected set; }
        public string PathSplit { get; protected set; }
        public string[] SplitPaths { get; protected set; }
        public int SplitCount { get; protected set; }
    }
    #endregion

    /// <summary>
    /// RenamedEventArgs derives from FileSystemEventArgs, so a rename is caught by the cast first.
    /// Any other event goes through the ChangeType switch, which handles only Created and Deleted.
    /// </summary>
    private void OnDatabaseFolderChanged(FileSystemEventArgs e)
    {
        var renamedEvent = e as RenamedEventArgs;
        if (renamedEvent != null)
        {
            try
            {
                // Where is lazy and never returns null, so the block always runs; the foreach
                // enumerates the matches on the old path, and with no match only the refresh calls
                // below run.
                var foundDB = AllDBNameList.Where(x => x.FullPath == renamedEvent.OldFullPath);
                if (foundDB != null)
                {
                    foreach (var found in foundDB)
                    {
                        found.FullPath = renamedEvent.FullPath;
                        // The name is the new file name without its extension, e.g.
                        // "/db/Remote/Drums.db" gives "Drums".
                        found.Name = Path.GetFileNameWithoutExtension(renamedEvent.FullPath);
                        if (found.IsRemoteDB)
                        {
                            // The Teams lookup below uses found.Name, which was just updated, so a
                            // shared entry is matched by the new name. The default port comes from
                            // the new file name, extension included.
                            string remoteIP = ManageDBOptionViewModel.Instance.RemoteIP;
                            string remotePort = Utils.GetUniquePort(Path.GetFileName(renamedEvent.FullPath)).ToString();

                            if (UserSessionManager.Instance.TeamsAddonEnabled)
                            {
                                var sharedDB = TeamsOptionViewModel.Instance?
                                    .SharedDatabases?.FirstOrDefault(x => x.DatabaseName == found.Name);

                                if (sharedDB != null && !string.IsNullOrEmpty(sharedDB.HostIP) && sharedDB.Port > 0)
                                {
                                    remoteIP = sharedDB.HostIP;
                                    remotePort = sharedDB.Port.ToString();
                                }
                            }
                            string cs = "file:" + renamedEvent.FullPath;
                            cs += "?node=secondary&connect=tcp://" + remoteIP + ":" + remotePort;
                            found.ConnectionString = cs;
                        }

                        // On rename the full path must contain both "Shared" and "(S)". The flag
                        // is only set here, never cleared, so an entry that was already shared
                        // stays shared.
                        if (found.FullPath.Contains("Shared") &&
                            found.FullPath.Contains("(S)"))
                        {
                            found.IsShareDB = true;
                        }
                    }
                    // Runs once after all matching entries are updated, not per entry.
                    UpdateHotSwapDB();

                    // Update DB List in ManageDBOptionViewModel
                    if (ManageDBOptionViewModel.Instance != null)
                        ManageDBOptionViewModel.Instance.UpdateDBNameList();
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged; an exception before the refresh calls leaves them
                // unrun.
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }
        else
        {
            // Changed events match no case and are ignored.
            FileSystemEventArgs fsEvent;
            if (e != null)
            {
                fsEvent = e as FileSystemEventArgs;
                switch (fsEvent.ChangeType)
                {
                    case WatcherChangeTypes.Created:
                        // Skips names whose stem still holds ".db" in any case; e.g. "a.DB.bak"
                        // has the stem "a.DB" and is ignored.
                        if (Path.GetFileNameWithoutExtension(e.FullPath).ToLower().Contains(".db")) break;
                        // Skips dot-prefixed names such as ".Drums.db", whose stem ".Drums" starts
                        // with ".".
                        if (Path.GetFileNameWithoutExtension(e.FullPath).StartsWith(".")) break;
                        // In Shared or Remote folders, files whose full path contains "-previous"
                        // or "-failed" are not listed.
                        if ((Path.GetDirectoryName(e.FullPath).Contains("Shared") || Path.GetDirectoryName(e.FullPath).Contains("Remote"))
                            && (e.FullPath.Contains("-previous") || e.FullPath.Contains("-failed"))) break;
                        try
                        {
                            // Prevents a duplicate entry for a path already listed; the refresh
                            // below still runs either way.
                            var isExist = AllDBNameList.Where(x => x.FullPath == fsEvent.FullPath);
                            if (!isExist.Any())
                            {
                                // Every new entry starts as a local entry whose connection string
                                // is the bare path. The Shared and Remote checks below only add to
                                // this.
                                var vm = new HotSwapDBViewModel
                                {
                                    Name = Path.GetFileNameWithoutExtension(fsEvent.FullPath),
                                    FullPath = fsEvent.FullPath,
                                    ConnectionString = fsEvent.FullPath,
                                    IsLocalDB = true,
                                };

                                // Unlike the rename branch, only the directory is checked and
                                // "(S)" is not needed. A directory containing both words gives an
                                // entry that is both shared and remote.
                                string fp = Path.GetDirectoryName(fsEvent.FullPath);
                                if (fp.Contains("Shared"))
                                {
                                    vm.IsShareDB = true;
                                }
                                if (fp.Contains("Remote"))
                                {
                                    string remoteIP = ManageDBOptionViewModel.Instance.RemoteIP;
                                    // New and renamed remote entries get a port derived from
                                    // the file name, as InitDBList gives.
                                    string remotePort = Utils.GetUniquePort(Path.GetFileName(vm.FullPath)).ToString();

                                    if (UserSessionManager.Instance.TeamsAddonEnabled)
                                    {
                                        var sharedDB = TeamsOptionViewModel.Instance?
                                            .SharedDatabases?.FirstOrDefault(x => x.DatabaseName == vm.Name);

                                        if (sharedDB != null && !string.IsNullOrEmpty(sharedDB.HostIP) && sharedDB.Port > 0)
                                        {
                                            remoteIP = sharedDB.HostIP;
                                            remotePort = sharedDB.Port.ToString();
                                        }
                                    }
                                    // IsLocalDB stays true from the initializer; only the remote
                                    // flag and connection string are added.
                                    vm.IsRemoteDB = true;
                                    string cs = "file:" + fsEvent.FullPath;
                                    cs += "?node=secondary&connect=tcp://" + remoteIP + ":" + remotePort;
                                    vm.ConnectionString = cs;
                                }

                                AllDBNameList.Add(vm);
                            }
                            UpdateHotSwapDB();

                            // Update DB List in ManageDBOptionViewModel
                            if (ManageDBOptionViewModel.Instance != null)
                                ManageDBOptionViewModel.Instance.UpdateDBNameList();
                        }
                        catch (Exception ex)
                        {
                            Utils.LogWrite(LogEventType.Error, ex.Message);
                        }
                        break;
                    case WatcherChangeTypes.Deleted:
                        try
                        {
                            // Removes every entry with the deleted path; when none match, the list
                            // is unchanged. Errors here are swallowed without logging.
                            var foundDB = AllDBNameList.Where(x => x.FullPath == e.FullPath);
                            AllDBNameList.RemoveMany(foundDB);
                            UpdateHotSwapDB();

                            // Update DB List in ManageDBOptionViewModel
                            if (ManageDBOptionViewModel.Instance != null)
                                ManageDBOptionViewModel.Instance.UpdateDBNameList();
                        }
                        catch { }
                        break;
                }
            }
        }
    }
    /// <summary>
    /// Ends the busy state on the UI thread: hides the dialog, clears IsProcessingOldDB, then
    /// reloads the tree and repeats the search. The error path schedules it.
    /// </summary>
    private void OnOlderDBSplitDetectionDone()
    {
        HideProgressDialog();
        IsProcessingOldDB = false;
        NodeTreeViewModel.Instance.ReloadNodeTree(IsNewCreateDB);
        ResultsViewModel.Instance.DoSearchWhenOpenDB();
    }
    private void RunPostDownloadCommand()
    {
        // This switch runs only for files that are local; every branch clears postDLCmd, and an
        // unknown command clears it too unless it is a pending Shift command, which runs below.
        if (Utils.DetermineLocalCloud(cloudTempFullPath))
        {
            string newName = Path.GetFileName(cloudTempFullPath);
            switch (postDLCmd)
            {
                case "C":
                    postDLCmd = "";
                    CopyFile(null, null, false);
                    break;
                case "D":
                    postDLCmd = "";
                    DoDnD(null);
                    break;
                case "O":
                    postDLCmd = "";
                    ResultsViewModel.Instance?.OpenContainingFolder();
                    break;
                case "R":
                    postDLCmd = "";
                    ReverseFile(true, isRegion());
                    break;
                case "S":
                    postDLCmd = "";
                    SpotToTrack(false);
                    break;
                case "T":
                    postDLCmd = "";
                    TaglistViewModel.Instance.AddTag();
                    break;
                case "X":
                    postDLCmd = "";
                    XferToPool(false);
                    break;
                default:
                    if (postDLCmd == null || !postDLCmd.StartsWith("Shift + "))
                        postDLCmd = "";
                    break;
            }
        }
        // This runs whether or not the file is local. When it is not local, the first switch is
        // skipped, so a single-letter command such as "C" stays in postDLCmd.
        switch (postDLCmd)
        {
            case "Shift + C":
                postDLCmd = "";
                CopyFile(null, null, true);
                break;
            case "Shift + X":
                postDLCmd = "";
                XferToPoolFromTag();
                break;
            case "Shift + S":
                postDLCmd = "";
                SpotToTrackFromTag();
                break;
            default:
                break;
        }
    }
    /// <summary>
    /// async void, so callers cannot await or observe it; every exception is caught below and still
    /// ends the busy state.
    /// </summary>
    private async void DetectSplitFilesFromOlderDB()
    {
        try
        {
            IDBProvider provider = ((App)App.Current).GetDBProvider();

            // skip counts pages of 10000 rows, e.g. skip = 2 reads rows 20000 to 29999 by id
            // order. The filter does not use is_split, so marking rows does not shift later
            // offsets.
            int skip = 0;
            while (true)
            {
                var soundQuery = ((elvezo.Database.Infrastructure.elvezoContext)provider.DBFactory.DbContext).Sound
                    .Where(s => s.channels == 1
                        && !s.path.StartsWith("http")
                        && !s.path.StartsWith("Encrypted"))
                    .OrderBy(s => s.id)
                    .Skip(skip * 10000)
                    .Take(10000);

                // Loads only the columns the check needs instead of whole entities.
                var singleChannelFiles = await soundQuery.Select(s => new
                {
                    s.id,
                    s.path,
                    s.folder,
                    s.filename,
                    s.channels
                }).ToListAsync();

                // The first empty page ends the loop.
                if (singleChannelFiles.Count == 0) break;

                StringBuilder updateCommands = new StringBuilder();

                foreach (var file in singleChannelFiles)
                {
                    string path = file.path;
                    // Outside macOS the path is rebuilt from folder and filename; on macOS the
                    // stored path is used as is.
                    if (!Utils.IsMacOS())
                    {
                        path = Path.Combine(file.folder, file.filename);
                    }
                    // The query's channels == 1 filter excludes nulls, so this cast always yields
                    // 1.
                    var channels = (int)file.channels!;
                    // A non-negative result counts as split. Each hit adds one statement with the
                    // row's numeric id, so one page yields at most 10000 statements.
                    if (DetectSplitFileService.IsSplitFile(path, channels) >= 0)
                    {
                        // Add to update commands
                        updateCommands.AppendLine($"UPDATE sound SET is_split = -3 WHERE id = {file.id};");
                    }
                }

                // Execute all updates in one batch
                if (updateCommands.Length > 0)
                {
                    // One transaction per page. It is closed even when an update throws, so the
                    // shared context is not left with an open transaction.
                    provider.BeginTransaction();
                    try
                    {
                        await provider.DBFactory.DbContext.Database.ExecuteSqlRawAsync(updateCommands.ToString());
                    }
                    finally
                    {
                        provider.CommitTransaction();
                    }
                }
                // A page is advanced even when none of its rows matched.
                skip++;
            }
            // All operations complete.
            RxApp.MainThreadScheduler.Schedule(() =>
            {
                // Same steps as OnOlderDBSplitDetectionDone, scheduled on the UI thread because
                // they change view state.
                HideProgressDialog();
                IsProcessingOldDB = false;
                NodeTreeViewModel.Instance.ReloadNodeTree(IsNewCreateDB);
                ResultsViewModel.Instance.DoSearchWhenOpenDB();
            });
        }
        catch (Exception ex)
        {
            // Only the message is logged; the busy state still ends through the scheduled handler.
            Utils.LogWrite(LogEventType.Error, ex.Message);
            RxApp.MainThreadScheduler.Schedule(OnOlderDBSplitDetectionDone);
        }
    }
}

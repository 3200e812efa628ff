/*
 * Runs the main window's longer sound and library actions, doing the slow work on
 * RxApp.TaskpoolScheduler and scheduling every dialog, message and view refresh back onto
 * RxApp.MainThreadScheduler. Relinking split files searches a folder tree for matching names, asks
 * the user to confirm, then rewrites the stored paths and saves them through the database
 * provider. Other actions add selected sounds to a group, merge one import into another, and show
 * queued update notices on a timer, remembering dismissed versions in a comma-joined option
 * string. Small helpers cancel cloud and copy transfers and queue tag files for copying.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using Avalonia;
using elvezo.Database;
using elvezo.Helper;
using elvezo.License;
using elvezo.MenuBinding;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Model.Interface;
using elvezo.Model.Menu;
using elvezo.Models;
using elvezo.Models.NodeTree;
using elvezo.Theme.UI.Controls;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;
using FluentAvalonia.UI.Controls;
using ReactiveUI;

namespace elvezo.ViewModels;

public partial class MainWindowViewModel : ReactiveUI.ReactiveObject
{
    /// <summary>
    /// Copies the check state of the mini-waveform menu option onto the results column named
    /// "waveform"; nothing changes when the results view, its column list or that column is absent.
    /// </summary>
    private static void SyncWaveformColumnVisibility()
    {
        bool isChecked = ((MenuItemModel)MainMenuService.Instance.Options_ResultsList_Show_Mini_Waveforms).IsChecked;
        ResultsListHeaderOptionViewModel? waveformColumn =
            ResultsViewModel.Instance?.FieldItems?.FirstOrDefault(x => x.Name == "waveform");
        if (waveformColumn != null)
            waveformColumn.IsVisible = isChecked;
    }

    /// <summary>
    /// Each split sound of svm is matched to the first file under folder whose name matches
    /// regardless of case. Matches are collected off the UI thread and applied only after the user
    /// confirms. The parent svm is then moved to the folder of the last match.
    /// </summary>
    public void RelinkMissingSplitFiles(SoundViewModel svm, string folder)
    {
        bool isCancelled = false;
        // The cancel callback only sets this captured flag; the background scan checks it before
        // each candidate file.
        ShowProgressDialog("Searching for Missing Split Files", "Please Wait...", "", true, () => isCancelled = true);

        RxApp.TaskpoolScheduler.Schedule(() =>
        {
            // svmPaths holds the path in its stored form and svmFolders the folder, both keyed by
            // split sound, so the confirmed pass can apply them later without searching again.
            var svmPaths = new Dictionary<SoundViewModel, string>();
            var svmFolders = new Dictionary<SoundViewModel, string>();
            var oldPaths = new List<string>();
            var newPaths = new List<string>();
            List<SoundViewModel> splitFiles = svm.SplitSounds;
            var existingFiles = new List<SoundViewModel>();
            // Overwritten on every match, so it ends as the directory of the last split file
            // found; it becomes the parent sound's new folder.
            string newFolder = "";

            try
            {
                foreach (SoundViewModel splitFile in splitFiles)
                {
                    oldPaths.Add(splitFile.GetFullPath());
                    // On macOS the name to match comes from the stored path; elsewhere the
                    // filename field is used.
                    string fileName = elvezo.Helper.Utils.IsMacOS() ? Path.GetFileName(splitFile.path) : splitFile.filename;
                    // The enumeration is lazy, so Any() and the foreach below each walk the
                    // directory tree, and this happens again for every split file.
                    IEnumerable<FileInfo> candidates = new DirectoryInfo(folder).EnumerateFiles("*.*",
                        new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true });

                    if (candidates.Any())
                    {
                        foreach (FileInfo candidate in candidates)
                        {
                            // Returning here ends the whole background action, so nothing already
                            // matched is offered for relinking.
                            if (isCancelled)
                            {
                                RxApp.MainThreadScheduler.Schedule(() =>
                                {
                                    HideProgressDialog();
                                    Utils.ShowInfoMessage(LogEventType.Info, "Relinking Cancelled:",
                                        "Checking for ophaned split files aborted.", 0, false, true);
                                });
                                return;
                            }

                            if (Path.GetFileName(candidate.FullName).ToLower() == fileName.ToLower())
                            {
                                if (elvezo.Helper.Utils.IsMacOS())
                                {
                                    svmPaths.Add(splitFile, candidate.FullName);
                                    // The folder gets a "<Mac Volume>" prefix and backslashes, for
                                    // example /Volumes/X/sfx becomes <Mac Volume>\Volumes\X\sfx.
                                    svmFolders.Add(splitFile, ("<Mac Volume>" + candidate.DirectoryName).Replace("/", "\\"));
                                }
                                else
                                {
                                    string fullName = candidate.FullName;
                                    // The root loses its backslash and is wrapped in a marker:
                                    // C:\sfx\a.wav becomes <PC C:>\sfx\a.wav, then <PC
                                    // C:>/sfx/a.wav once the slashes are swapped.
                                    string root = Path.GetPathRoot(fullName)!.Replace("\\", "");
                                    svmFolders.Add(splitFile, Path.GetDirectoryName(fullName)!);
                                    svmPaths.Add(splitFile, fullName.Replace(root, "<PC " + root + ">").Replace("\\", "/"));
                                }

                                existingFiles.Add(splitFile);
                                newPaths.Add(candidate.FullName);
                                newFolder = Path.GetDirectoryName(candidate.FullName)!;
                                // Only the first matching candidate is used for each split file.
                                break;
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            // Any matches found before an exception in the scan are still offered here.
            if (existingFiles.Count > 0)
            {
                RxApp.MainThreadScheduler.Schedule(async () =>
                {
                    HideProgressDialog();
                    ContentDialogResult answer = await Utils.ShowQuestion("Relink the Missing file to this found Candidate?",
                        "Old Path: " + Environment.NewLine
                                     + string.Join(Environment.NewLine, oldPaths.Select(p => $"'{p}'"))
                                     + Environment.NewLine + Environment.NewLine
                                     + "New Path: " + Environment.NewLine
                                     + string.Join(Environment.NewLine, newPaths.Select(p => $"'{p}'")), false);
                    // Any answer other than the primary button leaves every path unchanged.
                    if (answer != ContentDialogResult.Primary)
                        return;

                    ShowProgressDialog("Relinking the Missing Split Files", "Please Wait...", "", true, null);
                    RxApp.TaskpoolScheduler.Schedule(async () =>
                    {
                        try
                        {
                            foreach (SoundViewModel splitFile in existingFiles)
                            {
                                splitFile.path = svmPaths[splitFile];
                                splitFile.folder = svmFolders[splitFile];
                            }

                            // The parent path is rebuilt from newFolder. On Windows the folder is
                            // assigned first and the path is then taken from GetFullPath and
                            // wrapped in the same <PC root> form used for the split files.
                            if (elvezo.Helper.Utils.IsMacOS())
                            {
                                svm.path = Path.Combine(newFolder, Path.GetFileName(svm.path));
                                svm.folder = "<Mac Volume>" + newFolder.Replace("/", "\\");
                            }
                            else
                            {
                                svm.folder = newFolder;
                                string fullPath = svm.GetFullPath();
                                string root = Path.GetPathRoot(fullPath)!.Replace("\\", "");
                                svm.path = fullPath.Replace(root, "<PC " + root + ">").Replace("\\", "/");
                            }

                            // Each split sound is saved, then the parent. If a save fails, the
                            // catch reports the failure, but paths already changed in memory stay
                            // changed.
                            IDBProvider dbProvider = ((App)Application.Current!).GetDBProvider();
                            foreach (SoundViewModel existingFile in existingFiles)
                                await dbProvider.OnUpdateSound(existingFile.Model);
                            await dbProvider.OnUpdateSound(svm.Model);
                        }
                        catch
                        {
                            RxApp.MainThreadScheduler.Schedule(() =>
                            {
                                HideProgressDialog();
                                Utils.ShowInfoMessage(LogEventType.Warning, "Split Files NOT Relinked:",
                                    "Relinking the split files failed.", 0, false, true);
                            });
                            return;
                        }

                        // On success the details panel is refilled for svm and the current row is
                        // refreshed.
                        RxApp.MainThreadScheduler.Schedule(() =>
                        {
                            HideProgressDialog();
                            Utils.ShowInfoMessage(LogEventType.Success, "Split Files Relinked:",
                                "All split files reliked successfully.", 0, false, true);
                            ResultsViewModel.Instance.FillDetailsPanel(svm, true);
                            dgdGlobalRowChanged(null);
                        });
                    });
                });
            }
            else
            {
                RxApp.MainThreadScheduler.Schedule(() =>
                {
                    HideProgressDialog();
                    Utils.ShowInfoMessage(LogEventType.Warning, "Split Files NOT Found:",
                        "Can NOT find any split file matching candidants in the selected folder of subfolders."
                        + Environment.NewLine + folder, 0, false, true);
                });
            }
        });
    }

    /// <summary>
    /// Sound ids are gathered in the background and sent to the group in a single call. GroupItems
    /// is updated on the UI thread only when the database reports success.
    /// </summary>
    public void AddSelectedSoundsToGroup(GroupItem groupItem)
    {
        // This list is captured now for the UI update. The id loop reads SelectedSounds again when
        // it runs.
        List<SoundViewModel> selectedSounds = ResultsViewModel.Instance.SelectedSounds;

        RxApp.TaskpoolScheduler.Schedule(async () =>
        {
            bool added = false;
            try
            {
                var ids = new List<long?>();
                foreach (SoundViewModel sound in ResultsViewModel.Instance.SelectedSounds)
                {
                    ids.Add(sound.id);
                    // A sound whose is_split equals -2 also adds the ids of all its split sounds.
                    if (sound.is_split == -2L)
                    {
                        foreach (SoundViewModel splitSound in sound.SplitSounds)
                            ids.Add(splitSound.id);
                    }
                }

                // The call's result decides the UI update; an exception leaves added false.
                added = await groupItem.AddSounds(ids.ToArray());
            }
            catch
            {
            }
            finally
            {
                // The finally block always runs, so the progress dialog is hidden whether or not
                // the add worked. The Contains check keeps the group from being listed twice on a
                // sound.
                RxApp.MainThreadScheduler.Schedule(() =>
                {
                    if (added)
                    foreach (SoundViewModel sound in selectedSounds)
                    {
                        if (!sound.GroupItems.Contains(groupItem))
                            sound.GroupItems.Add(groupItem);
                    }

                    HideProgressDialog();
                });
            }
        });
    }

    /// <summary>
    /// Returns without doing anything unless both import ids exist in importItems. Every item is
    /// cast to ImportItem during the lookup.
    /// </summary>
    public void CombineImports(IEnumerable<IChildItemBase> importItems, long importId, long targetImportId)
    {
        IDBProvider dbProvider = ((App)Application.Current!).GetDBProvider();
        IChildItemBase? fromImportItem = importItems.FirstOrDefault(x => ((ImportItem)x).Model.idImport == importId);
        if (fromImportItem == null || !importItems.Any(x => ((ImportItem)x).Model.idImport == targetImportId))
            return;

        RxApp.TaskpoolScheduler.Schedule(async () =>
        {
            bool combined = false;
            try
            {
                await dbProvider.CombineImport(importId, targetImportId);
                // Set only after CombineImport completes without throwing.
                combined = true;
            }
            catch
            {
            }
            finally
            {
                // The wait dialog is hidden and the target import is re-added and searched again
                // in every case; the source import is removed from the tree only when the merge
                // succeeded.
                RxApp.MainThreadScheduler.Schedule(() =>
                {
                    HideWaitDialog();
                    if (combined)
                        NodeTreeViewModel.Instance.RemoveImport((ImportItem)fromImportItem);
                    NodeTreeViewModel.Instance.AddImport(targetImportId.ToString());
                    ResultsViewModel.Instance.DoSearch(false);
                });
            }
        });
    }

    /// <summary>
    /// Each queue entry is split on "::::" into title, message, an optional link at index 2 and an
    /// optional version at index 4. The first tick comes after one second. After a notice is shown
    /// the next tick waits 22 seconds, and after a skipped entry it waits one second. For example,
    /// with three entries where the second is whitelisted, ticks fall at 1, 23 and 24 seconds.
    /// </summary>
    public void ShowUpdateNotifications(List<string> notify_queue)
    {
        string title = "";
        string msg = "";
        string link = "";
        string version = "";
        bool isMaintenanceExpired = false;
        elvezoOptions options = elvezoOptions.Instance;
        Action? onDismissed = null;

        int i = 0;
        var timer = new System.Timers.Timer(1000d);
        timer.Elapsed += (s, e) =>
        {
            string[] parts = notify_queue[i].Split(new[] { "::::" }, StringSplitOptions.None);
            title = parts[0];
            msg = parts[1];
            link = "";
            if (parts.Length > 2)
                link = parts[2];
            if (parts.Length > 4)
                version = parts[4];

            // Marks maintenance as expired when the version parses as a date in either pattern, a
            // non-free license is activated, and its SubscriptionEnd is earlier than that date.
            if (version != ""
                && DateTime.TryParseExact(version, new[] { "yyyy.MM.dd", "yyyy.M.d" }, null, DateTimeStyles.None, out DateTime versionDate)
                && LicenseWindowViewModel.Instance.ActivatedLicense != null
                && LicenseWindowViewModel.Instance.ActivatedLicense.GetLicense() is not FreeLicense
                && LicenseWindowViewModel.Instance.ActivatedLicense.GetLicense().SubscriptionEnd < versionDate)
                isMaintenanceExpired = true;

            // The whitelist is a comma-joined string tested with Contains, so any version
            // appearing in it as a substring is skipped.
            if (version == "" || !options.MainOption.strRSSversionWhiteList.Contains(version))
            {
                RxApp.MainThreadScheduler.Schedule(() =>
                {
                    // The dismiss handler is created only once and reused for later notices. It
                    // reads the captured version variable when it runs and appends that version to
                    // the whitelist.
                    onDismissed ??= () =>
                    {
                        if (version.Length > 0 && !options.MainOption.strRSSversionWhiteList.Contains(version))
                            options.MainOption.strRSSversionWhiteList = options.MainOption.strRSSversionWhiteList + "," + version;
                    };

                    // The action pauses playback first. An expired maintenance period, when
                    // Version is not None, sends the user to the licenses page instead of the
                    // download. Otherwise the entry's link, or the default downloads page, is
                    // opened and the version is whitelisted.
                    Utils.ShowInfoMessageWithAction(LogEventType.Info, title, msg, "Download Now", false, 20000, true, false, () =>
                    {
                        elvezoOptions currentOptions = elvezoOptions.Instance;
                        MainWindowViewModel.Instance.soundPlayer.Pause();
                        if (isMaintenanceExpired && MainWindowViewModel.Instance.Version != VersionControl.None)
                        {
                            Utils.ShowMessage(LogEventType.Warning, "\r\nMaintenance Period Ended:",
                                "Your FREE Updates period for this license has ended.  'Extend' in on the 'My Licenses' To be able to use the latest versions.  We will take your there now.  ;-)",
                                "https://www.vendor.example/my-account/my-licenses/", null);
                            Utils.OpenUrl("https://www.vendor.example/my-account/my-licenses/");
                            return;
                        }

                        if (link == "")
                            link = "https://www.vendor.example/downloads/";
                        Utils.OpenUrl(link);
                        if (version.Length > 0 && !currentOptions.MainOption.strRSSversionWhiteList.Contains(version))
                            currentOptions.MainOption.strRSSversionWhiteList = currentOptions.MainOption.strRSSversionWhiteList + "," + version;
                    }, onDismissed);
                });
                // This interval is longer than the 20000 ms the message stays up, so two notices
                // do not overlap.
                timer.Interval = 22000d;
            }
            else
            {
                timer.Interval = 1000d;
            }

            // The index advances on every tick, shown or skipped, and the timer stops after the
            // last entry.
            i++;
            if (i >= notify_queue.Count)
                timer.Stop();
        };
        timer.Start();
    }

    private void CancelCloudTransferSource()
    {
        _cloudTransferCancellationSource?.Cancel();
    }

    /// <summary>
    /// Stops the writer and empties the pending queue, so ProcessFileCopyQueue finds nothing left
    /// to copy; then clears the transfer flag and hides the info bar.
    /// </summary>
    private void CancelCopyToTransferPath(TransferInfo transferInfo)
    {
        transferInfo.writer.CancelWrite();
        transferInfo.filesToTransfer?.Clear();
        IsTransfering = false;
        transferInfo.infoBar?.Hide();
        Utils.SetMark("Copy Cancelled", true, false);
    }

    /// <summary>
    /// Each tag is added to the queue through CopyFileToTransferPath. The queue size is then stored
    /// as the total count before processing starts on the UI thread.
    /// </summary>
    private void QueueTagFilesForTransfer(List<TagModel> selectedTagModels, TransferInfo transferInfo)
    {
        foreach (TagModel tagModel in selectedTagModels)
            CopyFileToTransferPath(tagModel, transferInfo);

        IsTransfering = true;
        transferInfo.nfilesToTransfer = transferInfo.filesToTransfer.Count;
        RxApp.MainThreadScheduler.Schedule(() => ProcessFileCopyQueue(transferInfo));
    }

    private static void OnCloudDownloadCancelled(BHInfoBar infoBar)
    {
        infoBar.Hide();
        Utils.SetMark("Cloud Download Cancelled", true, false);
    }
}

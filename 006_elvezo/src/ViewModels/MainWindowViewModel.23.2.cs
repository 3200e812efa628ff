/*
 * Runs long database jobs for the main window on the task pool and brings their results back to
 * the UI thread. Each method hands its work to RxApp.TaskpoolScheduler. When the database call
 * finishes, that work schedules a follow-up on RxApp.MainThreadScheduler, so dialogs and messages
 * are shown from there. Importing creates an import from the first picked file's path, then
 * refreshes the node tree and the results. The two cleanup methods scan sounds through
 * GetFullPath, report progress to the progress dialog, and delete the ids they find only after the
 * user confirms.
 */
using Avalonia;
using Avalonia.Platform.Storage;
using FluentAvalonia.UI.Controls;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Reactive.Concurrency;
using System.Threading.Tasks;
using elvezo.Database;
using elvezo.Database.Domain.Entities;
using elvezo.Helper;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;
using static elvezo.Helper.Utils;

namespace elvezo.ViewModels
{
    public partial class MainWindowViewModel : ReactiveObject
    {
        #region Impor File List
        /// <summary>
        /// The method returns as soon as the work is scheduled, because the async lambda given to
        /// Schedule is not awaited. Only fileList[0] is read, so the list needs at least one item.
        /// </summary>
        public async Task ImportFileList(IReadOnlyList<IStorageFile> fileList, string importName)
        {
            // Both values are written on the task pool and read on the main thread. The read comes
            // after the write because the main-thread step is scheduled only after
            // CreateImportFromDB completes. A value of zero means no import was made, as when no
            // provider is available.
            long importId = 0;
            long lastSoundId = 0;
            Scheduler.Schedule(RxApp.TaskpoolScheduler, async () =>
            {
                var dbProvider = ((App)Application.Current).GetDBProvider();
                if (dbProvider != null)
                {
                    var ff = Utils.UnescapeDataString(fileList[0].Path.AbsolutePath);
                    // A file URI, or one whose host AbsolutePath leaves out, has a usable local
                    // form, so LocalPath replaces the unescaped path there.
                    if (fileList[0].Path.IsFile || fileList[0].Path.HostNameType != UriHostNameType.Basic) // for Windows or Linux
                    {
                        ff = fileList[0].Path.LocalPath;
                    }

                    // Item1 becomes the import id and Item2 the last sound id, which
                    // DoSearchFromMaxID later receives.
                    var resultOfCreate = await dbProvider.CreateImportFromDB(ff, importName);
                    importId = resultOfCreate.Item1;
                    lastSoundId = resultOfCreate.Item2;
                }
                Scheduler.Schedule(RxApp.MainThreadScheduler, async () =>
                {
                    HideWaitDialog();
                    // Only a positive id refreshes the tree and the results and reports success,
                    // while the wait dialog is hidden and CheckIsEmptyDB runs in every case.
                    if (importId > 0)
                    {
                        NodeTreeViewModel.Instance.AddImport(importId.ToString());
                        await ResultsViewModel.Instance.DoSearchFromMaxID(lastSoundId);
                        Utils.ShowInfoMessage(LogEventType.Success, "Created an 'Import' From Database Successfully!", "", 0, false, true);
                    }
                    CheckIsEmptyDB();
                });
            });
        }
        #endregion

        #region Remove Duplicates in Files and DB
        private async Task OnRemoveDuplicateRecords()
        {
            // The dialog's cancel callback hides the dialog and sets this flag. The scan still
            // runs to its end, and the flag then decides whether the found ids are offered for
            // removal.
            bool isCancel = false;
            ShowProgressDialog("Please wait", () =>
                {
                    isCancel = true;
                    HideProgressDialog();
                });
            var dbProvider = GetDBProvider();
            List<long> duplicateIds = null;
            Scheduler.Schedule(RxApp.TaskpoolScheduler, async () =>
            {
                // GetFullPath maps each Sound to the path the scan works with. The callback
                // reports running totals, and each report is passed to the main thread separately.
                duplicateIds = await dbProvider.GetDuplicateFileIds((Sound x) => GetFullPath(x), (long total, long count, long duplicateCount) =>
                {
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        ChangeProgressDialogMsg($"Total: {total}, Duplicate Count: {duplicateCount}");
                        // This is the percentage done; for example, count 25 of total 200 gives 25
                        // / 200 * 100 = 12.5.
                        ChangeProgressDialogValue((double)count / (double)total * 100);
                        // The cancel button is enabled once the first progress report arrives.
                        ProgressDialogIsEnableCancel = true;
                    });
                });
                // This step is scheduled after the await, so duplicateIds is already set when it
                // runs.
                Scheduler.Schedule(RxApp.MainThreadScheduler, async () =>
                {
                    HideProgressDialog();
                    if (!isCancel)
                    {
                        if (duplicateIds.Count == 0)
                        {
                            Utils.ShowMessage(LogEventType.Information, $"Remove Duplicate Records:", $"All files were found and no records were needed to be removed.");
                        }
                        if (duplicateIds.Count > 0)
                        {
                            var result = await Utils.ShowQuestion("Duplicate Records Scan Completed:", $"a Total of '{duplicateIds.Count}' Duplicate records were found.\r\nClick 'Yes' to remove them now.  \n\r\n\r" +
                                                        "NOTE: This is a Global Database action and can affect multiple 'Imports'.  To isolate the task to a specific 'Import' right click the 'Import' and choose " +
                                                        "the same function from its context menu instead.");
                            // Primary is the confirming button, and any other answer leaves the
                            // records in place.
                            if (result == ContentDialogResult.Primary)
                            {
                                if (dbProvider != null)
                                {
                                    // The same removal call serves both cleanup methods, taking
                                    // the list of sound ids to delete.
                                    await dbProvider.OnRemoveSoundWithIds(duplicateIds);
                                }
                                Utils.ShowMessage(LogEventType.Success, $"Remove Duplicate Records:", $"{duplicateIds.Count} Duplicates were Removed from the Database.");
                            }
                        }

                    }
                    else
                    {
                        // After a cancel, the ids are dropped without asking, and only this mark
                        // is shown.
                        Utils.SetMark("'Remove Duplicate Records' is Cancelled!", true);
                    }
                });
            });
        }

        private async Task OnRemoveMissingAudioFileRecords()
        {
            // Here the cancel callback only hides the dialog. There is no flag, so the results
            // step below still runs and may ask to remove the ids.
            ShowProgressDialog("Please wait", () => HideProgressDialog());
            var dbProvider = GetDBProvider();
            Scheduler.Schedule(RxApp.TaskpoolScheduler, async () =>
            {
                // This scan works like the duplicate scan, but its callback reports how many
                // sounds have a missing file instead of duplicates.
                List<long> missingIds = await dbProvider.GetMissedFileIds((Sound x) => GetFullPath(x), (long total, long count, long missingCount) =>
                {
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        ChangeProgressDialogMsg($"Total: {total}, Missing Count: {missingCount}");
                        ChangeProgressDialogValue((double)count / (double)total * 100);
                        ProgressDialogIsEnableCancel = true;
                    });
                });
                // missingIds is assigned before this step is scheduled, so its count is final
                // here.
                Scheduler.Schedule(RxApp.MainThreadScheduler, async () =>
                {
                    HideProgressDialog();
                    if (missingIds.Count == 0)
                    {
                        Utils.ShowMessage(LogEventType.Information, $"Remove Audio File Records:", $"All files were found no records needed removing.");
                    }
                    if (missingIds.Count > 0)
                    {
                        var result = await Utils.ShowQuestion("Missing Audio File Scan Completed:", $"a Total of '{missingIds.Count}' Audio file records, " + Environment.NewLine +
                                                    $"with missing files were found.\r\nClick 'Yes' to remove them now.  "  + Environment.NewLine +"\r\n" +
                                                    Environment.NewLine + "NOTE: This is a Global Database action and can affect multiple 'Imports',  An'undo' action is avaliable or to isolate the removal to a specific"
                                                    + Environment.NewLine+" 'Import' right click the 'Import' and choose the same function from its context menu instead." );
                        // Records are deleted only when the user confirms, and the success message
                        // reports the number of ids passed in.
                        if (result == ContentDialogResult.Primary)
                        {
                            if (dbProvider != null)
                            {
                                await dbProvider.OnRemoveSoundWithIds(missingIds);
                            }
                            Utils.ShowMessage(LogEventType.Success, $"Remove Audio File Records:", $"{missingIds.Count} Entries were Removed from the Database.");
                        }
                    }
                });
            });
        }

        #endregion
    }
}

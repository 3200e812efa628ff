/*
 * Finds database records whose files are no longer on disk, then either offers to delete them or
 * shows them as search results. Both scan methods run the database provider's missing-file scan on
 * the task pool. They pass GetFullPath to resolve each record's path, plus a progress callback
 * that posts dialog updates to the UI thread. After the scan's await finishes, a second block is
 * scheduled on the UI thread to hide the dialog and act on the collected IDs, so the IDs are
 * already assigned when it runs.
 */
using Avalonia.Controls;
using elvezo.Helper;
using elvezo.ViewModels.Documents;
using FluentAvalonia.UI.Controls;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;

namespace elvezo.ViewModels
{

    public partial class MainWindowViewModel : ReactiveObject
    {
        public enum BuildResult
        {
            /// <summary>
            /// Unset is -1, so a default-initialised BuildResult reads as Completed, not Unset;
            /// Unset must be assigned explicitly.
            /// </summary>
            Unset = -1,
            Completed = 0,
            ExistingWF = 1,
            FileMissing = 2,
            Cancelled = 3,
            Other = 4
        }

        #region Scan for missing records methods
        public void ScanForMissingThread(bool viaCall, Window window)
        {
            bool isCancel = false;
            var dbProvider = Utils.GetDbProvider();
            // Both scheduled lambdas capture this variable: the task-pool block assigns it, and
            // the UI block reads it only after that assignment.
            List<long> missingIds = null;

            Scheduler.Schedule(RxApp.TaskpoolScheduler, async () =>
            {
                missingIds = await dbProvider.GetMissingFileIds(x => GetFullPath(x), (total, count, missingCount) =>
                {
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        this.ChangeProgressDialogMsg($"Total: {total}, Missing Count: {missingCount}");
                        // Progress is scaled to a percentage; for example, 25 of 200 records
                        // checked gives 12.5.
                        this.ChangeProgressDialogValue(((double)count / (double)total) * 100); // percentage
                        this.ProgressDialogIsEnableCancel = true;
                    });
                }
                );

                Scheduler.Schedule(RxApp.MainThreadScheduler, async () =>
                {
                    this.HideProgressDialog();
                    // Only while isCancel is false are the scan results reported; otherwise just a
                    // cancellation mark is recorded.
                    if (isCancel == false)
                    {
                        if (missingIds.Count == 0)
                        {
                            Utils.ShowMessage(LogEventType.Information, "Remove Missing Records: ", "All files found and no records were needed to be removed.");
                        }
                        else
                        {
                            ContentDialogResult res = await Utils.ShowQuestion(string.Format("Scan for Missing Records Completed:", missingIds.Count), string.Format("a Total of '{0}' Missing records were found.\r\nClick 'Yes' to remove them.\n\r\n\rNOTE: This is a Global Database action and can affect multiple 'Imports'.  To isolate the task to a specific 'Import' right click the 'Import' and choose the same function from its context menu instead.", missingIds.Count), false);
                            // Only the Primary (Yes) button removes records; any other result
                            // leaves the database untouched.
                            if (res == ContentDialogResult.Primary)
                            {
                                await dbProvider.OnRemoveSoundWithIds(missingIds);
                                Utils.ShowMessage(LogEventType.Success, "Remove Offline Media:", $"{missingIds.Count} records removed from the database."); // don't change this message as its now being watched in CatalogGridManagerViewModel.OnRefresh
                                // Rerunning the search drops the removed records from the results
                                // view.
                                ResultsViewModel.Instance.DoSearch();
                            }
                        }
                    }
                    else
                    {
                        Utils.SetMark("'Removal of 'Offline Media' was Cancelled.");
                    }
                });
            });
        }

        /// <summary>
        /// Runs the same scan as ScanForMissingThread, but loads the missing IDs into the results
        /// view as a search instead of offering to remove them.
        /// </summary>
        public void ScanForMissingSearch(bool viaCall, Window window)
        {
            var dbProvider = Utils.GetDbProvider();

            Scheduler.Schedule(RxApp.TaskpoolScheduler, async () =>
            {
                List<long> missingIds = new List<long>();
                missingIds = await dbProvider.GetMissingFileIds(x => GetFullPath(x), (total, count, missingCount) =>
                {
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        this.ChangeProgressDialogMsg($"Total: {total}, Missing Count: {missingCount}");
                        this.ChangeProgressDialogValue(((double)count / (double)total) * 100); // percentage
                        this.ProgressDialogIsEnableCancel = true;
                    });
                }
                );

                Scheduler.Schedule(RxApp.MainThreadScheduler, async () =>
                {
                    await ResultsViewModel.Instance.DoSearchFromIDs(missingIds.ToArray());
                    // The dialog is hidden only after the ID search has finished loading.
                    this.HideProgressDialog();
                });
            });
        }

        #endregion
    }
}

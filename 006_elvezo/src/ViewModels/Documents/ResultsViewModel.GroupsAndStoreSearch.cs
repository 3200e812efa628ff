/*
 * Handles the group buttons and the store searches of the results view. Each group button first
 * builds a list of the selected sounds that need the change, on the UI thread. It then awaits the
 * group update on the task pool and goes back to the main thread to update each sound's
 * GroupItems. Each search task runs a store query, turns the returned string into sound view
 * models and queues a UI update. That update appends the rows to SoundTable, sets the waveform and
 * search-time labels, and then runs the caller's completion callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading;
using System.Xml.Linq;
using Avalonia.Threading;
using DynamicData;
using Dock.Model.Mvvm.Controls;
using ReactiveUI;
using elvezo.Helper;
using elvezo.Models;
using elvezo.Models.NodeTree;
using elvezo.ViewModels.Tools;
using elvezo.Database;
using System.Runtime.InteropServices;
using System.Collections.Immutable;
using System.Threading.Channels;

namespace elvezo.ViewModels.Documents
{
    public partial class ResultsViewModel : Document
    {
        /// <summary>
        /// Adds the selected sounds to group2, skipping any sound already in group or group2. The
        /// database call runs in the background and the view models change afterwards on the UI
        /// thread.
        /// </summary>
        void btGroup_Click(object? s, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // A progress dialog is shown only for more than 200 selected sounds, so 201 sounds get
            // one and 200 do not. Cancel is disabled because the work below never checks for
            // cancellation.
            if (SelectedSounds.Count > 200)
            {
                MainWindowViewModel.Instance.IsVisibleCancelButton = true;
                MainWindowViewModel.Instance.IsVisibleProgressBar = true;
                MainWindowViewModel.Instance.ProgressDialogIsEnableCancel = false;
                MainWindowViewModel.Instance.ProgressDialogValue = 0;
                MainWindowViewModel.Instance.ProgressDialogIsIndeterminate = true;
                MainWindowViewModel.Instance.ShowProgressDialog("Adding 'Groups' ...", "Please wait", "");
            }

            // Copies the qualifying sounds into a new list before any background work starts, so
            // the task-pool code works on this snapshot and not on the live selection.
            List<SoundViewModel> sounds = new List<SoundViewModel>();
            foreach (SoundViewModel sound in SelectedSounds)
            {
                // Excluding sounds found in either collection keeps group2 from being added twice
                // to a sound's GroupItems.
                if (sound.GroupItems.Contains(group) != true && sound.GroupItems.Contains(group2) != true)
                {
                    sounds.Add(sound);
                }
            }

            // The awaited AddSounds runs off the UI thread. The GroupItems changes are queued back
            // to the main thread only after it finishes, so the UI never shows a membership before
            // it is stored.
            Scheduler.Schedule(RxApp.TaskpoolScheduler, async () =>
            {
                await group2.AddSounds(sounds.Select(x => x.id).ToArray());
                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                {
                    foreach (SoundViewModel sound in sounds)
                    {
                        sound.GroupItems.Add(group2);
                    }
                    // Called in every case, whether or not the dialog was shown above.
                    MainWindowViewModel.Instance.HideProgressDialog();
                });
            });
        }

        /// <summary>
        /// Removes group from every selected sound that has it, first in storage through
        /// RemoveSounds and then in each sound's GroupItems on the UI thread.
        /// </summary>
        void btRemove_Click(object? s, Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (ResultsViewModel.Instance.SelectedSounds.Count > 200)
            {
                MainWindowViewModel.Instance.IsVisibleCancelButton = true;
                MainWindowViewModel.Instance.IsVisibleProgressBar = true;
                MainWindowViewModel.Instance.ProgressDialogIsEnableCancel = false;
                MainWindowViewModel.Instance.ProgressDialogValue = 0;
                MainWindowViewModel.Instance.ProgressDialogIsIndeterminate = true;
                MainWindowViewModel.Instance.ShowProgressDialog("Removing 'Groups' ...", "Please wait", "");
            }

            // Only sounds that currently contain group are collected, so the removal touches no
            // other sounds.
            List<SoundViewModel> sounds = new List<SoundViewModel>();
            foreach (SoundViewModel sound in SelectedSounds)
            {
                if (sound.GroupItems.Contains(group))
                {
                    sounds.Add(sound);
                }
            }

            Scheduler.Schedule(RxApp.TaskpoolScheduler, async () =>
            {
                await group.RemoveSounds(sounds.Select(x => x.id).ToArray());
                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                {
                    foreach (SoundViewModel sound in sounds)
                    {
                        sound.GroupItems.Remove(group);
                    }
                    MainWindowViewModel.Instance.HideProgressDialog();
                });
            });
        }

        /// <summary>
        /// Moves sounds from group to group2. It picks only the selected sounds that are in group
        /// but not yet in group2, so none ends up in group2 twice.
        /// </summary>
        void btGroup2Remove_Click(object? s, Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (ResultsViewModel.Instance.SelectedSounds.Count > 200)
            {
                MainWindowViewModel.Instance.IsVisibleCancelButton = true;
                MainWindowViewModel.Instance.IsVisibleProgressBar = true;
                MainWindowViewModel.Instance.ProgressDialogIsEnableCancel = false;
                MainWindowViewModel.Instance.ProgressDialogValue = 0;
                MainWindowViewModel.Instance.ProgressDialogIsIndeterminate = true;
                MainWindowViewModel.Instance.ShowProgressDialog("Updating 'Groups' ...", "Please wait", "");
            }


            List<SoundViewModel> sounds = new List<SoundViewModel>();
            foreach (SoundViewModel sound in SelectedSounds)
            {
                if (sound.GroupItems.Contains(group) == true && sound.GroupItems.Contains(group2) != true)
                {
                    sounds.Add(sound);
                }
            }

            Scheduler.Schedule(RxApp.TaskpoolScheduler, async () =>
            {
                // The removal is awaited before the add, and both finish before any view model
                // changes. If either call throws, the UI update and the dialog hiding are never
                // queued.
                await group.RemoveSounds(sounds.Select(x => x.id).ToArray());
                await group2.AddSounds(sounds.Select(x => x.id).ToArray());

                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                {
                    foreach (SoundViewModel sound in sounds)
                    {
                        sound.GroupItems.Remove(group);
                    }

                    foreach (SoundViewModel sound in sounds)
                    {
                        sound.GroupItems.Add(group2);
                    }
                    MainWindowViewModel.Instance.HideProgressDialog();
                });
            });
        }

        /// <summary>
        /// Runs one page of a PSE child search on the calling thread, then queues the UI update.
        /// Once the first page is shown, it can start the next page by itself.
        /// </summary>
        void PSEChildSearchTask(elvezo.Models.NodeTree.PSEChildItem sqItem, bool isNextSearch, long startTime, List<KeyValuePair<string, string?>>? extraSearchValuesForPSE, Action? completedAction = null)
        {
            string searchWord = SearchBarViewModel.Instance.SearchWord;
            string strResults = null;

            // A first search sends the current search word and the extra key/value pairs. A next
            // search only asks the item for its following page.
            if (isNextSearch == false)
            {
                strResults = sqItem.OnSearch(_CancellationToken, searchWord, extraSearchValuesForPSE);
            }
            else
            {
                strResults = sqItem.OnNextSearch(_CancellationToken);
            }

            List<PSESoundViewModel> resultSVMs = ApplyPSESounds(strResults);

            // All SoundTable and label changes happen on the main thread. The call above stays on
            // the calling thread.
            _ = Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
            {
                this.SoundTable.AddRange(resultSVMs);

                if (this.SoundTable.Count > 0)
                {
                    this.IsEmptyDatabase = false;
                }

                // Labels and the search time are reset only for a first search, so an auto-paged
                // page keeps the first page's labels. Search time is the stopwatch minus
                // startTime, for example 1500 − 1200 = 300 ms.
                if (isNextSearch == false)
                {
                    // 画面クリアを行う
                    Utils.ClearWaveform();

                    if (this.SoundTable.Count == 0)  // No Records
                    {
                        Utils.SetWaveformLabel("No Records Found");
                        SearchBarViewModel.Instance.OnGotFocusSearchBox?.Invoke();
                    }
                    else
                    {
                        // show waveform record info.
                        Utils.SetWaveformLabel("Displaying PSE '" + sqItem.Title + "' Library");
                    }

                    // show search time
                    Utils.SetSearchTimeInfo("Search Time: " + (_sw.ElapsedMilliseconds - startTime) + " ms");
                }

                // The completion callback runs before the first row is selected. For auto-paging
                // this callback is what clears _IsNextSearching.
                completedAction?.Invoke();

                // bPreventPlay is set and _PlayingSoundVM cleared before SelectedIdx moves to 0,
                // so selecting the first row after a new search does not start playback.
                if (this.SoundTable.Count > 0 && isNextSearch == false)
                {
                    // search直後は、SelectioniChangeしたら、Playからスタートする。
                    this.bPreventPlay = true;

                    _PlayingSoundVM = null;

                    this.SelectedIdx = 0;

                    this.FocusDataGrid();
                }

                // Auto-paging continues only while the last page returned rows and the table still
                // holds fewer than TotalSounds. For example, 100 rows shown out of 500 schedules
                // another page, but an empty page stops the chain.
                if (resultSVMs.Count > 0 && this.SoundTable.Count < sqItem.TotalSounds)
                {
                    _ = Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
                    {
                        // Waits 2 seconds on a task-pool thread before asking for the next page.
                        // The scheduled delay does not block the UI thread.
                        System.Threading.Thread.Sleep(2000);

                        _ = Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                        {
                            // Checked on the main thread after the delay, so a change to the
                            // auto-paging option made during the wait still takes effect. The
                            // _IsNextSearching flag allows only one page request at a time, and
                            // the completion callback clears it again.
                            if (elvezo.Models.elvezoOptions.Instance.CPMOption.IsAutoPaging == true && this._IsNextSearching == false)
                            {
                                this._IsNextSearching = true;

                                this.DoPSEChildSearch(sqItem, false, true, () =>
                                {
                                    this._IsNextSearching = false;
                                });
                            }
                        });
                    });
                }

            });

        }
        /// <summary>
        /// Runs one PSE store query with a record limit, then appends the results and, for a first
        /// search, updates the labels. The same pattern appears in SESSearchTask.
        /// </summary>
        async void PSESearchTask(elvezo.Models.NodeTree.PSEItem sqItem, bool isNextSearch, int limitRecords, long startTime, List<KeyValuePair<string, string?>>? extraValuePairs, Action? completedAction = null)
        {
            string searchWord = SearchBarViewModel.Instance.SearchWord;
            string strResults = null;

            if (isNextSearch == false)
            {
                strResults = sqItem.OnSearch(_CancellationToken, searchWord, limitRecords, extraValuePairs);
            }
            else
            {
                strResults = sqItem.OnNextSearch(_CancellationToken);
            }

            List<PSESoundViewModel> resultSVMs = ApplyPSESounds(strResults);

            // If there are no results, it skips the lock and the labels and only queues the
            // completion callback on the main thread, so the caller is still told the search
            // ended.
            if (resultSVMs.Count == 0)
            {
                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                {
                    completedAction?.Invoke();
                });
                return;
            }

            // deadlock対策：
            //  検索中に次のページへの「next search」処理が走っており、
            //  ここでもロックしに来ているという競合状態を防止するための排他制御です。

            await this._updateLock.WaitAsync();

            try
            {
                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                {
                    foreach (SoundViewModel item in resultSVMs)
                    {
                        this.SoundTable.Add(item);
                    }
                    // _cloudRecords keeps a running total of online rows added by these store
                    // searches.
                    this._cloudRecords += resultSVMs.Count;

                    if (this.SoundTable.Count > 0)
                    {
                        this.IsEmptyDatabase = false;
                    }

                    // The labels are reset only for a first search and only while
                    // MainWindowViewModel reports bIsDrawn as false.
                    if (isNextSearch == false && MainWindowViewModel.Instance.bIsDrawn == false)
                    {
                        // 画面クリアを行う
                        WPFSoundVisualizationLib.WaveformEngine.Instance.WaveformData = null;

                        if (this.SoundTable.Count == 0)  // No Records
                        {
                            Utils.SetWaveformLabel("No Records Found");
                            SearchBarViewModel.Instance.OnGotFocusSearchBox?.Invoke();
                        }
                        else
                        {
                            // show waveform record info.
                            if (isNextSearch == true && this.LocalRecordCount == 0)
                            {
                                // The label text depends on LocalRecordCount. If it is 0, only the
                                // online count is shown. If it is above MaxRecordsReturned, it
                                // shows limitRecords of LocalRecordCount, for example "Displaying
                                // 100000 of 336282 Records" with no digit grouping. Otherwise it
                                // shows LocalRecordCount. The online suffix is added when this
                                // page had results.
                                Utils.SetWaveformLabel("Displaying " + this.SoundTable.Count + " Records from Online Stores");
                            }
                            else if (this.LocalRecordCount == 0)
                            {
                                // LocalRecords＝０件            ⇒ クラウド総レコード数を出力
                                Utils.SetWaveformLabel("Displaying " + resultSVMs.Count + " Records from Online Stores");
                            }
                            else if (this.LocalRecordCount > elvezo.Models.elvezoOptions.Instance.GeneralOption.MaxRecordsReturned)
                            {
                                // LocalRecords＞100,000件：     ⇒ LocalRecordCountに加え、クラウド側数量も出力「Displaying 100,000 of 336,282 Records ＋ クラウドから
                                Utils.SetWaveformLabel("Displaying " + limitRecords + " of " + this.LocalRecordCount + " Records" + (resultSVMs.Count > 0 ? " from Local DB" + System.Environment.NewLine + "and others from Online Stores" : ""));
                            }
                            else
                            {
                                // LocalRecords≦100,000件：      ⇒ LocalRecordCount＋クラウドも出力「Displaying 336,282 Records from Local DB and clouds」
                                Utils.SetWaveformLabel("Displaying " + this.LocalRecordCount + " Records" + (resultSVMs.Count > 0 ? " from Local DB" + System.Environment.NewLine + "and others from Online Stores" : ""));
                            }
                        }

                        // show search time
                        Utils.SetSearchTimeInfo("Search Time: " + (_sw.ElapsedMilliseconds - startTime) + " ms");
                    }
                    // Runs after the rows are added and the labels are set, still inside the
                    // queued main-thread action.
                    completedAction?.Invoke();
                });
            }
            finally
            {
                // 処理が終わったら必ず解放
                this._updateLock.Release();
            }
        }

        /// <summary>
        /// Runs an SES child search with no paging and awaits the item's asynchronous query. The
        /// company for each row comes from the item itself.
        /// </summary>
        async void SESChildSearchTask(elvezo.Models.NodeTree.SESChildItem sesItem, long startTime, Action? completedAction = null)
        {
            string searchWord = SearchBarViewModel.Instance.SearchWord;
            string strResults = await sesItem.OnSearch(_CancellationToken, searchWord);

            // Each result row gets the item's image URL and company.
            List<SESSoundViewModel> resultSVMs = ApplySESSounds(strResults, sesItem.ImgUrl, sesItem.Company);

            // On no results, SoundTable and the labels stay as they were. Only the completion
            // callback runs, queued to the main thread.
            if (resultSVMs.Count == 0)
            {
                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                {
                    completedAction?.Invoke();
                });
                return;
            }

            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
            {
                foreach (SESSoundViewModel item in resultSVMs)
                {
                    this.SoundTable.Add(item);
                }

                if (this.SoundTable.Count > 0)
                {
                    this.IsEmptyDatabase = false;
                }

                // 画面クリアを行う
                Utils.ClearWaveform();

                // The table can be non-empty here even when the table was cleared before the
                // search, because at least one row was just added.
                if (this.SoundTable.Count == 0)  // No Records
                {
                    Utils.SetWaveformLabel("No Records Found");
                    SearchBarViewModel.Instance.OnGotFocusSearchBox?.Invoke();
                }
                else
                {
                    // show waveform record info.
                    Utils.SetWaveformLabel("Displaying SES '" + sesItem.Title + "' Library");
                }

                // show search time
                Utils.SetSearchTimeInfo("Search Time: " + (_sw.ElapsedMilliseconds - startTime) + " ms");
                completedAction?.Invoke();

                // Like the PSE child search, it suppresses autoplay and selects and focuses row 0
                // whenever the table has rows.
                if (this.SoundTable.Count > 0)
                {
                    // search直後は、SelectioniChangeしたら、Playからスタートする。
                    this.bPreventPlay = true;

                    _PlayingSoundVM = null;

                    this.SelectedIdx = 0;

                    this.FocusDataGrid();
                }
            });
        }

        /// <summary>
        /// Like PSESearchTask, but the first page is awaited asynchronously and every row gets a
        /// fixed company string. Its labels use the running _cloudRecords total instead of this
        /// page's count.
        /// </summary>
        async void SESSearchTask(elvezo.Models.NodeTree.SESItem sqItem, bool isNextSearch, int limitRecords, long startTime, List<KeyValuePair<string, string?>>? extraValuePairs, Action? completedAction = null)
        {
            string searchWord = SearchBarViewModel.Instance.SearchWord;
            string strResults = null;
            // Used as the company for every row this method builds, whatever the item's own
            // company is.
            string strCompany = "Sound Effects Search";

            if (isNextSearch == false)
            {
                strResults = await sqItem.OnSearch(_CancellationToken, searchWord, limitRecords, extraValuePairs);
            }
            else
            {
                strResults = sqItem.OnNextSearch(_CancellationToken);
            }

            // With no results, the method returns before the shared _updateLock is touched.
            List<SESSoundViewModel> resultSVMs = ApplySESSounds(strResults, sqItem.ImgUrl, strCompany);

            if (resultSVMs.Count == 0)
            {
                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                {
                    completedAction?.Invoke();
                });
                return;
            }


            // deadlock対策：
            //  検索中に次のページへの「next search」処理が走っており、
            //  ここでもロックしに来ているという競合状態を防止するための排他制御です。

            await this._updateLock.WaitAsync();

            try
            {
                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                {
                    foreach (SESSoundViewModel item in resultSVMs)
                    {
                        this.SoundTable.Add(item);
                    }
                    // The running total is updated before the labels below read it, so the "Online
                    // Stores" counts include this page.
                    this._cloudRecords += resultSVMs.Count;

                    if (this.SoundTable.Count > 0)
                    {
                        this.IsEmptyDatabase = false;
                    }

                    if (isNextSearch == false && MainWindowViewModel.Instance.bIsDrawn == false)
                    {
                        // 画面クリアを行う
                        WPFSoundVisualizationLib.WaveformEngine.Instance.WaveformData = null;

                        if (this.SoundTable.Count == 0)  // No Records
                        {
                            Utils.SetWaveformLabel("No Records Found");
                            SearchBarViewModel.Instance.OnGotFocusSearchBox?.Invoke();
                        }
                        else
                        {
                            // show waveform record info.
                            if (isNextSearch == true && this.LocalRecordCount == 0)
                            {
                                // In the branches below, the online suffix appears when
                                // _cloudRecords is above 0, so earlier store results count as well
                                // as this page.
                                Utils.SetWaveformLabel("Displaying " + this.SoundTable.Count + " Records from Online Stores");
                            }
                            else if (this.LocalRecordCount == 0)
                            {
                                // LocalRecords＝０件            ⇒ クラウド総レコード数を出力
                                Utils.SetWaveformLabel("Displaying " + _cloudRecords + " Records from Online Stores");
                            }
                            else if (this.LocalRecordCount > elvezo.Models.elvezoOptions.Instance.GeneralOption.MaxRecordsReturned)
                            {
                                // LocalRecords＞100,000件：     ⇒ LocalRecordCountに加え、クラウド側数量も出力「Displaying 100,000 of 336,282 Records ＋ クラウドから
                                Utils.SetWaveformLabel("Displaying " + limitRecords + " of " + this.LocalRecordCount + " Records" + (_cloudRecords > 0 ? " from Local DB" + System.Environment.NewLine + "and others from Online Stores" : ""));
                                // オリジナル＝Displaying 100,000 of 336,282 Records from Local DB and others from Online Stores
                            }
                            else
                            {
                                // LocalRecords≦100,000件：      ⇒ LocalRecordCount＋クラウドも出力「Displaying 336,282 Records from Local DB and clouds」
                                Utils.SetWaveformLabel("Displaying " + this.LocalRecordCount + " Records" + (_cloudRecords > 0 ? " from Local DB" + System.Environment.NewLine + "and others from Online Stores" : ""));
                            }
                        }

                        // show search time
                        Utils.SetSearchTimeInfo("Search Time: " + (_sw.ElapsedMilliseconds - startTime) + " ms");
                    }

                    // Runs after the labels, on the main thread, once the rows from this page are
                    // in SoundTable.
                    completedAction?.Invoke();
                });
            }
            finally
            {
                // 処理が終わったら必ず解放
                this._updateLock.Release();
            }
        }
    }
}

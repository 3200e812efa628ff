/*
 * Handles group membership changes from context menus and runs the search flows that refill or
 * extend the sound results table. For a group change, the affected selected sounds are gathered on
 * the calling thread, the group's AddSounds/RemoveSounds run on the task pool, and then each
 * sound's GroupItems is updated and the progress dialog hidden back on the main thread. A search
 * stops playback, resets the selection and waveform label, and then clears or appends to
 * SoundTable. It fetches results on a background task and sends the rows and status text back
 * through the main thread scheduler. The SemaphoreSlim _updateLock is taken around most table and
 * label work in DoSearch, the DoPSESearch/DoSESSearch page methods and searchSounds, and the Utils
 * "NoLock" helpers are the ones called while it is held. Fields such as _cloudRecords,
 * _next_storage_index and _localRecordCount carry search state from one call to the next.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using elvezo.Models;
using elvezo.Models.NodeTree;
using elvezo.ViewModels.Tools;
using DynamicData;
using Dock.Model.Mvvm.Controls;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using elvezo.WPFSoundVisualizationLib;
using ReactiveUI;
using elvezo.Models.Export;
using elvezo.DataAccess;
using System.Reactive.Concurrency;

namespace elvezo.ViewModels.Documents
{
    public partial class ResultsViewModel : Document
    { 
        private System.Timers.Timer colorUpdateTimer;
        private System.Threading.CancellationTokenSource _waveformCTS;
        private CancellationTokenSource? _playCTS = null;
        double oldPosition = -1;
        /// <summary>
        /// Reset to false whenever DoPSEChildSearch proceeds past its confirmation step.
        /// </summary>
        private bool isUnselectedByClickOfDataGrid = false;
        
        private List<string>? bradavanKeyValuesCollection;
        /// <summary>
        /// Passed as the extra key/value search values to PSEChildItem.OnSearch on a first (not
        /// next-page) child search in DoPSEChildSearch.
        /// </summary>
        private System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> extraSearchValuesForPSE;
        private PSECollectionItem? sqItemForCollection;
        private Dictionary<string, int> playTimeMap = new();

        /// <summary>
        /// Menu handler whose sender's Tag carries the target GroupItem. For every child of the
        /// active group node, it swaps that group for the tagged one in the sound's GroupItems.
        /// This changes only the in-memory lists and makes no AddSounds/RemoveSounds call, unlike
        /// the other handlers here.
        /// </summary>
        private void SelectGroupItem(object? s, RoutedEventArgs e)
        {
            // The sender is assumed to be a MenuItem. If it is not, `as` yields null and reading
            // Tag throws NullReferenceException. The same pattern opens every group handler below.
            GroupItem? group = (s as MenuItem).Tag as GroupItem;

            // Cast<SoundViewModel> throws InvalidCastException if any child of the active group is
            // not a SoundViewModel. ToArray gives the loop a fixed snapshot.
            SoundViewModel[] restSounds = GroupItemNode.ActiveGroupItem.Children.Cast<SoundViewModel>().Where(x => x != group).ToArray();
            foreach (SoundViewModel sound in restSounds)
            {
                sound.GroupItems.Remove(GroupItemNode.ActiveGroupItem);
                sound.GroupItems.Add(group);
            }
        }

        /// <summary>
        /// Adds the tagged group to every currently selected sound's GroupItems, in memory only.
        /// There is no Contains check here, unlike AddToGroupItem.
        /// </summary>
        public void SelectAllGroupItem(object? s, RoutedEventArgs e)
        {
            GroupItem? group = (s as MenuItem).Tag as GroupItem;

            // The selection is copied first, so the loop walks a fixed array rather than the live
            // SelectedSounds collection.
            SoundViewModel[] selectedSounds = SelectedSounds.ToArray();
            foreach (SoundViewModel sound in selectedSounds)
            {
                sound.GroupItems.Add(group);
            }
        }

        /// <summary>
        /// Adds the selected sounds to the tagged group. Storage is updated first on the task pool,
        /// and the in-memory GroupItems follow on the main thread once that call completes.
        /// </summary>
        public void AddToGroupItem(object? s, RoutedEventArgs e)
        {
            GroupItem? group = (s as MenuItem).Tag as GroupItem;

            // The progress dialog appears only for selections larger than 200. For example, 201
            // selected sounds show it and 200 do not, but HideProgressDialog is called at the end
            // either way.
            if(ResultsViewModel.Instance.SelectedSounds.Count > 200)
            {
                MainWindowViewModel.Instance.IsVisibleCancelButton = true;
                MainWindowViewModel.Instance.IsVisibleProgressBar = true;
                // Cancel is disabled and the bar is determinate at 0, while the remove and move
                // handlers use an indeterminate bar.
                MainWindowViewModel.Instance.ProgressDialogIsEnableCancel = false;
                MainWindowViewModel.Instance.ProgressDialogValue = 0;
                MainWindowViewModel.Instance.ProgressDialogIsIndeterminate = false;

                MainWindowViewModel.Instance.ShowProgressDialog($"Adding Sounds To '{group.Title}' Group ...", "Please wait");
            }

            // Only sounds not yet in the group are kept, so both the storage call and the
            // GroupItems.Add skip existing members. For example, with 5 selected and 2 already
            // members, 3 ids are sent.
            var newSelectedSounds = ( new List<SoundViewModel>());
            foreach (SoundViewModel sound in SelectedSounds)
            {
                if (!sound.GroupItems.Contains(group))
                {
                    newSelectedSounds.Add(sound);
                }
            }

            // GroupItems changes only after AddSounds has been awaited. If AddSounds throws, the
            // main-thread step is never scheduled, so GroupItems and the dialog are left as they
            // were.
            RxApp.TaskpoolScheduler.Schedule(async () =>
            {
                await group.AddSounds(newSelectedSounds.Select(x => x.id).ToArray());
                RxApp.MainThreadScheduler.Schedule(() =>
                {
                    foreach (SoundViewModel sound in newSelectedSounds)
                    {
                        sound.GroupItems.Add(group);
                    }
                    MainWindowViewModel.Instance.HideProgressDialog();
                });
            });

        }

        /// <summary>
        /// Removes the selected sounds from the tagged group, using the same
        /// task-pool-then-main-thread pattern as AddToGroupItem.
        /// </summary>
        public void RemoveGroupItem(object? s, RoutedEventArgs e)
        {
            GroupItem? group = (s as MenuItem).Tag as GroupItem;

            if (ResultsViewModel.Instance.SelectedSounds.Count > 200)
            {
                MainWindowViewModel.Instance.IsVisibleCancelButton = true;
                MainWindowViewModel.Instance.IsVisibleProgressBar = true;
                MainWindowViewModel.Instance.ProgressDialogIsEnableCancel = false;
                MainWindowViewModel.Instance.ProgressDialogValue = 0;
                MainWindowViewModel.Instance.ProgressDialogIsIndeterminate = true;

                MainWindowViewModel.Instance.ShowProgressDialog("Removing 'Groups' ...", "Please wait");
            }

            // Only sounds that currently hold the group are sent to RemoveSounds, so non-members
            // cost no storage work.
            var newSelectedSounds = (new List<SoundViewModel>());
            foreach (SoundViewModel sound in SelectedSounds)
            {
                if(sound.GroupItems.Contains(group))
                {
                    newSelectedSounds.Add(sound);
                }
            }

            RxApp.TaskpoolScheduler.Schedule(async () =>
            {
                await group.RemoveSounds(newSelectedSounds.Select(x => x.id).ToArray());
                RxApp.MainThreadScheduler.Schedule(() =>
                {
                    foreach (SoundViewModel sound in newSelectedSounds)
                    {
                        sound.GroupItems.Remove(group);
                    }
                    MainWindowViewModel.Instance.HideProgressDialog();
                });
            });
        }
        /// <summary>
        /// Moves the selected sounds from the active group node's group to the tagged group.
        /// Storage is updated first by a remove and then an add, both awaited in order, before the
        /// lists change on the main thread.
        /// </summary>
        public void MoveToGroupItem(object? s, RoutedEventArgs e)
        {
            GroupItem? group = (s as MenuItem).Tag as GroupItem;
            
            if (ResultsViewModel.Instance.SelectedSounds.Count > 200)
            {
                MainWindowViewModel.Instance.IsVisibleCancelButton = true;
                MainWindowViewModel.Instance.IsVisibleProgressBar = true;
                MainWindowViewModel.Instance.ProgressDialogIsEnableCancel = false;
                MainWindowViewModel.Instance.ProgressDialogValue = 0;
                MainWindowViewModel.Instance.ProgressDialogIsIndeterminate = true;

                MainWindowViewModel.Instance.ShowProgressDialog("Updating 'Groups' ...", "Please wait");
            }
            var newSelectedSounds = (new List<SoundViewModel>());
            foreach (SoundViewModel sound in this.SelectedSounds)
            {
                // A sound must be in the active group and not yet in the target. A sound already
                // in both is skipped and stays in both.
                if (sound.GroupItems.Contains(GroupItemNode.ActiveGroupItem) && !sound.GroupItems.Contains(group))
                {
                    newSelectedSounds.Add(sound);
                }
            }

            RxApp.TaskpoolScheduler.Schedule(async () =>
            {
                // GroupItemNode.ActiveGroupItem is read when this lambda runs, not when the menu
                // was clicked, and it is read again on the main thread below. Both reads rely on
                // the active group staying the same meanwhile.
                await GroupItemNode.ActiveGroupItem.RemoveSounds(newSelectedSounds.Select(x => x.id).ToArray());
                await group.AddSounds(newSelectedSounds.Select(x=>x.id).ToArray());
                RxApp.MainThreadScheduler.Schedule(() =>
                {
                    // The in-memory update runs as two passes, all removals and then all
                    // additions, in the same order as the storage calls.
                    foreach (SoundViewModel sound in newSelectedSounds)
                    {
                        sound.GroupItems.Remove(GroupItemNode.ActiveGroupItem);
                    }

                    // add
                    foreach (SoundViewModel sound in newSelectedSounds)
                    {
                        sound.GroupItems.Add(group);
                    }
                    MainWindowViewModel.Instance.HideProgressDialog();
                });
            });
        }

        /// <summary>
        /// Starts a free-text search. The table is reset under _updateLock on the calling thread,
        /// and searchSounds is then started on a background task. Because searchSounds waits on the
        /// same lock, it cannot begin its own reset until this method's finally has released it.
        /// </summary>
        public void DoSearch(string searchWord)
        {
// The lock is taken before the table is cleared.
_updateLock.Wait();
            try
            {
                // This search does not use the selected-sounds collection mode that
                // DoPSEChildSearch can turn on.
                _IsSelectedSoundsInCollectionView = false;
                SelectedIdx = -1;
                // Playback is stopped only when both the stopwatch and the player exist; otherwise
                // there is nothing to stop.
                if (Utils.gPlaybackStopwatch != null && Utils.player != null)
                {
                    Utils.player.Stop();
                }
// The NoLock helpers are used because _updateLock is already held here.
Utils.ClearWaveformNoLock();
Utils.SetWaveformLabelNoLock("Processing ...");
                Utils.SetSearchTimeInfoNoLock("Search Time: ");
                // Snapshot of the current rows, passed to searchSounds for its removal callback.
                var oldSoundVMs = SoundTable.ToArray();
                // Rows are removed from the highest index down, so each RemoveAt(i) still points
                // at an existing row as the table shrinks.
                for (int i = oldSoundVMs.Length - 1; i >= 0; i--)
                {
                    this.SoundTable.RemoveAt(i);
                }
                _lastLoadedRowIndex = -1;
                // searchSounds gets a null sqItem, so after any local results it takes the branch
                // that only updates the labels.
                Task.Run(() => searchSounds(searchWord, oldSoundVMs, null));    
            }
            finally
            {
                _updateLock.Release();
            }

        }

        /// <summary>
        /// Count of rows added from online results. DoSQSearch, the StorageQuerySound DoSESSearch
        /// and DoPSEChildSearch reset it to 0, and the paged DoPSESearch/DoSESSearch methods add
        /// each page's count to it.
        /// </summary>
        int _cloudRecords = 0;
        
        /// <summary>
        /// Runs a StorageQuerySound search. It leaves any active group, stops playback, writes the
        /// current rows to an export file, clears the table and then runs searchSounds with an
        /// empty word and this sqItem.
        /// </summary>
        public void DoSQSearch(StorageQuerySound sqItem)
        {
            // Clearing _SelectedItemModel makes searchSounds see no GroupItem, so it takes the
            // local-database path and then the sqItem branch.
            if (GroupItemNode.ActiveGroupItem != null)
            {
                _SelectedItemModel = null;
                GroupItemNode.ActiveGroupItem = null;
            }

            _cloudRecords = 0;

            bPreventPlay = true;

            IsEmptyDatabase = false;

            SelectedIdx = -1;
            if (Utils.gPlaybackStopwatch != null && Utils.player != null)
            {
                Utils.player.Stop();
            }

            Utils.ClearWaveform();

            // The export writer is opened only when there are rows to write. The locking Utils
            // helpers are used here because _updateLock is not held.
            StreamWriter swResult = null;
            var oldSoundVMs = this.SoundTable.ToArray();
            if (oldSoundVMs.Length > 0)
            {
                swResult = Utils.ExportSearchResultToFile();
            }

            Utils.SetWaveformLabel("Processing ...");
            Utils.SetSearchTimeInfo("Search Time: ");
            for (int i = oldSoundVMs.Length - 1; i >= 0; i--)
            {
                this.SoundTable.RemoveAt(i);
            }
            _lastLoadedRowIndex = -1;
            IsEmptyDatabase = false;
            // Reset to 0 before searchSounds, which may set it to MaxRecordsReturned when the
            // local database yields no records.
            _next_storage_index = 0;
            if(swResult != null)
            {
                // The using statement disposes the writer after the loop. Each row writes Query,
                // id and FileName lines, then one line of comma-joined group ids. For example,
                // groups 3 and 7 give "3,7", and a row with no groups gives an empty line.
                using (swResult)
                foreach (var vm in oldSoundVMs)
                {
                    swResult.WriteLine(vm.Query);
                    swResult.WriteLine(vm.id);
                    swResult.WriteLine(vm.FileName);
                    if (vm.GroupItems.Count > 0)
                    {
                        swResult.Write(vm.GroupItems[0].id);
                        for (int i = 1; i < vm.GroupItems.Count; i++)
                        {
                            swResult.Write(",");
                            swResult.Write(vm.GroupItems[i].id);
                        }
                    }
                    swResult.WriteLine();
                }
            }

            // searchSounds runs on a task-pool thread. Because sqItem is not null, it appends
            // ApplyPSESounds(sqItem.OnSearch(...)) after the local rows.
            Task.Run(() => searchSounds("", oldSoundVMs, sqItem));
        }

        /// <summary>
        /// Same flow as DoSQSearch, including the export of the old rows, for a StorageQuerySound
        /// passed under this name.
        /// </summary>
        public void DoSESSearch(StorageQuerySound sqItem)
        {
            if (GroupItemNode.ActiveGroupItem != null)
            {
                _SelectedItemModel = null;
                GroupItemNode.ActiveGroupItem = null;
            }

            _cloudRecords = 0;

            bPreventPlay = true;

            IsEmptyDatabase = false;

            SelectedIdx = -1;
            if (Utils.gPlaybackStopwatch != null && Utils.player != null)
            {
                Utils.player.Stop();
            }

            Utils.ClearWaveform();

            StreamWriter swResult = null;
            var oldSoundVMs = this.SoundTable.ToArray();
            if (oldSoundVMs.Length > 0)
            {
                swResult = Utils.ExportSearchResultToFile();
            }

            Utils.SetWaveformLabel("Processing ...");
            Utils.SetSearchTimeInfo("Search Time: ");
            for (int i = oldSoundVMs.Length - 1; i >= 0; i--)
            {
                this.SoundTable.RemoveAt(i);
            }
            _lastLoadedRowIndex = -1;
            IsEmptyDatabase = false;
            _next_storage_index = 0;
            if (swResult != null)
            {
                using (swResult)
                foreach (var vm in oldSoundVMs)
                {
                    swResult.WriteLine(vm.Query);
                    swResult.WriteLine(vm.id);
                    swResult.WriteLine(vm.FileName);
                    if (vm.GroupItems.Count > 0)
                    {
                        swResult.Write(vm.GroupItems[0].id);
                        for (int i = 1; i < vm.GroupItems.Count; i++)
                        {
                            swResult.Write(",");
                            swResult.Write(vm.GroupItems[i].id);
                        }
                    }
                    swResult.WriteLine();
                }
            }

            Task.Run(() => searchSounds("", oldSoundVMs, sqItem));
        }

        /// <summary>
        /// Fetches one page of results from a PSEItem and appends it to SoundTable without clearing
        /// the table. A first search calls OnSearch with the current search word, limitRecords and
        /// extraValuePairs, and a next search calls OnNextSearch. completedAction always runs on
        /// the main thread, including when the page is empty.
        /// </summary>
        public void DoPSESearch(PSEItem sqItem, int limitRecords, List<KeyValuePair<string, string>>? extraValuePairs, bool isNextSearch, Action? completedAction)
        {
            // The start time is taken before scheduling, so the reported search time includes any
            // wait for the task pool and for _updateLock.
            long startTime = this._sw.ElapsedMilliseconds;

            RxApp.TaskpoolScheduler.Schedule(async () =>
            {
                var searchText = SearchBarViewModel.Instance.SearchWord;
                string? result = null;
                if (isNextSearch == false)
                {
                    result = sqItem.OnSearch(this._CancellationToken, searchText, limitRecords, extraValuePairs);
                }
                else
                {
                    result = sqItem.OnNextSearch(this._CancellationToken);
                }
                var resultSVMs = ApplyPSESounds(result);
                // An empty page skips the lock, the table and the labels entirely, and only
                // signals completion.
                if (resultSVMs.Count == 0)
                {
                    RxApp.MainThreadScheduler.Schedule(() =>
                    {
                        completedAction?.Invoke();
                    });
                    return;
                }

                // The lock is released in finally as soon as the main-thread block has been
                // queued, so it covers the queueing of the block rather than its execution.
                await _updateLock.WaitAsync();
                try
                {
                    RxApp.MainThreadScheduler.Schedule(() =>
                    {
                        foreach (PSESoundViewModel svm in resultSVMs)
                        {
                            SoundTable.Add(svm);
                        }
                        _cloudRecords += resultSVMs.Count;

                        if (SoundTable.Count > 0)
                        {
                            IsEmptyDatabase = false;
                        }

                        // The label and time are written only for a first search and only while
                        // bIsDrawn is false. Because empty pages returned earlier,
                        // resultSVMs.Count > 0 holds here, so the online-stores suffix is always
                        // added in the two local-count branches.
                        if (isNextSearch == false && MainWindowViewModel.Instance.bIsDrawn == false)
                        {
                            WaveformEngine.Instance.WaveformData = null;
                            if (SoundTable.Count == 0)
                            {
                                Utils.SetWaveformLabel("No Records Found");
                                SearchBarViewModel.Instance.OnGotFocusSearchBox?.Invoke();
                            }
                            else if (isNextSearch && this.LocalRecordCount == 0)
                            {
                                Utils.SetWaveformLabel($"Displaying {SoundTable.Count.ToString()} Records from Online Stores");
                            }
                            else if (this.LocalRecordCount == 0)
                            {
                                Utils.SetWaveformLabel($"Displaying {resultSVMs.Count.ToString()} Records from Online Stores");
                            }
                            else if (this.LocalRecordCount > elvezoOptions.Instance.GeneralOption.MaxRecordsReturned)
                            {
                                // Example: with LocalRecordCount 1,350, MaxRecordsReturned 200 and
                                // limitRecords 200, the label reads "Displaying 200 of 1350
                                // Records from Local DB" followed by the online line.
                                Utils.SetWaveformLabel($"Displaying {limitRecords.ToString()} of {this.LocalRecordCount.ToString()} Records" + (resultSVMs.Count > 0 ? $" from Local DB{Environment.NewLine}and others from Online Stores" : ""));
                            }
                            else
                            {
                                Utils.SetWaveformLabel($"Displaying {this.LocalRecordCount.ToString()} Records" + (resultSVMs.Count > 0 ? $" from Local DB{Environment.NewLine}and others from Online Stores" : ""));
                            }
                            var time = this._sw.ElapsedMilliseconds - startTime;
                            Utils.SetSearchTimeInfo($"Search Time: {time.ToString()} ms");
                        }

                        completedAction?.Invoke();
                    });
                }
                finally
                {
                    _updateLock.Release();
                }
            });
        }

        /// <summary>
        /// Same paging flow as DoPSESearch for an SESItem, except that a first search awaits the
        /// asynchronous OnSearch. Results are built by ApplySESSounds with the item's ImgUrl and
        /// the fixed source text "Sound Effects Search".
        /// </summary>
        public void DoSESSearch(SESItem sqItem, int limitRecords, List<KeyValuePair<string, string>>? extraValuePairs, bool isNextSearch, Action? completedAction)
        {
            long startTime = this._sw.ElapsedMilliseconds;

            RxApp.TaskpoolScheduler.Schedule(async () =>
            {
                var searchText = SearchBarViewModel.Instance.SearchWord;
                string? result = null;
                if (isNextSearch == false)
                {
                    result = await sqItem.OnSearch(this._CancellationToken, searchText, limitRecords, extraValuePairs);
                }
                else
                {
                    result = sqItem.OnNextSearch(this._CancellationToken);
                }
                var resultSVMs = ApplySESSounds(result, sqItem.ImgUrl, "Sound Effects Search");
                if (resultSVMs.Count == 0)
                {
                    RxApp.MainThreadScheduler.Schedule(() =>
                    {
                        completedAction?.Invoke();
                    });
                    return;
                }

                await _updateLock.WaitAsync();
                try
                {
                    RxApp.MainThreadScheduler.Schedule(() =>
                    {
                        foreach (SESSoundViewModel svm in resultSVMs)
                        {
                            SoundTable.Add(svm);
                        }
                        _cloudRecords += resultSVMs.Count;

                        if (SoundTable.Count > 0)
                        {
                            IsEmptyDatabase = false;
                        }

                        if (isNextSearch == false && MainWindowViewModel.Instance.bIsDrawn == false)
                        {
                            WaveformEngine.Instance.WaveformData = null;
                            if (SoundTable.Count == 0)
                            {
                                Utils.SetWaveformLabel("No Records Found");
                                SearchBarViewModel.Instance.OnGotFocusSearchBox?.Invoke();
                            }
                            else if (this.LocalRecordCount == 0)
                            {
                                Utils.SetWaveformLabel($"Displaying {resultSVMs.Count.ToString()} Records from Online Stores");
                            }
                            else if (this.LocalRecordCount > elvezoOptions.Instance.GeneralOption.MaxRecordsReturned)
                            {
                                Utils.SetWaveformLabel($"Displaying {limitRecords.ToString()} of {this.LocalRecordCount.ToString()} Records" + (resultSVMs.Count > 0 ? $" from Local DB{Environment.NewLine}and others from Online Stores" : ""));
                            }
                            else
                            {
                                Utils.SetWaveformLabel($"Displaying {this.LocalRecordCount.ToString()} Records" + (resultSVMs.Count > 0 ? $" from Local DB{Environment.NewLine}and others from Online Stores" : ""));
                            }
                            var time = this._sw.ElapsedMilliseconds - startTime;
                            Utils.SetSearchTimeInfo($"Search Time: {time.ToString()} ms");
                        }

                        completedAction?.Invoke();
                    });
                }
                finally
                {
                    _updateLock.Release();
                }
            });
        }

        /// <summary>
        /// Runs a search on one PSE child library. A first search replaces the table and a next
        /// search appends to it. After a non-empty first page, it keeps fetching further pages
        /// every 2 seconds while auto paging is on, until a page comes back empty or the table
        /// reaches TotalSounds.
        /// </summary>
        public void DoPSEChildSearch(PSEChildItem sqItem, bool isAppend, bool isNextSearch, Action? completedAction)
        {
            var oldText = SearchBarViewModel.Instance.SearchWord;
            bool bUseCollection = false;
            // Confirmation is asked only for a fresh, non-append search with sounds selected and
            // an empty search box. If it is not confirmed, the method returns before changing any
            // state.
            if (isNextSearch == false && isAppend == false && SelectedSounds.Count > 0 && oldText == "")
            {
                if (MessageBox.ShowAsync("You are going to search with collection. are you sure?", "Confirm", "Cancel", "OK") == true)
                {
                    bUseCollection = true;
                }
                else return;
            }

            isUnselectedByClickOfDataGrid = false;
            // Records whether this search uses the selected sounds as a collection, as confirmed
            // above.
            _IsSelectedSoundsInCollectionView = bUseCollection;
            SelectedIdx = -1;

            bPreventPlay = true;            
            if (Utils.gPlaybackStopwatch != null && Utils.player != null)
            {
                Utils.player.Stop();
            }
            IsEmptyDatabase = false;

            _cloudRecords = 0;

            Utils.ClearWaveform();

            // Only a fresh, non-append search clears the table; appends and next pages keep the
            // existing rows.
            if(isNextSearch == false && isAppend == false)
            {
                _lastLoadedRowIndex = -1;
                var oldSoundVMs = this.SoundTable.ToArray();
                this.SoundTable.Clear();
            }

            // Measured from here, so the reported time covers the background fetch and the trip
            // back to the main thread.
            long startTime = this._sw.ElapsedMilliseconds;

            // This path does not take _updateLock, and it uses the locking Utils helpers on the
            // main thread.
            System.Threading.Tasks.Task.Run(() =>
            {
Debug.WriteLine("start PSE child search");
                var searchText = SearchBarViewModel.Instance.SearchWord;
                string? result = null;
                if (isNextSearch == false)
                {
                    result = sqItem.OnSearch(this._CancellationToken, searchText, extraSearchValuesForPSE);
                }
                else
                {
                    result = sqItem.OnNextSearch(this._CancellationToken);
                }
                // The fetch runs synchronously on this pool thread, and the rows are handed to the
                // main thread in one batch.
                var resultSVMs = ApplyPSESounds(result);
Debug.WriteLine("end PSE child search");

                RxApp.MainThreadScheduler.Schedule(() =>
                {
                    SoundTable.AddRange(resultSVMs);
                    if (SoundTable.Count > 0)
                    {
                        IsEmptyDatabase = false;
                    }

                    // Labels are rewritten only on a first search, so auto-paged next pages leave
                    // the first page's label in place.
                    if (isNextSearch == false)
                    {
                        Utils.ClearWaveform();
                        if (SoundTable.Count == 0)
                        {
                            Utils.SetWaveformLabel("No Records Found");
                            SearchBarViewModel.Instance.OnGotFocusSearchBox?.Invoke();
                        }
                        else
                        {
                            Utils.SetWaveformLabel($"Displaying PSE '{sqItem.Title}' Library");
                        }
                        var time = this._sw.ElapsedMilliseconds - startTime;
                        Utils.SetSearchTimeInfo($"Search Time: {time.ToString()} ms");
                    }

                    completedAction?.Invoke();
                    // After a first search with rows, bPreventPlay is set and _PlayingSoundVM
                    // cleared before row 0 is selected and the grid is focused.
                    if (SoundTable.Count > 0 && isNextSearch == false)
                    {
                        bPreventPlay = true;
                        _PlayingSoundVM = null;
                        SelectedIdx = 0;

                        FocusDataGrid();
                    }
                    // restart auto search, and remove auto search state
                    if (resultSVMs.Count > 0 && SoundTable.Count < sqItem.TotalSounds)
                    {
                        // Example: with TotalSounds 250 and pages of 100, the table holds 100 and
                        // then 200, each time triggering another page, and 250 ends the chain.
                        // Thread.Sleep holds a task-pool thread for the 2 seconds.
                        RxApp.TaskpoolScheduler.Schedule(() =>
                        {
                            Thread.Sleep(2000); // wait 2 sec 
                            RxApp.MainThreadScheduler.Schedule(() =>
                            {
                                // The _IsNextSearching flag keeps a second chain from starting
                                // while a next-page search is in flight. The completion callback
                                // clears it.
                                if (elvezoOptions.Instance.CPMOption.IsAutoPaging && _IsNextSearching == false)
                                {
                                    _IsNextSearching = true;
                                    DoPSEChildSearch(sqItem, false, true, () =>
                                    {
                                        _IsNextSearching = false;
                                    });
                                }
                            });
                        });
                    }
                });
            });
        }

        /// <summary>
        /// Runs a search on one SES child library. It returns at once while a next-page search is
        /// in progress, and it has no next-page or auto-paging step of its own. Rows are built with
        /// the item's ImgUrl and Company as the source text.
        /// </summary>
        public void DoSESChildSearch(SESChildItem sesItem, bool isAppend, Action? completedAction)
        {
            if (_IsNextSearching)
                return;

            bPreventPlay = true;
            SelectedIdx = -1;
            if (Utils.gPlaybackStopwatch != null && Utils.player != null)
            {
                Utils.player.Stop();
            }
            IsEmptyDatabase = false;

            Utils.ClearWaveform();

            // Only a non-append search clears the table before fetching.
            if (isAppend == false)
            {
                _lastLoadedRowIndex = -1;
                var oldSoundVMs = this.SoundTable.ToArray();
                this.SoundTable.Clear();
            }

            long startTime = this._sw.ElapsedMilliseconds;

            System.Threading.Tasks.Task.Run(async () =>
            {
Debug.WriteLine("start SES child search");
                var searchText = SearchBarViewModel.Instance.SearchWord;
                var id = await sesItem.OnSearch(this._CancellationToken, searchText);
                var resultSVMs = ApplySESSounds(id, sesItem.ImgUrl, sesItem.Company);
Debug.WriteLine("end SES child search");
                // With no results, only completedAction runs, so the waveform stays cleared and
                // the label is not rewritten.
                if (resultSVMs.Count == 0)
                {
                    RxApp.MainThreadScheduler.Schedule(() =>
                    {
                        completedAction?.Invoke();
                    });
                    return;
                }

                RxApp.MainThreadScheduler.Schedule(() =>
                { 
                    // The rows are added once, by AddRange below.
                
                    if(SoundTable.Count > 0)
                    {
                        IsEmptyDatabase = false;
                    }
                
                    SoundTable.AddRange(resultSVMs);
                    if (SoundTable.Count > 0)
                    {
                        IsEmptyDatabase = false;
                    }

                    Utils.ClearWaveform();
                    if (SoundTable.Count == 0)
                    {
                        Utils.SetWaveformLabel("No Records Found");
                        SearchBarViewModel.Instance.OnGotFocusSearchBox?.Invoke();
                    }
                    else
                    {
                        Utils.SetWaveformLabel($"Displaying SES '{sesItem.Title}' Library");
                    }
                    var time = this._sw.ElapsedMilliseconds - startTime;
                    Utils.SetSearchTimeInfo($"Search Time: {time.ToString()} ms");

                    completedAction?.Invoke();
                    // On a non-empty table, bPreventPlay is set and _PlayingSoundVM cleared before
                    // row 0 is selected and the grid is focused, as in DoPSEChildSearch.
                    if (SoundTable.Count > 0)
                    {
                        bPreventPlay = true;
                        _PlayingSoundVM = null;
                        SelectedIdx = 0;

                        FocusDataGrid();
                    }
                });
            });
        }
        /// <summary>
        /// Reset to 0 by each full search. searchSounds sets it to MaxRecordsReturned when the
        /// local database returns no records and a StorageQuerySound is in use.
        /// </summary>
        int _next_storage_index = 0;
        int sElapsed = 0;

        /// <summary>
        /// Each semaphore starts at 1 with a maximum of 1, so it acts as a mutex that can also be
        /// awaited with WaitAsync. _updateLock is the only one used here.
        /// </summary>
        SemaphoreSlim _updateLock = new SemaphoreSlim(1, 1), _cloudSongLock=new(1,1), _localSongLock=new(1,1);

        /// <summary>
        /// Background part of DoSearch, DoSQSearch and DoSESSearch(StorageQuerySound). Under
        /// _updateLock it resets the table state and, when no group is selected, loads local
        /// database rows through three callbacks. It then queues any returned rows to the main
        /// thread and sets the label. With a sqItem it appends that query's results; otherwise, or
        /// inside a group, it only updates the labels.
        /// </summary>
        private void searchSounds(string searchWord, SoundViewModel[] oldSoundVMs, StorageQuerySound? sqItem)
        {
            GroupItem groupItem;
            SoundViewModel[] soundVMs;

Debug.WriteLine("start trying to look group item");
            // WaitAsync().Wait() blocks this pool thread until the lock is free, just as Wait()
            // would.
            _updateLock.WaitAsync().Wait();
            try
            {
                // The `as` cast yields null for any selection that is not a GroupItem, so those
                // selections also take the local-database path.
                groupItem = _SelectedItemModel as GroupItem;

                SelectedIdx = -1;
                _lastLoadedRowIndex = -1;
                if (Utils.gPlaybackStopwatch != null && Utils.player != null)
                {
                    Utils.player.Stop();
                }
Utils.ClearWaveformNoLock();
Utils.SetWaveformLabelNoLock("Processing ...");
                Utils.SetSearchTimeInfoNoLock("Search Time: ");
                IsEmptyDatabase = false;
                // The cached row indexes and last-row counter are reset along with
                // _next_storage_index, so the new search starts without earlier paging state.
                _cachedDbSoundIndexes.Clear();
                _lastLocalRows = 0;
                _next_storage_index = 0;

                if (groupItem == null)
                {
                    // append local sounds
                    soundVMs = AddRecordsFromLocalDB(
                        () =>
                        {
                            for (int i = oldSoundVMs.Length - 1; i >= 0; i--)
                            {
                                this.SoundTable.Remove(oldSoundVMs[i]);
                            }
                        },
                        (localSounds) =>
                        {
                            this.SoundTable.AddRange(localSounds);
                            if (this.SoundTable.Count > 0)
                            {
                                IsEmptyDatabase = false;
                            }
                        },
                        (records) =>
                        {
                            Debug.WriteLine($"local records:{records}, at this time record count is {this.SoundTable.Count}");
               
                            _cachedDbSoundIndexes.Clear();
                            _lastLocalRows = 0;

                            if (records == 0)
                            {
                                // Example: with no local records, a sqItem and MaxRecordsReturned
                                // 200, _next_storage_index becomes 200; without a sqItem it stays
                                // 0.
                                _next_storage_index = sqItem != null ? elvezoOptions.Instance.GeneralOption.MaxRecordsReturned : 0;
                            }

                            // This count feeds every "of N Records" label that follows.
                            _localRecordCount = records;
                        },
                        ref _lastDbSoundIndex,
                        false
                        );
Debug.WriteLine("Step0-1 - PSE child search");
                }
                else
                    soundVMs = null;
            }
            finally
            {
                _updateLock.Release();
            }

Debug.WriteLine("trying to look group item end");
            // soundVMs is not null only when no group was selected, so groupItem is always null
            // inside this branch.
            if (soundVMs != null) // in root group
            {
                foreach (var soundVM in soundVMs)
                {
                    // Each row is queued to the main thread on its own, and rows already in the
                    // table are skipped. UpdateMouseMask runs only for rows added here.
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        if (this.SoundTable.Contains(soundVM) == false)
                        {
                            this.SoundTable.Add(soundVM);
                            soundVM.UpdateMouseMask();
                        }
                    });
                    System.Diagnostics.Debug.WriteLine($"SSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSS id {soundVM.id} match_count {soundVM.match_count} word {searchWord} filename {soundVM.FileName} extension {soundVM.Extension} libname {soundVM.LibraryName}");
                }

                _updateLock.WaitAsync().Wait();
                try
                {
                    if (MainWindowViewModel.Instance.bIsDrawn == false)
                    {
                        Utils.ClearWaveformNoLock();

                        // Elapsed time is measured from the _startTime field rather than from a
                        // start time taken in this method.
                        var elipsedTime = _sw.ElapsedMilliseconds - _startTime;
                        Utils.SetSearchTimeInfoNoLock($"Search Time: {elipsedTime}ms");

                        if (this.SoundTable.Count == 0)
                        {
                            Utils.SetWaveformLabelNoLock("No Records Found");

                            SearchBarViewModel.Instance.OnGotFocusSearchBox?.Invoke();
                        }
                        else
                        {
                            // Example: with MaxRecordsReturned 0 and 1,350 local records, the
                            // label reads "1350 of 1350". With a limit and 200 rows returned, it
                            // reads "200 of 1350".
                            if (elvezoOptions.Instance.GeneralOption.MaxRecordsReturned == 0)
                                Utils.SetWaveformLabelNoLock($"Displaying {_localRecordCount.ToString()} of {_localRecordCount.ToString()} Records");
                            else
                                Utils.SetWaveformLabelNoLock($"Displaying {soundVMs.Length.ToString()} of {_localRecordCount.ToString()} Records");
                        }
                    }
                }
                finally
                {
                    _updateLock.Release();
                }
Debug.WriteLine($"Step0-2 - PSE child search {this.SoundTable.Count}");

                // Since groupItem is null in this branch, one of the two conditions always holds,
                // so bPreventPlay is always set true here.
                if (this.SoundTable.Count == 0 && groupItem == null)
                {
                    bPreventPlay = true;
                }
                else if (this.SoundTable.Count > 0)
                    bPreventPlay = true;

                // Row 0 is selected with _PlayingSoundVM cleared first, matching the child-search
                // methods.
                if (this.SoundTable.Count > 0 && groupItem == null)
                {
                    _PlayingSoundVM = null;
                    SelectedIdx = 0;
                }
Debug.WriteLine("Step1 - PSE child search");

                if (sqItem != null) // pse
                {
Debug.WriteLine("Step2-pse - PSE child search");

                    // The storage query runs synchronously on this pool thread, outside the lock.
                    // Only the main-thread append and label work is queued while the lock is held.
                    var resultSVMs = ApplyPSESounds(sqItem.OnSearch(this._CancellationToken, searchWord));

                    _updateLock.WaitAsync().Wait();
                    try
                    {
                        MainThread.BeginInvokeOnMainThread(() =>
                        {
                            foreach (PSESoundViewModel svm in resultSVMs)
                            {
                                SoundTable.Add(svm);
                            }

                            if (SoundTable.Count > 0)
                            {
                                IsEmptyDatabase = false;
                            }

                            if (MainWindowViewModel.Instance.bIsDrawn == false)
                            {
                                Utils.ClearWaveformNoLock();
                                if (SoundTable.Count == 0)
                                {
                                    Utils.SetWaveformLabelNoLock("No Records Found");
                                    SearchBarViewModel.Instance.OnGotFocusSearchBox?.Invoke();
                                }
                                else
                                {
                                    // The label picks the first matching case. With no local
                                    // records it reports the online count. With more local records
                                    // than MaxRecordsReturned, it reports sqItem.TotalSounds
                                    // against the local count. Otherwise it reports the local
                                    // count, adding the online line when this query returned rows.
                                    if (_IsNextSearching && this._localRecordCount == 0)
                                    {
                                        Utils.SetWaveformLabelNoLock($"Displaying {SoundTable.Count.ToString()} Records from Online Stores");
                                    }
                                    else if (this._localRecordCount == 0)
                                    {
                                        Utils.SetWaveformLabelNoLock($"Displaying {resultSVMs.Count.ToString()} Records from Online Stores");
                                    }
                                    else if (this._localRecordCount > elvezoOptions.Instance.GeneralOption.MaxRecordsReturned)
                                    {
                                        Utils.SetWaveformLabelNoLock($"Displaying {sqItem.TotalSounds} of {this._localRecordCount} Records" + (resultSVMs.Count > 0 ? $" from Local DB{Environment.NewLine}and others from Online Stores" : ""));
                                    }
                                    else
                                    {
                                        Utils.SetWaveformLabelNoLock($"Displaying {_localRecordCount} Records" + (resultSVMs.Count > 0 ? $" from Local DB{Environment.NewLine}and others from Online Stores" : ""));
                                    }

                                }
                                var time = this._sw.ElapsedMilliseconds - this._startTime;
                                Utils.SetSearchTimeInfoNoLock($"Search Time: {time.ToString()} ms");
                            }
                        });
                    }
                    finally
                    {
                        _updateLock.Release();
                    }
                }
                else // sqt
                {
Debug.WriteLine("Step2-sqt - PSE child search");
                    // Without a sqItem, the progress dialog is hidden and the label is set from
                    // the local results. The waveform was already cleared above.
                    IsEmptyDatabase = false;
                    _updateLock.WaitAsync().Wait();
                    try
                    {
                        MainWindowViewModel.Instance.HideProgressDialog();

                        if (MainWindowViewModel.Instance.bIsDrawn == false)
                        {
                            if (SoundTable.Count == 0)
                            {
                                Utils.SetWaveformLabelNoLock("No Records Found");
                                SearchBarViewModel.Instance.OnGotFocusSearchBox?.Invoke();
                            }
                            else
                            {
                                if (elvezoOptions.Instance.GeneralOption.MaxRecordsReturned == 0)
                                    Utils.SetWaveformLabelNoLock($"Displaying {_localRecordCount.ToString()} of {_localRecordCount.ToString()} Records");
                                else
                                    Utils.SetWaveformLabelNoLock($"Displaying {soundVMs.Length.ToString()} of {_localRecordCount.ToString()} Records");
                            }
                        }
                    }
                    finally
                    {
                        _updateLock.Release();
                    }
                }
            }
            else // in group node
            {
                // When a group is selected, no rows are loaded here. The method only hides the
                // progress dialog and labels the current table, using "No Group Items" when it is
                // empty and comparing GroupItemNode.Children.Count with the table count when a
                // limit is set.
                _updateLock.WaitAsync().Wait();
                try
                {
                    MainWindowViewModel.Instance.HideProgressDialog();

                    if (MainWindowViewModel.Instance.bIsDrawn == false)
                    {
                        Utils.ClearWaveformNoLock();

                        var elipsedTime = _sw.ElapsedMilliseconds - _startTime;
                        Utils.SetSearchTimeInfoNoLock($"Search Time: {elipsedTime}ms");

                        if (SoundTable.Count == 0)
                        {
                            Utils.SetWaveformLabelNoLock("No Group Items");
                        }
                        else
                        {
                            if (elvezoOptions.Instance.GeneralOption.MaxRecordsReturned == 0)
                                Utils.SetWaveformLabelNoLock($"Displaying {SoundTable.Count.ToString()} of { SoundTable.Count.ToString()} Records");
                            else
                                Utils.SetWaveformLabelNoLock($"Displaying {this.GroupItemNode.Children.Count.ToString()} of { SoundTable.Count.ToString()} Records");
                        }
                    }   
                }
                finally
                {
                    _updateLock.Release();
                }
            }
Debug.WriteLine("Step3 - PSE child search");
        }
    }
}

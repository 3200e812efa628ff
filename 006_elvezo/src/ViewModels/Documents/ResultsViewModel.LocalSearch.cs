/*
 * Runs one search of the local sound database for this results document, fills the grid, and can
 * then chain searches into the PSE and SES libraries. Each call takes a new id from an interlocked
 * counter and stores it as the current id. After each database await, and again before the grid is
 * filled, the call compares its id with the current one and returns 0 if a newer call has started,
 * so a superseded search drops its results. Rows go from the provider into a sorted list, then
 * through DetectSplitFilesFromSearchResult into _BackSoundTable, and a capped slice of that goes
 * into SoundTable, which the grid shows. History, labels, title and selection are updated last,
 * and the return value is the number of rows shown.
 */
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Threading;
using elvezo.Database;
using elvezo.Database.Domain.Entities;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Model.Interface;
using elvezo.Models;
using elvezo.Models.NodeTree;
using elvezo.ViewModels.Tools;
using DynamicData;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace elvezo.ViewModels.Documents;

public partial class ResultsViewModel : Dock.Model.Mvvm.Controls.Document
{
    // ===================================
    public async Task<int> DoSearchWithExtraField(PeekItemType type, params string[] infos)
    {
        // Assign unique ID for this search instance
        long searchId = Interlocked.Increment(ref _searchIdCounter);
        // Storing the new id here makes any earlier call still waiting on the database fail its
        // next id check and return 0.
        _currentSearchId = searchId;

        // The "(null)" fallback applies only to this log text; later steps read
        // SearchBarViewModel.Instance directly.
        string searchWordForLog = SearchBarViewModel.Instance?.SearchWord ?? "(null)";
        Utils.DeepLogWrite($"[SEARCH:{searchId}] DoSearchWithExtraField START: type={type}, word='{searchWordForLog}'");

        // perfTimer covers the whole call and feeds only the completion log, while sw is restarted
        // to time single steps.
        Stopwatch perfTimer = Stopwatch.StartNew();

        // The cloud record counter is reset before any library search runs; it is reset again just
        // before each DoPSESearch or DoSESSearch call below.
        _cloudRecords = 0;

        //check local first search
        this.FirstSearch();

        //Just for sanity.
        if (MainWindowViewModel.Instance.IsAddingCloudPack == true)
        {
            // This returns before any table or label is cleared, so the previous results stay
            // visible, although FirstSearch has already run above.
            Utils.ShowInfoMessage(LogEventType.INFORMATION, "Modifying CloudPacks:", "Please wait until this operation is done.");
            return 0;
        }

        // Perf timer for per search operations.
        Stopwatch sw = Stopwatch.StartNew();

        //Clean Up
        Utils.ClearWaveform();
        Utils.ClearSearchTimeInfo();
        Utils.ClearWaveformLabel();

        MainWindowViewModel.Instance.bIsDrawn = false; // When initial reset this to false,  to de-select now selected sound.
        sw.Stop();

        // startTime is read from the long-running _sw field and subtracted near the end, so the
        // displayed search time includes the awaited database query.
        long startTime = _sw.ElapsedMilliseconds;

        sw.Restart();
        // The checked word szSInput decides three things later: an empty value allows PSE-only
        // mode, a non-empty value is needed for a history entry, and a non-empty value is needed
        // for the standalone SES search.
        string szSInput = elvezo.Helper.Utils.CheckSearchWord(SearchBarViewModel.Instance.SearchWord);

        //Serach Tag Pre-Processing
        var valueTuple = GetSearchAndExtraFieldValuePairs(type, infos);

        //The tag is noraml, general search tag
        var searchFieldValuePairs = valueTuple.Item1;
        //These following contain the whole process about field, value, operator, and link.
        var extraFieldValuePairs = valueTuple.Item2;
        sw.Stop();

        long totalCount = 0;
        long searchCount = 0;
        // limitRecords caps both the provider fetch, unless forced, and the rows copied into
        // SoundTable. For example, with a limit of 500 and 1200 matches, the label reads
        // "Displaying 500 of 1200 Records".
        int limitRecords = elvezoOptions.Instance.GeneralOption.MaxRecordsReturned;

        sw.Restart();
        Utils.DeepLogWrite($"[SEARCH:{searchId}] Clearing tables - SoundTable had {SoundTable.Count}, _BackSoundTable had {_BackSoundTable.Count}");
        // Both tables are emptied before the query, so a failed FTS query leaves an empty grid
        // instead of stale rows.
        SoundTable.Clear();
        _BackSoundTable.Clear();
        sw.Stop();
        Utils.DeepLogWrite($"[SEARCH:{searchId}] Tables cleared in {sw.ElapsedMilliseconds}ms");
        // clear back up sound tabl as well.

        sw.Restart();
        // A full collection is forced right after the large tables are released; sw times it but
        // the time is not logged.
        GC.Collect();

        sw.Stop();

        // If the provider is null, the whole query block is skipped, but the time label, "No
        // Records Found" and the title handling below still run.
        var databaseProvider = ((App)Avalonia.Application.Current).GetDBProvider();

        // STEP 7: search from local database.
        if (databaseProvider == null)
        {
            Utils.DeepLogWrite($"[SEARCH:{searchId}] WARNING: dbProvider is NULL - cannot perform search");
        }

        if (databaseProvider != null)
        {
            // LOG: Which database is being used
            string curDBName = Path.GetFileNameWithoutExtension(elvezoOptions.Instance.MainOption.LastDBItem.FullPath);
            Utils.DeepLogWrite($"[SEARCH:{searchId}] Using database: {curDBName}");

            // PSE-only search: user only searched a highlighted store block, no regular keywords
            bool isOnlyPSESearching = false;
            // This list of FSTORE blocks is used twice: here to detect PSE-only mode, and later to
            // add the enabled blocks as PSE search words.
            List<SearchBlockViewModel> highlightedStoreList = SearchBarViewModel.Instance.SearchBlocks.Where(x => x.Type == PeekItemType.FSTORE).ToList();
            // PSE-only mode needs an empty search word, at least one block, every block being
            // FSTORE, and no extra field pairs.
            if (szSInput.Length == 0 &&
                highlightedStoreList.Count > 0 &&
                highlightedStoreList.Count == SearchBarViewModel.Instance.SearchBlocks.Count &&
                extraFieldValuePairs.Count == 0)
            {
                isOnlyPSESearching = true;
                int disabledHighlightedStoreCount = 0;
                foreach (SearchBlockViewModel sbvm in highlightedStoreList)
                {
                    if (sbvm.IsDisabled)
                    {
                        disabledHighlightedStoreCount++;
                    }
                }
                // If every FSTORE block is disabled, the mode is turned off again. For example,
                // with two blocks and one disabled, the count is 1 against 2, so PSE-only mode
                // stays on.
                if (disabledHighlightedStoreCount == highlightedStoreList.Count)
                {
                    isOnlyPSESearching = false;
                }
                if (isOnlyPSESearching)
                {
                    Utils.DeepLogWrite($"[SEARCH:{searchId}] PSE-only search mode (no local DB query)");
                }
            }

            // We will search with ESS tag, if so, it will search all fields at all tables.
            if (SearchBarViewModel.Instance.IsDeepCharacterSearch && !isOnlyPSESearching)
            {
                // search from all tables
                Utils.DeepLogWrite($"[SEARCH:{searchId}] Starting DEEP CHARACTER search...");

                // with pagination parameter - deep search 
                int recordsToFetch = limitRecords;
                // A forced search fetches every match, and later all of _BackSoundTable is copied
                // into SoundTable.
                if (_isForceSearch)
                {
                    recordsToFetch = 0; // 0 unlimited
                }

                // The deep path calls OnGetSoundAsync with isFTS false. Item1 holds the fetched
                // records and Item2 the provider's total match count.
                var results = await databaseProvider.OnGetSoundAsync(
                    searchFieldValuePairs.ToArray(),
                    extraFieldValuePairs.ToArray(),
                    maxRecords: recordsToFetch, isFTS: false);

                Utils.DeepLogWrite($"[SEARCH:{searchId}] Deep search returned {results.Item1?.Count() ?? 0} results");

                // CHECK: Abort if superseded by newer search
                if (searchId != _currentSearchId)
                {
                    Utils.DeepLogWrite($"[SEARCH:{searchId}] SUPERSEDED by search {_currentSearchId} - discarding results");
                    return 0;
                }

                // change all returned records to the list mode
                var listSounds = results.Item1.ToList();
                // totalCount can exceed the fetched list when the fetch was capped. It drives the
                // "of N Records" label and is passed to the PSE and SES searches.
                totalCount = results.Item2;

                //Sort
                if (_sortedDataGridColumn != null)
                {
                    // The comparer looks up the value of the column named by the sorted header and
                    // compares the string forms. If either value is null it returns 0. Numbers
                    // therefore sort as text, so "10" comes before "9" when ascending.
                    listSounds.Sort((x, y) =>
                    {
                        var xValue = x.GetValue(_sortedDataGridColumn.Header as string);
                        var yValue = y.GetValue(_sortedDataGridColumn.Header as string);

                        if (xValue != null && yValue != null)
                        {
                            if (_sortedDirection == ListSortDirection.Ascending)
                            {
                                return xValue.ToString().CompareTo(yValue.ToString());
                            }
                            else
                            {
                                return yValue.ToString().CompareTo(xValue.ToString());
                            }
                        }
                        else
                        {
                            return 0;
                        }
                    });
                }

                //Construct BackUp Table
                int recordCount = 0;
                // The sorted list goes into _BackSoundTable. The out recordCount drives the badge,
                // while searchCount below uses the raw list count.
                this.DetectSplitFilesFromSearchResult(listSounds, limitRecords, curDBName, out recordCount);
                Utils.DeepLogWrite($"[SEARCH:{searchId}] Deep search DetectSplit done, _BackSoundTable has {_BackSoundTable.Count} items");

                //Record Count.
                searchCount = listSounds.Count;
                this.BadgeValue = recordCount.ToString();
                this.IsVisibleBadge = recordCount > 0 ? true : false;

            }
            else if (!SearchBarViewModel.Instance.IsDeepCharacterSearch && !isOnlyPSESearching)
            {
                //Use Full Text Search
                try
                {
                    // Everything on the FTS path sits inside this try, so a provider exception
                    // skips the id check and the table build but still reaches the final id check
                    // and the grid fill.
                    Utils.DeepLogWrite($"[SEARCH:{searchId}] Starting FTS query...");
                    sw.Restart();

                    // with pagination parameter
                    int recordsToFetch = limitRecords;
                    if (_isForceSearch)
                    {
                        recordsToFetch = 0; // 0 unlimited
                    }

                    // The FTS path calls a separate provider method with the same pairs and cap,
                    // and uses the same result tuple shape as the deep path.
                    var results = await databaseProvider.OnGetFTSSoundAsync(
                        searchFieldValuePairs.ToArray(),
                        extraFieldValuePairs.ToArray(),
                        maxRecords: recordsToFetch);

                    sw.Stop();
                    Utils.DeepLogWrite($"[SEARCH:{searchId}] FTS query completed in {sw.ElapsedMilliseconds}ms, got {results.Item1?.Count() ?? 0} results");

                    // CHECK: Abort if superseded by newer search
                    if (searchId != _currentSearchId)
                    {
                        Utils.DeepLogWrite($"[SEARCH:{searchId}] SUPERSEDED by search {_currentSearchId} - discarding results");
                        return 0;
                    }

                    sw.Restart();
                    var listSounds = results.Item1.ToList();
                    totalCount = results.Item2;
                    sw.Stop();
                    Utils.DeepLogWrite($"[SEARCH:{searchId}] Converted to list: {listSounds.Count} results, totalCount={totalCount}");

                    int recordCount = 0;
                    //Sort.
                    if (_sortedDataGridColumn != null)
                    {
                        sw.Restart();
                        // This comparer repeats the deep-path one; if the sort rules change, both
                        // must change together.
                        listSounds.Sort((x, y) =>
                        {
                            var xValue = x.GetValue(_sortedDataGridColumn.Header as string);
                            var yValue = y.GetValue(_sortedDataGridColumn.Header as string);

                            if (xValue != null && yValue != null)
                            {
                                if (_sortedDirection == ListSortDirection.Ascending)
                                {
                                    return xValue.ToString().CompareTo(yValue.ToString());
                                }
                                else
                                {
                                    return yValue.ToString().CompareTo(xValue.ToString());
                                }
                            }
                            else
                            {
                                return 0;
                            }
                        });
                        sw.Stop();
                    }

                    //Construct BackUp Table
                    sw.Restart();
                    // The table build runs after sorting, so _BackSoundTable keeps the chosen
                    // column order.
                    this.DetectSplitFilesFromSearchResult(listSounds, limitRecords, curDBName, out recordCount);
                    sw.Stop();
                    Utils.DeepLogWrite($"[SEARCH:{searchId}] DetectSplitFilesFromSearchResult done in {sw.ElapsedMilliseconds}ms, _BackSoundTable now has {_BackSoundTable.Count} items");

                    //Record Count.
                    searchCount = listSounds.Count;
                    this.BadgeValue = recordCount.ToString();
                    this.IsVisibleBadge = recordCount > 0 ? true : false;

                }
                catch (Exception ex)
                {
                    // The error is logged and shown to the user. searchCount stays 0, so no history
                    // entry is added.
                    Utils.DeepLogWrite($"[SEARCH:{searchId}] EXCEPTION in FTS search: {ex.Message}");
                    // The message also goes to the console, alongside the deep log and the warning
                    // shown to the user.
                    Console.WriteLine(ex.Message);
                    Utils.ShowInfoMessage(LogEventType.Warning, "Search failed:", ex.Message);
                }
            }

            // FINAL CHECK: Abort UI update if superseded
            if (searchId != _currentSearchId)
            {
                // No await follows this point, so this is the last chance to drop a superseded
                // result before the grid is repopulated.
                Utils.DeepLogWrite($"[SEARCH:{searchId}] SUPERSEDED before UI update by search {_currentSearchId} - aborting");
                return 0;
            }

            // write the response data into view model class, then into base collection
            sw.Restart();
            Utils.DeepLogWrite($"[SEARCH:{searchId}] Populating SoundTable from _BackSoundTable ({_BackSoundTable.Count} items)...");
            // The forced branch copies the whole back table. Otherwise Take(limitRecords) shows at
            // most the configured number of rows, even if the back table holds more.
            if (_isForceSearch == true)
            {
                SoundTable.Clear();
                SoundTable.AddRange(_BackSoundTable);
            }
            else
            {
                SoundTable.Clear();
                SoundTable.AddRange(_BackSoundTable.Take(limitRecords));
            }
            sw.Stop();
            Utils.DeepLogWrite($"[SEARCH:{searchId}] SoundTable populated: {SoundTable.Count} items in {sw.ElapsedMilliseconds}ms");

            //Add History Pack here.
            if (searchCount > 0 && szSInput.Length > 0)
            {
                // The history ids come from _BackSoundTable, not the capped SoundTable, so an
                // entry can hold more ids than were shown.
                var history = new SearchHistoryModel();
                history.SearchWord = szSInput;
                history.Ids = new List<long>();

                foreach (var vm in _BackSoundTable)
                {
                    history.Ids.Add(vm.id.Value);
                }

                //Remove OldestFirst
                if (_SearchingHistory.Count == GeneralDataService.MAX_HISTORY_COUNT)
                {
                    // Dropping the oldest entry when the list is full keeps it at
                    // MAX_HISTORY_COUNT. For example, with a maximum of 10, a full list goes to 9
                    // and then back to 10 after the add.
                    _SearchingHistory.RemoveAt(0);
                }

                _SearchingHistory.Add(history);
                NodeTreeViewModel.Instance.RecentSearches.Add(string.Join(" ", SearchBarViewModel.Instance.GetSearchFields()), SearchBarViewModel.Instance.SearchWord, SearchBarViewModel.Instance.SearchBlocks.ToList());
                // The history position points at the newest entry. The back button appears only
                // once a second entry exists to go back to.
                _SearchingHistoryPos = _SearchingHistory.Count - 1;

                if (_SearchingHistory.Count > 1)
                {
                    SearchBarViewModel.Instance.IsVisibleBackButton = true;
                }
            }

            // if the PSE Library is not null, check it also
            //Check PSE
            this.LocalRecordCount = searchCount;

            //Construct PSE Search Word List.
            if (
    NodeTreeViewModel.Instance.PSELibrary != null &&
    NodeTreeViewModel.Instance.PSELibrary.IsExcludeSearch == false &&
    ((IsPSESearch == true) || (isOnlyPSESearching == true)) &&
    NodeTreeViewModel.Instance.PSELibrary.Children.Count > 0)
            {
                //Extra Search Words
                List<KeyValuePair<string, string>> wordList = extraFieldValuePairs
                    .Where(x => x.Key.ToLower() != "fstore" && x.Key.ToLower() != "sstore")
                    .Select(x => new KeyValuePair<string, string>(x.Key, x.Value.Value)).ToList();

                // Enabled FSTORE blocks are passed to the PSE search as field/word pairs, and
                // disabled ones are left out.
                if (highlightedStoreList.Count > 0)
                {
                    foreach (SearchBlockViewModel block in highlightedStoreList)
                    {
                        if (block.IsDisabled == false)
                        {
                            wordList.Add(new KeyValuePair<string, string>(block.Field, block.Word));
                        }
                    }
                }

                // Each PSE library child whose IsShowHide is false is added as a "library" term
                // with a leading minus. For example, a child titled Foo becomes ("library",
                // "-Foo").
                foreach (IChildItemBase item in NodeTreeViewModel.Instance.PSELibrary.Children.Where(x => x.IsShowHide == false))
                {
                    wordList.Add(new KeyValuePair<string, string>("library", $"{"-" + item.Title}"));
                }

                // PSE runs if there is either a search word or at least one word pair, so a
                // PSE-only search with an empty word still runs through its FSTORE pairs.
                if (szSInput.Length > 0 || wordList.Count > 0)
                {
                    PSENextSearchItem = NodeTreeViewModel.Instance.PSELibrary;
                    _cloudRecords = 0;
                    // SES runs only from this callback after PSE. In this branch it does not need
                    // a non-empty search word, unlike the else branch below.
                    this.DoPSESearch(NodeTreeViewModel.Instance.PSELibrary, false, () =>
                    {
                        // SES Search
                        if (NodeTreeViewModel.Instance.SESLibrary != null &&
                            NodeTreeViewModel.Instance.SESLibrary.IsExcludeSearch == false &&
                            NodeTreeViewModel.Instance.SESLibrary.Children.Count > 0)
                        {
                            DoSESSearch(NodeTreeViewModel.Instance.SESLibrary, false, null, totalCount, true);
                        }
                    }, totalCount, true, wordList);
                }
            }
            else
            {
                // SES Search
                if (NodeTreeViewModel.Instance.SESLibrary != null &&
                    NodeTreeViewModel.Instance.SESLibrary.IsExcludeSearch == false &&
                    NodeTreeViewModel.Instance.SESLibrary.Children.Count > 0 && szSInput.Length > 0)
                {
                    _cloudRecords = 0;
                    // Without a PSE search, SES runs directly, but only when there is a search
                    // word.
                    DoSESSearch(NodeTreeViewModel.Instance.SESLibrary, false, null, totalCount, true);
                }
            }
        }

        // This is the elapsed _sw time since startTime, shown in milliseconds.
        long searchTime = _sw.ElapsedMilliseconds - startTime;
        Utils.SetSearchTimeInfo("Search Time: " + searchTime + " ms");
        // Collection searches get their own label whether or not any rows were found.
        if (IsFromCollection)
        {
            if (SoundTable.Count == 0)
            {
                Utils.SetWaveformLabel("No Local Records in Selected 'Collection' Folder found in this DB");
            }
            else
            {
                Utils.SetWaveformLabel($"Displaying {SoundTable.Count}  Local Records for 'Collection' in this DB");
            }
        }
        else if (SoundTable.Count == 0)
        {
            // Show no result message in the search time view
            Utils.SetWaveformLabel("No Records Found");

            // With no results on the report tab, the method returns here and skips the title
            // update, bSearched, the selection and the waveform reset below.
            if (MainWindowViewModel.Instance.TabState == TabStateEnum.TabReport)
            {
                return 0;
            }
            // Otherwise, with no results, focus goes back to the search box if a handler is
            // attached.
            SearchBarViewModel.Instance.OnGotFocusSearchBox?.Invoke();
        }
        else
        {
            // The "of N" form appears only when the provider reported more matches than the cap
            // and the search was not forced.
            if (totalCount > limitRecords && !_isForceSearch)
            {
                Utils.SetWaveformLabel("Displaying " + limitRecords.ToString() + " of " + totalCount.ToString() + " Records");
            }
            else
            {
                Utils.SetWaveformLabel("Displaying " + SoundTable.Count.ToString() + " Records");
            }
        }

        // Only documents other than the factory's main Results document rename themselves. An
        // empty search word restores PrevTitle.
        if (this != elvezoFactory.Instance.Results)
        {
            if (!string.IsNullOrEmpty(szSInput))
            {
                Title = Utils.TruncateString(szSInput, 20);
            }
            else
            {
                Title = PrevTitle;
            }
        }

        MainWindowViewModel.Instance.bSearched = true;
        if (SoundTable.Count > 0)
        {
            // Row 0 is selected and the grid focused only when there are results. bPreventPlay and
            // the cleared _PlayingSoundVM are set before SelectedIdx changes.
            bPreventPlay = true;
            _PlayingSoundVM = null;
            SelectedIdx = 0;
            FocusDataGrid();
        }

        //to initialize display while loading the search
        WPFSoundVisualizationLib.WaveformEngine.Instance.WaveformData = null;

        perfTimer.Stop();
        Utils.DeepLogWrite($"[SEARCH:{searchId}] DoSearchWithExtraField COMPLETE: {perfTimer.ElapsedMilliseconds}ms, returning {SoundTable.Count} items to UI");

        // The result is the number of rows shown, at most limitRecords unless forced, not
        // totalCount. The blocked, superseded and report-tab exits all return 0.
        return SoundTable.Count;
    }
}

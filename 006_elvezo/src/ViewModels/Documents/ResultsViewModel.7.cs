/*
 * Runs one search for this results document and returns how many rows it shows. Each call takes a
 * new search id, clears the waveform, labels and both result tables, then builds query pairs from
 * the search bar and queries the local database through either the deep-character path or the FTS
 * path. Matches are sorted by the current grid column and passed to
 * DetectSplitFilesFromSearchResult, and SoundTable is then filled from _BackSoundTable. The method
 * then records search history and may start a PSE or SES library search. It ends by setting
 * labels, the tab title and the grid selection, sharing _currentSearchId, _BackSoundTable,
 * _cloudRecords, _isForceSearch and the sort fields with the rest of the class.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DynamicData;
using Dock.Model.Mvvm.Controls;
using elvezo.Database;
using elvezo.Database.Domain.Entities;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Models;
using elvezo.ViewModels.Tools;
using WaveformEngine = elvezo.WPFSoundVisualizationLib.WaveformEngine;

namespace elvezo.ViewModels.Documents
{
    public partial class ResultsViewModel : Document
    {
        /// <summary>
        /// PeekItemType and infos only reach GetSearchAndExtraFieldValuePairs; every other input
        /// comes from the search bar, the options and the node tree singletons.
        /// </summary>
        public async Task<int> DoSearchWithExtraField(PeekItemType type, string[] infos)
        {
            // Interlocked.Increment gives each call a distinct id, and _currentSearchId always
            // holds the newest one, so an older call still waiting on the database can tell it has
            // been replaced.
            long searchId = Interlocked.Increment(ref _searchIdCounter);
            _currentSearchId = searchId;
            
            var searchWord = elvezo.ViewModels.Tools.SearchBarViewModel.Instance?.SearchWord ?? "(null)";
            Utils.DeepLogWrite($"[SEARCH:{searchId}] DoSearchWithExtraField START: type={type}, word='{searchWord}'");
            
            var overallSw = Stopwatch.StartNew();
            long nLocalSoundCount = 0;
            // Any earlier cloud record count is dropped before this search, and it is reset again
            // before a PSE or SES search starts.
            _cloudRecords = 0;
            FirstSearch();

            // This check runs after the id bump, so even this refused call makes any older search
            // still in flight discard its results.
            if (MainWindowViewModel.Instance.IsAddingCloudPack)
            {
                Utils.ShowInfoMessage(LogEventType.Warning, "Modifying CloudPacks:",
                    "Please wait until this operation is done.");  
                return 0;
            }

            var stepSw = Stopwatch.StartNew();
            Utils.ClearWaveform();
            Utils.ClearSearchTimeInfo();
            Utils.ClearWaveformLabel();
            MainWindowViewModel.Instance.bIsDrawn = false;
            stepSw.Stop();
            // The start mark comes from the shared _sw rather than stepSw; the search time is its
            // later reading minus this one, so readings of 1200 ms here and 1450 ms at the end
            // report 250 ms.
            long setTime = _sw.ElapsedMilliseconds;
            stepSw.Restart();
            
            // The cleaned word's length decides PSE-only mode, whether history is written, whether
            // SES search runs and what the tab title becomes.
            var checkWord = Utils.CheckSearchWord(elvezo.ViewModels.Tools.SearchBarViewModel.Instance.SearchWord);

            // Item1 holds plain field/word pairs for full-text search and Item2 holds extra-field
            // pairs that carry a SearchModel.
            var tmpVal = GetSearchAndExtraFieldValuePairs(type, infos);
            List<KeyValuePair<string, string>> fts0QueryReturnValue = tmpVal.Item1;
            List<KeyValuePair<string, SearchModel>> xtraFieldQueryReturnValue = tmpVal.Item2;
            stepSw.Stop();
            long totalCount = 0;

            int nSearchCount = elvezoOptions.Instance.GeneralOption.MaxRecordsReturned;

            stepSw.Restart();
            Utils.DeepLogWrite($"[SEARCH:{searchId}] Clearing tables - SoundTable had {SoundTable.Count}, _BackSoundTable had {_BackSoundTable.Count}");
            // Both tables are emptied before querying, so _BackSoundTable holds only what this
            // search's split detection adds.
            SoundTable.Clear();
            _BackSoundTable.Clear();
            stepSw.Stop();
            Utils.DeepLogWrite($"[SEARCH:{searchId}] Tables cleared in {stepSw.ElapsedMilliseconds}ms");
            
            stepSw.Restart();
            GC.Collect();
            stepSw.Stop();
            
            var dbProvider = ((elvezo.App)Avalonia.Application.Current).GetDBProvider();
            // With no provider nothing is queried and the method falls through to the labels, so
            // the user sees "No Records Found".
            if (dbProvider == null)
            {
                Utils.DeepLogWrite($"[SEARCH:{searchId}] WARNING: dbProvider is NULL - cannot perform search");
            }
            if (dbProvider != null)
            {
                // Only the file name without extension is kept, so a database file named
                // Library.db gives "Library", which split detection receives.
                var currentDBName = Path.GetFileNameWithoutExtension(elvezoOptions.Instance.MainOption.LastDBItem.FullPath);
                Utils.DeepLogWrite($"[SEARCH:{searchId}] Using database: {currentDBName}");
                
                var bIsDisableSplitPlayback = elvezoOptions.Instance.GeneralOption.IsDisableSplitPlayback;
                var preVersionMainWindowViewModel = MainWindowViewModel.Instance.Version;
                
                bool bSearchExtraWhenPSEOnly = false;
                var allSearchBlocks = elvezo.ViewModels.Tools.SearchBarViewModel.Instance.SearchBlocks;
                var allCustomQueryBlocks = allSearchBlocks.Where(x => x.Type == elvezo.Model.Enum.PeekItemType.PSE).ToList();

                // PSE-only mode needs an empty word, at least one block, every block of type PSE
                // and no extra-field pairs.
                if (checkWord.Length == 0 && allCustomQueryBlocks.Count > 0 &&
                     allCustomQueryBlocks.Count == elvezo.ViewModels.Tools.SearchBarViewModel.Instance.SearchBlocks.Count &&
                     xtraFieldQueryReturnValue.Count == 0)
                {
                    bSearchExtraWhenPSEOnly = true;
                    int isDisabledBlockCount = 0;
                    foreach (var item in allCustomQueryBlocks)
                    {
                        if(item.IsDisabled) isDisabledBlockCount++;
                    }
                    // If every PSE block is disabled there is nothing left to send, so the mode is
                    // switched off again; three blocks with one disabled keep it on. In this mode
                    // neither local query runs.
                    if(isDisabledBlockCount == allCustomQueryBlocks.Count) bSearchExtraWhenPSEOnly = false; 
                    if (bSearchExtraWhenPSEOnly)
                    {
                        Utils.DeepLogWrite($"[SEARCH:{searchId}] PSE-only search mode (no local DB query)");
                    }
                }

                if (elvezo.ViewModels.Tools.SearchBarViewModel.Instance.IsDeepCharacterSearch && !bSearchExtraWhenPSEOnly)
                {
                    Utils.DeepLogWrite($"[SEARCH:{searchId}] Starting DEEP CHARACTER search...");
                    int nMaxRow = nSearchCount;
                    // A forced search passes 0 as maxRow and later copies all of _BackSoundTable
                    // into SoundTable instead of the first nSearchCount rows.
                    if (_isForceSearch) nMaxRow = 0;
                    var result1 = await dbProvider.OnGetSoundAsync(
                        FTS1QueryReturnValue: fts0QueryReturnValue.ToArray(),
                        FTS2QueryReturnValue: xtraFieldQueryReturnValue.ToArray(),
                        maxRow: nMaxRow
                    );
                    
                    Utils.DeepLogWrite($"[SEARCH:{searchId}] Deep search returned {result1.Item1?.Count() ?? 0} results");

                    // Checked right after the await, since a newer search may have started and
                    // cleared the tables while this query ran.
                    if (searchId != _currentSearchId)
                    {
                        Utils.DeepLogWrite($"[SEARCH:{searchId}] SUPERSEDED by search {_currentSearchId} - discarding results");
                        return 0;
                    }
                    List<Sound> soundItems = result1.Item1.ToList();
                    // Item2 is the provider's total match count, which can exceed the rows
                    // returned and drives the "Displaying N of M" label.
                    totalCount = result1.Item2;
                    
                    if (_sortedDataGridColumn != null)
                    {
                        // The comparator uses the grid's sorted column path and direction, so
                        // fresh results appear in the order the user last chose.
                        soundItems.Sort((x, y) =>
                        {
                            return Utils.SortType(x, y, _sortedDataGridColumn?.CellSelectionBinding?.Path, _IsAscendingSortDirection, IsSortingSound(_sortedDataGridColumn.CellSelectionBinding.Path));
                        });
                    }

                    int nSplitCount = 0;
                    
                    // The split count comes back through the out parameter and feeds the badge.
                    DetectSplitFilesFromSearchResult(soundItems, nSearchCount, currentDBName, out nSplitCount);
                    
                    Utils.DeepLogWrite($"[SEARCH:{searchId}] Deep search DetectSplit done, _BackSoundTable has {_BackSoundTable.Count} items");

                    // This counts query rows before split detection and is later tested to decide
                    // whether history is written.
                    nLocalSoundCount = soundItems.Count;
                    BadgeValue = $"{nSplitCount}";
                    IsVisibleBadge = nSplitCount > 0;
                }
                else if (!elvezo.ViewModels.Tools.SearchBarViewModel.Instance.IsDeepCharacterSearch && !bSearchExtraWhenPSEOnly)
                { 
                    // Only the FTS branch is wrapped; on an exception it logs, keeps
                    // nLocalSoundCount at 0 and carries on to fill SoundTable from whatever
                    // _BackSoundTable holds.
                    try
                    {
                        Utils.DeepLogWrite($"[SEARCH:{searchId}] Starting FTS query...");
                        stepSw.Restart();
                        int nMaxRow = nSearchCount;
                        if (_isForceSearch) nMaxRow = 0;
                        var result1 = await dbProvider.OnGetFTSSoundAsync(
                            FTS1QueryReturnValue: fts0QueryReturnValue.ToArray(),
                            FTS2QueryReturnValue: xtraFieldQueryReturnValue.ToArray(),
                            maxRow: nMaxRow
                        );
                        stepSw.Stop();
                        Utils.DeepLogWrite($"[SEARCH:{searchId}] FTS query completed in {stepSw.ElapsedMilliseconds}ms, got {result1.Item1?.Count() ?? 0} results");

                        if (searchId != _currentSearchId)
                        {
                            Utils.DeepLogWrite($"[SEARCH:{searchId}] SUPERSEDED by search {_currentSearchId} - discarding results");
                            return 0;
                        }
                        
                        stepSw.Restart();
                        List<Sound> soundItems = result1.Item1.ToList();
                        totalCount = result1.Item2;
                        stepSw.Stop();
                        Utils.DeepLogWrite($"[SEARCH:{searchId}] Converted to list: {soundItems.Count} results, totalCount={totalCount}");
                        
                        int nSplitCount = 0;

                        if (_sortedDataGridColumn != null)
                        {
                            stepSw.Restart();
                            soundItems.Sort((x, y) =>
                            {
                                return Utils.SortType(x, y, _sortedDataGridColumn?.CellSelectionBinding?.Path, _IsAscendingSortDirection, IsSortingSound(_sortedDataGridColumn.CellSelectionBinding.Path));
                            });
                            stepSw.Stop();
                        }

                        stepSw.Restart();
                        DetectSplitFilesFromSearchResult(soundItems, nSearchCount, currentDBName, out nSplitCount);
                        stepSw.Stop();
                        Utils.DeepLogWrite($"[SEARCH:{searchId}] DetectSplitFilesFromSearchResult done in {stepSw.ElapsedMilliseconds}ms, _BackSoundTable now has {_BackSoundTable.Count} items");

                        nLocalSoundCount = soundItems.Count;
                        BadgeValue = $"{nSplitCount}";
                        IsVisibleBadge = nSplitCount > 0;
                    }
                    catch (Exception ex)
                    {
                        Utils.DeepLogWrite($"[SEARCH:{searchId}] EXCEPTION in FTS search: {ex.Message}");
                        Console.WriteLine(ex.Message);
                    }
                }

                // A last check before any visible table changes, covering both branches and
                // PSE-only mode.
                if (searchId != _currentSearchId)
                {
                    Utils.DeepLogWrite($"[SEARCH:{searchId}] SUPERSEDED before UI update by search {_currentSearchId} - aborting");
                    return 0;
                }
                
                stepSw.Restart();
                Utils.DeepLogWrite($"[SEARCH:{searchId}] Populating SoundTable from _BackSoundTable ({_BackSoundTable.Count} items)...");
                if (_isForceSearch)
                {
                    SoundTable.Clear();
                    SoundTable.AddRange(_BackSoundTable);
                }
                else
                {
                    SoundTable.Clear();
                    // Without force the view is capped at the configured maximum: a limit of 500
                    // with 620 rows in _BackSoundTable shows 500.
                    SoundTable.AddRange(_BackSoundTable.Take(nSearchCount));
                }
                stepSw.Stop();
                Utils.DeepLogWrite($"[SEARCH:{searchId}] SoundTable populated: {SoundTable.Count} items in {stepSw.ElapsedMilliseconds}ms");
                    
                // History is written only when the local query found rows and a real word was
                // typed; the ids come from all of _BackSoundTable, not only the rows shown.
                if (nLocalSoundCount > 0 && checkWord.Length > 0)
                {
                    var newRecord = new SearchHistoryModel
                    {
                        SearchWord = checkWord,
                        Ids = new List<long>(),
                    };
                    foreach (var item in _BackSoundTable)
                    {
                        newRecord.Ids.Add((long)item.id);
                    }

                    // History acts as a fixed-size list: once it holds MAX_HISTORY_COUNT entries,
                    // the oldest is dropped before the new one is added.
                    if (_SearchingHistory.Count == GeneralDataService.MAX_HISTORY_COUNT)
                    {
                        _SearchingHistory.RemoveAt(0);
                    }

                    _SearchingHistory.Add(newRecord);    

                    // Browsing position jumps to the newest entry, and the back button appears
                    // once there is an earlier entry to go to.
                    _SearchingHistoryPos = _SearchingHistory.Count - 1; 
                    if (_SearchingHistory.Count > 1)
                    {
                        SearchBarViewModel.Instance.IsVisibleBackButton = true;
                    }
                }    
            
                LocalRecordCount = nLocalSoundCount;
                
                // The non-short-circuit | evaluates both flags; a PSE search runs when PSE search
                // is on or PSE-only mode was chosen, and the library is present, not excluded and
                // not empty.
                if (NodeTreeViewModel.Instance.PSELibrary != null &&
                    !NodeTreeViewModel.Instance.PSELibrary.IsExcludeSearch &&
                    (IsPSESearch | bSearchExtraWhenPSEOnly) &&
                    NodeTreeViewModel.Instance.PSELibrary.Children.Count > 0)
                {
                    // Only extra fields that are not tag fields go to PSE, each flattened to its
                    // SearchModel's Value string.
                    var ftsKVList = xtraFieldQueryReturnValue
                        .Where(x => IsNonTagSearchField(x.Key))
                        .Select(x => new KeyValuePair<string, string>(x.Key, x.Value.Value))
                        .ToList();

                    if (allCustomQueryBlocks.Count > 0)
                    {
                        foreach (var item in allCustomQueryBlocks)
                        {
                            // Disabled PSE blocks are skipped, so they never reach the library
                            // query.
                            if(!item.IsDisabled)
                                ftsKVList.Add(new KeyValuePair<string, string>(item.Field, item.Word));
                        }
                    }
                    
                    // Each child library whose IsShowHide is false is sent as an exclusion; a
                    // child titled "Foley" becomes ("library", "-Foley").
                    foreach (var ch in NodeTreeViewModel.Instance.PSELibrary.Children
                                 .Where(x => !x.IsShowHide))
                    {
                        ftsKVList.Add(new KeyValuePair<string, string>("library", "-" + ch.Title));
                    }

                    // PSE search starts only if there is a word or at least one pair, and receives
                    // the local total count.
                    if (checkWord.Length > 0 || ftsKVList.Count > 0)
                    {
                        PSENextSearchItem = NodeTreeViewModel.Instance.PSELibrary;
                        _cloudRecords = 0;

                        DoPSESearch(NodeTreeViewModel.Instance.PSELibrary, false,
                            () => {}, totalCount, false, ftsKVList);
                    }   
                }

                else if (NodeTreeViewModel.Instance.SESLibrary != null &&
                         !NodeTreeViewModel.Instance.SESLibrary.IsExcludeSearch &&
                         NodeTreeViewModel.Instance.SESLibrary.Children.Count > 0 && checkWord.Length > 0)
                {
                    // SES search runs only when the PSE branch was not taken and a word was typed;
                    // cloud counts are reset first.
                    _cloudRecords = 0;
                    DoSESSearch(NodeTreeViewModel.Instance.SESLibrary, false,
                        null, totalCount, false);
                }
            }
       
            var searchTime = _sw.ElapsedMilliseconds - setTime;
            Utils.SetSearchTimeInfo("Search Time: " + searchTime.ToString() + " ms");

            // Collection searches get their own wording and never hit the early return or the
            // search-box focus below.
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
            else
            {
                if (SoundTable.Count == 0)
                {
                    Utils.SetWaveformLabel("No Records Found");

                    // On the Peek tab an empty result returns 0 here, before the title, selection
                    // and waveform steps below.
                    if (MainWindowViewModel.Instance.TabState == TabStateEnum.Peek)
                        return 0;
                        
                    SearchBarViewModel.Instance.OnGotFocusSearchBox?.Invoke();   
                }
                else
                {
                    // When more matched than the cap, the label shows both numbers, for example
                    // "Displaying 500 of 1200 Records".
                    if (!_isForceSearch && totalCount > nSearchCount)
                    {
                        Utils.SetWaveformLabel(
                            $"Displaying {nSearchCount} of {totalCount} Records");
                    }

                    else Utils.SetWaveformLabel($"Displaying {SoundTable.Count} Records");   
                }    
            }

            // Only documents other than the factory's main Results tab are retitled, using the
            // word cut to 20 characters or restoring PrevTitle when the word is empty.
            if (this != elvezoFactory.Instance.Results)
            {
                if (!string.IsNullOrEmpty(checkWord))
                {
                    var curTitle = PrevTitle.Split(" ")[1];
                    
                    Title = Utils.TruncateString(checkWord, 20);   
                }
                else
                {
                    Title = PrevTitle;
                }
            }

            if (SoundTable.Count > 0)
            {
                // The flag is set and the playing sound dropped before the first row is selected,
                // so whatever reacts to the selection change already sees them.
                bPreventPlay = true;
                _PlayingSoundVM = null;
                SelectedIdx = 0;
                FocusDataGrid();
            }

            WaveformEngine.Instance.WaveformData = null;
            overallSw.Stop();
            Utils.DeepLogWrite($"[SEARCH:{searchId}] DoSearchWithExtraField COMPLETE: {overallSw.ElapsedMilliseconds}ms, returning {SoundTable.Count} items to UI");
            // The return is the visible row count; every early return above gives 0.
            return SoundTable.Count;
        }
    }
}

/*
 * Runs one search of the current database using the search bar's word and extra field filters, and
 * fills the results table this document shows. It clears the waveform and earlier results, then
 * queries the database provider by deep character matching or by full-text search. It sorts by the
 * currently sorted grid column and copies rows from _BackSoundTable into SoundTable, up to the
 * record limit. A worded search that finds rows is added to the shared search history, and PSE and
 * SES library searches may follow, with the SES search chained after the PSE one. It then updates
 * the timing text, waveform label, tab title and selection, and returns the number of rows shown.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using elvezo.Database.Domain.Entities;
using elvezo.Helper;
using elvezo.Helper.Interfaces;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Model.Interface;
using elvezo.Models;
using elvezo.Models.NodeTree;
using elvezo.Services;
using elvezo.Sounds;
using elvezo.ViewModels.Settings;
using elvezo.ViewModels.Tools;
using Dock.Model.Mvvm.Controls;
using DynamicData;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Security.Cryptography;
using System.Threading.Tasks;
using TagLib.Image;

namespace elvezo.ViewModels.Documents;

public partial class ResultsViewModel : Document
{
    /// <summary>
    /// Returns the number of rows in SoundTable, not the database total. It returns 0 at once while
    /// a CloudPack is being added, before the waveform or any table is touched.
    /// </summary>
    public async Task<int> DoSearchWithExtraField(PeekItemType type, params string[] infos)
    {
        Stopwatch perfTimer = Stopwatch.StartNew();
        _cloudRecords = 0;
        FirstSearch();
        if (MainWindowViewModel.Instance.IsAddingCloudPack)
        {
            Utils.ShowInfoMessage(LogEventType.Warning, "Modifying CloudPacks:", "Please wait until this operation is done.");
            return 0;
        }
        Stopwatch sw = Stopwatch.StartNew();
        Utils.ClearWaveform();
        Utils.ClearSearchTimeInfo();
        Utils.ClearWaveformLabel();
        MainWindowViewModel.Instance.bIsDrawn = false;
        sw.Stop();
        // Search time is measured on the shared _sw stopwatch from here to the end, so the
        // reported time leaves out the CloudPack check and the waveform clearing above.
        var startTime = _sw.ElapsedMilliseconds;
        sw.Restart();
        var availableWord = Utils.CheckSearchWord(SearchBarViewModel.Instance.SearchWord);

        var (sqliteValuePairs, extraFieldValuePairs) = GetSearchAndExtraFieldValuePairs(type, infos);
        sw.Stop();

        long totalCount = 0;
        long searchCount = 0;
        int limitRecords = elvezoOptions.Instance.GeneralOption.MaxRecordsReturned;

        sw.Restart();
        // Both tables are emptied before any query, so a run without a database provider ends with
        // an empty table and a result of 0.
        SoundTable.Clear();
        _BackSoundTable.Clear();

        sw.Stop();
        sw.Restart();
        GC.Collect();
        sw.Stop();
        if (((App)Application.Current).GetDBProvider() is { } dbProvider)
        {
            var curDBName = Path.GetFileNameWithoutExtension(elvezoOptions.Instance.MainOption.LastDBItem.FullPath);
            bool bIsForceSplitPlayback = elvezoOptions.Instance.GeneralOption.IsDisableSplitPlayback;
            if (MainWindowViewModel.Instance.Version == VersionControl.Lite)
                bIsForceSplitPlayback = true;
            bool isOnlyPSESearching = false;
            var highlightedStoreList = SearchBarViewModel.Instance.SearchBlocks.Where(x=>x.Type==PeekItemType.StoreNum).ToList();
            // A search counts as store-number only when there is no search word, there are no
            // extra field pairs, and every search block (at least one) is a StoreNum block. Such a
            // search skips both local database queries and goes straight to the PSE library search
            // below.
            if (availableWord.Length == 0 && highlightedStoreList.Count > 0 && highlightedStoreList.Count == SearchBarViewModel.Instance.SearchBlocks.Count && extraFieldValuePairs.Count == 0)
            {
                isOnlyPSESearching = true;
                int count = 0;
                foreach (var blockVM in highlightedStoreList)
                {
                    if (blockVM.IsDisabled)
                        count++;
                }
                // If every store-number block is disabled, nothing is left to search for, so the
                // flag drops back to false and the normal local search runs. Example: with two
                // StoreNum blocks, both disabled, count is 2, which equals 2.
                if (count == highlightedStoreList.Count)
                    isOnlyPSESearching = false;
            }
            if (SearchBarViewModel.Instance.IsDeepCharacterSearch && !isOnlyPSESearching)
            {
                // A forced search passes 0 as the count to return instead of limitRecords. Later,
                // the whole of _BackSoundTable is shown rather than its first limitRecords rows.
                int totalCntReturn = limitRecords;
                if (_isForceSearch)
                    totalCntReturn = 0;
                var (pResul, pTotalCnt) = await dbProvider.OnGetSoundAsync(sqliteValuePairs.ToArray(), extraFieldValuePairs.ToArray(), totalCntReturn, false);
                var resul = pResul.ToList();
                totalCount = pTotalCnt;

                if (_sortedDataGridColumn is not null)
                {
                    // Rows are ordered by the text of their value under the sorted column's
                    // header. A pair where either value is null compares as equal, and because the
                    // comparison is between strings, numbers sort as text ("10" before "9").
                    resul.Sort((x, y) =>
                    {
                        var cx = x.GetValue(_sortedDataGridColumn.Header as string);
                        var dt = y.GetValue(_sortedDataGridColumn.Header as string);
                        if (cx is not null && dt is not null)
                        {
                            if (_sortedDirection == ListSortDirection.Ascending)
                                return cx.ToString().CompareTo(dt.ToString());
                            else
                                return dt.ToString().CompareTo(cx.ToString());
                        }
                            
                        return 0;
                    });
                }

                int idxOk = 0;
                DetectSplitFilesFromSearchResult(resul, limitRecords, curDBName, out idxOk);
                searchCount = resul.Count;

                // idxOk from the split-file detection feeds the tab badge, which is visible only
                // when idxOk is above zero.
                BadgeValue = idxOk.ToString();
                IsVisibleBadge = idxOk > 0;
            }
            else if (!SearchBarViewModel.Instance.IsDeepCharacterSearch && !isOnlyPSESearching)
            {
                try
                {
                    sw.Restart();
                    int totalCntReturn = limitRecords;
                    if (_isForceSearch)
                        totalCntReturn = 0;
                    // Same steps as the deep character branch above, but through the provider's
                    // full-text query and inside a try block.
                    var (pResul, pTotalCnt) = await dbProvider.OnGetFTSSoundAsync(sqliteValuePairs.ToArray(), extraFieldValuePairs.ToArray(), totalCntReturn);
                    sw.Stop();
                    sw.Restart();
                    var resul = pResul.ToList();
                    totalCount = pTotalCnt;
                    sw.Stop();

                    var idxOk = 0;

                    if (_sortedDataGridColumn is not null)
                    {
                        sw.Restart();
                        resul.Sort((x, y) =>
                        {
                            var cx = x.GetValue(_sortedDataGridColumn.Header as string);
                            var dt = y.GetValue(_sortedDataGridColumn.Header as string);
                            if (cx is not null && dt is not null)
                            {
                                if (_sortedDirection == ListSortDirection.Ascending)
                                    return cx.ToString().CompareTo(dt.ToString());
                                else
                                    return dt.ToString().CompareTo(cx.ToString());
                            }
                            return 0;
                        });
                        sw.Stop();
                    }

                    {
                        sw.Restart();
                        DetectSplitFilesFromSearchResult(resul, limitRecords, curDBName, out idxOk);
                        sw.Stop();
                    }
                    searchCount = resul.Count;

                    BadgeValue = idxOk.ToString();
                    IsVisibleBadge = idxOk > 0;
                }
                catch (Exception ex)
                {
                    // A failed full-text query is written to the console and shown to the user. The
                    // counts stay at 0, and the table is still rebuilt from _BackSoundTable below.
                    Console.WriteLine(ex.Message);
                    Utils.ShowInfoMessage(LogEventType.Warning, "Search failed:", ex.Message);
                }
            }

            sw.Restart();
            // Example: with limitRecords 500 and 1,200 rows in _BackSoundTable, a normal search
            // shows the first 500 rows and a forced search shows all 1,200.
            if (_isForceSearch)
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

            // History is kept only for searches that have a word and found rows. The stored ids
            // come from all of _BackSoundTable, not just the rows shown.
            if (searchCount > 0 && availableWord.Length > 0)
            {
                SearchHistoryModel historyModel = new SearchHistoryModel();
                historyModel.SearchWord = availableWord;
                historyModel.Ids = new List<long>();
                foreach (var item in _BackSoundTable)
                {
                    historyModel.Ids.Add(item.id.Value);
                }
                // Once the list holds MAX_HISTORY_COUNT entries, the oldest is removed before the
                // add, so this add keeps the list at that size. The position is then set to the
                // newest entry.
                if (_SearchingHistory.Count == GeneralDataService.MAX_HISTORY_COUNT)
                {
                    _SearchingHistory.RemoveAt(0);
                }
                _SearchingHistory.Add(historyModel);
                _SearchingHistoryPos = _SearchingHistory.Count - 1;
                // The back button is shown only when an earlier entry exists to go back to.
                if (_SearchingHistory.Count > 1)
                    SearchBarViewModel.Instance.IsVisibleBackButton = true;
            }
            // LocalRecordCount is the row count of the local query, and stays 0 for a
            // store-number-only search.
            LocalRecordCount = searchCount;
            if (NodeTreeViewModel.Instance.PSELibrary != null && !NodeTreeViewModel.Instance.PSELibrary.IsExcludeSearch && (IsPSESearch || isOnlyPSESearching) && NodeTreeViewModel.Instance.PSELibrary.Children.Count > 0)
            {
                // Only the library, tag and setting extra fields carry over to the PSE search, as
                // plain key and value strings. Store-number blocks that are not disabled are added
                // under their own field names.
                List<KeyValuePair<string, string>> select_extraFieldValuePairs = extraFieldValuePairs.Where(x=>(new List<string>() { "library", "tag", "setting" }.Contains(x.Key))).Select(x=>new KeyValuePair<string, string>(x.Key, x.Value.Value)).ToList();
                if (highlightedStoreList.Count > 0)
                {
                    foreach (var item in highlightedStoreList)
                    {
                        if (!item.IsDisabled)
                            select_extraFieldValuePairs.Add(new KeyValuePair<string, string>(item.Field, item.Word));
                    }
                }
                // Each PSE child whose IsShowHide is false is added as a library pair, with its
                // title prefixed by a minus sign.
                var checkingPSElibs = NodeTreeViewModel.Instance.PSELibrary.Children.Where(x => !x.IsShowHide);
                foreach (var item in checkingPSElibs)
                {
                    select_extraFieldValuePairs.Add(new KeyValuePair<string, string>("library", $"-{item.Title}"));
                }
                if (availableWord.Length > 0 || select_extraFieldValuePairs.Count > 0)
                {
                    PSENextSearchItem = NodeTreeViewModel.Instance.PSELibrary;
                    _cloudRecords = 0;
                    // The SES search is passed as the completion callback, so it starts after the
                    // PSE search. On this path it runs even without a search word, while the else
                    // branch below needs one.
                    DoPSESearch(NodeTreeViewModel.Instance.PSELibrary, false, ()=> {
                        if (NodeTreeViewModel.Instance.SESLibrary != null && !NodeTreeViewModel.Instance.SESLibrary.IsExcludeSearch)
                        {
                            if (NodeTreeViewModel.Instance.SESLibrary.Children.Count > 0)
                            {
                                DoSESSearch(NodeTreeViewModel.Instance.SESLibrary, false, null, totalCount, false, null);
                            }
                        }
                    }, totalCount, false, select_extraFieldValuePairs);
                }
            }
            else if (NodeTreeViewModel.Instance.SESLibrary != null && !NodeTreeViewModel.Instance.SESLibrary.IsExcludeSearch)
            {
                if (NodeTreeViewModel.Instance.SESLibrary.Children.Count > 0 && availableWord.Length > 0)
                {
                    _cloudRecords = 0;
                    DoSESSearch(NodeTreeViewModel.Instance.SESLibrary, false, null, totalCount, false, null);
                }
            }
        }
        var stopTime = _sw.ElapsedMilliseconds;

        // Example: if _sw read 1,000 ms at the start and 1,250 ms here, the text is "Search Time:
        // 250 ms".
        Utils.SetSearchTimeInfo($"Search Time: {stopTime - startTime} ms");
        if (IsFromCollection)
        {
            if (SoundTable.Count == 0)
            {
                Utils.SetWaveformLabel($"No Local Records in Selected 'Collection' Folder found in this DB");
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
                Utils.SetWaveformLabel($"No Records Found");
                // On the History tab an empty result returns 0 here, which leaves the title,
                // selection and waveform data unchanged. On other tabs the search box gets focus
                // instead.
                if (MainWindowViewModel.Instance.TabState == TabStateEnum.History)
                    return 0;
                SearchBarViewModel.Instance.OnGotFocusSearchBox?.Invoke();
            }
            else if (!_isForceSearch && totalCount > limitRecords)
            {
                // Example: with limit 500, 1,200 matches and no forced search, the label reads
                // "Displaying 500 of 1200 Records". A forced search always falls through to the
                // plain count.
                Utils.SetWaveformLabel($"Displaying {limitRecords} of {totalCount} Records");
            }
            else
            {
                Utils.SetWaveformLabel($"Displaying {SoundTable.Count.ToString()} Records");
            }
        }
        // Only documents other than the factory's main Results document are retitled. The title
        // becomes the search word passed through Utils.TruncateString with 20, or PrevTitle when
        // there is no word.
        if (this != elvezoFactory.Instance.Results)
        {
            if (!string.IsNullOrEmpty(availableWord))
            {
                var prevNumber = PrevTitle.Split(" ")[1];
                Title = $"{Utils.TruncateString(availableWord, 20)}";
            }
            else
            {
                Title = PrevTitle;
            }
        }

        if (SoundTable.Count > 0)
        {
            // bPreventPlay is set and the playing sound is cleared before the first row is
            // selected, so anything that reacts to the selection change already sees the flag set.
            bPreventPlay = true;
            _PlayingSoundVM = null;
            SelectedIdx = 0;
            FocusDataGrid();
        }
        // The waveform data is cleared on every path that reaches this point, including runs that
        // found rows.
        WPFSoundVisualizationLib.WaveformEngine.Instance.WaveformData = null;
        perfTimer.Stop();

        return SoundTable.Count;
    }
}

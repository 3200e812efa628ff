/*
 * Runs one search for the results document and fills its visible table from the database provider,
 * with an optional follow-on search of the PSE and SES library trees. DoSearchAsync clears the
 * waveform and the tables first. It then queries the provider either by deep character search or
 * by full-text pair search, and copies the collected rows into SoundTable up to the record limit.
 * Afterwards it records the search in a bounded history, starts any library searches, and updates
 * the waveform label, the tab title and the grid selection. State shared with the rest of the
 * class includes SoundTable, _BackSoundTable, _SearchingHistory, _isForceSearch and the sort
 * column and direction.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using elvezo.Database;
using elvezo.Database.Domain.Entities;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Model.Interface;
using elvezo.Models;
using elvezo.Models.PSE;
using elvezo.Models.PSE.MetaObject;
using elvezo.Models.PSE.MetaRelationShip;
using elvezo.Models.PSE.Primitive;
using elvezo.ViewModels.Bns;
using elvezo.ViewModels.DeviceInfo;
using elvezo.ViewModels.DragAndDrop;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Options;
using elvezo.ViewModels.Tools;
using elvezo.Views;
using elvezo.Views.Documents;
using elvezo.Views.DragAndDrop;
using elvezo.Views.Options;
using elvezo.Views.Tools;
using elvezo.WPFSoundVisualizationLib;
using DynamicData;
using DynamicData.Binding;
using Newtonsoft.Json;
using ReactiveUI;
using Usb.Events;

namespace elvezo.ViewModels.Documents
{
    public partial class ResultsViewModel : Dock.Model.Mvvm.Controls.Document
    {
        /// <summary>
        /// Returns the number of rows left in SoundTable, not the provider's total count. It
        /// returns 0 early while a cloud pack is being added, or when nothing was found and the
        /// Results tab is active.
        /// </summary>
        public async Task<int> DoSearchAsync(PeekItemType type, params string[] infos)
        {
            var sw = Stopwatch.StartNew();
            // The cloud record counter is reset before the guard below, so it is zeroed even when
            // the search is refused.
            _cloudRecords = 0;

            FirstSearch();

            if (MainWindowViewModel.Instance.IsAddingCloudPack)
            {
                Utils.ShowInfoMessage(LogEventType.Warning, "Modifying CloudPacks:", "Please wait until this operation is done.");
                return 0;
            }

            //Clear物
            var sw2 = Stopwatch.StartNew();
            Utils.ClearWaveform();
            Utils.ClearSearchTimeInfo();
            Utils.ClearWaveformLabel();
            MainWindowViewModel.Instance.bIsDrawn = false;
            sw2.Stop();
            // The reading is taken after the clearing work, so the search time shown at the end
            // does not include clearing the waveform and labels.
            var afterClearingTime = _sw.ElapsedMilliseconds;

            sw2.Restart();
            var searchWord = Helper.Utils.CheckSearchWord(SearchBarViewModel.Instance.SearchWord);
            var (pairs, extraFieldValuePairs) = GetSearchAndExtraFieldValuePairs(type, infos);
            sw2.Stop();

            long totalCount = 0;
            long searchCount = 0;
            // The configured maximum caps both the provider request and the rows copied into
            // SoundTable, unless this is a forced search.
            var ret = elvezoOptions.Instance.GeneralOption.MaxRecordsReturned;

            sw2.Restart();
            // SoundTable is later rebuilt only from _BackSoundTable, so both are emptied here to
            // keep rows from the previous search out of this one.
            SoundTable.Clear();
            _BackSoundTable.Clear();
            sw2.Stop();
            sw2.Restart();
            GC.Collect();                               // これがないとavalonieの描画が遅くなる場合がある
            sw2.Stop();

            if (((App)Application.Current).GetDBProvider() is { } dbProvider)
            {
                // Only the bare database file name is kept, for example "Library.db" gives
                // "Library". It is passed to split-file detection.
                string curDBName = Path.GetFileNameWithoutExtension(elvezoOptions.Instance.MainOption.LastDBItem.FullPath);
                
                var isDisableSplit = elvezoOptions.Instance.GeneralOption.IsDisableSplitPlayback;
                // The Basic version always treats split playback as disabled, whatever the option
                // says.
                if (MainWindowViewModel.Instance.Version == VersionControl.Basic)
                {
                    isDisableSplit = true;
                }

                bool isOnlyAdditionals = false;
                var SearchBlockVMs = SearchBarViewModel.Instance.SearchBlocks;
                var AdditionalBlocks = SearchBlockVMs.Where(x => x.Type == PeekItemType.Additional).ToList();
                // The "only additional blocks" case needs all of these: an empty search word, at
                // least one additional block, every search block being additional, and no extra
                // field pairs.
                if (searchWord.Length == 0 && AdditionalBlocks.Count > 0 && AdditionalBlocks.Count == SearchBarViewModel.Instance.SearchBlocks.Count && extraFieldValuePairs.Count == 0)
                { //only Additional Block
                    isOnlyAdditionals = true;
                    
                    var noDisabled = 0;
                    foreach (var item in AdditionalBlocks)
                    {
                        if (item.IsDisabled)
                        {
                            noDisabled++;
                        }
                    }
                    // If every additional block is disabled, the case falls back to a normal
                    // search. For example, with 3 blocks and 3 disabled the flag is cleared, but
                    // with 2 of 3 disabled it stays set.
                    if (noDisabled == AdditionalBlocks.Count)
                    {
                        isOnlyAdditionals = false;
                    }
                }

                // When only additional blocks are active, neither local branch runs, so
                // searchCount stays 0 and only the library search below can produce results.
                if (SearchBarViewModel.Instance.IsDeepCharacterSearch && !isOnlyAdditionals)
                { //Deep Character Search
                    int n = ret;
                    // A forced search sends 0 as the limit instead of ret, and later copies every
                    // collected row without truncation.
                    if (_isForceSearch)
                    {
                        n = 0;
                    }

                    var (sounds, total) = await dbProvider.OnGetSoundAsync(pairs.ToArray(), extraFieldValuePairs.ToArray(), n, false);
                    var soundsList = sounds.ToList();
                    totalCount = total;

                    // Rows are sorted by the property named in the clicked column's header,
                    // compared as strings, so "10" sorts before "9". If either value is null the
                    // pair counts as equal, and because List.Sort is not stable, the order of such
                    // pairs is not guaranteed.
                    if (this._sortedDataGridColumn != null)
                    {
                        //カラムヘッダがクリックされていたらソートする
                        soundsList.Sort((x, y) =>
                        {
                            var x_item = x.GetValue(this._sortedDataGridColumn.Header as string);
                            var y_item = y.GetValue(this._sortedDataGridColumn.Header as string);
                            if (x_item != null && y_item != null)
                            {
                                return this._sortedDirection == System.ComponentModel.ListSortDirection.Ascending ?
                                x_item.ToString().CompareTo(y_item.ToString()) : y_item.ToString().CompareTo(x_item.ToString());
                            }

                            return 0;
                        });
                    }

                    var foundFlag = 0;
                    // foundFlag is returned through the out parameter and shown as the badge
                    // value. The badge is hidden when it is 0.
                    DetectSplitFilesFromSearchResult(soundsList, ret, curDBName, out foundFlag);
                    searchCount = soundsList.Count;

                    BadgeValue = foundFlag.ToString();
                    IsVisibleBadge = foundFlag > 0;
                }

                else if (!SearchBarViewModel.Instance.IsDeepCharacterSearch && !isOnlyAdditionals)
                { // pair search
                    // Unlike the deep search branch, failures in the full-text search are written
                    // to the console and swallowed. The counts stay 0, so the rest of the method
                    // proceeds as if nothing was found.
                    try
                    {
                        sw2.Restart();
                        int n = ret;
                        if (_isForceSearch)
                        {
                            n = 0;
                        }

                        var (sounds, total) = await dbProvider.OnGetFTSSoundAsync(pairs.ToArray(), extraFieldValuePairs.ToArray(), n);

                        sw2.Stop();
                        sw2.Restart();

                        var soundsList = sounds.ToList();
                        totalCount = total;
                        sw2.Stop();
                        
                        var foundFlag = 0;
                        if (this._sortedDataGridColumn != null)
                        {
                            //カラムヘッダがクリックされていたらソートする
                            //Tupleでは効かないのでソートし直し
                            sw2.Restart();
                            soundsList.Sort((x, y) =>
                            {
                                var x_item = x.GetValue(this._sortedDataGridColumn.Header as string);
                                var y_item = y.GetValue(this._sortedDataGridColumn.Header as string);
                                if (x_item != null && y_item != null)
                                {
                                    return this._sortedDirection == System.ComponentModel.ListSortDirection.Ascending ?
                                    x_item.ToString().CompareTo(y_item.ToString()) : y_item.ToString().CompareTo(x_item.ToString());
                                }

                                return 0;
                            });
                            sw2.Stop();
                        }

                        sw2.Restart();
                        DetectSplitFilesFromSearchResult(soundsList, ret, curDBName, out foundFlag);
                        sw2.Stop();
                        searchCount = soundsList.Count;

                        BadgeValue = foundFlag.ToString();
                        IsVisibleBadge = foundFlag > 0;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }

                }

                sw2.Restart();
                // Without a forced search only the first ret rows are shown. For example, with ret
                // 500 and 1200 collected rows, SoundTable gets 500.
                if (_isForceSearch)
                {
                    SoundTable.Clear();
                    SoundTable.AddRange(_BackSoundTable);
                }
                else
                {
                    SoundTable.Clear();
                    SoundTable.AddRange(_BackSoundTable.Take(ret));
                }
                sw2.Stop();

                // History is kept only when local rows were found for a non-empty word. It stores
                // the ids of every collected row in _BackSoundTable, not just the displayed ones.
                if (searchCount > 0 && searchWord.Length > 0)
                {
                    var item = new SearchHistoryModel { SearchWord = searchWord, Ids = new List<long>() };
                    foreach (var vm in _BackSoundTable)
                    {
                        item.Ids.Add((long)vm.id);
                    }

                    // History length is capped at MAX_HISTORY_COUNT by dropping the oldest entry
                    // before adding the new one. The position then points at the newest entry.
                    if (_SearchingHistory.Count == GeneralDataService.MAX_HISTORY_COUNT)
                    {
                        _SearchingHistory.RemoveAt(0);
                    }
                    _SearchingHistory.Add(item);
                    _SearchingHistoryPos = (_SearchingHistory.Count - 1);
                    // The back button appears only once there is an earlier entry to return to.
                    if (_SearchingHistory.Count > 1)
                    {
                        SearchBarViewModel.Instance.IsVisibleBackButton = true;
                    }
                }

                // The local count is the number of collected rows, which can exceed what
                // SoundTable displays.
                LocalRecordCount = searchCount;

                // The PSE library is searched only when it exists, is not excluded, has children,
                // and either a PSE search is requested or only additional blocks are active.
                if (NodeTreeViewModel.Instance.PSELibrary != null && !NodeTreeViewModel.Instance.PSELibrary.IsExcludeSearch && (IsPSESearch || isOnlyAdditionals) &&
                    NodeTreeViewModel.Instance.PSELibrary.Children.Count > 0)
                {
                    // Extra fields that MetaObjectAssetBase does not report as searchable are
                    // passed on to the library search as plain key and value strings.
                    var pairs2 = extraFieldValuePairs.Where(x2 => !MetaObjectAssetBase.Searchable(x2.Key))
                        .Select(x2 => new KeyValuePair<string, string>(x2.Key, x2.Value.Value)).ToList();

                    if (AdditionalBlocks.Count > 0)
                    {
                        foreach (var item in AdditionalBlocks)
                        {
                            if (!item.IsDisabled)
                            {
                                pairs2.Add(new KeyValuePair<string, string>(item.Field, item.Word));
                            }
                        }
                    }

                    // Each hidden library child becomes an exclusion pair. For example, a hidden
                    // child titled "Foley" adds ("library", "-Foley").
                    var preSelectedNodes = NodeTreeViewModel.Instance.PSELibrary.Children.Where(x => x.IsShowHide == false);
                    foreach (var item in preSelectedNodes)
                    {
                        pairs2.Add(new KeyValuePair<string, string>("library", $"-{item.Title}"));
                    }

                    if (searchWord.Length > 0 || pairs2.Count > 0)
                    {
                        PSENextSearchItem = NodeTreeViewModel.Instance.PSELibrary;
                        _cloudRecords = 0;
                        // The SES library search is handed to DoPSESearch as its continuation, so
                        // on this path SES is started only through that callback.
                        DoPSESearch(NodeTreeViewModel.Instance.PSELibrary, false, () =>
                        {
                            if (NodeTreeViewModel.Instance.SESLibrary != null && !NodeTreeViewModel.Instance.SESLibrary.IsExcludeSearch && NodeTreeViewModel.Instance.SESLibrary.Children.Count > 0)
                            {
                                DoSESSearch(NodeTreeViewModel.Instance.SESLibrary, false, null, totalCount, false, null);
                            }
                        }, totalCount, false, pairs2);
                    }
                }
                else if (NodeTreeViewModel.Instance.SESLibrary != null && !NodeTreeViewModel.Instance.SESLibrary.IsExcludeSearch && NodeTreeViewModel.Instance.SESLibrary.Children.Count > 0 && searchWord.Length > 0)
                {
                    _cloudRecords = 0;
                    DoSESSearch(NodeTreeViewModel.Instance.SESLibrary, false, null, totalCount, false, null);
                }

            }

            // The elapsed time is measured from the reading taken after clearing.
            var timeElapsed = _sw.ElapsedMilliseconds - afterClearingTime;
            Utils.SetSearchTimeInfo($"Search Time: {timeElapsed} ms");

            // Results opened from a collection get their own wording, and these labels describe
            // local records only.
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
                    Utils.SetWaveformLabel("No Records Found");
                    // With no rows on the Results tab the method returns here, which skips the
                    // title update, the selection reset and the waveform reset below. On any other
                    // tab, focus goes back to the search box.
                    if (MainWindowViewModel.Instance.TabState == TabStateEnum.Results)
                    {
                        return 0;
                    }
                    SearchBarViewModel.Instance.OnGotFocusSearchBox?.Invoke();
                }
                else if (!_isForceSearch && totalCount > ret)
                {
                    // For example, with ret 500 and a provider total of 1200, the label reads
                    // "Displaying 500 of 1200 Records".
                    Utils.SetWaveformLabel($"Displaying {ret} of {totalCount} Records");
                }
                else
                {
                    Utils.SetWaveformLabel($"Displaying {SoundTable.Count} Records");
                }
            }

            // Only secondary results documents are retitled: with the search word cut to 20
            // characters, or with PrevTitle when the word is empty. PrevTitle must contain a
            // space, or indexing [1] of the split throws.
            if (this != elvezoFactory.Instance.Results)
            {
                if (!string.IsNullOrEmpty(searchWord))
                {
                    var prefix = this.PrevTitle.Split(" ")[1];
                    this.Title = Helper.Utils.TruncateString(searchWord, 20);
                }
                else
                {
                    this.Title = this.PrevTitle;
                }
            }

            if (SoundTable.Count > 0)
            {
                // The flag is set and the playing item is cleared before the selection moves to
                // the first row, so both are already in place when that selection change is
                // handled.
                bPreventPlay = true;
                _PlayingSoundVM = null;
                SelectedIdx = 0;
                FocusDataGrid();    // IroningDataGridのフォーカス設定
            }

            WaveformEngine.Instance.WaveformData = null;        // 前回の波形をクリア

            sw.Stop();
            // Gives the number of displayed rows, which is at most ret unless the search was
            // forced.
            return SoundTable.Count;
        }
    }
}

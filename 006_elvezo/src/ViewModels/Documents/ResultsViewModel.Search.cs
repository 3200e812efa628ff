/*
 * Runs a sound search and streams its rows into the results tables, and fills cell editors with
 * autocomplete values. DoSearchAsync pairs the free-text word with every search field, after
 * thesaurus expansion. It also builds field filters from the edit block, the caller's pairs, the
 * enabled search blocks and the node tree's dimmed and highlighted items, then asks the database
 * provider for a capped query. SearchService wraps the rows, which arrive in batches and are split
 * between SoundTable and _BackSoundTable while progress is reported. An error raised while
 * streaming is rethrown once the stream ends.
 */
using Avalonia;
using Avalonia.Controls;
using elvezo.Database;
using elvezo.Database.Domain.Entities;
using elvezo.Extensions;
using elvezo.Helper;
using elvezo.Host;
using elvezo.Interface;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Models;
using elvezo.Models.AppConfig;
using elvezo.Models.NodeTree;
using elvezo.Properties;
using elvezo.Services;
using elvezo.ViewModels.Options;
using elvezo.ViewModels.Tools;
using elvezo.Visualization;
using elvezo.WPFSoundVisualizationLib;
using Dock.Model.Mvvm.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Application = Avalonia.Application;
using AutoCompleteBox = elvezo.Theme.UI.Controls.AutoCompleteBox;

namespace elvezo.ViewModels.Documents
{
    public partial class ResultsViewModel : Document
    {
        /// <summary>
        /// Returns the row count the search reports, capped at the configured maximum, or 0 (the
        /// default) without querying while a CloudPack is being added; type tags every pair taken
        /// from infos.
        /// </summary>
        public async Task<long> DoSearchAsync(string[] infos, PeekItemType type)
        {
            FirstSearch();
            if (MainWindowViewModel.Instance.IsAddingCloudPack)
            {
                Utils.ShowInfoMessage(LogEventType.Warning, "Modifying CloudPacks:", "Please wait until this operation is done.", 0, false, true);

                return default;
            }
            Utils.ClearWaveform();
            Utils.ClearSearchTimeInfo();
            Utils.ClearWaveformLabel();

            MainWindowViewModel.Instance.bIsDrawn = false;

            // Start stamp for the reported search time, which covers building the filters and
            // running the query but not streaming the rows in.
            long fIstart = _sw.ElapsedMilliseconds;

            // Search by fields
            var IsEditMode = SearchBarViewModel.Instance.IsEditMode;

            // v is the cleaned free-text word; the thesaurus step below may rewrite it before it
            // is paired with each search field.
            string v = elvezo.Helper.Utils.CheckSearchWord(SearchBarViewModel.Instance.SearchWord);

            // fieldSearches pairs each search field with the same free-text word, while
            // fieldInfoSearches collects field-specific filters and exclusions.
            List<KeyValuePair<string, string>> fieldSearches = new List<KeyValuePair<string, string>>();
            List<KeyValuePair<string, SearchModel>> fieldInfoSearches = new List<KeyValuePair<string, SearchModel>>();

            // Thesaurus expansion needs both the internal switch left on and the user option
            // turned on.
            if (!elvezoOptions.Instance.ThesaurusOption.IsInternalDisable)
            {
                if (elvezoOptions.Instance.SearchPanelOption.IsThesaurus)
                {
                    // Thesaurus user define option
                    var thesaurus = SearchBarViewModel.Instance.SearchBlocks.Where(x => x.Type == PeekItemType.Thesaurus).ToList();

                    foreach (var item in thesaurus)
                    {
                        if (item.IsDisabled)
                        {
                            continue;
                        }
                        // A thesaurus block applies only when its field text equals the text of an
                        // internal thesaurus entry that is selected; blocks with no such entry are
                        // ignored.
                        ThesaurusViewModel? u = SearchBarViewModel.Instance.InternalThesaurus.Where(x => x.ToString() == item.Field)
                            .FirstOrDefault();
                        if (u != null && u.IsSelected)
                        {
                            bool bexist = false;
                            // The first word of the block's field that occurs in v as a whole word
                            // is swapped for the whole field joined by "||". For example, with
                            // field "car auto" and v "car door", v becomes the cleaned form of
                            // "car||auto door".
                            string[] fi = item.Field.Split(' ');
                            string search_key = "";
                            foreach (string f in fi)
                            {
                                // A whole-word test, so "car" does not match inside "scar".
                                if (System.Text.RegularExpressions.Regex.IsMatch(v, $@"\b{System.Text.RegularExpressions.Regex.Escape(f)}\b"))
                                {
                                    search_key = f;
                                    bexist = true;

                                    break;
                                }
                            }
                            if (bexist)
                            {
                                // Splitting on single spaces leaves an empty word wherever spaces
                                // are doubled, and an empty word matches at any word boundary, so
                                // this check keeps such a match from rewriting v.
                                if (search_key.Length > 0)
                                {
                                    string added_key = elvezo.Helper.Utils.CheckSearchWord(item.Field.Replace(" ", "||"));

                                    // The evaluator lambda inserts added_key literally, so a $ in
                                    // it is not read as a substitution; every whole-word
                                    // occurrence of the key is replaced.
                                    v = System.Text.RegularExpressions.Regex.Replace(v, $@"\b{System.Text.RegularExpressions.Regex.Escape(search_key)}\b", _ => added_key);
                                }
                            }
                        }
                    }
                }
            }
            // With no free text, no field searches are added and only the filters below narrow the
            // query.
            if (!string.IsNullOrEmpty(v))
            {
                foreach (string sf in SearchBarViewModel.Instance.GetSearchFields())
                {
                    fieldSearches.Add(new KeyValuePair<string, string>(sf, v));
                }
            }
            if (IsEditMode)
            {
                // In edit mode the block being edited is applied as well, with the same rules as
                // the metadata blocks below.
                string e_v = elvezo.Helper.Utils.CheckSearchWord(SearchBarViewModel.Instance.CurEditBlock.Word);

                // "has either" turns each space into "||" so the words become alternatives, and
                // the result is cleaned again.
                if (SearchBarViewModel.Instance.CurEditBlock.Condition == "has either")
                {
                    e_v = elvezo.Helper.Utils.CheckSearchWord(e_v.Replace(" ", "||"));
                }

                if (e_v.Length > 0)
                {
                    fieldInfoSearches.Add(new KeyValuePair<string, SearchModel>(SearchBarViewModel.Instance.CurEditBlock.Field, new SearchModel(e_v, SearchBarViewModel.Instance.CurEditBlock.Condition)));
                }
            }
            // infos holds fields and values side by side, as in {field1, value1, field2, value2};
            // its length must be even, since infos[i + 1] is read for every field.
            for (int i = 0; i < infos.Length; i += 2)
            {
                fieldInfoSearches.Add(new KeyValuePair<string, SearchModel>(infos[i], new SearchModel(elvezo.Helper.Utils.CheckSearchWord(infos[i + 1]), type)));
            }

            // Search By Import Files

            var imports = SearchBarViewModel.Instance.SearchBlocks.Where(x => x.Type == PeekItemType.Import).ToList();
            if (imports.Count > 0)
            {
                foreach (var item in imports)
                {
                    if (item.IsDisabled)
                    {
                        continue;
                    }
                    // Import, CloudPack and group blocks filter by the block's Id rather than by
                    // its text.
                    fieldInfoSearches.Add(new KeyValuePair<string, SearchModel>("import", new SearchModel(item.Id, PeekItemType.Import)));
                }
            }
            // Search By CloudPack Files

            var cloudpacks = SearchBarViewModel.Instance.SearchBlocks.Where(x => x.Type == PeekItemType.CloudPack).ToList();
            if (cloudpacks.Count > 0)
            {
                foreach (var item in cloudpacks)
                {
                    if (item.IsDisabled)
                    {
                        continue;
                    }
                    fieldInfoSearches.Add(new KeyValuePair<string, SearchModel>("cloudpack", new SearchModel(item.Id, PeekItemType.Import)));
                }
            }

            // Search By Group Files

            var groups = SearchBarViewModel.Instance.SearchBlocks.Where(x => x.Type == PeekItemType.Group).ToList();

            foreach (var item in groups)
            {
                if (item.IsDisabled)
                {
                    continue;
                }
                fieldInfoSearches.Add(new KeyValuePair<string, SearchModel>("group", new SearchModel(item.Id, PeekItemType.Group)));
            }

            // Metadata Searches

            var metaSearch = SearchBarViewModel.Instance.SearchBlocks.Where(x => x.Type == PeekItemType.Metadata).ToList();
            foreach (var item in metaSearch)
            {
                if (item.IsDisabled)
                {
                    continue;
                }
                string w = elvezo.Helper.Utils.CheckSearchWord(item.Word);
                if (item.Condition == "has either")
                {
                    w = elvezo.Helper.Utils.CheckSearchWord(w.Replace(" ", "||"));
                }
                if (w.Length > 0)
                {
                    fieldInfoSearches.Add(new KeyValuePair<string, SearchModel>(item.Field, new SearchModel(w, item.Condition)));
                }
            }

            // Tag Search
            var tagSearch = SearchBarViewModel.Instance.SearchBlocks.Where(x => x.Type == PeekItemType.Tag).ToList();

            foreach (var item in tagSearch)
            {
                if (item.IsDisabled)
                {
                    continue;
                }
                // Tag blocks pass their Tag value as it is, without cleaning.
                fieldInfoSearches.Add(new KeyValuePair<string, SearchModel>(item.Field, new SearchModel(item.Tag, item.Condition)));
            }

            // Category Search
            var catergorySearch = SearchBarViewModel.Instance.SearchBlocks.Where(x => x.Type == PeekItemType.Category).ToList();
            foreach (var item in catergorySearch)
            {
                if (item.IsDisabled)
                {
                    continue;
                }
                // A field with no word filters by category alone, a field with a word adds both a
                // category and a subcategory filter, and an empty field adds nothing.
                if (item.Field.Length > 0 && item.Word.Length == 0)
                {
                    fieldInfoSearches.Add(new KeyValuePair<string, SearchModel>("category", new SearchModel(item.Field, PeekItemType.Category)));
                }
                else if (item.Field.Length > 0 && item.Word.Length > 0)
                {
                    fieldInfoSearches.Add(new KeyValuePair<string, SearchModel>("category", new SearchModel(item.Field, PeekItemType.Category)));
                    fieldInfoSearches.Add(new KeyValuePair<string, SearchModel>("subcategory", new SearchModel(item.Word, PeekItemType.Category)));
                }
            }

            // Dimmed node tree items become exclusions by prefixing their Id with "-", so Id 7
            // gives "-7"; highlighted groups and imports are added with the bare Id.
            var dGroups = NodeTreeViewModel.Instance.Groups.GetDimmedItems();
            var hGroups = NodeTreeViewModel.Instance.Groups.GetHighlightedItems();

            var dImports = NodeTreeViewModel.Instance.Imports.GetDimmedItems();
            var hImports = NodeTreeViewModel.Instance.Imports.GetHighlightedItems();

            var dCloudPacks = NodeTreeViewModel.Instance.CloudPacks.GetDimmedItems();

            foreach (var g in dGroups)
            {
                fieldInfoSearches.Add(new KeyValuePair<string, SearchModel>("group", new SearchModel($"-{g.Id}", PeekItemType.Group)));
            }

            // Import group(Don't Search)
            foreach (var g in dImports)
            {
                fieldInfoSearches.Add(new KeyValuePair<string, SearchModel>("import", new SearchModel($"-{g.Id}", PeekItemType.Import)));
            }

            // CloudPack group(Don't Search)
            foreach (var g in dCloudPacks)
            {
                fieldInfoSearches.Add(new KeyValuePair<string, SearchModel>("cloudpack", new SearchModel($"-{g.Id}", PeekItemType.CloudPack)));
            }
            // With this option on, the CloudPacks in BackItems are excluded the same way as the
            // dimmed ones.
            if (elvezoOptions.Instance.CPMOption.IsExcludeSearch)
            {
                var dbackCloudPacks = NodeTreeViewModel.Instance.CloudPacks.BackItems;
                foreach (var g in dbackCloudPacks)
                {
                    fieldInfoSearches.Add(new KeyValuePair<string, SearchModel>("cloudpack", new SearchModel($"-{g.Id}", PeekItemType.CloudPack)));
                }
            }

            foreach (var g in hGroups)
            {
                fieldInfoSearches.Add(new KeyValuePair<string, SearchModel>("group", new SearchModel($"{g.Id}", PeekItemType.Group)));
            }
            foreach (var g in hImports)
            {
                fieldInfoSearches.Add(new KeyValuePair<string, SearchModel>("import", new SearchModel($"{g.Id}", PeekItemType.Import)));
            }

            // Showing a folder's contents drops every filter built above and keeps only an exact
            // folder match; the free-text field searches stay.
            if (_showFolderContents.Length > 0)
            {
                fieldInfoSearches.Clear();
                fieldInfoSearches.Add(new KeyValuePair<string, SearchModel>("folder", new SearchModel(_showFolderContents, "has exactly")));
            }

            long totalCount = 0;
            long searchCount = 0;
            int count = 0;
            int dimmedCount = 0;
            bool isShowTotalCount = false;
            // limitRecords caps both the rows the query returns and the total that progress is
            // counted against.
            var limitRecords = elvezoOptions.Instance.GeneralOption.MaxRecordsReturned;

            // Old results are dropped before the new ones stream in, and the forced collection
            // then reclaims the released rows.
            SoundTable.Clear();
            _BackSoundTable.Clear();

            GC.Collect();

            var provider = ((App)Application.Current)?.GetDBProvider();
            var curDBName = elvezoOptions.Instance.MainOption.LastDBItem.Name;

            var IsDisableSplit = elvezoOptions.Instance.GeneralOption.IsDisableSplitPlayback;
            if (MainWindowViewModel.Instance.Version == VersionControl.Free)
            {
                IsDisableSplit = true;
            }

            // Deep character search uses OnGetSoundAsyncEx2 and every other search uses
            // OnGetFTSSoundAsyncEx2; each returns the query together with the total match count.
            IQueryable<Sound> data;
            if (SearchBarViewModel.Instance.IsDeepCharacterSearch)
            {
                (data, totalCount) = provider.OnGetSoundAsyncEx2(fieldSearches.ToArray(), fieldInfoSearches.ToArray(), limitRecords, false);
            }
            else
            {
                (data, totalCount) = provider.OnGetFTSSoundAsyncEx2(fieldSearches.ToArray(), fieldInfoSearches.ToArray(), limitRecords, true);
            }

            // searchCount is the number of rows expected from the stream: with 12000 matches and a
            // limit of 10000 it is 10000, otherwise data.Count() runs a count over the query.
            if (totalCount > limitRecords)
            {
                searchCount = limitRecords;
            }
            else
            {
                searchCount = data.Count();
            }

            var fIelapsed = _sw.ElapsedMilliseconds - fIstart;

            Utils.SetSearchTimeInfo($"Search Time: {fIelapsed} ms");
            count = 0;
            dimmedCount = 0;
            isShowTotalCount = false;

            // Publish holds back enumeration until Connect, so the buffered subscriber is attached
            // first; subscribing to the bare observable would run the whole query inside
            // Subscribe.
            var logObv = SearchService.Instance.GetSearchRecords(data).Publish();

            // Rows arrive in batches of at most 40, or whatever came within 5 ms, so the tables
            // are not touched once per notification.
            var buffered = logObv.Buffer(TimeSpan.FromMilliseconds(5), 40);
            Exception? searchError = null;

            buffered.Subscribe(dataRows =>
            {
                for (int i = 0; i < dataRows.Count(); i++)
                {
                    var sound = dataRows[i];

                    if (elvezoSettings.Default.IsUseCommonFields)
                    {
                        sound.ConvertCommonFields();
                    }

                    if (elvezoOptions.Instance.GeneralOption.IsShowSearchResultMetadata)
                    {
                        sound.IsShowMetadata = true;
                    }

                    sound.RefreshChromaPrint();

                    // Key rows go to the visible table and the rest to _BackSoundTable; each
                    // non-key row raises dimmedCount, which shrinks the total that progress counts
                    // against.
                    if (sound.IsKey)
                    {
                        SoundTable.Add(sound);
                    }
                    else
                    {
                        _BackSoundTable.Add(sound);
                    }

                    if (!sound.IsKey)
                    {
                        dimmedCount++;
                    }

                    count++;

                    // The total is searchCount minus the dimmed rows seen so far: with searchCount
                    // 100 and 10 dimmed rows, row 91 passes it, and if the result was capped the
                    // count updates below stop.
                    if (count == searchCount - dimmedCount + 1)
                    {
                        if (totalCount >= limitRecords)
                        {
                            isShowTotalCount = true;
                        }
                    }
                    else
                    {
                        // progressValue is the percent done minus the percent last stored, so the
                        // bar moves in steps above 0.3 percent; with 1000 key rows and a stored 0,
                        // rows 1 to 3 give 0.1 to 0.3 and are skipped, and row 4 gives 0.4, is
                        // reported, and becomes the new stored value.
                        double progressValue = Convert.ToDouble(((double)(count) / ((double)(searchCount - dimmedCount))) * 100d - MainWindowViewModel.Instance.SearchResultProgressValue);

                        // A step of 100 or more resets the progress report to zero with its flag
                        // off.
                        if (progressValue >= 100)
                        {
                            Utils.OnProgressChanged(0, ProgressType.DoSearch, false);
                        }
                        else if (progressValue > 0.3 || progressValue >= 100)
                        {
                            if (!isShowTotalCount)
                            {
                                Utils.OnProgressChanged((count - dimmedCount), ProgressType.DoSearch, true);
                            }

                            MainWindowViewModel.Instance.SearchResultProgressValue = (double)(count) / (double)(searchCount - dimmedCount) * 100d;
                        }
                    }
                }

            }, err =>
            {
                // The error is only recorded here, and it is rethrown on the awaiting path once
                // Connect returns.
                searchError = err;
            }, () =>
            {
            });
#pragma warning restore CS1998

            // Connect runs the enumeration in SearchService on a pool thread and returns only
            // after the last row, because that enumeration is synchronous; batches are handled on
            // that thread or on the buffer's timer.
            await Task.Run(logObv.Connect);

            if (searchError != null)
            {
                WaveformEngine.Instance.WaveformData = null;
                // ExceptionDispatchInfo rethrows the stream's exception with its original stack
                // trace, after the waveform data has been cleared as on the normal path.
                ExceptionDispatchInfo.Capture(searchError).Throw();
            }

            // Clear Waveform Data
            WaveformEngine.Instance.WaveformData = null;

            // The capped count is returned, not totalCount.
            return searchCount;
        }

        /// <summary>
        /// Runs when a grid cell starts editing and handles only AutoCompleteBox editors: focus
        /// handling is always attached, but suggestions need autocomplete editing turned on and a
        /// SoundViewModel row.
        /// </summary>
        private async void OnPreparingCellForEdit(object? sender, BHDataGridPreparingCellForEditEventArgs args)
        {
            if (args.EditingElement is AutoCompleteBox autoCompleteBox)
            {
                autoCompleteBox.IsAutoComplete = true;
                autoCompleteBox.IsSelectAllAfterCreated = true;
                // While the box has focus, playback is paused, Utils.HasFocus is set and the key
                // gestures are reset; losing focus clears the flag and sets the gestures again.
                autoCompleteBox.GotFocus += (ss, ee) =>
                {
                    SoundPlayer.Instance.Pause();
                    Utils.HasFocus = true;
                    MainWindowViewModel.Instance.KeyBindingService.ResetGestureForTextBox();
                };
                autoCompleteBox.LostFocus += (ss, ee) =>
                {
                    Utils.HasFocus = false;
                    MainWindowViewModel.Instance.KeyBindingService.SetGestureForTextBox();
                };

                if (!elvezoOptions.Instance.GeneralOption.IsAutoCompleteEditing)
                {
                    return;
                }
                if (args.Row.DataContext is not SoundViewModel)
                {
                    return;
                }

                // The column header text names the field whose stored values are looked up.
                string header = args.Column.Header.ToString();
                // Values are fetched from the database once per header and kept in
                // AutoCompleteFieldValuesPair; a null result is not stored, so the next edit of
                // that column asks the database again.
                if (!MainWindowViewModel.Instance.AutoCompleteFieldValuesPair.ContainsKey(header))
                {
                    var provider = ((App)Application.Current).GetDBProvider();
                    if (provider != null)
                    {
                        var values = await provider.OnGetFieldValues(header);
                        if (values != null)
                        {
                            MainWindowViewModel.Instance.AutoCompleteFieldValuesPair.Add(header, values);
                        }
                    }
                }

                if (MainWindowViewModel.Instance.AutoCompleteFieldValuesPair.TryGetValue(header, out var fieldValues))
                {
                    // A new list copied from the cached values becomes the box's suggestions.
                    autoCompleteBox.ItemsSource = fieldValues.ToList();
                }
            }
        }
    }
}

/*
 * Groups database search results that are split into per-channel files into one virtual row per
 * group, then fills `_BackSoundTable`, honouring the record limit and the dimmed ids of the
 * current database. `DetectSplitFilesFromSearchResult` resolves each sound's location through
 * `GetFilePath` and `substPath`, asks `DetectSplitFileService` for the group's file names, and
 * builds each group's parent row with `CreateVirtualRecord`. `BreakSplitMatchAsync` undoes a group
 * by storing a new `is_split` value for its children and rerunning `DoSearch`.
 * `GetSearchAndExtraFieldValuePairs` turns the search bar, its blocks, the node tree and
 * `_showFolderContents` into the two query lists. `ApplySESSounds` maps a JSON sound list to
 * `SESSoundViewModel` objects.
 */
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DynamicData.Kernel;
using FluentAvalonia.UI.Controls;
using Microsoft.Extensions.DependencyInjection;
using elvezo.Database;
using elvezo.Database.Domain.Entities;
using elvezo.Database.Services;
using elvezo.Helper;
using elvezo.Models;
using elvezo.Models.NodeTree;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Model.Enums;
using elvezo.Model.Interface;
using elvezo.Model.Services;
using elvezo.Services;
using elvezo.Tcp;
using elvezo.ViewModels.Dialogs;
using elvezo.ViewModels.Options;
using elvezo.ViewModels.Tools;
using Dock.Model;
using Dock.Model.Controls;
using Dock.Model.Mvvm.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.ServiceModel.Syndication;
using System.Text.Json;
using System.Threading.Tasks;
using VMA=elvezo.ViewModels.Tools.SearchBarViewModel;

namespace elvezo.ViewModels.Documents;

public partial class ResultsViewModel : Document
{
    // 辅助方法：检测和分组 Split Files（数据库文件集合版本）
    internal void DetectSplitFilesFromSearchResult(List<elvezo.Database.Domain.Entities.Sound> sounds, int limitRecords, string curDBName, out int dimmedCount)
    {
        // 辅助字典：用于快速查找和分组（需要访问文件系统）
        var splitGroups = new Dictionary<(string originalFileName, int splitChannels), List<elvezo.Database.Domain.Entities.Sound>>();
        // Reverse lookup from a grouped sound to its group key; a sound missing here is later
        // shown as its own ordinary row.
        var fileToGroupMap = new Dictionary<elvezo.Database.Domain.Entities.Sound, (string originalFileName, int splitChannels)>();
        // Holds the one virtual parent row per group once the fill loop has created it, so later
        // members attach to it instead of adding rows.
        var virtualRecordMap = new Dictionary<(string originalFileName, int splitChannels), SoundViewModel>();
        // Collects file names already returned by a successful detection in the second pass, so
        // sibling files met later can be flagged as already checked.
        var checkedSplitFilesList = new HashSet<(string filename, int splitChannels)>();

        // Detection runs only when split playback is enabled and the `Version` is above zero;
        // otherwise all three maps stay empty and every sound becomes a plain row.
        if (!elvezo.Models.elvezoOptions.Instance.GeneralOption.IsDisableSplitPlayback && MainWindowViewModel.Instance.Version > 0)
        {
            var dbProvider = ((App)Avalonia.Application.Current).GetDBProvider();
            // First pass: sounds whose `is_split` is zero or more already carry a channel count,
            // and the detector is given that stored value.
            var newDetectedOriginalSplitSounds = sounds.Where(x => x.is_split >= 0).ToList();//探测可能是原版Split文件的集合（mono），只需要Split检测更新
            foreach (var sound in newDetectedOriginalSplitSounds)
            {
                // On macOS the stored path is used, elsewhere folder plus file name, and
                // `substPath` then maps it to a local location.
                string filePath = GetFilePath(sound);
                string fullPath = MainWindowViewModel.Instance.substPath(filePath);
                // URLs, encrypted files and files missing on disk are skipped, so they are never
                // grouped and appear as single rows.
                if (!fullPath.StartsWith("http") && !Encryption.IsEncrypt(fullPath) && File.Exists(fullPath))
                {
                    // 需要检查文件存在性，只统计真正需要检测的文件
                    var (splitChannels, originalFileNames) = elvezo.Services.DetectSplitFileService.IsSplitFile(sound, (int)sound.is_split, fullPath, (int)sound.channels);
                    // 处理每个 split 片段

                    var validNames = originalFileNames
                                    .Where(x => x is { Length: > 0 })
                                    .ToList();
                    // An empty name list means no group was found, and the sound stays ungrouped.
                    if (validNames.Any())
                    {
                        // ✅ 用第一个文件名作为 group key
                        var groupKey = validNames.First();
                        // The key pairs the first valid name with the channel count, so the same
                        // first name with a different channel count forms a separate group.
                        var groupFileKey = (originalFileName: groupKey, splitChannels: splitChannels);

                        // The first sound seen for a key opens the group and becomes its
                        // representative in the fill loop below.
                        if (!splitGroups.ContainsKey(groupFileKey))
                        {
                            splitGroups.Add(groupFileKey, new List<Sound> { sound });
                            fileToGroupMap.Add(sound, groupFileKey);
                        }
                        else
                        {
                            string filePath2 = GetFilePath(sound);
                            string fullPath2 = MainWindowViewModel.Instance.substPath(filePath2);
                            // Resolved full paths are compared so the same physical file, listed
                            // twice in the results, joins the group only once; the duplicate gets
                            // no map entry and is shown as a separate row.
                            var count = splitGroups[groupFileKey].Where(x => MainWindowViewModel.Instance.substPath(GetFilePath(x)) == fullPath2).FirstOrDefault();
                            if (count == null)//判断是否文件完全重复
                            {
                                splitGroups[groupFileKey].Add(sound);
                                fileToGroupMap.Add(sound, groupFileKey);
                            }
                        }

                    }
                }
            }


            // Second pass: only sounds with `is_split` equal to -3 are re-examined, so values such
            // as -4 set by `BreakSplitMatchAsync` fall outside both passes and are never
            // re-grouped.
            var newDetectedPossibleSplitSounds = sounds.Where(x => x.is_split == -3).ToList();//让后续未标记为是Split的文件有机会被标记//探测可能是多通曫声SPLIT文件的集合（mono），这里如果是已核验成功过的文件，不用再检测
            // The transaction is opened only when there is at least one candidate, and it is
            // closed by the matching check after the loop.
            if (newDetectedPossibleSplitSounds.Count > 0)
            {
                dbProvider.BeginTransaction();
            }

            foreach (var sound in newDetectedPossibleSplitSounds)
            {
                string filePath = GetFilePath(sound);
                string fullPath = MainWindowViewModel.Instance.substPath(filePath);
                if (!fullPath.StartsWith("http") && !Encryption.IsEncrypt(fullPath) && File.Exists(fullPath))
                {
                    // The last argument is true when an earlier sound in this loop listed this
                    // path among its group's file names.
                    var (splitChannels, originalFileNames) = elvezo.Services.DetectSplitFileService.IsSplitFile(
                    sound,
                    fullPath,
                    (int)sound.channels,
                    checkedSplitFilesList.Select(x => x.filename).Contains(fullPath)//如果是已核验成功过的文件，那么直接返回拆分模式
                );

                    // The detected value is written onto the entity for every checked file,
                    // including negative results.
                    sound.is_split = splitChannels;
                    // 处理每个 split 片段
                    if (splitChannels >= 0)
                    {
                        var validNames = originalFileNames
                                    .Where(x => x is { Length: > 0 })
                                    .ToList();
                        // Every valid name is recorded, not only the key, so each sibling file of
                        // the group is recognised when its own turn comes.
                        if (validNames.Count != 0)
                        {
                            foreach (var name in validNames)
                            {
                                checkedSplitFilesList.Add((name, splitChannels));
                            }
                            // ✅ 用第一个文件名作为 group key
                            var firstValidName = validNames[0];
                            var groupFileKey = (originalFileName: firstValidName, splitChannels: splitChannels);

                            if (!splitGroups.ContainsKey(groupFileKey))
                            {
                                splitGroups.Add(groupFileKey, new List<Sound> { sound });
                                fileToGroupMap.Add(sound, groupFileKey);
                            }
                            else
                            {
                                string filePath2 = GetFilePath(sound);
                                string fullPath2 = MainWindowViewModel.Instance.substPath(filePath2);
                                var count = splitGroups[groupFileKey].Where(x => MainWindowViewModel.Instance.substPath(GetFilePath(x)) == fullPath2).FirstOrDefault();
                                if (count == null)//判断是否文件完全重复
                                {
                                    splitGroups[groupFileKey].Add(sound);
                                    fileToGroupMap.Add(sound, groupFileKey);
                                }
                            }
                        }
                    }
                }
            }
            // Commits under the same condition that opened the transaction, so Begin and Commit
            // always pair.
            if (newDetectedPossibleSplitSounds.Count > 0)
            {
                dbProvider.CommitTransaction();
            }
        }
        // 填充结果集（只包含在搜索结果中的文件）
        dimmedCount = 0;
        foreach (var sound in sounds)
        {
            // The limit counts rows in _BackSoundTable, not sounds. Extra members of a group hit
            // the continue below and add no row. Once the limit is reached only members of a group
            // that already has a row are still added to its SplitSounds.
            if (!_isForceSearch && limitRecords > 0 && _BackSoundTable.Count >= limitRecords
                && !(fileToGroupMap.TryGetValue(sound, out var shownKey) && virtualRecordMap.ContainsKey(shownKey)))
            {
                continue;
            }

            SoundViewModel? vm = null;
            // Only sounds mapped to a group take this branch; the first member reached creates the
            // virtual row, and that row uses this member's entity.
            if (fileToGroupMap.ContainsKey(sound))
            {
                var groupKey = fileToGroupMap[sound];
                if (!virtualRecordMap.ContainsKey(groupKey))
                {
                    // The channel count passed in is the number of members in the group; for
                    // example, six mono files in one group yield a virtual row with channels = 6.
                    vm = CreateVirtualRecord(sound, splitGroups[groupKey].Count, groupKey.originalFileName);
                    virtualRecordMap.Add(groupKey, vm);

                    // 将普通文件也添加到 SplitSounds 中，以便右键菜单操作能统一处理
                    vm.AddSplitSound(new SoundViewModel(sound));
                }
                else
                {
                    vm = virtualRecordMap[groupKey];
                    // 将普通文件添加到 SplitSounds 中
                    vm.AddSplitSound(new SoundViewModel(sound));
                    // Later members only join the parent's `SplitSounds` and skip the dimming
                    // check and the table add, so a group costs exactly one row.
                    continue;
                }
            }
            else
            {
                vm = new SoundViewModel(sound);
            }
            // Dimming applies only with a non-empty database name, the retain option on and an id
            // set stored for that database.
            if (curDBName.Length > 0 && elvezoOptions.Instance.GeneralOption.IsRetainDimmedRecords && MainWindowViewModel.Instance.DimmedIds.ContainsKey(curDBName))
            {
                // Ids are compared as strings; for a group, only the first member's id decides
                // whether the virtual row is dimmed.
                if (MainWindowViewModel.Instance.DimmedIds["" + curDBName].Contains(sound.id.ToString()))
                {
                    vm.isDimmed = true;
                    dimmedCount++;
                }
            }
            // Each row added here counts toward `limitRecords` in the check at the top of the
            // loop.
            _BackSoundTable.Add(vm);
        }

    }

    // 辅助方法：创建虚拟记录
    private SoundViewModel CreateVirtualRecord(elvezo.Database.Domain.Entities.Sound sound, int channels, string originalFileName)
    {
        // The second constructor argument marks the view model as a virtual record; its id stays
        // the member's id.
        var vm = new SoundViewModel(sound, true);

        // 修改虚拟记录的属性（直接修改 Sound 模型的属性）
        vm.channels = (Int64)channels; // 虚拟记录通道数
        // Only the file-name part of the original name is kept. For example, member path
        // `/lib/take1_ch1.wav` with original `take1.wav` gives filename `take1.wav`.
        vm.filename = Path.GetFileName(originalFileName); // 使用原始文件名
        // The new name is placed in the member's directory, so the example above gives path
        // `/lib/take1.wav`.
        vm.path = Path.Combine(Path.GetDirectoryName(vm.path), vm.filename);//要修改文件到根目录
        vm.is_split = -2;//-2：split合并文件，等待加载子项
                         // vm.id 保持不变，用于唯一标识

        return vm;
    }

    /// <summary>
    /// Splits a virtual group row back into ordinary rows after a permission check and a
    /// confirmation dialog.
    /// </summary>
    private async Task BreakSplitMatchAsync(SoundViewModel vm)
    {
        // The permission check comes before any other test, so users without the right get a
        // warning even for rows that are not groups.
        if (!UserSessionManager.Instance.CanPerformOperation(OperationType.SplitFileManagement))
        {
            var errorMessage = UserSessionManager.Instance.GetPermissionDeniedMessage(OperationType.SplitFileManagement);
            Utils.ShowInfoMessage(LogEventType.Warning, "Permission Denied:", errorMessage);
            return;
        }


        // Only virtual parent rows (-2) that have children can be broken; anything else returns
        // silently.
        if (vm.is_split != -2 || vm.SplitSounds.Count == 0)
            return;

        // The children are copied to a list before the awaits that follow, so the count in the
        // dialog and the update loop see the same set.
        var childSounds = vm.SplitSounds.ToList();

        var confirm = await Utils.ShowQuestion(
            $"Break Split Matches:",
            $"This will separate the {childSounds.Count} split files back into individual records.\n\n" +
            $"They will not be re-grouped on future searches in this database.",
            isDefaultYes: false);

        // Any answer other than the primary button cancels with no change.
        if (confirm != ContentDialogResult.Primary)
            return;

        var dbProvider = ((App)Avalonia.Application.Current).GetDBProvider();
        var soundsToUpdate = new List<elvezo.Database.Domain.Entities.Sound>();

        foreach (var child in childSounds)
        {
            // The new value is set on each child view model and its underlying entity is
            // collected, so all children are written in one `OnUpdateSounds` call.
            child.is_split = -4; // -4: broken split, no longer a split child
            soundsToUpdate.Add(child.Model);
        }
        await dbProvider.OnUpdateSounds(soundsToUpdate);

        Utils.DeepLogWrite($"BreakSplitMatch: broke {childSounds.Count} split files into individual rows, flagged as is_split=-4");

        // Refresh without the global rebuild confirm
        Utils.ShowInfoMessage(LogEventType.Information, "Break Split Matches:", $"{childSounds.Count} split files separated and will not be re-grouped.");
        // The new search rebuilds the table; the broken children no longer match either detection
        // pass and come back as single rows.
        DoSearch(false);
    }

    // 辅助方法：获取搜索参数和额外字段
    private (List<KeyValuePair<string, string>> searches, List<KeyValuePair<string, elvezo.Model.SearchModel>> extraFields)
        GetSearchAndExtraFieldValuePairs(elvezo.Model.Enum.PeekItemType type = PeekItemType.Search, params string[] infos)
    {
        // Edit mode is read once at the start, so the block being edited is added as its own extra
        // field below.
        bool isEditMode = VMA.Instance.IsEditMode;
        string searchStr = Utils.CheckSearchWord(VMA.Instance.SearchWord);
        List<KeyValuePair<string, string>> searches = new List<KeyValuePair<string, string>>();
        List<KeyValuePair<string, SearchModel>> extra_fields = new List<KeyValuePair<string, SearchModel>>();


        // Thesaurus expansion runs only when the internal thesaurus is enabled and the search
        // panel option is on; each enabled thesaurus block can rewrite `searchStr`, and later
        // blocks see the rewritten string.
        if (!elvezoOptions.Instance.ThesaurusOption.IsInternalDisable && elvezoOptions.Instance.SearchPanelOption.IsThesaurus)
        {
            foreach (var item in VMA.Instance.SearchBlocks.Where(x => x.Type == PeekItemType.Thesaurus).ToList())
            {

                if (item.IsDisabled == false)
                {
                    // The block is matched to a thesaurus entry by comparing the entry's
                    // `ToString()` with the block's `Field`; unselected or missing entries are
                    // ignored.
                    var curItem = VMA.Instance.InternalThesaurus.Where(x => x.ToString() == item.Field).FirstOrDefault();
                    if (curItem != null && curItem.IsSelected)
                    {
                        // 搜索词中是否包含
                        bool isBreak = false;
                        // Only the first word of the thesaurus entry found in the search string is
                        // replaced. The match is a whole-word test. For example, with the entry
                        // "car auto" and the search "car crash scar", the word "car" becomes
                        // "car||auto" and "scar" stays.
                        string[] words = item.Field.Split(' ');
                        string? findItem = "";
                        for (int i = 0; i < words.Length; i++)
                        {
                            if (System.Text.RegularExpressions.Regex.IsMatch(searchStr, $@"\b{System.Text.RegularExpressions.Regex.Escape(words[i])}\b"))
                            {
                                findItem = words[i];
                                isBreak = true;
                                break;
                            }
                        }
                        if (isBreak && findItem.Length > 0)
                        {

                            string newSearchWord = Utils.CheckSearchWord(item.Field.Replace(" ", "||"));
                            // The match evaluator inserts the replacement text literally, so a `$`
                            // in it is not read as a regex substitution; every whole-word
                            // occurrence of the found word is replaced.
                            searchStr = System.Text.RegularExpressions.Regex.Replace(searchStr, $@"\b{System.Text.RegularExpressions.Regex.Escape(findItem)}\b", _ => newSearchWord);
                        }
                    }
                }
            }
        }



        // The final, possibly expanded, string is paired with each field returned by
        // `GetSearchFields`; an empty string yields no search pairs.
        if (!string.IsNullOrEmpty(searchStr))
        {
            foreach (string searchField in VMA.Instance.GetSearchFields())
            {
                searches.Add(new KeyValuePair<string, string>(searchField, searchStr));
            }
        }
        if (isEditMode)
        {
            string newSearchWord = Utils.CheckSearchWord(VMA.Instance.CurEditBlock.Word);
            // For "has either", each space becomes `||`, so `rain wind` turns into `rain||wind`
            // and either word can match.
            if (VMA.Instance.CurEditBlock.Condition == "has either")
            {
                newSearchWord = Utils.CheckSearchWord(newSearchWord.Replace(" ", "||"));
            }

            // An edit block whose word is empty after `CheckSearchWord` adds no field.
            if (newSearchWord.Length > 0)
            {
                extra_fields.Add(new KeyValuePair<string, SearchModel>(VMA.Instance.CurEditBlock.Field, new SearchModel(newSearchWord, VMA.Instance.CurEditBlock.Condition)));
            }
        }
        // 2、解析搜索block
        for (int i = 0; i < infos.Length; i += 2)
        {
            // Sourcery skip: boolean-if-exp
            if (type == PeekItemType.TinyUCSCategory)
            {
                // `infos` is read as field and value pairs, so ("category", "AMB") adds one field.
                // For the UCS category type, the strict option chooses exact matching over
                // contains.
                string op = elvezoOptions.Instance.MetadataUCSOption.IsStrictUCSSearch ? "has exactly" : "contains";
                extra_fields.Add(new KeyValuePair<string, SearchModel>(infos[i], new SearchModel(Utils.CheckSearchWord(infos[i + 1]), op, type)));
            }
            else
            {
                extra_fields.Add(new KeyValuePair<string, SearchModel>(infos[i], new SearchModel(Utils.CheckSearchWord(infos[i + 1]), type)));
            }

        }

        // Enabled import blocks each add their id as the value of an `import` field.
        var items3 = VMA.Instance.SearchBlocks.Where(x => x.Type == PeekItemType.Import).ToList();
        if (items3.Count > 0)
        {
            foreach (var item in items3)
            {
                if (item.IsDisabled == false)
                {
                    extra_fields.Add(new KeyValuePair<string, SearchModel>("import", new SearchModel(item.Id.ToString(), PeekItemType.Import)));
                }
            }
        }
        // Enabled cloud-pack blocks add their id under the `cloudpack` key.
        var items4 = VMA.Instance.SearchBlocks.Where(x => x.Type == PeekItemType.CloudPack).ToList();
        if (items4.Count > 0)
        {
            foreach (var item in items4)
            {
                if (item.IsDisabled == false)
                {
                    extra_fields.Add(new KeyValuePair<string, SearchModel>("cloudpack", new SearchModel(item.Id.ToString(), PeekItemType.Import)));
                }
            }
        }
        // Enabled group blocks add their id under the `group` key.
        var items1 = VMA.Instance.SearchBlocks.Where(x => x.Type == PeekItemType.Group).ToList();
        if (items1.Count > 0)
        {
            foreach (var item in items1)
            {
                if (item.IsDisabled == false)
                {
                    extra_fields.Add(new KeyValuePair<string, SearchModel>("group", new SearchModel(item.Id.ToString(), PeekItemType.Group)));
                }
            }
        }
        // Advanced blocks use their own field and condition; "has either" splits words with `||`
        // as above, and empty words are dropped.
        var items2 = VMA.Instance.SearchBlocks.Where(x => x.Type == PeekItemType.TinyAdvanced).ToList();
        if (items2.Count > 0)
        {
            foreach (var item in items2)
            {
                if (item.IsDisabled == false)
                {
                    string markWord2 = Utils.CheckSearchWord(item.Word);

                    if (item.Condition == "has either")//查询索引列表中任意一个包含
                    {
                        markWord2 = Utils.CheckSearchWord(markWord2.Replace(" ", "||"));
                    }

                    if (markWord2.Length > 0)
                    {
                        extra_fields.Add(new KeyValuePair<string, SearchModel>(item.Field, new SearchModel(markWord2, item.Condition)));
                    }
                }
            }
        }
        // Struct blocks pass the block's `Tag` as the value, with the block's field and condition.
        var items5 = VMA.Instance.SearchBlocks.Where(x => x.Type == PeekItemType.TinyStruct).ToList();
        if (items5.Count > 0)
        {
            foreach (var item in items5)
            {
                if (item.IsDisabled == false)
                {
                    extra_fields.Add(new KeyValuePair<string, SearchModel>(item.Field, new SearchModel(item.Tag, item.Condition)));
                }
            }
        }
        // UCS blocks are looked up by title in the node tree; a title that is not found adds
        // nothing.
        var items6 = VMA.Instance.SearchBlocks.Where(x => x.Type == PeekItemType.TinyUCSCategory).ToList();
        if (items6.Count > 0)
        {
            foreach (var item in items6)
            {
                if (item.IsDisabled == false)
                {
                    string op = elvezoOptions.Instance.MetadataUCSOption.IsStrictUCSSearch ? "has exactly" : "contains";
                    // With only a category chosen, all language variants of that category are
                    // joined. For example, names A and B give the value `"A", "B"`.
                    if (item.Field.Length > 0 && item.Word.Length == 0)
                    {
                        var category = NodeTreeViewModel.Instance.UCS.Children.Where(x => x.Title == item.Field).FirstOrDefault() as UCSRoot;
                        if (category != null)
                        {
                            var item_1 = category.Tag as UCSDataModel;
                            List<string> ucs_list = item_1.LangData.Select(x => "\"" + x.Category + "\"").ToList();
                            string value = string.Join(", ", ucs_list);
                            extra_fields.Add(new KeyValuePair<string, SearchModel>("category", new SearchModel(value, op, PeekItemType.TinyUCSCategory)));
                        }
                    }
                    else if (item.Field.Length > 0 && item.Word.Length > 0)
                    {
                        var category = NodeTreeViewModel.Instance.UCS.Children.Where(x => x.Title == item.Field).FirstOrDefault() as UCSRoot;
                        if (category != null)
                        {
                            var subCategory = (category.Children.Where(x => x.Title == item.Word).FirstOrDefault() as UCSItem);
                            if (subCategory != null)
                            {
                                var item_1 = subCategory.Tag as UCSDataModel;
                                List<string> ucs_list = item_1.LangData.Select(x => "\"" + x.Category + "\"").ToList();
                                string value = string.Join(", ", ucs_list);
                                extra_fields.Add(new KeyValuePair<string, SearchModel>("category", new SearchModel(value, op, PeekItemType.TinyUCSCategory)));

                                var ucs_list_2 = item_1.LangData.Select(x => "\"" + x.SubCategory + "\"").ToList();
                                string value_2 = string.Join(", ", ucs_list_2);
                                extra_fields.Add(new KeyValuePair<string, SearchModel>("subcategory", new SearchModel(value_2, op, PeekItemType.TinyUCSCategory)));
                            }
                        }
                    }
                }
            }
        }

        // Dimmed groups, imports and cloud packs are sent as negated ids (`-` plus the id), while
        // highlighted groups and imports below are sent as plain ids.
        var items1_ = NodeTreeViewModel.Instance.Groups.GetDimmedItems();
        var highlightedGroups = NodeTreeViewModel.Instance.Groups.GetHighlightedItems();


        var items3_ = NodeTreeViewModel.Instance.Imports.GetDimmedItems();
        var highlightedImports = NodeTreeViewModel.Instance.Imports.GetHighlightedItems();

        var items4_ = NodeTreeViewModel.Instance.CloudPacks.GetDimmedItems();

        foreach (var item in items1_)
        {
            extra_fields.Add(new KeyValuePair<string, SearchModel>("group", new SearchModel("-" + item.Id, PeekItemType.Group)));
        }
        foreach (var item in items3_)
        {
            extra_fields.Add(new KeyValuePair<string, SearchModel>("import", new SearchModel("-" + item.Id, PeekItemType.Import)));
        }
        foreach (var item in items4_)
        {
            extra_fields.Add(new KeyValuePair<string, SearchModel>("cloudpack", new SearchModel("-" + item.Id, PeekItemType.CloudPack)));
        }

        // With the exclude option on, every cloud pack in `BackItems` is negated, whether it is
        // dimmed or not.
        if (elvezoOptions.Instance.CPMOption.IsExcludeSearch == true)
        {
            foreach (var item in NodeTreeViewModel.Instance.CloudPacks.BackItems)
            {

                extra_fields.Add(new KeyValuePair<string, SearchModel>("cloudpack", new SearchModel("-" + item.Id, PeekItemType.CloudPack)));

            }
        }


        foreach (var item in highlightedGroups)
        {
            extra_fields.Add(new KeyValuePair<string, SearchModel>("group", new SearchModel("" + item.Id, PeekItemType.Group)));
        }
        foreach (var item in highlightedImports)
        {
            extra_fields.Add(new KeyValuePair<string, SearchModel>("import", new SearchModel("" + item.Id, PeekItemType.Import)));
        }
        // Folder view replaces all extra fields built so far, including the negated ids, but
        // leaves the text search pairs in place.
        if (_showFolderContents.Length > 0)
        {
            extra_fields.Clear();
            // macOS filters on `path` and other systems on `folder`, the same split that
            // `GetFilePath` uses to build a location.
            if (Utils.IsMacOS())
            {
                extra_fields.Add(new KeyValuePair<string, SearchModel>("path", new SearchModel(_showFolderContents, "starts with")));
            }
            else
            {
                extra_fields.Add(new KeyValuePair<string, SearchModel>("folder", new SearchModel(_showFolderContents, "starts with")));
            }
        }

        return (searches, extra_fields);
    }

    /// <summary>
    /// Builds one view model per entry of the JSON `sounds` array, tagging each with the given
    /// vendor as library and with the artwork URL.
    /// </summary>
    public List<SESSoundViewModel> ApplySESSounds(string json, string artworkUrl, string vendor)
    {
        var result = new List<SESSoundViewModel>();
        // Empty or whitespace input, a parse failure or a missing `sounds` array each return an
        // empty list instead of throwing.
        if (string.IsNullOrWhiteSpace(json))
            return result;

        JToken root;
        try
        {
            root = JToken.Parse(json);
        }
        catch (Exception ex)
        {
            Utils.DeepLogWrite("JSON Parsing Failed: "+ex.Message);
            return result;
        }

        
        var sounds = root["sounds"] as JArray;
        if (sounds == null)
            return result;
        // Ids are local to this call. The counter is advanced before any other property is read,
        // so an entry that throws later leaves a gap in the numbering.
        int idCounter = 1; // start from 1

        foreach (var item in sounds)
        {
            try
            {
                // Categories and subcategories fall back to an empty string, while other text
                // fields may stay null when their key is absent.
                var categories = item["categories"]?.ToString() ?? "";
                var subCategories = item["subCategories"]?.ToString() ?? "";
                // Numeric keys that are absent default to 0; a value that cannot convert throws,
                // and the catch below logs it and skips the entry.
                var sound = new SESSoundViewModel
                {
                    id =  idCounter++,
                    qId = item["id"]?.ToString(),
                    filename = item["filename"]?.ToString(),
                    description = item["description"]?.ToString(),
                    category = categories,
                    subcategory = subCategories,
                    location = item["location"]?.ToString(),
                    channels = item["channelNumber"]?.Value<int>() ?? 0,
                    notes = item["notes"]?.ToString(),
                    sample_rate = item["sampleRate"]?.Value<int>() ?? 0,
                    bit_depth = item["bitDepth"]?.Value<int>() ?? 0,
                    microphone = item["microphone"]?.ToString(),
                    length = item["durationSeconds"]?.Value<double>() ?? 0,
                    is_cloudpack=Model.Enum.CloudPackType.SES,
                    library=vendor,
                    downloadUrl="",
                    previewUrl="",
                    artworkUrl = artworkUrl,
                    waveformDataUrl="",
                    waveformImageUrl="",
                    type="",
                    sync_point=0,
                    originator="",
                    markers="",
                    track_title="",
                    comments="",
                    unique_id = item["libraryId"]?.ToString(),
                    is_split=0,
                };

                if (item["soundFiles"] is JArray soundFiles)
                {
                    foreach (var sf in soundFiles)
                    {
                        // The format is lower-cased before the test, so `FLAC` and `flac` both
                        // match; unknown formats are ignored and a later entry of the same format
                        // overwrites an earlier one.
                        var format = sf["format"]?.ToString()?.ToLowerInvariant();
                        var url = sf["url"]?.ToString();
                        

                        if (format == "flac") sound.flacUrl = url;
                        else if (format == "ogg") sound.oggUrl = url;
                        else if (format == "wf") sound.waveformDataUrl = url;
                    }
                }
                
                // `previewUrl` is set to an empty string above, so folder and path hold the FLAC
                // URL or an empty string.
                sound.folder = !string.IsNullOrEmpty(sound.flacUrl) ? sound.flacUrl : sound.previewUrl;
                sound.path = sound.folder;
                // `type` is always empty at this point, so it is taken from the file extension;
                // for example, `rain.wav` gives `WAV`, and a name with no extension leaves it
                // empty.
                if (string.IsNullOrEmpty(sound.type))
                {
                    var ext = System.IO.Path.GetExtension(sound.filename);
                    if (!string.IsNullOrEmpty(ext))
                    {
                        sound.type = ext.TrimStart('.').ToUpperInvariant();
                    }
                }
                result.Add(sound);
            }
            catch (Exception ex)
            {
                // A failing entry is logged and skipped, so one bad item does not drop the rest of
                // the list.
                Utils.DeepLogWrite(ex.Message??"");
                continue;
            }
        }

        return result;
    }
    /// <summary>
    /// Gives the stored location that `substPath` later resolves: the stored path on macOS, and
    /// folder joined with file name elsewhere.
    /// </summary>
    private string GetFilePath(elvezo.Database.Domain.Entities.Sound sound)
    {
        string playfileName = sound.path;
        if (!Utils.IsMacOS())
            playfileName = System.IO.Path.Combine(sound.folder, sound.filename);
        return playfileName;
    }
}

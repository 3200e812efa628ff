/*
 * Turns the search bar's state into the two lists of field/value pairs a search runs on. The
 * free-text query is first widened by any selected thesaurus entries, then paired with every
 * search field. Filters are gathered into the second list, one source after another: the block
 * being edited, caller-supplied pairs, search blocks by kind, and dimmed or highlighted items in
 * the node tree. A folder-contents view replaces all of those filters with a single path prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Timers;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using elvezo.Database;
using elvezo.Helper;
using elvezo.Language;
using elvezo.License;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Models;
using elvezo.Models.NodeTree;
using elvezo.Services;
using elvezo.Theme;
using elvezo.ViewModels.Options;
using elvezo.ViewModels.Tools;
using DynamicData;
using Dock.Model.Core;
using Dock.Model.Mvvm.Controls;
using DynamicData.Binding;
using FluentAvalonia.UI.Controls;
using Interpreter2010;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using elvezo.Model.Interface;
namespace elvezo.ViewModels.Documents
{
    public partial class ResultsViewModel : Document
    {
        /// <summary>
        /// Returns the text-query pairs and the filter pairs separately, so the caller can treat
        /// them differently; infos must hold field names and values alternately, and its length
        /// must be even, because each step reads infos[i] and infos[i + 1].
        /// </summary>
        private (List<KeyValuePair<string, string>> searchFieldValuePairs, List<KeyValuePair<string, SearchModel>> extraFieldValuePairs) GetSearchAndExtraFieldValuePairs(PeekItemType type = PeekItemType.UNKNOWN, params string[] infos)
        {
            // Read once at the start, so the edit-mode branch below depends on the state at call
            // time.
            var isEditMode = SearchBarViewModel.Instance.IsEditMode;
            // The query is normalised before thesaurus expansion, so the whole-word matches below
            // run on the cleaned text.
            var sw = Utils.CheckSearchWord(SearchBarViewModel.Instance.SearchWord);
            var searchFieldValuePairs = new List<KeyValuePair<string, string>>();
            var extraFieldValuePairs = new List<KeyValuePair<string, SearchModel>>();

            #region Thesaurus
            // Expansion runs only when the internal thesaurus is not disabled and the panel's
            // thesaurus option is on; otherwise the query is left as typed.
            if (!elvezoOptions.Instance.ThesaurusOption.IsInternalDisable &&
                elvezoOptions.Instance.SearchPanelOption.IsThesaurus)
            {
                // Blocks are applied in order to the same string, so a later block sees the "||"
                // text written by an earlier one.
                var thesaurusBlocks = SearchBarViewModel.Instance.SearchBlocks.Where(x => x.Type == PeekItemType.Thesaurus).ToList();
                foreach (var thesaurusBlock in thesaurusBlocks)
                {
                    if (!thesaurusBlock.IsDisabled)
                    {
                        // A block is expanded only if a matching internal thesaurus entry exists
                        // and is selected; a block with no entry is skipped.
                        var data = SearchBarViewModel.Instance.InternalThesaurus.Where(x => x.ToString() == thesaurusBlock.Field).FirstOrDefault();
                        if (data != null && data.IsSelected)
                        {
                            bool isValue = false;
                            // The block's Field is a space-separated list of synonyms. The first
                            // one found as a whole word in the query is replaced by all of them
                            // joined with "||", so "boom blast" turns a query "boom" into
                            // "boom||blast". A synonym inside a longer word does not match.
                            string[] fields = thesaurusBlock.Field.Split(' ');
                            string _v = "";
                            foreach (string f in fields)
                            {
                                if (System.Text.RegularExpressions.Regex.IsMatch(sw, $@"\b{System.Text.RegularExpressions.Regex.Escape(f)}\b"))
                                {
                                    _v = f;
                                    isValue = true;
                                    break;
                                }
                            }

                            // _v holds the first synonym found, so only occurrences of that one
                            // synonym are replaced, not of every synonym in the block.
                            if (isValue && _v.Length > 0)
                            {
                                string replace = Utils.CheckSearchWord(thesaurusBlock.Field.Replace(" ", "||"));
                                // The replacement is returned from a match evaluator, so
                                // characters such as "$" in the synonyms are inserted literally
                                // and not read as substitution patterns.
                                sw = System.Text.RegularExpressions.Regex.Replace(sw, $@"\b{System.Text.RegularExpressions.Regex.Escape(_v)}\b", _ => replace);
                            }
                        }
                    }
                }
            }
            #endregion
            // An empty query adds no text pairs, so a search then rests only on the filters below.
            if (!string.IsNullOrEmpty(sw))
            {
                // Every search field gets the same query string, e.g. three fields and
                // "boom||blast" give three pairs with that one value.
                foreach (var field in SearchBarViewModel.Instance.GetSearchFields())
                {
                    searchFieldValuePairs.Add(new KeyValuePair<string, string>(field, sw));
                }
            }

            // The block currently being edited is added as a filter even before it is committed to
            // the search bar.
            if (isEditMode)
            {
                var block = SearchBarViewModel.Instance.CurEditBlock;
                var word = Utils.CheckSearchWord(block.Word);
                // Under "has either" each space becomes an alternative, so "wind rain" turns into
                // "wind||rain"; the result is normalised again after the join.
                if (SearchBarViewModel.Instance.CurEditBlock.Condition == "has either")
                {
                    word = Utils.CheckSearchWord(word.Replace(" ", "||"));
                }
                // A word that is empty after normalising adds no filter.
                if (word.Length > 0)
                {
                    extraFieldValuePairs.Add(new KeyValuePair<string, SearchModel>(block.Field, new SearchModel(word, block.Condition)));
                }
            }

            // Caller pairs go in as alternating name/value entries, e.g. infos = {"category", "X",
            // "subcategory", "Y"} yields two filters.
            for (int i = 0; i < infos.Length; i = i + 2)
            {
                //for metadata search
                if (type == PeekItemType.UCS)
                {
                    // The UCS strictness option chooses between an exact and a containment match
                    // for metadata searches.
                    var condition = elvezoOptions.Instance.MetadataUCSOption.IsStrictUCSSearch ? "has exactly" : "contains";
                    extraFieldValuePairs.Add(new KeyValuePair<string, SearchModel>(infos[i], new SearchModel(Utils.CheckSearchWord(infos[i + 1]), condition, type)));
                }
                else
                {
                    extraFieldValuePairs.Add(new KeyValuePair<string, SearchModel>(infos[i], new SearchModel(Utils.CheckSearchWord(infos[i + 1]), type)));
                }
            }

            #region Imports
            // Each enabled import block filters by its Id under the key "import"; disabled blocks
            // contribute nothing.
            var importBlocks = SearchBarViewModel.Instance.SearchBlocks.Where(x => x.Type == PeekItemType.Imports).ToList();
            if (importBlocks.Count > 0)
            {
                foreach (var importBlock in importBlocks)
                {
                    if (!importBlock.IsDisabled)
                    {
                        extraFieldValuePairs.Add(new KeyValuePair<string, SearchModel>("import", new SearchModel(importBlock.Id, PeekItemType.Imports)));
                    }
                }
            }
            #endregion
            #region CloudPacks
            var cloudPackBlocks = SearchBarViewModel.Instance.SearchBlocks.Where(x => x.Type == PeekItemType.CloudPack).ToList();
            if (cloudPackBlocks.Count > 0)
            {
                foreach (var cloudPacksBlock in cloudPackBlocks)
                {
                    if (!cloudPacksBlock.IsDisabled)
                    {
                        // Enabled cloud-pack blocks filter by their Id under the key "cloudpack".
                        extraFieldValuePairs.Add(new KeyValuePair<string, SearchModel>("cloudpack", new SearchModel(cloudPacksBlock.Id, PeekItemType.Imports)));
                    }
                }
            }
            #endregion

            #region Favorite Groups
            // Each enabled favourite-group block adds a positive "group" filter by Id.
            var groupBlocks = SearchBarViewModel.Instance.SearchBlocks.Where(x => x.Type == PeekItemType.Groups).ToList();
            foreach (var groupBlock in groupBlocks)
            {
                if (!groupBlock.IsDisabled)
                {
                    extraFieldValuePairs.Add(new KeyValuePair<string, SearchModel>("group", new SearchModel(groupBlock.Id, PeekItemType.Groups)));
                }
            }
            #endregion

            #region Properties
            // Property blocks use their own Field as the key, and an empty word after normalising
            // is dropped, the same way as for the edit block.
            var propertyBlocks = SearchBarViewModel.Instance.SearchBlocks.Where(x => x.Type == PeekItemType.PROPERTIES).ToList();
            foreach (var propertyBlock in propertyBlocks)
            {
                if (!propertyBlock.IsDisabled)
                {
                    var word = Utils.CheckSearchWord(propertyBlock.Word);
                    // "has either" splits on spaces into "||" alternatives, as for the block being
                    // edited.
                    if (propertyBlock.Condition == "has either")
                    {
                        word = Utils.CheckSearchWord(word.Replace(" ", "||"));
                    }
                    if (word.Length > 0)
                    {
                        extraFieldValuePairs.Add(new KeyValuePair<string, SearchModel>(propertyBlock.Field, new SearchModel(word, propertyBlock.Condition)));
                    }
                }
            }
            #endregion

            #region Tags
            // Tag blocks are added with their Tag and Condition as they stand, without normalising
            // or an emptiness check.
            var tagBlocks = SearchBarViewModel.Instance.SearchBlocks.Where(x => x.Type == PeekItemType.Tag).ToList();
            foreach (var tagBlock in tagBlocks)
            {
                if (!tagBlock.IsDisabled)
                {
                    extraFieldValuePairs.Add(new KeyValuePair<string, SearchModel>(tagBlock.Field, new SearchModel(tagBlock.Tag, tagBlock.Condition)));
                }
            }
            #endregion

            #region UCSBlock
            // A UCS block with an empty Field adds nothing. If a root or item named by the block
            // is not found in the UCS tree, it is skipped too.
            var ucsBlocks = SearchBarViewModel.Instance.SearchBlocks.Where(x => x.Type == PeekItemType.UCS).ToList();
            foreach (var ucsBlock in ucsBlocks)
            {
                if (!ucsBlock.IsDisabled)
                {
                    var condition = elvezoOptions.Instance.MetadataUCSOption.IsStrictUCSSearch ? "has exactly" : "contains";
                    // A block with only a category filters on that root's category names in every
                    // language.
                    if (ucsBlock.Field.Length > 0 && ucsBlock.Word.Length == 0)
                    {
                        var ucsData = NodeTreeViewModel.Instance.UCS.Children.Where(x => x.Title == ucsBlock.Field).FirstOrDefault() as UCSRoot;
                        if (ucsData != null)
                        {
                            var data = ucsData.Tag as UCSDataModel;
                            // Each language's name is quoted and the names are joined with ", ",
                            // e.g. categories A and B give "\"A\", \"B\"".
                            var categories = data.LangData.Select(x => "\"" + x.Category + "\"").ToList();
                            var words = string.Join(", ", categories);
                            extraFieldValuePairs.Add(new KeyValuePair<string, SearchModel>("category", new SearchModel(words, condition, PeekItemType.UCS)));
                        }
                    }
                    else if (ucsBlock.Field.Length > 0 && ucsBlock.Word.Length > 0)
                    {
                        // A block with both a category and a subcategory looks up the child item
                        // under the root and adds two filters, one on "category" and one on
                        // "subcategory".
                        var ucsData = NodeTreeViewModel.Instance.UCS.Children.Where(x => x.Title == ucsBlock.Field).FirstOrDefault() as UCSRoot;
                        if (ucsData != null)
                        {
                            var ucsData2 = ucsData.Children.Where(x => x.Title == ucsBlock.Word).FirstOrDefault() as UCSItem;
                            if (ucsData2 != null)
                            {
                                var data = ucsData2.Tag as UCSDataModel;
                                var categories = data.LangData.Select(x => "\"" + x.Category + "\"").ToList();
                                var words = string.Join(", ", categories);
                                var subCategories = data.LangData.Select(x => "\"" + x.SubCategory + "\"").ToList();
                                var subWords = string.Join(", ", subCategories);

                                extraFieldValuePairs.Add(new KeyValuePair<string, SearchModel>("category", new SearchModel(words, condition, PeekItemType.UCS)));
                                extraFieldValuePairs.Add(new KeyValuePair<string, SearchModel>("subcategory", new SearchModel(subWords, condition, PeekItemType.UCS)));
                            }

                        }
                    }
                }
            }
            #endregion

            #region System

            #region from dimmed group items
            // The tree's item states become filters: dimmed items are excluded by prefixing their
            // Id with "-", and highlighted items are required with their plain Id.
            var dimmedGroupItems = NodeTreeViewModel.Instance.Groups.GetDimmedItems();
            var highlightedGroupItems = NodeTreeViewModel.Instance.Groups.GetHighlightedItems();
            var dimmedImportItems = NodeTreeViewModel.Instance.Imports.GetDimmedItems();
            var highlightedImportItems = NodeTreeViewModel.Instance.Imports.GetHighlightedItems();
            var dimmedCloudPackItems = NodeTreeViewModel.Instance.CloudPacks.GetDimmedItems();

            // Exclusions for groups, imports and cloud packs are added before the positive group
            // and import filters; cloud packs have no highlighted pass.
            foreach (var item in dimmedGroupItems)
            {
                extraFieldValuePairs.Add(new KeyValuePair<string, SearchModel>("group", new SearchModel(string.Format("-{0}", item.Id), PeekItemType.Groups)));
            }
            foreach (var item in dimmedImportItems)
            {
                extraFieldValuePairs.Add(new KeyValuePair<string, SearchModel>("import", new SearchModel(string.Format("-{0}", item.Id), PeekItemType.Imports)));
            }
            foreach (var item in dimmedCloudPackItems)
            {
                extraFieldValuePairs.Add(new KeyValuePair<string, SearchModel>("cloudpack", new SearchModel(string.Format("-{0}", item.Id), PeekItemType.CloudPack)));
            }

            // When the exclude option is on, every cloud pack in BackItems is excluded as well,
            // with the same "-" prefix.
            if(elvezoOptions.Instance.CPMOption.IsExcludeSearch)
            {
                var backItems = NodeTreeViewModel.Instance.CloudPacks.BackItems;
                foreach (var item in backItems)
                {
                    extraFieldValuePairs.Add(new KeyValuePair<string, SearchModel>("cloudpack", new SearchModel(string.Format("-{0}", item.Id), PeekItemType.CloudPack)));
                }
            }
            
            foreach (var item in highlightedGroupItems)
            {
                extraFieldValuePairs.Add(new KeyValuePair<string, SearchModel>("group", new SearchModel(string.Format("{0}", item.Id), PeekItemType.Groups)));
            }
            foreach (var item in highlightedImportItems)
            {
                extraFieldValuePairs.Add(new KeyValuePair<string, SearchModel>("import", new SearchModel(string.Format("{0}", item.Id), PeekItemType.Imports)));
            }
            #endregion

            #endregion

            #region from Open InTABS
            // A non-empty folder-contents path overrides the search: every filter gathered above
            // is discarded, while the text-query pairs stay.
            if (_showFolderContents.Length > 0)
            {
                extraFieldValuePairs.Clear();
                // On macOS the prefix is matched against the "path" field; on other platforms the
                // "folder" field is used.
                if (Utils.IsMacOS())
                {
                    extraFieldValuePairs.Add(new KeyValuePair<string, SearchModel>("path", new SearchModel(_showFolderContents, "starts with")));
                }
                else
                {
                    extraFieldValuePairs.Add(new KeyValuePair<string, SearchModel>("folder", new SearchModel(_showFolderContents, "starts with")));
                }
            }
            #endregion

            // The tuple's element names let callers deconstruct the two lists by name.
            return (searchFieldValuePairs, extraFieldValuePairs);
        }
    }
}

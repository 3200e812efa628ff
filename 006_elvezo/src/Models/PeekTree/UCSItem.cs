/*
 * A leaf for one UCS subcategory whose Tag holds the UCS data model used for language changes. It
 * can add itself to the search bar as a block named by its UCSRoot owner's title and its own, and
 * make a copy of itself. It can also retitle itself for a language, and ask before applying its
 * category to files when a metadata UCS option is on.
 */
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Model.Interface;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;
using Avalonia.Controls;
using FluentAvalonia.UI.Controls;
using ReactiveUI;
using System;
using System.Linq;

namespace elvezo.Models.PeekTree
{
    public class UCSItem : ChildItemBase, IChildItemBase
    {
        public object Tag;

        /// <summary>
        /// Nothing is added when Owner is not a UCSRoot.
        /// </summary>
        public override void PutIntoSearchBlock()
        {
            if (Owner is UCSRoot owner)
            {
                SearchBarViewModel.Instance.SearchBlocks.Add(new SearchBlockViewModel(owner.Title, Title, PeekItemType.UCS));
            }
        }

        /// <summary>
        /// Copies each listed property; Tag, Owner and ClickCommand are references, so the copy
        /// shares those objects with the original.
        /// </summary>
        public UCSItem Clone()
        {
            var newItem = new UCSItem();
            newItem.Id = Id;
            newItem.Title = Title;
            newItem.ToolTip = ToolTip;
            newItem.ForgroundColor = ForgroundColor;
            newItem.IsVisible = IsVisible;
            newItem.IsExpanded = IsExpanded;
            newItem.IsSelected = IsSelected;
            newItem.IsHighlighted = IsHighlighted;
            newItem.Tag = Tag;
            newItem.IsShowHide = IsShowHide;
            newItem.HasChildren = HasChildren;
            newItem.IsStayingOnSelect = IsStayingOnSelect;
            newItem.Owner = Owner;
            newItem.ClickCommand = ClickCommand;
            newItem.FontSize = FontSize;
            return newItem;
        }

        /// <summary>
        /// Tag must be a Services.UCSDataModel with an entry for lang, since the first match is
        /// used without a null check. Title becomes that entry's subcategory, and the tooltip joins
        /// the shared explanation with that language's synonyms.
        /// </summary>
        public void ChangeLang(string lang)
        {
            var xModel = (Services.UCSDataModel)Tag;
            var data = xModel.LangData.Where(x => x.Lang == lang).FirstOrDefault();
            Title = data.SubCategory;
            ToolTip = $"Explanation: \r\n{xModel.Explanations}" +
                    $"\r\n\r\nSynonyms: \r\n{data.Synonyms}";
        }

        public async void ApplyUCSToFiles(string[] files)
        {
            var chunkOption = elvezoOptions.Instance.MetadataUCSOption;
            // With both options off, the method returns before asking anything.
            if (!chunkOption.IsAddCatIDToFilename && !chunkOption.IsBurnIntoMetadataAlso) return;

            string bullet = Environment.NewLine + Environment.NewLine
                + "Current Options:\r\n"
                + "Add CatID to [filename] = " + chunkOption.IsAddCatIDToFilename.ToString().ToUpper() + Environment.NewLine
                + "Burn into Metadata also = " + chunkOption.IsBurnIntoMetadataAlso.ToString().ToUpper() + Environment.NewLine + Environment.NewLine
                + "TIP: Hold the 'Alt' key to skip this message in the future ... ;-)";

            // The plural suffix follows the file count: one file reads "1 record", three read "3
            // records".
            string plus = "";
            if (files.Count() > 1) plus = "s";
            var result = await Utils.ShowQuestion($"Change UCS [Cat/SubCat]?", $"Apply UCS Category '{Owner.Title}/{Title}' to {files.Length} record{plus}?{bullet}");
        }
    }
}

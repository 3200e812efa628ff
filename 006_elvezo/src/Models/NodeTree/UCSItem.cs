/*
 * A subcategory node in the UCS category tree. It can turn itself into a search-bar filter block
 * that carries its parent category's title, and it can copy itself for filtered views. It relabels
 * itself from the language data held in Tag. When either UCS file option is on, it asks for
 * confirmation before UCS values are applied to files.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Windows.Input;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Model.Interface;
using elvezo.Services;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.NodeTree;
using elvezo.ViewModels.Tools;
using ReactiveUI;


namespace elvezo.Models.NodeTree;

#nullable enable
public class UCSItem : ChildItemBase
{
    public UCSItem() : base()
    {
        CreateSubcategoryFilterBlockCommand = ReactiveCommand.Create(PutIntoSearchBlock);
    }
    
    public ICommand CreateSubcategoryFilterBlockCommand { get; }

    public object Tag;

    /// <inheritdoc />
    public override void PutIntoSearchBlock()
    {
        // A block is produced only when Owner is a UCSRoot; otherwise the command does nothing.
        if (Owner is UCSRoot root)
        {
            SearchBarViewModel.Instance.SearchBlocks.Add(new SearchBlockViewModel(root.Title, this.Title, PeekItemType.UCSItem));
        }
    }

    /// <summary>
    /// Copies display state and shares the same Tag, Owner and ClickCommand references. The UCS
    /// search uses it to build filtered trees.
    /// </summary>
    public UCSItem Clone()
    {
        return new UCSItem
        {
            Id = Id,
            Title = Title,
            ToolTip = ToolTip,
            ForgroundColor = ForgroundColor,
            IsVisible = IsVisible,
            IsExpanded= IsExpanded,
            IsSelected = IsSelected,
            IsHighlighted = IsHighlighted,
            Tag = Tag,
            IsShowHide = IsShowHide,
            HasChildren = HasChildren,
            IsStayingOnSelect = IsStayingOnSelect,
            Owner = Owner,
            ClickCommand = ClickCommand,
            FontSize = this.FontSize,
        };
    }

    /// <summary>
    /// Expects Tag to hold a UCSDataModel whose LangData has an entry for lang. The title becomes
    /// that entry's subcategory, and the tooltip combines the shared explanation with that
    /// language's synonyms.
    /// </summary>
    public void ChangeLang(string lang)
    {
        var ucsData = (UCSDataModel)Tag;
        var item = ucsData.LangData.Where(x => x.Lang == lang).FirstOrDefault();
        Title = item.SubCategory;
        ToolTip = $"Explanation: \r\n{ucsData.Explanations}\r\n\r\nSynonyms: \r\n{item.Synonyms}";
    }

    public async void ApplyUCSToFiles(string[] files)
    {
        var metOptions = elvezoOptions.Instance.MetadataUCSOption;   // opt
        if (metOptions.IsAddCatIDToFilename || metOptions.IsBurnIntoMetadataAlso)
        {
            var extraInfo = Environment.NewLine + Environment.NewLine + $"Current Options:\r\n" +
                            $"Add CatID to [filename] = {metOptions.IsAddCatIDToFilename.ToString().ToUpper()}" +
                            Environment.NewLine +
                            $"Burn Into Metadata also = {metOptions.IsBurnIntoMetadataAlso.ToString().ToUpper()}" +
                            Environment.NewLine + Environment.NewLine +
                            $"TIP: Hold the 'Alt' key to skip this message in the future ... ;-)";
            var s = "";
            // Pluralises the prompt: 1 file gives "1 record", and 3 files give "3 records".
            if (files.Count() > 1)
            {
                s = "s";
            }

            await Utils.ShowQuestion("Change UCS [Cat/SubCat]?",
                $"Apply UCS Category '{Owner.Title}/{Title}' to {files.Length} record{s}?{extraInfo}");
        }
    }
}

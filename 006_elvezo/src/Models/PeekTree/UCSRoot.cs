/*
 * A UCS category node whose Tag holds its UCSDataModel. It can clone itself with its UCSItem
 * children and retitle itself and those children for a language. When either UCS apply option is
 * on, it asks the user whether to apply its category to a set of files.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using elvezo.Helper;
using elvezo.Models.Options;
using elvezo.Model;
using elvezo.Model.Interface;
using elvezo.Services;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;
using Dock.Model.Mvvm.Controls;
using FluentAvalonia.UI.Controls;
using OpenFileDialog = Avalonia.Controls.OpenFileDialog;
using ReactiveUI;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using elvezo.Model.Enum;
using elvezo.ViewModels;

namespace elvezo.Models.PeekTree;

public class UCSRoot : ParentItemBase, IUCSRootItem
{
    public UCSRoot()
    {
    }
    /// <summary>
    /// Expected to hold a UCSDataModel, because ChangeLang casts it without a check.
    /// </summary>
    public object Tag;

    public override void PutIntoSearchBlock()
    {
        // Adds the title to the search bar as a UCS hyperlink block.
        SearchBarViewModel.Instance.SearchBlocks.Add(new SearchBlockViewModel(Title, PeekItemType.UCSHyperlink));
    }

    public UCSRoot Clone()
    {
        var node = new UCSRoot();
        node.Id = Id;
        node.Title = Title;
        node.ToolTip = ToolTip;
        node.ForgroundColor = ForgroundColor;
        node.IsVisible = IsVisible;
        node.IsExpanded = IsExpanded;
        node.IsSelected = IsSelected;
        node.IsHighlighted = IsHighlighted;
        node.IsShowHide = IsShowHide;
        node.HasChildren = HasChildren;
        node.IsStayingOnSelect = IsStayingOnSelect;
        node.Owner = Owner;
        node.ClickCommand = ClickCommand;
        // FontSize and Tag are copied too, and Tag refers to the same data object as the original.
        node.FontSize = FontSize;
        node.Tag = Tag;

        node.Children = new ObservableCollection<IChildItemBase>();
        foreach (var item in Children)
            node.Children.Add((IChildItemBase)((UCSItem)item).Clone());
        return node;
    }

    public void ChangeLang(string lang)
    {
        var ucsData = (UCSDataModel)Tag;
        // Requires a LangData entry with exactly this Lang; with none, FirstOrDefault yields null
        // and reading Category throws.
        var langData = ucsData.LangData.Where(x => x.Lang == lang).FirstOrDefault();
        Title = langData.Category;

        foreach (var child in Children)
        {
            var item = (UCSItem)child;
            item.ChangeLang(lang);
        }
    }

    public async void ApplyUCSToFiles(string[] files)
    {
        var option = elvezoOptions.Instance.MetadataUCSOption;
        // With both options off, nothing is asked.
        if (!option.IsAddCatIDToFilename && !option.IsBurnIntoMetadataAlso)
            return;

        var opts = Environment.NewLine + Environment.NewLine + "Current Options:\r\n" +
                    $"Add CatID to [filename] = {option.IsAddCatIDToFilename.ToString().ToUpper()}" +
                    Environment.NewLine + $"Burn into Metadata also = {option.IsBurnIntoMetadataAlso.ToString().ToUpper()}" +
                    Environment.NewLine + Environment.NewLine + "TIP: Hold the 'Alt' key to skip this message in the future ... ;-)";

        // Plural suffix for the prompt: 3 files give "to 3 records?", while one file gives "to 1
        // record?".
        string s = "";
        if (files.Count() > 1)
            s = "s";
        await Utils.ShowQuestion("Change UCS [category]?",
            $"Apply UCS Category '{this.Title}' to {files.Length} record{s}?" + opts);
    }
}

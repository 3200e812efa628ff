/*
 * Builds Avalonia data templates that choose cell content by item type, one for collection folder
 * items and one for collection file items, each wrapping its builder call in CellResult.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Selection;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using elvezo.Models;
using elvezo.Models.NodeTree;
using Control = Avalonia.Controls.Control;
using DataTemplate = Avalonia.Markup.Xaml.Templates.DataTemplate;
using Key = Avalonia.Input.Key;

namespace elvezo.Views.NodeTree;

public partial class CommonTreeDataGridView : GlobalUserControl
{
    /// <summary>
    /// The folder builder uses the serviceProvider captured here; the provider passed to the
    /// Content delegate is ignored.
    /// </summary>
    private DataTemplate CreateCollectionFolderItemTemplate(IServiceProvider serviceProvider)
    {
        return new DataTemplate
        {
            DataType = typeof(CollectionFolderItem),
            Content = (Func<IServiceProvider, object>)(_ => CellResult(_ => BuildFolderNode(serviceProvider)))
        };
    }

    /// <summary>
    /// Takes no provider; BuildNodeCell runs again on every call of the Content delegate.
    /// </summary>
    private DataTemplate CreateCollectionFileItemTemplate()
    {
        return new DataTemplate
        {
            DataType = typeof(CollectionFileItem),
            Content = (Func<IServiceProvider, object>)(_ => CellResult(_ => BuildNodeCell()))
        };
    }
}

/*
 * Builds Avalonia data templates that pick controls by item type, CollectionRoot or
 * CollectionFolderItem, using this class's build methods.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml.Templates;
using elvezo.Models.NodeTree;

namespace elvezo.Views.NodeTree
{
    public partial class CommonTreeDataGridView : GlobalUserControl
    {
        private static DataTemplate CreateCollectionRootTemplate()
        {
            // The content factory runs each time the template is applied, so every CollectionRoot
            // gets a new control tree with its own NameScope; the service provider argument is
            // ignored.
            return new DataTemplate
            {
                DataType = typeof(CollectionRoot),
                Content = new Func<IServiceProvider, object>(
                    _ => new TemplateResult<Control>(BuildCollectionRootContent(), new NameScope()))
            };
        }

        private static DataTemplate CreateCollectionFolderItemTemplate()
        {
            // This follows the root template's pattern but matches CollectionFolderItem instead.
            return new DataTemplate
            {
                DataType = typeof(CollectionFolderItem),
                Content = new Func<IServiceProvider, object>(
                    _ => new TemplateResult<Control>(BuildCollectionFolderItemContent(), new NameScope()))
            };
        }
    }
}

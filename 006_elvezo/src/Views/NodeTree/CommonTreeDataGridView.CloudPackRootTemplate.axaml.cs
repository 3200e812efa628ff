using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml.Templates;
using elvezo.Models.NodeTree;

namespace elvezo.Views.NodeTree;

public partial class CommonTreeDataGridView : GlobalUserControl {
    /// <summary>
    /// Build the data template that displays a cloud pack root node.
    /// </summary>
    /// <param name="provider">The service provider.</param>
    /// <returns>A data template.</returns>
    private DataTemplate BuildCloudPackRootTemplate(IServiceProvider provider) {
        // The content factory ignores the service provider it receives and uses the captured one.
        // Each invocation builds fresh controls with their own NameScope, so rows never share
        // instances or names.
        var template = new DataTemplate {
            DataType = typeof(CloudPackRoot),
            Content = (Func<IServiceProvider, object>)(_ =>
                CellResult(scope => BuildCloudPackHeader(provider, scope)))
        };
        return template;
    }
}

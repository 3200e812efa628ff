/*
 * Builds an Avalonia data template that displays HistoryRoot items using the header control from
 * BuildHistoryNodeHeader.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml.Templates;
using elvezo.Models.NodeTree;
using System;
using System.Runtime.CompilerServices;

namespace elvezo.Views.NodeTree;

public partial class CommonTreeDataGridView : GlobalUserControl
{
    private object BuildHistoryRootTemplate(IServiceProvider serviceProvider)
    {
        // The content function ignores its own argument and uses the captured serviceProvider;
        // each time the template is applied it builds a new header with its own NameScope.
        var historyRootTemplate = new DataTemplate
        {
            DataType = typeof(HistoryRoot),
            Content = new Func<IServiceProvider?, object?>(_ =>
                new TemplateResult<Control>(BuildHistoryNodeHeader(serviceProvider), new NameScope()))
        };

        return historyRootTemplate;
    }
}

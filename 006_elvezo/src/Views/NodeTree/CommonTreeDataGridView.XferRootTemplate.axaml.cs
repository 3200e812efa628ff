/*
 * Builds the Avalonia data template that shows XferRoot items with the header that
 * BuildXferNodeHeader creates.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Templates;
using elvezo.Helper;
using elvezo.Models.NodeTree;
using System;

#nullable enable

namespace elvezo.Views.NodeTree;

public partial class CommonTreeDataGridView : GlobalUserControl
{
    private DataTemplate CreateXferRootTemplate(IServiceProvider serviceProvider)
    {
        // Each time the template is applied, its factory ignores the provider passed in, builds a
        // new header from the captured serviceProvider and gives that header its own NameScope.
        return new DataTemplate
        {
            DataType = typeof(XferRoot),
            Content = (Func<IServiceProvider?, object?>)(_ =>
                new TemplateResult<Control>(BuildXferNodeHeader(serviceProvider), new NameScope()))
        };
    }
}

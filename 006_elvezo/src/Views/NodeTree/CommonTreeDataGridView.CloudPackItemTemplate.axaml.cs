/*
 * Builds in code a data template that matches CloudPackItem values and creates their controls.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using elvezo.Models.NodeTree;
using elvezo.Tcp;
using System;
using System.Collections.Generic;

namespace elvezo.Views.NodeTree;

public partial class CommonTreeDataGridView : GlobalUserControl
{
    private static DataTemplate CreateCloudPackItemTemplate()
    {
        // Each Content call builds a new control tree with its own NameScope, so names cannot
        // collide between items; the service provider argument goes unused.
        var template = new DataTemplate
        {
            DataType = typeof(CloudPackItem),
            Content = new Func<IServiceProvider, object>(_ =>
                new TemplateResult<Control>(BuildCloudPackItemContent(), new NameScope()))
        };
        return template;
    }
}

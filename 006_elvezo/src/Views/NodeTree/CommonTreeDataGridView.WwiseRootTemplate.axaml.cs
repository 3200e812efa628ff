/*
 * Supplies the tree grid's cell template for WwiseRoot items: its content factory ignores the
 * service provider it receives and gives CellResult a callback that builds a Wwise node header
 * with a null node, passing on the scope CellResult provides.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.Templates;
using elvezo.Models;
using elvezo.Models.NodeTree;
using FluentAvalonia.UI.Controls;
using MenuFlyout = Avalonia.Controls.Menu;

namespace elvezo.Views.NodeTree;

    [SuppressMessage("ReSharper", "AsyncVoidLambda")]
    [SuppressMessage("ReSharper", "AsyncVoidMethod")]
    public partial class CommonTreeDataGridView : GlobalUserControl
    {
        
        /// <summary>
        /// The services argument is never read here.
        /// </summary>
        private DataTemplate CreateWwiseRootTemplate(IServiceProvider services)
        {
            // DataType restricts this template to WwiseRoot data, and each call creates a new
            // template instance.
            var template = new DataTemplate
            {
                DataType = typeof(WwiseRoot),
                Content = (Func<IServiceProvider, object>)(_ => CellResult(scope => BuildWwiseNodeHeader(null, scope)))
            };
            return template;
        }
    }

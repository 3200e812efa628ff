/*
 * Adds a public Dispose method to the partial CommonTreeDataGridView class; its body holds no
 * statements, so a call returns at once and changes no state.
 */
using System.Reactive.Disposables;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Models.TreeDataGrid;
using Avalonia.Logging;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using DynamicData;
using DynamicData.Binding;
using elvezo.Models.NodeTree;
using elvezo.ViewModels;
using elvezo.ViewModels.NodeTree;

namespace elvezo.Views.NodeTree;

public partial class CommonTreeDataGridView : GlobalUserControl
{
    public void Dispose()
    {
        
    }
}

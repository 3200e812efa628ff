using Avalonia.Markup.Xaml.Styling;
using Avalonia.Markup.Xaml.Templates;
using elvezo.Models.NodeTree;
using System.Linq.Expressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Diagnostics;
using Avalonia.Controls.Models.TreeDataGrid;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using elvezo.Helper;
using elvezo.Models;
using elvezo.ViewModels;
using FlacLibSharp;
using FluentAvalonia.UI.Controls;
using ReactiveUI;

namespace elvezo.Views.NodeTree;

public partial class CommonTreeDataGridView : GlobalUserControl
{
    /// <summary>
    /// Styled property so the name column template can be set from XAML or styles and inherit
    /// through the usual Avalonia property system.
    /// </summary>
    public static readonly StyledProperty<DataTemplate> NameColumnTemplateProperty =
        AvaloniaProperty.Register<CommonTreeDataGridView, DataTemplate>(nameof(NameColumnTemplate));

    // Template that shows a module root node in the tree.
    private IDataTemplate CreateModuleRootTemplate()
    {
        // FuncDataTemplate<ModuleRoot> matches only items of type ModuleRoot, so other node types
        // fall through to other templates. Both lambda arguments are ignored, so each match builds
        // fresh content from BuildModuleRow rather than reusing a shared control.
        return new FuncDataTemplate<ModuleRoot>((_, _) => BuildModuleRow());
    }
}

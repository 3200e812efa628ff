/*
 * Code-behind for a user control whose contents come from its XAML markup.
 */
using Avalonia.Markup.Xaml;

namespace elvezo.Views.NodeTree;

public partial class CommonTreeDataGridView : GlobalUserControl
{
    public CommonTreeDataGridView()
    {
        // Builds the control tree from the markup; it must run before children are used.
        AvaloniaXamlLoader.Load(this);
    }
}

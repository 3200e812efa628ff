/*
 * Builds a data template that renders FavoriteSearchRoot items with the shared favorite-search
 * header.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using elvezo.Models.NodeTree;

namespace elvezo.Views.NodeTree;

public partial class CommonTreeDataGridView : GlobalUserControl
{
    private IDataTemplate BuildFavoriteSearchRootTemplate()
    {
        // Root and scope go unused, so every root gets the same header.
        return new FuncDataTemplate<FavoriteSearchRoot>((root, scope) => BuildFavoriteSearchHeader());
    }
}

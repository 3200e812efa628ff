/*
 * Supplies a data template that turns CollectionRoot items into controls built by
 * BuildCollectionRoot.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using elvezo.Models.NodeTree;

namespace elvezo.Views.NodeTree;

public partial class CommonTreeDataGridView : GlobalUserControl
{
    private IDataTemplate CreateCollectionRootTemplate()
    {
        // Both lambda arguments are ignored, so the CollectionRoot item itself is never passed to
        // BuildCollectionRoot.
        return new FuncDataTemplate<CollectionRoot>((root, _) => BuildCollectionRoot());
    }
}

using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using elvezo.Models.NodeTree;

namespace elvezo.Views.NodeTree
{
    public partial class CommonTreeDataGridView : GlobalUserControl
    {
        /// <summary>
        /// Template for rows that hold the root store; the row content is created on demand.
        /// </summary>
        private IDataTemplate CreateStoreRootTemplate()
        {
            // Matches only StoreRoot items; each time the template is applied it builds fresh
            // content, ignoring the item and name scope passed in.
            return new FuncDataTemplate<StoreRoot>((item, scope) => BuildStoreNodeHeader());
        }
    }
}

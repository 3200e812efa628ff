using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using elvezo.Models.NodeTree;

namespace elvezo.Views.NodeTree
{
    public partial class CommonTreeDataGridView : GlobalUserControl
    {
#pragma warning disable CA1822
        /// <summary>
        /// Loads the XAML paired with this class into this instance; named controls are available
        /// only after this runs.
        /// </summary>
        public void InitializeComponent() => AvaloniaXamlLoader.Load(this);
#pragma warning restore CA1822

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

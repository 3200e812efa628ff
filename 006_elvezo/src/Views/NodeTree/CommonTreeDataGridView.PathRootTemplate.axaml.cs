/*
 * Supplies the tree grid's data template for PathRoot items, which builds each item's visual by
 * calling BuildPathNodeHeader.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Svg.Skia;
using elvezo.Models.NodeTree;
using ReactiveUI;

namespace elvezo.Views.NodeTree {
    public partial class CommonTreeDataGridView : GlobalUserControl {
        private IDataTemplate CreatePathRootTemplate() {
            // FuncDataTemplate<PathRoot> matches only PathRoot items; the lambda ignores item and
            // scope, so each match gets a fresh header from BuildPathNodeHeader without reading
            // the item.
            return new FuncDataTemplate<PathRoot>((item, scope) => BuildPathNodeHeader());
        }
    }
}

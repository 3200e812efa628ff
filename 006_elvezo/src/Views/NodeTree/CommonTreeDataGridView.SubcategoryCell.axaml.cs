/*
 * Builds the tree-grid cell for a subcategory row in code: a two-column grid holding a fixed-size
 * SVG icon and a trimmed title, plus a context menu with one item that runs a filter-block
 * command. The title, tooltip, font size and command all come from bindings resolved against the
 * cell's DataContext, so the cell keeps no state of its own. A second method supplies the data
 * template for GroupRoot items.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Svg.Skia;
using Avalonia.VisualTree;
using FluentAvalonia.UI.Controls;
using elvezo.Models.NodeTree;
using elvezo.ViewModels.NodeTree;
using System;

namespace elvezo.Views.NodeTree
{
    public partial class CommonTreeDataGridView : GlobalUserControl
    {
        private static Control BuildSubcategoryCell(IServiceProvider serviceProvider, INameScope nameScope)
        {
            // The fully transparent brush (alpha 0x00) still counts as a background, so the whole
            // cell, not just the icon and text, receives pointer hits for right-click and
            // drag-drop.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                Name = "grdUCSCell",
                Focusable = false,
                Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            // When no name scope is supplied, registration is skipped and the grid stays unnamed
            // in any scope.
            nameScope?.Register("grdUCSCell", grid);
            DragDrop.SetAllowDrop(grid, true);

            var menu = new FAMenuFlyout
            {
                Placement = PlacementMode.Bottom,
                ShowMode = FlyoutShowMode.Standard
            };
            var createFilterItem = new MenuFlyoutItem
            {
                Text = "Create Subcategory Filter Block"
            };
            // If the DataContext lacks this command property, the item simply has no command.
            createFilterItem.Bind(MenuFlyoutItem.CommandProperty, new Binding("CreateSubcategoryFilterBlockCommand"));
            menu.Items.Add(createFilterItem);
            grid.ContextFlyout = menu;

            var icon = new Image
            {
                Width = 22,
                Height = 22,
                Opacity = 0.7
            };
            // The `as` cast leaves Source null, so no icon shows, if the extension yields
            // something other than an image.
            icon.Source = new SvgImageExtension("/Assets/NodeTree/BHCategoriesSub.svg").ProvideValue(serviceProvider) as IImage;
            grid.Children.Add(icon);

            var title = new TextBlock();
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.Margin = new Thickness(4, 0, 4, 0);
            title.Bind(ToolTip.TipProperty, new Binding("ToolTip"));
            title.Bind(TextBlock.FontSizeProperty, new Binding("FontSize"));
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            // Column 1 is the star column, so the title gets the width left after the icon and
            // shows an ellipsis once it overflows.
            Grid.SetColumn(title, 1);
            title.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(title);

            return grid;
        }

        private IDataTemplate BuildGroupRootTemplate(IServiceProvider serviceProvider)
        {
            // Group-root items get a separate row built by BuildGroupHeader instead of this subcategory
            // cell.
            return new FuncDataTemplate<GroupRoot>((item, nameScope) => BuildGroupHeader(item, nameScope));
        }
    }
}

/*
 * Builds, in code rather than markup, the visuals for a node tree grid: context-menu entries,
 * per-row data templates and the content of a category root row. Each menu factory returns a
 * control whose bindings carry no source, so they resolve against whatever object becomes that
 * control's DataContext. The root row groups a drop target, a context menu and an icon with a
 * bound title. The converter fields are created once per view instance.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Svg.Skia;
using FluentAvalonia.UI.Controls;
using elvezo.Converters;
using elvezo.Models.NodeTree;

namespace elvezo.Views.NodeTree
{
    partial class CommonTreeDataGridView
    {
        private readonly PeekItemTypeToImageSourceConverter peekItemTypeToImageSourceConverter = new PeekItemTypeToImageSourceConverter();
        private readonly BooleanToFloatConverter booleanToFloatConverter = new BooleanToFloatConverter();
        private readonly AddEditModeImageConverter addEditModeImageConverter = new AddEditModeImageConverter();
        private readonly GestureConverter gestureConverter = new GestureConverter();
        private readonly StringToImageSourceConverter stringToImageSourceConverter = new StringToImageSourceConverter();

        private RadioMenuFlyoutItem CreateRadioMenuFlyoutItem()
        {
            var item = new RadioMenuFlyoutItem();
            // TwoWay lets a click on the radio entry write the new checked state back into the
            // bound object; the shared GroupName makes checking one entry uncheck the others in
            // its group.
            item.Bind(RadioMenuFlyoutItem.IsCheckedProperty, new Binding("IsChecked") { Mode = BindingMode.TwoWay });
            item.Bind(MenuFlyoutItem.TextProperty, new Binding("Text"));
            item.Bind(RadioMenuFlyoutItem.GroupNameProperty, new Binding("GroupName"));
            item.Bind(InputElement.IsEnabledProperty, new Binding("IsEnabled"));
            return item;
        }

        private MenuFlyoutItem CreateMenuFlyoutItem()
        {
            var item = new MenuFlyoutItem();
            item.Bind(MenuFlyoutItem.TextProperty, new Binding("Text"));
            // A missing resource, or one that is not an IValueConverter, leaves Converter null,
            // and the binding then passes the Icon value through unconverted.
            item.Bind(MenuFlyoutItem.IconSourceProperty, new Binding("Icon")
            {
                Converter = this.FindResource("ImageSourceConverter") as IValueConverter
            });
            item.Bind(InputElement.IsEnabledProperty, new Binding("IsEnabled"));
            item.Bind(MenuFlyoutItem.CommandProperty, new Binding("Command"));
            return item;
        }

        private MenuFlyoutSeparator CreateMenuFlyoutSeparator()
        {
            return new MenuFlyoutSeparator();
        }

        private MenuFlyoutSubItem CreateMenuFlyoutSubItem()
        {
            var item = new MenuFlyoutSubItem();
            // Binding SubItems to ItemsSource lets a nested menu grow from a collection on the
            // bound object instead of from fixed children.
            item.Bind(MenuFlyoutSubItem.ItemsSourceProperty, new Binding("SubItems"));
            item.Bind(MenuFlyoutSubItem.TextProperty, new Binding("Text"));
            return item;
        }

        private FuncDataTemplate<UCSModel> CreateUcsModelTemplate()
        {
            // Each template ignores its data argument and builds a fresh control tree per item;
            // the presenter then sets that item as the control's DataContext, which feeds the
            // bindings.
            return new FuncDataTemplate<UCSModel>((_, scope) => CreateUcsModelContent(scope));
        }

        private FuncDataTemplate<UCSRoot> CreateUcsRootTemplate()
        {
            return new FuncDataTemplate<UCSRoot>((_, scope) => CreateUcsRootContent(scope));
        }

        private FuncDataTemplate<UCSItem> CreateUcsItemTemplate()
        {
            return new FuncDataTemplate<UCSItem>((_, scope) => CreateUcsItemContent(scope));
        }

        private static Control CreateUcsRootContent(INameScope scope)
        {
            // A non-null Background lets empty parts of the row take pointer hits, so drops and
            // the context flyout work anywhere across the stretched width.
            var grid = new Grid
            {
                Name = "grdUCSRoot",
                Focusable = false,
                Background = new ImmutableSolidColorBrush(16777215u),
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            DragDrop.SetAllowDrop(grid, true);
            // When no name scope is passed, the null-conditional skips registration, so the grid
            // cannot be found by name.
            scope?.Register("grdUCSRoot", grid);

            var flyout = new FAMenuFlyout
            {
                Placement = PlacementMode.Bottom,
                ShowMode = FlyoutShowMode.Standard
            };
            var createFilterBlockItem = new MenuFlyoutItem
            {
                Text = "Create Category Filter Block"
            };
            // The command is looked up on the data context the flyout takes from the grid,
            // normally the root item itself.
            createFilterBlockItem.Bind(MenuFlyoutItem.CommandProperty, new Binding("CreateCategoryFilterBlockCommand"));
            flyout.Items.Add(createFilterBlockItem);
            grid.ContextFlyout = flyout;

            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            grid.Children.Add(panel);

            var image = new Image
            {
                Width = 22,
                Height = 22,
                Source = new SvgImage { Source = SvgSource.Load("avares://elvezo/Assets/NodeTree/BHCategories.svg", null) }
            };
            panel.Children.Add(image);

            var title = new TextBlock
            {
                Margin = new Thickness(4, 0, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Title, ToolTip and FontSize are all read from the row's bound object, so changing
            // them there updates the header without rebuilding the template.
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.Bind(ToolTip.TipProperty, new Binding("ToolTip"));
            title.Bind(TextBlock.FontSizeProperty, new Binding("FontSize"));
            panel.Children.Add(title);

            return grid;
        }
    }
}

/*
 * Builds in code the visual for one file row of the tree grid: a three-row grid with thin
 * drop-indicator borders in the top and bottom rows and, in the middle row, the file title plus a
 * small remove button. Every changing part is bound by property name to the row's data context, so
 * the cell shows whatever item it is given. A menu flyout set as the root's context flyout offers
 * remove, show-source and mark-untransferred actions, with open and close handlers on this
 * control.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Svg.Skia;
using FluentAvalonia.UI.Controls;

namespace elvezo.Views.NodeTree;

public partial class CommonTreeDataGridView : GlobalUserControl
{
    private Grid BuildNodeCell()
    {
        // The "as" cast yields null if the resource is not a converter, in which case the opacity
        // bindings below run without conversion.
        var booleanToOpacity = this.FindResource("BooleanToOpacity") as IValueConverter;

        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            Focusable = true,
            Background = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // Each cell gets its own name scope, so the names "borderTop" and "borderBottom"
        // registered by CreateDropBorder are unique within one row and do not clash between rows.
        var nameScope = new NameScope();
        NameScope.SetNameScope(root, nameScope);

        // Context menu with the per-file actions
        var moreOptionMenu = new FAMenuFlyout
        {
            Placement = PlacementMode.Bottom,
            ShowMode = FlyoutShowMode.Standard
        };
        moreOptionMenu.Opened += MoreOptionMenu_Opened;
        moreOptionMenu.Closed += MoreOptionMenu_Closed;

        var removeItem = new MenuFlyoutItem { Text = "Remove File" };
        removeItem.Bind(MenuFlyoutItem.CommandProperty, new Binding("RemoveCommand"));
        moreOptionMenu.Items.Add(removeItem);

        var showSourceItem = new MenuFlyoutItem();
        showSourceItem.Bind(MenuFlyoutItem.TextProperty, new Binding("ShowSourceFileText"));
        showSourceItem.Bind(MenuFlyoutItem.CommandProperty, new Binding("ShowSourceFileCommand"));
        moreOptionMenu.Items.Add(showSourceItem);

        var markUnTransferredItem = new MenuFlyoutItem { Text = "Mark UnTransferred" };
        // The "!" prefix negates the bound value, so this item is disabled while IsShowHide is
        // true.
        markUnTransferredItem.Bind(InputElement.IsEnabledProperty, new Binding("!IsShowHide"));
        markUnTransferredItem.Bind(MenuFlyoutItem.CommandProperty, new Binding("MarkAsUnTransferedCommand"));
        moreOptionMenu.Items.Add(markUnTransferredItem);

        root.ContextFlyout = moreOptionMenu;

        // Drop indicator lines above and below the row
        root.Children.Add(CreateDropBorder("borderTop", 0, "IsVisibleTopBorder", "TopDropLineBrush", booleanToOpacity, nameScope));
        root.Children.Add(CreateDropBorder("borderBottom", 2, "IsVisibleBottomBorder", "BottomDropLineBrush", booleanToOpacity, nameScope));

        var contentGrid = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 16, 0)
        };
        Grid.SetRow(contentGrid, 1);
        root.Children.Add(contentGrid);

        var titleText = new TextBlock
        {
            Margin = new Thickness(4, 0, 4, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
        titleText.Bind(TextBlock.FontSizeProperty, new Binding("FontSize"));
        // The same converter as the drop borders, here without a parameter, dims the title
        // according to IsShowHide.
        titleText.Bind(Visual.OpacityProperty, new Binding("IsShowHide") { Converter = booleanToOpacity });
        Grid.SetColumn(titleText, 0);
        contentGrid.Children.Add(titleText);

        // Not focusable, so clicking the button leaves focus on the focusable root grid.
        var removeButton = new Button
        {
            Content = new Image { Source = new SvgImage { Source = SvgSource.Load("/Assets/BHDeleteXThin.svg", CollectionsAssetsBaseUri) } },
            Focusable = false,
            Padding = new Thickness(0),
            Height = 14,
            Width = 14,
            Opacity = 0.7,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0),
            Background = Brushes.Transparent,
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0)
        };
        removeButton.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
        // The button shows only while the item's IsMouseOver is true, keeping unhovered rows
        // uncluttered.
        removeButton.Bind(Visual.IsVisibleProperty, new Binding("IsMouseOver"));
        ToolTip.SetTip(removeButton, "Remove this file");
        removeButton.Classes.Add("img");
        Grid.SetColumn(removeButton, 1);
        contentGrid.Children.Add(removeButton);

        return root;
    }

    /// <summary>
    /// Creates a 4-pixel rounded indicator line in the given grid row, registers it under its name
    /// in the caller's scope, and binds its opacity through the converter to the given visibility
    /// property.
    /// </summary>
    private static Border CreateDropBorder(string name, int row, string visibleProperty, string brushProperty,
        IValueConverter? booleanToOpacity, INameScope nameScope)
    {
        var border = new Border
        {
            BorderThickness = new Thickness(1),
            Height = 4,
            CornerRadius = new CornerRadius(2),
            Margin = new Thickness(0, 0, 20, 0),
            Name = name,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        Grid.SetRow(border, row);
        nameScope.Register(name, border);
        // Lets the line accept drops, so it can serve as a drop target above or below the row.
        DragDrop.SetAllowDrop(border, true);
        border.Bind(Visual.OpacityProperty, new Binding(visibleProperty)
        {
            Converter = booleanToOpacity,
            ConverterParameter = "0.00001"
        });
        // Background and border use the same bound brush, so the line is drawn in one solid
        // colour.
        border.Bind(Border.BackgroundProperty, new Binding(brushProperty));
        border.Bind(Border.BorderBrushProperty, new Binding(brushProperty));
        return border;
    }
}

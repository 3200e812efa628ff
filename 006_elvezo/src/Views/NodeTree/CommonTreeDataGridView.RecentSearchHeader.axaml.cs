/*
 * Builds, in code rather than markup, the 32-pixel header row for the recent-search node of the
 * tree grid. BuildRecentSearchHeader creates one Grid and layers its parts in it: two pin buttons,
 * an expander arrow that starts hidden, a count ball, a centred icon-and-title panel and a
 * right-aligned options button with a menu flyout. No binding names a source, so each one resolves
 * against the header's DataContext. That context must expose Title, FontSize, IsPinned,
 * IsMouseOver, IsExpanded, BallOpacity, Children and PinNodeCommand. Colours come from dynamic
 * resources, so they follow resource and theme changes.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Svg.Skia;
using FluentAvalonia.UI.Controls;

namespace elvezo.Views.NodeTree;

public partial class CommonTreeDataGridView : GlobalUserControl
{
    /// <summary>
    /// Geometry parsed in CreateRecentSearchPinButton for the first pin button, whose icon shows
    /// only while IsPinned is false.
    /// </summary>
    private const string PinnedPathData = "m1119 0 0 218.834 1121.5042 0 177.2397 0 46.8138 0 0 673.827 0 416.57 0 32.417-1345.5577 0 0 230.153-224.0546 0 0-672.133-894.3935 0 0-225.764 894.3935 0 0-673.904zm1121.4996 444.598-1121.4996 0 0 448.063 1121.4996 0 0-448.063z";
    /// <summary>
    /// Geometry for the second pin button, which is visible while IsPinned is true.
    /// </summary>
    private const string UnpinPathData = "m0 1345.575 218.834 0 0-1121.5042 0-177.2397 0-46.8138 673.827 0 416.57 0 32.417 0 0 1345.5577 230.153 0 0 224.0546-672.133 0 0 894.3935-225.764 0 0-894.3935-673.904 0 0-224.0546zm444.598-1121.4996 0 1121.4996 448.063 0 0-1121.4996-448.063 0z";

    /// <summary>
    /// The serviceProvider is passed to every SvgImageExtension so that it can resolve the asset
    /// paths. The returned Grid is the header's root control.
    /// </summary>
    private Control BuildRecentSearchHeader(IServiceProvider serviceProvider)
    {
        // The grid has no row or column definitions, so every child shares one cell and is placed
        // only by its alignment and margin. Children added later draw above earlier ones.
        var grid = new Grid
        {
            Name = "grdRecentSearch",
            Height = 32,
            Focusable = false
        };
        grid.Bind(Panel.BackgroundProperty, new DynamicResourceExtension("SolidBackgroundFillColorBaseBrush"));

        // Both pin buttons sit at the same left spot. When IsPinned is false, the first one shows
        // its icon while IsMouseOver is true. When IsPinned is true, the second is visible and
        // lies over the first, whose icon is then hidden.
        grid.Children.Add(CreateRecentSearchPinButton("IsMouseOver", PinnedPathData, "!IsPinned"));
        grid.Children.Add(CreateRecentSearchPinButton("IsPinned", UnpinPathData, null));

        // At left margin 14 it falls between the pin buttons at 4 and the count ball at 20. The
        // explicit cast throws if the extension yields anything other than an IImage.
        var expanderImage = new Image
        {
            Source = (IImage)new SvgImageExtension("/Assets/NodeTree/BHExpanderClosed.svg").ProvideValue(serviceProvider),
            Width = 10,
            Height = 10,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(14, 0, 0, 0),
            Opacity = 0.6,
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = false
        };
        grid.Children.Add(expanderImage);

        grid.Children.Add(CreateRecentSearchCountBall());

        // The panel is centred across the whole row, so the items on the left never push it aside.
        var titlePanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        var recentSearchImage = new Image
        {
            Width = 24,
            Height = 24,
            Opacity = 0.6,
            Source = (IImage)new SvgImageExtension("/Assets/NodeTree/BHRecentSearch.svg").ProvideValue(serviceProvider)
        };
        titlePanel.Children.Add(recentSearchImage);
        var titleText = new TextBlock
        {
            Margin = new Thickness(10, 0, 0, 0),
            Opacity = 0.6,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The title text and its size both follow the data context, so changing Title or FontSize
        // there updates the header.
        titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
        titleText.Bind(TextBlock.FontSizeProperty, new Binding("FontSize"));
        titlePanel.Children.Add(titleText);
        grid.Children.Add(titlePanel);

        // Added last, so the options button draws above every other child at the right edge.
        grid.Children.Add(CreateRecentSearchOptionsButton(serviceProvider));

        return grid;
    }

    /// <summary>
    /// visibleBinding is the data-context path for the button's visibility. When pathVisibleBinding
    /// is not null it also gates the icon, so the button can be visible yet blank. Every button
    /// built here runs PinNodeCommand and has the same tooltip.
    /// </summary>
    private static Button CreateRecentSearchPinButton(string visibleBinding, string pathData, string pathVisibleBinding)
    {
        var button = new Button
        {
            Focusable = false,
            Height = 14,
            Width = 14,
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = 0.9,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(4, 0, 0, 0),
            Background = Brushes.Transparent,
            Padding = new Thickness(0),
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0)
        };
        button.Classes.Add("img");
        button.Bind(Visual.IsVisibleProperty, new Binding(visibleBinding));
        button.Bind(Button.CommandProperty, new Binding("PinNodeCommand"));
        ToolTip.SetTip(button, "Pin 'Import'");

        var path = new Path
        {
            Data = Geometry.Parse(pathData),
            StrokeJoin = PenLineJoin.Round,
            StrokeThickness = 2,
            VerticalAlignment = VerticalAlignment.Center
        };
        path.Bind(Shape.FillProperty, new DynamicResourceExtension("SystemAccentColor"));
        // With null, the icon is visible whenever its button is.
        if (pathVisibleBinding != null)
        {
            path.Bind(Visual.IsVisibleProperty, new Binding(pathVisibleBinding));
        }

        var pathGrid = new Grid();
        pathGrid.Children.Add(path);

        // The Viewbox scales the geometry to 14 by 14, whatever its coordinate range.
        button.Content = new Viewbox
        {
            Width = 14,
            Height = 14,
            Child = pathGrid
        };
        return button;
    }

    /// <summary>
    /// Shows the child count inside a circle, but only while the node is collapsed.
    /// </summary>
    private static Viewbox CreateRecentSearchCountBall()
    {
        var ballBox = new Viewbox
        {
            Width = 20,
            Height = 20,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(20, 0, 0, 0)
        };
        ballBox.Bind(Visual.OpacityProperty, new Binding("BallOpacity"));
        // The "!" negates the bound value, so the ball shows only while IsExpanded is false.
        ballBox.Bind(Visual.IsVisibleProperty, new Binding("!IsExpanded"));

        var ballGrid = new Grid { Margin = new Thickness(2) };

        // Two 180-degree arcs of radius 12 run from (0,12) to (24,12) and back, making a full
        // circle 24 wide. With the 2-pixel margin, the Viewbox scales it down to 20.
        var circle = new Path
        {
            Data = Geometry.Parse("M0,12a12,12 0 1,1 24,0a12,12 0 1,1 -24,0"),
            StrokeJoin = PenLineJoin.Round,
            StrokeThickness = 2,
            VerticalAlignment = VerticalAlignment.Center
        };
        circle.Bind(Shape.StrokeProperty, new DynamicResourceExtension("SystemAccentColor"));
        ballGrid.Children.Add(circle);

        var countText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        countText.Bind(TextBlock.TextProperty, new Binding("Children.Count"));
        // The count text and the dashes are bound to Children.Count and to its negation, so they
        // take turns. A count of 3 shows "3", while a count of 0 hides the number and shows "--".
        countText.Bind(Visual.IsVisibleProperty, new Binding("Children.Count"));
        countText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SystemAccentColor"));
        countText.Bind(TextBlock.FontSizeProperty, new Binding("FontSize"));
        ballGrid.Children.Add(countText);

        var emptyText = new TextBlock
        {
            Text = "--",
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        emptyText.Bind(Visual.IsVisibleProperty, new Binding("!Children.Count"));
        emptyText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SystemAccentColor"));
        emptyText.Bind(TextBlock.FontSizeProperty, new Binding("FontSize"));
        ballGrid.Children.Add(emptyText);

        ballBox.Child = ballGrid;
        return ballBox;
    }

    private Button CreateRecentSearchOptionsButton(IServiceProvider serviceProvider)
    {
        var optionsButton = new Button
        {
            Content = new Image { Source = new SvgImageExtension("/Assets/BHMoreSimple.svg").ProvideValue(serviceProvider) as IImage },
            Focusable = false,
            Height = 20,
            Width = 20,
            Opacity = 0.7,
            VerticalAlignment = VerticalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 0, 10, 0),
            Background = Brushes.Transparent,
            Padding = new Thickness(4),
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0)
        };
        // IsMouseOver is read from the data context, not from the button's own pointer state.
        optionsButton.Bind(Visual.IsVisibleProperty, new Binding("IsMouseOver"));
        optionsButton.Classes.Add("img");
        ToolTip.SetTip(optionsButton, "'Recent Search' Options");

        // Each call makes a new flyout, so the Opened and Closed handlers are attached once for
        // every header built.
        var optionsFlyout = new FAMenuFlyout
        {
            Placement = PlacementMode.Bottom,
            ShowMode = FlyoutShowMode.Standard
        };
        optionsFlyout.Opened += MoreOptionMenu_Opened;
        optionsFlyout.Closed += MoreOptionMenu_Closed;

        var pinItem = new MenuFlyoutItem { Text = "Pin 'Recents' Node" };
        // The pin and unpin items are bound to IsPinned and its negation, so only one shows at a
        // time. Both run the same PinNodeCommand.
        pinItem.Bind(Visual.IsVisibleProperty, new Binding("!IsPinned"));
        pinItem.Bind(MenuFlyoutItem.CommandProperty, new Binding("PinNodeCommand"));
        optionsFlyout.Items.Add(pinItem);

        var unpinItem = new MenuFlyoutItem { Text = "Unpin 'Recents' Node" };
        unpinItem.Bind(Visual.IsVisibleProperty, new Binding("IsPinned"));
        unpinItem.Bind(MenuFlyoutItem.CommandProperty, new Binding("PinNodeCommand"));
        optionsFlyout.Items.Add(unpinItem);
        // This runs only after both items are already in Items, and it receives the button as well
        // as the flyout.
        BindOptionMenuItems(optionsFlyout, optionsButton);

        // Assigning Flyout makes a click on the button open the menu below it.
        optionsButton.Flyout = optionsFlyout;
        return optionsButton;
    }
}

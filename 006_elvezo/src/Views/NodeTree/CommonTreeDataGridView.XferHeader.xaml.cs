/*
 * Builds in code the 32-pixel header row for the 'Xfers' node of the tree data grid.
 * BuildXferNodeHeader puts pin buttons, a hidden expander image, a child-count ball, a centered
 * icon-and-title panel and an options button into one Grid, so they overlap and each is placed
 * only by its own alignment and margin. The parts that change are bound by path to the DataContext
 * the grid inherits (IsMouseOver, IsPinned, IsExpanded, Children, Title, FontSize, BallOpacity,
 * PinNodeCommand). Colors come from dynamic theme resources, and the SVG assets are resolved
 * through the service provider the caller passes in.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Svg.Skia;
using Avalonia.Threading;
using FluentAvalonia.UI.Controls;
using Newtonsoft.Json;
using ReactiveUI;
using elvezo.ViewModels.NodeTree;
using ShapePath = Avalonia.Controls.Shapes.Path;

namespace elvezo.Views.NodeTree;

public partial class CommonTreeDataGridView : GlobalUserControl
{
    /// <summary>
    /// Zero alpha rather than a null brush, so the buttons draw no fill or border but their whole
    /// area still takes pointer input.
    /// </summary>
    private static readonly IBrush XferTransparentBrush = new ImmutableSolidColorBrush(0x00FFFFFFu);

    /// <summary>
    /// Path markup parsed by Geometry.Parse in CreateXferPinButton, drawn on the hover button while
    /// the node is not pinned.
    /// </summary>
    private const string XferPinIconData = "m1119 0 0 218.834 1121.5042 0 177.2397 0 46.8138 0 0 673.827 0 416.57 0 32.417-1345.5577 0 0 230.153-224.0546 0 0-672.133-894.3935 0 0-225.764 894.3935 0 0-673.904zm1121.4996 444.598-1121.4996 0 0 448.063 1121.4996 0 0-448.063z";
    /// <summary>
    /// Path markup for the button shown while the node is pinned.
    /// </summary>
    private const string XferPinnedIconData = "m0 1345.575 218.834 0 0-1121.5042 0-177.2397 0-46.8138 673.827 0 416.57 0 32.417 0 0 1345.5577 230.153 0 0 224.0546-672.133 0 0 894.3935-225.764 0 0-894.3935-673.904 0 0-224.0546zm444.598-1121.4996 0 1121.4996 448.063 0 0-1121.4996-448.063 0z";
    /// <summary>
    /// Two half-circle arcs of radius 12 that start at (0,12) and close into a full circle 24 units
    /// across.
    /// </summary>
    private const string BallIconData = "M0,12a12,12 0 1,1 24,0a12,12 0 1,1 -24,0";

    private Control BuildXferNodeHeader(IServiceProvider serviceProvider)
    {
        var grid = new Grid
        {
            Height = 32,
            Name = "grdXfer",
            Focusable = false
        };
        // Making the grid the root of its own name scope lets "grdXfer" be looked up from inside
        // this header, apart from names in the rest of the view.
        var nameScope = new NameScope();
        nameScope.Register("grdXfer", grid);
        NameScope.SetNameScope(grid, nameScope);
        // A dynamic resource, unlike a fixed brush, is looked up again when the theme changes.
        grid.Bind(Panel.BackgroundProperty, new DynamicResourceExtension("SolidBackgroundFillColorBaseBrush"));

        // The two pin buttons share one spot at the left. When hovered and pinned, the first is
        // visible but its icon is hidden. The second is added later, so it draws on top and takes
        // the click. Both run PinNodeCommand.
        grid.Children.Add(CreateXferPinButton("IsMouseOver", "Pin 'Xfers'", XferPinIconData, "!IsPinned"));
        grid.Children.Add(CreateXferPinButton("IsPinned", "Unpin 'Xfers'", XferPinnedIconData, null));

        grid.Children.Add(new Image
        {
            Source = LoadXferSvg(serviceProvider, "/Assets/NodeTree/BHExpanderClosed.svg") as IImage,
            Width = 10,
            Height = 10,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(14, 0, 0, 0),
            Opacity = 0.6,
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = false
        });

        grid.Children.Add(CreateBall());

        var titlePanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        titlePanel.Children.Add(new Image
        {
            Width = 24,
            Height = 24,
            Opacity = 0.7,
            Source = LoadXferSvg(serviceProvider, "/Assets/NodeTree/BHXfersColored.svg") as IImage
        });
        var title = new TextBlock
        {
            Margin = new Thickness(10, 0, 0, 0),
            Opacity = 0.6,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Title and FontSize come from the DataContext, so the header text follows the node's own
        // values.
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Bind(TextBlock.FontSizeProperty, new Binding("FontSize"));
        titlePanel.Children.Add(title);
        grid.Children.Add(titlePanel);

        grid.Children.Add(CreateXferOptionsButton(serviceProvider));

        return grid;
    }

    /// <summary>
    /// visibilityPath decides when the button shows. iconVisibilityPath, when not null, also hides
    /// just the icon. With null the icon is always drawn.
    /// </summary>
    private static Button CreateXferPinButton(string visibilityPath, string toolTip, string iconData, string iconVisibilityPath)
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
            Background = XferTransparentBrush,
            Padding = new Thickness(0),
            BorderBrush = XferTransparentBrush,
            BorderThickness = new Thickness(0)
        };
        button.Classes.Add("img");
        button.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        button.Bind(Button.CommandProperty, new Binding("PinNodeCommand"));
        ToolTip.SetTip(button, toolTip);

        var icon = new ShapePath
        {
            Data = Geometry.Parse(iconData),
            StrokeJoin = PenLineJoin.Round,
            StrokeThickness = 2,
            VerticalAlignment = VerticalAlignment.Center
        };
        icon.Bind(ShapePath.FillProperty, new DynamicResourceExtension("SystemAccentColor"));
        if (iconVisibilityPath != null)
        {
            icon.Bind(Visual.IsVisibleProperty, new Binding(iconVisibilityPath));
        }

        var iconGrid = new Grid();
        iconGrid.Children.Add(icon);
        // The Viewbox scales the path, whose coordinates run into the thousands, down to the 14 by
        // 14 button.
        button.Content = new Viewbox
        {
            Width = 14,
            Height = 14,
            Child = iconGrid
        };
        return button;
    }

    /// <summary>
    /// Makes the count badge that appears only while the node is collapsed. It shows the child
    /// count, or "--" when there are no children.
    /// </summary>
    private static Viewbox CreateBall()
    {
        var ball = new Viewbox
        {
            Width = 20,
            Height = 20,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(20, 0, 0, 0)
        };
        ball.Bind(Visual.OpacityProperty, new Binding("BallOpacity"));
        ball.Bind(Visual.IsVisibleProperty, new Binding("!IsExpanded"));

        var ballGrid = new Grid { Margin = new Thickness(2) };

        var circle = new ShapePath
        {
            Data = Geometry.Parse(BallIconData),
            StrokeJoin = PenLineJoin.Round,
            StrokeThickness = 2,
            VerticalAlignment = VerticalAlignment.Center
        };
        circle.Bind(ShapePath.StrokeProperty, new DynamicResourceExtension("SystemAccentColor"));
        ballGrid.Children.Add(circle);

        var count = CreateXferBallText();
        // The count drives both the text and the visibility. With 3 children the badge reads "3".
        // With 0, the count converts to false and hides, while the negated path below turns true
        // and shows "--".
        count.Bind(TextBlock.TextProperty, new Binding("Children.Count"));
        count.Bind(Visual.IsVisibleProperty, new Binding("Children.Count"));
        ballGrid.Children.Add(count);

        var empty = CreateXferBallText();
        empty.Text = "--";
        empty.Bind(Visual.IsVisibleProperty, new Binding("!Children.Count"));
        ballGrid.Children.Add(empty);

        ball.Child = ballGrid;
        return ball;
    }

    /// <summary>
    /// Shared look for both badge texts, so "--" and the number keep the same weight, accent color
    /// and bound font size.
    /// </summary>
    private static TextBlock CreateXferBallText()
    {
        var text = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        text.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SystemAccentColor"));
        text.Bind(TextBlock.FontSizeProperty, new Binding("FontSize"));
        return text;
    }

    /// <summary>
    /// Right-aligned button that shows only on hover and opens a menu with the pin and unpin
    /// entries plus the items BindOptionMenuItems adds.
    /// </summary>
    private Button CreateXferOptionsButton(IServiceProvider serviceProvider)
    {
        var button = new Button
        {
            Content = new Image { Source = LoadXferSvg(serviceProvider, "/Assets/BHMoreSimple.svg") as IImage },
            Focusable = false,
            Height = 20,
            Width = 20,
            Opacity = 0.7,
            VerticalAlignment = VerticalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 0, 10, 0),
            Background = XferTransparentBrush,
            Padding = new Thickness(4),
            BorderBrush = XferTransparentBrush,
            BorderThickness = new Thickness(0)
        };
        button.Bind(Visual.IsVisibleProperty, new Binding("IsMouseOver"));
        button.Classes.Add("img");
        ToolTip.SetTip(button, "'Xfer' Options");

        var flyout = new FAMenuFlyout
        {
            Placement = PlacementMode.Bottom,
            ShowMode = FlyoutShowMode.Standard
        };
        // The flyout's open and close events are routed to the view's MoreOptionMenu handlers.
        flyout.Opened += MoreOptionMenu_Opened;
        flyout.Closed += MoreOptionMenu_Closed;
        // Both entries stay mutually exclusive through the IsPinned binding.
        flyout.Items.Add(CreateXferPinMenuItem("Pin 'Xfers' Node", "!IsPinned"));
        flyout.Items.Add(CreateXferPinMenuItem("Unpin 'Xfers' Node", "IsPinned"));
        BindOptionMenuItems(flyout, button);

        // Assigned as the button's Flyout, the menu opens on click with no click handler needed.
        button.Flyout = flyout;
        return button;
    }

    /// <summary>
    /// Menu entries run the same PinNodeCommand as the pin buttons, so the menu and the buttons act
    /// on one state.
    /// </summary>
    private static MenuFlyoutItem CreateXferPinMenuItem(string text, string visibilityPath)
    {
        var item = new MenuFlyoutItem { Text = text };
        item.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        item.Bind(MenuFlyoutItem.CommandProperty, new Binding("PinNodeCommand"));
        return item;
    }

    /// <summary>
    /// ProvideValue resolves the asset path through the given service provider and returns object.
    /// Callers cast with "as IImage", so a result that is not an image leaves Source null instead
    /// of throwing.
    /// </summary>
    private static object LoadXferSvg(IServiceProvider serviceProvider, string path)
    {
        return new SvgImageExtension(path).ProvideValue(serviceProvider);
    }
}

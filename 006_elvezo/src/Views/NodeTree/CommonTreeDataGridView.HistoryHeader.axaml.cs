/*
 * Builds, in code, the 32-pixel header row for a history node of the tree data grid: one Grid
 * whose children all share its single cell and are placed only by alignment and margin, with later
 * children drawn above earlier ones. BuildHistoryNodeHeader is the entry point; it calls the
 * static helpers for the pin buttons, the child-count ball and the title, then the instance method
 * that builds the options button and its flyout. None of the Bindings created here names a source,
 * so each resolves against the DataContext the header inherits, through paths such as IsMouseOver,
 * IsPinned, Children.Count, Title, FontSize and PinNodeCommand. The caller's IServiceProvider is
 * handed down to every SVG image extension.
 */
using Dock.Model.Mvvm.Controls;
using System;
using Dock.Model.Core;
using FluentAvalonia.UI.Controls;
using MonoMac.AppKit;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Microsoft.Extensions.DependencyInjection;
using Avalonia.Controls.Shapes;
using System.Text.Json;
using ReactiveUI;
using Avalonia.Layout;
using System.IO;
using Avalonia.Controls.Documents;
using Avalonia.Platform;
using Avalonia.Rendering;
using Avalonia.VisualTree;
using System.Diagnostics.CodeAnalysis;
using TagLib.Jpeg;
using Avalonia.Input.Raw;
using Avalonia.Styling;
using Avalonia.Controls.Selection;
using MonoMac.Foundation;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Svg.Skia;

using Orientation = Avalonia.Layout.Orientation;
namespace elvezo.Views.NodeTree;

public partial class CommonTreeDataGridView : GlobalUserControl {

    private Control BuildHistoryNodeHeader(IServiceProvider serviceProvider)
    {
        var grdHistory = new Grid
        {
            Name = "grdHistory",
            Height = 32,
            Focusable = false
        };
        // Bound as a dynamic resource rather than set as a fixed brush, so the background follows
        // later changes to that resource, such as a theme switch.
        grdHistory.Bind(Panel.BackgroundProperty, new DynamicResourceExtension("SolidBackgroundFillColorBaseBrush"));

        // Both pin buttons sit at the same left margin of 4. This one shows only while the pointer
        // is over the row, and its icon hides once the node is pinned. The next one shows whenever
        // the node is pinned. If the node is pinned and hovered, both buttons are visible, and the
        // later-added one lies on top.
        grdHistory.Children.Add(CreateHistoryPinButton(
            "IsMouseOver",
            "m1119 0 0 218.834 1121.5042 0 177.2397 0 46.8138 0 0 673.827 0 416.57 0 32.417-1345.5577 0 0 230.153-224.0546 0 0-672.133-894.3935 0 0-225.764 894.3935 0 0-673.904zm1121.4996 444.598-1121.4996 0 0 448.063 1121.4996 0 0-448.063z",
            "!IsPinned"));
        grdHistory.Children.Add(CreateHistoryPinButton(
            "IsPinned",
            "m0 1345.575 218.834 0 0-1121.5042 0-177.2397 0-46.8138 673.827 0 416.57 0 32.417 0 0 1345.5577 230.153 0 0 224.0546-672.133 0 0 894.3935-225.764 0 0-894.3935-673.904 0 0-224.0546zm444.598-1121.4996 0 1121.4996 448.063 0 0-1121.4996-448.063 0z",
            null));

        // Created hidden, and nothing in this method makes it visible. The cast gives null if the
        // extension returns something other than an IImage, and the image then draws nothing.
        grdHistory.Children.Add(new Image
        {
            Source = new SvgImageExtension("/Assets/NodeTree/BHExpanderClosed.svg").ProvideValue(serviceProvider) as IImage,
            Width = 10,
            Height = 10,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(14, 0, 0, 0),
            Opacity = 0.6,
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = false
        });

        // Order of Add sets the stacking, so the options button, added last, lies above the title
        // panel, which is centred across the full width of the row.
        grdHistory.Children.Add(CreateHistoryChildCountBall());
        grdHistory.Children.Add(CreateHistoryTitlePanel(serviceProvider));
        grdHistory.Children.Add(CreateMoreOptionButton(serviceProvider));

        return grdHistory;
    }

    /// <summary>
    /// Builds a 14-by-14 transparent, borderless button that draws the given path geometry in the
    /// accent colour. The button's visibility follows visibilityPath, and the icon's own visibility
    /// follows iconVisibilityPath when that is not null.
    /// </summary>
    private static Button CreateHistoryPinButton(string visibilityPath, string iconData, string? iconVisibilityPath)
    {
        var icon = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse(iconData),
            StrokeJoin = PenLineJoin.Round,
            StrokeThickness = 2,
            VerticalAlignment = VerticalAlignment.Center
        };
        icon.Bind(Shape.FillProperty, new DynamicResourceExtension("SystemAccentColor"));
        // With a null path the icon has no binding of its own, so it is visible whenever the
        // button is.
        if (iconVisibilityPath != null)
            icon.Bind(Visual.IsVisibleProperty, new Binding(iconVisibilityPath));

        var iconGrid = new Grid();
        iconGrid.Children.Add(icon);

        // The Viewbox scales the parsed geometry to fit 14 by 14, whatever the coordinate range of
        // the path data.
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
            BorderThickness = new Thickness(0),
            Content = new Viewbox
            {
                Width = 14,
                Height = 14,
                Child = iconGrid
            }
        };
        button.Classes.Add("img");
        button.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        // Both pin buttons and both flyout items use this same command; only their visibility
        // bindings differ.
        button.Bind(Button.CommandProperty, new Binding("PinNodeCommand"));
        ToolTip.SetTip(button, "Pin 'Import'");
        return button;
    }

    /// <summary>
    /// Builds the ball shown for a collapsed node: an accent-coloured ring with the child count
    /// drawn over it, or "--" when there are no children.
    /// </summary>
    private static Viewbox CreateHistoryChildCountBall()
    {
        // Two half-circle arcs of radius 12 from x=0 to x=24 and back, which close a full circle
        // inside a 24-unit box.
        var circle = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse("M0,12a12,12 0 1,1 24,0a12,12 0 1,1 -24,0"),
            StrokeJoin = PenLineJoin.Round,
            StrokeThickness = 2,
            VerticalAlignment = VerticalAlignment.Center
        };
        circle.Bind(Shape.StrokeProperty, new DynamicResourceExtension("SystemAccentColor"));

        var count = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        count.Bind(TextBlock.TextProperty, new Binding("Children.Count"));
        // The count is visible only when Children.Count is nonzero. The placeholder below is bound
        // to the negation, so exactly one of the two texts shows: with 3 children it reads "3",
        // and with 0 it reads "--".
        count.Bind(Visual.IsVisibleProperty, new Binding("Children.Count"));
        count.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SystemAccentColor"));
        // The font size scales with the Viewbox. When the text fits inside the ring, the grid
        // measures about 24 units plus a margin of 2 on each side, so the Viewbox shrinks it, and
        // the text, to roughly 20/28 of that size.
        count.Bind(TextBlock.FontSizeProperty, new Binding("FontSize"));

        var noCount = new TextBlock
        {
            Text = "--",
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        noCount.Bind(Visual.IsVisibleProperty, new Binding("!Children.Count"));
        noCount.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SystemAccentColor"));
        noCount.Bind(TextBlock.FontSizeProperty, new Binding("FontSize"));

        var ballGrid = new Grid { Margin = new Thickness(2) };
        ballGrid.Children.Add(circle);
        ballGrid.Children.Add(count);
        ballGrid.Children.Add(noCount);

        var ball = new Viewbox
        {
            Width = 20,
            Height = 20,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(20, 0, 0, 0),
            Child = ballGrid
        };
        ball.Bind(Visual.OpacityProperty, new Binding("BallOpacity"));
        // The ball shows only while the node is collapsed. Its opacity comes from the DataContext
        // rather than a fixed value.
        ball.Bind(Visual.IsVisibleProperty, new Binding("!IsExpanded"));
        return ball;
    }

    /// <summary>
    /// Builds the centred history icon and the bound title, which together form one horizontal
    /// group.
    /// </summary>
    private static StackPanel CreateHistoryTitlePanel(IServiceProvider serviceProvider)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        panel.Children.Add(new Image
        {
            Width = 24,
            Height = 24,
            Opacity = 0.7,
            Source = new SvgImageExtension("/Assets/NodeTree/BHHistory.svg").ProvideValue(serviceProvider) as IImage
        });

        var title = new TextBlock
        {
            Margin = new Thickness(10, 0, 0, 0),
            Opacity = 0.6,
            VerticalAlignment = VerticalAlignment.Center
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Bind(TextBlock.FontSizeProperty, new Binding("FontSize"));
        panel.Children.Add(title);

        return panel;
    }

    /// <summary>
    /// An instance method, unlike the other helpers, because the flyout handlers and
    /// BindOptionMenuItems belong to this view.
    /// </summary>
    private Button CreateMoreOptionButton(IServiceProvider serviceProvider)
    {
        var button = new Button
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
        // Like the first pin button, the options button appears only while the pointer is over the
        // row.
        button.Bind(Visual.IsVisibleProperty, new Binding("IsMouseOver"));
        button.Classes.Add("img");
        ToolTip.SetTip(button, "'Play History' Options");

        var flyout = new FAMenuFlyout
        {
            Placement = PlacementMode.Bottom,
            ShowMode = FlyoutShowMode.Standard
        };
        // The handlers are attached before any items are added, and the flyout is only assigned to
        // the button at the end.
        flyout.Opened += MoreOptionMenu_Opened;
        flyout.Closed += MoreOptionMenu_Closed;

        var pinItem = new MenuFlyoutItem { Text = "Pin 'History' Node" };
        // Pin and unpin have opposite visibility bindings on IsPinned, so the menu shows one label
        // at a time while both invoke the same command.
        pinItem.Bind(Visual.IsVisibleProperty, new Binding("!IsPinned"));
        pinItem.Bind(MenuFlyoutItem.CommandProperty, new Binding("PinNodeCommand"));
        flyout.Items.Add(pinItem);

        var unpinItem = new MenuFlyoutItem { Text = "Unpin 'History' Node" };
        unpinItem.Bind(Visual.IsVisibleProperty, new Binding("IsPinned"));
        unpinItem.Bind(MenuFlyoutItem.CommandProperty, new Binding("PinNodeCommand"));
        flyout.Items.Add(unpinItem);
        // BindOptionMenuItems receives the flyout with its two pin items already in place,
        // together with the button that will own it.
        BindOptionMenuItems(flyout, button);

        button.Flyout = flyout;
        return button;
    }
}

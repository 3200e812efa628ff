/*
 * Builds, in code rather than XAML, the header row shown for a "Wwise" node in the tree grid and
 * returns its root Grid. Every Binding has no explicit source, so each one resolves against the
 * data context the header ends up with, the node's view model. The view model must expose
 * IsPinned, IsMouseOver, PinNodeCommand, Children.Count, Title, FontSize, BallOpacity and
 * IsExpanded. The header holds pin buttons, a child-count badge, a centred icon and title, and an
 * options button. Its menu flyout is wired to the class's MoreOptionMenu_Opened and
 * MoreOptionMenu_Closed handlers and is passed to BindOptionMenuItems together with that button.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Models.TreeDataGrid;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Svg.Skia;
using Avalonia.Threading;

using elvezo.Helper;
using elvezo.Theme;

using FluentAvalonia.UI.Controls;

using Newtonsoft.Json;

using System;
using Path = System.IO.Path;

namespace elvezo.Views.NodeTree;

public partial class CommonTreeDataGridView : GlobalUserControl
{
    /// <summary>
    /// Relative asset paths such as "/Assets/NodeTree/BHWwise.svg" resolve against this base, so
    /// the SVGs must be packaged as Avalonia resources of the elvezo assembly.
    /// </summary>
    private static readonly Uri WwiseSvgBaseUri = new Uri("avares://elvezo/");

    /// <summary>
    /// Creates a new SvgImage on every call, so each header built gets its own image instances
    /// rather than sharing one. The path is resolved against WwiseSvgBaseUri.
    /// </summary>
    private static Avalonia.Svg.Skia.SvgImage LoadWwiseSvg(string path)
    {
        return new Avalonia.Svg.Skia.SvgImage { Source = Avalonia.Svg.Skia.SvgSource.Load(path, WwiseSvgBaseUri) };
    }

    private Control BuildWwiseNodeHeader(object? data, INameScope nameScope)
    {
        // The grid has no row or column definitions, so every child shares one cell and is placed
        // only by its alignment and margin. Children added later are drawn above earlier ones.
        var grdWwise = new Grid
        {
            Height = 32,
            Name = "grdWwise",
            Focusable = false
        };
        // Registering makes the grid findable by the name "grdWwise" within this header's scope.
        // Avalonia's NameScope throws if the name is already taken by another element, so each
        // call needs a fresh scope.
        nameScope.Register("grdWwise", grdWwise);
        // DynamicResourceExtension keeps the brush tied to the resource key, so a theme switch
        // recolours headers that are already built.
        grdWwise.Bind(Panel.BackgroundProperty, new DynamicResourceExtension("SolidBackgroundFillColorBaseBrush"));

        // Pin button, shown while hovering an unpinned node
        var unpinnedIcon = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse("m1119 0 0 218.834 1121.5042 0 177.2397 0 46.8138 0 0 673.827 0 416.57 0 32.417-1345.5577 0 0 230.153-224.0546 0 0-672.133-894.3935 0 0-225.764 894.3935 0 0-673.904zm1121.4996 444.598-1121.4996 0 0 448.063 1121.4996 0 0-448.063z"),
            StrokeJoin = PenLineJoin.Round,
            StrokeThickness = 2,
            VerticalAlignment = VerticalAlignment.Center
        };
        unpinnedIcon.Bind(Shape.FillProperty, new DynamicResourceExtension("SystemAccentColor"));
        // The "!" prefix negates the bound value, so this icon is drawn only while the node is
        // unpinned.
        unpinnedIcon.Bind(Visual.IsVisibleProperty, new Binding("!IsPinned"));

        var btnPin = new Button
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
                Child = new Grid { Children = { unpinnedIcon } }
            }
        };
        btnPin.Classes.Add("img");
        // The pin button appears only while the view model reports the pointer over the node.
        // Because its icon also needs IsPinned to be false, the button is visible but empty when a
        // pinned node is hovered.
        btnPin.Bind(Visual.IsVisibleProperty, new Binding("IsMouseOver"));
        btnPin.Bind(Button.CommandProperty, new Binding("PinNodeCommand"));
        ToolTip.SetTip(btnPin, "Pin 'Import'");
        grdWwise.Children.Add(btnPin);

        // Pinned indicator
        var pinnedIcon = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse("m0 1345.575 218.834 0 0-1121.5042 0-177.2397 0-46.8138 673.827 0 416.57 0 32.417 0 0 1345.5577 230.153 0 0 224.0546-672.133 0 0 894.3935-225.764 0 0-894.3935-673.904 0 0-224.0546zm444.598-1121.4996 0 1121.4996 448.063 0 0-1121.4996-448.063 0z"),
            StrokeJoin = PenLineJoin.Round,
            StrokeThickness = 2,
            VerticalAlignment = VerticalAlignment.Center
        };
        pinnedIcon.Bind(Shape.FillProperty, new DynamicResourceExtension("SystemAccentColor"));

        // Uses the same size and left margin as btnPin, so the pinned indicator takes the same
        // spot. Its visibility depends only on IsPinned, not on hover.
        var btnPinned = new Button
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
                Child = new Grid { Children = { pinnedIcon } }
            }
        };
        btnPinned.Classes.Add("img");
        btnPinned.Bind(Visual.IsVisibleProperty, new Binding("IsPinned"));
        // Both pin buttons bind the same PinNodeCommand. Which one is shown is decided by IsPinned
        // alone.
        btnPinned.Bind(Button.CommandProperty, new Binding("PinNodeCommand"));
        ToolTip.SetTip(btnPinned, "Pin 'Import'");
        grdWwise.Children.Add(btnPinned);

        // IsVisible is set to false and no binding changes it here, so this method never shows the
        // expander image.
        var imgExpander = new Image
        {
            Source = LoadWwiseSvg("/Assets/NodeTree/BHExpanderClosed.svg"),
            Width = 10,
            Height = 10,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(14, 0, 0, 0),
            Opacity = 0.6,
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = false
        };
        grdWwise.Children.Add(imgExpander);

        // Child count badge
        var ball = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse("M0,12a12,12 0 1,1 24,0a12,12 0 1,1 -24,0"),
            StrokeJoin = PenLineJoin.Round,
            StrokeThickness = 2,
            VerticalAlignment = VerticalAlignment.Center
        };
        ball.Bind(Shape.StrokeProperty, new DynamicResourceExtension("SystemAccentColor"));

        var txtCount = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        txtCount.Bind(TextBlock.TextProperty, new Binding("Children.Count"));
        // An int bound to a bool is converted, so a count of 0 hides the number and any non-zero
        // count, for example 3, shows "3".
        txtCount.Bind(Visual.IsVisibleProperty, new Binding("Children.Count"));
        txtCount.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SystemAccentColor"));
        // FontSize comes from the view model's FontSize property through the data context, not
        // from the font size inherited through the visual tree.
        txtCount.Bind(TextBlock.FontSizeProperty, new Binding("FontSize"));

        var txtNoChildren = new TextBlock
        {
            Text = "--",
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // This is the complement of the binding above: a count of 0 negates to true and shows "--"
        // in place of the number.
        txtNoChildren.Bind(Visual.IsVisibleProperty, new Binding("!Children.Count"));
        txtNoChildren.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SystemAccentColor"));
        txtNoChildren.Bind(TextBlock.FontSizeProperty, new Binding("FontSize"));

        // The circle geometry is 24 units across and sits inside a 2-unit margin. The 20×20
        // Viewbox scales the whole badge down to fit, so the count text shrinks with the circle
        // whatever FontSize is bound.
        var vbCount = new Viewbox
        {
            Width = 20,
            Height = 20,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(20, 0, 0, 0),
            Child = new Grid
            {
                Margin = new Thickness(2),
                Children = { ball, txtCount, txtNoChildren }
            }
        };
        vbCount.Bind(Visual.OpacityProperty, new Binding("BallOpacity"));
        // The badge is shown only while the node is collapsed.
        vbCount.Bind(Visual.IsVisibleProperty, new Binding("!IsExpanded"));
        grdWwise.Children.Add(vbCount);

        // Icon and title
        var txtTitle = new TextBlock
        {
            Opacity = 0.6,
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        txtTitle.Bind(TextBlock.TextProperty, new Binding("Title"));
        txtTitle.Bind(TextBlock.FontSizeProperty, new Binding("FontSize"));

        var spTitle = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new Image
                {
                    Width = 24,
                    Height = 24,
                    Opacity = 0.7,
                    Source = LoadWwiseSvg("/Assets/NodeTree/BHWwise.svg")
                },
                txtTitle
            }
        };
        // spTitle is centred across the full width of the grid, so its position does not depend on
        // which buttons on the left are visible.
        grdWwise.Children.Add(spTitle);

        // Options button with its menu
        var btnMore = new Button
        {
            Content = new Image { Source = LoadWwiseSvg("/Assets/BHMoreSimple.svg") },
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
        // Like btnPin, the options button appears only while the pointer is over the node.
        btnMore.Bind(Visual.IsVisibleProperty, new Binding("IsMouseOver"));
        btnMore.Classes.Add("img");
        ToolTip.SetTip(btnMore, "'Wwise' Options");

        var moreOptionMenu = new FAMenuFlyout
        {
            Placement = PlacementMode.Bottom,
            ShowMode = FlyoutShowMode.Standard
        };
        // The handlers are attached on every build, so each header's flyout raises them on its
        // own.
        moreOptionMenu.Opened += MoreOptionMenu_Opened;
        moreOptionMenu.Closed += MoreOptionMenu_Closed;

        var pinItem = new MenuFlyoutItem { Text = "Pin 'Wwise' Node" };
        // The pin and unpin entries have opposite visibility bindings, so the menu shows exactly
        // one of them for the node's current state.
        pinItem.Bind(Visual.IsVisibleProperty, new Binding("!IsPinned"));
        pinItem.Bind(MenuFlyoutItem.CommandProperty, new Binding("PinNodeCommand"));
        moreOptionMenu.Items.Add(pinItem);

        var unpinItem = new MenuFlyoutItem { Text = "Unpin 'Wwise' Node" };
        unpinItem.Bind(Visual.IsVisibleProperty, new Binding("IsPinned"));
        unpinItem.Bind(MenuFlyoutItem.CommandProperty, new Binding("PinNodeCommand"));
        moreOptionMenu.Items.Add(unpinItem);
        // Runs after the pin and unpin entries are already in Items, and receives both the flyout
        // and the button that opens it.
        BindOptionMenuItems(moreOptionMenu, btnMore);

        // Setting Flyout makes a click on btnMore open the menu below the button, as set by
        // Placement.
        btnMore.Flyout = moreOptionMenu;
        grdWwise.Children.Add(btnMore);

        return grdWwise;
    }
}

/*
 * Builds, in code rather than markup, the 32-pixel row that stands for a module node in the tree
 * grid. The root Grid defines no rows or columns, so every part shares one cell and is placed only
 * by alignment and margins. The pin buttons sit at 4 from the left, the expander at 14, the
 * child-count badge at 20, the title in the centre and the options button at the right. Bindings
 * without an explicit Source resolve against the row's DataContext, which supplies IsPinned,
 * IsMouseOver, IsExpanded, Children.Count, BallOpacity, Title, FontSize and PinNodeCommand. Theme
 * brushes come from dynamic resources, and LoadModuleSvgImage supplies every SVG icon.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using elvezo.ViewModels.NodeTree;
using DynamicData;
using FluentAvalonia.UI.Controls;
using Microsoft.Extensions.DependencyInjection;
using Svg;
using System;

namespace elvezo.Views.NodeTree
{
    public partial class CommonTreeDataGridView : GlobalUserControl
    {
        /// <summary>
        /// Base for resolving the relative asset paths given to LoadModuleSvgImage, for example
        /// "/Assets/NodeTree/BHModules.svg" under this assembly's avares root.
        /// </summary>
        private static readonly Uri ModuleAssetsBaseUri = new Uri("avares://elvezo/");

        /// <summary>
        /// Resolves the relative path against ModuleAssetsBaseUri and wraps the loaded SVG in a new
        /// Skia-rendered SvgImage, so each row built gets its own image instances.
        /// </summary>
        private static IImage LoadModuleSvgImage(string path)
        {
            return new Avalonia.Svg.Skia.SvgImage { Source = Avalonia.Svg.Skia.SvgSource.Load(path, ModuleAssetsBaseUri) };
        }

        /// <summary>
        /// Returns the root Grid to the caller. No DataContext is set here, so none of the bindings
        /// below produce values until the row inherits or is given one.
        /// </summary>
        private Control BuildModuleRow()
        {
            var grdModule = new Grid
            {
                Name = "grdModule",
                Height = 32,
                Focusable = false
            };
            // Setting Name alone does not make the grid findable by name in a tree built in code.
            // The grid therefore gets its own NameScope and registers itself in it.
            var nameScope = new NameScope();
            NameScope.SetNameScope(grdModule, nameScope);
            nameScope.Register("grdModule", grdModule);
            // A dynamic resource binding re-reads the brush when theme resources change, so the
            // row background follows a theme switch without being rebuilt.
            grdModule.Bind(Panel.BackgroundProperty, new DynamicResourceExtension("SolidBackgroundFillColorBaseBrush"));

            // Pin button shown while hovering an unpinned node
            var pinPath = new Path
            {
                Data = Geometry.Parse("m1119 0 0 218.834 1121.5042 0 177.2397 0 46.8138 0 0 673.827 0 416.57 0 32.417-1345.5577 0 0 230.153-224.0546 0 0-672.133-894.3935 0 0-225.764 894.3935 0 0-673.904zm1121.4996 444.598-1121.4996 0 0 448.063 1121.4996 0 0-448.063z"),
                StrokeJoin = PenLineJoin.Round,
                StrokeThickness = 2,
                VerticalAlignment = VerticalAlignment.Center
            };
            pinPath.Bind(Shape.FillProperty, new DynamicResourceExtension("SystemAccentColor"));
            // The '!' prefix negates the bound value, so the glyph is drawn only while IsPinned is
            // false. The button itself appears only on hover, so the glyph needs both conditions.
            pinPath.Bind(Visual.IsVisibleProperty, new Binding("!IsPinned"));

            var pinButton = new Button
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
                    Child = new Grid { Children = { pinPath } }
                }
            };
            // The "img" class lets styles target these icon-only buttons separately from ordinary
            // buttons.
            pinButton.Classes.Add("img");
            pinButton.Bind(Visual.IsVisibleProperty, new Binding("IsMouseOver"));
            pinButton.Bind(Button.CommandProperty, new Binding("PinNodeCommand"));
            ToolTip.SetTip(pinButton, "Pin 'Import'");
            grdModule.Children.Add(pinButton);

            // Pinned marker button
            var pinnedPath = new Path
            {
                Data = Geometry.Parse("m0 1345.575 218.834 0 0-1121.5042 0-177.2397 0-46.8138 673.827 0 416.57 0 32.417 0 0 1345.5577 230.153 0 0 224.0546-672.133 0 0 894.3935-225.764 0 0-894.3935-673.904 0 0-224.0546zm444.598-1121.4996 0 1121.4996 448.063 0 0-1121.4996-448.063 0z"),
                StrokeJoin = PenLineJoin.Round,
                StrokeThickness = 2,
                VerticalAlignment = VerticalAlignment.Center
            };
            pinnedPath.Bind(Shape.FillProperty, new DynamicResourceExtension("SystemAccentColor"));

            var pinnedButton = new Button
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
                    Child = new Grid { Children = { pinnedPath } }
                }
            };
            pinnedButton.Classes.Add("img");
            // Shown whenever the node is pinned, whether or not the mouse is over it. It uses the
            // same margin as pinButton, so the two overlap in the same spot.
            pinnedButton.Bind(Visual.IsVisibleProperty, new Binding("IsPinned"));
            // Both buttons and both menu items invoke the same PinNodeCommand. Whether a click
            // pins or unpins is left to the command, not to which control was clicked.
            pinnedButton.Bind(Button.CommandProperty, new Binding("PinNodeCommand"));
            ToolTip.SetTip(pinnedButton, "Pin 'Import'");
            grdModule.Children.Add(pinnedButton);

            // Created hidden, and nothing in this method binds or changes its visibility.
            var expanderImage = new Image
            {
                Source = LoadModuleSvgImage("/Assets/NodeTree/BHExpanderClosed.svg"),
                Width = 10,
                Height = 10,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(14, 0, 0, 0),
                Opacity = 0.6,
                VerticalAlignment = VerticalAlignment.Center,
                IsVisible = false
            };
            grdModule.Children.Add(expanderImage);

            // Child count badge
            var ballPath = new Path
            {
                Data = Geometry.Parse("M0,12a12,12 0 1,1 24,0a12,12 0 1,1 -24,0"),
                StrokeJoin = PenLineJoin.Round,
                StrokeThickness = 2,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The path data draws two half-circle arcs that form a circle 24 units across. Only
            // Stroke is set, so it renders as a ring around the count.
            ballPath.Bind(Shape.StrokeProperty, new DynamicResourceExtension("SystemAccentColor"));

            var childCountText = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // For IsVisible the count is converted to a bool: a count of 0 hides this text, and a
            // count of 3 shows "3".
            childCountText.Bind(TextBlock.TextProperty, new Binding("Children.Count"));
            childCountText.Bind(Visual.IsVisibleProperty, new Binding("Children.Count"));
            childCountText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SystemAccentColor"));
            // The font size comes from the view model, but the surrounding Viewbox scales the
            // whole badge to 20×20. The bound size therefore sets the text's proportion to the
            // ring rather than its final pixel size.
            childCountText.Bind(TextBlock.FontSizeProperty, new Binding("FontSize"));

            var noChildrenText = new TextBlock
            {
                Text = "--",
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The negated count is true only for 0. This "--" text and the count text overlap in
            // the same cell, and exactly one of them shows at a time.
            noChildrenText.Bind(Visual.IsVisibleProperty, new Binding("!Children.Count"));
            noChildrenText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SystemAccentColor"));
            noChildrenText.Bind(TextBlock.FontSizeProperty, new Binding("FontSize"));

            var ballViewbox = new Viewbox
            {
                Width = 20,
                Height = 20,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(20, 0, 0, 0),
                Child = new Grid
                {
                    Margin = new Thickness(2),
                    Children = { ballPath, childCountText, noChildrenText }
                }
            };
            ballViewbox.Bind(Visual.OpacityProperty, new Binding("BallOpacity"));
            // The badge is hidden while the node is expanded and shown while it is collapsed.
            ballViewbox.Bind(Visual.IsVisibleProperty, new Binding("!IsExpanded"));
            grdModule.Children.Add(ballViewbox);

            // Module icon and title
            var moduleImage = new Image
            {
                Width = 24,
                Height = 24,
                Opacity = 0.7,
                Source = LoadModuleSvgImage("/Assets/NodeTree/BHModules.svg")
            };

            var titleText = new TextBlock
            {
                Margin = new Thickness(10, 0, 0, 0),
                Opacity = 0.6,
                VerticalAlignment = VerticalAlignment.Center
            };
            titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
            titleText.Bind(TextBlock.FontSizeProperty, new Binding("FontSize"));

            // The panel is centred across the full row width, not placed after the badge, because
            // all children share the single grid cell.
            var titlePanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { moduleImage, titleText }
            };
            grdModule.Children.Add(titlePanel);

            // Options menu
            var pinMenuItem = new MenuFlyoutItem { Text = "Pin 'Module' Node" };
            pinMenuItem.Bind(Visual.IsVisibleProperty, new Binding("!IsPinned"));
            pinMenuItem.Bind(MenuFlyoutItem.CommandProperty, new Binding("PinNodeCommand"));

            var unpinMenuItem = new MenuFlyoutItem { Text = "Unpin 'Module' Node" };
            unpinMenuItem.Bind(Visual.IsVisibleProperty, new Binding("IsPinned"));
            unpinMenuItem.Bind(MenuFlyoutItem.CommandProperty, new Binding("PinNodeCommand"));

            var moreOptionMenu = new FAMenuFlyout
            {
                Placement = PlacementMode.Bottom,
                ShowMode = FlyoutShowMode.Standard
            };
            // The binding reads the row's DataContext through titlePanel instead of relying on the
            // flyout's own context. For example, a view model exposing OptionMenuItems fills the
            // menu from that collection.
            moreOptionMenu.Bind(FAMenuFlyout.ItemsSourceProperty, new Binding("DataContext.OptionMenuItems") { Source = titlePanel });
            // Each row builds its own flyout, so these handlers are subscribed once per row and
            // stay attached for as long as that flyout exists.
            moreOptionMenu.Opened += MoreOptionMenu_Opened;
            moreOptionMenu.Closed += MoreOptionMenu_Closed;
            // Both pin items are added to the flyout's Items, and their IsPinned bindings keep
            // only one of the two visible.
            moreOptionMenu.Items.Add(pinMenuItem);
            moreOptionMenu.Items.Add(unpinMenuItem);

            // Assigning Flyout makes a click on this button open moreOptionMenu below it, per its
            // Bottom placement.
            var moreButton = new Button
            {
                Content = new Image { Source = LoadModuleSvgImage("/Assets/BHMoreSimple.svg") },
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
                BorderThickness = new Thickness(0),
                Flyout = moreOptionMenu
            };
            // Like pinButton, the options button appears only while the row reports IsMouseOver,
            // which keeps idle rows uncluttered.
            moreButton.Bind(Visual.IsVisibleProperty, new Binding("IsMouseOver"));
            moreButton.Classes.Add("img");
            ToolTip.SetTip(moreButton, "'Module' Options");
            grdModule.Children.Add(moreButton);

            return grdModule;
        }
    }
}

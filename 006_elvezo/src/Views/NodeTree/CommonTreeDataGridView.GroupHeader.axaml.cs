/*
 * Builds, in code, the header row for the 'Groups' node of the tree data grid. BuildGroupHeader
 * creates one 32-pixel grid, registers it in the given name scope and stacks every part in its
 * single cell: two pin buttons, a collapsed-state count badge, a centred icon and title, an add
 * button and an options button with a flyout menu. All visibility, text and commands come from
 * bindings to the inherited data context, so the view model supplies state and behaviour. Static
 * helpers build the buttons, badge texts, menu items, SVG images and theme-resource bindings.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using MenuItem = Avalonia.Controls.MenuItem;
using MenuFlyout = Avalonia.Controls.MenuFlyout;
using Button = Avalonia.Controls.Button;
using Path = Avalonia.Controls.Shapes.Path;
using System.Collections.Immutable;
using Avalonia.Svg.Skia;
using Avalonia.Layout;
using Avalonia;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using elvezo.Helper;
using System;
using Avalonia.Threading;
using elvezo.Model;
using elvezo.Database;
using Dock.Model.Controls;
using System.Runtime.Intrinsics.Arm;
using FluentAvalonia.UI.Controls;

namespace elvezo.Views.NodeTree
{
    /// <summary>'UserControl' for 'CommonTreeDataGrid'</summary>
    public partial class CommonTreeDataGridView : GlobalUserControl
    {
        /// <summary>
        /// Base for every SVG path passed to LoadGroupSvg. Changing it breaks all header icons at once.
        /// </summary>
        private static readonly Uri GroupAssetBaseUri = new Uri("avares://elvezo/");

        /// <summary>Builds the header row of the 'Groups' node</summary>
        private Control BuildGroupHeader(object item, INameScope nameScope)
        {
            // The grid has no row or column definitions, so all children overlap in one cell and
            // only their horizontal alignment and margins place them left, centre or right.
            var grdGroup = new Grid
            {
                Name = "grdGroup",
                Height = 32,
                Focusable = false
            };
            // Registers the grid under the same name as its Name property, so name lookups within
            // this item's scope find it.
            nameScope.Register("grdGroup", grdGroup);
            // A dynamic resource binding, so the background follows theme changes at runtime
            // instead of being fixed when the header is built.
            BindResource(grdGroup, Panel.BackgroundProperty, "SolidBackgroundFillColorBaseBrush");

            // Both pin buttons sit in the same left slot. This one shows on hover, but its icon
            // only while unpinned. Hover while pinned makes both buttons visible, yet this icon is
            // hidden, so only the pinned icon appears. Hover while unpinned shows this icon.
            // Neither hover nor pinned shows nothing.
            grdGroup.Children.Add(CreateGroupPinButton(
                "IsMouseOver",
                "m1119 0 0 218.834 1121.5042 0 177.2397 0 46.8138 0 0 673.827 0 416.57 0 32.417-1345.5577 0 0 230.153-224.0546 0 0-672.133-894.3935 0 0-225.764 894.3935 0 0-673.904zm1121.4996 444.598-1121.4996 0 0 448.063 1121.4996 0 0-448.063z",
                "!IsPinned"));
            // A null icon binding leaves the icon always visible, so this button's own IsPinned
            // binding alone decides whether it shows.
            grdGroup.Children.Add(CreateGroupPinButton(
                "IsPinned",
                "m0 1345.575 218.834 0 0-1121.5042 0-177.2397 0-46.8138 673.827 0 416.57 0 32.417 0 0 1345.5577 230.153 0 0 224.0546-672.133 0 0 894.3935-225.764 0 0-894.3935-673.904 0 0-224.0546zm444.598-1121.4996 0 1121.4996 448.063 0 0-1121.4996-448.063 0z",
                null));

            // Badge with the number of groups, shown while collapsed
            var circle = new Path
            {
                Data = Geometry.Parse("M0,12a12,12 0 1,1 24,0a12,12 0 1,1 -24,0"),
                StrokeJoin = PenLineJoin.Round,
                StrokeThickness = 2,
                VerticalAlignment = VerticalAlignment.Center
            };
            BindResource(circle, Path.StrokeProperty, "SystemAccentColor");

            var countText = CreateBadgeText("Children.Count");
            countText.Bind(TextBlock.TextProperty, new Binding("Children.Count"));

            // The '!' negates the count, so a count of 0 becomes true and this '--' text shows for
            // a node without children.
            var emptyText = CreateBadgeText("!Children.Count");
            emptyText.Text = "--";

            // Circle and both texts overlap in one cell, so whichever text is visible sits centred
            // in the ring.
            var badgeGrid = new Grid { Margin = new Thickness(2, 2, 2, 2) };
            badgeGrid.Children.Add(circle);
            badgeGrid.Children.Add(countText);
            badgeGrid.Children.Add(emptyText);

            // The circle geometry spans 24 units plus its stroke. The Viewbox scales the whole
            // badge to a fixed 20×20, whatever FontSize the texts get.
            var countBadge = new Viewbox
            {
                Width = 20,
                Height = 20,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(20, 0, 0, 0),
                Child = badgeGrid
            };
            countBadge.Bind(Visual.OpacityProperty, new Binding("BallOpacity"));
            // Shown only while the node is collapsed. Opacity comes separately from BallOpacity.
            countBadge.Bind(Visual.IsVisibleProperty, new Binding("!IsExpanded"));
            grdGroup.Children.Add(countBadge);

            // Icon and title
            var titleText = new TextBlock
            {
                Margin = new Thickness(10, 0, 10, 0),
                Opacity = 0.6,
                VerticalAlignment = VerticalAlignment.Center
            };
            titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
            titleText.Bind(TextBlock.FontSizeProperty, new Binding("FontSize"));

            var titlePanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Group icon left of the title, loaded through LoadGroupSvg, so its path is resolved
            // against the app's asset base.
            titlePanel.Children.Add(new Image
            {
                Width = 20,
                Height = 20,
                Opacity = 0.7,
                Source = LoadGroupSvg("/Assets/NodeTree/BHGroups.svg")
            });
            titlePanel.Children.Add(titleText);
            grdGroup.Children.Add(titlePanel);

            // Create 'Group'
            var addButton = CreateImageButton("/Assets/BHPlusThin.svg", 24, new Thickness(0, 0, 30, 0), "Create 'Group'");
            addButton.Bind(Button.CommandProperty, new Binding("AddCommand"));
            grdGroup.Children.Add(addButton);

            // 'Group' Options
            var moreMenu = new FAMenuFlyout
            {
                Placement = PlacementMode.Bottom,
                ShowMode = FlyoutShowMode.Standard
            };
            // Attached once per built header. The flyout lives inside this header's options
            // button.
            moreMenu.Opened += MoreOptionMenu_Opened;
            moreMenu.Closed += MoreOptionMenu_Closed;
            moreMenu.Items.Add(CreateGroupMenuItem("Create 'Group'", "AddCommand"));
            moreMenu.Items.Add(new MenuFlyoutSeparator());
            moreMenu.Items.Add(CreateGroupMenuItem("Show All 'Groups'", "ShowAllCommand"));
            moreMenu.Items.Add(CreateGroupMenuItem("Hide All 'Groups'", "HideAllCommand"));
            moreMenu.Items.Add(new MenuFlyoutSeparator());
            moreMenu.Items.Add(CreateGroupMenuItem("Remove All 'Groups'", "RemoveAllCommand"));
            moreMenu.Items.Add(new MenuFlyoutSeparator());
            moreMenu.Items.Add(CreateGroupMenuItem("Remove 'Groups' Node", "RemoveNodeCommand"));
            moreMenu.Items.Add(new MenuFlyoutSeparator());

            // Pin and unpin entries share PinNodeCommand and differ only in label. The IsPinned
            // and !IsPinned bindings make exactly one of them visible at a time.
            var pinItem = CreateGroupMenuItem("Pin 'Groups' Node", "PinNodeCommand");
            pinItem.Bind(Visual.IsVisibleProperty, new Binding("!IsPinned"));
            moreMenu.Items.Add(pinItem);

            var unpinItem = CreateGroupMenuItem("Unpin 'Groups' Node", "PinNodeCommand");
            unpinItem.Bind(Visual.IsVisibleProperty, new Binding("IsPinned"));
            moreMenu.Items.Add(unpinItem);

            var moreButton = CreateImageButton("/Assets/BHMoreSimple.svg", 20, new Thickness(0, 0, 10, 0), "'Group' Options");
            // Setting Flyout lets the button open the menu on click without a click handler.
            moreButton.Flyout = moreMenu;
            grdGroup.Children.Add(moreButton);

            return grdGroup;
        }

        /// <summary>
        /// Builds a 14×14 transparent button bound to PinNodeCommand. visibleBinding controls the
        /// button, and the optional iconVisibleBinding additionally hides just the icon.
        /// </summary>
        private static Button CreateGroupPinButton(string visibleBinding, string iconData, string iconVisibleBinding)
        {
            var icon = new Path
            {
                Data = Geometry.Parse(iconData),
                StrokeJoin = PenLineJoin.Round,
                StrokeThickness = 2,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The pin shape is filled, not stroked, with the accent colour.
            BindResource(icon, Path.FillProperty, "SystemAccentColor");
            if (iconVisibleBinding != null)
                icon.Bind(Visual.IsVisibleProperty, new Binding(iconVisibleBinding));

            var iconGrid = new Grid();
            iconGrid.Children.Add(icon);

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
            // The "img" class lets styles target these icon buttons separately from ordinary
            // buttons.
            button.Classes.Add("img");
            button.Bind(Visual.IsVisibleProperty, new Binding(visibleBinding));
            button.Bind(Button.CommandProperty, new Binding("PinNodeCommand"));
            // The same tooltip text is used for both pin buttons.
            ToolTip.SetTip(button, "Pin 'Import'");
            return button;
        }

        /// <summary>
        /// Builds a square, transparent icon button. size sets both width and height, and the
        /// 4-pixel padding leaves a 24 button a 16×16 image area. It is bound to IsMouseOver, so
        /// these buttons only appear while the row is hovered.
        /// </summary>
        private static Button CreateImageButton(string svgPath, double size, Thickness margin, string tip)
        {
            var button = new Button
            {
                Content = new Image { Source = LoadGroupSvg(svgPath) },
                Focusable = false,
                Height = size,
                Width = size,
                Opacity = 0.7,
                VerticalAlignment = VerticalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = margin,
                Background = Brushes.Transparent,
                Padding = new Thickness(4),
                BorderBrush = Brushes.Transparent,
                BorderThickness = new Thickness(0)
            };
            button.Classes.Add("img");
            button.Bind(Visual.IsVisibleProperty, new Binding("IsMouseOver"));
            ToolTip.SetTip(button, tip);
            return button;
        }

        /// <summary>
        /// Accent-coloured badge text whose visibility and font size come from bindings. Callers
        /// set its text or bind it themselves.
        /// </summary>
        private static TextBlock CreateBadgeText(string visibleBinding)
        {
            var text = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            text.Bind(Visual.IsVisibleProperty, new Binding(visibleBinding));
            BindResource(text, TextBlock.ForegroundProperty, "SystemAccentColor");
            text.Bind(TextBlock.FontSizeProperty, new Binding("FontSize"));
            return text;
        }

        /// <summary>
        /// Menu entry whose command is resolved by name from the data context, so a wrong command
        /// name yields a disabled-looking entry rather than an error here.
        /// </summary>
        private static MenuFlyoutItem CreateGroupMenuItem(string text, string command)
        {
            var item = new MenuFlyoutItem { Text = text };
            item.Bind(MenuFlyoutItem.CommandProperty, new Binding(command));
            return item;
        }

        private static SvgImage LoadGroupSvg(string path)
        {
            return new SvgImage { Source = SvgSource.Load(path, GroupAssetBaseUri) };
        }

        /// <summary>
        /// Binds through a dynamic resource, so the value is re-read whenever the resource key's
        /// value changes, for example on a theme switch.
        /// </summary>
        private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string key)
        {
            target.Bind(property, new DynamicResourceExtension(key));
        }
    }
}

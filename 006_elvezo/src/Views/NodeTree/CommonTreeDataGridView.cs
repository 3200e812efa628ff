/*
 * Builds in code the header row of a 'Store' node for the tree data grid. BuildStoreNodeHeader
 * creates a two-row grid and adds the controls made by the factory helpers below. Each binding
 * uses a plain path with no source, so it resolves against the header's DataContext (paths such as
 * IsPinned, IsMouseOver, Children.Count, Title and the menu commands), and the header follows that
 * object with no further code. Theme colours come from dynamic resources, and icons are SVG assets
 * loaded from the application's avares resources. CreateOptionsPanel is the one helper that is an
 * instance method, because it attaches the view's MoreOptionMenu_Opened and MoreOptionMenu_Closed
 * handlers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Svg.Skia;
using Avalonia.Threading;
using Dock.Avalonia.Controls;
using FluentAvalonia.UI.Controls;
using System;
using System.Linq;
using ShapePath = Avalonia.Controls.Shapes.Path;

namespace elvezo.Views.NodeTree
{
    /// <summary>
    /// Represents a UserControl that manages tree data grid-related operations and functionality.
    /// </summary>
    public partial class CommonTreeDataGridView : GlobalUserControl
    {
        private const string UnpinnedGeometry = "m1119 0 0 218.834 1121.5042 0 177.2397 0 46.8138 0 0 673.827 0 416.57 0 32.417-1345.5577 0 0 230.153-224.0546 0 0-672.133-894.3935 0 0-225.764 894.3935 0 0-673.904zm1121.4996 444.598-1121.4996 0 0 448.063 1121.4996 0 0-448.063z";
        /// <summary>
        /// CreateStorePinButton compares its geometry argument against this constant to choose the
        /// tooltip, so the pinned button must be passed this exact constant.
        /// </summary>
        private const string StorePinnedGeometry = "m0 1345.575 218.834 0 0-1121.5042 0-177.2397 0-46.8138 673.827 0 416.57 0 32.417 0 0 1345.5577 230.153 0 0 224.0546-672.133 0 0 894.3935-225.764 0 0-894.3935-673.904 0 0-224.0546zm444.598-1121.4996 0 1121.4996 448.063 0 0-1121.4996-448.063 0z";
        /// <summary>
        /// Parsed by CreateStatusPanel into the status ball outline, which is stroked with the
        /// accent colour rather than filled.
        /// </summary>
        private const string StoreBallGeometry = "M0,12a12,12 0 1,1 24,0a12,12 0 1,1 -24,0";

        /// <summary>
        /// Builds the header row of a 'Store' node.
        /// </summary>
        private Control BuildStoreNodeHeader()
        {
            // Row 0 has a fixed height of 32 pixels and row 1 sizes to its content. Only the
            // expired button is moved to row 1, so every other child shares the first row's cell
            // and they overlap, each placed by its own alignment and margin.
            var grdStore = new Grid
            {
                Name = "grdStore",
                Focusable = false,
                RowDefinitions = new RowDefinitions
                {
                    new RowDefinition(new GridLength(32, GridUnitType.Pixel)),
                    new RowDefinition(new GridLength(0, GridUnitType.Auto))
                }
            };
            // A fresh name scope rooted at the grid registers "grdStore", so name lookups made
            // from inside this header resolve to this grid.
            var nameScope = new NameScope();
            nameScope.Register("grdStore", grdStore);
            NameScope.SetNameScope(grdStore, nameScope);
            // A dynamic resource rather than a fixed brush, so the background updates when the
            // theme's resource changes.
            grdStore.Bind(Panel.BackgroundProperty, new DynamicResourceExtension("SolidBackgroundFillColorBaseBrush"));

            // Child order sets draw order, with later children on top. Both pin buttons bind to
            // IsPinned: the unpinned one shows only while IsMouseOver is true, and its icon is
            // shown only while IsPinned is false. The pinned one shows whenever IsPinned is true.
            grdStore.Children.Add(CreateStorePinButton(UnpinnedGeometry, "IsMouseOver", "!IsPinned"));
            grdStore.Children.Add(CreateStoreExpiredButton());
            grdStore.Children.Add(CreateStorePinButton(StorePinnedGeometry, "IsPinned", null));
            grdStore.Children.Add(CreateStatusPanel());
            grdStore.Children.Add(CreateStoreTitlePanel());
            grdStore.Children.Add(CreateOptionsPanel());

            return grdStore;
        }

        /// <summary>
        /// visibilityPath controls the whole button. pathVisibilityPath, when not null, also
        /// controls the icon inside, so the button can be visible while its icon is hidden.
        /// </summary>
        private static Button CreateStorePinButton(string geometry, string visibilityPath, string? pathVisibilityPath)
        {
            var pinPath = CreateAccentPath(geometry);
            if (pathVisibilityPath != null)
            {
                pinPath.Bind(Visual.IsVisibleProperty, new Binding(pathVisibilityPath));
            }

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
            // The "img" style class lets the view's styles target these icon buttons.
            pinButton.Classes.Add("img");
            pinButton.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
            // Both pin buttons run the same PinNodeCommand from the DataContext. The two menu
            // items at the end of CreateOptionsPanel use it too.
            pinButton.Bind(Button.CommandProperty, new Binding("PinNodeCommand"));
            // The pinned button offers to unpin, and the unpinned button offers to pin.
            ToolTip.SetTip(pinButton, geometry == StorePinnedGeometry ? "Unpin 'Store'" : "Pin 'Store'");
            return pinButton;
        }

        /// <summary>
        /// Builds an icon path from the given geometry and fills it with the accent resource. Only
        /// the pin buttons use it.
        /// </summary>
        private static ShapePath CreateAccentPath(string geometry)
        {
            var path = new ShapePath
            {
                Data = Geometry.Parse(geometry),
                StrokeJoin = PenLineJoin.Round,
                StrokeThickness = 2,
                VerticalAlignment = VerticalAlignment.Center
            };
            path.Bind(ShapePath.FillProperty, new DynamicResourceExtension("SystemAccentColor"));
            return path;
        }

        private static Button CreateStoreExpiredButton()
        {
            // A flat, borderless text button with a fixed foreground colour. It stretches across
            // the header width.
            var expiredButton = new Button
            {
                Content = "Store Streaming Ended",
                Opacity = 0.9,
                BorderBrush = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                Focusable = false,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Background = Brushes.Transparent,
                Height = 26,
                Foreground = new ImmutableSolidColorBrush(0xFFD0C09A),
                Margin = new Thickness(0, 0, 8, 0)
            };
            expiredButton.Classes.Add("txt");
            // Placed in the auto-sized second row. While IsExpired is false the button is hidden,
            // so that row takes no height and the header stays 32 pixels tall.
            Grid.SetRow(expiredButton, 1);
            expiredButton.Bind(Visual.IsVisibleProperty, new Binding("IsExpired"));
            return expiredButton;
        }

        private static StackPanel CreateStatusPanel()
        {
            var ballPath = new ShapePath
            {
                Data = Geometry.Parse(StoreBallGeometry),
                StrokeJoin = PenLineJoin.Round,
                StrokeThickness = 2,
                VerticalAlignment = VerticalAlignment.Center
            };
            ballPath.Bind(ShapePath.StrokeProperty, new DynamicResourceExtension("SystemAccentColor"));

            var countText = CreateStoreBallText();
            // The text and its visibility both come from the child count. For example, 3 children
            // shows "3", and a count of 0 hides this text.
            countText.Bind(TextBlock.TextProperty, new Binding("Children.Count"));
            countText.Bind(Visual.IsVisibleProperty, new Binding("Children.Count"));

            var emptyText = CreateStoreBallText();
            emptyText.Text = "--";
            // The "!" operator turns the count into a boolean and negates it, so a count of 0
            // shows "--". Exactly one of the two texts is visible at a time.
            emptyText.Bind(Visual.IsVisibleProperty, new Binding("!Children.Count"));

            var ballViewbox = new Viewbox
            {
                Width = 20,
                Height = 20,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = new Grid
                {
                    Margin = new Thickness(2),
                    Children = { ballPath, countText, emptyText }
                }
            };
            // BallOpacity comes from the DataContext, so the ball's dimming is decided there. The
            // ball is hidden while the node is expanded.
            ballViewbox.Bind(Visual.OpacityProperty, new Binding("BallOpacity"));
            ballViewbox.Bind(Visual.IsVisibleProperty, new Binding("!IsExpanded"));

            var ballGrid = new Grid { Children = { ballViewbox } };
            // The outer grid hides the whole ball when the node is excluded from searches. This is
            // separate from the IsExpanded check on the inner viewbox.
            ballGrid.Bind(Visual.IsVisibleProperty, new Binding("!IsExcludeSearch"));

            var excludeSwitch = new ToggleSwitch
            {
                OnContent = "",
                OffContent = "",
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, -3, 0, 0)
            };
            // ToggleSwitch.IsChecked binds two-way by default, so flipping the switch writes
            // IsExcludeSearch back to the DataContext. The outer grid then hides the ball.
            excludeSwitch.Bind(ToggleSwitch.IsCheckedProperty, new Binding("IsExcludeSearch"));
            ToolTip.SetTip(excludeSwitch, "Exclude from Searches");

            // Wrapping the switch in a viewbox 16 pixels high scales it down to fit the header
            // row. It starts hidden.
            var switchViewbox = new Viewbox
            {
                Height = 16,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0),
                IsVisible = false,
                Child = excludeSwitch
            };

            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(20, 0, 0, 0),
                Spacing = 6,
                Children = { ballGrid, switchViewbox }
            };
        }

        /// <summary>
        /// Shared styling for the count text and the "--" placeholder. The font size follows the
        /// node's FontSize and the colour follows the accent resource, so both texts look alike
        /// inside the ball.
        /// </summary>
        private static TextBlock CreateStoreBallText()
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

        private static StackPanel CreateStoreTitlePanel()
        {
            // The icon is loaded through LoadStoreSvg, so a missing asset produces a null source
            // rather than a hard-coded failure here.
            var storeImage = new Image
            {
                Width = 24,
                Height = 24,
                Opacity = 0.7,
                IsVisible = true,
                Source = new SvgImage { Source = LoadStoreSvg("/Assets/NodeTree/BHStores.svg") }
            };

            var titleText = CreateTitleText();
            titleText.IsVisible = true;
            titleText.Opacity = 0.6;

            // A second copy of the title bound to the same Title path. It is hidden, italic and
            // more faded than the visible title.
            var hiddenTitleText = CreateTitleText();
            hiddenTitleText.IsVisible = false;
            hiddenTitleText.FontStyle = FontStyle.Italic;
            hiddenTitleText.Opacity = 0.4;

            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { storeImage, titleText, hiddenTitleText }
            };
        }

        /// <summary>
        /// Both title texts come from here, so they share the left margin, the Title binding and
        /// the node's FontSize.
        /// </summary>
        private static TextBlock CreateTitleText()
        {
            var text = new TextBlock
            {
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            text.Bind(TextBlock.TextProperty, new Binding("Title"));
            text.Bind(TextBlock.FontSizeProperty, new Binding("FontSize"));
            return text;
        }

        private Grid CreateOptionsPanel()
        {
            // The button's image comes from the avares asset loaded by LoadStoreSvg.
            var optionsButton = new Button
            {
                Content = new Image { Source = new SvgImage { Source = LoadStoreSvg("/Assets/BHMoreSimple.svg") } },
                Focusable = false,
                Height = 20,
                Width = 20,
                Opacity = 0.7,
                VerticalAlignment = VerticalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Background = Brushes.Transparent,
                Padding = new Thickness(4),
                BorderBrush = Brushes.Transparent,
                BorderThickness = new Thickness(0)
            };
            optionsButton.Classes.Add("img");
            // Shown only while IsMouseOver on the DataContext is true, like the unpinned pin
            // button.
            optionsButton.Bind(Visual.IsVisibleProperty, new Binding("IsMouseOver"));
            ToolTip.SetTip(optionsButton, "'Store' Options");

            // The flyout opens below the button in standard mode. Because it is set as the
            // button's Flyout, clicking the button opens it and no command binding is needed.
            var moreOptionMenu = new FAMenuFlyout
            {
                Placement = PlacementMode.Bottom,
                ShowMode = FlyoutShowMode.Standard
            };
            // These handlers belong to the view instance, which is why this method is not static.
            moreOptionMenu.Opened += MoreOptionMenu_Opened;
            moreOptionMenu.Closed += MoreOptionMenu_Closed;
            moreOptionMenu.Items.Add(CreateStoreMenuItem("Activate All 'Stores'", "ActivateAllCommand", null));
            moreOptionMenu.Items.Add(CreateStoreMenuItem("Deativate All 'Stores'", "DeactivateAllCommand", null));
            moreOptionMenu.Items.Add(new MenuFlyoutSeparator());
            moreOptionMenu.Items.Add(CreateStoreMenuItem("Store Options", "GoToOptionCommand", null));
            moreOptionMenu.Items.Add(new MenuFlyoutSeparator());
            moreOptionMenu.Items.Add(CreateStoreMenuItem("Remove 'Store' Node", "RemoveNodeCommand", null));
            moreOptionMenu.Items.Add(new MenuFlyoutSeparator());
            // The two pin items use the same command and opposite IsPinned bindings, so only one
            // of them is listed at a time.
            moreOptionMenu.Items.Add(CreateStoreMenuItem("Pin 'Store' Node", "PinNodeCommand", "!IsPinned"));
            moreOptionMenu.Items.Add(CreateStoreMenuItem("Unpin 'Store' Node", "PinNodeCommand", "IsPinned"));
            optionsButton.Flyout = moreOptionMenu;

            return new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 0, 10, 0),
                Children = { optionsButton }
            };
        }

        /// <summary>
        /// commandPath and visibilityPath are binding paths on the DataContext. A null
        /// visibilityPath leaves the item always visible.
        /// </summary>
        private static MenuFlyoutItem CreateStoreMenuItem(string text, string commandPath, string? visibilityPath)
        {
            var item = new MenuFlyoutItem { Text = text };
            if (visibilityPath != null)
            {
                item.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
            }
            item.Bind(MenuFlyoutItem.CommandProperty, new Binding(commandPath));
            return item;
        }

        private static SvgSource? LoadStoreSvg(string path)
        {
            return SvgSource.Load(path, new Uri("avares://elvezo/"));
        }
    }
}

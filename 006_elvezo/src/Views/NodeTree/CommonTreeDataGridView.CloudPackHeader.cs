/*
 * Builds the CloudPack node header in code as a two-row grid whose controls take their text,
 * visibility and commands from bindings against the data context. BuildCloudPackHeader creates the
 * grid, registers it in the name scope and adds each child from the Create helpers in a set order.
 * Controls with no row set land in the 32-pixel top row and share that cell, kept apart only by
 * their alignments and margins. The second row is Auto-sized and holds either the info text or the
 * expired button, chosen by IsExpired. The service provider is passed down only to the two helpers
 * that load SVG images.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Svg.Skia;
using Avalonia.Threading;
using elvezo.Model;
using Dock.Model.Core;
using FluentAvalonia.UI.Controls;
using ReactiveUI;

using Orientation = Avalonia.Layout.Orientation;
namespace elvezo.Views.NodeTree
{
    public partial class CommonTreeDataGridView : GlobalUserControl
    {
        /// <summary>
        /// Path data for the pin icon; the Viewbox in CreateCloudPackPinButton scales it to 14 by
        /// 14, so the raw coordinate size does not matter.
        /// </summary>
        private const string CloudPackPinGeometry = "m1119 0 0 218.834 1121.5042 0 177.2397 0 46.8138 0 0 673.827 0 416.57 0 32.417-1345.5577 0 0 230.153-224.0546 0 0-672.133-894.3935 0 0-225.764 894.3935 0 0-673.904zm1121.4996 444.598-1121.4996 0 0 448.063 1121.4996 0 0-448.063z";
        /// <summary>
        /// Path data for the icon shown while the node is pinned, used by the second pin button.
        /// </summary>
        private const string UnpinGeometry = "m0 1345.575 218.834 0 0-1121.5042 0-177.2397 0-46.8138 673.827 0 416.57 0 32.417 0 0 1345.5577 230.153 0 0 224.0546-672.133 0 0 894.3935-225.764 0 0-894.3935-673.904 0 0-224.0546zm444.598-1121.4996 0 1121.4996 448.063 0 0-1121.4996-448.063 0z";
        /// <summary>
        /// Path data drawn as the stroke behind the child count in CreateCounterPanel.
        /// </summary>
        private const string CircleGeometry = "M0,12a12,12 0 1,1 24,0a12,12 0 1,1 -24,0";

        /// <summary>
        /// Returns the header root; the caller supplies the name scope that receives "grdCloudPack"
        /// and the service provider used for SVG lookups.
        /// </summary>
        private Control BuildCloudPackHeader(IServiceProvider serviceProvider, INameScope nameScope)
        {
            // Row 0 is fixed at 32 pixels for the pin, counter, title and options controls; row 1
            // sizes to whichever status control is visible.
            var grdCloudPack = new Grid
            {
                Name = "grdCloudPack",
                Focusable = false,
                RowDefinitions = new RowDefinitions
                {
                    new RowDefinition(new GridLength(32, GridUnitType.Pixel)),
                    new RowDefinition(GridLength.Auto)
                }
            };
            // Registering the name lets code or styles that search this scope find the grid as
            // "grdCloudPack".
            nameScope.Register("grdCloudPack", grdCloudPack);
            // A dynamic resource binding, so the background follows theme resource changes after
            // the header is built.
            grdCloudPack.Bind(Panel.BackgroundProperty, new DynamicResourceExtension("SolidBackgroundFillColorBaseBrush"));

            // Both pin buttons share one spot at the left of row 0; this one appears on hover but
            // hides its icon while pinned, leaving only the second button's icon drawn there.
            grdCloudPack.Children.Add(CreateCloudPackPinButton("IsMouseOver", CloudPackPinGeometry, "!IsPinned"));
            grdCloudPack.Children.Add(CreateCloudPackPinButton("IsPinned", UnpinGeometry, null));
            grdCloudPack.Children.Add(CreateCloudPackExpiredButton());
            // The info panel and the expired button both go into row 1 and bind opposite IsExpired
            // values, so one shows at a time.
            grdCloudPack.Children.Add(CreateInfoPanel());
            // The counter, title and options panels all sit in row 0; the counter uses a 20-pixel
            // left margin to clear the pin buttons, the title is centred and the options grid is
            // right-aligned.
            grdCloudPack.Children.Add(CreateCounterPanel());
            grdCloudPack.Children.Add(CreateCloudPackTitlePanel(serviceProvider));
            grdCloudPack.Children.Add(CreateOptionsPanel(serviceProvider));

            return grdCloudPack;
        }

        /// <summary>
        /// visibilityPath controls the whole button and pathVisibilityPath, when not null, only its
        /// icon, so a button can stay in place and clickable while its icon is hidden.
        /// </summary>
        private static Button CreateCloudPackPinButton(string visibilityPath, string geometry, string pathVisibilityPath)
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
            // Binding paths here resolve against the data context, not the button, so
            // "IsMouseOver" and "IsPinned" are data-context properties.
            button.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
            // Both pin buttons run PinNodeCommand; the pinned state on the data context decides
            // which icon is shown.
            button.Bind(Button.CommandProperty, new Binding("PinNodeCommand"));
            ToolTip.SetTip(button, "Pin 'Import'");

            var path = new Path
            {
                Data = Geometry.Parse(geometry),
                StrokeJoin = PenLineJoin.Round,
                StrokeThickness = 2,
                VerticalAlignment = VerticalAlignment.Center
            };
            path.Bind(Shape.FillProperty, new DynamicResourceExtension("SystemAccentColor"));
            if (pathVisibilityPath != null)
                path.Bind(Visual.IsVisibleProperty, new Binding(pathVisibilityPath));

            var pathGrid = new Grid();
            pathGrid.Children.Add(path);

            // The Viewbox scales the path's large coordinates down to the 14-pixel button size.
            button.Content = new Viewbox
            {
                Width = 14,
                Height = 14,
                Child = pathGrid
            };
            return button;
        }

        /// <summary>
        /// Shown in row 1 only when IsExpired is true; clicking it runs OpenInfoPanelCommand.
        /// </summary>
        private static Button CreateCloudPackExpiredButton()
        {
            var button = new Button
            {
                Content = "CloudPack Streaming Ended",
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
            button.Classes.Add("txt");
            button.Bind(Button.CommandProperty, new Binding("OpenInfoPanelCommand"));
            button.Bind(Visual.IsVisibleProperty, new Binding("IsExpired"));
            Grid.SetRow(button, 1);
            return button;
        }

        /// <summary>
        /// Row 1 content for the non-expired case: the inner grid hides on IsExpired and the text
        /// inside hides separately on IsVisibleInfoText.
        /// </summary>
        private static StackPanel CreateInfoPanel()
        {
            var infoText = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Height = 26
            };
            infoText.Bind(TextBlock.TextProperty, new Binding("InfoText"));
            infoText.Bind(Visual.IsVisibleProperty, new Binding("IsVisibleInfoText"));
            infoText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("AccentFillColorDefaultBrush"));

            var infoGrid = new Grid();
            // The "!" prefix negates the bound value, making this the opposite of the expired
            // button's visibility.
            infoGrid.Bind(Visual.IsVisibleProperty, new Binding("!IsExpired"));
            infoGrid.Children.Add(infoText);

            var panel = new StackPanel();
            Grid.SetRow(panel, 1);
            panel.Children.Add(infoGrid);
            return panel;
        }

        /// <summary>
        /// Builds the left part of row 0: a circle with the child count or a "--" placeholder, then
        /// the exclude-from-search switch.
        /// </summary>
        private static StackPanel CreateCounterPanel()
        {
            var circle = new Path
            {
                Data = Geometry.Parse(CircleGeometry),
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
            // Text and visibility both come from Children.Count, while noCount below binds the
            // negated path, so the two text blocks take opposite visibility from the same value.
            count.Bind(TextBlock.TextProperty, new Binding("Children.Count"));
            count.Bind(Visual.IsVisibleProperty, new Binding("Children.Count"));
            count.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SystemAccentColor"));
            // Font size is bound from the data context, and the enclosing Viewbox then scales the
            // result to 20 pixels.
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

            // The circle, count and placeholder are stacked in one cell so the text sits centred
            // inside the stroke.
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
                Child = ballGrid
            };
            ball.Bind(Visual.OpacityProperty, new Binding("BallOpacity"));
            // The count is hidden while the node is expanded, and the host grid below also hides
            // it while IsExcludeSearch is true, so it shows only when collapsed and not excluded.
            ball.Bind(Visual.IsVisibleProperty, new Binding("!IsExpanded"));

            var ballHost = new Grid();
            ballHost.Bind(Visual.IsVisibleProperty, new Binding("!IsExcludeSearch"));
            ballHost.Children.Add(ball);

            // Empty on and off content removes the switch's labels; the negative top margin lifts
            // it slightly to line up with the circle.
            var excludeSwitch = new ToggleSwitch
            {
                OnContent = "",
                OffContent = "",
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, -3, 0, 0)
            };
            // The binding uses the default mode for IsChecked. Toggling here writes
            // IsExcludeSearch, which swaps the title icon and style in CreateCloudPackTitlePanel.
            excludeSwitch.Bind(ToggleButton.IsCheckedProperty, new Binding("IsExcludeSearch"));
            ToolTip.SetTip(excludeSwitch, "Exclude CloudPacks from Searches");

            // Only the height is fixed, so the Viewbox scales the switch down to 16 pixels and
            // keeps its proportions for the width.
            var switchBox = new Viewbox
            {
                Height = 16,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0),
                Child = excludeSwitch
            };

            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(20, 0, 0, 0),
                Spacing = 6
            };
            panel.Children.Add(ballHost);
            panel.Children.Add(switchBox);
            return panel;
        }

        /// <summary>
        /// Two image and title pairs bind opposite IsExcludeSearch values, so exactly one icon and
        /// one title show; the excluded pair is dimmer and the title italic.
        /// </summary>
        private static StackPanel CreateCloudPackTitlePanel(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            var activeImage = new Image
            {
                Width = 24,
                Height = 24,
                Opacity = 0.7,
                Source = (IImage)new SvgImageExtension("/Assets/NodeTree/BHCloudPacks.svg").ProvideValue(serviceProvider)
            };
            activeImage.Bind(Visual.IsVisibleProperty, new Binding("!IsExcludeSearch"));
            panel.Children.Add(activeImage);

            var disabledImage = new Image
            {
                Width = 24,
                Height = 24,
                Opacity = 0.3,
                Source = (IImage)new SvgImageExtension("/Assets/NodeTree/BHCloudDisabled.svg").ProvideValue(serviceProvider)
            };
            disabledImage.Bind(Visual.IsVisibleProperty, new Binding("IsExcludeSearch"));
            panel.Children.Add(disabledImage);

            var activeTitle = new TextBlock
            {
                Margin = new Thickness(10, 0, 0, 0),
                Opacity = 0.6,
                VerticalAlignment = VerticalAlignment.Center
            };
            activeTitle.Bind(TextBlock.TextProperty, new Binding("Title"));
            activeTitle.Bind(Visual.IsVisibleProperty, new Binding("!IsExcludeSearch"));
            activeTitle.Bind(TextBlock.FontSizeProperty, new Binding("FontSize"));
            panel.Children.Add(activeTitle);

            var disabledTitle = new TextBlock
            {
                FontStyle = FontStyle.Italic,
                Margin = new Thickness(10, 0, 0, 0),
                Opacity = 0.4,
                VerticalAlignment = VerticalAlignment.Center
            };
            disabledTitle.Bind(TextBlock.TextProperty, new Binding("Title"));
            disabledTitle.Bind(Visual.IsVisibleProperty, new Binding("IsExcludeSearch"));
            disabledTitle.Bind(TextBlock.FontSizeProperty, new Binding("FontSize"));
            panel.Children.Add(disabledTitle);

            return panel;
        }

        /// <summary>
        /// Not static because the flyout's Opened and Closed events are wired to instance handlers
        /// of this view.
        /// </summary>
        private Grid CreateOptionsPanel(IServiceProvider serviceProvider)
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
                Background = Brushes.Transparent,
                Padding = new Thickness(4),
                BorderBrush = Brushes.Transparent,
                BorderThickness = new Thickness(0)
            };
            optionsButton.Classes.Add("img");
            // The button shows only while the data context reports IsMouseOver, the same flag that
            // reveals the first pin button.
            optionsButton.Bind(Visual.IsVisibleProperty, new Binding("IsMouseOver"));
            ToolTip.SetTip(optionsButton, "'CloudPack' Options");

            // Standard show mode with bottom placement opens the menu below the button when it is
            // clicked.
            var menu = new FAMenuFlyout
            {
                Placement = PlacementMode.Bottom,
                ShowMode = FlyoutShowMode.Standard
            };
            menu.Opened += MoreOptionMenu_Opened;
            menu.Closed += MoreOptionMenu_Closed;
            menu.Items.Add(CreateCloudPackMenuItem("Activate All 'CloudPacks'", "ActivateAllCommand", null));
            menu.Items.Add(CreateCloudPackMenuItem("Deativate All 'CloudPacks'", "DeactivateAllCommand", null));
            menu.Items.Add(new MenuFlyoutSeparator());
            menu.Items.Add(CreateCloudPackMenuItem("CloudPack Options", "GoToOptionCommand", null));
            menu.Items.Add(new MenuFlyoutSeparator());
            menu.Items.Add(CreateCloudPackMenuItem("Remove 'CloudPacks' Node", "RemoveNodeCommand", null));
            menu.Items.Add(new MenuFlyoutSeparator());
            // The pin and unpin items share PinNodeCommand and bind opposite IsPinned values, so
            // only the one matching the current state appears.
            menu.Items.Add(CreateCloudPackMenuItem("Pin 'CloudPacks' Node", "PinNodeCommand", "!IsPinned"));
            menu.Items.Add(CreateCloudPackMenuItem("Unpin 'CloudPacks' Node", "PinNodeCommand", "IsPinned"));
            optionsButton.Flyout = menu;

            var grid = new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 0, 10, 0)
            };
            grid.Children.Add(optionsButton);
            return grid;
        }

        /// <summary>
        /// A null visibilityPath leaves the item always visible; commandPath is bound against the
        /// data context like the other bindings.
        /// </summary>
        private static MenuFlyoutItem CreateCloudPackMenuItem(string text, string commandPath, string visibilityPath)
        {
            var item = new MenuFlyoutItem { Text = text };
            if (visibilityPath != null)
                item.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
            item.Bind(MenuFlyoutItem.CommandProperty, new Binding(commandPath));
            return item;
        }
    }
}

/*
 * Builds the header row of the favorites search tree section entirely in code rather than markup.
 * BuildFavoriteSearchHeader creates one single-cell Grid and stacks the pieces in it: two pin
 * buttons, a hidden expander image, a count ball, a centred title and a right-aligned options
 * button. Each piece is placed only by alignment and margins, and later children draw over earlier
 * ones. The header's state comes from Bindings resolved against the inherited DataContext
 * (IsMouseOver, IsPinned, IsExpanded, Children.Count, Title, FontSize, BallOpacity and the
 * commands). Colours come from dynamic theme resources, so they follow theme changes without
 * rebuilding. SVG icons are loaded from the application's embedded assets.
 */
using Avalonia.Controls;
using System;
using System.IO.IsolatedStorage;
using Avalonia.Markup.Xaml;
using System.Threading.Channels;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Controls.Primitives;
using Avalonia;
using Avalonia.Threading;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Svg.Skia;
using FluentAvalonia.UI.Controls;

namespace elvezo.Views.NodeTree
{
    public partial class CommonTreeDataGridView : GlobalUserControl
    {
        /// <summary>
        /// Geometry for the pin icon shown only while hovering an unpinned header; FavoriteSearchPinnedGeometry
        /// is the same outline turned a quarter turn, drawn while pinned.
        /// </summary>
        private const string FavoriteSearchPinGeometry = "m1119 0 0 218.834 1121.5042 0 177.2397 0 46.8138 0 0 673.827 0 416.57 0 32.417-1345.5577 0 0 230.153-224.0546 0 0-672.133-894.3935 0 0-225.764 894.3935 0 0-673.904zm1121.4996 444.598-1121.4996 0 0 448.063 1121.4996 0 0-448.063z";
        private const string FavoriteSearchPinnedGeometry = "m0 1345.575 218.834 0 0-1121.5042 0-177.2397 0-46.8138 673.827 0 416.57 0 32.417 0 0 1345.5577 230.153 0 0 224.0546-672.133 0 0 894.3935-225.764 0 0-894.3935-673.904 0 0-224.0546zm444.598-1121.4996 0 1121.4996 448.063 0 0-1121.4996-448.063 0z";

        private Control BuildFavoriteSearchHeader()
        {
            // The grid defines no rows or columns, so every child shares one cell and overlaps the
            // others; changing a margin or alignment below moves that element relative to all the
            // rest.
            var grid = new Grid
            {
                Height = 32,
                Name = "grdFavoriteSearch",
                Focusable = false
            };
            // The grid gets its own NameScope and registers itself in it, so a lookup for
            // "grdFavoriteSearch" resolves within this header even though no XAML loader created
            // it.
            var nameScope = new NameScope();
            NameScope.SetNameScope(grid, nameScope);
            nameScope.Register("grdFavoriteSearch", grid);
            // DynamicResourceExtension, unlike a value read once, keeps the background tied to the
            // theme resource, so a theme switch repaints the header.
            grid.Bind(Panel.BackgroundProperty, new DynamicResourceExtension("SolidBackgroundFillColorBaseBrush"));

            // The first button shows while hovered, but its outline hides while pinned; the second
            // button shows while pinned. So a pinned header shows only the pinned outline, and an
            // unpinned one shows the pin outline only on hover. The second is added later, so
            // where both are visible it sits on top and takes the click; both bind the same
            // command.
            grid.Children.Add(CreateFavoriteSearchPinButton("IsMouseOver", FavoriteSearchPinGeometry, "!IsPinned"));
            grid.Children.Add(CreateFavoriteSearchPinButton("IsPinned", FavoriteSearchPinnedGeometry, null));

            var expanderImage = new Image
            {
                Source = LoadFavoriteSearchSvgImage("/Assets/NodeTree/BHExpanderClosed.svg"),
                Width = 10,
                Height = 10,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(14, 0, 0, 0),
                Opacity = 0.6,
                VerticalAlignment = VerticalAlignment.Center,
                IsVisible = false
            };
            // The expander image starts hidden, and nothing here changes its IsVisible.
            grid.Children.Add(expanderImage);

            // The add order sets the z-order: the title and options button are drawn above the pin
            // buttons and the ball where they overlap.
            grid.Children.Add(CreateFavoriteSearchCountBall());
            grid.Children.Add(CreateFavoriteSearchTitlePanel());
            grid.Children.Add(CreateMoreOptionsButton());

            return grid;
        }

        /// <summary>
        /// visibilityPath controls the whole button, while pathVisibilityPath (null means no
        /// binding) controls only the outline inside it, leaving the empty button visible but
        /// blank.
        /// </summary>
        private static Button CreateFavoriteSearchPinButton(string visibilityPath, string geometry, string pathVisibilityPath)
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
            // A Binding without a Source resolves against the DataContext inherited from wherever
            // the header is placed, not against the button's own properties.
            button.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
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
            {
                path.Bind(Visual.IsVisibleProperty, new Binding(pathVisibilityPath));
            }

            var pathGrid = new Grid();
            pathGrid.Children.Add(path);

            // The Viewbox scales the geometry's large coordinate space down to the 14 by 14
            // button, so the path data never needs resizing.
            button.Content = new Viewbox
            {
                Width = 14,
                Height = 14,
                Child = pathGrid
            };
            return button;
        }

        /// <summary>
        /// The ball shows the child count inside a circle and only while the node is collapsed
        /// (!IsExpanded). BallOpacity, a bound value, lets the data context dim it.
        /// </summary>
        private static Viewbox CreateFavoriteSearchCountBall()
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

            var ballGrid = new Grid
            {
                Margin = new Thickness(2)
            };

            // Two arcs of radius 12, from (0,12) to (24,12) and back, draw a full circle 24 units
            // wide. The Viewbox then scales it into the 20 by 20 ball minus the 2-unit margin.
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
            // Children.Count is bound straight to IsVisible, relying on the binding's
            // number-to-boolean conversion. For example, a count of 3 shows "3", and a count of 0
            // hides the number.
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
            // This is the negated form of the count binding, so exactly one of the two texts is
            // visible. For example, a count of 0 shows "--" in place of "0".
            emptyText.Bind(Visual.IsVisibleProperty, new Binding("!Children.Count"));
            emptyText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SystemAccentColor"));
            emptyText.Bind(TextBlock.FontSizeProperty, new Binding("FontSize"));
            ballGrid.Children.Add(emptyText);

            ball.Child = ballGrid;
            return ball;
        }

        /// <summary>
        /// The panel is centred in the shared cell, so the icon and title stay centred over the
        /// whole header width whatever sits at the left and right edges.
        /// </summary>
        private static StackPanel CreateFavoriteSearchTitlePanel()
        {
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
                Source = LoadFavoriteSearchSvgImage("/Assets/NodeTree/BHFavorites.svg")
            });

            var titleText = new TextBlock
            {
                Margin = new Thickness(10, 0, 0, 0),
                Opacity = 0.6,
                VerticalAlignment = VerticalAlignment.Center
            };
            titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
            titleText.Bind(TextBlock.FontSizeProperty, new Binding("FontSize"));
            titlePanel.Children.Add(titleText);

            return titlePanel;
        }

        /// <summary>
        /// Unlike the other builders, this one is an instance method because the flyout's Opened
        /// and Closed events are wired to this control's handlers.
        /// </summary>
        private Button CreateMoreOptionsButton()
        {
            var moreButton = new Button
            {
                Content = new Image { Source = LoadFavoriteSearchSvgImage("/Assets/BHMoreSimple.svg") },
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
            // The options button appears only while the bound IsMouseOver is true, matching the
            // hover-only pin button.
            moreButton.Bind(Visual.IsVisibleProperty, new Binding("IsMouseOver"));
            moreButton.Classes.Add("img");
            ToolTip.SetTip(moreButton, "'Favorites Search' Options");

            var menu = new FAMenuFlyout
            {
                Placement = PlacementMode.Bottom,
                ShowMode = FlyoutShowMode.Standard
            };
            menu.Opened += MoreOptionMenu_Opened;
            menu.Closed += MoreOptionMenu_Closed;

            // Items without a visibility path are always shown. The separators stay visible in all
            // states.
            menu.Items.Add(CreateFavoriteSearchMenuItem("Remove All 'Favorites'", "RemoveAllCommand", null));
            menu.Items.Add(new MenuFlyoutSeparator());
            menu.Items.Add(CreateFavoriteSearchMenuItem("Remove 'Favorites' Node", "RemoveNodeCommand", null));
            menu.Items.Add(new MenuFlyoutSeparator());
            // Both pin items call PinNodeCommand; the IsPinned binding on each picks which label
            // shows, so the menu offers Pin or Unpin but never both.
            menu.Items.Add(CreateFavoriteSearchMenuItem("Pin 'Favorites' Node", "PinNodeCommand", "!IsPinned"));
            menu.Items.Add(CreateFavoriteSearchMenuItem("Unpin 'Favorites' Node", "PinNodeCommand", "IsPinned"));

            moreButton.Flyout = menu;
            return moreButton;
        }

        /// <summary>
        /// A null visibilityPath leaves the item at its default visibility instead of binding it.
        /// </summary>
        private static MenuFlyoutItem CreateFavoriteSearchMenuItem(string text, string commandPath, string visibilityPath)
        {
            var item = new MenuFlyoutItem
            {
                Text = text
            };
            if (visibilityPath != null)
            {
                item.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
            }
            item.Bind(MenuFlyoutItem.CommandProperty, new Binding(commandPath));
            return item;
        }

        private static SvgImage LoadFavoriteSearchSvgImage(string path)
        {
            return new SvgImage
            {
                Source = SvgSource.Load(path, new Uri("avares://elvezo/"))
            };
        }
    }
}

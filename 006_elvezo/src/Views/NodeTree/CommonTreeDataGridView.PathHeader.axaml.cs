/*
 * Builds the header row of the 'Path' node in the tree grid in code, as a 32-pixel Grid whose
 * children all overlap in one cell and are placed by their alignment and margin. It holds a pin
 * toggle, a child-count ball, an icon and title, and add and options buttons. Each visual binds to
 * properties resolved against the inherited DataContext, such as IsPinned, IsMouseOver,
 * IsExpanded, Children.Count and Title. Both pin buttons and both pin menu items run
 * PinNodeCommand. SVG icons load through LoadPathSvg, which resolves assembly-relative paths
 * against the avares base URI.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Svg.Skia;
using FluentAvalonia.UI.Controls;


namespace elvezo.Views.NodeTree
{
    public partial class CommonTreeDataGridView : GlobalUserControl
    {
        /// <summary>
        /// Base URI for the avares scheme, so relative asset paths like "/Assets/..." resolve
        /// inside the elvezo assembly.
        /// </summary>
        private static readonly Uri PathAssetBaseUri = new Uri("avares://elvezo/");

        /// <summary>
        /// Path markup for the glyph that appears on hover while the node is unpinned. The Viewbox
        /// in CreatePathPinButton scales it down to 14 pixels, so its large coordinates need no
        /// adjusting.
        /// </summary>
        private const string UnpinnedGlyph = "m1119 0 0 218.834 1121.5042 0 177.2397 0 46.8138 0 0 673.827 0 416.57 0 32.417-1345.5577 0 0 230.153-224.0546 0 0-672.133-894.3935 0 0-225.764 894.3935 0 0-673.904zm1121.4996 444.598-1121.4996 0 0 448.063 1121.4996 0 0-448.063z";

        private const string PinnedGlyph = "m0 1345.575 218.834 0 0-1121.5042 0-177.2397 0-46.8138 673.827 0 416.57 0 32.417 0 0 1345.5577 230.153 0 0 224.0546-672.133 0 0 894.3935-225.764 0 0-894.3935-673.904 0 0-224.0546zm444.598-1121.4996 0 1121.4996 448.063 0 0-1121.4996-448.063 0z";

        /// <summary>
        /// SVG path markup for the count ball. It is only stroked, never filled, and the 20-pixel
        /// Viewbox in CreatePathChildCountBall sets its final size.
        /// </summary>
        private const string PathBallGeometry = "M0,12a12,12 0 1,1 24,0a12,12 0 1,1 -24,0";

        /// <summary>
        /// Children are added in paint order, so later ones draw over earlier ones where they
        /// overlap. The flyout set on the options button needs instance event handlers, which is
        /// why this method is not static.
        /// </summary>
        private Control BuildPathNodeHeader()
        {
            var grdPath = new Grid
            {
                Name = "grdPath",
                Height = 32,
                Focusable = false
            };
            // A dynamic resource is used rather than a fixed brush, so the background follows
            // theme changes while the view is open.
            grdPath.Bind(Panel.BackgroundProperty, new DynamicResourceExtension("SolidBackgroundFillColorBaseBrush"));

            // Both pin buttons sit at the same left spot. The first shows on hover with its glyph
            // only while unpinned. The second shows whenever the node is pinned and, being added
            // later, draws on top. When the row is pinned and hovered, both are visible, but only
            // the pinned glyph is drawn.
            grdPath.Children.Add(CreatePathPinButton("IsMouseOver", UnpinnedGlyph, "!IsPinned"));
            grdPath.Children.Add(CreatePathPinButton("IsPinned", PinnedGlyph, null));

            grdPath.Children.Add(new Image
            {
                Source = LoadPathSvg("/Assets/NodeTree/BHExpanderClosed.svg"),
                Width = 10,
                Height = 10,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(14, 0, 0, 0),
                Opacity = 0.6,
                VerticalAlignment = VerticalAlignment.Center,
                IsVisible = false
            });

            // The ball and the title panel go between the pin area on the left and the action
            // buttons on the right.
            grdPath.Children.Add(CreatePathChildCountBall());
            grdPath.Children.Add(CreatePathTitlePanel());

            // Both action buttons align right, and their right margins set them side by side. The
            // 20-pixel options button covers 10 to 30 pixels from the edge, and the 24-pixel add
            // button covers 30 to 54.
            var addButton = CreateIconButton("/Assets/BHPlusThin.svg", 24, new Thickness(0, 0, 30, 0), "Add 'Path'");
            addButton.Bind(Button.CommandProperty, new Binding("AddPathCommand"));
            grdPath.Children.Add(addButton);

            var moreButton = CreateIconButton("/Assets/BHMoreSimple.svg", 20, new Thickness(0, 0, 10, 0), "'Path' Options");
            // The menu receives the button it hangs from, so BindOptionMenuItems can relate its
            // items to that anchor.
            moreButton.Flyout = CreateMoreOptionMenu(moreButton);
            grdPath.Children.Add(moreButton);

            return grdPath;
        }

        /// <summary>
        /// visibleBinding controls when the button shows. glyphVisibleBinding, when not null, also
        /// gates the glyph itself, so a button can stay present while drawing nothing.
        /// </summary>
        private static Button CreatePathPinButton(string visibleBinding, string glyph, string glyphVisibleBinding)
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
                Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                Padding = new Thickness(0),
                BorderBrush = new ImmutableSolidColorBrush(0x00FFFFFFu),
                BorderThickness = new Thickness(0)
            };
            button.Classes.Add("img");
            button.Bind(Visual.IsVisibleProperty, new Binding(visibleBinding));
            button.Bind(Button.CommandProperty, new Binding("PinNodeCommand"));
            ToolTip.SetTip(button, "Pin 'Import'");

            var path = new Path
            {
                Data = Geometry.Parse(glyph),
                StrokeJoin = PenLineJoin.Round,
                StrokeThickness = 2,
                VerticalAlignment = VerticalAlignment.Center
            };
            path.Bind(Shape.FillProperty, new DynamicResourceExtension("SystemAccentColor"));
            // With a null binding, the glyph is always drawn whenever its button is visible.
            if (glyphVisibleBinding != null)
            {
                path.Bind(Visual.IsVisibleProperty, new Binding(glyphVisibleBinding));
            }

            var glyphGrid = new Grid();
            glyphGrid.Children.Add(path);

            // The Viewbox scales the large glyph geometry down to fit the 14-by-14 button.
            button.Content = new Viewbox
            {
                Width = 14,
                Height = 14,
                Child = glyphGrid
            };

            return button;
        }

        /// <summary>
        /// Shows the child count inside an accent-colored ring while the node is collapsed.
        /// </summary>
        private static Viewbox CreatePathChildCountBall()
        {
            var ball = new Path
            {
                Data = Geometry.Parse(PathBallGeometry),
                StrokeJoin = PenLineJoin.Round,
                StrokeThickness = 2,
                VerticalAlignment = VerticalAlignment.Center
            };
            ball.Bind(Shape.StrokeProperty, new DynamicResourceExtension("SystemAccentColor"));

            var countText = CreatePathBallText();
            // The count text and the "--" text swap on the same count value. For a count of 3, the
            // number shows and the "--" is hidden. For 0, the negated binding flips this, so the
            // "--" shows instead. This relies on the binding turning the integer into a boolean.
            countText.Bind(TextBlock.TextProperty, new Binding("Children.Count"));
            countText.Bind(Visual.IsVisibleProperty, new Binding("Children.Count"));

            var emptyText = CreatePathBallText();
            emptyText.Text = "--";
            emptyText.Bind(Visual.IsVisibleProperty, new Binding("!Children.Count"));

            var ballGrid = new Grid
            {
                Margin = new Thickness(2)
            };
            ballGrid.Children.Add(ball);
            ballGrid.Children.Add(countText);
            ballGrid.Children.Add(emptyText);

            var viewbox = new Viewbox
            {
                Width = 20,
                Height = 20,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(20, 0, 0, 0),
                Child = ballGrid
            };
            // BallOpacity comes from the DataContext and fades the whole ball. It is also hidden
            // once the node is expanded.
            viewbox.Bind(Visual.OpacityProperty, new Binding("BallOpacity"));
            viewbox.Bind(Visual.IsVisibleProperty, new Binding("!IsExpanded"));

            return viewbox;
        }

        /// <summary>
        /// Both texts in the ball share this styling. Their size follows the DataContext FontSize,
        /// and the Viewbox then scales the result.
        /// </summary>
        private static TextBlock CreatePathBallText()
        {
            var textBlock = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            textBlock.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SystemAccentColor"));
            // Binding FontSize to the DataContext lets the ball text track the same size as the
            // row title.
            textBlock.Bind(TextBlock.FontSizeProperty, new Binding("FontSize"));
            return textBlock;
        }

        private static StackPanel CreatePathTitlePanel()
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
                Source = LoadPathSvg("/Assets/NodeTree/BHPaths.svg")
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
        /// Shared factory for the right-side action buttons. They show only while the row reports
        /// IsMouseOver, and the "img" class lets styles target them.
        /// </summary>
        private static Button CreateIconButton(string svgPath, double size, Thickness margin, string tip)
        {
            var button = new Button
            {
                Content = new Image { Source = LoadPathSvg(svgPath) },
                Focusable = false,
                Height = size,
                Width = size,
                Opacity = 0.7,
                VerticalAlignment = VerticalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = margin,
                Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                Padding = new Thickness(4),
                BorderBrush = new ImmutableSolidColorBrush(0x00FFFFFFu),
                BorderThickness = new Thickness(0)
            };
            button.Bind(Visual.IsVisibleProperty, new Binding("IsMouseOver"));
            button.Classes.Add("img");
            ToolTip.SetTip(button, tip);
            return button;
        }

        /// <summary>
        /// The Opened and Closed handlers are attached before the items are added. The flyout shows
        /// below its anchor.
        /// </summary>
        private FAMenuFlyout CreateMoreOptionMenu(Control anchor)
        {
            var menu = new FAMenuFlyout
            {
                Placement = PlacementMode.Bottom,
                ShowMode = FlyoutShowMode.Standard
            };
            menu.Opened += MoreOptionMenu_Opened;
            menu.Closed += MoreOptionMenu_Closed;

            // The two pin items are mutually exclusive through IsPinned, so the menu offers only
            // the action that applies. Both run the same command as the pin buttons.
            menu.Items.Add(CreatePathPinMenuItem("Pin 'Paths' Node", "!IsPinned"));
            menu.Items.Add(CreatePathPinMenuItem("Unpin 'Paths' Node", "IsPinned"));
            BindOptionMenuItems(menu, anchor);

            return menu;
        }

        /// <summary>
        /// The item's visibility is bound to its condition, so the menu always lists exactly one of
        /// the pin and unpin entries.
        /// </summary>
        private static MenuFlyoutItem CreatePathPinMenuItem(string text, string visibleBinding)
        {
            var item = new MenuFlyoutItem
            {
                Text = text
            };
            item.Bind(Visual.IsVisibleProperty, new Binding(visibleBinding));
            item.Bind(MenuFlyoutItem.CommandProperty, new Binding("PinNodeCommand"));
            return item;
        }

        private static IImage LoadPathSvg(string path)
        {
            // The path is resolved against PathAssetBaseUri, so callers pass assembly-relative paths.
            return new SvgImage { Source = SvgSource.Load(path, PathAssetBaseUri) };
        }
    }
}

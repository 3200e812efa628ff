/*
 * Builds, in code, the header row for the 'Import' node of the tree grid. It is a single 32-pixel
 * Grid whose parts are all added to its one cell and placed by alignment and margins, so they
 * overlap rather than flowing. Nearly every part is bound by path to the header's data context:
 * visibility to flags such as IsMouseOver, IsPinned and IsExpanded, and actions to commands such
 * as PinNodeCommand. Several items are shown or hidden through a version converter looked up from
 * resources. Icons are SVG assets resolved against the application's avares base URI.
 */
using Avalonia.Controls;
using System;
using System.Linq;
using Avalonia.Styling;
using DynamicData;
using elvezo.Model;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Controls.Selection;
using ReactiveUI;
using Avalonia.Controls.Models.TreeDataGrid;
using Microsoft.Extensions.DependencyInjection;
using Avalonia.Layout;
using Avalonia;
using Avalonia.VisualTree;
using Avalonia.Controls.Shapes;
using elvezo.ViewModels;
using Avalonia.Threading;
using ReactiveUI;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Svg.Skia;
using FluentAvalonia.UI.Controls;

namespace elvezo.Views.NodeTree
{
    public partial class CommonTreeDataGridView : GlobalUserControl
    {
        private static readonly Uri ImportAssetsBaseUri = new Uri("avares://elvezo/");

        /// <summary>
        /// Creates a fresh header each call, so no controls are shared between calls; the children
        /// are added in order and later children draw over earlier ones in the shared cell.
        /// </summary>
        private Control BuildImportNodeHeader()
        {
            var grdImport = new Grid
            {
                Name = "grdImport",
                Height = 32,
                Focusable = false
            };
            // Gives the header its own name scope and registers the grid in it, so a lookup by the
            // name "grdImport" from inside this header finds this grid.
            var nameScope = new NameScope();
            NameScope.SetNameScope(grdImport, nameScope);
            nameScope.Register("grdImport", grdImport);
            // Dynamic resource, so the background follows theme changes after the header is built.
            grdImport.Bind(Panel.BackgroundProperty, new DynamicResourceExtension("SolidBackgroundFillColorBaseBrush"));

            // First pin button shows only while hovered, and its icon is bound to "!IsPinned".
            // When the node is already pinned and hovered, this button stays visible but blank,
            // and the second button shows the pinned icon instead.
            grdImport.Children.Add(CreateImportPinButton("IsMouseOver",
                "m1119 0 0 218.834 1121.5042 0 177.2397 0 46.8138 0 0 673.827 0 416.57 0 32.417-1345.5577 0 0 230.153-224.0546 0 0-672.133-894.3935 0 0-225.764 894.3935 0 0-673.904zm1121.4996 444.598-1121.4996 0 0 448.063 1121.4996 0 0-448.063z",
                "!IsPinned"));
            // Second pin button shows whenever IsPinned is true, hovered or not; a null icon path
            // leaves its icon always visible. Both buttons run the same PinNodeCommand.
            grdImport.Children.Add(CreateImportPinButton("IsPinned",
                "m0 1345.575 218.834 0 0-1121.5042 0-177.2397 0-46.8138 673.827 0 416.57 0 32.417 0 0 1345.5577 230.153 0 0 224.0546-672.133 0 0 894.3935-225.764 0 0-894.3935-673.904 0 0-224.0546zm444.598-1121.4996 0 1121.4996 448.063 0 0-1121.4996-448.063 0z",
                null));
            grdImport.Children.Add(CreateImportChildCountBall());
            grdImport.Children.Add(CreateImportTitlePanel());
            grdImport.Children.Add(CreateAddImportPanel());
            grdImport.Children.Add(CreateImportOptionsButton());

            return grdImport;
        }

        /// <summary>
        /// visiblePath drives the button's visibility, and iconVisiblePath, when not null,
        /// separately drives the icon inside it.
        /// </summary>
        private static Button CreateImportPinButton(string visiblePath, string iconData, string iconVisiblePath)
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
            // Bindings with no source resolve against the inherited DataContext; a leading "!"
            // negates the bound value.
            button.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));
            button.Bind(Button.CommandProperty, new Binding("PinNodeCommand"));
            ToolTip.SetTip(button, "Pin 'Import'");

            var icon = new Path
            {
                Data = Geometry.Parse(iconData),
                StrokeJoin = PenLineJoin.Round,
                StrokeThickness = 2,
                VerticalAlignment = VerticalAlignment.Center
            };
            icon.Bind(Shape.FillProperty, new DynamicResourceExtension("SystemAccentColor"));
            if (iconVisiblePath != null)
                icon.Bind(Visual.IsVisibleProperty, new Binding(iconVisiblePath));

            // The icon sits in a Grid inside a 14x14 Viewbox, which scales the path data's large
            // coordinates down to button size.
            var iconGrid = new Grid();
            iconGrid.Children.Add(icon);
            button.Content = new Viewbox
            {
                Width = 14,
                Height = 14,
                Child = iconGrid
            };
            return button;
        }

        /// <summary>
        /// Count badge, shown only while the node is collapsed, with its opacity taken from
        /// BallOpacity.
        /// </summary>
        private static Viewbox CreateImportChildCountBall()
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

            var circle = new Path
            {
                Data = Geometry.Parse("M0,12a12,12 0 1,1 24,0a12,12 0 1,1 -24,0"),
                StrokeJoin = PenLineJoin.Round,
                StrokeThickness = 2,
                VerticalAlignment = VerticalAlignment.Center
            };
            circle.Bind(Shape.StrokeProperty, new DynamicResourceExtension("SystemAccentColor"));
            ballGrid.Children.Add(circle);

            // The number and the "--" placeholder sit in the same cell with opposite visibility.
            // For example, Children.Count 3 makes the number visible and shows "3", while a count
            // of 0 negates to true and shows "--".
            var count = CreateCountText("Children.Count");
            count.Bind(TextBlock.TextProperty, new Binding("Children.Count"));
            ballGrid.Children.Add(count);

            var noCount = CreateCountText("!Children.Count");
            noCount.Text = "--";
            ballGrid.Children.Add(noCount);

            ball.Child = ballGrid;
            return ball;
        }

        /// <summary>
        /// Only the visibility path differs between the two badge texts; colour and font size are
        /// bound the same way for both.
        /// </summary>
        private static TextBlock CreateCountText(string visiblePath)
        {
            var text = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            text.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));
            text.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SystemAccentColor"));
            text.Bind(TextBlock.FontSizeProperty, new Binding("FontSize"));
            return text;
        }

        private static StackPanel CreateImportTitlePanel()
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            // Image and title are centred in the header's full width, independent of the
            // left-aligned pin buttons and badge.
            panel.Children.Add(new Image
            {
                Width = 24,
                Height = 24,
                Opacity = 0.7,
                Source = LoadImportSvgImage("/Assets/NodeTree/BHImports.svg")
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
        /// Right margin of 30 keeps the add button clear of the options button, which sits 10
        /// pixels from the right edge.
        /// </summary>
        private Grid CreateAddImportPanel()
        {
            var panel = new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 0, 30, 0)
            };
            // The wrapper shows only on hover, and the button inside is also gated by the version
            // binding, so both must be true for it to appear.
            panel.Bind(Visual.IsVisibleProperty, new Binding("IsMouseOver"));

            var addButton = new Button
            {
                Content = new Image { Source = LoadImportSvgImage("/Assets/BHPlusThin.svg") },
                Focusable = false,
                Height = 24,
                Width = 24,
                Opacity = 0.7,
                VerticalAlignment = VerticalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Background = Brushes.Transparent,
                Padding = new Thickness(4),
                BorderBrush = Brushes.Transparent,
                BorderThickness = new Thickness(0)
            };
            addButton.Bind(Button.CommandProperty, new Binding("CreateEmptyImportCommand"));
            addButton.Classes.Add("img");
            addButton.Bind(Visual.IsVisibleProperty, CreateVersionBinding());
            ToolTip.SetTip(addButton, "Create Empty 'Import'");
            panel.Children.Add(addButton);

            return panel;
        }

        /// <summary>
        /// Returns the "more" button with its flyout menu already attached. The menu's open and
        /// close events go to MoreOptionMenu_Opened and MoreOptionMenu_Closed.
        /// </summary>
        private Button CreateImportOptionsButton()
        {
            var optionsButton = new Button
            {
                Content = new Image { Source = LoadImportSvgImage("/Assets/BHMoreSimple.svg") },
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
            optionsButton.Classes.Add("img");
            optionsButton.Bind(Visual.IsVisibleProperty, new Binding("IsMouseOver"));
            ToolTip.SetTip(optionsButton, "'Import' Options");

            var menu = new FAMenuFlyout
            {
                Placement = PlacementMode.Bottom,
                ShowMode = FlyoutShowMode.Standard
            };
            menu.Opened += MoreOptionMenu_Opened;
            menu.Closed += MoreOptionMenu_Closed;

            // Items gated by CreateVersionBinding each get their own Binding instance from a
            // separate call.
            var importToDb = CreateImportMenuItem("Import to Database", "SelectFolderToImportCommand");
            importToDb.Bind(Visual.IsVisibleProperty, CreateVersionBinding());
            menu.Items.Add(importToDb);

            var createEmpty = CreateImportMenuItem("Create Empty 'Import'", "CreateEmptyImportCommand");
            createEmpty.Bind(Visual.IsVisibleProperty, CreateVersionBinding());
            menu.Items.Add(createEmpty);

            var createFromDb = CreateImportMenuItem("Create 'Import' from Database", "CreateImportFromDBCommand");
            createFromDb.Bind(Visual.IsVisibleProperty, CreateVersionBinding());
            menu.Items.Add(createFromDb);

            // This separator and the one after the show/hide items use the same version gating as
            // the import items, so they hide along with them.
            var importSeparator = new MenuFlyoutSeparator();
            importSeparator.Bind(Visual.IsVisibleProperty, CreateVersionBinding());
            menu.Items.Add(importSeparator);

            menu.Items.Add(CreateImportMenuItem("Show All 'Imports'", "ShowAllCommand"));
            menu.Items.Add(CreateImportMenuItem("Hide All 'Imports'", "HideAllCommand"));

            var showSeparator = new MenuFlyoutSeparator();
            showSeparator.Bind(Visual.IsVisibleProperty, CreateVersionBinding());
            menu.Items.Add(showSeparator);

            // Starts hidden through a local value, but its check state stays two-way bound to
            // IsIncludeSubfolders.
            var includeSubfolders = new ToggleMenuFlyoutItem
            {
                Text = "//-- Browse Including Subfolders",
                IsVisible = false
            };
            includeSubfolders.Bind(ToggleMenuFlyoutItem.IsCheckedProperty, new Binding("IsIncludeSubfolders"));
            menu.Items.Add(includeSubfolders);

            var ucsOptions = CreateImportMenuItem("UCS/Chunk Options", "GoToUCSChunkOptionsCommand");
            // OptionIcon passes through the "ImageSourceConverter" resource to become the item's
            // icon source.
            ucsOptions.Bind(MenuFlyoutItem.IconSourceProperty, new Binding("OptionIcon")
            {
                Converter = FindImportConverter("ImageSourceConverter")
            });
            ucsOptions.Bind(Visual.IsVisibleProperty, CreateVersionBinding());
            menu.Items.Add(ucsOptions);

            menu.Items.Add(new MenuFlyoutSeparator());

            menu.Items.Add(CreateImportMenuItem("Remove 'Imports' Node", "RemoveNodeCommand"));

            menu.Items.Add(new MenuFlyoutSeparator());

            // Pin and Unpin share PinNodeCommand; the opposite IsPinned bindings mean exactly one
            // of them is visible at a time.
            var pinNode = CreateImportMenuItem("Pin 'Imports' Node", "PinNodeCommand");
            pinNode.Bind(Visual.IsVisibleProperty, new Binding("!IsPinned"));
            menu.Items.Add(pinNode);

            var unpinNode = CreateImportMenuItem("Unpin 'Imports' Node", "PinNodeCommand");
            unpinNode.Bind(Visual.IsVisibleProperty, new Binding("IsPinned"));
            menu.Items.Add(unpinNode);

            optionsButton.Flyout = menu;
            return optionsButton;
        }

        /// <summary>
        /// The command is bound by path, not by value, so the item uses whatever command the data
        /// context exposes when the binding resolves.
        /// </summary>
        private static MenuFlyoutItem CreateImportMenuItem(string text, string commandPath)
        {
            var item = new MenuFlyoutItem { Text = text };
            item.Bind(MenuFlyoutItem.CommandProperty, new Binding(commandPath));
            return item;
        }

        /// <summary>
        /// The Version value is passed through the "VersionConverter" resource with "ultra|stand"
        /// as its parameter, and the result drives visibility.
        /// </summary>
        private Binding CreateVersionBinding()
        {
            return new Binding("Version")
            {
                Converter = FindImportConverter("VersionConverter"),
                ConverterParameter = "ultra|stand"
            };
        }

        /// <summary>
        /// FindResource searches the control and its ancestors first, then the application's
        /// resources. The result is null if the key is missing in both places or is not an
        /// IValueConverter, and the binding is then created without a converter.
        /// </summary>
        private IValueConverter FindImportConverter(string key)
        {
            return (this.FindResource(key) ?? Application.Current?.FindResource(key)) as IValueConverter;
        }

        /// <summary>
        /// The path is relative and is resolved against ImportAssetsBaseUri; a new SvgImage is
        /// created on every call.
        /// </summary>
        private static IImage LoadImportSvgImage(string path)
        {
            return new SvgImage { Source = SvgSource.Load(path, ImportAssetsBaseUri) };
        }
    }
}

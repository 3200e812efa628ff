/*
 * Builds, in code, the cell content for a collection folder row in the tree data grid: a three-row
 * grid with a top drop line, the folder's icon, title and buttons, and a bottom drop line. Every
 * piece binds by path to the row's inherited data context, so visibility, text, brushes and
 * commands all come from the bound item. BuildFolderNode assembles the cell from the helper
 * methods below. It needs a service provider to load the SVG assets and a "BooleanToOpacity"
 * converter resource that this control can find.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Svg.Skia;
using Avalonia.VisualTree;
using FluentAvalonia.UI.Controls;
using System;

namespace elvezo.Views.NodeTree
{
    public partial class CommonTreeDataGridView : GlobalUserControl
    {
        /// <summary>
        /// Fully transparent white: the alpha byte is 00, so it paints nothing. A transparent
        /// brush, unlike a null background, still makes the control hit-testable, so pointer and
        /// drag events register over empty space. One static immutable instance is shared by all
        /// cells.
        /// </summary>
        private static readonly IBrush CollectionFolderTransparentBrush = new ImmutableSolidColorBrush(0x00FFFFFFu);

        /// <summary>
        /// Called once per folder cell, and each call builds a new control tree with its own
        /// flyout. The serviceProvider is used only to load the SVG images.
        /// </summary>
        private Control BuildFolderNode(IServiceProvider serviceProvider)
        {
            // The Auto rows size to their children: row 0 holds the top drop line, row 1 the
            // content and row 2 the bottom drop line.
            var root = new Grid
            {
                RowDefinitions = new RowDefinitions
                {
                    new RowDefinition(new GridLength(0, GridUnitType.Auto)),
                    new RowDefinition(new GridLength(0, GridUnitType.Auto)),
                    new RowDefinition(new GridLength(0, GridUnitType.Auto))
                },
                Focusable = true,
                Background = CollectionFolderTransparentBrush,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };

            // Each menu item binds its Command by property name on the data context. If a path
            // doesn't resolve, that item gets no command.
            var moreOptionMenu = new FAMenuFlyout
            {
                Placement = PlacementMode.Bottom,
                ShowMode = FlyoutShowMode.Standard
            };
            // These handlers are attached to every flyout instance built here.
            moreOptionMenu.Opened += MoreOptionMenu_Opened;
            moreOptionMenu.Closed += MoreOptionMenu_Closed;
            moreOptionMenu.Items.Add(CreateCollectionFolderMenuItem("Rename Folder", "RenameFolderCommand"));
            moreOptionMenu.Items.Add(CreateCollectionFolderMenuItem("Create Sub Folder", "AddFolderCommand"));
            moreOptionMenu.Items.Add(new MenuFlyoutSeparator());
            moreOptionMenu.Items.Add(CreateCollectionFolderMenuItem("Remove Folder", "RemoveFolderCommand"));
            moreOptionMenu.Items.Add(CreateCollectionFolderMenuItem("Mark All UnTransferred", "MarkAsUnTransferedCommand"));
            moreOptionMenu.Items.Add(CreateCollectionFolderMenuItem("Show Contents (if in current DB)", "ShowContentsCommand"));
            moreOptionMenu.Items.Add(CreateCollectionFolderMenuItem("Make Root Collection", "MakeRootCollectionCommand"));
            moreOptionMenu.Items.Add(new MenuFlyoutSeparator());
            moreOptionMenu.Items.Add(CreateCollectionFolderMenuItem("Sort Folder", "SortFolderCommand"));
            root.ContextFlyout = moreOptionMenu;

            // The drop lines sit in the outer rows, above and below the content. Each gets its own
            // visibility and brush property paths.
            root.Children.Add(CreateDropLine("borderTop", 0, "IsVisibleTopBorder", "TopDropLineBrush"));
            root.Children.Add(CreateDropLine("borderBottom", 2, "IsVisibleBottomBorder", "BottomDropLineBrush"));

            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                // Taken by the pointer across the whole row (between the title's letters too), so a drop
                // there reaches this row's drop target rather than the row grid, which takes no drops.
                Background = CollectionFolderTransparentBrush,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetRow(content, 1);
            // The content panel accepts drops, as each drop line does.
            DragDrop.SetAllowDrop(content, true);

            var folderIcons = new Grid();
            // Both icons share one grid cell. "!IsExpanded" is Avalonia's negated binding, so for
            // a boolean IsExpanded exactly one icon shows: closed when collapsed, open when
            // expanded.
            folderIcons.Children.Add(CreateFolderIcon(serviceProvider, "/Assets/BHFolder.svg", "!IsExpanded"));
            folderIcons.Children.Add(CreateFolderIcon(serviceProvider, "/Assets/BHFolderOpen.svg", "IsExpanded"));
            content.Children.Add(folderIcons);

            var title = new TextBlock
            {
                Margin = new Thickness(8, 0, 8, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.Bind(TextBlock.FontSizeProperty, new Binding("FontSize"));
            // The title fades according to IsEnabledText through the BooleanToOpacity converter,
            // with no converter parameter.
            title.Bind(Visual.OpacityProperty, CreateOpacityBinding("IsEnabledText", null));
            content.Children.Add(title);

            // These buttons bind IsVisible to IsMouseOver, so they appear only while that property
            // is true.
            content.Children.Add(CreateIconButton(serviceProvider, "/Assets/BHFolderAdd.svg", "AddFolderCommand", "Add Folder", new Thickness(0)));
            content.Children.Add(CreateIconButton(serviceProvider, "/Assets/BHDeleteXThin.svg", "RemoveFolderCommand", "Remove Folder", new Thickness(4, 0, 0, 0)));

            root.Children.Add(content);
            return root;
        }

        private static MenuFlyoutItem CreateCollectionFolderMenuItem(string text, string commandPath)
        {
            var item = new MenuFlyoutItem { Text = text };
            item.Bind(MenuFlyoutItem.CommandProperty, new Binding(commandPath));
            return item;
        }

        /// <summary>
        /// Opacity is used rather than IsVisible so the 4-pixel line always keeps its place in
        /// layout. The row height then doesn't jump when a line shows. The "0.00001" parameter is
        /// handed to the converter.
        /// </summary>
        private Border CreateDropLine(string name, int row, string visibilityPath, string brushPath)
        {
            var line = new Border
            {
                Name = name,
                BorderThickness = new Thickness(1),
                Height = 4,
                CornerRadius = new CornerRadius(2),
                Margin = new Thickness(0, 0, 20, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            Grid.SetRow(line, row);
            DragDrop.SetAllowDrop(line, true);
            line.Bind(Visual.OpacityProperty, CreateOpacityBinding(visibilityPath, "0.00001"));
            // Background and border use the same brush, so the line draws as one solid rounded
            // bar.
            line.Bind(Border.BackgroundProperty, new Binding(brushPath));
            line.Bind(Border.BorderBrushProperty, new Binding(brushPath));
            return line;
        }

        private static Image CreateFolderIcon(IServiceProvider serviceProvider, string svgPath, string visibilityPath)
        {
            // The "as IImage" cast yields a null Source if the extension returns anything else,
            // which leaves the image blank.
            var icon = new Image
            {
                Width = 18,
                Height = 18,
                Opacity = 0.6,
                Source = new SvgImageExtension(svgPath).ProvideValue(serviceProvider) as IImage
            };
            icon.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
            return icon;
        }

        private static Button CreateIconButton(IServiceProvider serviceProvider, string svgPath, string commandPath, string tip, Thickness margin)
        {
            // Focusable is false so clicking a button doesn't move keyboard focus onto it. The
            // transparent background, border and zero padding leave only the 14×14 image visible.
            var button = new Button
            {
                Content = new Image { Source = new SvgImageExtension(svgPath).ProvideValue(serviceProvider) as IImage },
                Margin = margin,
                Focusable = false,
                Height = 14,
                Width = 14,
                Opacity = 0.7,
                VerticalAlignment = VerticalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Background = CollectionFolderTransparentBrush,
                Padding = new Thickness(0),
                BorderBrush = CollectionFolderTransparentBrush,
                BorderThickness = new Thickness(0)
            };
            button.Bind(Visual.IsVisibleProperty, new Binding("IsMouseOver"));
            button.Bind(Button.CommandProperty, new Binding(commandPath));
            // The "img" class lets styles select these buttons.
            button.Classes.Add("img");
            ToolTip.SetTip(button, tip);
            return button;
        }

        /// <summary>
        /// Instance method because FindResource searches from this control up through its resources
        /// and the application's. If the key isn't found or isn't an IValueConverter, Converter is
        /// null and the bound value goes through unconverted.
        /// </summary>
        private Binding CreateOpacityBinding(string path, object parameter)
        {
            return new Binding(path)
            {
                Converter = this.FindResource("BooleanToOpacity") as IValueConverter,
                ConverterParameter = parameter
            };
        }
    }
}

/*
 * Builds the visual content of one import row in the node tree: a five-column grid holding the
 * status icons, the title, and the hover and rescan buttons, plus a right-click menu of import
 * commands. Every binding is created without a source, so each one resolves against the
 * DataContext the row item carries. The service provider passed in must supply the root object,
 * which must be the owning CommonTreeDataGridView, and it also resolves the static resources and
 * the SVG assets. The root view's handlers are attached to the menu's open and close events, so
 * they run for every row built here.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Svg.Skia;
using System.ComponentModel;
using System.Windows;
using Dock.Model.Controls;
using Dock.Model.Core;
using Dock.Model.Mvvm.Controls;
using FluentAvalonia.UI.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Controls.Converters;

using elvezo.Model;
using elvezo.Helper;
using TagLib.Mpeg;
using elvezo.Tcp;

namespace elvezo.Views.NodeTree
{
    public partial class CommonTreeDataGridView : GlobalUserControl
    {
        private partial class XamlClosure_12
        {
            /// <summary>
            /// Returns a new grid on every call, so each row gets its own controls, menu and
            /// bindings that share no state with other rows.
            /// </summary>
            public static object Build_57(IServiceProvider serviceProvider)
            {
                // If the provider has no IRootObjectProvider, the null-forgiving dereference on
                // the next line throws. If the root is some other type, the cast throws instead.
                var rootObjectProvider = serviceProvider.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider;
                var view = (CommonTreeDataGridView)rootObjectProvider!.RootObject;

                // Static, so it captures nothing. The command path is resolved against the menu
                // item's DataContext when the binding becomes active, not when the item is
                // created.
                static FluentAvalonia.UI.Controls.MenuFlyoutItem CreateMenuItem(string text, string commandPath)
                {
                    var item = new FluentAvalonia.UI.Controls.MenuFlyoutItem();
                    item.Text = text;
                    item.Bind(FluentAvalonia.UI.Controls.MenuFlyoutItem.CommandProperty, new Binding(commandPath));
                    return item;
                }

                // Captures serviceProvider so the SVG markup extension can resolve the asset path
                // with the same context as the rest of the tree.
                object CreateSvgContent(string path)
                {
                    object value = new SvgImageExtension(path).ProvideValue(serviceProvider);
                    // An IImage result is wrapped in an Image control so it can serve as button
                    // content. Any other result is returned unchanged and used as content as it
                    // is.
                    return value is IImage image ? new Avalonia.Controls.Image { Source = image } : value;
                }

                // Column 0 holds the status icons, column 1 takes the remaining width for the
                // title, and columns 2 to 4 hold the action buttons, each sized to its content.
                var grid = new Grid();
                var columns = new ColumnDefinitions();
                columns.Add(new ColumnDefinition(new GridLength(0, GridUnitType.Auto)));
                columns.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
                columns.Add(new ColumnDefinition(new GridLength(0, GridUnitType.Auto)));
                columns.Add(new ColumnDefinition(new GridLength(0, GridUnitType.Auto)));
                columns.Add(new ColumnDefinition(new GridLength(0, GridUnitType.Auto)));
                grid.ColumnDefinitions = columns;
                grid.Margin = new Thickness(0, 0, 16, 0);
                grid.Background = new ImmutableSolidColorBrush(0x00FFFFFFu);
                grid.HorizontalAlignment = HorizontalAlignment.Stretch;
                // Allows the row to accept drops. The drag-drop handling itself is not attached
                // here.
                DragDrop.SetAllowDrop(grid, true);
                grid.Focusable = false;
                // The whole row's opacity follows IsShowHide through the BooleanToOpacity
                // resource, so the icon, the title and the buttons all dim or brighten together.
                var opacityBinding = new Binding("IsShowHide");
                opacityBinding.Converter = (IValueConverter?)new StaticResourceExtension("BooleanToOpacity").ProvideValue(serviceProvider);
                grid.Bind(Visual.OpacityProperty, opacityBinding);

                // Set as the grid's ContextFlyout, so it opens on a right-click anywhere in the
                // row. Menu items bind their commands by path just as the buttons do.
                var moreOptionMenu = new FluentAvalonia.UI.Controls.FAMenuFlyout();
                moreOptionMenu.Placement = PlacementMode.Bottom;
                moreOptionMenu.ShowMode = FlyoutShowMode.Standard;
                // Holding view in these handlers ties each row's menu to the owning view for the
                // life of that menu.
                moreOptionMenu.Opened += view.MoreOptionMenu_Opened;
                moreOptionMenu.Closed += view.MoreOptionMenu_Closed;
                moreOptionMenu.Items.Add(CreateMenuItem("Rename 'Import'", "RenameCommand"));
                // Shown only while the import is exploded into more than one root folder.
                var collapseRootFolders = CreateMenuItem("Collapse Root Folders", "CollapseRootFoldersCommand");
                collapseRootFolders.Bind(Visual.IsVisibleProperty, new Binding("HasMultipleRootFolders"));
                moreOptionMenu.Items.Add(collapseRootFolders);
                moreOptionMenu.Items.Add(new FluentAvalonia.UI.Controls.MenuFlyoutSeparator());
                moreOptionMenu.Items.Add(CreateMenuItem("Show 'Offline Media'", "ShowOfflineMediaCommand"));
                moreOptionMenu.Items.Add(CreateMenuItem("Show 'Duplicate Records'", "ShowDuplicateRecordsCommand"));
                moreOptionMenu.Items.Add(new FluentAvalonia.UI.Controls.MenuFlyoutSeparator());
                moreOptionMenu.Items.Add(CreateMenuItem("Remove 'Offline Media'", "RemoveOfflineMediaCommand"));
                moreOptionMenu.Items.Add(CreateMenuItem("Remove 'Duplicate Records'", "RemoveDuplicateRecordsCommand"));
                moreOptionMenu.Items.Add(new FluentAvalonia.UI.Controls.MenuFlyoutSeparator());
                moreOptionMenu.Items.Add(CreateMenuItem("Create Import Filter Block", "CreateImportFilterBlockCommand"));
                grid.ContextFlyout = moreOptionMenu;

                // Has no column set, so it goes in column 0. That column is auto-sized to its
                // widest child, which is 22 here.
                var importsButton = new Button();
                grid.Children.Add(importsButton);
                importsButton.Width = 22;
                importsButton.Height = 22;
                importsButton.BorderBrush = new ImmutableSolidColorBrush(0x00FFFFFFu);
                importsButton.Padding = new Thickness(0, 0, 2, 0);
                importsButton.Content = CreateSvgContent("/Assets/NodeTree/BHImports.svg");
                importsButton.Classes.Add("img");
                importsButton.Opacity = 0.75;
                importsButton.Focusable = false;
                importsButton.Background = new ImmutableSolidColorBrush(0x00FFFFFFu);
                // Visible only while IsShowHide is true. The hidden-state button below uses the
                // negated binding, so for a boolean value exactly one of the two buttons shows in
                // column 0.
                importsButton.Bind(Visual.IsVisibleProperty, new Binding("IsShowHide"));
                // Both status buttons run FirstCommand, so clicking either icon triggers the same
                // action whatever the current visibility state.
                importsButton.Bind(Button.CommandProperty, new Binding("FirstCommand"));

                // Also in column 0, on top of whichever status button is visible. It is
                // bottom-aligned and shown only while IsProcessing is true, running as an
                // indeterminate bar.
                var progressBar = new ProgressBar();
                grid.Children.Add(progressBar);
                progressBar.IsIndeterminate = true;
                progressBar.Margin = new Thickness(0, 2, 0, 0);
                progressBar.Width = 22;
                progressBar.Minimum = 22;
                progressBar.VerticalAlignment = VerticalAlignment.Bottom;
                progressBar.HorizontalAlignment = HorizontalAlignment.Left;
                progressBar.Bind(Visual.IsVisibleProperty, new Binding("IsProcessing"));

                var hiddenButton = new Button();
                grid.Children.Add(hiddenButton);
                hiddenButton.Width = 22;
                hiddenButton.Height = 22;
                hiddenButton.BorderBrush = new ImmutableSolidColorBrush(0x00FFFFFFu);
                hiddenButton.Padding = new Thickness(0, 0, 2, 0);
                hiddenButton.Classes.Add("img");
                hiddenButton.Opacity = 0.75;
                hiddenButton.Focusable = false;
                hiddenButton.Content = CreateSvgContent("/Assets/NodeTree/BHHidden.svg");
                hiddenButton.Background = new ImmutableSolidColorBrush(0x00FFFFFFu);
                // The leading '!' makes the Avalonia binding negate IsShowHide, so this button
                // shows exactly when the one above is hidden.
                hiddenButton.Bind(Visual.IsVisibleProperty, new Binding("!IsShowHide"));
                hiddenButton.Bind(Button.CommandProperty, new Binding("FirstCommand"));

                // Placed in the star column, so it is the only element that shrinks when the row
                // narrows. Long titles are then cut off with an ellipsis rather than pushing the
                // buttons off the row.
                var titleText = new TextBlock();
                grid.Children.Add(titleText);
                titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
                Grid.SetColumn(titleText, 1);
                titleText.Bind(TextBlock.FontSizeProperty, new Binding("FontSize"));
                titleText.Margin = new Thickness(4, 0, 4, 0);
                titleText.TextTrimming = TextTrimming.CharacterEllipsis;
                // The tooltip comes from the row's ToolTip property, unlike the fixed tooltip text
                // on the remove and rescan buttons.
                titleText.Bind(ToolTip.TipProperty, new Binding("ToolTip"));
                titleText.VerticalAlignment = VerticalAlignment.Center;

                var explodeFolderButton = new Button();
                grid.Children.Add(explodeFolderButton);
                explodeFolderButton.Width = 18;
                explodeFolderButton.Height = 18;
                Grid.SetColumn(explodeFolderButton, 2);
                explodeFolderButton.Classes.Add("img");
                explodeFolderButton.Focusable = false;
                explodeFolderButton.Bind(ToolTip.TipProperty, new Binding("ToolTipExplodeFolder"));
                explodeFolderButton.Opacity = 0.6;
                // Shown only while the bound IsMouseOver is true. It is bound to the DataContext's
                // property, not to the control's own pointer state. When hidden, its auto column
                // collapses to zero width.
                explodeFolderButton.Bind(Visual.IsVisibleProperty, new Binding("IsMouseOver"));
                explodeFolderButton.VerticalAlignment = VerticalAlignment.Center;
                explodeFolderButton.HorizontalAlignment = HorizontalAlignment.Center;
                explodeFolderButton.BorderBrush = new ImmutableSolidColorBrush(0x00FFFFFFu);
                explodeFolderButton.Padding = new Thickness(0, 0, 0, 0);
                explodeFolderButton.Bind(Button.CommandProperty, new Binding("ExplodeFolderCommand"));
                explodeFolderButton.Content = CreateSvgContent("/Assets/BHFolder.svg");
                explodeFolderButton.Background = new ImmutableSolidColorBrush(0x00FFFFFFu);

                // Also appears only on hover. Its tooltip is fixed text, while its command comes
                // from RemoveCommand on the row item.
                var removeButton = new Button();
                grid.Children.Add(removeButton);
                removeButton.Width = 18;
                removeButton.Height = 18;
                Grid.SetColumn(removeButton, 3);
                removeButton.Margin = new Thickness(0, 0, 2, 0);
                removeButton.Classes.Add("img");
                removeButton.Focusable = false;
                removeButton.Opacity = 0.6;
                removeButton.Bind(Visual.IsVisibleProperty, new Binding("IsMouseOver"));
                removeButton.VerticalAlignment = VerticalAlignment.Center;
                removeButton.HorizontalAlignment = HorizontalAlignment.Center;
                removeButton.BorderBrush = new ImmutableSolidColorBrush(0x00FFFFFFu);
                removeButton.Padding = new Thickness(0, 0, 0, 0);
                removeButton.Content = CreateSvgContent("/Assets/BHDeleteXBlue.svg");
                ToolTip.SetTip(removeButton, "Remove 'Import' from Database");
                removeButton.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
                removeButton.Background = new ImmutableSolidColorBrush(0x00FFFFFFu);

                // Unlike the two buttons before it, this one has no IsMouseOver binding. Its
                // visibility depends only on Version through the converter below.
                var rescanButton = new Button();
                grid.Children.Add(rescanButton);
                rescanButton.Width = 18;
                rescanButton.Height = 18;
                Grid.SetColumn(rescanButton, 4);
                rescanButton.Classes.Add("img");
                rescanButton.Margin = new Thickness(0, 0, 2, 0);
                rescanButton.Opacity = 0.6;
                rescanButton.Focusable = false;
                rescanButton.VerticalAlignment = VerticalAlignment.Center;
                rescanButton.HorizontalAlignment = HorizontalAlignment.Center;
                rescanButton.Bind(Button.CommandProperty, new Binding("RescanCommand"));
                rescanButton.BorderBrush = new ImmutableSolidColorBrush(0x00FFFFFFu);
                rescanButton.Padding = new Thickness(0, 0, 0, 0);
                rescanButton.Content = CreateSvgContent("/Assets/BHRescan.svg");
                ToolTip.SetTip(rescanButton, "Rescan 'Import' for Changes");
                rescanButton.Background = new ImmutableSolidColorBrush(0x00FFFFFFu);
                // The converter receives the row's Version and the fixed parameter string and
                // decides whether the rescan button is visible. Any change to the parameter has to
                // match what VersionConverter accepts.
                var versionBinding = new Binding("Version");
                versionBinding.Converter = (IValueConverter?)new StaticResourceExtension("VersionConverter").ProvideValue(serviceProvider);
                versionBinding.ConverterParameter = "ultra|stand";
                rescanButton.Bind(Visual.IsVisibleProperty, versionBinding);

                // The caller takes ownership of the grid. Nothing here keeps a reference to it,
                // though its menu's event handlers still point back at the view.
                return grid;
            }
        }
    }
}

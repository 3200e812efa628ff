/*
 * Builds in code the header row for the 'Collections' node of the tree grid: a 32-pixel grid
 * holding pin buttons, a child-count badge, an icon and title, an add button and an options button
 * with a flyout menu. BuildCollectionsHeader is the entry point and calls the static factory
 * methods, each of which returns one finished control. Every binding has only a path and no
 * source, so values such as IsPinned, IsMouseOver, Children.Count and the commands come from
 * whatever DataContext the header inherits. Only CreateMoreOptionsMenu is an instance method,
 * because it attaches this view's MoreOptionMenu_Opened and MoreOptionMenu_Closed handlers.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Svg.Skia;
using elvezo.Models;
using elvezo.ViewModels;
using Dock.Model.Mvvm.Controls;
using FluentAvalonia.UI.Controls;

namespace elvezo.Views.NodeTree
{
	public partial class CommonTreeDataGridView : GlobalUserControl
	{
		private static readonly Uri CollectionsAssetsBaseUri = new Uri("avares://elvezo/");

		private const string CollectionsPinIconData = "m1119 0 0 218.834 1121.5042 0 177.2397 0 46.8138 0 0 673.827 0 416.57 0 32.417-1345.5577 0 0 230.153-224.0546 0 0-672.133-894.3935 0 0-225.764 894.3935 0 0-673.904zm1121.4996 444.598-1121.4996 0 0 448.063 1121.4996 0 0-448.063z";

		private const string CollectionsPinnedIconData = "m0 1345.575 218.834 0 0-1121.5042 0-177.2397 0-46.8138 673.827 0 416.57 0 32.417 0 0 1345.5577 230.153 0 0 224.0546-672.133 0 0 894.3935-225.764 0 0-894.3935-673.904 0 0-224.0546zm444.598-1121.4996 0 1121.4996 448.063 0 0-1121.4996-448.063 0z";

		/// <summary>
		/// Two arcs of radius 12 that together trace a full circle filling a 24-unit square; the
		/// badge's Viewbox scales it down.
		/// </summary>
		private const string CircleData = "M0,12a12,12 0 1,1 24,0a12,12 0 1,1 -24,0";

		private Control BuildCollectionsHeader()
		{
			// The grid has no row or column definitions, so every child shares one cell and is
			// placed only by its alignment and margins.
			var grid = new Grid
			{
				Height = 32,
				Name = "grdCollection",
				Focusable = false
			};
			// A control built in code gets no XAML name scope, so the grid gets its own scope and
			// registers itself, letting lookups of "grdCollection" resolve within this header.
			var nameScope = new NameScope();
			NameScope.SetNameScope(grid, nameScope);
			nameScope.Register("grdCollection", grid);
			// A dynamic resource rather than a fixed brush, so the background follows theme
			// changes.
			grid.Bind(Panel.BackgroundProperty, new DynamicResourceExtension("SolidBackgroundFillColorBaseBrush"));

			// The two pin buttons share the same left spot. The first shows while hovered, but its
			// icon hides once pinned; the second shows while pinned. Hovering an unpinned node
			// shows the pin icon, and a pinned node shows the pinned icon whether or not it is
			// hovered.
			grid.Children.Add(CreateCollectionsPinButton(new Binding("IsMouseOver"), CollectionsPinIconData, new Binding("!IsPinned")));
			grid.Children.Add(CreateCollectionsPinButton(new Binding("IsPinned"), CollectionsPinnedIconData, null));

			grid.Children.Add(new Image
			{
				Source = LoadCollectionsSvg("/Assets/NodeTree/BHExpanderClosed.svg"),
				Width = 10,
				Height = 10,
				HorizontalAlignment = HorizontalAlignment.Left,
				Margin = new Thickness(14, 0, 0, 0),
				Opacity = 0.6,
				VerticalAlignment = VerticalAlignment.Center,
				IsVisible = false
			});

			grid.Children.Add(CreateCountBadge());
			grid.Children.Add(CreateCollectionsTitlePanel());

			// Both header buttons are right-aligned in the shared cell; the margins of 30 and 10
			// put the add button to the left of the options button.
			var addButton = CreateHeaderButton("/Assets/BHPlusThin.svg", 24, new Thickness(0, 0, 30, 0));
			addButton.Bind(Button.CommandProperty, new Binding("AddCollectionCommand"));
			ToolTip.SetTip(addButton, "Create 'Collection'");
			grid.Children.Add(addButton);

			var moreButton = CreateHeaderButton("/Assets/BHMoreSimple.svg", 20, new Thickness(0, 0, 10, 0));
			ToolTip.SetTip(moreButton, "'Collection' Options");
			moreButton.Flyout = CreateMoreOptionsMenu();
			grid.Children.Add(moreButton);

			return grid;
		}

		/// <summary>
		/// iconVisibility may be null, in which case the icon is visible whenever its button is;
		/// the button itself follows the visibility binding. Both pin variants run PinNodeCommand.
		/// </summary>
		private static Button CreateCollectionsPinButton(IBinding visibility, string iconData, IBinding iconVisibility)
		{
			var icon = new Path
			{
				Data = Geometry.Parse(iconData),
				StrokeJoin = PenLineJoin.Round,
				StrokeThickness = 2,
				VerticalAlignment = VerticalAlignment.Center
			};
			icon.Bind(Shape.FillProperty, new DynamicResourceExtension("SystemAccentColor"));
			if (iconVisibility != null)
				icon.Bind(Visual.IsVisibleProperty, iconVisibility);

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
			// The "img" class is a style hook; no styling is applied to it here.
			button.Classes.Add("img");
			button.Bind(Visual.IsVisibleProperty, visibility);
			button.Bind(Button.CommandProperty, new Binding("PinNodeCommand"));
			ToolTip.SetTip(button, "Pin 'Import'");
			return button;
		}

		/// <summary>
		/// Shows the number of children in an accent-coloured circle while the node is collapsed;
		/// its opacity comes from BallOpacity.
		/// </summary>
		private static Viewbox CreateCountBadge()
		{
			var circle = new Path
			{
				Data = Geometry.Parse(CircleData),
				StrokeJoin = PenLineJoin.Round,
				StrokeThickness = 2,
				VerticalAlignment = VerticalAlignment.Center
			};
			circle.Bind(Shape.StrokeProperty, new DynamicResourceExtension("SystemAccentColor"));

			var countText = CreateBadgeText();
			countText.Bind(TextBlock.TextProperty, new Binding("Children.Count"));
			// The count is bound straight to IsVisible and negated on the "--" text, relying on
			// Avalonia's conversion of a number to a Boolean: with 3 children "3" shows, and with
			// 0 children only "--" shows.
			countText.Bind(Visual.IsVisibleProperty, new Binding("Children.Count"));

			var emptyText = CreateBadgeText();
			emptyText.Text = "--";
			emptyText.Bind(Visual.IsVisibleProperty, new Binding("!Children.Count"));

			var badgeGrid = new Grid { Margin = new Thickness(2) };
			badgeGrid.Children.Add(circle);
			badgeGrid.Children.Add(countText);
			badgeGrid.Children.Add(emptyText);

			var badge = new Viewbox
			{
				Width = 20,
				Height = 20,
				VerticalAlignment = VerticalAlignment.Center,
				HorizontalAlignment = HorizontalAlignment.Left,
				Margin = new Thickness(20, 0, 0, 0),
				Child = badgeGrid
			};
			badge.Bind(Visual.OpacityProperty, new Binding("BallOpacity"));
			badge.Bind(Visual.IsVisibleProperty, new Binding("!IsExpanded"));
			return badge;
		}

		/// <summary>
		/// Shared style for both badge texts, with the font size taken from the DataContext's
		/// FontSize so it scales with the title.
		/// </summary>
		private static TextBlock CreateBadgeText()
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

		private static StackPanel CreateCollectionsTitlePanel()
		{
			var title = new TextBlock
			{
				Margin = new Thickness(10, 0, 10, 0),
				Opacity = 0.6,
				VerticalAlignment = VerticalAlignment.Center
			};
			title.Bind(TextBlock.TextProperty, new Binding("Title"));
			title.Bind(TextBlock.FontSizeProperty, new Binding("FontSize"));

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
				Source = LoadCollectionsSvg("/Assets/NodeTree/BHCollections.svg")
			});
			panel.Children.Add(title);
			return panel;
		}

		/// <summary>
		/// The button is square at the given size and shows only while the DataContext reports
		/// IsMouseOver, so header actions appear only on hover.
		/// </summary>
		private static Button CreateHeaderButton(string iconPath, double size, Thickness margin)
		{
			var button = new Button
			{
				Content = new Image { Source = LoadCollectionsSvg(iconPath) },
				Focusable = false,
				Height = size,
				Width = size,
				Opacity = 0.7,
				VerticalAlignment = VerticalAlignment.Center,
				Margin = margin,
				HorizontalAlignment = HorizontalAlignment.Right,
				VerticalContentAlignment = VerticalAlignment.Center,
				HorizontalContentAlignment = HorizontalAlignment.Center,
				Background = Brushes.Transparent,
				Padding = new Thickness(4),
				BorderBrush = Brushes.Transparent,
				BorderThickness = new Thickness(0)
			};
			button.Bind(Visual.IsVisibleProperty, new Binding("IsMouseOver"));
			button.Classes.Add("img");
			return button;
		}

		/// <summary>
		/// The opened and closed handlers are attached before any items are added; the separators
		/// split the entries into create/import, bulk changes, sort/locate, legacy import, removal
		/// and pinning.
		/// </summary>
		private FAMenuFlyout CreateMoreOptionsMenu()
		{
			var menu = new FAMenuFlyout
			{
				Placement = PlacementMode.Bottom,
				ShowMode = FlyoutShowMode.Standard
			};
			menu.Opened += MoreOptionMenu_Opened;
			menu.Closed += MoreOptionMenu_Closed;

			menu.Items.Add(CreateCollectionsMenuItem("Create New 'Collection'", "AddCollectionCommand"));
			menu.Items.Add(CreateCollectionsMenuItem("Import Folder Structure", "ImportFolderStructureCommand"));
			menu.Items.Add(new MenuFlyoutSeparator());
			menu.Items.Add(CreateCollectionsMenuItem("Remove All 'Collections'", "RemoveAllCollectionsCommand"));
			menu.Items.Add(CreateCollectionsMenuItem("Mark All UnTransferred", "MarkAsUnTransferedCommand"));
			menu.Items.Add(new MenuFlyoutSeparator());
			menu.Items.Add(CreateCollectionsMenuItem("Sort 'Collections'", "SortCollectionCommand"));
			menu.Items.Add(CreateCollectionsMenuItem("Show 'Collections' File Location", "ShowCollectionsFolderCommand"));
			menu.Items.Add(new MenuFlyoutSeparator());
			menu.Items.Add(CreateCollectionsMenuItem("Import Legacy 'Collection' File", "ImportCollectionFileCommand"));
			menu.Items.Add(new MenuFlyoutSeparator());
			menu.Items.Add(CreateCollectionsMenuItem("Remove 'Collections' Node", "RemoveNodeCommand"));
			menu.Items.Add(new MenuFlyoutSeparator());
			// Pin and Unpin run the same PinNodeCommand, and their opposite IsPinned bindings
			// ensure the menu shows only one of them at a time.
			menu.Items.Add(CreateCollectionsMenuItem("Pin 'Collections' Node", "PinNodeCommand", "!IsPinned"));
			menu.Items.Add(CreateCollectionsMenuItem("Unpin 'Collections' Node", "PinNodeCommand", "IsPinned"));
			return menu;
		}

		/// <summary>
		/// When visibilityPath is null no visibility binding is made and the item is always shown;
		/// the command binding is always created from commandPath.
		/// </summary>
		private static MenuFlyoutItem CreateCollectionsMenuItem(string text, string commandPath, string visibilityPath = null)
		{
			var item = new MenuFlyoutItem { Text = text };
			if (visibilityPath != null)
				item.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
			item.Bind(MenuFlyoutItem.CommandProperty, new Binding(commandPath));
			return item;
		}

		/// <summary>
		/// Each call builds a new SvgImage, so every control that shows an icon gets its own image
		/// instance.
		/// </summary>
		private static IImage LoadCollectionsSvg(string path)
		{
			return new SvgImage { Source = SvgSource.Load(path, CollectionsAssetsBaseUri) };
		}
	}
}

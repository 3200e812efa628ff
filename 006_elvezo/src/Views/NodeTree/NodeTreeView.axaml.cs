/*
 * Builds, in code rather than markup, the row visuals a tree data grid shows for favorite,
 * recent-search and history items. Each row is a grid with an icon in column 0, a title in column
 * 1 and small icon buttons in later columns. Shared helpers create the grid, the title and the
 * buttons, and load every icon as an SVG from the application's embedded assets. Title, font size,
 * commands and hover visibility are bindings with no explicit source, so they resolve against the
 * item set as the row's data context. The template methods pass these builders to
 * FuncDataTemplate, which runs them each time it builds a row control.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Svg.Skia;
using elvezo.Models.NodeTree;
using elvezo.Views;
using Image = Avalonia.Controls.Image;
namespace elvezo.Views.NodeTree;

public partial class CommonTreeDataGridView : GlobalUserControl
{
	private static readonly Uri SearchItemAssetBaseUri = new Uri("avares://elvezo/");

	/// <summary>
	/// Shared immutable brush with a zero alpha byte, used for both the background and the border
	/// of the buttons so only their icons are drawn.
	/// </summary>
	private static readonly IBrush SearchItemTransparentBrush = new ImmutableSolidColorBrush(0x00FFFFFFu);

	/// <summary>
	/// Four columns: icon, stretching title, a remove button shown only while the item's
	/// IsMouseOver is true, and a blocks button that stays visible.
	/// </summary>
	private static Control CreateFavoriteItemContent()
	{
		var grid = CreateItemGrid("Auto,*,Auto,Auto");

		// No column is set, so the icon goes in column 0.
		grid.Children.Add(new Image
		{
			Width = 22,
			Height = 22,
			Opacity = 0.7,
			Source = LoadSearchItemSvg("/Assets/NodeTree/BHFavorites.svg")
		});

		grid.Children.Add(CreateTitleTextBlock());

		var removeButton = CreateImageButton(2, "Remove This Item", "RemoveCommand", "/Assets/BHDeleteXBlue.svg");
		removeButton.Bind(Visual.IsVisibleProperty, new Binding("IsMouseOver"));
		grid.Children.Add(removeButton);

		var blocksButton = CreateImageButton(3, "Recall Search and Replace Blocks", "ShowAllBlocksCommand", "/Assets/NodeTree/BHBlocks.svg");
		blocksButton.IsVisible = true;
		grid.Children.Add(blocksButton);

		return grid;
	}

	private static IDataTemplate CreateRecentSearchItemTemplate()
	{
		// Both template arguments are ignored; the row reaches its item through the data context,
		// so the builder needs no reference to it.
		return new FuncDataTemplate<RecentSearchItem>((_, _) => CreateRecentSearchItemContent());
	}

	private static Control CreateRecentSearchItemContent()
	{
		var grid = CreateItemGrid("Auto,*,Auto");

		grid.Children.Add(new Image
		{
			Width = 20,
			Height = 20,
			Opacity = 0.6,
			VerticalAlignment = VerticalAlignment.Center,
			Source = LoadSearchItemSvg("/Assets/NodeTree/BHRecentItem.svg")
		});

		grid.Children.Add(CreateTitleTextBlock());

		var favoriteButton = CreateImageButton(2, "Bookmark Search to Favorites Node", "AddToFavoriteCommand", "/Assets/NodeTree/BHFavorites.svg");
		favoriteButton.Bind(Visual.IsVisibleProperty, new Binding("IsMouseOver"));
		grid.Children.Add(favoriteButton);

		return grid;
	}

	private static IDataTemplate CreateHistoryItemTemplate()
	{
		return new FuncDataTemplate<HistoryItem>((_, _) => CreateHistoryItemContent());
	}

	private static Control CreateHistoryItemContent()
	{
		var grid = CreateItemGrid("Auto,*,Auto");

		grid.Children.Add(new Image
		{
			Width = 20,
			Height = 20,
			Opacity = 0.6,
			VerticalAlignment = VerticalAlignment.Center,
			Source = LoadSearchItemSvg("/Assets/NodeTree/BHHistory.svg")
		});

		grid.Children.Add(CreateTitleTextBlock());

		var removeButton = CreateImageButton(2, "Remove This Item", "RemoveCommand", "/Assets/BHDeleteXBlue.svg");
		removeButton.Bind(Visual.IsVisibleProperty, new Binding("IsMouseOver"));
		grid.Children.Add(removeButton);

		return grid;
	}

	/// <summary>
	/// Uses Avalonia's grid column syntax, e.g. "Auto,*,Auto" sizes the first and last columns to
	/// their content and gives the title column the remaining width.
	/// </summary>
	private static Grid CreateItemGrid(string columns)
	{
		return new Grid
		{
			ColumnDefinitions = new ColumnDefinitions(columns),
			Margin = new Thickness(0, 0, 16, 0)
		};
	}

	private static TextBlock CreateTitleTextBlock()
	{
		// With CharacterEllipsis, a long title is cut off with an ellipsis instead of widening its
		// column.
		var title = new TextBlock
		{
			Margin = new Thickness(4, 0, 4, 0),
			TextTrimming = TextTrimming.CharacterEllipsis,
			VerticalAlignment = VerticalAlignment.Center
		};
		title.Bind(TextBlock.TextProperty, new Binding("Title"));
		title.Bind(TextBlock.FontSizeProperty, new Binding("FontSize"));
		Grid.SetColumn(title, 1);
		return title;
	}

	/// <summary>
	/// The command binds to commandPath on the item, so each row's button invokes that item's own
	/// command; the "img" class lets styles target these buttons.
	/// </summary>
	private static Button CreateImageButton(int column, string toolTip, string commandPath, string iconPath)
	{
		var button = new Button
		{
			Width = 18,
			Height = 18,
			Opacity = 0.7,
			Focusable = false,
			VerticalAlignment = VerticalAlignment.Center,
			HorizontalAlignment = HorizontalAlignment.Center,
			BorderBrush = SearchItemTransparentBrush,
			Padding = new Thickness(0),
			Content = new Image { Source = LoadSearchItemSvg(iconPath) },
			Background = SearchItemTransparentBrush
		};
		button.Classes.Add("img");
		Grid.SetColumn(button, column);
		ToolTip.SetTip(button, toolTip);
		button.Bind(Button.CommandProperty, new Binding(commandPath));
		return button;
	}

	/// <summary>
	/// A new SvgImage is built on every call, so each row and button loads its own copy of the
	/// file.
	/// </summary>
	private static SvgImage LoadSearchItemSvg(string path)
	{
		return new SvgImage { Source = SvgSource.Load(path, SearchItemAssetBaseUri) };
	}
}

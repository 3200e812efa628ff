/*
 * Builds cell content for the tree data grid: a text cell showing the row's device name, and a
 * template for tweaker slot rows that hands each item to the slot builder.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using elvezo.Models.NodeTree;
using Button = Avalonia.Controls.Button;
using ListBox = Avalonia.Controls.ListBox;
using Panel = Avalonia.Controls.Panel;
using Path = Avalonia.Controls.Shapes.Path;

namespace elvezo.Views.NodeTree;

public partial class CommonTreeDataGridView : GlobalUserControl
{
	private static Control BuildDeviceNameCell()
	{
		var textBlock = new TextBlock();
		// The binding path resolves against the cell's data context, so the text follows each
		// row's DeviceName.
		textBlock.Bind(TextBlock.TextProperty, new Binding("DeviceName"));
		return textBlock;
	}

	private static IDataTemplate BuildTweakerSlotTemplate()
	{
		// The template applies only to TweakerSlotItem data and passes each item and its name
		// scope to BuildSlotTemplate.
		return new FuncDataTemplate<TweakerSlotItem>((item, scope) => BuildSlotTemplate(item, scope));
	}
}

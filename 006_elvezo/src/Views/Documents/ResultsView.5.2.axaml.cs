/*
 * Builds the cell templates for the results grid, in display and editing pairs chosen by a binding
 * path on the row item. Display cells are text blocks showing that path, with their line limit and
 * font size taken from the MaxLinesSlider and FontSizeSlider elements. Editing cells are
 * autocomplete boxes bound to the same path that follow only the font-size slider. Slider values
 * are found by element name through this view's name scope.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using elvezo.Helper;
using Newtonsoft.Json;
using SharpHook;
using SharpHook.Reactive;
using static elvezo.ObjectExtensions;
using AutoCompleteBox = elvezo.Theme.UI.Controls.AutoCompleteBox;

namespace elvezo.Views.Documents;

public partial class ResultsView : UserControl
{
	public ResultsView()
	{
		InitializeComponent();
	}

	/// <summary>
	/// Each read of these properties calls the factory again, so every access returns a new
	/// template instance.
	/// </summary>
	internal IDataTemplate SceneCellTemplate => CreateCellTemplate("scene");

	internal IDataTemplate SceneCellEditingTemplate => CreateCellEditingTemplate("scene");

	internal IDataTemplate TakeCellTemplate => CreateCellTemplate("take");

	internal IDataTemplate TakeCellEditingTemplate => CreateCellEditingTemplate("take");

	internal IDataTemplate TrackTitleCellTemplate => CreateCellTemplate("track_title");

	internal IDataTemplate TrackTitleCellEditingTemplate => CreateCellEditingTemplate("track_title");

	internal IDataTemplate ComposerCellTemplate => CreateCellTemplate("composer");

	internal IDataTemplate ComposerCellEditingTemplate => CreateCellEditingTemplate("composer");

	internal IDataTemplate DesignerCellTemplate => CreateCellTemplate("designer");

	private IBinding SliderBinding(string sliderName)
	{
		// One-way, so moving the slider restyles the cells but a cell never writes a value back to
		// the slider. The name scope is taken from this control so the element name can be
		// resolved from controls built in code by the templates.
		return new Binding("Value")
		{
			ElementName = sliderName,
			Mode = BindingMode.OneWay,
			NameScope = new WeakReference<INameScope?>(Avalonia.Controls.NameScope.GetNameScope(this))
		};
	}

	private IDataTemplate CreateCellTemplate(string path)
	{
		return new FuncDataTemplate<object>((_, _) =>
		{
			var textBlock = new TextBlock
			{
				Margin = new Thickness(14, 0, 0, 0)
			};
			textBlock.Bind(TextBlock.TextProperty, new Binding(path));
			textBlock.Bind(TextBlock.MaxLinesProperty, SliderBinding("MaxLinesSlider"));
			textBlock.Bind(TextBlock.FontSizeProperty, SliderBinding("FontSizeSlider"));
			return textBlock;
		});
	}

	private IDataTemplate CreateCellEditingTemplate(string path)
	{
		return new FuncDataTemplate<object>((_, _) =>
		{
			// Auto-complete is on and suggestions are off, and the box stretches to fill the whole
			// cell.
			var box = new AutoCompleteBox
			{
				Margin = new Thickness(10, 0, 0, 0),
				Padding = new Thickness(2, 0, 2, 0),
				IsAutoComplete = true,
				IsAutoSuggest = false,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				VerticalAlignment = VerticalAlignment.Stretch
			};
			box.Bind(AutoCompleteBox.TextProperty, new Binding(path));
			box.Bind(TemplatedControl.FontSizeProperty, SliderBinding("FontSizeSlider"));
			ScrollViewer.SetVerticalScrollBarVisibility(box, ScrollBarVisibility.Disabled);
			return box;
		});
	}
}

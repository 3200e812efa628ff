/*
 * Builds, in code, the controls that show or edit the user2 to user6 fields of the results view;
 * user6 has only a display builder. Display controls bind their text to the named field of the
 * data context, and their line limit and font size to two sliders. Editors bind the same field
 * text but follow only the font-size slider. Slider lookups go through the name scope passed to
 * each builder.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using ThemeAutoCompleteBox = elvezo.Theme.UI.Controls.AutoCompleteBox;

namespace elvezo.Views.Documents
{
	public partial class ResultsView : UserControl
	{
		public ResultsView()
		{

			InitializeComponent();
		}

		/// <summary>
		/// Each public builder pairs a fixed field path with one of two shared factories and
		/// forwards the caller's name scope.
		/// </summary>
		private static class UserFieldTemplates
		{
			private const string MaxLinesSliderPath = "#MaxLinesSlider.Value";
			private const string FontSizeSliderPath = "#FontSizeSlider.Value";

			public static Control BuildUser2Text(INameScope nameScope) => CreateFieldText("user2", nameScope);

			public static Control BuildUser2Editor(INameScope nameScope) => CreateFieldEditor("user2", nameScope);

			public static Control BuildUser3Text(INameScope nameScope) => CreateFieldText("user3", nameScope);

			public static Control BuildUser3Editor(INameScope nameScope) => CreateFieldEditor("user3", nameScope);

			public static Control BuildUser4Text(INameScope nameScope) => CreateFieldText("user4", nameScope);

			public static Control BuildUser4Editor(INameScope nameScope) => CreateFieldEditor("user4", nameScope);

			public static Control BuildUser5Text(INameScope nameScope) => CreateFieldText("user5", nameScope);

			public static Control BuildUser5Editor(INameScope nameScope) => CreateFieldEditor("user5", nameScope);

			public static Control BuildUser6Text(INameScope nameScope) => CreateFieldText("user6", nameScope);

			private static Control CreateFieldText(string fieldPath, INameScope nameScope)
			{
				var textBlock = new TextBlock();
				textBlock.Bind(TextBlock.TextProperty, new Binding(fieldPath));
				textBlock.Margin = new Thickness(14, 0, 0, 0);
				// The "#" prefix makes the path look up a control by name, so MaxLinesSlider must
				// be registered in nameScope for this value to be found.
				textBlock.Bind(TextBlock.MaxLinesProperty, CreateSliderBinding(MaxLinesSliderPath, nameScope));
				textBlock.Bind(TextBlock.FontSizeProperty, CreateSliderBinding(FontSizeSliderPath, nameScope));
				return textBlock;
			}

			private static Control CreateFieldEditor(string fieldPath, INameScope nameScope)
			{
				var editor = new ThemeAutoCompleteBox();
				editor.Bind(ThemeAutoCompleteBox.TextProperty, new Binding(fieldPath));
				editor.Margin = new Thickness(10, 0, 0, 0);
				editor.Padding = new Thickness(2, 0, 2, 0);
				editor.IsAutoComplete = true;
				editor.IsAutoSuggest = false;
				// Editors get no max-lines binding, so only font size tracks the sliders here.
				editor.Bind(TemplatedControl.FontSizeProperty, CreateSliderBinding(FontSizeSliderPath, nameScope));
				editor.HorizontalAlignment = HorizontalAlignment.Stretch;
				editor.VerticalAlignment = VerticalAlignment.Stretch;
				ScrollViewer.SetVerticalScrollBarVisibility(editor, ScrollBarVisibility.Disabled);
				return editor;
			}

			private static Binding CreateSliderBinding(string sliderPath, INameScope nameScope)
			{
				// OneWay lets the controls read slider values without ever writing back to the
				// sliders, and the scope is supplied as a weak reference.
				return new Binding(sliderPath)
				{
					Mode = BindingMode.OneWay,
					NameScope = new WeakReference<INameScope?>(nameScope)
				};
			}
		}
	}
}

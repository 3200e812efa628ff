/*
 * Builds the cell content for the results grid: each field gets either a read-only text block or
 * an auto-complete editor, bound by property path to the data context. Both kinds take their font
 * size from the slider named FontSizeSlider, and the text blocks also take their line limit from
 * MaxLinesSlider. These values come through one-way element bindings resolved in this view's name
 * scope. The one-line builders pair a text and an editor for each field, except keywords.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using elvezo.Model.Interfaces;
using ThemeAutoCompleteBox = elvezo.Theme.UI.Controls.AutoCompleteBox;
namespace elvezo.Views.Documents;
public partial class ResultsView : UserControl
{
    /// <summary>
    /// The slider is looked up by name in this control's name scope, so a slider with that name
    /// must be registered there. One-way mode means a cell never pushes a value back to the slider.
    /// </summary>
    private Binding CreateSliderBinding(string sliderName)
    {
        return new Binding("Value")
        {
            ElementName = sliderName,
            Mode = BindingMode.OneWay,
            NameScope = new WeakReference<INameScope?>(Avalonia.Controls.NameScope.GetNameScope(this))
        };
    }

    private TextBlock CreateCellText(string path)
    {
        var textBlock = new TextBlock
        {
            Margin = new Thickness(14, 0, 0, 0)
        };
        // No source is given, so the path resolves against the control's data context.
        textBlock.Bind(TextBlock.TextProperty, new Binding(path));
        // Moving the slider caps how many lines each text cell shows.
        textBlock.Bind(TextBlock.MaxLinesProperty, CreateSliderBinding("MaxLinesSlider"));
        textBlock.Bind(TextBlock.FontSizeProperty, CreateSliderBinding("FontSizeSlider"));
        return textBlock;
    }

    private ThemeAutoCompleteBox CreateCellEditor(string path)
    {
        var editor = new ThemeAutoCompleteBox
        {
            Margin = new Thickness(10, 0, 0, 0),
            Padding = new Thickness(2, 0, 2, 0),
            IsAutoComplete = true,
            IsAutoSuggest = false,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        // Only the editor's text and font size are bound here, unlike the text cell, which also
        // binds MaxLines.
        editor.Bind(ThemeAutoCompleteBox.TextProperty, new Binding(path));
        editor.Bind(TemplatedControl.FontSizeProperty, CreateSliderBinding("FontSizeSlider"));
        ScrollViewer.SetVerticalScrollBarVisibility(editor, ScrollBarVisibility.Disabled);
        return editor;
    }

    /// <summary>
    /// Keywords have only an editor builder, while the other four fields have both a text and an
    /// editor builder.
    /// </summary>
    private Control BuildKeywordsEditor() => CreateCellEditor("keywords");

    private Control BuildTitleText() => CreateCellText("cd_title");

    private Control BuildTitleEditor() => CreateCellEditor("cd_title");

    private Control BuildArtistText() => CreateCellText("artist");

    private Control BuildArtistEditor() => CreateCellEditor("artist");

    private Control BuildOriginatorText() => CreateCellText("originator");

    private Control BuildOriginatorEditor() => CreateCellEditor("originator");

    private Control BuildCommentsText() => CreateCellText("comments");

    private Control BuildCommentsEditor() => CreateCellEditor("comments");
}

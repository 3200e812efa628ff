/*
 * Builds the cell controls for the results view: a file-type icon, read-only text cells and
 * editable autocomplete cells. Each factory binds its new control to a named property of the row's
 * data context. Text cells follow the font-size and max-lines sliders, and editors follow only the
 * font-size slider, so cells restyle live as those sliders move.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using System;

namespace elvezo.Views.Documents;

public partial class ResultsView : UserControl
{
    public ResultsView()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private Control CreateFileTypeIcon()
    {
        var icon = new Image
        {
            Width = 18,
            Height = 18,
            Opacity = 0.6,
            VerticalAlignment = VerticalAlignment.Center
        };

        // The converter receives the three flags in the order they are added (is_cloudpack,
        // is_split, is_strata), so reordering these calls changes its input.
        var source = new MultiBinding
        {
            Converter = (IMultiValueConverter)this.FindResource("LocalFileImageConverter")
        };
        source.Bindings.Add(new Binding("is_cloudpack"));
        source.Bindings.Add(new Binding("is_split"));
        source.Bindings.Add(new Binding("is_strata"));
        icon.Bind(Image.SourceProperty, source);

        return icon;
    }

    private Control CreateFieldText(string field)
    {
        var text = new TextBlock
        {
            Margin = new Thickness(14, 0, 0, 0)
        };

        text.Bind(TextBlock.TextProperty, new Binding(field));
        // OneWay lets the sliders drive every cell without cells ever writing back to the slider
        // values.
        text.Bind(TextBlock.MaxLinesProperty, ElementBinding("#MaxLinesSlider.Value", BindingMode.OneWay));
        text.Bind(TextBlock.FontSizeProperty, ElementBinding("#FontSizeSlider.Value", BindingMode.OneWay));

        return text;
    }

    private Control CreateFieldEditor(string field)
    {
        var editor = new elvezo.Theme.UI.Controls.AutoCompleteBox
        {
            Margin = new Thickness(10, 0, 0, 0),
            Padding = new Thickness(2, 0, 2, 0)
        };

        editor.Bind(elvezo.Theme.UI.Controls.AutoCompleteBox.TextProperty, new Binding(field));
        editor.Bind(TemplatedControl.FontSizeProperty, ElementBinding("#FontSizeSlider.Value", BindingMode.OneWay));
        editor.IsAutoComplete = true;
        editor.IsAutoSuggest = false;
        editor.HorizontalAlignment = HorizontalAlignment.Stretch;
        editor.VerticalAlignment = VerticalAlignment.Stretch;
        // Sets the attached property so a ScrollViewer in the editor's template that honors it
        // shows no vertical bar.
        ScrollViewer.SetVerticalScrollBarVisibility(editor, ScrollBarVisibility.Disabled);

        return editor;
    }

    /// <summary>
    /// Each Text/Editor pair uses one field name, so a cell's display and edit forms bind the same
    /// property; keywords has only a text form.
    /// </summary>
    private Control CreateCategoryText() => CreateFieldText("category");

    private Control CreateCategoryEditor() => CreateFieldEditor("category");

    private Control CreateDescriptionText() => CreateFieldText("description");

    private Control CreateDescriptionEditor() => CreateFieldEditor("description");

    private Control CreateSubcategoryText() => CreateFieldText("subcategory");

    private Control CreateSubcategoryEditor() => CreateFieldEditor("subcategory");

    private Control CreateKeywordsText() => CreateFieldText("keywords");
}

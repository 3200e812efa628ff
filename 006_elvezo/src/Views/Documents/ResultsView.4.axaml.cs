/*
 * Builds in code the cells for the results grid's rating, tape, scene, take and track-title
 * columns. Each template property returns a template whose factory calls CreateTextCell for
 * display or CreateEditCell for editing, passing the data field the cell binds to. Both kinds of
 * cell also follow sliders named in this view, so those sliders must be found in the view's name
 * scope.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using elvezo.Model.Results;
using ThemeAutoCompleteBox = elvezo.Theme.UI.Controls.AutoCompleteBox;

namespace elvezo.Views.Documents;

public partial class ResultsView : UserControl
{
    public ResultsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Each read of these properties creates a new template; track_title has no edit template here,
    /// so that column only gets a text cell.
    /// </summary>
    internal IDataTemplate RatingCellTemplate => new FuncDataTemplate<object>((_, _) => CreateTextCell("rating"));

    internal IDataTemplate RatingEditTemplate => new FuncDataTemplate<object>((_, _) => CreateEditCell("rating"));

    internal IDataTemplate TapeCellTemplate => new FuncDataTemplate<object>((_, _) => CreateTextCell("tape"));

    internal IDataTemplate TapeEditTemplate => new FuncDataTemplate<object>((_, _) => CreateEditCell("tape"));

    internal IDataTemplate SceneCellTemplate => new FuncDataTemplate<object>((_, _) => CreateTextCell("scene"));

    internal IDataTemplate SceneEditTemplate => new FuncDataTemplate<object>((_, _) => CreateEditCell("scene"));

    internal IDataTemplate TakeCellTemplate => new FuncDataTemplate<object>((_, _) => CreateTextCell("take"));

    internal IDataTemplate TakeEditTemplate => new FuncDataTemplate<object>((_, _) => CreateEditCell("take"));

    internal IDataTemplate TrackTitleCellTemplate => new FuncDataTemplate<object>((_, _) => CreateTextCell("track_title"));

    /// <summary>
    /// These cells are created outside the XAML, so the element name is looked up in this view's
    /// name scope; OneWay lets slider moves reach the cells without the cells writing back.
    /// </summary>
    private Binding CreateSliderBinding(string sliderName)
    {
        return new Binding
        {
            ElementName = sliderName,
            Path = "Value",
            Mode = BindingMode.OneWay,
            NameScope = new WeakReference<INameScope>(Avalonia.Controls.NameScope.GetNameScope(this))
        };
    }

    private Control CreateTextCell(string field)
    {
        var textBlock = new TextBlock
        {
            Margin = new Thickness(14, 0, 0, 0)
        };
        textBlock.Bind(TextBlock.TextProperty, new Binding(field));
        // The line limit and the font size both follow the sliders, so every text cell changes
        // together.
        textBlock.Bind(TextBlock.MaxLinesProperty, CreateSliderBinding("MaxLinesSlider"));
        textBlock.Bind(TextBlock.FontSizeProperty, CreateSliderBinding("FontSizeSlider"));
        return textBlock;
    }

    private Control CreateEditCell(string field)
    {
        var box = new ThemeAutoCompleteBox
        {
            Margin = new Thickness(10, 0, 0, 0),
            Padding = new Thickness(2, 0, 2, 0),
            IsAutoComplete = true,
            IsAutoSuggest = false,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        box.Bind(ThemeAutoCompleteBox.TextProperty, new Binding(field));
        box.Bind(TemplatedControl.FontSizeProperty, CreateSliderBinding("FontSizeSlider"));
        // Vertical scroll bars are turned off through the attached ScrollViewer property set on
        // the box.
        ScrollViewer.SetVerticalScrollBarVisibility(box, ScrollBarVisibility.Disabled);
        return box;
    }
}

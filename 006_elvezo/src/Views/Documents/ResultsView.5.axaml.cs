/*
 * Builds the cells of a results grid: read-only text blocks and autocomplete editors, each bound
 * by path to a field of its row's data context. Their font size, and for text cells the line
 * limit, follow the view's FontSizeSlider and MaxLinesSlider. Each cell finds those sliders only
 * once it is attached inside a ResultsView.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Diagnostics;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using elvezo.Icons.Models;
using elvezo.Theme.UI.Controls.TrackHistogram;
using DynamicData;
using DynamicData.Binding;
using Material.Icons;
using Material.Icons.Avalonia;
using Newtonsoft.Json;
using ReactiveUI;
using SharpHook.Native;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using ThemeAutoCompleteBox = elvezo.Theme.UI.Controls.AutoCompleteBox;

namespace elvezo.Views.Documents;

public partial class ResultsView : UserControl
{
    public ResultsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Each column builder differs only in the binding path, so a new column needs just one more
    /// pair of one-line builders.
    /// </summary>
    private static Control BuildTrackTitleEditor() => CreateEditCell("track_title");

    private static Control BuildComposerCell() => CreateTextCell("composer");

    private static Control BuildComposerEditor() => CreateEditCell("composer");

    private static Control BuildDesignerCell() => CreateTextCell("designer");

    private static Control BuildDesignerEditor() => CreateEditCell("designer");

    private static Control BuildPublisherCell() => CreateTextCell("publisher");

    private static Control BuildPublisherEditor() => CreateEditCell("publisher");

    private static Control BuildGenreCell() => CreateTextCell("genre");

    private static Control BuildGenreEditor() => CreateEditCell("genre");

    private static Control CreateTextCell(string path)
    {
        var textBlock = new TextBlock
        {
            Margin = new Thickness(14, 0, 0, 0)
        };
        // The path is resolved against the DataContext the cell inherits from its row.
        textBlock.Bind(TextBlock.TextProperty, new Binding(path));
        BindToSlider(textBlock, TextBlock.MaxLinesProperty, "#MaxLinesSlider.Value");
        BindToSlider(textBlock, TextBlock.FontSizeProperty, "#FontSizeSlider.Value");
        return textBlock;
    }

    /// <summary>
    /// A cell built in code has no ancestors yet, so the slider binding is made on attach, when the
    /// enclosing ResultsView and its name scope can be found.
    /// </summary>
    private static void BindToSlider(Control control, AvaloniaProperty property, string path)
    {
        control.AttachedToVisualTree += (_, _) =>
        {
            // The "#Name" path looks the slider up in this scope, which is held by weak reference.
            // Without a ResultsView ancestor or scope, the property keeps its default value.
            if (control.FindAncestorOfType<ResultsView>() is { } view && NameScope.GetNameScope(view) is { } scope)
                control.Bind(property, new Binding(path) { Mode = BindingMode.OneWay, NameScope = new System.WeakReference<INameScope>(scope) });
        };
    }

    private static Control CreateEditCell(string path)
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
        editor.Bind(ThemeAutoCompleteBox.TextProperty, new Binding(path));
        // Editors follow only the font-size slider; MaxLines is not bound here.
        BindToSlider(editor, TemplatedControl.FontSizeProperty, "#FontSizeSlider.Value");
        ScrollViewer.SetVerticalScrollBarVisibility(editor, ScrollBarVisibility.Disabled);
        return editor;
    }
}

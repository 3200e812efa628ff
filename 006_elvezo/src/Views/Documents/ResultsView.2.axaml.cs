/*
 * Builds the controls for the results table's cells in code: read-only text cells and editable
 * auto-complete editors, each bound to a named property of the row's data item. Font size, and for
 * text cells the line limit, follow two sliders named in this view. These are looked up through
 * the view's name scope. A wrapping list of the item's GroupItems is also built, with each entry
 * created by BuildGroupItem.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Controls.ApplicationLifetimes;
using ThemeAutoCompleteBox = elvezo.Theme.UI.Controls.AutoCompleteBox;

namespace elvezo.Views.Documents;

public partial class ResultsView : UserControl
{
    /// <summary>
    /// The "#Name.Value" path refers to a control by name, so the binding is given this view's name
    /// scope, which lets cells built in code find the sliders. One-way means a cell never writes
    /// back to a slider.
    /// </summary>
    private Binding CreateSliderBinding(string path)
    {
        return new Binding(path)
        {
            Mode = BindingMode.OneWay,
            NameScope = new WeakReference<INameScope?>(Avalonia.Controls.NameScope.GetNameScope(this))
        };
    }

    private TextBlock CreateCellText(string path)
    {
        var textBlock = new TextBlock();
        // The text binds to the row item taken from the cell's DataContext, for example its
        // "originator" property.
        textBlock.Bind(TextBlock.TextProperty, new Binding(path));
        textBlock.Margin = new Thickness(14, 0, 0, 0);
        textBlock.Bind(TextBlock.MaxLinesProperty, CreateSliderBinding("#MaxLinesSlider.Value"));
        textBlock.Bind(TextBlock.FontSizeProperty, CreateSliderBinding("#FontSizeSlider.Value"));
        return textBlock;
    }

    private ThemeAutoCompleteBox CreateCellEditor(string path)
    {
        var editor = new ThemeAutoCompleteBox();
        editor.Bind(ThemeAutoCompleteBox.TextProperty, new Binding(path));
        editor.Margin = new Thickness(10, 0, 0, 0);
        editor.Padding = new Thickness(2, 0, 2, 0);
        editor.IsAutoComplete = true;
        editor.IsAutoSuggest = false;
        editor.Bind(TemplatedControl.FontSizeProperty, CreateSliderBinding("#FontSizeSlider.Value"));
        editor.HorizontalAlignment = HorizontalAlignment.Stretch;
        editor.VerticalAlignment = VerticalAlignment.Stretch;
        ScrollViewer.SetVerticalScrollBarVisibility(editor, ScrollBarVisibility.Disabled);
        return editor;
    }

    /// <summary>
    /// Each display cell and its editor bind the same path, so an edit shows up in the text cell.
    /// </summary>
    private Control CreateOriginatorCell() => CreateCellText("originator");

    private Control CreateOriginatorEditor() => CreateCellEditor("originator");

    private Control CreateCommentsCell() => CreateCellText("comments");

    private Control CreateCommentsEditor() => CreateCellEditor("comments");

    private Control CreateEpisodeCell() => CreateCellText("episode");

    private Control CreateEpisodeEditor() => CreateCellEditor("episode");

    private Control CreateFrameRateCell() => CreateCellText("frame_rate");

    private Control CreateFrameRateEditor() => CreateCellEditor("frame_rate");

    private ItemsControl CreateGroupItemsList()
    {
        var groupItems = new ItemsControl();
        groupItems.Bind(ItemsControl.ItemsSourceProperty, new Binding("GroupItems"));
        groupItems.Margin = new Thickness(0, 1, 0, 1);
        // A WrapPanel flows the group items onto further lines when width runs out. The template
        // ignores its arguments, and each built control gets its item through the container's
        // DataContext.
        groupItems.ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel());
        groupItems.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildGroupItem());
        return groupItems;
    }
}

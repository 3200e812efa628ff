/*
 * Builds the display and editing cells for the results grid's columns. Each Build method hands a
 * column's binding path to one of two factories: display cells are text blocks and editing cells
 * are themed auto-complete boxes. Both track the font size slider, and display cells also track
 * the max lines slider, through bindings from CreateSliderBinding that find the sliders by name in
 * this view's name scope.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using ThemeAutoCompleteBox = elvezo.Theme.UI.Controls.AutoCompleteBox;

namespace elvezo.Views.Documents;

public partial class ResultsView : UserControl
{
    #region 结果列单元格模板

    private Control BuildLibraryEditingCell() => CreateEditingCell("library");

    private Control BuildLocationCell() => CreateDisplayCell("location");

    private Control BuildLocationEditingCell() => CreateEditingCell("location");

    private Control BuildProjectNameCell() => CreateDisplayCell("project_name");

    private Control BuildProjectNameEditingCell() => CreateEditingCell("project_name");

    private Control BuildRatingCell() => CreateDisplayCell("rating");

    private Control BuildRatingEditingCell() => CreateEditingCell("rating");

    private Control BuildTapeCell() => CreateDisplayCell("tape");

    private Control BuildTapeEditingCell() => CreateEditingCell("tape");

    // 显示用单元格：字号和最大行数跟随滑块
    private Control CreateDisplayCell(string path)
    {
        var textBlock = new TextBlock
        {
            Margin = new Thickness(14, 0, 0, 0)
        };
        // The path is resolved against the cell's data context, so each cell shows that field of
        // its row.
        textBlock.Bind(TextBlock.TextProperty, new Binding(path));
        // The "#" prefix binds to the named element's Value rather than to the row data.
        textBlock.Bind(TextBlock.MaxLinesProperty, CreateSliderBinding("#MaxLinesSlider.Value"));
        textBlock.Bind(TextBlock.FontSizeProperty, CreateSliderBinding("#FontSizeSlider.Value"));
        return textBlock;
    }

    // 编辑用单元格：自动补全输入框
    private Control CreateEditingCell(string path)
    {
        var box = new ThemeAutoCompleteBox
        {
            Margin = new Thickness(10, 0, 0, 0),
            Padding = new Thickness(2, 0, 2, 0),
            IsAutoComplete = true,
            IsAutoSuggest = false
        };
        box.Bind(ThemeAutoCompleteBox.TextProperty, new Binding(path));
        box.Bind(TemplatedControl.FontSizeProperty, CreateSliderBinding("#FontSizeSlider.Value"));
        box.HorizontalAlignment = HorizontalAlignment.Stretch;
        box.VerticalAlignment = VerticalAlignment.Stretch;
        ScrollViewer.SetVerticalScrollBarVisibility(box, ScrollBarVisibility.Disabled);
        return box;
    }

    private Binding CreateSliderBinding(string path)
    {
        // One-way, so a cell never writes back to a slider.
        var binding = new Binding(path) { Mode = BindingMode.OneWay };
        // Cells built in code have no name scope of their own, so the view's scope is attached for
        // the "#" lookups; with no scope, the binding is returned without one.
        var nameScope = NameScope.GetNameScope(this);
        if (nameScope != null)
            binding.NameScope = new WeakReference<INameScope?>(nameScope);
        return binding;
    }

    #endregion
}

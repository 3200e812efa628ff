/*
 * Builds the shared visual templates that ResultsView uses for its user columns. Each of user5
 * through user8 has a cell template that makes a read-only TextBlock and a header template that
 * makes an editable AutoCompleteBox, both bound to the same field name. The user4 header follows
 * the same pattern. Every template reads its font size from the element named FontSizeSlider, and
 * cell templates also read MaxLinesSlider, so both named controls must be reachable from wherever
 * the templates are realized. A vertical WrapPanel items-panel template is also defined. The
 * fields are static and shared by every ResultsView instance, but each template call builds fresh
 * controls.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using AutoCompleteBox = elvezo.Theme.UI.Controls.AutoCompleteBox;

namespace elvezo.Views.Documents
{
    public partial class ResultsView : UserControl
    {
        // Header editors and cell text blocks for the user columns
        static readonly IDataTemplate User4HeaderTemplate = new FuncDataTemplate<object>((e, s) => new AutoCompleteBox { [!AutoCompleteBox.TextProperty] = new Avalonia.Data.Binding("user4"), Margin = new Avalonia.Thickness(10, 0, 0, 0), Padding = new Avalonia.Thickness(2, 0, 2, 0), IsAutoComplete = true, IsAutoSuggest = false, [!Avalonia.Controls.Primitives.TemplatedControl.FontSizeProperty] = new Avalonia.Data.Binding("#FontSizeSlider.Value", Avalonia.Data.BindingMode.OneWay), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch, [ScrollViewer.VerticalScrollBarVisibilityProperty] = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled });

        /// <summary>
        /// The lambda ignores both the item and its argument, so "user5" resolves against the data
        /// context the TextBlock inherits in its cell rather than the item passed in. The two
        /// slider bindings are OneWay, so moving either slider restyles every realized cell, and
        /// nothing flows back to the sliders.
        /// </summary>
        static readonly IDataTemplate User5CellTemplate = new FuncDataTemplate<object>((e, s) => { Avalonia.Controls.TextBlock o2 = new Avalonia.Controls.TextBlock { Margin = new Avalonia.Thickness(14, 0, 0, 0) }; o2[!Avalonia.Controls.TextBlock.TextProperty] = new Avalonia.Data.Binding("user5"); o2[!Avalonia.Controls.TextBlock.MaxLinesProperty] = new Avalonia.Data.Binding("#MaxLinesSlider.Value", Avalonia.Data.BindingMode.OneWay); o2[!Avalonia.Controls.TextBlock.FontSizeProperty] = new Avalonia.Data.Binding("#FontSizeSlider.Value", Avalonia.Data.BindingMode.OneWay); return o2; });
        /// <summary>
        /// The box uses the themed AutoCompleteBox aliased at the top of the file, so its
        /// auto-complete flags belong to that control. Its left edge is the 10-unit margin plus 2
        /// units of padding, which is 12, against 14 for the matching cell text.
        /// </summary>
        static readonly IDataTemplate User5HeaderTemplate = new FuncDataTemplate<object>((e, s) => new AutoCompleteBox { [!AutoCompleteBox.TextProperty] = new Avalonia.Data.Binding("user5"), Margin = new Avalonia.Thickness(10, 0, 0, 0), Padding = new Avalonia.Thickness(2, 0, 2, 0), IsAutoComplete = true, IsAutoSuggest = false, [!Avalonia.Controls.Primitives.TemplatedControl.FontSizeProperty] = new Avalonia.Data.Binding("#FontSizeSlider.Value", Avalonia.Data.BindingMode.OneWay), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch, [ScrollViewer.VerticalScrollBarVisibilityProperty] = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled });

        /// <summary>
        /// Same construction as the user5 cell, with only the bound field name changed to "user6".
        /// </summary>
        static readonly IDataTemplate User6CellTemplate = new FuncDataTemplate<object>((e, s) => { Avalonia.Controls.TextBlock o2 = new Avalonia.Controls.TextBlock { Margin = new Avalonia.Thickness(14, 0, 0, 0) }; o2[!Avalonia.Controls.TextBlock.TextProperty] = new Avalonia.Data.Binding("user6"); o2[!Avalonia.Controls.TextBlock.MaxLinesProperty] = new Avalonia.Data.Binding("#MaxLinesSlider.Value", Avalonia.Data.BindingMode.OneWay); o2[!Avalonia.Controls.TextBlock.FontSizeProperty] = new Avalonia.Data.Binding("#FontSizeSlider.Value", Avalonia.Data.BindingMode.OneWay); return o2; });
        /// <summary>
        /// Same as the user5 header with the field set to "user6". Vertical scrolling is switched
        /// off through the attached ScrollViewer property, so the header box does not scroll its
        /// text vertically.
        /// </summary>
        static readonly IDataTemplate User6HeaderTemplate = new FuncDataTemplate<object>((e, s) => new AutoCompleteBox { [!AutoCompleteBox.TextProperty] = new Avalonia.Data.Binding("user6"), Margin = new Avalonia.Thickness(10, 0, 0, 0), Padding = new Avalonia.Thickness(2, 0, 2, 0), IsAutoComplete = true, IsAutoSuggest = false, [!Avalonia.Controls.Primitives.TemplatedControl.FontSizeProperty] = new Avalonia.Data.Binding("#FontSizeSlider.Value", Avalonia.Data.BindingMode.OneWay), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch, [ScrollViewer.VerticalScrollBarVisibilityProperty] = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled });

        /// <summary>
        /// Cell for "user7". MaxLines comes from the slider's Value, so every user column truncates
        /// to the same line count.
        /// </summary>
        static readonly IDataTemplate User7CellTemplate = new FuncDataTemplate<object>((e, s) => { Avalonia.Controls.TextBlock o2 = new Avalonia.Controls.TextBlock { Margin = new Avalonia.Thickness(14, 0, 0, 0) }; o2[!Avalonia.Controls.TextBlock.TextProperty] = new Avalonia.Data.Binding("user7"); o2[!Avalonia.Controls.TextBlock.MaxLinesProperty] = new Avalonia.Data.Binding("#MaxLinesSlider.Value", Avalonia.Data.BindingMode.OneWay); o2[!Avalonia.Controls.TextBlock.FontSizeProperty] = new Avalonia.Data.Binding("#FontSizeSlider.Value", Avalonia.Data.BindingMode.OneWay); return o2; });
        /// <summary>
        /// Header for "user7". Since header and cell bind the same path, a change to the column's
        /// source shows in both.
        /// </summary>
        static readonly IDataTemplate User7HeaderTemplate = new FuncDataTemplate<object>((e, s) => new AutoCompleteBox { [!AutoCompleteBox.TextProperty] = new Avalonia.Data.Binding("user7"), Margin = new Avalonia.Thickness(10, 0, 0, 0), Padding = new Avalonia.Thickness(2, 0, 2, 0), IsAutoComplete = true, IsAutoSuggest = false, [!Avalonia.Controls.Primitives.TemplatedControl.FontSizeProperty] = new Avalonia.Data.Binding("#FontSizeSlider.Value", Avalonia.Data.BindingMode.OneWay), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch, [ScrollViewer.VerticalScrollBarVisibilityProperty] = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled });

        /// <summary>
        /// Cell for "user8". Any edit to margin or bindings here should match the other cell
        /// templates so the columns stay aligned.
        /// </summary>
        static readonly IDataTemplate User8CellTemplate = new FuncDataTemplate<object>((e, s) => { Avalonia.Controls.TextBlock o2 = new Avalonia.Controls.TextBlock { Margin = new Avalonia.Thickness(14, 0, 0, 0) }; o2[!Avalonia.Controls.TextBlock.TextProperty] = new Avalonia.Data.Binding("user8"); o2[!Avalonia.Controls.TextBlock.MaxLinesProperty] = new Avalonia.Data.Binding("#MaxLinesSlider.Value", Avalonia.Data.BindingMode.OneWay); o2[!Avalonia.Controls.TextBlock.FontSizeProperty] = new Avalonia.Data.Binding("#FontSizeSlider.Value", Avalonia.Data.BindingMode.OneWay); return o2; });
        /// <summary>
        /// Header for "user8". It is stretched both ways so the editor fills the header cell it is
        /// placed in.
        /// </summary>
        static readonly IDataTemplate User8HeaderTemplate = new FuncDataTemplate<object>((e, s) => new AutoCompleteBox { [!AutoCompleteBox.TextProperty] = new Avalonia.Data.Binding("user8"), Margin = new Avalonia.Thickness(10, 0, 0, 0), Padding = new Avalonia.Thickness(2, 0, 2, 0), IsAutoComplete = true, IsAutoSuggest = false, [!Avalonia.Controls.Primitives.TemplatedControl.FontSizeProperty] = new Avalonia.Data.Binding("#FontSizeSlider.Value", Avalonia.Data.BindingMode.OneWay), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch, [ScrollViewer.VerticalScrollBarVisibilityProperty] = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled });

        // Items panel: vertical wrapping
        static readonly ITemplate<Panel> VerticalWrapPanelTemplate = new FuncTemplate<Panel>(() => new WrapPanel { Orientation = Avalonia.Layout.Orientation.Vertical });
    }
}

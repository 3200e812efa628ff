/*
 * Builds the cells for result grid columns, with a display cell and an edit cell for each of
 * several record fields, each bound by field name. Display cells are text blocks whose line limit
 * and font size follow two sliders in the view. Edit cells are the theme's auto-complete boxes
 * bound to the same field, and follow only the font-size slider.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using AutoCompleteBox = elvezo.Theme.UI.Controls.AutoCompleteBox;

namespace elvezo.Views.Documents
{
    public partial class ResultsView : UserControl
    {
        private Control BuildDescriptionEditor() => CreateEditCell("description");

        private Control BuildSubcategoryCell() => CreateTextCell("subcategory");

        private Control BuildSubcategoryEditor() => CreateEditCell("subcategory");

        private Control BuildKeywordsCell() => CreateTextCell("keywords");

        private Control BuildKeywordsEditor() => CreateEditCell("keywords");

        private Control BuildCdTitleCell() => CreateTextCell("cd_title");

        private Control BuildCdTitleEditor() => CreateEditCell("cd_title");

        private Control BuildArtistCell() => CreateTextCell("artist");

        private Control BuildArtistEditor() => CreateEditCell("artist");

        /// <summary>
        /// Creates a one-way binding whose "#Name.Value" path finds a named control through this
        /// view's name scope, so cells built in code can read sliders declared elsewhere in the
        /// view. The scope is held as a weak reference.
        /// </summary>
        private Binding BindToSlider(string path)
        {
            return new Binding(path)
            {
                Mode = BindingMode.OneWay,
                NameScope = new WeakReference<INameScope?>(NameScope.GetNameScope(this))
            };
        }

        private Control CreateTextCell(string field)
        {
            var textBlock = new TextBlock
            {
                Margin = new Thickness(14, 0, 0, 0)
            };
            // The binding has no source, so it resolves against the cell's DataContext, and each
            // row's item supplies its own value.
            textBlock.Bind(TextBlock.TextProperty, new Binding(field));
            textBlock.Bind(TextBlock.MaxLinesProperty, BindToSlider("#MaxLinesSlider.Value"));
            textBlock.Bind(TextBlock.FontSizeProperty, BindToSlider("#FontSizeSlider.Value"));
            return textBlock;
        }

        private Control CreateEditCell(string field)
        {
            var box = new AutoCompleteBox
            {
                Margin = new Thickness(10, 0, 0, 0),
                Padding = new Thickness(2, 0, 2, 0),
                IsAutoComplete = true,
                IsAutoSuggest = false,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            // The box binds to the same field name as the matching display cell.
            box.Bind(AutoCompleteBox.TextProperty, new Binding(field));
            box.Bind(TemplatedControl.FontSizeProperty, BindToSlider("#FontSizeSlider.Value"));
            ScrollViewer.SetVerticalScrollBarVisibility(box, ScrollBarVisibility.Disabled);
            return box;
        }
    }
}

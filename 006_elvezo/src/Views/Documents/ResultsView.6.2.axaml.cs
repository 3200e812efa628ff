/*
 * Builds the display and edit cell controls for several text columns, all routed through two
 * shared factories keyed by a property path on the row's data context. Display cells are
 * TextBlocks whose line limit and font size follow the Value of elements named MaxLinesSlider and
 * FontSizeSlider. Edit cells are theme AutoCompleteBoxes that follow only the font size. Those
 * elements must be reachable through this view's name scope when a cell is built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using System;
using ThemeAutoCompleteBox = elvezo.Theme.UI.Controls.AutoCompleteBox;

namespace elvezo.Views.Documents
{
    public partial class ResultsView : UserControl
    {
        private Control BuildDesignerEditCell()
        {
            return CreateEditCell("designer");
        }

        private Control BuildPublisherCell()
        {
            return CreateDisplayCell("publisher");
        }

        private Control BuildPublisherEditCell()
        {
            return CreateEditCell("publisher");
        }

        private Control BuildGenreCell()
        {
            return CreateDisplayCell("genre");
        }

        private Control BuildGenreEditCell()
        {
            return CreateEditCell("genre");
        }

        private Control BuildCopyrightCell()
        {
            return CreateDisplayCell("copyright");
        }

        private Control BuildCopyrightEditCell()
        {
            return CreateEditCell("copyright");
        }

        private Control BuildRecordistCell()
        {
            return CreateDisplayCell("recordist");
        }

        private Control BuildRecordistEditCell()
        {
            return CreateEditCell("recordist");
        }

        /// <summary>
        /// The text follows the row item's property at path; the two layout properties follow this
        /// view's elements, so every display cell changes together when those values move.
        /// </summary>
        private Control CreateDisplayCell(string path)
        {
            var textBlock = new TextBlock
            {
                Margin = new Thickness(14.0, 0.0, 0.0, 0.0)
            };
            textBlock.Bind(TextBlock.TextProperty, new Binding(path));
            textBlock.Bind(TextBlock.MaxLinesProperty, CreateSliderBinding("#MaxLinesSlider.Value"));
            textBlock.Bind(TextBlock.FontSizeProperty, CreateSliderBinding("#FontSizeSlider.Value"));
            return textBlock;
        }

        /// <summary>
        /// The edit cell shares the display cell's path, so both modes show the same property, but
        /// it gets a smaller left margin and ignores the line limit.
        /// </summary>
        private Control CreateEditCell(string path)
        {
            var box = new ThemeAutoCompleteBox();
            box.Bind(ThemeAutoCompleteBox.TextProperty, new Binding(path));
            box.Margin = new Thickness(10.0, 0.0, 0.0, 0.0);
            box.Padding = new Thickness(2.0, 0.0, 2.0, 0.0);
            box.IsAutoComplete = true;
            box.IsAutoSuggest = false;
            box.Bind(TemplatedControl.FontSizeProperty, CreateSliderBinding("#FontSizeSlider.Value"));
            box.HorizontalAlignment = HorizontalAlignment.Stretch;
            box.VerticalAlignment = VerticalAlignment.Stretch;
            ScrollViewer.SetVerticalScrollBarVisibility(box, ScrollBarVisibility.Disabled);
            return box;
        }

        /// <summary>
        /// OneWay keeps cells from writing back into the named elements. The scope is read from
        /// this view when the cell is built and given explicitly, so "#" names resolve against this
        /// view rather than the cell's own scope. It is held only weakly.
        /// </summary>
        private Binding CreateSliderBinding(string path)
        {
            return new Binding(path)
            {
                Mode = BindingMode.OneWay,
                NameScope = new WeakReference<INameScope>(Avalonia.Controls.NameScope.GetNameScope(this))
            };
        }
    }
}

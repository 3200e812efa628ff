/*
 * Builds the display and edit controls for a set of text fields, each factory pairing a field name
 * with one of two builders. The text builder binds a TextBlock to the field and ties its line
 * limit and font size to two named sliders. The editor builder binds an autocomplete box to the
 * same field and uses only the font-size slider. Both get their slider bindings from one helper,
 * which attaches the caller's name scope so the "#Name" paths can reach the sliders.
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
    private partial class XamlClosure_4
    {
        /// <summary>
        /// Each Build_ method passes its field name as a binding path, so the control reads that
        /// property from its data context; "microphone" has only a display factory here.
        /// </summary>
        public static object Build_51(IServiceProvider serviceProvider) => BuildCellText(serviceProvider, "copyright");

        public static object Build_52(IServiceProvider serviceProvider) => BuildCellEditor(serviceProvider, "copyright");

        public static object Build_53(IServiceProvider serviceProvider) => BuildCellText(serviceProvider, "recordist");

        public static object Build_54(IServiceProvider serviceProvider) => BuildCellEditor(serviceProvider, "recordist");

        public static object Build_55(IServiceProvider serviceProvider) => BuildCellText(serviceProvider, "manufacturer");

        public static object Build_56(IServiceProvider serviceProvider) => BuildCellEditor(serviceProvider, "manufacturer");

        public static object Build_57(IServiceProvider serviceProvider) => BuildCellText(serviceProvider, "notes");

        public static object Build_58(IServiceProvider serviceProvider) => BuildCellEditor(serviceProvider, "notes");

        public static object Build_59(IServiceProvider serviceProvider) => BuildCellText(serviceProvider, "microphone");

        private static TextBlock BuildCellText(IServiceProvider serviceProvider, string path)
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding(path));
            textBlock.Margin = new Thickness(14, 0, 0, 0);
            // The slider value flows one way into MaxLines, so moving the slider changes how many
            // lines each cell shows.
            textBlock.Bind(TextBlock.MaxLinesProperty, CreateSliderBinding(serviceProvider, "#MaxLinesSlider.Value"));
            textBlock.Bind(TextBlock.FontSizeProperty, CreateSliderBinding(serviceProvider, "#FontSizeSlider.Value"));
            return textBlock;
        }

        private static ThemeAutoCompleteBox BuildCellEditor(IServiceProvider serviceProvider, string path)
        {
            var editor = new ThemeAutoCompleteBox();
            editor.Bind(ThemeAutoCompleteBox.TextProperty, new Binding(path));
            editor.Margin = new Thickness(10, 0, 0, 0);
            editor.Padding = new Thickness(2, 0, 2, 0);
            // Completion fills text inline while the suggestion drop-down stays off.
            editor.IsAutoComplete = true;
            editor.IsAutoSuggest = false;
            editor.Bind(TemplatedControl.FontSizeProperty, CreateSliderBinding(serviceProvider, "#FontSizeSlider.Value"));
            editor.HorizontalAlignment = HorizontalAlignment.Stretch;
            editor.VerticalAlignment = VerticalAlignment.Stretch;
            ScrollViewer.SetVerticalScrollBarVisibility(editor, ScrollBarVisibility.Disabled);
            return editor;
        }

        private static Binding CreateSliderBinding(IServiceProvider serviceProvider, string path)
        {
            var binding = new Binding(path) { Mode = BindingMode.OneWay };
            // If the provider is null or offers no name scope, the binding is returned without one
            // attached.
            if (serviceProvider?.GetService(typeof(INameScope)) is INameScope nameScope)
            {
                // Held weakly so the binding does not keep the name scope alive.
                binding.NameScope = new WeakReference<INameScope?>(nameScope);
            }
            return binding;
        }
    }
}

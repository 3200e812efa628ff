/*
 * Builds the display and editing cell templates for the results grid's metadata columns, and loads
 * the view's markup. Each template binds its control's text to the given property path, so one
 * factory serves every such column. Both controls take their font size from the element named
 * FontSizeSlider, and the display text also takes its line limit from MaxLinesSlider, so moving
 * either slider restyles every cell at once.
 */
using elvezo.Utility;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using elvezo.Helper;
using DatabaseLayer;
using DatabaseLayer.BaseProxy;
using HelpersLayer;
using LicenseEngineLayer;
using System.IO;
using UsbUtility;
using Avalonia.Input;
using Avalonia.Layout;
using UreRangeValidatorLayer;
using elvezo.Shared.Models;
using Avalonia.Media.Imaging;
using MLNotifyLayer;
using elvezo.Theme.UI.Windows;
using MLAvaloniaThemeLayer.Controls;
using elvezo.Theme.UI.Views;
using ThemeAutoCompleteBox = elvezo.Theme.UI.Controls.AutoCompleteBox;


namespace elvezo.Views.Documents
{
    /// <summary>
    /// Interaction logic for ResultsView.axaml
    /// </summary>
    public partial class ResultsView : UserControl {

        /// <summary>
        /// Loads the markup for this view, which is where the elements looked up by ElementName in
        /// the bindings below are declared.
        /// </summary>
        private void InitializeComponent() {
            AvaloniaXamlLoader.Load(this);
        }

        // Cell templates for the "style" and "user1" to "user4" metadata columns.
        private static IDataTemplate CreateMetadataCellTemplate(string path) {
            // The item argument is unused: each cell gets a new TextBlock, and its path binding
            // resolves against the cell's inherited data context, which is the row's item.
            return new FuncDataTemplate<object>((item, scope) => BuildMetadataCellText(path));
        }

        private static IDataTemplate CreateMetadataCellEditingTemplate(string path) {
            // Follows the same pattern as the display template, but yields the editor shown while
            // a cell is in edit mode.
            return new FuncDataTemplate<object>((item, scope) => BuildMetadataCellEditor(path));
        }

        private static TextBlock BuildMetadataCellText(string path) {
            var textBlock = new TextBlock {
                Margin = new Thickness(14, 0, 0, 0)
            };
            textBlock.Bind(TextBlock.TextProperty, new Binding(path));
            // The OneWay mode lets the slider drive the cell without the cell ever writing back to
            // it.
            textBlock.Bind(TextBlock.MaxLinesProperty, new Binding {
                ElementName = "MaxLinesSlider",
                Path = "Value",
                Mode = BindingMode.OneWay
            });
            textBlock.Bind(TextBlock.FontSizeProperty, new Binding {
                ElementName = "FontSizeSlider",
                Path = "Value",
                Mode = BindingMode.OneWay
            });
            return textBlock;
        }

        private static ThemeAutoCompleteBox BuildMetadataCellEditor(string path) {
            var editor = new ThemeAutoCompleteBox {
                Margin = new Thickness(10, 0, 0, 0),
                Padding = new Thickness(2, 0, 2, 0),
                IsAutoComplete = true,
                IsAutoSuggest = false,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            // Binds to the same path as the display text, so the editor opens on the value the
            // cell was showing.
            editor.Bind(ThemeAutoCompleteBox.TextProperty, new Binding(path));
            editor.Bind(TemplatedControl.FontSizeProperty, new Binding {
                ElementName = "FontSizeSlider",
                Path = "Value",
                Mode = BindingMode.OneWay
            });
            ScrollViewer.SetVerticalScrollBarVisibility(editor, ScrollBarVisibility.Disabled);
            return editor;
        }
    }
}

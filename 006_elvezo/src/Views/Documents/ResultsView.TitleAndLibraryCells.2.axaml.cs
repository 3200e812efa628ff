/*
 * Builds, in code, the cell and editor controls for the results grid's columns: read-only text
 * cells, autocomplete text editors, and a wrapping row of colored group tags. The per-column
 * methods only choose a binding path and hand it to the shared text cell or editor factory. Text
 * cells and tag titles bind their font size, and text cells also their line limit, one-way to the
 * view's MaxLinesSlider and FontSizeSlider through CreateSliderBinding, so moving a slider
 * restyles every cell already built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using System;
using Avalonia.Controls.Primitives;
using Avalonia.ReactiveUI;
using elvezo.Model;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using elvezo.Theme;
using elvezo.Model.GroupItem;
using Avalonia.Data.Converters;
using Avalonia.Data;
using elvezo.Theme.UI.Controls;
using elvezo.Theme.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace elvezo.Views.Documents
{
    public partial class ResultsView : UserControl
    {
        public ResultsView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The "#Name" path is resolved in the name scope attached here, because controls built in
        /// code are not part of the view's XAML name scope. The scope is read when the binding is
        /// created, so the view must already have one, which is why these factories are meant to
        /// run after InitializeComponent.
        /// </summary>
        private Binding CreateSliderBinding(string path)
        {
            return new Binding(path)
            {
                Mode = BindingMode.OneWay,
                NameScope = new WeakReference<INameScope>(Avalonia.Controls.NameScope.GetNameScope(this))
            };
        }

        private Control CreateTextCell(string path)
        {
            var textBlock = new TextBlock();
            // The default binding mode is used, so the path is resolved against whatever row
            // object becomes the cell's DataContext.
            textBlock.Bind(TextBlock.TextProperty, new Binding(path));
            textBlock.Margin = new Thickness(14, 0, 0, 0);
            textBlock.Bind(TextBlock.MaxLinesProperty, CreateSliderBinding("#MaxLinesSlider.Value"));
            textBlock.Bind(TextBlock.FontSizeProperty, CreateSliderBinding("#FontSizeSlider.Value"));
            return textBlock;
        }

        private Control CreateTextEditor(string path)
        {
            var editor = new elvezo.Theme.UI.Controls.AutoCompleteBox();
            editor.Bind(elvezo.Theme.UI.Controls.AutoCompleteBox.TextProperty, new Binding(path));
            editor.Margin = new Thickness(10, 0, 0, 0);
            editor.Padding = new Thickness(2, 0, 2, 0);
            editor.IsAutoComplete = true;
            editor.IsAutoSuggest = false;
            editor.Bind(TemplatedControl.FontSizeProperty, CreateSliderBinding("#FontSizeSlider.Value"));
            editor.HorizontalAlignment = HorizontalAlignment.Stretch;
            editor.VerticalAlignment = VerticalAlignment.Stretch;
            // Disabling the vertical scroll bar keeps the editor from scrolling inside the fixed
            // row height.
            ScrollViewer.SetVerticalScrollBarVisibility(editor, ScrollBarVisibility.Disabled);
            return editor;
        }

        private Control CreateEpisodeCell()
        {
            return CreateTextCell("episode");
        }

        private Control CreateEpisodeEditor()
        {
            return CreateTextEditor("episode");
        }

        private Control CreateFrameRateCell()
        {
            return CreateTextCell("frame_rate");
        }

        private Control CreateFrameRateEditor()
        {
            return CreateTextEditor("frame_rate");
        }

        private Control CreateLibraryCell()
        {
            return CreateTextCell("library");
        }

        private Control CreateGroupItemsCell()
        {
            var itemsControl = new ItemsControl();
            // Each row's GroupItems collection becomes one tag per element, wrapped onto further
            // lines when the column is too narrow.
            itemsControl.Bind(ItemsControl.ItemsSourceProperty, new Binding("GroupItems"));
            itemsControl.Margin = new Thickness(0, 1, 0, 1);
            itemsControl.ItemsPanel = new FuncTemplate<Panel>(() => new WrapPanel());
            // The item argument is not used: Avalonia makes each item the DataContext of its
            // template root, so the tag's relative bindings to Color, ForegroundColor and Title
            // resolve against that item.
            itemsControl.ItemTemplate = new FuncDataTemplate<object>((item, scope) => CreateGroupItemTag());
            return itemsControl;
        }

        private Control CreateGroupItemTag()
        {
            // Border and title share the grid's single cell, so the text is drawn on top of the
            // rounded colored background.
            var grid = new Grid();
            grid.Margin = new Thickness(2);

            var border = new Border();
            grid.Children.Add(border);
            border.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("AccentFillColorDefaultBrush"));
            border.BorderThickness = new Thickness(0);
            border.CornerRadius = new CornerRadius(5);
            // The converter is looked up once per tag. If the resource is missing, the `as` cast
            // yields null and the binding runs without a converter.
            border.Bind(Border.BackgroundProperty, new Binding("Color")
            {
                Converter = this.FindResource("ColorToBrushConverters") as IValueConverter
            });

            var title = new TextBlock();
            grid.Children.Add(title);
            title.HorizontalAlignment = HorizontalAlignment.Stretch;
            title.VerticalAlignment = VerticalAlignment.Center;
            title.Bind(TextBlock.ForegroundProperty, new Binding("ForegroundColor")
            {
                Converter = this.FindResource("ColorToBrushConverters") as IValueConverter
            });
            title.Bind(TextBlock.FontSizeProperty, CreateSliderBinding("#FontSizeSlider.Value"));
            title.Margin = new Thickness(4, 1, 4, 1);
            title.Padding = new Thickness(0);
            title.Bind(TextBlock.TextProperty, new Binding("Title"));

            return grid;
        }
    }
}

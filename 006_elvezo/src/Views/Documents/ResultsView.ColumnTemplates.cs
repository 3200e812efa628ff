#nullable enable
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using elvezo.Controls;
using ThemeAutoCompleteBox = elvezo.Theme.UI.Controls.AutoCompleteBox;

namespace elvezo.Views.Documents
{
    public partial class ResultsView : UserControl
    {
        private Binding ElementBinding(string path, BindingMode mode = BindingMode.Default)
        {
            return new Binding(path, mode)
            {
                NameScope = new WeakReference<INameScope?>(NameScope.GetNameScope(this))
            };
        }

        private Control BuildSourceIconTemplate()
        {
            var icon = new Image
            {
                Width = 18d,
                Height = 18d,
                Opacity = 0.6,
                VerticalAlignment = VerticalAlignment.Center
            };
            var source = new MultiBinding
            {
                Converter = (IMultiValueConverter?)this.FindResource("LocalFileImageConverter")
            };
            source.Bindings.Add(new Binding("is_cloudpack"));
            source.Bindings.Add(new Binding("is_split"));
            source.Bindings.Add(new Binding("is_strata"));
            icon.Bind(Image.SourceProperty, source);
            return icon;
        }

        private Control BuildWaveformTemplate()
        {
            var waveform = new MiniWaveformControl
            {
                Height = 22d,
                Margin = new Thickness(2d, 1d, 2d, 1d)
            };
            waveform.Bind(MiniWaveformControl.FilePathProperty, new Binding("sFullPath"));
            waveform.Bind(MiniWaveformControl.FileNameProperty, new Binding("sFilenameOnly"));
            waveform.Bind(MiniWaveformControl.FileLengthProperty, new Binding("length"));
            waveform.Bind(MiniWaveformControl.FileChannelsProperty, new Binding("channels"));
            waveform.Bind(MiniWaveformControl.RecordIdProperty, new Binding("id"));
            waveform.Bind(MiniWaveformControl.IsSplitProperty, new Binding("is_split"));
            waveform.Bind(MiniWaveformControl.CloudPackTypeProperty, new Binding("is_cloudpack"));
            waveform.Bind(MiniWaveformControl.WaveformFillProperty, ElementBinding("#dataGridResults.DataContext.MiniWaveformBrush"));
            waveform.Bind(MiniWaveformControl.WaveformStrokeProperty, ElementBinding("#dataGridResults.DataContext.MiniWaveformStrokeBrush"));
            waveform.Bind(MiniWaveformControl.PlayheadStrokeProperty, ElementBinding("#dataGridResults.DataContext.MiniWaveformPlayheadBrush"));
            return waveform;
        }

        private Control BuildArtworkTemplate()
        {
            var artwork = new MiniArtworkControl
            {
                Height = 22d,
                Width = 22d,
                Margin = new Thickness(2d, 1d, 2d, 1d),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            artwork.Bind(MiniArtworkControl.FilePathProperty, new Binding("sFullPath"));
            artwork.Bind(MiniArtworkControl.FolderPathProperty, new Binding("sFolder"));
            artwork.Bind(MiniArtworkControl.CloudPackTypeProperty, new Binding("is_cloudpack"));
            return artwork;
        }

        private Control BuildCategoryTemplate()
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("category"));
            text.Margin = new Thickness(14d, 0d, 0d, 0d);
            text.Bind(TextBlock.MaxLinesProperty, ElementBinding("#MaxLinesSlider.Value", BindingMode.OneWay));
            text.Bind(TextBlock.FontSizeProperty, ElementBinding("#FontSizeSlider.Value", BindingMode.OneWay));
            return text;
        }

        private Control BuildCategoryEditTemplate()
        {
            var box = new ThemeAutoCompleteBox();
            box.Bind(ThemeAutoCompleteBox.TextProperty, new Binding("category"));
            box.Margin = new Thickness(10d, 0d, 0d, 0d);
            box.Padding = new Thickness(2d, 0d, 2d, 0d);
            box.Bind(TemplatedControl.FontSizeProperty, ElementBinding("#FontSizeSlider.Value", BindingMode.OneWay));
            box.IsAutoComplete = true;
            box.IsAutoSuggest = false;
            box.HorizontalAlignment = HorizontalAlignment.Stretch;
            box.VerticalAlignment = VerticalAlignment.Stretch;
            ScrollViewer.SetVerticalScrollBarVisibility(box, ScrollBarVisibility.Disabled);
            return box;
        }

        private Control BuildDescriptionTemplate()
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("description"));
            text.Margin = new Thickness(14d, 0d, 0d, 0d);
            text.Bind(TextBlock.MaxLinesProperty, ElementBinding("#MaxLinesSlider.Value", BindingMode.OneWay));
            text.Bind(TextBlock.FontSizeProperty, ElementBinding("#FontSizeSlider.Value", BindingMode.OneWay));
            return text;
        }
    }
}

/*
 * Builds in code the control tree for a channel header in the waveform view. The tree is a grid
 * with a filled polygon outline behind a horizontal row that holds the channel's short name and a
 * small remove button. Values are either set at Template priority or bound by reflection path to
 * the data context of the item that owns the tree. The remove button sends the channel number to a
 * command found on the data context of the nearest enclosing ItemsControl.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace elvezo.Views.Tools;

public partial class WaveformView : UserControl
{
    private partial class XamlClosure_43
    {
        /// <summary>
        /// Each call returns a new, unattached tree. Every dynamic resource and reflection binding
        /// is resolved through the given service provider, so that provider has to supply the
        /// context those markup extensions need.
        /// </summary>
        public static object Build_8(IServiceProvider serviceProvider)
        {
            // At Template priority, local values and style triggers on these controls override the
            // defaults set here.
            const BindingPriority priority = BindingPriority.Template;
            // Reflection bindings resolve their path by reflection at runtime, so a wrong path
            // only shows up when the app runs, as a property left unset.
            Binding Reflect(string path) => new ReflectionBindingExtension(path).ProvideValue(serviceProvider);

            Grid root = new Grid();

            // The polygon is added before the row, so it draws beneath it in the same grid cell.
            // Its fill follows a theme resource, its shape comes from polyPoints, and its outline
            // comes from the templated parent.
            Polygon polygon = new Polygon();
            root.Children.Add(polygon);
            polygon.Bind(Shape.FillProperty, new DynamicResourceExtension("SolidBackgroundFillColorQuarternaryBrush").ProvideValue(serviceProvider));
            polygon.Bind(Polygon.PointsProperty, Reflect("polyPoints"));
            // A TemplateBinding has a source only when this tree is built as part of a templated
            // control.
            IBinding strokeBinding = new TemplateBinding(TemplatedControl.BorderBrushProperty).ProvideValue();
            polygon.Bind(Shape.StrokeProperty, strokeBinding);
            polygon.SetValue(Shape.StrokeThicknessProperty, 1.0, priority);

            StackPanel panel = new StackPanel();
            root.Children.Add(panel);
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, priority);
            panel.SetValue(Layoutable.MarginProperty, new Thickness(4.0, 0.0, 4.0, 0.0), priority);

            // The star column holds the name and the fixed 16-pixel column holds the 16-pixel-wide
            // button.
            Grid grid = new Grid();
            panel.Children.Add(grid);
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1.0, GridUnitType.Star)
            });
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(16.0, GridUnitType.Pixel)
            });
            grid.RowDefinitions.Add(new RowDefinition());

            StackPanel namePanel = new StackPanel();
            grid.Children.Add(namePanel);
            namePanel.SetValue(Grid.RowProperty, 0, priority);
            namePanel.SetValue(Grid.ColumnProperty, 0, priority);
            namePanel.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left, priority);
            namePanel.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, priority);
            // The outer horizontal StackPanel measures the grid with unbounded width, so the star
            // column only sizes to its content. This bound width is what sets the size of the name
            // area.
            namePanel.Bind(Layoutable.WidthProperty, Reflect("nChannelNameWidth"));

            TextBlock textBlock = new TextBlock();
            namePanel.Children.Add(textBlock);
            textBlock.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch, priority);
            textBlock.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, priority);
            textBlock.SetValue(Layoutable.MarginProperty, new Thickness(4.0, 0.0, 0.0, 0.0), priority);
            textBlock.SetValue(TextBlock.FontWeightProperty, FontWeight.Bold, priority);
            textBlock.SetValue(TextBlock.PaddingProperty, new Thickness(0.0, 0.0, 0.0, 0.0), priority);
            // The text shows the short name, and the tooltip shows the full channel name.
            textBlock.Bind(TextBlock.TextProperty, Reflect("strShortChannelName"));
            textBlock.SetValue(TextBlock.FontSizeProperty, 10.0, priority);
            textBlock.Bind(ToolTip.TipProperty, Reflect("strChannelName"));

            StackPanel buttonPanel = new StackPanel();
            grid.Children.Add(buttonPanel);
            buttonPanel.SetValue(Grid.RowProperty, 0, priority);
            buttonPanel.SetValue(Grid.ColumnProperty, 1, priority);
            buttonPanel.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right, priority);

            Button button = new Button();
            buttonPanel.Children.Add(button);
            button.SetValue(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(16777215u), priority);
            // Whether the button is enabled and whether it is visible are controlled by separate
            // properties of the item.
            button.Bind(InputElement.IsEnabledProperty, Reflect("IsEnabled"));
            button.SetValue(Layoutable.WidthProperty, 16.0, priority);
            button.SetValue(Layoutable.HeightProperty, 18.0, priority);
            button.SetValue(TemplatedControl.PaddingProperty, new Thickness(0.0, 0.0, 0.0, 0.0), priority);
            button.SetValue(TemplatedControl.BorderThicknessProperty, new Thickness(0.0, 0.0, 0.0, 0.0), priority);
            button.Bind(Visual.IsVisibleProperty, Reflect("IsVisibleCloseButton"));
            button.Bind(Button.CommandParameterProperty, Reflect("nChannelNum"));
            // The path climbs to the nearest ItemsControl ancestor and reads its DataContext. One
            // command is shared by every header, and nChannelNum tells it which channel to remove.
            button.Bind(Button.CommandProperty, Reflect("$parent[ItemsControl].DataContext.RemoveChannelClick"));
            button.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, priority);
            button.SetValue(Visual.OpacityProperty, 0.5, priority);
            // With no border brush and zero border thickness, only the icon is visible.
            button.SetValue(TemplatedControl.BorderBrushProperty, null, priority);

            Viewbox viewbox = new Viewbox();
            button.Content = viewbox;
            viewbox.SetValue(Layoutable.WidthProperty, 12.0, priority);
            viewbox.SetValue(Layoutable.HeightProperty, 12.0, priority);
            viewbox.SetValue(Visual.OpacityProperty, 1.0, priority);
            viewbox.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, priority);
            viewbox.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, priority);
            // The negative top margin lifts the icon 2 pixels, and the right margin moves it 2
            // pixels away from the right edge of the 16×18 button.
            viewbox.SetValue(Layoutable.MarginProperty, new Thickness(0.0, -2.0, 2.0, 0.0), priority);

            Path path = new Path();
            viewbox.Child = path;
            // The Viewbox scales this geometry to 12×12, whatever the coordinate range of its path
            // data.
            path.SetValue(Path.DataProperty, Geometry.Parse("M20 6.91L17.09 4L12 9.09L6.91 4L4 6.91L9.09 12L4 17.09L6.91                 20L12 14.91L17.09 20L20 17.09L14.91 12L20 6.91z"), priority);
            path.SetValue(Shape.FillProperty, new ImmutableSolidColorBrush(uint.MaxValue), priority);

            return root;
        }
    }
}

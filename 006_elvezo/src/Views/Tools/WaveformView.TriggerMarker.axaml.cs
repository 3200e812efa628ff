/*
 * Builds the waveform's trigger marker in code as a Grid holding a resource-filled background box,
 * a "TRIG" label, two thin vertical bars and two copies of one arrow shape, one of them flipped
 * horizontally. The grid defines no rows or columns, so every child shares one cell, and later
 * children draw over earlier ones. The grid and both bars are registered by name in the given
 * scope. Each call returns a new, unattached grid that the caller must place.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace elvezo.Views.Tools
{
    public partial class WaveformView : UserControl
    {
        /// <summary>
        /// Used for the label text and for the fill or stroke of the bars and arrows, so changing
        /// it recolors all of them but not the background.
        /// </summary>
        private const uint MarkerColor = 0xFFB5C09E;
        /// <summary>
        /// Both arrows parse this same geometry, and Stretch.Fill scales it to each Path's own
        /// Width and Height.
        /// </summary>
        private const string MarkerArrowData = "F1 M -4.17389e-007,0L 12.9427,-1.90735e-006L -4.68322e-007,9.78125";

        /// <summary>
        /// Builds the trigger marker shown on the waveform and registers its named parts.
        /// </summary>
        private static Grid BuildMarkerTrigger(INameScope nameScope)
        {
            var grid = new Grid { Name = "grdMarkerTrigger" };
            // With a null scope the marker is still built but cannot be found by name.
            nameScope?.Register("grdMarkerTrigger", grid);

            var background = new Rectangle
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Height = 14.811,
                Stroke = null,
                VerticalAlignment = VerticalAlignment.Top,
                Width = 30,
                Margin = new Thickness(-2.417, 0, 0, 0),
                Opacity = 1
            };
            grid.Children.Add(background);
            // Binding to the resource observable, instead of reading the brush once, lets the fill
            // follow later resource changes once the rectangle is in a tree that provides the
            // resource.
            background.Bind(Shape.FillProperty, background.GetResourceObservable("SolidBackgroundFillColorQuarternaryBrush"));

            var label = new Label
            {
                Content = "TRIG",
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(-2.5, 0, 0, 0),
                Foreground = new ImmutableSolidColorBrush(MarkerColor),
                FontSize = 10,
                HorizontalAlignment = HorizontalAlignment.Center,
                Width = 30
            };
            Grid.SetColumnSpan(label, 1);
            grid.Children.Add(label);

            // This bar sits about 1 px right of the main bar (12.065 vs 11). With no Height it
            // stretches vertically, so its height is the grid height minus 14.8 + 10.2 = 25.
            var lineShadow = new Rectangle
            {
                Name = "line_shadow",
                Fill = new ImmutableSolidColorBrush(MarkerColor),
                HorizontalAlignment = HorizontalAlignment.Left,
                Stroke = null,
                Width = 1.5,
                StrokeThickness = 0,
                Margin = new Thickness(12.065, 14.8, 0, 10.2)
            };
            grid.Children.Add(lineShadow);
            nameScope?.Register("line_shadow", lineShadow);

            var line = new Rectangle
            {
                Name = "line",
                Fill = new ImmutableSolidColorBrush(MarkerColor),
                HorizontalAlignment = HorizontalAlignment.Left,
                Stroke = null,
                Width = 1.5,
                StrokeThickness = 0,
                Margin = new Thickness(11, 14.8, 0, 10.2)
            };
            grid.Children.Add(line);
            nameScope?.Register("line", line);

            // Its top margin equals the background height, 14.811, so the arrow starts right under
            // the label box.
            var arrow = new Path
            {
                Stretch = Stretch.Fill,
                Stroke = new ImmutableSolidColorBrush(MarkerColor),
                Fill = new ImmutableSolidColorBrush(MarkerColor),
                Data = Geometry.Parse(MarkerArrowData),
                HorizontalAlignment = HorizontalAlignment.Left,
                Height = 8,
                Margin = new Thickness(11.567, 14.811, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
                Width = 6.917
            };
            grid.Children.Add(arrow);

            // ScaleX -1 about the centre origin set below flips the arrow left-to-right within its
            // own box, so it keeps the same margin as the first arrow while pointing the other
            // way.
            var mirroredTransform = new TransformGroup();
            mirroredTransform.Children.Add(new ScaleTransform { ScaleX = -1 });
            mirroredTransform.Children.Add(new SkewTransform());
            mirroredTransform.Children.Add(new RotateTransform());
            mirroredTransform.Children.Add(new TranslateTransform());

            var mirroredArrow = new Path
            {
                Stretch = Stretch.Fill,
                Stroke = new ImmutableSolidColorBrush(MarkerColor),
                Fill = new ImmutableSolidColorBrush(MarkerColor),
                Data = Geometry.Parse(MarkerArrowData),
                HorizontalAlignment = HorizontalAlignment.Left,
                Height = 8,
                Margin = new Thickness(11.567, 14.811, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
                Width = 7,
                RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
                RenderTransform = mirroredTransform
            };
            grid.Children.Add(mirroredArrow);

            return grid;
        }
    }
}

/*
 * Builds the waveform view's marker visuals in code rather than markup. A brush is resolved from a
 * named color resource, and a play-head line takes its fill from the "PlayHeadColorBrush" binding.
 * The start and end markers each get a labelled tag and a vertical line whose height tracks the
 * nearest ancestor Grid. Each marker sits in its own Grid with its own NameScope, so child names
 * such as "orange_line" can repeat across markers without clashing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace elvezo.Views.Tools;

public partial class WaveformView : UserControl
{
    private SolidColorBrush CreateLabelMarkerYellowBrush()
    {
        var brush = new SolidColorBrush();
        // The control's own resources are searched first, then the application's. If neither has
        // the key, or the value is not a Color, the brush is returned with its default color.
        object? color = null;
        var found = this.TryFindResource("SolidLabelMarkerYellow", out color)
            || Application.Current?.TryFindResource("SolidLabelMarkerYellow", out color) == true;
        if (found && color is Color markerColor)
        {
            brush.Color = markerColor;
        }
        return brush;
    }

    private Grid CreatePlayHeadMarker()
    {
        var grid = new Grid
        {
            Name = "grdMarkerPlayHead",
            Margin = new Thickness(0, 0, 0, 0)
        };
        // A fresh scope per marker keeps registered names local, so FindControl on this grid
        // resolves its own children.
        var nameScope = new NameScope();
        NameScope.SetNameScope(grid, nameScope);
        nameScope.Register("grdMarkerPlayHead", grid);

        var yellowLine = new Rectangle
        {
            Name = "yellow_line",
            HorizontalAlignment = HorizontalAlignment.Left,
            Stroke = null,
            Width = 1,
            StrokeThickness = 0,
            Margin = new Thickness(0, 2.333, -0.266, 0)
        };
        grid.Children.Add(yellowLine);
        nameScope.Register("yellow_line", yellowLine);
        // The path resolves against the rectangle's inherited DataContext, so the fill appears
        // only once the grid is attached under a context that exposes this property.
        yellowLine.Bind(Shape.FillProperty, new Binding("PlayHeadColorBrush"));

        return grid;
    }

    private Grid CreateStartMarker()
    {
        var grid = new Grid { Name = "grdMarkerStart" };
        var nameScope = new NameScope();
        NameScope.SetNameScope(grid, nameScope);
        nameScope.Register("grdMarkerStart", grid);

        var tagBackground = new Rectangle
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Height = 10,
            Stroke = null,
            VerticalAlignment = VerticalAlignment.Top,
            Width = 34,
            Margin = new Thickness(1, 21, 0, 0),
            Opacity = 1
        };
        grid.Children.Add(tagBackground);
        // The resource observable pushes a new value whenever the resource changes, such as on a
        // theme switch, so the tag refills without rebuilding the marker.
        tagBackground.Bind(Shape.FillProperty, tagBackground.GetResourceObservable("SolidBackgroundFillColorQuarternaryBrush"));

        var label = new Label
        {
            Content = "START",
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(1, 17, 0, 0),
            Foreground = new ImmutableSolidColorBrush(0xFFF7DA9Bu),
            FontSize = 9.667,
            Width = 38
        };
        grid.Children.Add(label);

        // With a left margin of 0 and width 2, the line covers x 0–2, while the tag spans x 1–35.
        // The line therefore sits at the marker's left edge, under the start of the tag.
        var orangeLine = new Rectangle
        {
            Name = "orange_line",
            Fill = new ImmutableSolidColorBrush(0xFFF7DA9Bu),
            HorizontalAlignment = HorizontalAlignment.Left,
            Stroke = null,
            Width = 2,
            StrokeThickness = 0,
            Margin = new Thickness(0, 40, 0, 0)
        };
        grid.Children.Add(orangeLine);
        nameScope.Register("orange_line", orangeLine);
        // FindAncestor starts at the line's parent, so the nearest Grid is this marker grid. The
        // line's height follows that grid's rendered height and updates when the grid resizes.
        orangeLine.Bind(Layoutable.HeightProperty, new Binding("Bounds.Height")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Grid) }
        });

        return grid;
    }

    private Grid CreateEndMarker()
    {
        var grid = new Grid { Name = "grdMarkerStart" };
        var nameScope = new NameScope();
        NameScope.SetNameScope(grid, nameScope);
        nameScope.Register("grdMarkerStart", grid);

        var tagBackground = new Rectangle
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Height = 10,
            Stroke = null,
            VerticalAlignment = VerticalAlignment.Top,
            Width = 27,
            Margin = new Thickness(-2, 21, 0, 0),
            Opacity = 1
        };
        grid.Children.Add(tagBackground);
        tagBackground.Bind(Shape.FillProperty, tagBackground.GetResourceObservable("SolidBackgroundFillColorQuarternaryBrush"));

        var label = new Label
        {
            Content = "END",
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(-1, 17, 0, 0),
            Foreground = new ImmutableSolidColorBrush(0xFFF7DA9Bu),
            FontSize = 9.667,
            Width = 27
        };
        grid.Children.Add(label);

        // Unlike the start marker, this tag spans x -2 to 25 and the line's left margin of 25 puts
        // it at x 25–27. The line therefore stands just past the tag's right edge.
        var orangeLine = new Rectangle
        {
            Name = "orange_line",
            Fill = new ImmutableSolidColorBrush(0xFFF7DA9Bu),
            HorizontalAlignment = HorizontalAlignment.Left,
            Stroke = new ImmutableSolidColorBrush(0xFF000000u),
            Width = 2,
            StrokeThickness = 0,
            Margin = new Thickness(25, 40, 0, 0)
        };
        grid.Children.Add(orangeLine);
        nameScope.Register("orange_line", orangeLine);
        // As in the start marker, the height follows the enclosing marker grid's bounds and
        // updates on resize.
        orangeLine.Bind(Layoutable.HeightProperty, new Binding("Bounds.Height")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Grid) }
        });

        return grid;
    }
}

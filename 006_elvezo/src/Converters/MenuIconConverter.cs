using System;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Platform;
using Avalonia.Svg.Skia;
using Avalonia.Media;
using Svg.Model;
using Microsoft.Extensions.DependencyInjection;
using elvezo.Model.Menu;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;

namespace elvezo.Converters;

public class MenuIconConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A value that is not a MenuItemModel throws on this cast; a null value reaches the null
        // check.
        var item = (MenuItemModel)value;

        // No icon and not selectable means there is nothing to draw.
        if (item == null || (item.Icon == null && !item.IsSelectable))
            return null;

        var panel = new Grid();

        if (item.Icon != null && item.Icon != "")
        {
            string relitivePath = item.Icon;
            if (relitivePath == null || relitivePath.Length == 0)
                return null;
			

            // An icon path that does not exist makes AssetLoader.Open throw, and the binding gets
            // no panel.
            string source = "avares://elvezo" + relitivePath;
            using var stream = AssetLoader.Open(new Uri(source));
            var svgSource = SvgSource.LoadFromStream(stream);
            var svgImage = new SvgImage { Source = svgSource };

            // Create an Image control with the SVG
            var image = new Avalonia.Controls.Image
            {
                Source = svgImage
            };

            // Bind the visibility of the Image control to the inverse of IsSelectable show the icon if it is false, show the selectvox if it is true
            image.Bind(Avalonia.Controls.Control.IsVisibleProperty, new Avalonia.Data.Binding("!IsSelectable"));

            // Add the Svg control to panel
            panel.Children.Add(image);
        }

        // The icon and the checkbox share one Grid cell, and their opposite IsSelectable bindings
        // show only one of them.
        if (item.IsSelectable)
        {
            // The box only shows the tick: a click on it is the item's click (its command flips IsChecked), not a toggle of
            // its own that would leave the command unrun.
            var checkbox = new CheckBox
            {
				BorderThickness = new Avalonia.Thickness(0),
                IsHitTestVisible = false,
            };

            // Bind the visibility of the CheckBox control to IsSelectable
            checkbox.Bind(Avalonia.Controls.Control.IsVisibleProperty, new Avalonia.Data.Binding("IsSelectable"));
            // The DataContext is the same MenuItemModel, exposing IsChecked.
            checkbox.Bind(Avalonia.Controls.Primitives.ToggleButton.IsCheckedProperty, new Avalonia.Data.Binding("IsChecked"));

            // add the Checkbox control to Grid
            panel.Children.Add(checkbox);
        }

		return panel;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}

/*
 * Builds a tab header in code: a horizontal row with an icon and a title, both bound to the data
 * context's Title, then a badge button that shows BadgeValue inside an accent-colored circle. The
 * title is registered in the name scope from the service provider as PART_HeaderTitle, so the
 * templated control can look it up by that name. The badge button runs the owner's factory
 * BadgeClickCommand and is visible only while IsVisibleBadge is true.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using System;

namespace elvezo
{
    public partial class App : Application
    {
        private partial class XamlClosure_1
        {
            public static object Build_34(IServiceProvider serviceProvider)
            {
                // The 'as' cast yields null when the provider has no name scope, and the
                // null-conditional Register call below is then skipped.
                var nameScope = serviceProvider.GetService(typeof(INameScope)) as INameScope;

                var panel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6
                };

                var icon = new Image
                {
                    Width = 20,
                    Height = 20,
                    VerticalAlignment = VerticalAlignment.Center
                };
                panel.Children.Add(icon);
                // The converter is looked up once, at build time. If there is no current
                // application or no such resource, Converter is null and Title goes to Source
                // without conversion.
                icon.Bind(Image.SourceProperty, new Binding("Title")
                {
                    Converter = Application.Current?.FindResource("DocTabImageSourceConverter") as IValueConverter
                });

                // The left margin of -2.5 pulls the title toward the icon, so the 6-unit panel
                // spacing becomes a visible gap of 3.5.
                var headerTitle = new TextBlock
                {
                    Padding = new Thickness(2, 2, 2, 2),
                    Name = "PART_HeaderTitle",
                    FontSize = 14,
                    Margin = new Thickness(-2.5, 0, 0, 0)
                };
                panel.Children.Add(headerTitle);
                headerTitle.Bind(TextBlock.TextProperty, new Binding("Title"));
                nameScope?.Register("PART_HeaderTitle", headerTitle);

                // The brush color 0x00FFFFFF has an alpha byte of zero, so the button background
                // is fully transparent.
                var badgeButton = new Button
                {
                    Width = 20,
                    Height = 20,
                    Padding = new Thickness(0, 0, 0, 0),
                    BorderThickness = new Thickness(0, 0, 0, 0),
                    Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                    Cursor = new Cursor(StandardCursorType.Hand),
                    VerticalAlignment = VerticalAlignment.Center
                };
                panel.Children.Add(badgeButton);
                badgeButton.Classes.Add("txt");
                badgeButton.Bind(Button.CommandProperty, new Binding("Owner.Factory.BadgeClickCommand"));
                // A Binding with no path passes the current data context itself as the command
                // parameter.
                badgeButton.Bind(Button.CommandParameterProperty, new Binding());
                badgeButton.Bind(Visual.IsVisibleProperty, new Binding("IsVisibleBadge"));
                ToolTip.SetTip(badgeButton, "Mark All as Xfer'd");

                var badgeBox = new Viewbox
                {
                    Width = 20,
                    Height = 20
                };
                badgeButton.Content = badgeBox;

                var badgeGrid = new Grid
                {
                    Margin = new Thickness(2, 2, 2, 2)
                };
                badgeBox.Child = badgeGrid;

                // The path data is two half-arcs of radius 12, which together form a circle 24
                // units across. With the grid's 2-unit margins the content is at least 28 units
                // wide, and the Viewbox scales it down to 20.
                var badgeCircle = new Path
                {
                    Data = Geometry.Parse("M0,12a12,12 0 1,1 24,0a12,12 0 1,1 -24,0"),
                    StrokeJoin = PenLineJoin.Round,
                    StrokeThickness = 2
                };
                badgeGrid.Children.Add(badgeCircle);
                // DynamicResourceExtension re-applies the value if the SystemAccentColor resource
                // changes while the app is running.
                badgeCircle.Bind(Shape.StrokeProperty, new DynamicResourceExtension("SystemAccentColor"));

                var badgeValue = new TextBlock
                {
                    Margin = new Thickness(0, 0, 0, 0),
                    FontSize = 14,
                    FontWeight = FontWeight.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                badgeGrid.Children.Add(badgeValue);
                badgeValue.Bind(TextBlock.TextProperty, new Binding("BadgeValue"));
                badgeValue.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SystemAccentColor"));

                // The panel is returned as the root of the header.
                return panel;
            }
        }
    }
}

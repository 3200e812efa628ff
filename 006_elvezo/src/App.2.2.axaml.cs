/*
 * Builds a document tab header in code as a horizontal row of an icon, a title and a round badge
 * button. Every binding resolves against the header's data context: the icon converts Title
 * through the converter found in resources, the title shows Title, and the badge shows BadgeValue.
 * The badge button runs the command on Owner.Factory, passing the data context itself, and is
 * shown only while IsVisibleBadge is true.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Path = Avalonia.Controls.Shapes.Path;

namespace elvezo;

public partial class App : Application
{
    /// <summary>
    /// 文档标签头：图标、标题及徽标按钮
    /// </summary>
    private Control BuildDocumentTabHeader()
    {
        var nameScope = new NameScope();
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6d
        };
        // Giving the panel its own name scope lets each header register "PART_HeaderTitle" without
        // clashing with other headers.
        NameScope.SetNameScope(panel, nameScope);

        var icon = new Image();
        panel.Children.Add(icon);
        // If the resource lookup fails, the cast yields a null converter and Title is passed
        // through unconverted.
        icon.Bind(Image.SourceProperty, new Binding("Title")
        {
            Converter = this.FindResource("DocTabImageSourceConverter") as IValueConverter
        });
        icon.Width = 20d;
        icon.Height = 20d;
        icon.VerticalAlignment = VerticalAlignment.Center;

        var title = new TextBlock();
        panel.Children.Add(title);
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Padding = new Thickness(2d, 2d, 2d, 2d);
        title.Name = "PART_HeaderTitle";
        // Setting Name does not register the control in a code-built tree, so it is registered
        // explicitly here.
        nameScope.Register("PART_HeaderTitle", title);
        title.FontSize = 14d;
        // The negative left margin pulls the title 2.5 units toward the icon, partly offsetting
        // the panel's 6 spacing.
        title.Margin = new Thickness(-2.5, 0d, 0d, 0d);

        var badgeButton = new Button();
        panel.Children.Add(badgeButton);
        badgeButton.Width = 20d;
        badgeButton.Height = 20d;
        badgeButton.Padding = new Thickness(0d, 0d, 0d, 0d);
        badgeButton.Classes.Add("txt");
        badgeButton.BorderThickness = new Thickness(0d, 0d, 0d, 0d);
        // The alpha byte is zero, so the background is fully transparent but still non-null.
        badgeButton.Background = new ImmutableSolidColorBrush(0x00FFFFFFu);
        badgeButton.Bind(Button.CommandProperty, new Binding("Owner.Factory.BadgeClickCommand"));
        // A path-less binding passes the whole data context as the command parameter.
        badgeButton.Bind(Button.CommandParameterProperty, new Binding());
        badgeButton.VerticalAlignment = VerticalAlignment.Center;
        badgeButton.Bind(Visual.IsVisibleProperty, new Binding("IsVisibleBadge"));

        var badgeBox = new Viewbox();
        badgeButton.Content = badgeBox;
        badgeBox.Width = 20d;
        badgeBox.Height = 20d;

        var badgeGrid = new Grid();
        badgeBox.Child = badgeGrid;
        badgeGrid.Margin = new Thickness(2d, 2d, 2d, 2d);

        var ring = new Path();
        badgeGrid.Children.Add(ring);
        // Two half-circle arcs form a full circle of radius 12 in a 24-unit box, which the Viewbox
        // scales down to fit.
        ring.Data = Geometry.Parse("M0,12a12,12 0 1,1 24,0a12,12 0 1,1 -24,0");
        ring.StrokeJoin = PenLineJoin.Round;
        ring.Bind(Avalonia.Controls.Shapes.Shape.StrokeProperty, new DynamicResourceExtension("SystemAccentColor"));
        ring.StrokeThickness = 2d;

        var badgeValue = new TextBlock();
        badgeGrid.Children.Add(badgeValue);
        badgeValue.Bind(TextBlock.TextProperty, new Binding("BadgeValue"));
        badgeValue.Margin = new Thickness(0d, 0d, 0d, 0d);
        badgeValue.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SystemAccentColor"));
        badgeValue.FontSize = 14d;
        badgeValue.FontWeight = FontWeight.SemiBold;
        badgeValue.HorizontalAlignment = HorizontalAlignment.Center;
        badgeValue.VerticalAlignment = VerticalAlignment.Center;

        return panel;
    }
}

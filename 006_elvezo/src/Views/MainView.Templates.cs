using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;

namespace elvezo.Views;

/// <summary>
/// The item templates and panels the code-built main view hands to its hyperlink buttons, the
/// database hot-swap box and the news list.
/// </summary>
public partial class MainView
{
    /// <summary>
    /// A "hyperlink" button shows its content as underlined accent-coloured text.
    /// </summary>
    private static Control BuildHyperlinkTemplate(TemplatedControl control, INameScope scope)
    {
        var text = new TextBlock { TextDecorations = TextDecorations.Underline };
        text.Bind(TextBlock.TextProperty, new Binding("Content") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
        text.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SystemAccentColor"));
        text.Styles.Add(new Style(x => x.OfType<TextBlock>().Class(":pointerover"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, new SolidColorBrush(Color.Parse("#CCB7BDB0"))) }
        });
        return text;
    }

    /// <summary>
    /// A hot-swap database entry: its name, with its tip on hover.
    /// </summary>
    private static Control BuildHotSwapItemTemplate(object item, INameScope scope)
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("Name"));
        text.Bind(ToolTip.TipProperty, new Binding("DBHotSwapTip"));
        return text;
    }

    private static Panel BuildNewsItemsPanel() => new StackPanel
    {
        Name = "stackNews",
        Background = Brushes.Transparent,
        Opacity = 0.85,
        Width = 397.888,
        HorizontalAlignment = HorizontalAlignment.Left,
        Orientation = Orientation.Vertical
    };

    /// <summary>
    /// One news entry: its title opens the item's link, its text below, and a toggle that marks it
    /// read or unread (by its index in the view model's news list).
    /// </summary>
    private static Control BuildNewsItemTemplate(object item, INameScope scope)
    {
        var ancestorVm = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) };

        var border = new Border { Padding = new Thickness(16, 8), Margin = new Thickness(0, 0, 0, 1) };
        border.Bind(Border.BackgroundProperty, new Binding("RssItemBackground"));

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), RowDefinitions = new RowDefinitions("Auto,Auto") };

        var title = new Button { HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(0), Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand) };
        title.Classes.Add("hyperlink");
        title.Bind(ContentControl.ContentProperty, new Binding("title"));
        title.Bind(Visual.OpacityProperty, new Binding("titleopacity"));
        title.Bind(Button.CommandProperty, new Binding("DataContext.NavigateCommand") { RelativeSource = ancestorVm });
        title.Bind(Button.CommandParameterProperty, new Binding("link"));
        grid.Children.Add(title);

        var read = new Button { Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(4), VerticalAlignment = VerticalAlignment.Top };
        ToolTip.SetTip(read, "Mark as Read/Unread");
        var dot = new Avalonia.Controls.Shapes.Ellipse { Width = 8, Height = 8 };
        dot.Bind(Avalonia.Controls.Shapes.Shape.FillProperty, new DynamicResourceExtension("SystemAccentColor"));
        dot.Bind(Visual.OpacityProperty, new Binding("opacity"));
        read.Content = dot;
        read.Bind(Button.CommandProperty, new Binding("DataContext.ReadCommand") { RelativeSource = ancestorVm });
        read.Bind(Button.CommandParameterProperty, new Binding("index"));
        Grid.SetColumn(read, 1);
        grid.Children.Add(read);

        var desc = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        desc.Bind(TextBlock.TextProperty, new Binding("desc"));
        Grid.SetRow(desc, 1);
        Grid.SetColumnSpan(desc, 2);
        grid.Children.Add(desc);

        border.Child = grid;
        return border;
    }
}

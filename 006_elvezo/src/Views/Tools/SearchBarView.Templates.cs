/*
 * Builds in code, with no XAML, the Avalonia controls the search bar uses: wrap panels for its
 * lists, a check box for each search field, and the chips that show search blocks. The
 * search-block template puts a ContentControl around each item, and that control picks the
 * main-block chip or the filter-block chip by the item's view-model type. Each chip is a flat
 * button, with its word and its small buttons inside. The bindings name paths on the item's data
 * context, such as commands, visibility and text, so a view model must offer those names for the
 * chip to work.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;

namespace elvezo.Views.Tools;

/// <summary>
/// The panels and item templates the code-built search bar hands to its search-block list, its
/// search-field chooser and its add button.
/// </summary>
public partial class SearchBarView
{
    /// <summary>
    /// Parsed once and shared by every remove button's Path, so each chip does not parse the glyph
    /// again.
    /// </summary>
    private static readonly Geometry CloseGlyph = Geometry.Parse("M20 6.91L17.09 4L12 9.09L6.91 4L4 6.91L9.09 12L4 17.09L6.91 20L12 14.91L17.09 20L20 17.09L14.91 12L20 6.91z");

    /// <summary>
    /// The add button shows only its content (an icon), with no button chrome.
    /// </summary>
    private static IControlTemplate CreateAddButtonTemplate() =>
        new FuncControlTemplate<Button>((button, scope) => new ContentPresenter
        {
            Name = "PART_ContentPresenter",
            [!ContentPresenter.ContentProperty] = button[!ContentControl.ContentProperty],
            [!ContentPresenter.ContentTemplateProperty] = button[!ContentControl.ContentTemplateProperty],
            [!ContentPresenter.BackgroundProperty] = button[!Button.BackgroundProperty],
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        });

    /// <summary>
    /// A WrapPanel lets the field check boxes move onto a new row when the bar is too narrow for
    /// them.
    /// </summary>
    private static ITemplate<Panel> CreateFieldItemsPanel() => new FuncTemplate<Panel>(() => new WrapPanel());

    /// <summary>
    /// One search field: a check box that shows or hides it in the search.
    /// </summary>
    private static IDataTemplate CreateFieldItemTemplate() => new FuncDataTemplate<object>((item, scope) =>
    {
        var check = new CheckBox { Margin = new Thickness(0, 0, 12, 0) };
        check.Bind(ContentControl.ContentProperty, new Binding("Name"));
        // TwoWay, so ticking the box writes IsVisible back to the field item, not only reads it.
        check.Bind(ToggleButton.IsCheckedProperty, new Binding("IsVisible") { Mode = BindingMode.TwoWay });
        return check;
    });

    /// <summary>
    /// Chips flow onto new rows in the same way as the field check boxes.
    /// </summary>
    private static ITemplate<Panel> CreateSearchBlocksPanel() => new FuncTemplate<Panel>(() => new WrapPanel());

    /// <summary>
    /// A search block: the main search word as an accent chip with its remove button, or any
    /// other block as its own chip.
    /// </summary>
    private static IDataTemplate CreateSearchBlockTemplate() => new FuncDataTemplate<object>((item, scope) =>
    {
        // An empty Binding path binds Content to the item itself, so the host's own DataTemplates
        // below choose how to draw it.
        var host = new ContentControl { Name = "PART_Control" };
        host.Bind(ContentControl.ContentProperty, new Binding());
        // Avalonia tries these templates in order and uses the first one whose type matches, so
        // the main-block template must be checked before the general one.
        host.DataTemplates.Add(new FuncDataTemplate<MainSearchBlockViewModel>((block, s) => BuildMainSearchBlock()));
        host.DataTemplates.Add(new FuncDataTemplate<SearchBlockViewModel>((block, s) => BuildSearchBlock()));
        return host;
    });

    /// <summary>
    /// A filter block's chip: its icon switches the block off (the chip dims and shows the hidden
    /// icon, and the search leaves the block out) and on again; then field, word and remove button.
    /// </summary>
    private static Control BuildSearchBlock()
    {
        var border = new Border { Margin = new Thickness(2, 0), CornerRadius = new CornerRadius(6), Padding = new Thickness(0), Height = 24 };
        border.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));
        border.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("AccentFillColorDefaultBrush"));
        border.Bind(Border.BorderThicknessProperty, new Binding("BorderThickness"));
        // The "!" prefix negates IsDisabled, and the converter turns the result into the chip's
        // opacity.
        border.Bind(Visual.OpacityProperty, new Binding("!IsDisabled") { Converter = new BooleanToOpacityConverter() });
        border.Bind(Border.BackgroundProperty, new Binding("Background"));

        // The whole chip face runs EditModeCommand when it is clicked.
        var button = ChipButton("EditModeCommand");

        var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4, 0), VerticalAlignment = VerticalAlignment.Center };
        var icon = new Image();
        icon.Bind(Image.SourceProperty, new Binding("Icon"));
        // The two show/hide buttons bind to IsDisabled and to its negation, so exactly one of them
        // is visible at a time. Both run the same ShowHideCommand, which flips the state.
        panel.Children.Add(ShowHideButton(icon, "!IsDisabled"));
        panel.Children.Add(ShowHideButton(new Image { Source = LoadSvg("/Assets/NodeTree/BHHidden.svg") }, "IsDisabled"));
        var field = new TextBlock { FontSize = 10, FontWeight = FontWeight.Bold, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        field.Bind(TextBlock.TextProperty, new Binding("Field"));
        panel.Children.Add(field);
        var colon = new TextBlock { Text = ":", FontSize = 10, FontWeight = FontWeight.Bold, Margin = new Thickness(2, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        // "!!" turns the length into a bool, so a length of 0 gives false and the colon is hidden.
        // "abc" has length 3, which gives true, so the colon shows.
        colon.Bind(Visual.IsVisibleProperty, new Binding("!!Word.Length"));
        panel.Children.Add(colon);
        var word = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeight.Bold,
            Foreground = new SolidColorBrush(Color.Parse("#B3B6AE")),
            Margin = new Thickness(2, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        word.Bind(TextBlock.TextProperty, new Binding("Word"));
        panel.Children.Add(word);
        var remove = RemoveButton("RemoveCommand");
        // The remove button shows only when the view model allows it. The main block's remove
        // button has no such binding.
        remove.Bind(Visual.IsVisibleProperty, new Binding("IsVisibleCloseButton"));
        panel.Children.Add(remove);

        button.Content = panel;
        border.Child = button;
        return border;
    }

    /// <summary>
    /// Builds a borderless 14×14 button that holds the given image. The path is the name of the
    /// bool that controls whether it is visible.
    /// </summary>
    private static Button ShowHideButton(Image image, string visibilityPath)
    {
        var button = new Button
        {
            Width = 14,
            Height = 14,
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
            Content = image
        };
        // The "img" class lets styles pick out image buttons.
        button.Classes.Add("img");
        button.Bind(Button.CommandProperty, new Binding("ShowHideCommand"));
        button.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        return button;
    }

    /// <summary>
    /// Differs from the filter chip: it has a fixed accent background, no disabled dimming and no
    /// show/hide icon. Clicking it runs CloseEditModeCommand, and its remove button, which is
    /// always shown, runs RemoveMainSearchCommand.
    /// </summary>
    private static Control BuildMainSearchBlock()
    {
        var border = new Border
        {
            Name = "border",
            Margin = new Thickness(2, 0),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(0),
            Height = 24
        };
        border.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));
        border.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("AccentFillColorDefaultBrush"));
        border.Bind(Border.BorderThicknessProperty, new Binding("BorderThickness"));
        // SystemAccentColor is used as the background brush, so the main chip stands out from the
        // filter chips, whose Background comes from the view model.
        border.Bind(Border.BackgroundProperty, new DynamicResourceExtension("SystemAccentColor"));

        var button = ChipButton("CloseEditModeCommand");

        var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4, 0), VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(new TextBlock { Text = "M", FontSize = 10, Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        panel.Children.Add(new TextBlock { Text = " : ", FontSize = 10, VerticalAlignment = VerticalAlignment.Center });
        var word = new TextBlock { FontSize = 10, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center };
        word.Bind(TextBlock.TextProperty, new Binding("Word"));
        panel.Children.Add(word);

        panel.Children.Add(RemoveButton("RemoveMainSearchCommand"));

        button.Content = panel;
        border.Child = button;
        return border;
    }

    /// <summary>The chip's whole face: a flat button running the block's command, its tag as tooltip.</summary>
    private static Button ChipButton(string commandPath)
    {
        var button = new Button
        {
            Background = Brushes.Transparent,
            BorderBrush = Brushes.Transparent,
            Height = 22,
            Padding = new Thickness(0),
            VerticalContentAlignment = VerticalAlignment.Center
        };
        button.Classes.Add("txt");
        // This opacity multiplies with any opacity on the border around it. For example, 0.5 on
        // the button and 0.5 on the border show at 0.25.
        button.Bind(Visual.OpacityProperty, new Binding("Opacity"));
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        // The tooltip is the block's Tag. A null Tag gives no tooltip.
        button.Bind(ToolTip.TipProperty, new Binding("Tag"));
        return button;
    }

    /// <summary>
    /// Builds a small close-glyph button that sits inside the chip button and runs the named
    /// command.
    /// </summary>
    private static Button RemoveButton(string commandPath)
    {
        // Opacity 0.7 on both the button and its Viewbox multiply, so the glyph shows at about
        // 0.49. The −3 top margin raises the glyph so it lines up with the 10-pt text.
        var remove = new Button
        {
            Background = Brushes.Transparent,
            BorderBrush = null,
            Padding = new Thickness(0),
            Margin = new Thickness(4, 0),
            Opacity = 0.7,
            VerticalAlignment = VerticalAlignment.Center,
            Content = new Viewbox
            {
                Width = 12,
                Height = 12,
                Opacity = 0.7,
                Margin = new Thickness(0, -3, 0, 0),
                Child = new Path { Data = CloseGlyph, Fill = Brushes.White }
            }
        };
        // The same "img" class as the show/hide buttons, so the same styles apply to it.
        remove.Classes.Add("img");
        remove.Bind(Button.CommandProperty, new Binding(commandPath));
        return remove;
    }
}

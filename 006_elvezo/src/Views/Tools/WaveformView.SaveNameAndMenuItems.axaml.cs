/*
 * Builds, in code, the controls for a save-name badge in dark and light variants and the flyout
 * menu entries used as templates, wiring each property to the data context or theme by binding.
 * Both badge variants share one builder and differ only in their registered name and text colour.
 * Menu entries come as toggle items, command items and separators, each bound to properties of the
 * item it displays.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using FluentAvalonia.UI.Controls;
using ReactiveUI;
using System;
using System.Reactive;
using static System.Collections.Specialized.BitVector32;

namespace elvezo.Views.Tools;

public partial class WaveformView : UserControl
{
    /// <summary>
    /// Dark variant: the border is registered as "border1" and the name text is black.
    /// </summary>
    private Control BuildSaveNameBorderDark(TemplatedControl owner, INameScope nameScope)
    {
        return BuildSaveNameBorder(nameScope, "border1", Brushes.Black);
    }

    /// <summary>
    /// Light variant: the border is registered as "border2" and the name text is white.
    /// </summary>
    private Control BuildSaveNameBorderLight(TemplatedControl owner, INameScope nameScope)
    {
        return BuildSaveNameBorder(nameScope, "border2", Brushes.White);
    }

    /// <summary>
    /// The border is registered in the given name scope under the given name so lookups by name
    /// inside the template can find it, so each call needs a name not already in that scope.
    /// </summary>
    private static Border BuildSaveNameBorder(INameScope nameScope, string name, IBrush foreground)
    {
        var border = new Border { Name = name };
        nameScope.Register(name, border);
        // The border brush follows a theme resource and updates when the theme changes, while the
        // background follows the templated parent's Background.
        border.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("SolidBackgroundFillColorQuarternaryBrush"));
        // These paths have no explicit source, so they resolve against the data context.
        border.Bind(Border.BorderThicknessProperty, new Binding("BorderThickness"));
        border.Bind(Border.CornerRadiusProperty, new Binding("saveBtnRadius"));
        border[!Border.BackgroundProperty] = new TemplateBinding(TemplatedControl.BackgroundProperty);
        // Values set at Template priority override styles but yield to local values set on the
        // element.
        border.SetValue(Border.PaddingProperty, new Thickness(0, 0, 0, 0), BindingPriority.Template);

        var panel = new StackPanel();
        border.Child = panel;
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
        panel.SetValue(Layoutable.MarginProperty, new Thickness(4, 0, 4, 0), BindingPriority.Template);

        var text = new TextBlock();
        panel.Children.Add(text);
        text.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch, BindingPriority.Template);
        text.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
        text.SetValue(Layoutable.MarginProperty, new Thickness(4, 3, 4, 3), BindingPriority.Template);
        text.SetValue(TextBlock.FontWeightProperty, FontWeight.Bold, BindingPriority.Template);
        text.SetValue(TextBlock.PaddingProperty, new Thickness(0, 0, 0, 0), BindingPriority.Template);
        // The badge text is the data context's strSaveName.
        text.Bind(TextBlock.TextProperty, new Binding("strSaveName"));
        text.SetValue(TextBlock.FontSizeProperty, 12d, BindingPriority.Template);
        text.SetValue(TextBlock.ForegroundProperty, foreground, BindingPriority.Template);

        return border;
    }

    private ToggleMenuFlyoutItem BuildToggleMenuItem()
    {
        var item = new ToggleMenuFlyoutItem();
        // TwoWay lets toggling the item write the new check state back to the bound item.
        item.Bind(ToggleMenuFlyoutItem.IsCheckedProperty, new Binding("IsChecked") { Mode = BindingMode.TwoWay });
        item.Bind(MenuFlyoutItem.TextProperty, new Binding("Text"));
        item.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));
        item.Bind(MenuFlyoutItem.StaysOpenOnClickProperty, new Binding("StarysOpenOnClick"));
        return item;
    }

    private MenuFlyoutItem BuildCommandMenuItem()
    {
        var item = new MenuFlyoutItem();
        item.Bind(MenuFlyoutItem.TextProperty, new Binding("Text"));
        item.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));
        item.Bind(InputElement.IsEnabledProperty, new Binding("IsEnabled"));
        // Converters are looked up in this view's resources when the item is built, turning the
        // bound Gesture and Icon into a hot key and an icon source.
        item.Bind(MenuFlyoutItem.HotKeyProperty, new Binding("Gesture")
        {
            Converter = (IValueConverter)this.FindResource("GestureConvert")
        });
        item.Bind(MenuFlyoutItem.IconSourceProperty, new Binding("Icon")
        {
            Converter = (IValueConverter)this.FindResource("ImageSourceConverter")
        });
        item.Bind(MenuFlyoutItem.CommandProperty, new Binding("Command"));
        return item;
    }

    private MenuFlyoutSeparator BuildMenuSeparator()
    {
        return new MenuFlyoutSeparator();
    }
}

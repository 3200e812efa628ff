/*
 * Builds FluentAvalonia menu flyout controls whose properties are bound by path name to whatever
 * data context each control later receives, such as Label, Command, Icon or IsChecked. Sub-items
 * read their children from a Children collection, so nested menus use the same item shape at every
 * level. Icon and gesture values pass through converters looked up in the application resources by
 * key.
 */
#pragma warning disable xaml.staticResourceNotFound

using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using FluentAvalonia.UI.Controls;
using Application = Avalonia.Application;

namespace elvezo;

public partial class App : Application
{
    private static Control BuildMenuSeparator()
    {
        return new MenuFlyoutSeparator();
    }

    private Control BuildMenuSubItem()
    {
        var item = new MenuFlyoutSubItem();
        // Children supplies the nested entries, so a sub-item's contents come from its data item
        // rather than being added here.
        item.Bind(MenuFlyoutSubItem.ItemsSourceProperty, new Binding("Children"));
        item.Bind(MenuFlyoutSubItem.TextProperty, new Binding("Label"));
        item.Bind(MenuFlyoutSubItem.IconSourceProperty, new Binding("Icon")
        {
            Converter = FindConverter("ImageSourceConverter")
        });
        return item;
    }

    private static Control BuildToggleMenuItem()
    {
        var item = new ToggleMenuFlyoutItem();
        // TwoWay writes the toggled state back to the data item's IsChecked instead of only
        // displaying it.
        item.Bind(ToggleMenuFlyoutItem.IsCheckedProperty, new Binding("IsChecked") { Mode = BindingMode.TwoWay });
        item.Bind(MenuFlyoutItem.TextProperty, new Binding("Label"));
        item.Bind(InputElement.IsEnabledProperty, new Binding("IsEnabled"));
        item.Bind(MenuFlyoutItem.CommandProperty, new Binding("Command"));
        // Template priority is lower than a local value, so a CommandParameter set directly on the
        // item wins over this binding.
        item.Bind(MenuFlyoutItem.CommandParameterProperty, new Binding("CommandParameter")
        {
            Priority = BindingPriority.Template
        });
        return item;
    }

    private static Control BuildRadioMenuItem()
    {
        var item = new RadioMenuFlyoutItem();
        item.Bind(RadioMenuFlyoutItem.IsCheckedProperty, new Binding("IsChecked") { Mode = BindingMode.TwoWay });
        item.Bind(MenuFlyoutItem.TextProperty, new Binding("Label"));
        // Radio items bound to the same Group value act as one exclusive choice.
        item.Bind(RadioMenuFlyoutItem.GroupNameProperty, new Binding("Group"));
        item.Bind(InputElement.IsEnabledProperty, new Binding("IsEnabled"));
        item.Bind(MenuFlyoutItem.CommandProperty, new Binding("Command"));
        item.Bind(MenuFlyoutItem.CommandParameterProperty, new Binding("CommandParameter")
        {
            Priority = BindingPriority.Template
        });
        return item;
    }

    private Control BuildMenuItem()
    {
        var item = new MenuFlyoutItem();
        item.Bind(MenuFlyoutItem.TextProperty, new Binding("Label"));
        item.Bind(MenuFlyoutItem.IconSourceProperty, new Binding("Icon")
        {
            Converter = FindConverter("ImageSourceConverter")
        });
        item.Bind(MenuFlyoutItem.InputGestureProperty, new Binding("Gesture")
        {
            Converter = FindConverter("GestureConvert")
        });
        item.Bind(MenuFlyoutItem.CommandProperty, new Binding("Command"));
        item.Bind(MenuFlyoutItem.CommandParameterProperty, new Binding("CommandParameter")
        {
            Priority = BindingPriority.Template
        });
        return item;
    }

    private static Control BuildUnclippedWrapPanel()
    {
        var panel = new WrapPanel();
        // Setting this at Template priority lets a local value still override it.
        panel.SetValue(Visual.ClipToBoundsProperty, false, BindingPriority.Template);
        return panel;
    }

    private IValueConverter? FindConverter(string key)
    {
        // Yields null when the key isn't found or the resource isn't an IValueConverter, leaving
        // the binding without a converter.
        return this.TryFindResource(key, out var value) ? value as IValueConverter : null;
    }
}

/*
 * Static factories that build FluentAvalonia menu flyout controls (separator, submenu, toggle,
 * radio, plain item) and a wrap panel for laying them out. Each item binds its properties by path
 * to whatever data context it receives, such as Label, Command and IsChecked. Icon and gesture
 * values go through converters fetched from application resources each time an item is created.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using FluentAvalonia.UI.Controls;

namespace elvezo;

public partial class App
{
    private static class MenuItemTemplates
    {
        public static Control CreateSeparator()
        {
            return new MenuFlyoutSeparator();
        }

        public static Control CreateSubItem()
        {
            var item = new MenuFlyoutSubItem();
            // Binding ItemsSource to Children lets nested entries come from the data, so submenus
            // can nest to any depth.
            item.Bind(MenuFlyoutSubItem.ItemsSourceProperty, new Binding("Children"));
            item.Bind(MenuFlyoutSubItem.TextProperty, new Binding("Label"));
            // If FindConverter returns null, the binding has no converter and the raw Icon value
            // is passed through.
            item.Bind(MenuFlyoutSubItem.IconSourceProperty,
                new Binding("Icon") { Converter = FindConverter("ImageSourceConverter") });
            return item;
        }

        public static Control CreateToggleItem()
        {
            var item = new ToggleMenuFlyoutItem();
            // TwoWay makes a user toggle write the new state back to the source's IsChecked, not
            // only display it.
            item.Bind(ToggleMenuFlyoutItem.IsCheckedProperty, new Binding("IsChecked") { Mode = BindingMode.TwoWay });
            item.Bind(MenuFlyoutItem.TextProperty, new Binding("Label"));
            item.Bind(InputElement.IsEnabledProperty, new Binding("IsEnabled"));
            item.Bind(MenuFlyoutItem.CommandProperty, new Binding("Command"));
            item.Bind(MenuFlyoutItem.CommandParameterProperty, new Binding("CommandParameter"));
            return item;
        }

        public static Control CreateRadioItem()
        {
            var item = new RadioMenuFlyoutItem();
            item.Bind(RadioMenuFlyoutItem.IsCheckedProperty, new Binding("IsChecked") { Mode = BindingMode.TwoWay });
            item.Bind(MenuFlyoutItem.TextProperty, new Binding("Label"));
            // Radio items that share a Group value act as one mutually exclusive set.
            item.Bind(RadioMenuFlyoutItem.GroupNameProperty, new Binding("Group"));
            item.Bind(InputElement.IsEnabledProperty, new Binding("IsEnabled"));
            item.Bind(MenuFlyoutItem.CommandProperty, new Binding("Command"));
            item.Bind(MenuFlyoutItem.CommandParameterProperty, new Binding("CommandParameter"));
            return item;
        }

        public static Control CreateItem()
        {
            var item = new MenuFlyoutItem();
            item.Bind(MenuFlyoutItem.TextProperty, new Binding("Label"));
            item.Bind(MenuFlyoutItem.IconSourceProperty,
                new Binding("Icon") { Converter = FindConverter("ImageSourceConverter") });
            item.Bind(MenuFlyoutItem.InputGestureProperty,
                new Binding("Gesture") { Converter = FindConverter("GestureConvert") });
            item.Bind(MenuFlyoutItem.CommandProperty, new Binding("Command"));
            item.Bind(MenuFlyoutItem.CommandParameterProperty, new Binding("CommandParameter"));
            return item;
        }

        public static Control CreateItemsPanel()
        {
            var panel = new WrapPanel();
            // Template priority lets a local value or style still override ClipToBounds, while by
            // default children may draw past the panel's bounds.
            panel.SetValue(Visual.ClipToBoundsProperty, false, BindingPriority.Template);
            return panel;
        }

        private static IValueConverter? FindConverter(string key)
        {
            // Yields null when no application is running, the key is not found, or the resource is
            // not an IValueConverter.
            return Application.Current?.FindResource(key) as IValueConverter;
        }
    }
}

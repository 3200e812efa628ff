/*
 * Builds the menu flyout items and the panel that a menu takes from each bound entry's data
 * context, one static factory per element kind. Each factory creates the element, binds its
 * properties to same-named source properties between BeginInit and EndInit, and returns the
 * finished element. The toggle and radio items write their checked state back to the source.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using FluentAvalonia.UI.Controls;

namespace elvezo
{
    public partial class App : Application
    {
        private partial class XamlClosure_1
        {
            /// <summary>
            /// Makes a checkable item whose IsChecked binding is two-way, so a click the user makes
            /// updates the source property.
            /// </summary>
            public static object Build_41(IServiceProvider param)
            {
                var item = new ToggleMenuFlyoutItem();
                ((ISupportInitialize)item).BeginInit();
                item.Bind(ToggleMenuFlyoutItem.IsCheckedProperty, new Binding("IsChecked") { Mode = BindingMode.TwoWay });
                item.Bind(MenuFlyoutItem.TextProperty, new Binding("Header"));
                item.Bind(InputElement.IsEnabledProperty, new Binding("IsEnabled"));
                item.Bind(MenuFlyoutItem.CommandProperty, new Binding("Command"));
                // Template priority ranks below local values, so a CommandParameter set directly
                // on the item wins over this binding.
                item.Bind(MenuFlyoutItem.CommandParameterProperty, new Binding("CommandParameter") { Priority = BindingPriority.Template });
                ((ISupportInitialize)item).EndInit();
                return item;
            }

            public static object Build_42(IServiceProvider param)
            {
                var item = new RadioMenuFlyoutItem();
                ((ISupportInitialize)item).BeginInit();
                item.Bind(RadioMenuFlyoutItem.IsCheckedProperty, new Binding("IsChecked") { Mode = BindingMode.TwoWay });
                item.Bind(MenuFlyoutItem.TextProperty, new Binding("Header"));
                // Radio items whose bound GroupName is equal act as one exclusive set, and
                // checking one unchecks the others.
                item.Bind(RadioMenuFlyoutItem.GroupNameProperty, new Binding("GroupName"));
                item.Bind(InputElement.IsEnabledProperty, new Binding("IsEnabled"));
                item.Bind(MenuFlyoutItem.CommandProperty, new Binding("Command"));
                item.Bind(MenuFlyoutItem.CommandParameterProperty, new Binding("CommandParameter") { Priority = BindingPriority.Template });
                ((ISupportInitialize)item).EndInit();
                return item;
            }

            public static object Build_43(IServiceProvider param)
            {
                var item = new MenuFlyoutItem();
                ((ISupportInitialize)item).BeginInit();
                item.Bind(MenuFlyoutItem.TextProperty, new Binding("Header"));
                // The converter is looked up by key in application resources when the item is
                // built. If there is no current application, or the resource is missing or is not
                // an IValueConverter, the binding gets no converter.
                item.Bind(MenuFlyoutItem.IconSourceProperty, new Binding("Icon")
                {
                    Converter = Application.Current?.FindResource("ImageSourceConverter") as IValueConverter
                });
                item.Bind(MenuFlyoutItem.InputGestureProperty, new Binding("InputGesture")
                {
                    Converter = Application.Current?.FindResource("GestureConvert") as IValueConverter
                });
                item.Bind(MenuFlyoutItem.CommandProperty, new Binding("Command"));
                item.Bind(MenuFlyoutItem.CommandParameterProperty, new Binding("CommandParameter") { Priority = BindingPriority.Template });
                ((ISupportInitialize)item).EndInit();
                return item;
            }

            /// <summary>
            /// Returns a wrap panel for laying out items.
            /// </summary>
            public static object Build_44(IServiceProvider param)
            {
                var panel = new WrapPanel();
                ((ISupportInitialize)panel).BeginInit();
                // Turns clipping off so children can draw past the panel's bounds. Because it is
                // set at Template priority, a local value overrides it.
                panel.SetValue(Visual.ClipToBoundsProperty, false, BindingPriority.Template);
                ((ISupportInitialize)panel).EndInit();
                return panel;
            }
        }
    }
}

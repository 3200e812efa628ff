/*
 * Sets up the application: Initialize loads the XAML, adds the Fluent theme and, only when
 * InitializeDatabase succeeds, subscribes to system light/dark changes so the matching Fluent
 * theme file is reloaded. OnFrameworkInitializationCompleted shows an empty AppWindow first and
 * fills in its data context and content after the session is built asynchronously. The static
 * builders create menu flyout items whose properties are bound by name to an item model in their
 * data context, with converters looked up in application resources.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using elvezo.Helper;
using elvezo;
using FluentAvalonia.UI.Controls;
using FluentAvalonia.UI.Media;
using FluentAvalonia.UI.Windowing;

namespace elvezo
{
    public partial class App : Application
    {
        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
            Styles.Add(new FluentTheme());
            if (!InitializeDatabase())
                return;
            Current.ActualThemeVariantChanged += (s, ev) =>
            {
                // Posting defers the reload to the UI thread at background priority instead of
                // running it inside the change notification itself.
                Dispatcher.UIThread.Post(() =>
                {
                    var sm = SettingsHelper.StaticSettingsModel;
                    var variant = Application.Current.ActualThemeVariant;

                    // Only a current theme that is one of the two configured Fluent themes follows
                    // the system variant; any other theme is left untouched.
                    if (Runtime.CurrentTheme == sm.LightTheme || Runtime.CurrentTheme == sm.DarkTheme)
                    {
                        string fluentName = variant == ThemeVariant.Dark
                            ? sm.DarkTheme : sm.LightTheme;

                        // A style counts as applied when its Source contains the theme's file name
                        // without extension; a null Source yields null, which compares unequal to
                        // true and so does not match.
                        var alreadyApplied = System.Linq.Enumerable
                            .OfType<dynamic>(Application.Current.Styles)
                            .Any(x => x.Source?.ToString()?.Contains(Path.GetFileNameWithoutExtension(fluentName)) == true);

                        // Skipping here avoids loading the same theme file a second time.
                        if (alreadyApplied) return;

                        // For example, a dark theme named Ocean resolves to
                        // SettingsPath/Fluent/Ocean.axaml.
                        string fluentPath = Path.Combine(sm.SettingsPath, "Fluent", fluentName + ".axaml");
                        FluentThemeHelper.LoadTheme(fluentPath);
                    }
                }, DispatcherPriority.Background);
            };
        }
        /// <summary>
        /// async void: the window is assigned before the await, so the lifetime starts with it, and
        /// its content is filled in once the session is built. An exception here is not returned
        /// to any caller.
        /// </summary>
        public override async void OnFrameworkInitializationCompleted()
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                    var window =  new AppWindow();
                    desktop.MainWindow = window;
                    var session = await GuiDependencySetup.BuildSessionAsync();

                    window.DataContext = session.MainVm;
                    window.InitializeContent(session.AppVm);
            }

            base.OnFrameworkInitializationCompleted();
        }

        internal static ToggleMenuFlyoutItem BuildToggleMenuItem()
        {
            var item = new ToggleMenuFlyoutItem();
            // TwoWay lets a click write the new checked state back to the item model.
            item.Bind(ToggleMenuFlyoutItem.IsCheckedProperty, new Binding("IsChecked") { Mode = BindingMode.TwoWay });
            item.Bind(MenuFlyoutItem.TextProperty, new Binding("Text"));
            item.Bind(InputElement.IsEnabledProperty, new Binding("IsEnabled"));
            item.Bind(MenuFlyoutItem.CommandProperty, new Binding("Command"));
            // Template priority ranks below a local value, so a parameter set directly on the item
            // overrides the bound one.
            item.Bind(MenuFlyoutItem.CommandParameterProperty, new Binding("CommandParameter") { Priority = BindingPriority.Template });
            return item;
        }

        internal static RadioMenuFlyoutItem BuildRadioMenuItem()
        {
            var item = new RadioMenuFlyoutItem();
            item.Bind(RadioMenuFlyoutItem.IsCheckedProperty, new Binding("IsChecked") { Mode = BindingMode.TwoWay });
            item.Bind(MenuFlyoutItem.TextProperty, new Binding("Text"));
            // Radio items sharing a GroupName are checked exclusively within that group.
            item.Bind(RadioMenuFlyoutItem.GroupNameProperty, new Binding("GroupName"));
            item.Bind(InputElement.IsEnabledProperty, new Binding("IsEnabled"));
            item.Bind(MenuFlyoutItem.CommandProperty, new Binding("Command"));
            item.Bind(MenuFlyoutItem.CommandParameterProperty, new Binding("CommandParameter") { Priority = BindingPriority.Template });
            return item;
        }

        internal static MenuFlyoutItem BuildMenuItem()
        {
            var item = new MenuFlyoutItem();
            item.Bind(MenuFlyoutItem.TextProperty, new Binding("Text"));
            // The icon and gesture values pass through converters found by resource key;
            // FindConverter yields null when the key is absent.
            item.Bind(MenuFlyoutItem.IconSourceProperty, new Binding("Icon") { Converter = FindConverter("ImageSourceConverter") });
            item.Bind(MenuFlyoutItem.InputGestureProperty, new Binding("InputGesture") { Converter = FindConverter("GestureConvert") });
            item.Bind(MenuFlyoutItem.CommandProperty, new Binding("Command"));
            item.Bind(MenuFlyoutItem.CommandParameterProperty, new Binding("CommandParameter") { Priority = BindingPriority.Template });
            return item;
        }

        internal static Panel BuildWrapItemsPanel()
        {
            var panel = new WrapPanel();
            // Turning clipping off lets children draw past the panel's bounds; Template priority
            // lets a local value override it.
            panel.SetValue(Visual.ClipToBoundsProperty, false, BindingPriority.Template);
            return panel;
        }

        private static IValueConverter FindConverter(string key)
        {
            // Returns null when there is no current application or the resource is not an
            // IValueConverter.
            return Current?.FindResource(key) as IValueConverter;
        }
    }
}

// Stand-in for FluentAvalonia 2.x's theme (FluentAvalonia.Styling.FluentAvaloniaTheme): Avalonia's Fluent theme plus
// the FluentAvalonia resource keys the app's views name, for the light and dark variants.
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using FluentAvalonia.Core.Resources;

namespace FluentAvalonia.Styling
{
    public class FluentAvaloniaTheme : Styles
    {
        public FluentAvaloniaTheme()
        {
            Add(new FluentTheme());
            Resources.ThemeDictionaries[ThemeVariant.Light] = FAResourceKeys.Create(dark: false);
            Resources.ThemeDictionaries[ThemeVariant.Dark] = FAResourceKeys.Create(dark: true);
        }
    }
}

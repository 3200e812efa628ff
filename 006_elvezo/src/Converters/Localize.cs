using System;
using Avalonia.Markup.Xaml;
using elvezo.Services;

namespace elvezo.Converters;

/// <summary>XAML markup extension {conv:Localize Key=...}: the translated string of the key.</summary>
public class Localize : MarkupExtension
{
    public string Key { get; set; }

    public override object ProvideValue(IServiceProvider serviceProvider) =>
        LocalizationService.Instance.GetString(Key);
}

/*
 * Turns a tree of menu models into Avalonia native menu items for a binding. Convert hands the
 * top-level models to GetNativeItems. That method builds one NativeMenuItem or separator per
 * model, recurses into children by filling a fresh NativeMenu, and writes each built item back
 * onto its model. Icons are SVG assets rasterised into bitmaps by GetImageFromUrl. A few items are
 * also registered in a list on the main window view model.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Converters;
using Avalonia.Input;
using elvezo.Helper;
using elvezo.Model.Menu;
using elvezo.Services;
using elvezo.ViewModels;
using elvezo.Views;
using Size = Avalonia.Size;
using Avalonia.Platform;
using Avalonia.Media.Imaging;
using Svg.Skia;
using SkiaSharp;
using Avalonia.Styling;
using Avalonia.Media;

namespace elvezo.MenuBinding;

public class NativeMenuConverter : IValueConverter
{
    /// <summary>
    /// Shared instance; the converter holds no fields of its own, so one object can serve every
    /// binding.
    /// </summary>
    public static NativeMenuConverter Instance = new NativeMenuConverter();




    /// <summary>
    /// With no menu, items are collected into the returned list. With a menu, they are added
    /// straight into it and the returned list stays empty, which is how the recursive call for
    /// submenus works.
    /// </summary>
    private IList<NativeMenuItemBase> GetNativeItems(IEnumerable<MenuItemModel> items, NativeMenu? menu = null)
    {
        var result1 = new List<NativeMenuItemBase>();
        foreach (var item in items)
        {
            if (item == null)
                continue;

            if (item is MenuItemSeparatorModel)
            {
                if (menu != null) 
                {
                    menu.Add(new NativeMenuItemSeparator());
                }
                else 
                {
                    result1.Add(new NativeMenuItemSeparator());
                }
            }
            else
            {
                var gesture = item.Gesture;
                
                // Strip the accelerator marker (e.g., "_File")
                string displayLabel = item.Label;
                
                // Only one leading underscore is removed, so "_File" becomes "File"; underscores
                // further in stay.
                if (displayLabel.StartsWith("_"))
                {
                    displayLabel = displayLabel.Substring(1);
                }

                NativeMenuItem? menuItem = null;
                if(menuItem == null)
                {
                    menuItem = new NativeMenuItem
                       {
                           Header = displayLabel,
                           Command = item.Command,
                           IsChecked = item.IsChecked,
                           IsEnabled = item.IsEnabled
                       };

                    // Set toggle type based on IsSelectable
                    if (item.IsSelectable)
                    {
                        menuItem.ToggleType = NativeMenuItemToggleType.CheckBox;
                    }

                    // A gesture that is null, empty or "?" leaves the item without a shortcut; any
                    // other text goes to KeyGesture.Parse, for example "Ctrl+O".
                    if (gesture != null && gesture.Length > 0 && gesture != "?")
                    {
                        menuItem.Gesture = KeyGesture.Parse(gesture);
                    }
                    // An item also joins the view model's waveform-option list when its gesture is
                    // "delete" in any letter case, or when its label after stripping is exactly
                    // "Trim to Selection".
                    if (gesture != null && gesture.ToLower() == "delete")
                    {
                        MainWindowViewModel.Instance.NativeMenuItemsForWaveformOption.Add(menuItem);
                    }
                    else if(displayLabel == "Trim to Selection")
                    {
                         MainWindowViewModel.Instance.NativeMenuItemsForWaveformOption.Add(menuItem);                      
                    }

                    // Load the menu icon
                    menuItem.Icon = GetImageFromUrl(item.Icon);               

                    // Ensure header is never null
                    if (menuItem.Header == null)
                    {
                        menuItem.Header = "";
                    }

                    // Handle submenu
                    if (item.Children != null && item.Children.Any())
                    {
                        var subMenu = new NativeMenu();
                        // The recursive call adds the children into subMenu itself, so its
                        // returned list is not needed.
                        GetNativeItems(item.Children, subMenu);
                        menuItem.Menu = subMenu;
                    }

                    // Links the model to the native item built for it.
                    item.NativeMenuItem = menuItem;

                }

                // Add to the appropriate collection
                if (menu != null)
                {
                    // An item that the menu refuses is left out, and the remaining items are still
                    // added.
                    try
                    {
                        menu.Add(menuItem);
                    }
                    catch (Exception)
                    {
                        // Items that cannot be added are skipped
                    }
                }
                else
                {
                    result1.Add(menuItem);
                }
            }
        }

        return result1;
    }



    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value is IEnumerable<MenuItemModel> items)
            return GetNativeItems(items);
        // Any other value makes the conversion fail rather than produce an empty menu.
        throw new NotSupportedException();
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotSupportedException();
    }


    private Bitmap? GetImageFromUrl(string icon)
    {
        try
        {
            if (icon == null || icon.Length == 0)
                return null;
            using var assets = Avalonia.Platform.AssetLoader.Open(new Uri("avares://elvezo" + icon));
            // Not disposed: Skia gives every blank SVG one shared empty picture, whose wrapper the window's
            // SVG images hold too; disposing it here left them drawing a freed picture (SIGSEGV).
            var svg = new SKSvg();
            {
                assets.Position = 0;
                if (svg.Load(assets) != null)
                {
                    using (var stream = new System.IO.MemoryStream())
                    {
                        svg.Save(stream, SKColor.Empty, SKEncodedImageFormat.Png, 100, 1f, 1f);
                        stream.Position = 0;
                        return new Bitmap(stream);
                    }
                }
            }
        }
        catch (Exception) { }
        return null;
    }
}

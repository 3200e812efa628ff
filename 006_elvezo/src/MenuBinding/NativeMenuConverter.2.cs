/*
 * Turns a collection of MenuItemModel into Avalonia native menu items for one-way bindings,
 * recursing into child items to build submenus. The top-level call returns a flat list. Nested
 * calls add their items straight into the submenu they are given. Each native item built is stored
 * back on its model. Items with a "delete" gesture or the header "Trim to Selection" are also
 * registered in MainWindowViewModel's NativeMenuItemsForWaveformOption list. Icons are SVG assets
 * rendered to PNG bitmaps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform;
using elvezo.Model.Menu;
using Avalonia.Media.Imaging;
using Svg.Skia;

namespace elvezo.MenuBinding;

public class NativeMenuConverter : Avalonia.Data.Converters.IValueConverter
{
    /// <summary>
    /// One shared instance is enough because the converter keeps no per-call state.
    /// </summary>
    public static NativeMenuConverter Instance = new NativeMenuConverter();
    /// <summary>
    /// With menu null, items go into the returned list; with a menu given, they are added to it and
    /// the returned list stays empty. Null entries are skipped.
    /// </summary>
    private IList<NativeMenuItemBase> GetNativeItems(IEnumerable<MenuItemModel> items, NativeMenu menu = null)
    {
        var list = new List<NativeMenuItemBase>();

        foreach (var item in items)
        {
            if (item == null)
                continue;

            if (item is MenuItemSeparatorModel)
            {
			    // Ensure we're only adding separators when appropriate
                if (menu != null)
                {
                    menu.Add(new NativeMenuItemSeparator());
                }
                else
                    list.Add(new NativeMenuItemSeparator());
            }
            else
            {
                string gestureText = item.Gesture;
                string s = item.Label;
                // Only one leading underscore is removed: "_File" becomes "File" and "__X" becomes
                // "_X".
                if (s.StartsWith("_"))
                {
                    s = s.Substring(1);
                }
                NativeMenuItem? titledMenuItem = null;
                if (titledMenuItem == null)
                {
                    titledMenuItem = new NativeMenuItem
                    {
                        Header = s,
                        Command = item.Command,
                        IsChecked = item.IsChecked,
                        IsEnabled = item.IsEnabled
                    };
                    // Selectable items become checkbox toggles, so IsChecked shows as a check
                    // mark.
                    if (item.IsSelectable)
                    {
                        titledMenuItem.ToggleType = NativeMenuItemToggleType.CheckBox;
                    }
                    // Empty and "?" gestures are skipped. Any other text goes to KeyGesture.Parse,
                    // and an exception from it is not caught here, so it leaves Convert.
                    if (gestureText != null && gestureText.Length > 0 && gestureText != "?")
                    {
                        titledMenuItem.Gesture = KeyGesture.Parse(gestureText);
                    }
                    // The comparison ignores case, so "Delete" and "DELETE" both match.
                    if (gestureText != null && gestureText.ToLower() == "delete")
                    {
                        elvezo.ViewModels.MainWindowViewModel.Instance.NativeMenuItemsForWaveformOption.Add(titledMenuItem);
                    }
                    else if (s == "Trim to Selection") {
                        elvezo.ViewModels.MainWindowViewModel.Instance.NativeMenuItemsForWaveformOption.Add(titledMenuItem);
                    }
                    // Null when the model has no icon or the asset cannot be loaded or rendered.
                    titledMenuItem.Icon = GetImageFromUrl(item.Icon);
                    if(titledMenuItem.Header == null)
                        titledMenuItem.Header = "";
                    // The recursive call runs in menu mode, filling menuChild directly, so its
                    // returned list is ignored.
                    if (item.Children != null && item.Children.Any())
                    {
                       var menuChild = new NativeMenu();
                       GetNativeItems(item.Children, menuChild);
                       titledMenuItem.Menu = menuChild;
                    }
                    // Later code can reach the live native item through the model.
                    item.NativeMenuItem = titledMenuItem;
                } 
                if(menu != null)
                {
                    try {
                        // If adding to the menu throws, the item is left out and the loop moves
                        // on.
                        menu.Add(titledMenuItem);
                    } catch (Exception ex) {
                        continue;
                    }
                } else
                    list.Add(titledMenuItem);

            }
        }

        return list;
    }

    /// <summary>
    /// Only IEnumerable&lt;MenuItemModel&gt; is accepted; any other value, including null, throws
    /// NotSupportedException.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value is IEnumerable<MenuItemModel> items)
        {
            return GetNativeItems(items);
        }

        throw new NotSupportedException();
    }

    /// <summary>
    /// Conversion is one-way.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotSupportedException();
    }
    private Avalonia.Media.Imaging.Bitmap? GetImageFromUrl(string icon)
    {
        try
        {
            if (icon == null || icon.Length == 0)
                return null;
            var fullPath = "avares://elvezo" + icon;
            using var stream = AssetLoader.Open(new Uri(fullPath));
            using var svg = new SKSvg();
            stream.Position = 0;
            var fromSvg = svg.Load(stream);
            if (fromSvg != null){
                using var ms = new System.IO.MemoryStream();
                // Save the SVG as PNG with transparent background
                svg.Save(ms, SkiaSharp.SKColor.Empty, SkiaSharp.SKEncodedImageFormat.Png, 100, 1f, 1f);
                // The stream is rewound so the Bitmap reads the PNG from its first byte.
                ms.Position = 0;
                // Create and return the Avalonia Bitmap
                return new Avalonia.Media.Imaging.Bitmap(ms);
            }
           
        }
        catch (Exception ex) {}
        return null;
    }
}

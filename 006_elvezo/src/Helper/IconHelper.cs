using System;
using System.IO;
using Avalonia.Media.Imaging;
using MonoMac.AppKit;
using MonoMac.Foundation;

namespace elvezo.Helper;

/// <summary>
/// Cross-platform helper for managing application icons in Desktop environments
/// </summary>
public static class IconHelper
{
    /// <summary>
    /// Apply runtime icon on macOS for normal deployment
    /// </summary>
    public static void ApplyMacIcon()
    {
        // This method does nothing on other platforms.
        if (!OperatingSystem.IsMacOS())
            return;

        // The icon is set at runtime only before macOS 15; on 15 and later the bundle icon is left
        // as is.
        try
        {
            // Check OS version specifically for .icns files
            if (!OperatingSystem.IsMacOSVersionAtLeast(15, 0, 0))
            {
                // Get the bundle's resource directory path
                string? resourcePath = NSBundle.MainBundle?.ResourcePath;
                if (string.IsNullOrEmpty(resourcePath))
                    return;
                
                // Construct the full path to the elvezo-old.icns file
                string iconPath = Path.Combine(resourcePath, "elvezo-old.icns");
                
                // A missing icon file is logged and the default icon stays.
                if (!File.Exists(iconPath))
                {
                    Utils.DeepLogWrite($"ApplyMacIcon: Icon file not found at {iconPath}");
                    return;
                }

                // Create the NSImage from the file
                var icon = new NSImage(iconPath);
                
                // Set it as the dock icon - this will work when not ad-hoc signed
                if (icon != null && NSApplication.SharedApplication != null)
                {
                    NSApplication.SharedApplication.ApplicationIconImage = icon;
                }
            }

        }
        catch (Exception ex)
        {
            // Any failure is only logged, and startup goes on with the default icon.
            Utils.DeepLogWrite($"ApplyMacIcon error: {ex.Message}");
        }
    }
}

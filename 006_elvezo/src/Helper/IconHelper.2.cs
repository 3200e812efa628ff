/*
 * Sets the application icon from the bundle's "elvezo-old.icns" resource, but only on macOS
 * earlier than version 15; on other systems and on macOS 15 or later it does nothing. Any
 * exception is logged instead of rethrown, so a failure leaves the default icon in place.
 */
using System;
using System.IO;
using Avalonia.Platform;
using MonoMac.Foundation;
using MonoMac.AppKit;

namespace elvezo.Helper;

public static class IconHelper
{
    public static void ApplyMacIcon()
    {
        if (!OperatingSystem.IsMacOS())
            return;

        try
        {
            if (!OperatingSystem.IsMacOSVersionAtLeast(15))
            {
                // For macOS < 15, use the ICNS file
                var resPath = NSBundle.MainBundle?.ResourcePath;
                // Without a bundle resource path there is nowhere to look for the icon, so the
                // method returns without logging.
                if (string.IsNullOrEmpty(resPath))
                    return;

                var iconPath = Path.Combine(resPath, "elvezo-old.icns");
                if (!File.Exists(iconPath))
                {
                    Utils.DeepLogWrite($"ApplyMacIcon: Icon file not found at {iconPath}");
                    return;
                }

                // The icon is replaced only when both the image and the shared application object
                // are non-null.
                var nsImage = new NSImage(iconPath);
                if (nsImage != null && NSApplication.SharedApplication != null)
                {
                    NSApplication.SharedApplication.ApplicationIconImage = nsImage;
                }
            }
        }
        catch (Exception ex)
        {
            Utils.DeepLogWrite($"ApplyMacIcon error: {ex.Message}");
        }
    }
}

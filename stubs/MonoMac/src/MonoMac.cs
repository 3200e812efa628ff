// Stand-in for MonoMac (the AppKit and Foundation bindings of the macOS host): Init and the application-icon calls
// return without touching a host.
namespace MonoMac.AppKit
{
    public class NSApplication
    {
        public static NSApplication SharedApplication { get; private set; }

        /// <summary>Sets up the shared application object.</summary>
        public static void Init()
        {
            SharedApplication ??= new NSApplication();
        }

        /// <summary>The Dock icon; kept, not shown.</summary>
        public NSImage ApplicationIconImage { get; set; }
    }

    public class NSImage
    {
        public NSImage(string fileName)
        {
        }
    }
}

namespace MonoMac.Foundation
{
    public class NSBundle
    {
        /// <summary>No app bundle exists outside a macOS host.</summary>
        public static NSBundle MainBundle => null;

        public string ResourcePath { get; }
    }

    /// <summary>Named by the app (a using alias); no member is called.</summary>
    public class NSFileManager
    {
    }
}

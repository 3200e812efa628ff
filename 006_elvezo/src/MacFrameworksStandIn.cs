using System;
using System.Runtime.CompilerServices;
using MacOS.Frameworks;

namespace elvezo
{
    /// <summary>
    /// The stand-in for the macOS frameworks on other systems: the app imports CoreMIDI,
    /// CoreFoundation, CoreAudio and AppKit by their macOS paths, which are mapped to the
    /// stand-in library before any of them is called.
    /// </summary>
    internal static class MacFrameworksStandIn
    {
        [ModuleInitializer]
        internal static void Register()
        {
            if (!OperatingSystem.IsMacOS())
                MacFrameworks.Register(typeof(MacFrameworksStandIn).Assembly);
        }
    }
}

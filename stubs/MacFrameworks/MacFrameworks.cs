// Stand-in for the macOS system frameworks (CoreMIDI, CoreFoundation, CoreAudio, AppKit) on other
// systems: points the framework paths an assembly imports at the native stand-in libMacFrameworks.so.
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace MacOS.Frameworks
{
    public static class MacFrameworks
    {
        private const string FrameworksDirectory = "/System/Library/Frameworks/";
        private const string StandInLibrary = "MacFrameworks";

        /// <summary>
        /// Resolves every /System/Library/Frameworks/X.framework/X that the assembly imports to the
        /// stand-in library beside this one; any other name keeps the default probing.
        /// </summary>
        public static void Register(Assembly assembly)
        {
            NativeLibrary.SetDllImportResolver(assembly, Resolve);
        }

        private static IntPtr Resolve(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
        {
            if (!IsFramework(libraryName))
                return IntPtr.Zero;
            return NativeLibrary.Load(StandInLibrary, typeof(MacFrameworks).Assembly, DllImportSearchPath.AssemblyDirectory);
        }

        private static bool IsFramework(string libraryName)
        {
            if (!libraryName.StartsWith(FrameworksDirectory, StringComparison.Ordinal))
                return false;
            var parts = libraryName.Substring(FrameworksDirectory.Length).Split('/');
            return parts.Length == 2 && parts[1].Length > 0 && parts[0] == parts[1] + ".framework";
        }
    }
}

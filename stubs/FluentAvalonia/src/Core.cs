// Stand-in for FluentAvalonia 2.x core helpers (FluentAvalonia.Core, FluentAvalonia.Interop,
// FluentAvalonia.Interop.Win32): the typed event handler, enumerable helpers, OS checks and the Win32 message words.
using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace FluentAvalonia.Core
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public static class IEnumerableExtensions
    {
        /// <summary>Number of items of a non-generic sequence (0 for null).</summary>
        public static int Count(this IEnumerable items)
        {
            if (items == null)
                return 0;
            if (items is ICollection c)
                return c.Count;
            int n = 0;
            foreach (var _ in items)
                n++;
            return n;
        }
    }
}

namespace FluentAvalonia.Interop
{
    public static class OSVersionHelper
    {
        public static bool IsWindows() => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        public static bool IsMacOS() => RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
    }
}

namespace FluentAvalonia.Interop.Win32
{
    /// <summary>The WPARAM word of a Win32 window message.</summary>
    public readonly struct WPARAM
    {
        public WPARAM(nint value) => Value = value;
        public nint Value { get; }
        public static explicit operator int(WPARAM w) => (int)w.Value;
        public static explicit operator nint(WPARAM w) => w.Value;
        public static implicit operator WPARAM(nint v) => new(v);
    }

    /// <summary>The LPARAM word of a Win32 window message.</summary>
    public readonly struct LPARAM
    {
        public LPARAM(nint value) => Value = value;
        public nint Value { get; }
        public static explicit operator int(LPARAM l) => (int)l.Value;
        public static explicit operator nint(LPARAM l) => l.Value;
        public static implicit operator LPARAM(nint v) => new(v);
    }
}

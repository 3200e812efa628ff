// Stand-in for FluentAvalonia 2.x AppWindow (FluentAvalonia.UI.Windowing): the app's top-level window type, here a
// plain Avalonia window.
using System;
using Avalonia.Controls;

namespace FluentAvalonia.UI.Windowing
{
    public class AppWindow : Window
    {
        protected override Type StyleKeyOverride => typeof(Window);
    }
}

// Stand-in for FluentAvalonia 2.x primitives (FluentAvalonia.UI.Controls.Primitives): the window that hosts a
// ContentDialog while it is shown, and a small observer used by the stand-in's templates.
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace FluentAvalonia.UI.Controls.Primitives
{
    /// <summary>A borderless-size, modal window that shows one ContentDialog and closes with it.</summary>
    public class ContentDialogHostWindow : Window
    {
        public ContentDialogHostWindow(ContentDialog dialog)
        {
            Title = dialog.Title as string ?? string.Empty;
            SizeToContent = SizeToContent.WidthAndHeight;
            CanResize = false;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Content = dialog;
        }

        protected override Type StyleKeyOverride => typeof(Window);

        protected override void OnClosed(EventArgs e)
        {
            // The dialog can be shown again later, in another host.
            Content = null;
            base.OnClosed(e);
        }
    }

    internal sealed class ActionObserver<T> : IObserver<T>
    {
        private readonly Action<T> _onNext;
        public ActionObserver(Action<T> onNext) => _onNext = onNext;
        public void OnCompleted() { }
        public void OnError(Exception error) { }
        public void OnNext(T value) => _onNext(value);
    }
}

// Stand-in for MsBox.Avalonia (message boxes; served only for Avalonia 12): a standard message box window with a
// title, a text and a set of buttons that shows and returns the pressed button.
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using MsBox.Avalonia.Base;
using MsBox.Avalonia.Enums;
using MsBox.Avalonia.ViewModels;

namespace MsBox.Avalonia.Enums
{
    public enum ButtonEnum
    {
        Ok,
        YesNo,
        OkCancel,
        OkAbort,
        YesNoCancel,
        YesNoAbort
    }

    public enum ButtonResult
    {
        Ok,
        Yes,
        No,
        Abort,
        Cancel,
        None
    }

    public enum Icon
    {
        None,
        Info,
        Warning,
        Error,
        Question,
        Success
    }
}

namespace MsBox.Avalonia.ViewModels
{
    /// <summary>What a standard message box shows.</summary>
    public class MsBoxStandardViewModel
    {
        public MsBoxStandardViewModel(string title, string text, ButtonEnum buttons, Icon icon)
        {
            Title = title;
            Text = text;
            Buttons = buttons;
            Icon = icon;
        }

        public string Title { get; }
        public string Text { get; }
        public ButtonEnum Buttons { get; }
        public Icon Icon { get; }

        /// <summary>The buttons in the order they are shown.</summary>
        public ButtonResult[] ButtonResults => Buttons switch
        {
            ButtonEnum.YesNo => new[] { ButtonResult.Yes, ButtonResult.No },
            ButtonEnum.OkCancel => new[] { ButtonResult.Ok, ButtonResult.Cancel },
            ButtonEnum.OkAbort => new[] { ButtonResult.Ok, ButtonResult.Abort },
            ButtonEnum.YesNoCancel => new[] { ButtonResult.Yes, ButtonResult.No, ButtonResult.Cancel },
            ButtonEnum.YesNoAbort => new[] { ButtonResult.Yes, ButtonResult.No, ButtonResult.Abort },
            _ => new[] { ButtonResult.Ok }
        };
    }
}

namespace MsBox.Avalonia.Base
{
    public interface IMsBox<T>
    {
        /// <summary>Shows the box over the main window (modally when there is one).</summary>
        Task<T> ShowAsync();

        /// <summary>Shows the box modally over <paramref name="owner"/>.</summary>
        Task<T> ShowWindowDialogAsync(Window owner);
    }
}

namespace MsBox.Avalonia
{
    public static class MessageBoxManager
    {
        public static IMsBox<ButtonResult> GetMessageBoxStandard(string title, string text,
            ButtonEnum @enum = ButtonEnum.Ok, Icon icon = Icon.None) =>
            new StandardMessageBox(new MsBoxStandardViewModel(title, text, @enum, icon));

        private sealed class StandardMessageBox : IMsBox<ButtonResult>
        {
            private readonly MsBoxStandardViewModel _model;

            public StandardMessageBox(MsBoxStandardViewModel model) => _model = model;

            public Task<ButtonResult> ShowAsync()
            {
                var owner = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
                return ShowWindowDialogAsync(owner);
            }

            public Task<ButtonResult> ShowWindowDialogAsync(Window owner)
            {
                var result = ButtonResult.None;
                var tcs = new TaskCompletionSource<ButtonResult>();
                var window = new Window
                {
                    Title = _model.Title ?? string.Empty,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    CanResize = false,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
                foreach (var kind in _model.ButtonResults)
                {
                    var button = new Button { Content = kind.ToString(), MinWidth = 80, Name = kind.ToString() };
                    button.Click += (_, _) =>
                    {
                        result = kind;
                        window.Close();
                    };
                    buttons.Children.Add(button);
                }
                var panel = new StackPanel { Margin = new Thickness(20), Spacing = 16, MaxWidth = 600 };
                panel.Children.Add(new TextBlock { Text = _model.Text, TextWrapping = global::Avalonia.Media.TextWrapping.Wrap });
                panel.Children.Add(buttons);
                window.Content = panel;
                window.Closed += (_, _) => tcs.TrySetResult(result);
                if (owner != null && owner.IsVisible)
                    window.ShowDialog(owner);
                else
                    window.Show();
                return tcs.Task;
            }
        }
    }
}

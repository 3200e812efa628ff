using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Threading;
using FluentAvalonia.UI.Controls;

namespace elvezo.Helper
{
    /// <summary>
    /// Modal dialogs over the main window: a Yes/No question and an OK message. Both give the
    /// pressed button (ContentDialogResult.Primary for Yes/OK) and may be called from any thread.
    /// </summary>
    public static partial class Utils
    {
        /// <summary>Asks a Yes/No question; Primary is Yes. isDefaultYes: Enter answers Yes (else No).</summary>
        public static Task<ContentDialogResult> ShowQuestion(string title, string message, bool isDefaultYes = true)
        {
            LogWrite(LogEventType.Information, "Question: " + title + " " + message);
            return ShowContentDialog(title, message, "Yes", "No", isDefaultYes ? ContentDialogButton.Primary : ContentDialogButton.Close,
                false, true);
        }

        /// <summary>
        /// Shows a message with an OK button. moveToFront brings the main window up first;
        /// isClosable: Escape closes it too (else only OK does).
        /// </summary>
        public static Task<ContentDialogResult> ShowDialog(string title, string message, bool moveToFront = false,
            bool isClosable = true)
        {
            LogWrite(LogEventType.Information, "Dialog: " + title + " " + message);
            return ShowContentDialog(title, message, "OK", null, ContentDialogButton.Primary, moveToFront, isClosable);
        }

        public static Task<ContentDialogResult> ShowDialogAsync(string title, string message, bool moveToFront = false,
            bool isClosable = true)
        {
            return ShowDialog(title, message, moveToFront, isClosable);
        }

        private static Task<ContentDialogResult> ShowContentDialog(string title, string message, string primaryText,
            string closeText, ContentDialogButton defaultButton, bool moveToFront, bool isClosable)
        {
            return Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (moveToFront && Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
                {
                    desktop.MainWindow?.Activate();
                }
                var dialog = new ContentDialog
                {
                    Title = title,
                    Content = new SelectableTextBlock { Text = message ?? "", TextWrapping = TextWrapping.Wrap },
                    PrimaryButtonText = primaryText,
                    CloseButtonText = closeText,
                    DefaultButton = defaultButton
                };
                if (isClosable)
                {
                    dialog.KeyDown += (_, e) =>
                    {
                        if (e.Key == Avalonia.Input.Key.Escape)
                        {
                            dialog.Hide();
                        }
                    };
                }
                return dialog.ShowAsync();
            });
        }
    }
}

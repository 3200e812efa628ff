using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using elvezo.Helper;
using elvezo.Theme.UI.Controls;
using elvezo.ViewModels.Tools;
using FluentAvalonia.UI.Controls;

namespace elvezo.Views;

/// <summary>
/// The shared helpers (elvezo.Helper.Utils) can't see the app's windows: the main window gives them its info-bar panel
/// and the handlers that show their messages and status texts.
/// </summary>
public partial class MainWindow
{
    private void SetMessageHandlers()
    {
        // The bars stand in the window's layout above its content, so none covers a control; each stays until closed.
        globalInfoBarPanel = this.FindControl<StackPanel>("InfoBarPanel");
        Utils.MainInfoBar = globalInfoBarPanel;
        Utils.OnShowMessage = m =>
        {
            Dispatcher.UIThread.Post(() => ShowInfoBar(m));
            return Task.CompletedTask;
        };
        Utils.OnInputDialog = async (title, message, iconPath, inputValue, isPassword) =>
        {
            var box = new TextBox { Text = inputValue };
            if (isPassword)
                box.PasswordChar = '*';
            var dialog = new ContentDialog
            {
                Title = title,
                Content = new StackPanel { Spacing = 8, Children = { new TextBlock { Text = message }, box } },
                PrimaryButtonText = "OK",
                CloseButtonText = "Cancel",
            };
            return await dialog.ShowAsync(this) == ContentDialogResult.Primary ? box.Text : "";
        };
        Utils.OnStatusText = (what, text) => Dispatcher.UIThread.Post(() =>
        {
            switch (what)
            {
                case "Mark":
                case "InfoMark":
                    InfoStripViewModel.Instance?.SetInfoMark(text);
                    break;
                case "WaveformLabel":
                    if (WaveformViewModel.Instance != null)
                        WaveformViewModel.Instance.WaveformLabel = text;
                    break;
                case "MainInfoBar":
                    globalInfoBarPanel.Children.Clear();
                    break;
            }
        });
    }

    private void ShowInfoBar(InfoMessage m)
    {
        var bar = new BHInfoBar
        {
            Title = m.Title,
            Message = m.Message,
            IsClosable = m.IsClosable,
            IsOpen = true,
            Severity = m.EventType switch
            {
                LogEventType.Error => MessageType.Error,
                LogEventType.Warning => MessageType.Warning,
                LogEventType.Success => MessageType.Success,
                _ => MessageType.Informational,
            },
        };
        if (!string.IsNullOrEmpty(m.ActionText) && m.Action != null)
        {
            var action = new Button { Content = m.ActionText };
            action.Click += (_, _) => m.Action();
            bar.ActionButton = action;
        }
        globalInfoBarPanel.Children.Add(bar);
        if (m.DurationMsec > 0)
            DispatcherTimer.RunOnce(() => globalInfoBarPanel.Children.Remove(bar), TimeSpan.FromMilliseconds(m.DurationMsec));
    }
}

/*
 * Copies text to the main window's clipboard and, only when a clipboard is available, sets a
 * status mark.
 */
using Avalonia.Controls;

namespace elvezo.Services;

public static class Clipboard
{
    public static async void Copy(string val)
    {
        var clipboard = TopLevel.GetTopLevel(Views.MainWindow.Instance)?.Clipboard;
        if (clipboard != null)
        {
            await clipboard.SetTextAsync(val);
            Utils.SetMark("Copied Error to Clipboard", true, false);
        }
    }
}

/*
 * Puts text on the clipboard of the main window's top level and then shows a "Copied to
 * Clipboard!" mark; when no clipboard is available it does nothing, and because it is async void,
 * callers cannot await it.
 */
#region using directives
using System;
using Avalonia.Controls;
using elvezo.Helper;
using elvezo.Views;
#endregion

namespace elvezo.Services
{
    public static class Clipboard
    {
        #region // Methods

        public static async void Copy(string val)
        {
            var topLevel = TopLevel.GetTopLevel(MainWindow.Instance);
            var clipboard = topLevel?.Clipboard;
            if (clipboard != null)
            {
                await clipboard.SetTextAsync(val);
                Utils.SetMark("Copied to Clipboard!", true, false);
            }
        }
        
        #endregion
    }
}

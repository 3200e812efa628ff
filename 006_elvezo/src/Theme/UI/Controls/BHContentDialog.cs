using System;
using FluentAvalonia.UI.Controls;

namespace elvezo.Theme.UI.Controls
{
    /// <summary>The app's dialog: a ContentDialog that the app's styles and focus behaviour address by this name.</summary>
    public class BHContentDialog : ContentDialog
    {
    }
}

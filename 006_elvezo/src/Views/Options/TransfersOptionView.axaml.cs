/*
 * Avalonia user control whose code-behind only loads its XAML layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using elvezo.ViewModels.Options;

namespace elvezo.Views.Options;

public partial class TransfersOptionView : UserControl
{
    public TransfersOptionView()
    {
        // Without this call the control shows no content.
        InitializeComponent();
    }
}

/*
 * Avalonia user control whose constructor only loads its XAML-defined layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace elvezo.Views.Options;

public partial class CPMOptionView : UserControl
{
    public CPMOptionView()
    {
        this.InitializeComponent();
    }
}

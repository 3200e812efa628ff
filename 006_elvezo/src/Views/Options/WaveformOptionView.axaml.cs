/*
 * Avalonia user control whose constructor only loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace elvezo.Views.Options;

public partial class WaveformOptionView : UserControl
{
    public WaveformOptionView()
    {
        InitializeComponent();
    }
}

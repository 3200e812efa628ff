using Avalonia.Controls;

namespace elvezo.Views.Tools
{
    public partial class WaveformView : UserControl
    {
    }
}

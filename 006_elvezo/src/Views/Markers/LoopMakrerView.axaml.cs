using Avalonia.Controls;

namespace elvezo.Views.Markers;

public partial class LoopMarkerView : UserControl
{
}

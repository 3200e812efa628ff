using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia;
using elvezo.ViewModels.Tools;

namespace elvezo.Views.Tools;

public partial class QAPView:UserControl
{
}

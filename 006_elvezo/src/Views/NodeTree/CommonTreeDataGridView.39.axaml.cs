using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using elvezo.Models;
using elvezo.Models.NodeTree;

namespace elvezo.Views.NodeTree
{
    public partial class CommonTreeDataGridView : GlobalUserControl
    {
    }
}

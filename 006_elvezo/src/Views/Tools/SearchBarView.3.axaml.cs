/*
 * Avalonia search bar control whose constructor only loads its XAML-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using elvezo.Helper;
using elvezo.Views.Sections.Tabs;

namespace elvezo.Views.Tools;

public partial class SearchBarView : UserControl
{
    public SearchBarView()
    {
        InitializeComponent();
    }

}

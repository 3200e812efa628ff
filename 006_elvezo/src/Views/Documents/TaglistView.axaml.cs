using Avalonia.Controls;

namespace elvezo.Views.Documents;

/// <summary>
/// The taglist document: its data context is the dock's TaglistViewModel.
/// </summary>
public partial class TaglistView : UserControl
{
    public TaglistView()
    {
        InitializeComponent();
    }
}

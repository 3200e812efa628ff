/*
 * Avalonia user control that loads its XAML layout, then binds to the static
 * ADSRViewModel.Instance.
 */
using Avalonia.Controls;
using elvezo.Controls;
using elvezo.ViewModels.Tools;

namespace elvezo.Views.Documents;

public partial class ADSRDocumentView : UserControl
{
    public ADSRDocumentView()
    {
        InitializeComponent();
        DataContext = ADSRViewModel.Instance;
    }
}

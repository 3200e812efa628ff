/*
 * Loads the view's XAML layout, then sets its DataContext to the static ADSRViewModel.Instance.
 */
using Avalonia.Controls;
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

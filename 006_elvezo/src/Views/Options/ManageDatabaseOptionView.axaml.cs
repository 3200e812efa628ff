using Avalonia.Controls;
using elvezo.ViewModels.Options;

namespace elvezo.Views.Options;

public partial class ManageDatabaseOptionView : UserControl
{
    public ManageDatabaseOptionView()
    {
        InitializeComponent();
        DataContext = ManageDBOptionViewModel.Instance;
    }
}

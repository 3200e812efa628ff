/*
 * Options panel whose data context is the shared ReMappingOptionViewModel instance.
 */
using Avalonia.Controls;
using elvezo.ViewModels.Options;

namespace elvezo.Views.Options;

public partial class ReMappingOptionView : UserControl
{
    public ReMappingOptionView()
    {
        InitializeComponent();
        DataContext = ReMappingOptionViewModel.Instance;
    }
}

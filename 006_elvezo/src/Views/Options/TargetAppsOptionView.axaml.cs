/*
 * Options panel whose data context is the shared TargetAppsOptionViewModel instance.
 */
using Avalonia.Controls;
using elvezo.ViewModels.Options;

namespace elvezo.Views.Options;

public partial class TargetAppsOptionView : UserControl
{
    public TargetAppsOptionView()
    {
        InitializeComponent();
        DataContext = TargetAppsOptionViewModel.Instance;
    }
}

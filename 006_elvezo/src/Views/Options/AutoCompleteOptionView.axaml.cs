/*
 * Options panel showing the shared auto-complete view model.
 */
using Avalonia.Controls;
using elvezo.ViewModels.Options;

namespace elvezo.Views.Options;

public partial class AutoCompleteOptionView : UserControl
{
    public AutoCompleteOptionView()
    {
        InitializeComponent();
        // When Instance is null, a new view model is used instead.
        DataContext = AutoCompleteOptionViewModel.Instance ?? new AutoCompleteOptionViewModel();
    }
}

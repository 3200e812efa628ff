using Avalonia.Controls;
using elvezo.ViewModels.Options;

namespace elvezo.Views.Options;

public partial class ThesaurusOptionView : UserControl
{
    public ThesaurusOptionView()
    {
        InitializeComponent();
        DataContext = ThesaurusOptionViewModel.Instance ?? new ThesaurusOptionViewModel();
        // The Delete key removes the rows selected in this grid (OnRemoveUserThesaurusFromDatagrid).
        ((ThesaurusOptionViewModel)DataContext).UserThesaurusDataGrid = UserThesaurusDataGrid;
    }
}

using Avalonia.Controls;
using Avalonia.Input;
using elvezo.ViewModels.Options;

namespace elvezo.Views.Options;

public partial class ManageDatabaseOptionView : UserControl
{
    public ManageDatabaseOptionView()
    {
        InitializeComponent();
        DataContext = ManageDBOptionViewModel.Instance;
        // The name box edits the selected catalogue's name in place: Enter or Rename moves the file, Escape puts the name back.
        btnRename.Click += (_, _) => Rename();
        txtRename.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
                Rename();
            else if (e.Key == Key.Escape && ManageDBOptionViewModel.Instance.SelectedLocalDB is { } db)
                ManageDBOptionViewModel.Instance.RenameDatabase(db, true);
        };
    }

    private void Rename()
    {
        if (ManageDBOptionViewModel.Instance.SelectedLocalDB is { } db)
            ManageDBOptionViewModel.Instance.RenameDatabase(db);
    }
}

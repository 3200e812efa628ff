using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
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
        txtRename.AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Enter)
                Rename();
            else if (e.Key == Key.Escape && ManageDBOptionViewModel.Instance.SelectedLocalDB is { } db)
                ManageDBOptionViewModel.Instance.RenameDatabase(db, true);
        }, RoutingStrategies.Bubble, handledEventsToo: true);
    }

    private void Rename()
    {
        if (ManageDBOptionViewModel.Instance.SelectedLocalDB is { } db)
            ManageDBOptionViewModel.Instance.RenameDatabase(db);
    }
}

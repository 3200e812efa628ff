using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using elvezo.ViewModels;

namespace elvezo.Views.Tools;

public partial class ImportView : GlobalUserControl
{
    // Static reference to the View instance
    public static ImportView Instance;
    /// <summary>
    /// Constructor is required to be called and initializes the component from XAML
    /// </summary>
    public ImportView()
    {
        InitializeComponent();
        // Each construction overwrites the static reference, so it always points at the most
        // recently built view.
        Instance = this;
        this.DataContext = ImportWindowViewModel.Instance;
   }
    public void FocusImportName()
    {
        // Selects entire text and sets focus for the first field
        txtImportName.SelectAll();
        txtImportName.Focus();

        // Selects entire text and sets focus for the second field
        txtImportName2.SelectAll();
        // Focus ends on the second field because it is focused last, but both fields keep their
        // full-text selection.
        txtImportName2.Focus();
    }
}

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
        // Selects entire text and sets focus for the name field
        txtImportName.SelectAll();
        txtImportName.Focus();
    }
}

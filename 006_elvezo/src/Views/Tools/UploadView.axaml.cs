using Avalonia.Controls;
using Avalonia.Threading;
using elvezo.Model;
using elvezo.ViewModels.Tools;

namespace elvezo.Views.Tools;

public partial class UploadView : GlobalUserControl
{
    public static UploadView? Instance;

    public UploadView()
    {
        InitializeComponent();
        // Each new view overwrites this, so Instance holds the latest one.
        Instance = this;
        // The Collection source lists the catalogue's groups as they are when the panel is shown.
        Loaded += (_, _) => _ = UploadViewModel.Instance?.LoadGroupsAsync();
    }
}

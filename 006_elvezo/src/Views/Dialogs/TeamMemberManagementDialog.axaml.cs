/*
 * User control whose constructor loads its layout from the type's associated XAML.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace elvezo.Views.Dialogs;

public partial class TeamMemberManagementDialog : UserControl
{
    public TeamMemberManagementDialog()
    {
        // Must run before any XAML-defined child controls are used.
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}

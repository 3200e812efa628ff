/*
 * Pushes the view model's IsExternalSettings value onto the view's toggle switch whenever that
 * property changes.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml;
using elvezo.ViewModels.Options;

namespace elvezo.Views.Options;

public partial class GeneralOptionView : UserControl
{
    public GeneralOptionView()
    {
        AvaloniaXamlLoader.Load(this);

        // The check runs once, after loading, so a DataContext assigned later gets no handler.
        if (DataContext is GeneralOptionViewModel vm)
        {
            vm.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(GeneralOptionViewModel.IsExternalSettings))
                {
                    // If no control carries this name, the change is ignored.
                    var toggle = this.FindControl<ToggleSwitch>("toggleExternalSettings");
                    if (toggle != null)
                        ((ToggleButton)toggle).IsChecked = vm.IsExternalSettings;
                }
            };
        }
    }
}

/*
 * Avalonia user control that loads its XAML layout and binds it to
 * MetadataOptionViewModel.Instance.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using elvezo.ViewModels.Options;

namespace elvezo.Views.Options
{
    public partial class MetadataOptionView : UserControl
    {
        public MetadataOptionView()
        {
            this.InitializeComponent();
            // Bindings declared in the loaded layout resolve against this object.
            DataContext = MetadataOptionViewModel.Instance;
        }
    }
}

/*
 * Avalonia user control that loads its XAML markup and binds it to a newly created
 * TextFileViewModel.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using elvezo.ViewModels.Tools;

namespace elvezo.Views.Tools
{
    public partial class TextFileView : UserControl
    {
        public TextFileView()
        {
            InitializeComponent();
            // Each view instance creates its own view model, replacing any inherited data context.
            DataContext = new TextFileViewModel();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}

/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace elvezo.Views.Tools
{
    public partial class BurnInView : UserControl
    {
        public BurnInView()
        {
            // Builds the child controls declared in the paired XAML markup.
            InitializeComponent();
        }
    }
}

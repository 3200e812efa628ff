/*
 * Avalonia user control whose constructor only loads its paired XAML layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace elvezo.Views.Options;

public partial class NodeTreeOptionView : UserControl
{
    public NodeTreeOptionView()
    {
		// Without this call the control stays empty.
		InitializeComponent();
    }
}

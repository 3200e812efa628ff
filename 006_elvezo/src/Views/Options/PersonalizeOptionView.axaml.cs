/*
 * Avalonia user control whose constructor only loads its AXAML-declared layout.
 */
using Avalonia.Controls;

namespace elvezo.Views.Options;

public partial class PersonalizeOptionView : UserControl
{
    public PersonalizeOptionView()
    {
        InitializeComponent();
    }
}

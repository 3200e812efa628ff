/*
 * Avalonia user control for metadata options, bound to the view model's static Instance rather
 * than a new one.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;


using elvezo.ViewModels;
using elvezo.ViewModels.Options;


namespace elvezo.Views.Options;

public partial class MetadataOptionView : UserControl
{
  public MetadataOptionView()
  {
    InitializeComponent();
    // Set after InitializeComponent, so bindings in the loaded markup resolve against this object.
    DataContext = MetadataOptionViewModel.Instance;
  }
}

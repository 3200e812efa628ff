/*
 * The store view; its constructor loads the markup, then publishes itself as Instance.
 */
using Avalonia.Controls;

namespace elvezo.Views.Documents;

public partial class StoreView : UserControl
{
  public static StoreView Instance;

  public StoreView()
  {
    InitializeComponent();
    Instance = this;
  }
}

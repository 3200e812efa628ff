/*
 * A server options control whose constructor only loads its markup.
 */
using Avalonia.Controls;

namespace elvezo.Views.Options;

public partial class ServerOptionView : UserControl
{
  public ServerOptionView()
  {
    InitializeComponent();
  }
}

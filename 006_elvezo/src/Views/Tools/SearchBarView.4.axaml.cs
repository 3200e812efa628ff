using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace elvezo.Views.Tools;

/// <summary>
/// Displays a single search/filter entry with its field, search word, a show/hide toggle and an X close button.
/// </summary>
public partial class SearchBarView : UserControl
{
    /// <summary>
    /// Initialises a new instance of the <see cref="SearchBarView"/> class.
    /// </summary>
    public SearchBarView()
    {
        // Builds the chip from the matching axaml; without it the control is empty. Its bindings
        // resolve against the inherited DataContext.
        AvaloniaXamlLoader.Load(this);
    }
}

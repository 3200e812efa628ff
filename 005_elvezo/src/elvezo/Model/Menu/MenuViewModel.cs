/*
 * Reactive holder for a menu: an immutable list of top-level item models plus a visibility flag.
 * Only IsVisible raises change notifications; replacing Items does not.
 */
using System.Collections.Immutable;
using ReactiveUI;

namespace elvezo.Model.Menu;

public class MenuViewModel : ReactiveObject
{
    public IImmutableList<MenuItemModel> Items { get; set; }
    
    private bool _isVisible = true;
    public bool IsVisible
    {
        get => _isVisible;
        set => this.RaiseAndSetIfChanged(ref _isVisible, value);
    }

    public MenuViewModel() { }
    public MenuViewModel(IImmutableList<MenuItemModel> items)
    {
        Items = items;
    }
}

/*
 * Empty subclass of MenuItemModel; it behaves exactly like the base and differs only in its type.
 */
using ReactiveUI;

namespace elvezo.Model.Menu;

public class MenuSubItemModel : MenuItemModel
{
    
}

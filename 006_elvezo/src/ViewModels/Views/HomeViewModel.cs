/*
 * A root dock for the home view, adding nothing to RootDock.
 */
using Dock.Model.Controls;
using Dock.Model.Mvvm.Controls;


namespace elvezo.ViewModels.Views;

public class HomeViewModel : RootDock
{
    public HomeViewModel()
    {
    }
}

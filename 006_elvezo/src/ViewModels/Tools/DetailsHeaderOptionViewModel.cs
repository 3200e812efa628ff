/*
 * Wraps one HeaderOption so its name, width, visibility and display index bind as reactive
 * properties whose setters write straight into the wrapped object's fields.
 */
using ReactiveUI;

using elvezo.Model;
using elvezo.ViewModels.Tools;

namespace elvezo.ViewModels.Tools;

public class DetailsHeaderOptionViewModel : ReactiveObject
{
    private HeaderOption _HeaderOption;
    /// <summary>
    /// While true, each IsVisible change refreshes the details items; setting it false lets
    /// visibility change without a refresh.
    /// </summary>
    public bool IsSkipRefresh = true;

    public DetailsHeaderOptionViewModel(HeaderOption option)
    {
        _HeaderOption = option;
    }
    public string Name
    {
        get => _HeaderOption.Name;
        set => this.RaiseAndSetIfChanged(ref _HeaderOption.Name, value);
    }
    public double Width
    {
        get => _HeaderOption.Width;
        set => this.RaiseAndSetIfChanged(ref _HeaderOption.Width, value);
    }
    public bool IsVisible
    {
        get => _HeaderOption.IsVisible;
        set
        {
            this.RaiseAndSetIfChanged(ref _HeaderOption.IsVisible, value);
            if(IsSkipRefresh == true)
            {
                DetailsViewModel.Instance.RefreshItems();
            }
        }
    }
    public int DisplayIndex
    {
        get => _HeaderOption.DisplayIndex;
        set => this.RaiseAndSetIfChanged(ref _HeaderOption.DisplayIndex, value);
    }
}

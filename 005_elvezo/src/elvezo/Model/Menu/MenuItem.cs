/*
 * Reactive menu item models share a base that raises change notifications for text, visibility,
 * enabled and stay-open state. Subclasses add command items, submenus with nested items,
 * separators, and checkable items. Checkable items pass each IsChecked assignment to an abstract
 * SetCheckValue hook, and the switch item turns that hook into a callback.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using ReactiveUI;

namespace elvezo.Model.Menu;

public class BHMenuItem : BHMenuItemBase
{
    public string? Icon { get; set; }
    public string? Gesture { get; set; }
    public ICommand Command { get; set; }
    public object? CommandParameter { get; set; }
}

public class BHMenuSubItem : BHMenuItemBase
{
    public string? Icon { get; set; }
    public ObservableCollection<BHMenuItemBase>? SubItems { get; set; }
}

public abstract class BHMenuItemBase : ReactiveObject
{
    private string _Text = "";
    private bool _StaysOpenOnClick;
    private bool _IsVisible = true;
    private bool _IsEnabled = true;

    public string Text
    {
        get => _Text;
        set => this.RaiseAndSetIfChanged(ref _Text, value);
    }

    public bool StaysOpenOnClick
    {
        get => _StaysOpenOnClick;
        set => this.RaiseAndSetIfChanged(ref _StaysOpenOnClick, value);
    }

    public bool IsVisible
    {
        get => _IsVisible;
        set => this.RaiseAndSetIfChanged(ref _IsVisible, value);
    }

    public bool IsEnabled
    {
        get => _IsEnabled;
        set => this.RaiseAndSetIfChanged(ref _IsEnabled, value);
    }
}

public class BHMenuSeparator : BHMenuItemBase
{
    
}

public abstract class BHRadioMenuItem : BHMenuItemBase
{
    private bool _IsChecked;
    
    public abstract void SetCheckValue(bool isChecked);

    public bool IsChecked
    {
        get => _IsChecked;
        set
        {
            this.RaiseAndSetIfChanged(ref _IsChecked, value);
            // SetCheckValue runs on every assignment, even when the value did not change and no
            // notification was raised, so implementations must tolerate repeated values.
            SetCheckValue(value);
        }
    }

    public string? GroupName { get; set; }
}

public abstract class BHToggleMenuItem : BHMenuItemBase
{
    private bool _IsChecked;
    
    public abstract void SetCheckValue(bool isChecked);

    public bool IsChecked
    {
        get => _IsChecked;
        set
        {
            this.RaiseAndSetIfChanged(ref _IsChecked, value);
            SetCheckValue(value);
        }
    }
}

public class BHSwitchMenuItem : BHToggleMenuItem
{
    /// <summary>
    /// This is a public field, not an event: assigning it replaces any earlier handler. It is
    /// invoked after the new IsChecked value has been stored.
    /// </summary>
    public Action<bool>? CheckStateChanged;
    
    public override void SetCheckValue(bool isChecked)
    {
        CheckStateChanged?.Invoke(isChecked);
    }
}

/*
 * Reactive view model for a menu entry that copies label and check-state changes onto an attached
 * Avalonia NativeMenuItem and holds child entries for nested menus. An entry is built empty and
 * filled through its setters, copied from a lazily supplied IMenuItem, or cloned. Subclasses mark
 * the check, radio (with a group name), separator and submenu variants. Separators are built from
 * one shared placeholder item whose label is a dash.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Avalonia.Controls;
using ReactiveUI;

namespace elvezo.Model.Menu;

public class MenuItemModel : ReactiveObject, IMenuItem
{
    private string _Label = "";
    private string _Icon = string.Empty;
    private ICommand _Command;
    private object _CommandParameter;
    private string _Gesture;
    private string _ToolTip;
    private bool _IsSelectable;
    private bool _IsChecked;
    private bool _IsEnabled = true;
    private bool _IsVisible = true;

    public string Label
    {
        get => _Label;
        set
        {
            this.RaiseAndSetIfChanged(ref _Label, value);
            // Only Label and IsChecked are pushed to the native item; every other property changes
            // the model alone.
            if (NativeMenuItem != null) 
                NativeMenuItem.Header = value;
        }
    }
    public string Icon
    {
        get => _Icon;
        set
        {
            this.RaiseAndSetIfChanged(ref _Icon, value);
        }
    }
    public ICommand Command
    {
        get => _Command;
        set
        {
            this.RaiseAndSetIfChanged(ref _Command, value);
        }
    }
    public object CommandParameter
    {
        get => _CommandParameter;
        set
        {
            this.RaiseAndSetIfChanged(ref _CommandParameter, value);
        }
    }
    public string Gesture
    {
        get => _Gesture;
        set
        {
            this.RaiseAndSetIfChanged(ref _Gesture, value);
        }
    }

    public string ToolTip 
    {
        get => _ToolTip;
        set
        {
            this.RaiseAndSetIfChanged(ref _ToolTip, value);
        }
    }

    public bool IsSelectable
    {
        get => _IsSelectable;
        set
        {
            this.RaiseAndSetIfChanged(ref _IsSelectable, value);
        }
    }
    public bool IsChecked
    {
        get => _IsChecked;
        set
        {
            this.RaiseAndSetIfChanged(ref _IsChecked, value);
            if (NativeMenuItem != null)
                NativeMenuItem.IsChecked = value;
        }
    }
    public bool IsEnabled
    {
        get => _IsEnabled;
        set
        {
            this.RaiseAndSetIfChanged(ref _IsEnabled, value);
        }
    }
    public bool IsVisible
    {
        get => _IsVisible;
        set
        {
            this.RaiseAndSetIfChanged(ref _IsVisible, value);
        }
    }
    
    /// <summary>
    /// This is a public field, so assigning it raises no notification and does not copy the current
    /// Label or IsChecked onto the native item; null means there is no native mirror.
    /// </summary>
    public NativeMenuItem NativeMenuItem;

    public ObservableCollection<MenuItemModel> Children { get; set; }

    public MenuItemModel() { }

    /// <summary>
    /// The first access to menuItem.Value creates the lazy item. Each value then goes through its
    /// setter and raises a change notification, while NativeMenuItem is still null.
    /// </summary>
    public MenuItemModel(
        Lazy<IMenuItem> menuItem, 
        ObservableCollection<MenuItemModel> children)
    {
        Label = menuItem.Value.Label;
        ToolTip = menuItem.Value.ToolTip;
        Icon = menuItem.Value.Icon;
        Gesture = menuItem.Value.Gesture;
        Command = menuItem.Value.Command;
        CommandParameter = menuItem.Value.CommandParameter;
        IsSelectable = menuItem.Value.IsSelectable;
        IsChecked = menuItem.Value.IsChecked;
        IsEnabled = menuItem.Value.IsEnabled;
        IsVisible = menuItem.Value.IsVisible;
        Children = children;
    }

    /// <summary>
    /// Shallow copy: Command, CommandParameter and the Children collection are shared with the
    /// original, and NativeMenuItem stays null. The result is a plain MenuItemModel even when
    /// called on a subclass, so a radio item's Group is not carried over.
    /// </summary>
    public MenuItemModel Clone()
    {
        return new MenuItemModel
        {
            Label = Label,
            ToolTip = ToolTip,
            Icon = Icon,
            Gesture = Gesture,
            Command = Command,
            CommandParameter = CommandParameter,
            IsSelectable = IsSelectable,
            IsChecked = IsChecked,
            IsEnabled = IsEnabled,
            IsVisible = IsVisible,
            Children = Children
        };
    }
}

public class CheckMenuItemModel : MenuItemModel
{
    
}

public class RadioMenuItemModel : MenuItemModel
{
    private string _Group = "";

    public string Group
    {
        get => _Group;
        set => this.RaiseAndSetIfChanged(ref _Group, value);
    }
}

public class MenuItemSeparatorModel : MenuItemModel
{
    /// <summary>
    /// One placeholder is created on first use and shared by every separator, giving each separator
    /// the label "-", no command and null Children.
    /// </summary>
    private static readonly Lazy<IMenuItem> EmptyItem = new(
        () => new EmptyMenuItem());

    public MenuItemSeparatorModel() : base(EmptyItem, null)
    {
    }

    private class EmptyMenuItem : IMenuItem
    {
        public string? Label => "-";

        public string? Icon => null;

        public ICommand? Command => null;
        public object? CommandParameter { get; set; }

        public string? ToolTip => null;

        public string? Gesture => null;

        public bool IsSelectable => false;

        public bool IsChecked => false;

        public bool IsEnabled => true;

        public bool IsVisible => true;
    }
}

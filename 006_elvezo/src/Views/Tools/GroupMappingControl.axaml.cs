/*
 * Avalonia user control that exposes a bindable, nullable collection of group mappings and starts
 * it as an empty collection.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using elvezo.Models.TextFile;

namespace elvezo.Views.Tools;

public partial class GroupMappingControl : UserControl
{
    /// <summary>
    /// Registered with no default value, so the property would be null until the constructor
    /// assigns it.
    /// </summary>
    public static readonly StyledProperty<ObservableCollection<GroupMapping>?> GroupMappingsProperty =
        AvaloniaProperty.Register<GroupMappingControl, ObservableCollection<GroupMapping>?>(nameof(GroupMappings));

    public ObservableCollection<GroupMapping>? GroupMappings
    {
        get => GetValue(GroupMappingsProperty);
        set => SetValue(GroupMappingsProperty, value);
    }

    public GroupMappingControl()
    {
        InitializeComponent();
        // Gives each new instance its own empty collection, so code reading the property sees a
        // non-null list until another value is set or bound.
        GroupMappings = new ObservableCollection<GroupMapping>();
    }
}

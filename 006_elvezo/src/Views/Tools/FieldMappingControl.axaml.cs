/*
 * An Avalonia user control holding two styled properties, an editable collection of field mappings
 * and a list of available field names, both set to empty instances in the constructor so they
 * start out non-null.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using elvezo.Models.TextFile;

namespace elvezo.Views.Tools;

public partial class FieldMappingControl : UserControl
{
    /// <summary>
    /// Registered as a styled property so it can be bound from XAML; the ObservableCollection lets
    /// bound views follow items being added or removed.
    /// </summary>
    public static readonly StyledProperty<ObservableCollection<FieldMapping>?> FieldMappingsProperty =
        AvaloniaProperty.Register<FieldMappingControl, ObservableCollection<FieldMapping>?>(nameof(FieldMappings));

    /// <summary>
    /// A plain List raises no change notifications, so only assigning a new list is seen by
    /// bindings, not edits to its contents.
    /// </summary>
    public static readonly StyledProperty<List<string>?> AvailableFieldsProperty =
        AvaloniaProperty.Register<FieldMappingControl, List<string>?>(nameof(AvailableFields));

    public ObservableCollection<FieldMapping>? FieldMappings
    {
        get => GetValue(FieldMappingsProperty);
        set => SetValue(FieldMappingsProperty, value);
    }

    public List<string>? AvailableFields
    {
        get => GetValue(AvailableFieldsProperty);
        set => SetValue(AvailableFieldsProperty, value);
    }

    public FieldMappingControl()
    {
        // The XAML loads first, then both properties get empty defaults.
        InitializeComponent();
        
        // Initialize default collections
        FieldMappings = new ObservableCollection<FieldMapping>();
        AvailableFields = new List<string>();
    }
}

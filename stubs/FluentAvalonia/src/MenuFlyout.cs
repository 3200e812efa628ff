// Stand-in for FluentAvalonia 2.x FAMenuFlyout and its items (FluentAvalonia.UI.Controls): built on Avalonia 11's
// MenuFlyout and MenuItem, so the flyout opens with Avalonia's presenter and the items run their commands.
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;

namespace FluentAvalonia.UI.Controls
{
    /// <summary>A menu flyout; items are MenuFlyoutItemBase controls (or data with an item template).</summary>
    public class FAMenuFlyout : MenuFlyout
    {
    }

    /// <summary>Common base of the flyout's items (their text and icon); shown with the theme's MenuItem look.</summary>
    public abstract class MenuFlyoutItemBase : MenuItem
    {
        protected override Type StyleKeyOverride => typeof(MenuItem);

        public static readonly StyledProperty<string> TextProperty =
            AvaloniaProperty.Register<MenuFlyoutItemBase, string>(nameof(Text));
        public static readonly StyledProperty<IconSource> IconSourceProperty =
            AvaloniaProperty.Register<MenuFlyoutItemBase, IconSource>(nameof(IconSource));

        public string Text { get => GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public IconSource IconSource { get => GetValue(IconSourceProperty); set => SetValue(IconSourceProperty, value); }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == TextProperty)
                Header = Text;
            else if (change.Property == IconSourceProperty)
                Icon = IconSource?.CreateIconElement();
        }
    }

    public class MenuFlyoutItem : MenuFlyoutItemBase
    {
    }

    public class ToggleMenuFlyoutItem : MenuFlyoutItem
    {
        static ToggleMenuFlyoutItem()
        {
            // The item writes its checked state back to a binding, as a check box does.
            IsCheckedProperty.OverrideMetadata<ToggleMenuFlyoutItem>(
                new StyledPropertyMetadata<bool>(defaultBindingMode: BindingMode.TwoWay));
        }

        public ToggleMenuFlyoutItem()
        {
            ToggleType = MenuItemToggleType.CheckBox;
        }

        /// <summary>A click flips the check (a radio item is checked; the others of its group clear).</summary>
        protected override void OnClick(RoutedEventArgs e)
        {
            SetCurrentValue(IsCheckedProperty, ToggleType == MenuItemToggleType.Radio || !IsChecked);
            base.OnClick(e);
        }
    }

    public class RadioMenuFlyoutItem : ToggleMenuFlyoutItem
    {
        public RadioMenuFlyoutItem()
        {
            ToggleType = MenuItemToggleType.Radio;
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            // Checking one item of a group clears the others of the same menu.
            if (change.Property == IsCheckedProperty && IsChecked && Parent is ItemsControl menu)
            {
                foreach (var other in menu.Items)
                    if (other is RadioMenuFlyoutItem radio && radio != this && radio.GroupName == GroupName)
                        radio.SetCurrentValue(IsCheckedProperty, false);
            }
        }
    }

    public class MenuFlyoutSubItem : MenuFlyoutItemBase
    {
    }

    /// <summary>A line between items (a MenuItem whose header is "-", which the theme draws as a separator).</summary>
    public class MenuFlyoutSeparator : MenuFlyoutItemBase
    {
        public MenuFlyoutSeparator()
        {
            Header = "-";
            Focusable = false;
        }
    }
}

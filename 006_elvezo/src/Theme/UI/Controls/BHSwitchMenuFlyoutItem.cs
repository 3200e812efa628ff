using System;
using FluentAvalonia.UI.Controls;

namespace elvezo.Theme.UI.Controls
{
    /// <summary>A menu item with an on/off state (IsChecked), toggled by clicking it.</summary>
    public class BHSwitchMenuFlyoutItem : ToggleMenuFlyoutItem
    {
    }
}

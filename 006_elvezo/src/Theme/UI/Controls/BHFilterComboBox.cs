using System;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;

namespace elvezo.Theme.UI.Controls
{
    /// <summary>
    /// A combo box the user can type into: the typed text is FilterText (the view model narrows ItemsSource by
    /// it). Clearing the choice runs NoEffectCommand and sets IsFromNoEffect until an item is chosen again.
    /// </summary>
    public class BHFilterComboBox : ComboBox
    {
        public static readonly StyledProperty<string> FilterTextProperty =
            AvaloniaProperty.Register<BHFilterComboBox, string>(nameof(FilterText), defaultBindingMode: BindingMode.TwoWay);
        public static readonly StyledProperty<ICommand> NoEffectCommandProperty =
            AvaloniaProperty.Register<BHFilterComboBox, ICommand>(nameof(NoEffectCommand));
        public static readonly StyledProperty<bool> IsFromNoEffectProperty =
            AvaloniaProperty.Register<BHFilterComboBox, bool>(nameof(IsFromNoEffect), defaultBindingMode: BindingMode.TwoWay);

        public BHFilterComboBox()
        {
            IsEditable = true;
        }

        protected override Type StyleKeyOverride => typeof(ComboBox);

        public string FilterText { get => GetValue(FilterTextProperty); set => SetValue(FilterTextProperty, value); }
        public ICommand NoEffectCommand { get => GetValue(NoEffectCommandProperty); set => SetValue(NoEffectCommandProperty, value); }
        public bool IsFromNoEffect { get => GetValue(IsFromNoEffectProperty); set => SetValue(IsFromNoEffectProperty, value); }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == TextProperty)
            {
                var text = change.GetNewValue<string>();
                // Typed text filters; the text of a chosen item doesn't.
                if (SelectedItem == null || text != SelectedItem.ToString())
                    FilterText = text;
            }
            else if (change.Property == SelectedItemProperty)
            {
                if (change.GetNewValue<object>() != null)
                    IsFromNoEffect = false;
                else if (change.GetOldValue<object>() != null)
                {
                    IsFromNoEffect = true;
                    if (NoEffectCommand?.CanExecute(null) == true)
                        NoEffectCommand.Execute(null);
                }
            }
        }
    }
}

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace elvezo.Theme.UI.Controls
{
    /// <summary>
    /// The app's metadata edit box: Avalonia's AutoCompleteBox that offers its ItemsSource values for the typed
    /// text when IsAutoComplete is on, completes the text in place when IsAutoSuggest is on, and can select its
    /// whole text once it is shown.
    /// </summary>
    public class AutoCompleteBox : Avalonia.Controls.AutoCompleteBox
    {
        public static readonly StyledProperty<bool> IsAutoCompleteProperty =
            AvaloniaProperty.Register<AutoCompleteBox, bool>(nameof(IsAutoComplete), true);
        public static readonly StyledProperty<bool> IsAutoSuggestProperty =
            AvaloniaProperty.Register<AutoCompleteBox, bool>(nameof(IsAutoSuggest));
        public static readonly StyledProperty<bool> IsSelectAllAfterCreatedProperty =
            AvaloniaProperty.Register<AutoCompleteBox, bool>(nameof(IsSelectAllAfterCreated));
        public static readonly StyledProperty<int> MaxLinesProperty =
            AvaloniaProperty.Register<AutoCompleteBox, int>(nameof(MaxLines));

        public static readonly StyledProperty<Avalonia.Layout.HorizontalAlignment> TextAlignmentProperty =
            AvaloniaProperty.Register<AutoCompleteBox, Avalonia.Layout.HorizontalAlignment>(nameof(TextAlignment),
                Avalonia.Layout.HorizontalAlignment.Left);

        private TextBox _textBox;

        public AutoCompleteBox()
        {
            FilterMode = AutoCompleteFilterMode.StartsWith;
            MinimumPrefixLength = 1;
            MinimumPopulateDelay = TimeSpan.Zero;
        }

        protected override Type StyleKeyOverride => typeof(Avalonia.Controls.AutoCompleteBox);

        /// <summary>Whether the drop-down offers the matching values while typing.</summary>
        public bool IsAutoComplete { get => GetValue(IsAutoCompleteProperty); set => SetValue(IsAutoCompleteProperty, value); }
        /// <summary>Whether the first matching value is written into the box as the user types.</summary>
        public bool IsAutoSuggest { get => GetValue(IsAutoSuggestProperty); set => SetValue(IsAutoSuggestProperty, value); }
        /// <summary>Selects the whole text when the box is shown and gets the focus.</summary>
        public bool IsSelectAllAfterCreated { get => GetValue(IsSelectAllAfterCreatedProperty); set => SetValue(IsSelectAllAfterCreatedProperty, value); }
        /// <summary>Lines shown before the text box scrolls (0: no limit).</summary>
        public int MaxLines { get => GetValue(MaxLinesProperty); set => SetValue(MaxLinesProperty, value); }

        /// <summary>Where the text sits in the box (Left, Center, Right).</summary>
        public Avalonia.Layout.HorizontalAlignment TextAlignment { get => GetValue(TextAlignmentProperty); set => SetValue(TextAlignmentProperty, value); }

        /// <summary>The box's editable text field (null until the template is applied).</summary>
        public TextBox TextBox => _textBox;

        /// <summary>Selects the whole text.</summary>
        public void SelectAll() => _textBox?.SelectAll();

        private void ApplyTextAlignment()
        {
            if (_textBox != null)
                _textBox.TextAlignment = TextAlignment switch
                {
                    Avalonia.Layout.HorizontalAlignment.Center => Avalonia.Media.TextAlignment.Center,
                    Avalonia.Layout.HorizontalAlignment.Right => Avalonia.Media.TextAlignment.Right,
                    _ => Avalonia.Media.TextAlignment.Left
                };
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == IsAutoCompleteProperty)
            {
                // A negative prefix length turns the drop-down off.
                MinimumPrefixLength = change.GetNewValue<bool>() ? 1 : -1;
                if (!change.GetNewValue<bool>())
                    IsDropDownOpen = false;
            }
            else if (change.Property == IsAutoSuggestProperty)
                IsTextCompletionEnabled = change.GetNewValue<bool>();
            else if (change.Property == MaxLinesProperty && _textBox != null)
                _textBox.MaxLines = change.GetNewValue<int>();
            else if (change.Property == TextAlignmentProperty)
                ApplyTextAlignment();
        }

        protected override void OnApplyTemplate(Avalonia.Controls.Primitives.TemplateAppliedEventArgs e)
        {
            base.OnApplyTemplate(e);
            _textBox = e.NameScope.Find<TextBox>("PART_TextBox");
            if (_textBox != null && MaxLines > 0)
                _textBox.MaxLines = MaxLines;
            ApplyTextAlignment();
        }

        protected override void OnLoaded(RoutedEventArgs e)
        {
            base.OnLoaded(e);
            if (IsSelectAllAfterCreated && _textBox != null)
            {
                _textBox.Focus();
                _textBox.SelectAll();
            }
        }
    }
}

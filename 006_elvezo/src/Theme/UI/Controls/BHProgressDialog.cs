using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace elvezo.Theme.UI.Controls
{
    /// <summary>
    /// The app's progress dialog: a BHContentDialog showing its Content as text, a progress bar
    /// (ProgressValue, 0..100) and a second line (SubContent) under it. Close ends it as its
    /// close button does.
    /// </summary>
    public class BHProgressDialog : BHContentDialog
    {
        public static readonly StyledProperty<string> SubContentProperty =
            AvaloniaProperty.Register<BHProgressDialog, string>(nameof(SubContent));
        public static readonly StyledProperty<double> ProgressValueProperty =
            AvaloniaProperty.Register<BHProgressDialog, double>(nameof(ProgressValue));

        private readonly TextBlock _text = new TextBlock { TextWrapping = TextWrapping.Wrap };
        private readonly StackPanel _panel;

        public BHProgressDialog()
        {
            _panel = new StackPanel { Spacing = 8, MinWidth = 360 };
            _panel.Children.Add(_text);
            _panel.Children.Add(new ProgressBar { Minimum = 0, Maximum = 100, [!ProgressBar.ValueProperty] = this[!ProgressValueProperty] });
            _panel.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, [!TextBlock.TextProperty] = this[!SubContentProperty] });
            Content = _panel;
        }

        public string SubContent { get => GetValue(SubContentProperty); set => SetValue(SubContentProperty, value); }
        public double ProgressValue { get => GetValue(ProgressValueProperty); set => SetValue(ProgressValueProperty, value); }

        public void Close() => Hide();

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            // The text given as Content goes above the bar.
            if (change.Property == ContentProperty && !ReferenceEquals(change.NewValue, _panel))
            {
                _text.Text = change.NewValue?.ToString();
                Content = _panel;
            }
        }

        protected override void OnOpened()
        {
            // Callers build it hidden until it is shown.
            IsVisible = true;
            base.OnOpened();
        }
    }
}

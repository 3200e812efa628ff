/*
 * Builds a notification strip in code. The constructor lays out a docked panel with the buttons on
 * the right and the title, message, progress text and bar stacked on the left, each bound one-way
 * to the bar's own styled properties, so setting a property updates the strip. UpdateSeverity
 * combines Severity and ProgressType to choose the background tint, whether the progress bar runs
 * indeterminate, and whether it is painted red. IsOpen drives IsVisible. Hide clears IsOpen and
 * detaches the bar from a parent Panel. Close raises OnCloseEvent first and then hides.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using elvezo.Model.Enum;

namespace elvezo.Theme.UI.Controls
{
    /// <summary>How serious an info bar's message is.</summary>
    public enum MessageType
    {
        /// <summary>
        /// Informational is value 0 and so the default Severity, which gets the grey tint.
        /// </summary>
        Informational,
        Success,
        Warning,
        Error
    }

    /// <summary>
    /// The app's info bar: a strip with a title, a progress bar with its text, an optional action button and
    /// cancel / close buttons. The app adds it to the main window's info-bar panel and hides it when the job ends.
    /// </summary>
    public class BHInfoBar : Border
    {
        public static readonly StyledProperty<string> TitleProperty =
            AvaloniaProperty.Register<BHInfoBar, string>(nameof(Title));
        public static readonly StyledProperty<string> MessageProperty =
            AvaloniaProperty.Register<BHInfoBar, string>(nameof(Message));
        /// <summary>
        /// Defaults to true, so a new bar shows at once; only a later change to IsOpen touches
        /// IsVisible.
        /// </summary>
        public static readonly StyledProperty<bool> IsOpenProperty =
            AvaloniaProperty.Register<BHInfoBar, bool>(nameof(IsOpen), true);
        /// <summary>
        /// Defaults to true, so the close cross shows unless this is set false and
        /// IsVisibleCloseButton is also false.
        /// </summary>
        public static readonly StyledProperty<bool> IsClosableProperty =
            AvaloniaProperty.Register<BHInfoBar, bool>(nameof(IsClosable), true);
        public static readonly StyledProperty<MessageType> SeverityProperty =
            AvaloniaProperty.Register<BHInfoBar, MessageType>(nameof(Severity));
        public static readonly StyledProperty<double> ProgressValueProperty =
            AvaloniaProperty.Register<BHInfoBar, double>(nameof(ProgressValue));
        public static readonly StyledProperty<double> ProgressMinProperty =
            AvaloniaProperty.Register<BHInfoBar, double>(nameof(ProgressMin));
        /// <summary>
        /// With the minimum at 0 and the maximum at 100, ProgressValue reads as a percentage by
        /// default; for example, 25 fills a quarter of the bar.
        /// </summary>
        public static readonly StyledProperty<double> ProgressMaxProperty =
            AvaloniaProperty.Register<BHInfoBar, double>(nameof(ProgressMax), 100);
        public static readonly StyledProperty<string> ProgressTextProperty =
            AvaloniaProperty.Register<BHInfoBar, string>(nameof(ProgressText));
        /// <summary>
        /// Percentage is neither an error nor indeterminate, so a new bar shows a plain bar that
        /// follows its value.
        /// </summary>
        public static readonly StyledProperty<ProgressType> ProgressTypeProperty =
            AvaloniaProperty.Register<BHInfoBar, ProgressType>(nameof(ProgressType), ProgressType.Percentage);
        public static readonly StyledProperty<bool> IsVisibleCloseButtonProperty =
            AvaloniaProperty.Register<BHInfoBar, bool>(nameof(IsVisibleCloseButton));
        public static readonly StyledProperty<bool> IsVisibleCancelButtonProperty =
            AvaloniaProperty.Register<BHInfoBar, bool>(nameof(IsVisibleCancelButton));
        public static readonly StyledProperty<Control> ActionButtonProperty =
            AvaloniaProperty.Register<BHInfoBar, Control>(nameof(ActionButton));

        /// <summary>
        /// Kept as a field because UpdateSeverity restyles the bar after construction.
        /// </summary>
        private readonly ProgressBar _progress;
        private readonly ContentControl _action;

        public BHInfoBar()
        {
            Padding = new Thickness(10, 6);
            Margin = new Thickness(0, 2);
            CornerRadius = new CornerRadius(4);

            // The [!target] = this[!source] indexer binds the child's property to the bar's own
            // property, so a later change to Title appears without further code.
            var title = new TextBlock { FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center, [!TextBlock.TextProperty] = this[!TitleProperty] };
            var message = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, [!TextBlock.TextProperty] = this[!MessageProperty] };
            var progressText = new TextBlock { FontSize = 11, [!TextBlock.TextProperty] = this[!ProgressTextProperty] };
            _progress = new ProgressBar
            {
                Height = 4,
                [!RangeBase.ValueProperty] = this[!ProgressValueProperty],
                [!RangeBase.MinimumProperty] = this[!ProgressMinProperty],
                [!RangeBase.MaximumProperty] = this[!ProgressMaxProperty]
            };
            _action = new ContentControl { Margin = new Thickness(6, 0, 0, 0), [!ContentControl.ContentProperty] = this[!ActionButtonProperty] };
            // Hidden by default, because IsVisibleCancelButton defaults to false. Clicking it runs
            // the same Close as the cross, so OnCloseEvent handlers can't tell which button was
            // used.
            var cancel = new Button { Content = "Cancel", Margin = new Thickness(6, 0, 0, 0), [!IsVisibleProperty] = this[!IsVisibleCancelButtonProperty] };
            cancel.Click += (_, _) => Close();
            var close = new Button { Content = "✕", Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(6, 2) };
            close.Click += (_, _) => Close();
            // Starts hidden. The two subscriptions below set the real state at once, because
            // GetObservable pushes the current value when subscribed; with the defaults,
            // IsClosable true makes the cross visible.
            close.IsVisible = false;
            this.GetObservable(IsVisibleCloseButtonProperty).Subscribe(_ => close.IsVisible = IsVisibleCloseButton || IsClosable);
            this.GetObservable(IsClosableProperty).Subscribe(_ => close.IsVisible = IsVisibleCloseButton || IsClosable);

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            buttons.Children.Add(_action);
            buttons.Children.Add(cancel);
            buttons.Children.Add(close);
            // The buttons are added before the text. DockPanel fills its last child by default, so
            // the buttons take their own width on the right and the text stack takes the rest.
            DockPanel.SetDock(buttons, Avalonia.Controls.Dock.Right);

            var text = new StackPanel { Spacing = 2 };
            text.Children.Add(title);
            text.Children.Add(message);
            text.Children.Add(progressText);
            text.Children.Add(_progress);

            var panel = new DockPanel();
            panel.Children.Add(buttons);
            panel.Children.Add(text);
            Child = panel;
            // Default values raise no property change, so the default severity and progress type
            // are applied once here.
            UpdateSeverity();
        }

        public string Title { get => GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
        public string Message { get => GetValue(MessageProperty); set => SetValue(MessageProperty, value); }
        /// <summary>Shown while true; set false by Hide and Close.</summary>
        public bool IsOpen { get => GetValue(IsOpenProperty); set => SetValue(IsOpenProperty, value); }
        public bool IsClosable { get => GetValue(IsClosableProperty); set => SetValue(IsClosableProperty, value); }
        public MessageType Severity { get => GetValue(SeverityProperty); set => SetValue(SeverityProperty, value); }
        public double ProgressValue { get => GetValue(ProgressValueProperty); set => SetValue(ProgressValueProperty, value); }
        public double ProgressMin { get => GetValue(ProgressMinProperty); set => SetValue(ProgressMinProperty, value); }
        public double ProgressMax { get => GetValue(ProgressMaxProperty); set => SetValue(ProgressMaxProperty, value); }
        public string ProgressText { get => GetValue(ProgressTextProperty); set => SetValue(ProgressTextProperty, value); }
        /// <summary>The job shown; Error paints the bar as failed, Indeterminate / Marquee / Infinite run it without a value.</summary>
        public ProgressType ProgressType { get => GetValue(ProgressTypeProperty); set => SetValue(ProgressTypeProperty, value); }
        public bool IsVisibleCloseButton { get => GetValue(IsVisibleCloseButtonProperty); set => SetValue(IsVisibleCloseButtonProperty, value); }
        public bool IsVisibleCancelButton { get => GetValue(IsVisibleCancelButtonProperty); set => SetValue(IsVisibleCancelButtonProperty, value); }
        /// <summary>An extra button shown beside cancel / close.</summary>
        public Control ActionButton { get => GetValue(ActionButtonProperty); set => SetValue(ActionButtonProperty, value); }

        /// <summary>Raised when the user closes or cancels the bar.</summary>
        public event EventHandler OnCloseEvent;

        /// <summary>Hides the bar and takes it out of the panel that holds it.</summary>
        public void Hide()
        {
            // Setting this to false hides the bar through OnPropertyChanged. The bar is removed
            // only when its parent is a Panel; under any other parent it stays in place, hidden.
            IsOpen = false;
            (Parent as Panel)?.Children.Remove(this);
        }

        /// <summary>The user's close: tells the listeners, then hides the bar.</summary>
        public void Close()
        {
            // Raised before Hide, so handlers run while the bar is still in its panel.
            OnCloseEvent?.Invoke(this, EventArgs.Empty);
            Hide();
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            // After Hide has taken the bar out of its panel, setting IsOpen back to true makes it
            // visible again but does not put it back.
            if (change.Property == IsOpenProperty)
                IsVisible = change.GetNewValue<bool>();
            else if (change.Property == SeverityProperty || change.Property == ProgressTypeProperty)
                UpdateSeverity();
        }

        private void UpdateSeverity()
        {
            // An error comes from either property; for example, Severity Warning with ProgressType
            // Error still paints the bar red.
            var error = Severity == MessageType.Error || ProgressType == ProgressType.Error;
            // Only these four types animate without a value; any other type, including Percentage
            // and Error, follows ProgressValue.
            _progress.IsIndeterminate = ProgressType is ProgressType.Indeterminate or ProgressType.Marquee or ProgressType.Infinite or ProgressType.MarqueeWithBar;
            _progress.Foreground = error ? Brushes.IndianRed : null;
            // Error takes precedence over Warning and Success, and anything else gets grey. The
            // first argument is alpha, kept low so the tint stays translucent.
            Background = new SolidColorBrush(error ? Color.FromArgb(0x40, 0xC4, 0x2B, 0x1C)
                : Severity == MessageType.Warning ? Color.FromArgb(0x40, 0xF7, 0xB5, 0x00)
                : Severity == MessageType.Success ? Color.FromArgb(0x40, 0x0F, 0x7B, 0x0F)
                : Color.FromArgb(0x30, 0x80, 0x80, 0x80));
        }
    }
}

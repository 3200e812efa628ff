// Stand-in for FluentAvalonia 2.x ContentDialog (FluentAvalonia.UI.Controls): a dialog with a title, content and up to
// three buttons, shown modally in its own window over the given (or main) window; ShowAsync returns the pressed button.
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using FluentAvalonia.Core;
using FluentAvalonia.UI.Controls.Primitives;

namespace FluentAvalonia.UI.Controls
{
    public enum ContentDialogResult
    {
        None,
        Primary,
        Secondary
    }

    public enum ContentDialogButton
    {
        None,
        Primary,
        Secondary,
        Close
    }

    public class ContentDialogClosedEventArgs : EventArgs
    {
        internal ContentDialogClosedEventArgs(ContentDialogResult result) => Result = result;
        public ContentDialogResult Result { get; }
    }

    public class ContentDialog : ContentControl
    {
        public static readonly StyledProperty<object> TitleProperty =
            AvaloniaProperty.Register<ContentDialog, object>(nameof(Title));
        public static readonly StyledProperty<string> PrimaryButtonTextProperty =
            AvaloniaProperty.Register<ContentDialog, string>(nameof(PrimaryButtonText));
        public static readonly StyledProperty<string> SecondaryButtonTextProperty =
            AvaloniaProperty.Register<ContentDialog, string>(nameof(SecondaryButtonText));
        public static readonly StyledProperty<string> CloseButtonTextProperty =
            AvaloniaProperty.Register<ContentDialog, string>(nameof(CloseButtonText));
        public static readonly StyledProperty<bool> IsPrimaryButtonEnabledProperty =
            AvaloniaProperty.Register<ContentDialog, bool>(nameof(IsPrimaryButtonEnabled), true);
        public static readonly StyledProperty<bool> IsSecondaryButtonEnabledProperty =
            AvaloniaProperty.Register<ContentDialog, bool>(nameof(IsSecondaryButtonEnabled), true);
        public static readonly StyledProperty<ContentDialogButton> DefaultButtonProperty =
            AvaloniaProperty.Register<ContentDialog, ContentDialogButton>(nameof(DefaultButton));

        private ContentDialogHostWindow _host;
        private TaskCompletionSource<ContentDialogResult> _tcs;
        private ContentDialogResult _result;
        private Button _primaryButton, _secondaryButton, _closeButton;

        public ContentDialog()
        {
            // Template priority: a theme or style that gives the dialog its own template wins.
            SetValue(TemplateProperty, CreateDefaultTemplate(), BindingPriority.Template);
        }

        public object Title { get => GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
        public string PrimaryButtonText { get => GetValue(PrimaryButtonTextProperty); set => SetValue(PrimaryButtonTextProperty, value); }
        public string SecondaryButtonText { get => GetValue(SecondaryButtonTextProperty); set => SetValue(SecondaryButtonTextProperty, value); }
        public string CloseButtonText { get => GetValue(CloseButtonTextProperty); set => SetValue(CloseButtonTextProperty, value); }
        public bool IsPrimaryButtonEnabled { get => GetValue(IsPrimaryButtonEnabledProperty); set => SetValue(IsPrimaryButtonEnabledProperty, value); }
        public bool IsSecondaryButtonEnabled { get => GetValue(IsSecondaryButtonEnabledProperty); set => SetValue(IsSecondaryButtonEnabledProperty, value); }
        public ContentDialogButton DefaultButton { get => GetValue(DefaultButtonProperty); set => SetValue(DefaultButtonProperty, value); }

        public event TypedEventHandler<ContentDialog, EventArgs> Opened;
        /// <summary>
        /// Only Opened and Closed are raised here, and a button press closes the dialog at once.
        /// FluentAvalonia's ContentDialog also raises Closing and a click event for each button,
        /// and their handlers can cancel or defer the close.
        /// </summary>
        public event TypedEventHandler<ContentDialog, ContentDialogClosedEventArgs> Closed;

        /// <summary>Shows the dialog over the application's main window.</summary>
        public Task<ContentDialogResult> ShowAsync() => ShowAsync(null);

        /// <summary>Shows the dialog modally over <paramref name="owner"/> (or the main window when null) and
        /// completes with the button that closed it.</summary>
        public Task<ContentDialogResult> ShowAsync(TopLevel owner)
        {
            if (_tcs != null)
                throw new InvalidOperationException("The dialog is already open.");

            owner ??= FindMainWindow();
            // A dialog made hidden (IsVisible = false) until it is shown is shown here.
            IsVisible = true;
            _result = ContentDialogResult.None;
            _tcs = new TaskCompletionSource<ContentDialogResult>();
            // The dialog is hosted in a separate window of its own. It is modal when the owner is
            // a visible Window and modeless otherwise. FluentAvalonia instead shows ContentDialog
            // as an overlay inside the owner's top level.
            _host = new ContentDialogHostWindow(this);
            _host.Opened += (_, _) =>
            {
                FocusDefaultButton();
                OnOpened();
            };
            _host.Closed += (_, _) => Finish();

            if (owner is Window window && window.IsVisible)
                _host.ShowDialog(window);
            else
                _host.Show();
            return _tcs.Task;
        }

        /// <summary>Closes the dialog with <see cref="ContentDialogResult.None"/>.</summary>
        public void Hide() => Hide(ContentDialogResult.None);

        private void Hide(ContentDialogResult result)
        {
            if (_host == null)
                return;
            _result = result;
            var host = _host;
            _host = null;
            host.Close();
        }

        protected virtual void OnOpened() => Opened?.Invoke(this, EventArgs.Empty);
        protected virtual void OnClosed(ContentDialogClosedEventArgs args) => Closed?.Invoke(this, args);

        protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
        {
            base.OnApplyTemplate(e);
            _primaryButton = Hook(e.NameScope.Find<Button>("PrimaryButton"), ContentDialogButton.Primary);
            _secondaryButton = Hook(e.NameScope.Find<Button>("SecondaryButton"), ContentDialogButton.Secondary);
            _closeButton = Hook(e.NameScope.Find<Button>("CloseButton"), ContentDialogButton.Close);
        }

        private Button Hook(Button button, ContentDialogButton kind)
        {
            if (button != null)
                button.Click += (_, _) => OnButtonPressed(kind);
            return button;
        }

        private void OnButtonPressed(ContentDialogButton kind) => Hide(kind switch
        {
            ContentDialogButton.Primary => ContentDialogResult.Primary,
            ContentDialogButton.Secondary => ContentDialogResult.Secondary,
            _ => ContentDialogResult.None
        });

        private void FocusDefaultButton()
        {
            var button = DefaultButton switch
            {
                ContentDialogButton.Primary => _primaryButton,
                ContentDialogButton.Secondary => _secondaryButton,
                ContentDialogButton.Close => _closeButton,
                _ => null
            };
            button?.Focus();
        }

        private void Finish()
        {
            _host = null;
            var tcs = _tcs;
            _tcs = null;
            var result = _result;
            OnClosed(new ContentDialogClosedEventArgs(result));
            tcs?.TrySetResult(result);
        }

        private static TopLevel FindMainWindow()
        {
            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
                return desktop.Windows.FirstOrDefault(w => w.IsActive) ?? desktop.MainWindow;
            return null;
        }

        /// <summary>
        /// This layout is built in code and only approximates FluentAvalonia's own ContentDialog
        /// theme. OnApplyTemplate relies on the three buttons being registered under these names.
        /// </summary>
        private static IControlTemplate CreateDefaultTemplate() =>
            new FuncControlTemplate<ContentDialog>((dialog, scope) =>
            {
                var title = new ContentPresenter
                {
                    Name = "TitlePresenter",
                    FontSize = 20,
                    FontWeight = FontWeight.SemiBold,
                    Margin = new Thickness(0, 0, 0, 12),
                    [!ContentPresenter.ContentProperty] = dialog[!TitleProperty]
                };
                dialog.GetObservable(TitleProperty).Subscribe(new ActionObserver<object>(t => title.IsVisible = t != null));
                DockPanel.SetDock(title, Dock.Top);

                var buttons = new UniformGrid { Rows = 1, Margin = new Thickness(0, 24, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
                DockPanel.SetDock(buttons, Dock.Bottom);
                buttons.Children.Add(MakeButton(dialog, scope, "PrimaryButton", PrimaryButtonTextProperty, IsPrimaryButtonEnabledProperty, ContentDialogButton.Primary));
                buttons.Children.Add(MakeButton(dialog, scope, "SecondaryButton", SecondaryButtonTextProperty, IsSecondaryButtonEnabledProperty, ContentDialogButton.Secondary));
                buttons.Children.Add(MakeButton(dialog, scope, "CloseButton", CloseButtonTextProperty, null, ContentDialogButton.Close));

                var content = new ScrollViewer
                {
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    Content = new ContentPresenter
                    {
                        Name = "PART_ContentPresenter",
                        [!ContentPresenter.ContentProperty] = dialog[!ContentProperty],
                        [!ContentPresenter.ContentTemplateProperty] = dialog[!ContentTemplateProperty]
                    }
                };

                var panel = new DockPanel { Margin = new Thickness(24), MinWidth = 320, MaxWidth = 800 };
                panel.Children.Add(title);
                panel.Children.Add(buttons);
                panel.Children.Add(content);
                return new Border
                {
                    [!Border.BackgroundProperty] = dialog[!BackgroundProperty],
                    Child = panel
                };
            });

        private static Button MakeButton(ContentDialog dialog, INameScope scope, string name, StyledProperty<string> textProperty,
            StyledProperty<bool> enabledProperty, ContentDialogButton kind)
        {
            var button = new Button
            {
                Name = name,
                Margin = new Thickness(4, 0, 0, 0),
                MinWidth = 100,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                IsCancel = kind == ContentDialogButton.Close,
                [!ContentControl.ContentProperty] = dialog[!textProperty]
            };
            dialog.GetObservable(textProperty).Subscribe(new ActionObserver<string>(t => button.IsVisible = !string.IsNullOrEmpty(t)));
            if (enabledProperty != null)
                button[!InputElement.IsEnabledProperty] = dialog[!enabledProperty];
            dialog.GetObservable(DefaultButtonProperty).Subscribe(new ActionObserver<ContentDialogButton>(d =>
            {
                button.IsDefault = d == kind;
                button.Classes.Set("accent", d == kind);
            }));
            scope.Register(name, button);
            return button;
        }
    }
}

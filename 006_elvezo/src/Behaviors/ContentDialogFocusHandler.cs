/*
 * Attaches to a BHContentDialog and, as focus enters or leaves it, sets the shared Utils.HasFocus
 * flag, switches the text-box gestures in the main window's key binding service, forwards the
 * event to an optional IFocusHandler and writes a log line. It repeats TextBoxGotFocusHandler step
 * for step, so both behaviors feed the same global flag and gesture state, and whichever focus
 * event arrives last decides that state.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Xaml.Interactivity;
using elvezo.Helper;
using elvezo.Theme.UI.Controls;
using elvezo.ViewModels;

namespace elvezo.Behaviors;

public class ContentDialogFocusHandler : Behavior<BHContentDialog>
{
    public static readonly StyledProperty<object?> ContextProperty =
        AvaloniaProperty.Register<ContentDialogFocusHandler, object?>(nameof(Context));

    public static readonly StyledProperty<IFocusHandler?> HandlerProperty =
        AvaloniaProperty.Register<ContentDialogFocusHandler, IFocusHandler?>(nameof(Handler));

    public object? Context
    {
        get => GetValue(ContextProperty);
        set => SetValue(ContextProperty, value);
    }

    public IFocusHandler? Handler
    {
        get => GetValue(HandlerProperty);
        set => SetValue(HandlerProperty, value);
    }

    protected override void OnAttached()
    {
        base.OnAttached();
        // The handlers are registered on the dialog rather than on each child, so focus changes in
        // any descendant reach them as the events route through the dialog.
        AssociatedObject.AddHandler(
            InputElement.GotFocusEvent,
            AssociatedObject_GotFocus,
            RoutingStrategies.Bubble | RoutingStrategies.Tunnel);
        AssociatedObject.AddHandler(
            InputElement.LostFocusEvent,
            AssociatedObject_LostFocus,
            RoutingStrategies.Bubble | RoutingStrategies.Tunnel);
    }

    protected override void OnDetaching()
    {
        base.OnDetaching();
        // Both handlers are removed so that a detached behavior stops toggling the global flag and
        // gestures.
        AssociatedObject.RemoveHandler(InputElement.GotFocusEvent, AssociatedObject_GotFocus);
        AssociatedObject.RemoveHandler(InputElement.LostFocusEvent, AssociatedObject_LostFocus);
    }

    private void AssociatedObject_GotFocus(object? sender, GotFocusEventArgs e)
    {
        Utils.HasFocus = true;
        MainWindowViewModel.Instance.KeyBindingService.ResetGestureForTextBox();
        Handler?.GotFocus(sender, e);
        elvezo.Helper.Utils.DeepLogWrite("ContentDialog got focus");
    }

    private void AssociatedObject_LostFocus(object? sender, RoutedEventArgs e)
    {
        Utils.HasFocus = false;
        MainWindowViewModel.Instance.KeyBindingService.SetGestureForTextBox();
        Handler?.LostFocus(sender, e);
        elvezo.Helper.Utils.DeepLogWrite("ContentDialog lost focus");
    }
}

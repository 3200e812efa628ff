/*
 * Attaches to a TextBox and, as it gains or loses focus, sets the shared Utils.HasFocus flag and
 * forwards the event to an optional IFocusHandler, then logs it. It also calls
 * ResetGestureForTextBox on focus and SetGestureForTextBox on blur in the main window's key
 * binding service. ContentDialogFocusHandler runs the same steps, so focus moving between a text
 * box and a dialog updates one shared state.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Xaml.Interactivity;
using elvezo.Helper;
using elvezo.ViewModels;

namespace elvezo.Behaviors;

public class TextBoxGotFocusHandler : Behavior<Avalonia.Controls.TextBox>
{
    public static readonly StyledProperty<object?> ContextProperty =
        AvaloniaProperty.Register<TextBoxGotFocusHandler, object?>(nameof(Context));

    public static readonly StyledProperty<IFocusHandler?> HandlerProperty =
        AvaloniaProperty.Register<TextBoxGotFocusHandler, IFocusHandler?>(nameof(Handler));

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
        // Both handlers must be unhooked on detach, or the flag and gestures would keep changing
        // for a text box no longer tied to this behavior.
        AssociatedObject.RemoveHandler(InputElement.GotFocusEvent, AssociatedObject_GotFocus);
        AssociatedObject.RemoveHandler(InputElement.LostFocusEvent, AssociatedObject_LostFocus);
    }

    private void AssociatedObject_GotFocus(object? sender, GotFocusEventArgs e)
    {
        // The flag is set before the IFocusHandler call, so the handler already sees HasFocus as
        // true; the lost-focus path likewise clears it first.
        Utils.HasFocus = true;
        MainWindowViewModel.Instance.KeyBindingService.ResetGestureForTextBox();
        Handler?.GotFocus(sender, e);
        elvezo.Helper.Utils.DeepLogWrite("Textbox got focus");
    }

    private void AssociatedObject_LostFocus(object? sender, RoutedEventArgs e)
    {
        Utils.HasFocus = false;
        MainWindowViewModel.Instance.KeyBindingService.SetGestureForTextBox();
        Handler?.LostFocus(sender, e);
        elvezo.Helper.Utils.DeepLogWrite("Textbox lost focus");
    }
}

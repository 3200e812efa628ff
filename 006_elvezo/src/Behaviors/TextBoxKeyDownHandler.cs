/*
 * Intercepts key presses on a TextBox in the tunnelling phase, before the box itself reacts. It
 * marks Return, Enter and Escape as handled and then passes every key to an optional
 * IKeyDownHandler.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Xaml.Interactivity;

namespace elvezo.Behaviors;

public class TextBoxKeyDownHandler : Behavior<Avalonia.Controls.TextBox>
{
    public static readonly StyledProperty<object?> ContextProperty =
        AvaloniaProperty.Register<TextBoxKeyDownHandler, object?>(nameof(Context));

    public static readonly StyledProperty<IKeyDownHandler?> HandlerProperty =
        AvaloniaProperty.Register<TextBoxKeyDownHandler, IKeyDownHandler?>(nameof(Handler));

    public object? Context
    {
        get => GetValue(ContextProperty);
        set => SetValue(ContextProperty, value);
    }

    public IKeyDownHandler? Handler
    {
        get => GetValue(HandlerProperty);
        set => SetValue(HandlerProperty, value);
    }

    protected override void OnAttached()
    {
        base.OnAttached();
        AssociatedObject.AddHandler(
            InputElement.KeyDownEvent,
            AssociateObject_KeyDown,
            RoutingStrategies.Tunnel);
    }

    protected override void OnDetaching()
    {
        base.OnDetaching();
        AssociatedObject.RemoveHandler(InputElement.KeyDownEvent, AssociateObject_KeyDown);
    }

    private void AssociateObject_KeyDown(object? sender, KeyEventArgs e)
    {
        // Marking these keys handled stops later handlers that skip handled events from acting on
        // them. The IKeyDownHandler still gets the event, with Handled already true for these
        // keys.
        if(e.Key == Key.Return || e.Key == Key.Enter || e.Key == Key.Escape)
            e.Handled = true;
        Handler?.KeyDown(sender, e);
    }
}

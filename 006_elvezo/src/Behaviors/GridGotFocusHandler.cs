/*
 * Attaches to a Grid and, as focus enters or leaves it or any descendant, sets the shared
 * Utils.HasFocus flag, switches the delete gesture in the main window's key binding service and
 * forwards the event to an optional IFocusHandler. Unlike the text-box and dialog behaviors, it
 * sets a gesture on gaining focus and resets it on losing focus, and it writes no log.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Xaml.Interactivity;

namespace elvezo.Behaviors;

using Avalonia;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Xaml.Interactivity;
using global::elvezo.ViewModels;

public class GridGotFocusHandler : Behavior<Avalonia.Controls.Grid>
{
    public static readonly StyledProperty<object?> ContextProperty =
        AvaloniaProperty.Register<GridGotFocusHandler, object?>(nameof(Context));

    public static readonly StyledProperty<IFocusHandler?> HandlerProperty =
        AvaloniaProperty.Register<GridGotFocusHandler, IFocusHandler?>(nameof(Handler));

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
        // Unhooking both handlers keeps a detached behavior from changing the delete gesture.
        AssociatedObject.RemoveHandler(InputElement.GotFocusEvent, AssociatedObject_GotFocus);
        AssociatedObject.RemoveHandler(InputElement.LostFocusEvent, AssociatedObject_LostFocus);
    }

    private void AssociatedObject_GotFocus(object? sender, GotFocusEventArgs e)
    {
        Utils.HasFocus = true;
        // The sender is the grid this handler was added to, so the gesture change runs whenever
        // the event routes through it.
        var grid = sender as Avalonia.Controls.Grid;
        if(grid is not null)
        {
            MainWindowViewModel.Instance.KeyBindingService.SetDelGesture();
        }
        Handler?.GotFocus(sender, e);
    }

    private void AssociatedObject_LostFocus(object? sender, RoutedEventArgs e)
    {
        // The flag is cleared before the handler runs, so an IFocusHandler that reads
        // Utils.HasFocus here sees false.
        Utils.HasFocus = false;
        var grid = sender as Avalonia.Controls.Grid;
        if(grid is not null)
        {
            MainWindowViewModel.Instance.KeyBindingService.ResetDelGesture();
        }
        Handler?.LostFocus(sender, e);
    }
}

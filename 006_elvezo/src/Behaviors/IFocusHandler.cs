/*
 * Callbacks that the behaviors forward focus and key-down events to, passing on the sender and
 * args they received.
 */
using Avalonia.Input;
using Avalonia.Interactivity;

namespace elvezo.Behaviors;

public interface IFocusHandler
{
    void GotFocus(object? sender, GotFocusEventArgs e);
    void LostFocus(object? sender, RoutedEventArgs e);
}

public interface IKeyDownHandler
{
    void KeyDown(object? sender, KeyEventArgs e);
}

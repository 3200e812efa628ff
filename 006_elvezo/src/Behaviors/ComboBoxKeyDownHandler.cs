/*
 * Adds type-ahead to an open ComboBox dropdown: a letter key moves keyboard focus to the next item
 * whose text starts with that letter, and Return selects the focused item and closes the dropdown.
 * OnAttached subscribes the KeyDown handler in the tunnelling phase and records the starting
 * index, and OnDetaching unsubscribes it. The handler searches the items in a cycle, starting
 * after the last index reached by typing, which is kept in _curSelPos. It marks the key handled
 * only for letters and Return, and only while the dropdown is open and has items.
 */
using System;
using System.Linq;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Xaml.Interactivity;

namespace elvezo.Behaviors;

/// <summary>
/// KeyDown behaviour for a ComboBox: typing a letter moves to the next matching item.
/// </summary>
public class ComboBoxKeyDownHandler : Behavior<ComboBox>
{
    public static readonly StyledProperty<object?> ContextProperty =
        AvaloniaProperty.Register<ComboBoxKeyDownHandler, object?>(nameof(Context));

    public static readonly StyledProperty<IKeyDownHandler?> HandlerProperty =
        AvaloniaProperty.Register<ComboBoxKeyDownHandler, IKeyDownHandler?>(nameof(Handler));

    /// <summary>
    /// Context
    /// </summary>
    public object? Context
    {
        get => GetValue(ContextProperty);
        set => SetValue(ContextProperty, value);
    }

    /// <summary>
    /// Handler
    /// </summary>
    public IKeyDownHandler? Handler
    {
        get => GetValue(HandlerProperty);
        set => SetValue(HandlerProperty, value);
    }

    protected override void OnAttached()
    {
        base.OnAttached();
        // Tunnel routing lets this handler see the key before the ComboBox and its items do, so
        // setting Handled at the end keeps the control's own key handling from acting on it.
        AssociatedObject?.AddHandler(InputElement.KeyDownEvent, AssociatedObject_KeyDown, RoutingStrategies.Tunnel);
        // SelectedIndex is -1 when nothing is selected, so the first search then starts at item 0
        // and covers every item.
        _curSelPos = AssociatedObject!.SelectedIndex;
    }

    protected override void OnDetaching()
    {
        base.OnDetaching();
        AssociatedObject?.RemoveHandler(InputElement.KeyDownEvent, AssociatedObject_KeyDown);
    }

    // Index of the item last reached by typing.
    int _curSelPos;

    private bool CanFocus(Control control)
    {
        return control.Focusable && control.IsEffectivelyEnabled && control.IsVisible;
    }

    /// <summary>
    /// Shift is not among the excluded modifiers, so Shift plus a letter searches the same as the
    /// letter alone.
    /// </summary>
    private void AssociatedObject_KeyDown(object? sender, KeyEventArgs e)
    {
        // early exit for meta keys
        if (e.KeyModifiers.HasFlag(KeyModifiers.Alt) ||
            e.KeyModifiers.HasFlag(KeyModifiers.Control) ||
            e.KeyModifiers.HasFlag(KeyModifiers.Meta)) return;
        
        
        if (sender is ComboBox source)
        {
            // early exit for empty ComboBox
            if (source.ItemCount == 0) return; 
            
            // early exit for closed dropdown (consume nothing)
            if (!source.IsDropDownOpen) return;
            
            // early exit for unwanted keys (consume nothing)
            
            switch (e.Key)
            {
                case Key.A when e.KeyModifiers.HasFlag(KeyModifiers.None):
                case Key.B when e.KeyModifiers.HasFlag(KeyModifiers.None):
                case Key.C when e.KeyModifiers.HasFlag(KeyModifiers.None):
                case Key.D when e.KeyModifiers.HasFlag(KeyModifiers.None):
                case Key.E when e.KeyModifiers.HasFlag(KeyModifiers.None):
                case Key.F when e.KeyModifiers.HasFlag(KeyModifiers.None):
                case Key.G when e.KeyModifiers.HasFlag(KeyModifiers.None):
                case Key.H when e.KeyModifiers.HasFlag(KeyModifiers.None):
                case Key.I when e.KeyModifiers.HasFlag(KeyModifiers.None):
                case Key.J when e.KeyModifiers.HasFlag(KeyModifiers.None):
                case Key.K when e.KeyModifiers.HasFlag(KeyModifiers.None):
                case Key.L when e.KeyModifiers.HasFlag(KeyModifiers.None):
                case Key.M when e.KeyModifiers.HasFlag(KeyModifiers.None):
                case Key.N when e.KeyModifiers.HasFlag(KeyModifiers.None):
                case Key.O when e.KeyModifiers.HasFlag(KeyModifiers.None):
                case Key.P when e.KeyModifiers.HasFlag(KeyModifiers.None):
                case Key.Q when e.KeyModifiers.HasFlag(KeyModifiers.None):
                case Key.R when e.KeyModifiers.HasFlag(KeyModifiers.None):
                case Key.S when e.KeyModifiers.HasFlag(KeyModifiers.None):
                case Key.T when e.KeyModifiers.HasFlag(KeyModifiers.None):
                case Key.U when e.KeyModifiers.HasFlag(KeyModifiers.None):
                case Key.V when e.KeyModifiers.HasFlag(KeyModifiers.None):
                case Key.W when e.KeyModifiers.HasFlag(KeyModifiers.None):
                case Key.X when e.KeyModifiers.HasFlag(KeyModifiers.None):
                case Key.Y when e.KeyModifiers.HasFlag(KeyModifiers.None):
                case Key.Z when e.KeyModifiers.HasFlag(KeyModifiers.None):
                case Key.Return:
                    break;
                default:
                    return;
            }

            if (e.Key is >= Key.A and <= Key.Z)
            {
                // The key name is the single letter "A" to "Z", matched against the start of each
                // item ignoring case.
                var typeString = e.Key.ToString();
                
                // The search starts after the current position and wraps around; it skips the
                // current item itself unless there is none. With 5 items and _curSelPos 3 it
                // checks 4, 0, 1, 2; with _curSelPos -1 it checks 0 to 4.
                var cnt = (_curSelPos + 1) % source.ItemCount;
                var steps = _curSelPos >= 0 ? source.ItemCount - 1 : source.ItemCount;

                while (steps-- > 0)
                {
                    // The search stops at the first item that is not a string, so a list of
                    // non-string objects never matches.
                    if (source.Items.ElementAtOrDefault(cnt) is not string item) break;
                    
                    if (item.StartsWith(typeString, StringComparison.OrdinalIgnoreCase))
                    {
                        _curSelPos = cnt;

                        // ScrollIntoView runs first so that the item's container is in the panel
                        // to be found. Only focus moves, to the container whose DataContext is the
                        // item; SelectedItem stays unchanged until Return.
                        source.ScrollIntoView(item);
                        var target = source.Presenter?.Panel?.Children.Where(x => Equals(x.DataContext, item))
                            .FirstOrDefault();
                        target?.Focus(NavigationMethod.Directional);

                        break;
                    }

                    cnt = (cnt + 1) % source.ItemCount;
                }
                
            }
            else if (e.Key == Key.Return)
            {
                // Return commits whichever item container has focus; if none has focus, nothing is
                // selected, but the key is still marked handled.
                foreach (Control child in source.Presenter?.Panel?.Children!)
                {
                    if (child.IsFocused)
                    {
                        source.SelectedItem = child.DataContext;
                        source.IsDropDownOpen = false;
                        break;
                    }
                }
            }
            
            e.Handled = true;
        }
    }
}

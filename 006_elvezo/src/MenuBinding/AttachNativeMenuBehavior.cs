/*
 * Puts a NativeMenu onto the TopLevel window that hosts the attached visual. OnAttached applies
 * the menu at once if the visual already has a TopLevel root. It then waits for the first
 * AttachedToVisualTree event and applies the menu again, so a behavior attached before its visual
 * joins a window still sets the menu. A null Menu is skipped both times.
 */
using System;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Avalonia.Xaml.Interactivity;

namespace elvezo.MenuBinding;

public class AttachNativeMenuBehavior : Behavior<Visual>
{
    public static readonly DirectProperty<AttachNativeMenuBehavior, NativeMenu> MenuProperty =
        AvaloniaProperty.RegisterDirect<AttachNativeMenuBehavior, NativeMenu>(
            nameof(Menu),
            o => o.Menu,
            (o, v) => o.Menu = v);

    private NativeMenu _menu;

    public NativeMenu Menu
    {
        get => _menu;
        set => SetAndRaise(MenuProperty, ref _menu, value);
    }

    protected override void OnAttached()
    {
        base.OnAttached();

        if (this.Menu != null)
        {
            if (this.AssociatedObject.GetVisualRoot() is TopLevel top)
            {
                // allow procedural-ability
                NativeMenu.SetMenu(top, this.Menu);
            }
        }

        // Take(1) limits this to the first attachment, so later re-attachments to another tree do
        // not reassign the menu.
        Observable.FromEventPattern(this.AssociatedObject, nameof(Visual.AttachedToVisualTree)).Take(1).Subscribe(x =>
        {
            // reapply changes in UI
            if (this.Menu != null)
            {
                if (this.AssociatedObject.GetVisualRoot() is TopLevel top)
                {
                    NativeMenu.SetMenu(top, this.Menu);
                }
            }
        });
    }
}

/*
 * Keeps a NativeMenu's Items in step with a bound list. Whenever the Items property is assigned,
 * the menu is emptied and refilled from that list in order.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Xaml.Interactivity;
using ReactiveUI;
using System.Collections.Generic;

namespace elvezo.MenuBinding;

public class BindNativeMenuBehavior : Behavior<NativeMenu>
{
    public static readonly DirectProperty<BindNativeMenuBehavior, IList<NativeMenuItemBase>> ItemsProperty =
        AvaloniaProperty.RegisterDirect<BindNativeMenuBehavior, IList<NativeMenuItemBase>>(
            nameof(Items),
            o => o.Items,
            (o, v) => o.Items = v);

    private IList<NativeMenuItemBase> _items;

    public IList<NativeMenuItemBase> Items
    {
        get => _items;
        set => SetAndRaise(ItemsProperty, ref _items, value);
    }

    protected override void OnAttached()
    {
        base.OnAttached();

        // WhenAnyValue also fires at once with the current value, so the menu is filled on attach.
        // It reacts only to the property being replaced, not to adds or removes inside the same
        // list. A null list leaves the menu empty.
        this.WhenAnyValue(x => x.Items).Subscribe(x =>
        {
            this.AssociatedObject?.Items.Clear();

            if (Items != null)
            {
                foreach (var i in Items)
                {
                    this.AssociatedObject?.Items.Add(i);
                }
            }
        });
    }

    protected override void OnDetaching()
    {
        base.OnDetaching();
    }
}

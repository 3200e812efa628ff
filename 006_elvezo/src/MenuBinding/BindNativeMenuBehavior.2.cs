/*
 * Mirrors a bindable list of native menu items into the NativeMenu this behavior is attached to.
 * Once attached, it watches Items through ReactiveUI's WhenAnyValue. On the current value and on
 * each later reassignment, it empties the menu and re-adds every entry in order. Changes made
 * inside the same list are not observed, and a null list leaves the menu empty.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Xaml.Interactivity;
using System.Collections;
using System.Collections.Generic;
using System;
using ReactiveUI;

namespace elvezo.MenuBinding
{
    public class BindNativeMenuBehavior : Behavior<NativeMenu>
    {
        public static readonly DirectProperty<BindNativeMenuBehavior, IList<NativeMenuItemBase>?> ItemsProperty =
        AvaloniaProperty.RegisterDirect<BindNativeMenuBehavior, IList<NativeMenuItemBase>?>(
            nameof(Items),
            o => o.Items,
            (o, v) => o.Items = v);

        IList<NativeMenuItemBase>? _items;

        public IList<NativeMenuItemBase>? Items
        {
            get => _items;
            set => SetAndRaise(ItemsProperty, ref _items, value);
        }

        protected override void OnAttached()
        {
            base.OnAttached();

            this.WhenAnyValue(x => x.Items)
                .Subscribe(x =>
                           {
                               // Clearing first stops entries from piling up across reassignments.
                               // The null-conditional skips all work while no menu is attached.
                               AssociatedObject?.Items.Clear();

                               if (Items != null)
                               {
                                   foreach (var i in Items)
                                   {
                                       AssociatedObject?.Items.Add(i);
                                   }
                               }
                           });
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
        }
    }
}

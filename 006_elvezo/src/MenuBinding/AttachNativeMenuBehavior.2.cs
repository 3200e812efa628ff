using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;
using Avalonia.Xaml.Interactivity;
using System.Reactive.Linq;

namespace elvezo.MenuBinding
{
    public class AttachNativeMenuBehavior : Behavior<Avalonia.Visual>
    {
        /// <summary>
        /// Backing field for the Menu direct property.
        /// </summary>
        NativeMenu _menu;

        public static readonly DirectProperty<AttachNativeMenuBehavior, NativeMenu> MenuProperty =
        AvaloniaProperty.RegisterDirect<AttachNativeMenuBehavior, NativeMenu>(
            nameof(Menu),
            o => o.Menu,
            (o, v) => o.Menu = v);

        public NativeMenu Menu
        {
            get => _menu;
            set => SetAndRaise(MenuProperty, ref _menu, value);
        }

        /// <summary>
        /// Covers a behavior added after the control is already in the tree; a control not yet in a
        /// tree has no TopLevel, so nothing is set.
        /// </summary>
        protected override void OnAttached()
        {
            base.OnAttached();

            // If we get the menu before it's attached set the menu now
            if (Menu != null)
            {
                if (AssociatedObject.GetVisualRoot() is TopLevel topLevel)
                {
                    NativeMenu.SetMenu(topLevel, Menu);
                }
            }

            // Only the first attach is handled; because of Take(1), a later re-parent does not set
            // the menu again.
            Observable
                .FromEventPattern(AssociatedObject, nameof(Visual.AttachedToVisualTree))
                .Take(1)
                .Subscribe(x =>
                {
                    // TopLevel only gets created/set after this event and also if it's re-parented, so we need to
                    // set it again to reflect this change
                    if (Menu != null)
                    {
                        if (AssociatedObject.GetVisualRoot() is TopLevel topLevel)
                        {
                            NativeMenu.SetMenu(topLevel, Menu);
                        }
                    }
                });
        }
    }
}

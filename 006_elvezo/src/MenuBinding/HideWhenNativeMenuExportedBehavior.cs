/*
 * Hides the attached visual when it first joins a visual tree whose top-level root reports a
 * natively exported menu.
 */
using System;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;
using Avalonia.Xaml.Interactivity;

namespace elvezo.MenuBinding;

public class HideWhenNativeMenuExportedBehavior : Behavior<Visual>
{
    protected override void OnAttached()
    {
        base.OnAttached();

        // Take(1) checks only the first attachment, so a later reattachment neither re-evaluates
        // the export flag nor restores visibility.
        Observable.FromEventPattern(AssociatedObject!, "AttachedToVisualTree").Take(1).Subscribe(x =>
        {
            var topLevel = AssociatedObject!.GetVisualRoot() as TopLevel;
            if (topLevel is not null && NativeMenu.GetIsNativeMenuExported(topLevel))
            {
                AssociatedObject!.IsVisible = false;
            }
        });
    }
}

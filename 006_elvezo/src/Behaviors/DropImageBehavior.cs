/*
 * Lets a control accept drag-and-drop for images. While something is dragged over it, it narrows
 * the offered effect and rejects data that is neither text nor file names, then hands both the
 * drag-over and the drop to the shared DetailsViewModel.
 */
using System;
using Avalonia;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Xaml.Interactivity;
using elvezo.ViewModels.Tools;

namespace elvezo.Behaviors;

public class DropImageBehavior : Behavior<Avalonia.Controls.Control>
{
    protected override void OnAttached()
    {
        base.OnAttached();
        AssociatedObject.AddHandler(DragDrop.DropEvent, AssociatedObject_Drop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AssociatedObject.AddHandler(DragDrop.DragOverEvent, AssociatedObject_Drag, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    protected override void OnDetaching()
    {
        base.OnDetaching();
        AssociatedObject.RemoveHandler(DragDrop.DropEvent, AssociatedObject_Drop);
        AssociatedObject.RemoveHandler(DragDrop.DragOverEvent, AssociatedObject_Drag);
    }

    private void AssociatedObject_Drag(object? sender, DragEventArgs e)
    {
        if(e.Source is Avalonia.Controls.Control control && control is not null)
        {
            // Masks the effects down to Copy only: a source offering Copy|Move yields Copy, and
            // one offering only Move yields None.
            e.DragEffects &= DragDropEffects.Copy;
        }

        if(!e.Data.Contains(DataFormats.Text) && !e.Data.Contains(DataFormats.FileNames))
        {
            e.DragEffects = DragDropEffects.None;
        }
        // This call still runs after None has been set, so the view model sees every drag-over.
        DetailsViewModel.Instance.HandleDragEnterForImage(e);
   }

    private void AssociatedObject_Drop(object? sender, DragEventArgs e)
    {
        DetailsViewModel.Instance.HandleImageDrop(e);
    }
}

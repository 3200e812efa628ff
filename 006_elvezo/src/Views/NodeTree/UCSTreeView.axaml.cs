/*
 * Turns drags onto the category tree into category assignments. The constructor registers the drop
 * and drag-over handlers on this control, so events raised on any node inside the tree's templates
 * reach one place. OnDragOver shows a copy effect unless the drag began in the waveform view.
 * OnDrop collects either dropped file paths or result IDs from a text payload, finds the node
 * under the pointer through its DataContext, and has MainWindowViewModel apply that category or
 * subcategory on the main-thread scheduler.
 */
using System;
using System.Collections.Generic;

using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Platform.Storage;

using elvezo.Models.NodeTree;
using elvezo.Model.Interface;
using elvezo.Helper;

using elvezo.ViewModels.Documents;
using elvezo.ViewModels;

using System.Reactive.Concurrency;
using ReactiveUI;

namespace elvezo.Views.NodeTree;

public partial class UCSTreeView : GlobalUserControl
{

    public UCSTreeView()
    {
        InitializeComponent();
        SetupDnD();
    }

    private void MoreOptionMenu_Opened(object? sender, EventArgs e)
    {
        // The flyout's Target is the button that opened it, and that button's DataContext is the
        // tree item whose more-option flag is set.
        if (sender is not MenuFlyout flyout) return;
        if (flyout.Target is not Button flyoutButton) return;
        var item = flyoutButton.DataContext as IChildItemBase;
        item!.IsVisibleMoreOption = true;
    }

    private void MoreOptionMenu_Closed(object? sender, EventArgs e)
    {
        if (sender is not MenuFlyout flyout) return;
        if (flyout.Target is not Button flyoutButton) return;
        if (flyoutButton.DataContext is not IChildItemBase item) return;
    }

    private void TextBox_KeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
        }
    }

    //Drag and Drop
    private void SetupDnD()
    {
        // Bubble lets drops on template children such as the TextBlock or Image reach this
        // handler, and Direct covers drops on the control itself.
        AddHandler(
            DragDrop.DropEvent,
            OnDrop,
            RoutingStrategies.Direct | RoutingStrategies.Bubble
        );

        AddHandler(
            DragDrop.DragOverEvent,
            OnDragOver,
            RoutingStrategies.Direct | RoutingStrategies.Bubble
        );
    }

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        // A drag that began in the waveform view gets no effect, so the cursor shows it cannot
        // land here.
        if (MainWindowViewModel.Instance.IsDnDFromWaveform)
        {
            e.DragEffects = DragDropEffects.None;
            return;
        }

        if (e.Source is Control target)
            e.DragEffects = DragDropEffects.Copy;
    }

    private void OnDrop(object? sender, DragEventArgs e)
    {
        ResultsViewModel.Instance.IsFromUCS = true;

        // On platforms other than macOS, an OLE data object ends the drop here, before any files
        // or IDs are read.
        if (e.Data.GetType().ToString().Contains("OleDataObject") && !Utils.IsMacOS())
        {
            //This is workaround for Windows
            return;
        }

        if (MainWindowViewModel.Instance.IsDnDFromWaveform)
        {
            //Ignore drag and drop events from waveform view
            return;
        }

        List<string> sfiles = new List<String>();
        List<long> sIds = new List<long>();
        // Keeps only the Copy effect, and only if the drag source offered it.
        e.DragEffects &= DragDropEffects.Copy;

        var extension = e.Data.GetText();

        if (e.Data.Contains(DataFormats.Files))
        {
            var files = e.Data.GetFiles() ?? Array.Empty<IStorageItem>();
            foreach (var file in files)
            {
                if (file is not IStorageFile)
                {
                    continue;
                }

                // A file URI with no named host uses its unescaped AbsolutePath; one with a host,
                // such as a network share, takes LocalPath so the host stays in the path.
                string test = Utils.UnescapeDataString(file.Path.AbsolutePath);
                if (file.Path.HostNameType != UriHostNameType.Basic)
                {
                    test = file.Path.LocalPath;
                }
                sfiles.Add(test);
            }
        }
        else if (e.Data.Contains(DataFormats.Text))
        {
            var items = e.Data.GetText();

            if (items.StartsWith("ResultsList---"))
            {
                // For "ResultsList---12---34" the split gives ["ResultsList","12","34"], and the
                // loop from index 1 adds 12 and 34; a non-numeric segment makes Int64.Parse throw.
                string[] words = items.Split("---", StringSplitOptions.RemoveEmptyEntries);
                for (int i = 1; i < words.Length; i++)
                {
                    sIds.Add(Int64.Parse(words[i]));
                }
            }
        }

        // e.Source is the element under the pointer, and its DataContext is the UCSRoot or UCSItem
        // bound by the templates; nothing is applied when no files or IDs were gathered.
        if (e.Source is Control { DataContext: not null } c && (sfiles.Count > 0 || sIds.Count > 0))
        {
            switch (c.DataContext)
            {
                  case UCSRoot ucs:
                    // Runs the apply later on RxApp's main-thread scheduler and passes only a
                    // count. The branches above fill at most one list, so the count is either the
                    // files or the IDs.
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        if(sfiles.Count > 0)
                        {
                            MainWindowViewModel.Instance.ApplyUCSToFiles(ucs, sfiles.Count);
                        }
                        else
                        { 
                            MainWindowViewModel.Instance.ApplyUCSToFiles(ucs, sIds.Count);
                        }
                    });
                    break;

                  case UCSItem ucsItem:
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        if(sfiles.Count > 0)
                        {
                            MainWindowViewModel.Instance.ApplyUCSToFiles(ucsItem, sfiles.Count);
                        }
                        else
                        { 
                            MainWindowViewModel.Instance.ApplyUCSToFiles(ucsItem, sIds.Count);
                        }
                    });
                    break;
            }
        }
        // Marked handled even when nothing was applied, so the event stops bubbling past this
        // control.
        e.Handled = true;
    }
}

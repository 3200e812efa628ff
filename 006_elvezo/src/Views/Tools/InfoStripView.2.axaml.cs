/*
 * Code-behind for the info strip control. It hooks the view model's select-all events to the start
 * and end time text boxes and builds the transfer path button's flyout each time the control
 * loads. A Ctrl or Command left-click on the record check box opens its context flyout, and
 * dropping exactly one folder onto the strip makes it the new transfer path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using elvezo.Helper;
using elvezo.ViewModels.Tools;
using static elvezo.Helper.Utils;
using Path = System.IO.Path;

namespace elvezo.Views.Tools;

public partial class InfoStripView : GlobalUserControl
{
    /// <summary>
    /// Set at the end of the constructor, so it refers to the most recently constructed view.
    /// </summary>
    public static InfoStripView Instance = null!;
    public SplitButton TransferPathButton;
    
    public InfoStripView()
    {
        InitializeComponent();

        var context = DataContext as InfoStripViewModel;
        context.SelectAllStart += SelectAllStart;
        context.SelectAllEnd += SelectAllEnd;
        SetupDnD();
        TransferPathButton = btnTransferPath;
        Instance = this;

        // Tunnel routing runs this before the check box's own press handling, so a modified
        // left-click can be marked handled and open the flyout instead.
        chkRecord.AddHandler(InputElement.PointerPressedEvent, OnRecordButtonPointerPressed, RoutingStrategies.Tunnel);
    }

    private void OnRecordButtonPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(chkRecord).Properties.IsLeftButtonPressed)
        {
            if (e.KeyModifiers.HasFlag(KeyModifiers.Control) ||
                e.KeyModifiers.HasFlag(KeyModifiers.Meta))
            {
                e.Handled = true;

                // optional: show context menu on Command key
                chkRecord.ContextFlyout?.ShowAt(chkRecord);
            }
        }
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        var context = DataContext as InfoStripViewModel;
        // The flyout is rebuilt and reassigned on every load.
        btnTransferPath.Flyout = context.CreatePathContextMenu();
    }
    
    public void SelectAllStart()
    {
        var textBox = this.FindControl<TextBox>("lblStartSec");
        textBox.SelectAll();
    }
    public void SelectAllEnd()
    {
        var textBox = this.FindControl<TextBox>("lblEndSec");
        textBox.SelectAll();
    }

    private void SetupDnD()
    {
        // Over the transfer path button the allowed effects are narrowed to Copy, and a payload
        // with neither text nor files gets None, which refuses the drop.
        void OnDragOver(object? sender, DragEventArgs e)
        {
            var control = e.Source as Control;
            if (control is not null && control.Name == "btnTransferPath")
                e.DragEffects &= DragDropEffects.Copy;
            
            if (!e.Data.Contains(DataFormats.Text) && !e.Data.Contains(DataFormats.Files))
            {
                e.DragEffects = DragDropEffects.None;
            }
        }
        
        void OnDrop(object? sender, DragEventArgs e)
        {
            e.DragEffects &= DragDropEffects.Copy;
            if (e.Data.Contains(DataFormats.Files))
            {
                IEnumerable<IStorageItem> files = e.Data.GetFiles() ?? Array.Empty<IStorageItem>();
                // Drops of several items are ignored; only a single item is considered.
                if (files.Count() == 1)
                {
                    IStorageItem item = files.First();
                    // A file URI with a percent-escaped path becomes a plain path, for example
                    // "/a%20b" becomes "/a b". URIs whose host type is not Basic use LocalPath
                    // instead.
                    string filePath = UnescapeDataString(item.Path.AbsolutePath);
                    if (item.Path.HostNameType != UriHostNameType.Basic) filePath = item.Path.LocalPath;
                    Utils.DeepLogWrite(filePath);

                    FileAttributes attr;
                    try
                    {
                        attr = File.GetAttributes(filePath);
                    }
                    catch (Exception)
                    {
                        // An unreadable or missing path yields attributes without the Directory
                        // flag, so plain files and failed lookups leave the transfer path
                        // unchanged.
                        attr = default;
                    }
                    if (attr.HasFlag(FileAttributes.Directory))
                    {
                        InfoStripViewModel.Instance.ChangeTransferPath(filePath);
                        ShowMessage(LogEventType.Info, "Transfer Path Changed to...", filePath, null, null);
                    }
                }
            }

            // The drop is marked handled whether or not the path changed.
            e.Handled = true;
        }
        // Registering on the whole control with Bubble also catches drops on child controls such
        // as the transfer path button.
        AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }
}

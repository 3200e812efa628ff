/*
 * Handles drag-and-drop onto the tree view and the "more option" flyout of its items. The
 * constructor initializes the control and then registers drop and drag-over handlers on the
 * control itself. A drop collects either file paths from dragged storage items or numeric ids from
 * a text payload that starts with "ResultsList---". If the drop landed on a UCSRoot or UCSItem, it
 * schedules a call on the main-thread scheduler that passes that node and the number of collected
 * entries to the main view model. Drags flagged as coming from the waveform are refused by both
 * handlers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using FluentAvalonia.UI.Controls;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Interface;
using elvezo.Models;
using elvezo.Models.NodeTree;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;

namespace elvezo.Views.NodeTree
{
    public partial class UCSTreeView : GlobalUserControl
    {
        public UCSTreeView()
        {
            InitializeComponent(true);
            #region Shared GUI interaction
            // SetupDnD runs after InitializeComponent, so the handlers attach to the initialized
            // control.
            SetupDnD();
            #endregion
        }
        /// <summary>
        /// Sets IsVisibleMoreOption on the item bound to the button the flyout was shown for; if
        /// any of the three type checks fails, nothing happens.
        /// </summary>
        private void MoreOptionMenu_Opened(object? sender, EventArgs e)
        {
            if (sender is MenuFlyout cflyout)
            {
                if (cflyout.Target is Button cbut)
                {
                    if (cbut.DataContext is IChildItemBase ctpItem)
                    {
                        ctpItem.IsVisibleMoreOption = true;
                    }
                }
            }
        }
        private void MoreOptionMenu_Closed(object? sender, EventArgs e)
        {
            if (sender is MenuFlyout cflyout)
            {
                if (cflyout.Target is Button cbut)
                {
                    if (cbut.DataContext is IChildItemBase ctpItem)
                    {

                    }
                }
            }
        }

        private void TextBox_KeyDown(object? sender, KeyEventArgs e)
        {
            var key = e.Key;
        }
        private void SetupDnD()
        {
            // Drag over
            void OnDragOver(object? sender, DragEventArgs e)
            {
                // Waveform drags get no allowed effect, and OnDrop also returns early for them.
                if (MainWindowViewModel.Instance.IsDnDFromWaveform)
                {
                    e.DragEffects = DragDropEffects.None;
                    return;
                }
                // Copy is offered only when the event source is a Control; otherwise DragEffects
                // is left as it came in.
                if (e.Source is Control source)
                    e.DragEffects = DragDropEffects.Copy;
            }
            // Drop
            void OnDrop(object? sender, DragEventArgs e)
            {
                // Set before any early return, so the flag is raised even for drops that are then
                // ignored.
                ResultsViewModel.Instance.IsFromUCS = true;
                // On platforms other than macOS, data whose runtime type name contains
                // OleDataObject is dropped without being marked handled.
                if (!Utils.IsMacOS() && e.Data.GetType().ToString().Contains("OleDataObject"))
                {
                    return;
                }
                if (MainWindowViewModel.Instance.IsDnDFromWaveform)
                {
                    return;
                }
                List<string> sfiles = new List<string>();
                List<long> sIds = new List<long>();
                // Masking keeps only Copy: if the requested effects did not include Copy, the
                // result is None.
                e.DragEffects = e.DragEffects & (DragDropEffects.Copy);
                string content = e.Data.GetText();
                // Files take precedence; the text payload is read only when no file list is
                // present.
                if (e.Data.Contains(DataFormats.Files))
                {
                    var fileN = e.Data.GetFiles() ?? Array.Empty<IStorageItem>();
                    foreach (IStorageItem? file in fileN)
                    {
                        if (file is IStorageFile sFile)
                        {
                            string fileP = Utils.UnescapeDataString(file.Path.AbsolutePath);
                            if (file.Path.HostNameType != UriHostNameType.Basic)
                            {
                                fileP = file.Path.LocalPath;
                            }
                            sfiles.Add(fileP);
                        }
                    }
                }
                else if (e.Data.Contains(DataFormats.Text))
                {
                    string conn = e.Data.GetText();
                    // "ResultsList---12---34" splits into ["ResultsList","12","34"], and the loop
                    // starting at index 1 collects ids 12 and 34. A non-numeric segment makes
                    // long.Parse throw.
                    if (conn.StartsWith("ResultsList---"))
                    {
                        string[] conns = conn.Split("---", StringSplitOptions.RemoveEmptyEntries);
                        for (int i = 1; i < conns.Length; i++)
                        {
                            sIds.Add(long.Parse(conns[i]));
                        }
                    }
                }
                if (e.Source is Control ctrl)
                {
                    if (ctrl.DataContext is { } item)
                    {
                        // Nothing is applied when no files or ids were collected, or when the
                        // target's DataContext is neither a UCSRoot nor a UCSItem.
                        if (sfiles.Count > 0 || sIds.Count > 0)
                        {
                            if (item is UCSRoot rootD)
                            {
                                // The call runs on the main-thread scheduler, and the lists are
                                // captured by the closure. When there are files, their count is
                                // passed; otherwise the id count is used.
                                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                                {
                                    if (sfiles.Count > 0)
                                    {
                                        MainWindowViewModel.Instance.ApplyUCSToFiles(rootD, sfiles.Count);
                                    }
                                    else
                                    {
                                        MainWindowViewModel.Instance.ApplyUCSToFiles(rootD, sIds.Count);
                                    }
                                });
                            }
                            else if (item is UCSItem itemD)
                            {
                                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                                {
                                    if (sfiles.Count > 0)
                                    {
                                        MainWindowViewModel.Instance.ApplyUCSToFiles(itemD, sfiles.Count);
                                    }
                                    else
                                    {
                                        MainWindowViewModel.Instance.ApplyUCSToFiles(itemD, sIds.Count);
                                    }
                                });
                            }
                        }
                    }
                }
                // Reached by every drop that passes the early returns, even when nothing was
                // applied.
                e.Handled = true;
            }
            // Registered on the control itself, so drops on child elements arrive here, with
            // e.Source as the element actually hit.
            this.AddHandler(DragDrop.DropEvent, OnDrop);
            this.AddHandler(DragDrop.DragOverEvent, OnDragOver);
        }
    }
}

/*
 * Handles drag-and-drop onto the rows of a tree data grid, and toggles a per-item flag while a
 * row's "more options" flyout is open. The constructor calls SetupDnD, which adds drop, drag-over,
 * drag-enter and drag-leave handlers to this control. Each handler reads the event's source
 * control and that control's DataContext to decide what the drag means. Drags fall into three
 * groups: external drops, recognised by the runtime type name of the data object; other file
 * drags; and text drags, whose prefix ("Import-", "ResultsList---", "CFolder-" or "CFile-") names
 * the dragged thing. Actions go through the singleton view models and through visibility flags on
 * the collection items.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using elvezo.Helper;
using elvezo.Model.Interface;
using elvezo.Models;
using elvezo.Models.PeekTree;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;
using DynamicData;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using CollectionRoot = elvezo.Models.NodeTree.CollectionRoot;
using CollectionFolderItem = elvezo.Models.NodeTree.CollectionFolderItem;
using CollectionFileItem = elvezo.Models.NodeTree.CollectionFileItem;

namespace elvezo.Views.PeekTree
{
    public partial class CommonTreeDataGridView : UserControl
    {
        /// <summary>
        /// Static handle to the most recently constructed view. Each constructor overwrites it, so
        /// when there are several instances only the last one is reachable here.
        /// </summary>
        public static CommonTreeDataGridView Instance;
        public CommonTreeDataGridView()
        {
            // The XAML is loaded and Instance is published before SetupDnD adds the drag handlers
            // to this control.
            InitializeComponent();
            Instance = this;
            SetupDnD();
        }

        /// <summary>
        /// UpdateLayout runs a layout pass at once, and InvalidateVisual then asks for the control
        /// to be repainted.
        /// </summary>
        public void UpdateUI()
        {
            this.UpdateLayout();
            this.InvalidateVisual();
        }

        /// <summary>
        /// Opened and Closed more options menu for File Item
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MoreOptionMenu_Opened(object sender, EventArgs e)
        {
            // The flyout's Target is the control it was opened for. Only a Button target with an
            // IChildItemBase DataContext gets its IsVisibleMoreOption flag set; any other sender
            // or target is ignored.
            if (sender is MenuFlyout mFlyout)
            {
                if (mFlyout.Target is Button button)
                {
                    // A data context that is not an IChildItemBase is ignored.
                    var file = button.DataContext as IChildItemBase;
                    if (file != null)
                        file.IsVisibleMoreOption = true;
                }
            }
        }

        /// <summary>
        /// Counterpart of MoreOptionMenu_Opened. It clears the same flag on the same button's item,
        /// so the flag stays true only between an open and the matching close.
        /// </summary>
        private void MoreOptionMenu_Closed(object sender, EventArgs e)
        {
            if (sender is MenuFlyout mFlyout)
            {
                if (mFlyout.Target is Button button)
                {
                    var file = button.DataContext as IChildItemBase;
                    if (file != null)
                        file.IsVisibleMoreOption = false;
                }
            }
        }

        /// <summary>
        /// Drop and drag-over are local functions. They are registered at the end together with the
        /// enter and leave handlers, all on this control.
        /// </summary>
        private void SetupDnD()
        {
            // Only chooses DragEffects and never changes model state. Paths that assign nothing
            // leave DragEffects at the value the event arrived with.
            void OnDragOver(object sender, DragEventArgs e)
            {
                // Guard shared by drop, drag-over and leave. It refuses a drag when the source is
                // not a Control, when the control has no DataContext, or when MainWindowViewModel
                // flags the drag as coming from the waveform.
                if (e.Source is not Control targetControl || targetControl.DataContext == null || MainWindowViewModel.Instance.IsDnDFromWaveform == true)
                {
                    e.DragEffects = DragDropEffects.None;
                    return;
                }

                // A drop counts as external when the data object's runtime type name contains
                // "OleDataObject" (not macOS) or "ClipboardDataObject" (macOS). Such a drop is
                // accepted as Copy over any row if it carries files. Otherwise nothing is
                // assigned, and the text branches are never reached.
                if ((Utils.IsMacOS() == false && e.Data.GetType().ToString().Contains("OleDataObject") == true)
                    || (Utils.IsMacOS() == true && e.Data.GetType().ToString().Contains("ClipboardDataObject") == true))
                {
                    if (e.Data.Contains(DataFormats.Files))
                        e.DragEffects = DragDropEffects.Copy;
                    return;
                }
                else
                {
                    // Internal file drags are accepted on group rows, UCS root or item rows, and
                    // collection folder rows. On a collection file row they are accepted only over
                    // that row's named top or bottom border.
                    if (e.Data.Contains(DataFormats.Files))
                    {
                        if (targetControl.DataContext is GroupItem group)
                        {
                            e.DragEffects = DragDropEffects.Copy;
                        }
                        else if (targetControl.DataContext is UCSRoot || targetControl.DataContext is UCSItem)
                        {
                            e.DragEffects = DragDropEffects.Copy;
                        }
                        else if (targetControl.DataContext is CollectionFolderItem)
                        {
                            e.DragEffects = DragDropEffects.Copy;
                        }
                        else if (targetControl.DataContext is CollectionFileItem)
                        {
                            // The borders named "borderBottom" and "borderTop" are the edge strips
                            // of a row. Over the rest of a file row the drag is refused.
                            if (targetControl is Border targetBorder && targetBorder.Name == "borderBottom")
                            {
                                e.DragEffects = DragDropEffects.Copy;
                            }
                            else if (targetControl is Border targetBorder2 && targetBorder2.Name == "borderTop")
                            {
                                e.DragEffects = DragDropEffects.Copy;
                            }
                            else
                            {
                                e.DragEffects = DragDropEffects.None;
                            }
                        }
                    }
                    else if (e.Data.Contains(DataFormats.Text))
                    {
                        // Each prefix is tested with StartsWith in a fixed order, so a text
                        // matching none of them leaves DragEffects unassigned.
                        if (e.Data.GetText() is string text)
                        {
                            if (text.StartsWith("Import-"))
                            {
                                if (targetControl.DataContext is ImportItem importItem)
                                {
                                    e.DragEffects = DragDropEffects.Copy;
                                }
                            }
                            else if (text.StartsWith("ResultsList---"))
                            {
                                // Results are accepted on group and folder rows, and on any Border
                                // named borderBottom or borderTop, whatever that border's
                                // DataContext is.
                                if (targetControl.DataContext is GroupItem group)
                                {
                                    e.DragEffects = DragDropEffects.Copy;
                                }
                                else if (targetControl.DataContext is CollectionFolderItem)
                                {
                                    e.DragEffects = DragDropEffects.Copy;
                                }
                                else if (targetControl is Border targetBorder && targetBorder.Name == "borderBottom")
                                {
                                    e.DragEffects = DragDropEffects.Copy;
                                }
                                else if (targetControl is Border targetBorder2 && targetBorder2.Name == "borderTop")
                                {
                                    e.DragEffects = DragDropEffects.Copy;
                                }
                                else
                                {
                                    e.DragEffects = DragDropEffects.None;
                                }
                            }
                            else if (text.StartsWith("CFolder-"))
                            {
                                // A folder can go onto the collection root or onto another folder.
                                // Because the folder test comes first, the folder's borders accept
                                // it as well.
                                if (targetControl.DataContext is CollectionRoot)
                                {
                                    e.DragEffects = DragDropEffects.Copy;
                                }
                                else if (targetControl.DataContext is CollectionFolderItem)
                                {
                                    e.DragEffects = DragDropEffects.Copy;
                                }
                                else
                                {
                                    e.DragEffects = DragDropEffects.None;
                                }
                            }
                            else if (text.StartsWith("CFile-"))
                            {
                                // A file can go into a folder but never onto the root. Elsewhere
                                // it is accepted only over a top or bottom border.
                                if (targetControl.DataContext is CollectionFolderItem)
                                {
                                    e.DragEffects = DragDropEffects.Copy;
                                }
                                else if (targetControl.DataContext is CollectionRoot)
                                {
                                    e.DragEffects = DragDropEffects.None;
                                }
                                else if (targetControl is Border targetBorder && targetBorder.Name == "borderBottom")
                                {
                                    e.DragEffects = DragDropEffects.Copy;
                                }
                                else if (targetControl is Border targetBorder2 && targetBorder2.Name == "borderTop")
                                {
                                    e.DragEffects = DragDropEffects.Copy;
                                }
                                else
                                {
                                    e.DragEffects = DragDropEffects.None;
                                }
                            }
                        }
                    }
                }
            }

            // Carries out the action for the drag. Its branches mirror the OnDragOver tests, with
            // differences noted below.
            void OnDrop(object sender, DragEventArgs e)
            {
                // The green lines are cleared before the guard, so they also disappear when the
                // drop is refused.
                PeekTreeViewModel.Instance.Collections.ClearGreenLines();

                if (e.Source is not Control targetControl || targetControl.DataContext == null || MainWindowViewModel.Instance.IsDnDFromWaveform == true)
                {
                    e.DragEffects = DragDropEffects.None;
                    return;
                }

                // The numbered DeepLogWrite markers record which branch a drop took.
                Utils.DeepLogWrite($"CommonTree - OnDrop 01");
                if ((Utils.IsMacOS() == false && e.Data.GetType().ToString().Contains("OleDataObject") == true)
                    || (Utils.IsMacOS() == true && e.Data.GetType().ToString().Contains("ClipboardDataObject") == true))
                {
                    Utils.DeepLogWrite($"CommonTree - OnDrop 02");
                    // External Drop (Explorer or FinderExplorer)
                    if (e.Data.Contains(DataFormats.Files))
                    {
                        Utils.DeepLogWrite($"CommonTree - OnDrop 03");
                        // If GetFiles yields null, the empty array lets the filtering below run on
                        // an empty sequence.
                        IEnumerable<IStorageItem> storageItems = e.Data.GetFiles() ?? Array.Empty<IStorageItem>();
                        // Items are split into files and folders by their storage interface.
                        // Uri.AbsolutePath is in escaped form, so each path goes through
                        // Utils.UnescapeDataString.
                        List<string> files = storageItems.Where(x => x is IStorageFile).ToList().Select(x => Utils.UnescapeDataString((x as IStorageFile).Path.AbsolutePath)).ToList();
                        List<string> folders = storageItems.Where(x => x is IStorageFolder).ToList().Select(x => Utils.UnescapeDataString((x as IStorageFolder).Path.AbsolutePath)).ToList();
                        // This return, like the other early returns, happens before e.Handled is
                        // set at the end.
                        if (folders.Count == 0 && files.Count == 0)
                            return;

                        // Folders come first, then files. Only the import target uses this
                        // combined list. Every other target needs at least one file, so a drop of
                        // folders alone acts only on an import row.
                        List<string> filesAndFolders = new List<string>();
                        filesAndFolders.AddRange(folders);
                        filesAndFolders.AddRange(files);
                        if (targetControl.DataContext is ImportItem importItem && filesAndFolders.ToArray().Length > 0)
                        {
                            // The row's ImportItem is matched by Id to the node tree's import
                            // entry. If no entry matches, or it is not a NodeTree ImportItem, null
                            // is passed to ShowImportWindow.
                            MainWindowViewModel.Instance.ShowImportWindow(filesAndFolders.ToArray(), NodeTreeViewModel.Instance.Imports.Children.FirstOrDefault(x => x.Id == importItem.Id) as elvezo.Models.NodeTree.ImportItem);
                        }
                        else if (targetControl.DataContext is GroupItem group && files.Count > 0)
                        {
                            // The group is found by Id among the node tree's Groups and passed to
                            // AddSelectedSoundsToGroup. The dropped paths themselves are not
                            // passed.
                            MainWindowViewModel.Instance.AddSelectedSoundsToGroup(NodeTreeViewModel.Instance.Groups.Children.FirstOrDefault(x => x.Id == group.Id) as elvezo.Models.NodeTree.GroupItem);
                        }
                        else if (targetControl.DataContext is UCSRoot || targetControl.DataContext is UCSItem)
                        {
                            if (files.Count > 0)
                            {
                                if (targetControl.DataContext is UCSRoot ucsRoot)
                                {
                                    // ApplyUCSToFiles is queued on ReactiveUI's main-thread
                                    // scheduler rather than called directly from the handler. Only
                                    // the number of dropped files is handed over.
                                    Scheduler.Schedule(RxApp.MainThreadScheduler, () => {
                                        MainWindowViewModel.Instance.ApplyUCSToFiles(ucsRoot, files.Count);
                                    });
                                }
                                else if (targetControl.DataContext is UCSItem ucsItem)
                                {
                                    Scheduler.Schedule(RxApp.MainThreadScheduler, () => {
                                        MainWindowViewModel.Instance.ApplyUCSToFiles(ucsItem, files.Count);
                                    });
                                }
                            }
                        }
                        else if (targetControl.DataContext is CollectionFolderItem collectionFolder && files.Count() > 0)
                        {
                            // All three indicator borders of the folder are hidden before
                            // AddFiles, which receives only the file count.
                            collectionFolder.IsVisibleBottomBorder = false;
                            collectionFolder.IsVisibleTopBorder = false;
                            collectionFolder.IsVisibleMainBorder = false;
                            collectionFolder.AddFiles(files.Count);
                        }
                        else if (targetControl.DataContext is CollectionFileItem collectionFile && files.Count > 0)
                        {
                            // The file row's edge indicators are turned off. Files are inserted
                            // only when the row's Owner is a collection folder and the drop landed
                            // on an edge border. The third argument of AddFiles is true for the
                            // top border and false for the bottom.
                            collectionFile.IsVisibleBottomBorder = false;
                            collectionFile.IsVisibleTopBorder = false;
                            if (collectionFile.Owner is CollectionFolderItem collectionFolder2)
                            {
                                if (targetControl is Border targetBorder && targetBorder.Name == "borderBottom")
                                {
                                    collectionFolder2.AddFiles(collectionFile, files.Count, false);
                                }
                                else if (targetControl is Border targetBorder2 && targetBorder2.Name == "borderTop")
                                {
                                    collectionFolder2.AddFiles(collectionFile, files.Count, true);
                                }
                            }
                        }
                    }
                }
                else if (e.Data.Contains(DataFormats.Files))
                {
                    // Internal file drags ignore folders entirely and have no import target. An
                    // empty file list ends the drop early.
                    Utils.DeepLogWrite($"CommonTree - OnDrop 04");
                    IEnumerable<IStorageItem> storageItems = e.Data.GetFiles() ?? Array.Empty<IStorageItem>();
                    List<string> files = storageItems.Where(x => x is IStorageFile).ToList().Select(x => Utils.UnescapeDataString((x as IStorageFile).Path.AbsolutePath)).ToList();
                    if (files.Count == 0)
                        return;

                    if (targetControl.DataContext is GroupItem group)
                    {
                        // Same group lookup as the external branch: the group is matched by Id and
                        // the dropped paths are not passed on.
                        MainWindowViewModel.Instance.AddSelectedSoundsToGroup(NodeTreeViewModel.Instance.Groups.Children.FirstOrDefault(x => x.Id == group.Id) as elvezo.Models.NodeTree.GroupItem);
                    }
                    else if (targetControl.DataContext is CollectionFolderItem collectionFolder && files.Count() > 0)
                    {
                        // Same handling as an external drop onto a folder row: the indicators are
                        // hidden, then AddFiles is given the count.
                        collectionFolder.IsVisibleBottomBorder = false;
                        collectionFolder.IsVisibleTopBorder = false;
                        collectionFolder.IsVisibleMainBorder = false;
                        collectionFolder.AddFiles(files.Count);
                    }
                    else if (targetControl.DataContext is CollectionFileItem collectionFile && files.Count > 0)
                    {
                        // Same edge rule as the external branch: true for the top border, false
                        // for the bottom. A drop in the middle of the row adds nothing.
                        collectionFile.IsVisibleBottomBorder = false;
                        collectionFile.IsVisibleTopBorder = false;
                        if (collectionFile.Owner is CollectionFolderItem collectionFolder2)
                        {
                            if (targetControl is Border targetBorder && targetBorder.Name == "borderBottom")
                            {
                                collectionFolder2.AddFiles(collectionFile, files.Count, false);
                            }
                            else if (targetControl is Border targetBorder2 && targetBorder2.Name == "borderTop")
                            {
                                collectionFolder2.AddFiles(collectionFile, files.Count, true);
                            }
                        }
                    }
                    else if (targetControl.DataContext is UCSRoot || targetControl.DataContext is UCSItem)
                    {
                        if (files.Count > 0)
                        {
                            if (targetControl.DataContext is UCSRoot ucsRoot)
                            {
                                // As in the external branch, the UCS call is queued on the
                                // main-thread scheduler with only the file count.
                                Scheduler.Schedule(RxApp.MainThreadScheduler, () => {
                                    MainWindowViewModel.Instance.ApplyUCSToFiles(ucsRoot, files.Count);
                                });
                            }
                            else if (targetControl.DataContext is UCSItem ucsItem)
                            {
                                Scheduler.Schedule(RxApp.MainThreadScheduler, () => {
                                    MainWindowViewModel.Instance.ApplyUCSToFiles(ucsItem, files.Count);
                                });
                            }
                        }
                    }
                }
                else if (e.Data.Contains(DataFormats.Text))
                {
                    // Text drags identify their source by prefix, checked in the same order as in
                    // OnDragOver.
                    Utils.DeepLogWrite($"CommonTree - OnDrop 06");
                    if (e.Data.GetText() is string text)
                    {
                        if (text.StartsWith("Import-"))
                        {
                            // From Model (Pool Manager)
                            if (targetControl.DataContext is ImportItem importItem)
                            {
                                // The dragged import's id is the text with "Import-" removed; for
                                // example, "Import-42" gives 42. A suffix that is not a number
                                // makes long.Parse throw. The target row's own import id is passed
                                // as the third argument.
                                long importId = long.Parse(text.Replace("Import-", ""));
                                MainWindowViewModel.Instance.CombineImports(NodeTreeViewModel.Instance.Imports.Children, importId, importItem.Model.idImport.Value);
                            }
                        }
                        else if (text.StartsWith("ResultsList---"))
                        {
                            // From Command Output Results
                            string[] paths = text.Split("---");
                            // The text is split on "---", so "ResultsList---p1---p2" gives three
                            // parts. paths.Length - 1 = 2 counts the entries after the prefix, and
                            // that count is what AddFiles receives below.
                            if (targetControl.DataContext is GroupItem group)
                            {
                                MainWindowViewModel.Instance.AddSelectedSoundsToGroup(NodeTreeViewModel.Instance.Groups.Children.FirstOrDefault(x => x.Id == group.Id) as elvezo.Models.NodeTree.GroupItem);
                            }
                            else if (targetControl.DataContext is CollectionFolderItem collectionFolder)
                            {
                                collectionFolder.IsVisibleBottomBorder = false;
                                collectionFolder.IsVisibleTopBorder = false;
                                collectionFolder.IsVisibleMainBorder = false;
                                // Only the entry count reaches the folder, not the split paths.
                                collectionFolder.AddFiles(paths.Length - 1);
                            }
                            else if (targetControl.DataContext is CollectionFileItem collectionFile)
                            {
                                collectionFile.IsVisibleBottomBorder = false;
                                collectionFile.IsVisibleTopBorder = false;
                                // The result entries are inserted next to the file only when its
                                // Owner is a folder and the drop hit an edge border. Top passes
                                // true and bottom passes false.
                                if (collectionFile.Owner is CollectionFolderItem collectionFolder2)
                                {
                                    if (targetControl is Border targetBorder && targetBorder.Name == "borderBottom")
                                    {
                                        collectionFolder2.AddFiles(collectionFile, paths.Length - 1, false);
                                    }
                                    else if (targetControl is Border targetBorder2 && targetBorder2.Name == "borderTop")
                                    {
                                        collectionFolder2.AddFiles(collectionFile, paths.Length - 1, true);
                                    }
                                }
                            }
                        }
                        else if (text.StartsWith("CFolder-"))
                        {
                            // The rest of the text, after the prefix is removed, is the dragged
                            // folder's identifier. It is passed as a string to OnMove and
                            // OnReArrange.
                            string siblingCollectionFolder = text.Replace("CFolder-", "");
                            if (targetControl.DataContext is CollectionRoot root)
                            {
                                // Dropping a folder on the root moves it directly under the root.
                                PeekTreeViewModel.Instance.Collections.OnMove(siblingCollectionFolder, root);
                            }
                            else if (targetControl.DataContext is CollectionFolderItem targetCollectionFolder)
                            {
                                targetCollectionFolder.IsVisibleBottomBorder = false;
                                targetCollectionFolder.IsVisibleTopBorder = false;
                                targetCollectionFolder.IsVisibleMainBorder = false;
                                // On a folder's bottom or top border the dragged folder is
                                // rearranged beside the target, with false for bottom and true for
                                // top. Anywhere else on the row, OnMove moves it into the target.
                                if (targetControl is Border targetBorder && targetBorder.Name == "borderBottom")
                                {
                                    PeekTreeViewModel.Instance.Collections.OnReArrange(siblingCollectionFolder, targetCollectionFolder, false);
                                }
                                else if (targetControl is Border targetBorder2 && targetBorder2.Name == "borderTop")
                                {
                                    PeekTreeViewModel.Instance.Collections.OnReArrange(siblingCollectionFolder, targetCollectionFolder, true);
                                }
                                else
                                {
                                    PeekTreeViewModel.Instance.Collections.OnMove(siblingCollectionFolder, targetCollectionFolder);
                                }
                            }
                        }
                        else if (text.StartsWith("CFile-"))
                        {
                            // A dragged file gets the same three-way choice on a folder row:
                            // rearrange at the bottom, rearrange at the top, or otherwise move
                            // into the folder.
                            if (targetControl.DataContext is CollectionFolderItem targetCollectionFolder)
                            {
                                targetCollectionFolder.IsVisibleBottomBorder = false;
                                targetCollectionFolder.IsVisibleTopBorder = false;
                                targetCollectionFolder.IsVisibleMainBorder = false;
                                string siblingCollectionFile = text.Replace("CFile-", "");
                                if (targetControl is Border targetBorder && targetBorder.Name == "borderBottom")
                                {
                                    PeekTreeViewModel.Instance.Collections.OnReArrange(siblingCollectionFile, targetCollectionFolder, false);
                                }
                                else if (targetControl is Border targetBorder2 && targetBorder2.Name == "borderTop")
                                {
                                    PeekTreeViewModel.Instance.Collections.OnReArrange(siblingCollectionFile, targetCollectionFolder, true);
                                }
                                else
                                {
                                    PeekTreeViewModel.Instance.Collections.OnMove(siblingCollectionFile, targetCollectionFolder);
                                }
                            }
                            else if (targetControl.DataContext is CollectionFileItem targetCollectionFile)
                            {
                                // On a file row only the edge borders rearrange the dragged file.
                                // Elsewhere on the row, the indicators are hidden and nothing else
                                // happens.
                                targetCollectionFile.IsVisibleBottomBorder = false;
                                targetCollectionFile.IsVisibleTopBorder = false;
                                string siblingCollectionFile = text.Replace("CFile-", "");
                                if (targetControl is Border targetBorder && targetBorder.Name == "borderBottom")
                                {
                                    PeekTreeViewModel.Instance.Collections.OnReArrange(siblingCollectionFile, targetCollectionFile, false);
                                }
                                else if (targetControl is Border targetBorder2 && targetBorder2.Name == "borderTop")
                                {
                                    PeekTreeViewModel.Instance.Collections.OnReArrange(siblingCollectionFile, targetCollectionFile, true);
                                }
                            }
                        }
                    }
                }

                e.Handled = true; // Important for drop to work
            }

            // AddHandler with its default routes also receives drag events that bubble up from
            // child rows. So e.Source in each handler is the element under the pointer, not this
            // view.
            this.AddHandler(DragDrop.DropEvent, OnDrop);
            this.AddHandler(DragDrop.DragOverEvent, OnDragOver);
            this.AddHandler(DragDrop.DragEnterEvent, OnDragEnter);
            this.AddHandler(DragDrop.DragLeaveEvent, OnDragLeave);
        }

        /// <summary>
        /// Hides only the indicator for the element being left. Folder rows have bottom, top and
        /// main flags; file rows have only top and bottom.
        /// </summary>
        private void OnDragLeave(object sender, DragEventArgs e)
        {
            // The green lines are cleared first, even when the guard below then refuses the event.
            PeekTreeViewModel.Instance.Collections.ClearGreenLines();

            if (e.Source is not Control targetControl || targetControl.DataContext == null || MainWindowViewModel.Instance.IsDnDFromWaveform == true)
            {
                e.DragEffects = DragDropEffects.None;
                return;
            }

            // The border name decides which flag is cleared. For a folder, leaving any non-edge
            // part of the row clears the main-border flag.
            if (targetControl.DataContext is CollectionFolderItem collectionFolder)
            {
                if (targetControl is Border targetBorder && targetBorder.Name == "borderBottom")
                {
                    collectionFolder.IsVisibleBottomBorder = false;
                }
                else if (targetControl is Border targetBorder2 && targetBorder2.Name == "borderTop")
                {
                    collectionFolder.IsVisibleTopBorder = false;
                }
                else
                {
                    collectionFolder.IsVisibleMainBorder = false;
                }
            }
            
            // This is a separate if rather than an else, but a single DataContext cannot match
            // both item types.
            if (targetControl.DataContext is CollectionFileItem collectionFile)
            {
                if (targetControl is Border targetBorder && targetBorder.Name == "borderBottom")
                {
                    collectionFile.IsVisibleBottomBorder = false;
                }
                else if (targetControl is Border targetBorder2 && targetBorder2.Name == "borderTop")
                {
                    collectionFile.IsVisibleTopBorder = false;
                }
            }
        }
    }
}

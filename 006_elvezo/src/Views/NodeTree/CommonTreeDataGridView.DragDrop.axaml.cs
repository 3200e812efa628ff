/*
 * Wires up drag-and-drop for the tree grid. SetupDnD registers drop and drag-over handlers as
 * lambdas, plus named drag-enter and drag-leave handlers, all on direct and bubbling routes. Each
 * handler takes the control that raised the event and resolves the tree item behind it with
 * FindEffectiveDataContext. It refuses the drag when there is no item or while
 * MainWindowViewModel.Instance.IsDnDFromWaveform is set. Dropped files are counted or passed to
 * imports, groups, UCS nodes, collection items and tweaker slots, and prefixed text payloads move
 * or reorder collection entries. Whether a drop hit the top, bottom or main area of a row is read
 * from the name of the Border that raised it, and the same names pick which highlight flag drop
 * and drag-leave turn off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using ReactiveUI;
using elvezo.Helper;
using elvezo.Models.NodeTree;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;
using Avalonia.Layout;
using Newtonsoft.Json;

namespace elvezo.Views.NodeTree;

public partial class CommonTreeDataGridView: GlobalUserControl
{
    /// <summary>
    /// Both lambdas repeat the same source, waveform and data-context checks and the same platform
    /// test, so a change to how targets are chosen has to be made in drop and drag-over alike.
    /// </summary>
    private void SetupDnD()
    {
        // ---------------->
        // --------------------------------------------------------------> DROP EVENTS
        // ---------------->
        AddHandler(DragDrop.DropEvent, (sender, e) =>
        {
            // Green lines are cleared before any check, so they disappear even when the drop is
            // then refused.
            NodeTreeViewModel.Instance.Collections.ClearGreenLines();

            // e.Source is the control that raised the event; it is kept as control because later
            // checks compare its Border name.
            if (e.Source is not Control control || MainWindowViewModel.Instance.IsDnDFromWaveform)
            {
                e.DragEffects = DragDropEffects.None;
                return;
            }
                

            // A null item refuses the drop and returns before e.Handled is set.
            var effective = FindEffectiveDataContext(control);
            if (effective == null)
            {
                e.DragEffects = DragDropEffects.None;
                return;
            }

            Utils.DeepLogWrite("CommonTree - OnDrop 01");
            // The branch is picked by the data object's runtime type name: OleDataObject off macOS
            // or ClipboardDataObject on macOS comes here, anything else goes to the else branch.
            // && binds tighter than ||, so the conditions pair as written.
            if (!Utils.IsMacOS() && e.Data.GetType().ToString().Contains("OleDataObject")
                || Utils.IsMacOS() && e.Data.GetType().ToString().Contains("ClipboardDataObject"))
            {
                Utils.DeepLogWrite("CommonTree - OnDrop 02");
                // Without files this branch does nothing, and the return below skips both the text
                // drops and e.Handled.
                if (e.Data.Contains(DataFormats.Files))
                {
                    Utils.DeepLogWrite("CommonTree - OnDrop 03");
                    // A null from GetFiles becomes an empty sequence, which then ends at the empty
                    // check below.
                    IEnumerable<IStorageItem> sFiles = e.Data.GetFiles() ?? Array.Empty<IStorageItem>();
                    // Uri.AbsolutePath is percent-encoded, so each path goes through
                    // Utils.UnescapeDataString; a space arriving as %20, for example, comes back
                    // as a space.
                    List<string> files = sFiles.Where(x => x is IStorageFile).ToList()
                        .Select(x => 
                                Utils.UnescapeDataString(((IStorageFile)x).Path
                                    .AbsolutePath)).ToList();
                    // Folders are collected separately. Only an ImportItem target uses them; every
                    // other target looks at files alone.
                    List<string> folders = sFiles.Where(x => x is IStorageFolder).ToList()
                        .Select(x => 
                            Utils.UnescapeDataString(((IStorageFolder)x).Path
                                .AbsolutePath)).ToList();

                    // Storage items that are neither files nor folders leave both lists empty and
                    // end the drop here, unhandled.
                    if (folders.Count == 0 && files.Count == 0)
                        return;

                    // Add folder content to import
                    List<string> allFiles = [..folders, ..files];

                    // List of all files and folders
                    List<string> filesList = allFiles;

                    // An ImportItem gets folders first, then files, in one array; two folders and
                    // one file pass three paths. Returning here keeps the later targets from also
                    // acting.
                    var import = effective as ImportItem;
                    if (import != null && filesList.ToArray().Length != 0)
                    {
                        MainWindowViewModel.Instance.ShowImportWindow(filesList.ToArray(), import, false);
                        return;
                    }
                    
                    // The remaining targets need files.Count > 0, so a drop of only folders on
                    // them does nothing.
                    var grp = effective as GroupItem;
                    if (grp != null && files.Count > 0)
                    {
                        // Only the group is passed, not the dropped paths, so
                        // AddSelectedSoundsToGroup decides what is added.
                        MainWindowViewModel.Instance.AddSelectedSoundsToGroup(grp);
                    }
                    else if ((effective is UCSRoot || effective is UCSItem) && files.Count > 0)
                    {
                        // UCS work is scheduled on RxApp.MainThreadScheduler and runs after this
                        // handler returns; the lambda captures files and reads its count at that
                        // point.
                        if (effective is UCSRoot ucsRoot)
                            RxApp.MainThreadScheduler.Schedule(() =>
                            {
                                MainWindowViewModel.Instance.ApplyUCSToFiles(ucsRoot, files.Count);
                            });
                        else if (effective is UCSItem ucsItem)
                            RxApp.MainThreadScheduler.Schedule(() =>
                            {
                                MainWindowViewModel.Instance.ApplyUCSToFiles(ucsItem, files.Count);
                            });
                    }
                    else if (effective is CollectionFolderItem ci && files.Count() > 0)
                    {
                        // Hides all three highlight flags of the target folder, then passes only
                        // the number of files to AddFiles.
                        ci.IsVisibleBottomBorder = false;
                        ci.IsVisibleTopBorder = false;
                        ci.IsVisibleMainBorder = false;
                        ci.AddFiles(files.Count);
                    }
                    else if (effective is CollectionFileItem cf && files.Count() > 0)
                    {
                        // A file row has only top and bottom highlights. The files go to the
                        // owning folder with this row as anchor, with false for the bottom border
                        // and true for the top. A drop on any other part of the row, or on a row
                        // whose owner is not a folder, adds nothing.
                        cf.IsVisibleBottomBorder = false;
                        cf.IsVisibleTopBorder = false;
                        if (cf.Owner is CollectionFolderItem parentCFI)
                        {
                            if(control is Border {Name: "borderBottom"})
                                parentCFI.AddFiles(cf, files.Count, false);
                            
                            if(control is Border {Name: "borderTop"})
                                parentCFI.AddFiles(cf, files.Count, true);
                        }
                    }
                    else if (effective is TweakerSlotItem tweakerSlot && files.Count > 0)
                    {
                        // Tweaker slot drop
                        var filePath = files[0];
                        // Only files[0] is used; with three files dropped on a slot, the other two
                        // are ignored.
                        Utils.DeepLogWrite($"Tweaker: File dropped on slot {tweakerSlot.SlotIndex}: {filePath}");
                        RxApp.MainThreadScheduler.Schedule(() =>
                        {
                            // filePath is taken before scheduling, so the slot loads the path
                            // chosen at drop time.
                            tweakerSlot.LoadFileIntoSlot(filePath);
                        });
                    }
                }
                // This return ends every drop of this data-object type, so only the else branch
                // can reach the text drops and e.Handled.
                return;
            }
            else
            {
                // In this branch an ImportItem is not a target for files, and folders are never
                // collected.
                if (e.Data.Contains(DataFormats.Files))
                {
                    Utils.DeepLogWrite("CommonTree - OnDrop 04");
                    IEnumerable<IStorageItem> sFiles = e.Data.GetFiles() ?? Array.Empty<IStorageItem>();
                    List<string> files = sFiles.Where(x => x is IStorageFile).ToList()
                        .Select(x => Utils.UnescapeDataString(((IStorageFile)x).Path.AbsolutePath)).ToList();
                    
                    // An empty list returns without e.Handled. Past this point the per-target
                    // count checks below always hold.
                    if (files.Count == 0)
                        return;
        
                    // A group takes the drop without a count test because the empty case has
                    // already returned.
                    var grp = effective as GroupItem;
                    if (grp != null)
                    {
                        MainWindowViewModel.Instance.AddSelectedSoundsToGroup(grp);
                    }
                    else if (effective is CollectionFolderItem cfi && files.Count > 0)
                    {
                        cfi.IsVisibleBottomBorder = false;
                        cfi.IsVisibleTopBorder = false;
                        cfi.IsVisibleMainBorder = false;
                        cfi.AddFiles(files.Count);
                    }
                    else if (effective is CollectionFileItem cf && files.Count > 0)
                    {
                        cf.IsVisibleBottomBorder = false;
                        cf.IsVisibleTopBorder = false;
                        if (cf.Owner is CollectionFolderItem parentCFI)
                        {
                            if(control is Border {Name: "borderBottom"})
                                parentCFI.AddFiles(cf, files.Count, false);
                            
                            if(control is Border {Name: "borderTop"})
                                parentCFI.AddFiles(cf, files.Count, true);
                        }
                    }
                    else if ((effective is UCSRoot || effective is UCSItem) && files.Count > 0)
                    {
                        if (effective is UCSRoot ucsRoot)
                            RxApp.MainThreadScheduler.Schedule(() =>
                            {
                                MainWindowViewModel.Instance.ApplyUCSToFiles(ucsRoot, files.Count);
                            });
                        else if (effective is UCSItem ucsItem)
                            RxApp.MainThreadScheduler.Schedule(() =>
                            {
                                MainWindowViewModel.Instance.ApplyUCSToFiles(ucsItem, files.Count);
                            });
                    }
                    else if (effective is TweakerSlotItem tweakerSlot && files.Count > 0)
                    {
                        // Tweaker slot drop
                        var filePath = files[0];
                        // Same single-file rule as the first branch; the log text marks this path
                        // as non-Ole.
                        Utils.DeepLogWrite($"Tweaker: File dropped on slot (non-Ole) {tweakerSlot.SlotIndex}: {filePath}");
                        RxApp.MainThreadScheduler.Schedule(() =>
                        {
                            tweakerSlot.LoadFileIntoSlot(filePath);
                        });
                    }
                }
            }
            
            // ============> Other Drops

            if (!e.Data.Contains(DataFormats.Files) && e.Data.Contains(DataFormats.Text))
            {
                // Only data with text and no files gets here. A files drop from the else branch
                // fails the test above and goes straight to e.Handled.
                Utils.DeepLogWrite("CommonTree - OnDrop 06");
                {
                    // The text is matched by prefix in a fixed order; text that matches no prefix
                    // is ignored, but the event is still marked handled.
                    var text = e.Data.GetText();
                    
                    // Import
                    if (text != null && text.StartsWith("Import-"))
                    {
                        var import = effective as ImportItem;
                        if (import != null)
                        {
                            // Replace removes every occurrence of the prefix, and the rest must
                            // parse as a 64-bit integer, so Import-42 gives 42. That id, the
                            // target's idImport value and all import children go to
                            // CombineImports.
                            long idSound = Int64.Parse(text.Replace("Import-", ""));
                            MainWindowViewModel.Instance.CombineImports(NodeTreeViewModel.Instance.Imports.Children, idSound, import.Model.idImport.Value);
                        }
                    }
                    // Results List
                    else if (text != null && text.StartsWith("ResultsList---"))
                    {
                        // parts.Length - 1 counts the entries after the prefix.
                        // ResultsList---a---b splits into three parts and gives 2; the bare prefix
                        // splits into two parts and gives 1.
                        var parts = text.Split("---");

                        var grp = effective as GroupItem;
                        if (grp != null)
                        {
                            MainWindowViewModel.Instance.AddSelectedSoundsToGroup(grp);
                        }
                        else if (effective is CollectionFolderItem cfi)
                        {
                            cfi.IsVisibleBottomBorder = false;
                            cfi.IsVisibleTopBorder = false;
                            cfi.IsVisibleMainBorder = false;
                            cfi.AddFiles(parts.Length - 1);
                        }
                        else if (effective is CollectionFileItem cf)
                        {
                            cf.IsVisibleBottomBorder = false;
                            cf.IsVisibleTopBorder = false;
                            // Result entries dropped on a file row go to its owning folder,
                            // anchored on that row, with the same top/bottom flag as file drops.
                            if (cf.Owner is CollectionFolderItem parentCFI)
                            {
                                if(control is Border {Name: "borderBottom"})
                                    parentCFI.AddFiles(cf, parts.Length - 1, false);
                            
                                if(control is Border {Name: "borderTop"})
                                    parentCFI.AddFiles(cf, parts.Length - 1, true);
                            }
                        }
                        else if (effective is TweakerSlotItem tweakerSlot)
                        {
                            // Tweaker slot drop from results list
                            Utils.DeepLogWrite($"Tweaker: Results list dropped on slot {tweakerSlot.SlotIndex}");
                            // The tweaker ignores the payload's entries. It loads the first sound
                            // selected in ResultsViewModel.Instance when the scheduled work runs,
                            // and loads nothing if there is no selection.
                            RxApp.MainThreadScheduler.Schedule(() =>
                            {
                                var results = ResultsViewModel.Instance;
                                if (results != null && results.SelectedSounds != null && results.SelectedSounds.Count > 0)
                                {
                                    var filePath = results.SelectedSounds[0].GetFullPath();
                                    Utils.DeepLogWrite($"Tweaker: Loading file into slot {tweakerSlot.SlotIndex}: {filePath}");
                                    tweakerSlot.LoadFileIntoSlot(filePath);
                                }
                            });
                        }
                    }
                    // Collection Folder
                    else if (text != null && text.StartsWith("CFolder-"))
                    {
                        // Move
                        var name = text.Replace("CFolder-", "");
                        // name is the payload with every CFolder- removed. On the root the folder
                        // goes to OnMove. On a folder row, the top or bottom border reorders it
                        // relative to that folder, and any other part of the row calls OnMove with
                        // that folder.
                        if (effective is CollectionRoot parent)
                        {
                            NodeTreeViewModel.Instance.Collections.OnMove(name, parent);
                        }
                        else if (effective is CollectionFolderItem cfi)
                        {
                            cfi.IsVisibleBottomBorder = false;
                            cfi.IsVisibleTopBorder = false;
                            cfi.IsVisibleMainBorder = false;

                            if (control is Border {Name: "borderBottom"})
                                NodeTreeViewModel.Instance.Collections.OnReArrange(name, cfi, false);
                            else if (control is Border {Name: "borderTop"})
                                NodeTreeViewModel.Instance.Collections.OnReArrange(name, cfi, true);
                            else
                                NodeTreeViewModel.Instance.Collections.OnMove(name, cfi);
                        }
                    }
                    // Collection File
                    else if (text != null && text.StartsWith("CFile-"))
                    {
                        // A collection file is moved or reordered on a folder row the same way as
                        // a folder. On a file row, only its top or bottom border does anything.
                        if (effective is CollectionFolderItem cfi)
                        {
                            cfi.IsVisibleBottomBorder = false;
                            cfi.IsVisibleTopBorder = false;
                            cfi.IsVisibleMainBorder = false;

                            var name = text.Replace("CFile-", "");
                            if (control is Border {Name: "borderBottom"})
                                NodeTreeViewModel.Instance.Collections.OnReArrange(name, cfi, false);
                            else if (control is Border {Name: "borderTop"})
                                NodeTreeViewModel.Instance.Collections.OnReArrange(name, cfi, true);
                            else
                                NodeTreeViewModel.Instance.Collections.OnMove(name, cfi);
                        }
                        else if (effective is CollectionFileItem cf)
                        {
                            cf.IsVisibleBottomBorder = false;
                            cf.IsVisibleTopBorder = false;

                            var name = text.Replace("CFile-", "");
                            if (control is Border {Name: "borderBottom"})
                                NodeTreeViewModel.Instance.Collections.OnReArrange(name, cf, false);
                            else if (control is Border {Name: "borderTop"})
                                NodeTreeViewModel.Instance.Collections.OnReArrange(name, cf, true);
                        }
                    }
                }
            }

            // Only drops from the else branch that got past every early return reach this line.
            e.Handled = true;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        
        // ---------------->
        // --------------------------------------------------------------> DRAG OVER EVENTS
        // ---------------->
                // handle dropping files onto various models
        AddHandler(DragDrop.DragOverEvent, (sender, e) =>
        {
            // Drag-over only sets e.DragEffects; it changes no highlight and no model state.
            if (e.Source is not Control control || MainWindowViewModel.Instance.IsDnDFromWaveform)
            {
                e.DragEffects = DragDropEffects.None;
                return;
            }

            var effective = FindEffectiveDataContext(control);
            if (effective == null)
            {
                e.DragEffects = DragDropEffects.None;
                return;
            }

            // For the first data-object type every files drag shows Copy whatever the target; a
            // drag without files leaves the effect as it was.
            if (!Utils.IsMacOS() && e.Data.GetType().ToString().Contains("OleDataObject") 
                || Utils.IsMacOS() && e.Data.GetType().ToString().Contains("ClipboardDataObject"))
            {
                if (e.Data.Contains(DataFormats.Files))
                {
                    // Allow dropping files on any draggable tree element (copy by default)
                    if (effective is TweakerSlotItem or ImportItem or GroupItem or UCSRoot or UCSItem or CollectionFolderItem or CollectionFileItem)
                        e.DragEffects = DragDropEffects.Copy;
                    else 
                        e.DragEffects = DragDropEffects.Copy;
                }
                return;
            }
            
            // Here an ImportItem target gets no effect set, and a file row accepts only on its top
            // or bottom border.
            if (e.Data.Contains(DataFormats.Files))
            {
                if (effective is GroupItem grp)
                {
                    e.DragEffects = DragDropEffects.Copy;
                }
                else if (effective is UCSRoot || effective is UCSItem)
                {
                    e.DragEffects = DragDropEffects.Copy;
                }
                else if (effective is CollectionFolderItem)
                {
                    e.DragEffects = DragDropEffects.Copy;
                }
                else if (effective is CollectionFileItem)
                {
                    if(control is Border {Name: "borderBottom"})
                        e.DragEffects = DragDropEffects.Copy;
                            
                    else if(control is Border {Name: "borderTop"})
                        e.DragEffects = DragDropEffects.Copy;
                    
                    else
                        e.DragEffects = DragDropEffects.None;
                }
                else if (effective is TweakerSlotItem)
                {
                    e.DragEffects = DragDropEffects.Copy;
                }
            }
            else if (e.Data.Contains(DataFormats.Text))
            {
                // For text, any target that fits no case keeps the effect it came with.
                var text = e.Data.GetText();
                if (text != null)
                {
                    if (text.StartsWith("Import-"))
                    {
                        if (effective is ImportItem import)
                            e.DragEffects = DragDropEffects.Copy;
                    }
                    else if (text.StartsWith("ResultsList---"))
                    {
                        // After the group, folder and tweaker cases, the border-name test applies
                        // to any target, so a file row's top or bottom border shows Copy.
                        if (effective is GroupItem grp)
                        {
                            e.DragEffects = DragDropEffects.Copy;
                        }
                        else if (effective is CollectionFolderItem)
                        {
                            e.DragEffects = DragDropEffects.Copy;
                        }
                        else if (effective is TweakerSlotItem)
                        {
                            e.DragEffects = DragDropEffects.Copy;
                        }
                        else if(control is Border {Name: "borderBottom"})
                            e.DragEffects = DragDropEffects.Copy;
                            
                        else if(control is Border {Name: "borderTop"})
                            e.DragEffects = DragDropEffects.Copy;
                        else
                            e.DragEffects = DragDropEffects.None;
                    }
                    else if (text.StartsWith("CFolder-"))
                    {
                        if (effective is CollectionRoot parent)
                            e.DragEffects = DragDropEffects.Copy;
                        
                        else if (effective is CollectionFolderItem cfi)
                            e.DragEffects = DragDropEffects.Copy;
                        
                        else
                            e.DragEffects = DragDropEffects.None;
                    }
                    else if (text.StartsWith("CFile-"))
                    {
                        // Unlike a folder, a file shows None over the collection root.
                        if (effective is CollectionFolderItem cfi)
                            e.DragEffects = DragDropEffects.Copy;
                        
                        else if (effective is CollectionRoot parent)
                            e.DragEffects = DragDropEffects.None;
                        
                        else if(control is Border {Name: "borderBottom"})
                            e.DragEffects = DragDropEffects.Copy;
                            
                        else if(control is Border {Name: "borderTop"})
                            e.DragEffects = DragDropEffects.Copy;
                        
                        else
                            e.DragEffects = DragDropEffects.None;
                    }
                }
            }

        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        AddHandler(DragDrop.DragEnterEvent, OnDragEnter, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DragLeaveEvent, OnDragLeave, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    /// <summary>
    /// Clears the green lines, then turns off only the highlight of the area being left. The bottom
    /// or top border is matched by name, and on a folder row any other control turns off the main
    /// highlight.
    /// </summary>
    private void OnDragLeave(object sender, DragEventArgs e)
    {
        NodeTreeViewModel.Instance.Collections.ClearGreenLines();
        
        if (e.Source is not Control control || MainWindowViewModel.Instance.IsDnDFromWaveform)
        {
            e.DragEffects = DragDropEffects.None;
            return;
        }

        var effective = FindEffectiveDataContext(control);
        if (effective == null)
        {
            e.DragEffects = DragDropEffects.None;
            return;
        }

        if (effective is CollectionFolderItem cfi)
        {
            if(control is Border {Name: "borderBottom"})
                cfi.IsVisibleBottomBorder = false;
                
            else if(control is Border {Name: "borderTop"})
                cfi.IsVisibleTopBorder = false;
            else
                cfi.IsVisibleMainBorder = false;
        }
        // A file row has no main highlight, so leaving any other part of it changes nothing.
        if (effective is CollectionFileItem cf)
        {
            if(control is Border {Name: "borderBottom"})
                cf.IsVisibleBottomBorder = false;
                
            else if(control is Border {Name: "borderTop"})
                cf.IsVisibleTopBorder = false;
        }
    }
}

/*
 * Adds the selected result sounds to a group and merges one Import into another. Both methods
 * check their input on the UI thread, do the slow work on the task pool, and then return to the
 * main thread to hide their dialog. AddFilesToGroup builds one SongItem per selected sound and
 * reindexes the group once at the end. CombineImport first checks the edition, then finds both
 * imports in the tree and asks the user to confirm. It then merges them in the database and
 * refreshes whichever node is on screen, along with "All Collections".
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Rendering;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dock.Model.Core;
using FluentAvalonia.UI.Windowing;
using FluentAvalonia.UI.Controls;
using Newtonsoft.Json;
using ReactiveUI;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Model.Interface;
using elvezo.Views;
using elvezo.Database;
using elvezo.Models;
using elvezo.Models.NodeTree;
using elvezo.Services;
using elvezo.Permission;
using elvezo.Chunks.Writers;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.NodeTree;
using elvezo.ViewModels.Tools;
using elvezo.WPFSoundVisualizationLib;
using Key = Avalonia.Input.Key;
using Newtonsoft.Json.Linq;
using Avalonia.Controls.Primitives;
using System.Text.RegularExpressions;
using ProcessThread = System.Diagnostics.ProcessThread;
using System.Threading;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using elvezo.Helper;
using elvezo.Model.Enums;
using elvezo.Model.Services;
using elvezo.Models.Options;
using Color = Avalonia.Media.Color;
using Encryption = elvezo.Helper.Encryption;
using Point = Avalonia.Point;

namespace elvezo.ViewModels;

public partial class MainWindowViewModel : ReactiveObject
{
    internal void AddFilesToGroup(GroupItem groupItem)
    {
        var selectedSounds = ResultsViewModel.Instance.SelectedSounds;
        // An empty selection does nothing, and one PSE file cancels the whole add.
        if (selectedSounds.Count == 0) return;
        foreach (var s in selectedSounds)
        {
            if (s.is_cloudpack == CloudPackType.PSE_FILE)
            {
                Utils.ShowInfoMessage(LogEventType.Warn, "Can't Add PSE files to Group");
                return;
            }
        }

        // The progress dialog is shown only when the selection holds more items than
        // RESOLVE_INITIAL_DELAY_MS. Smaller adds run without it, but HideProgressDialog is still
        // called after every add.
        if (ResultsViewModel.Instance.SelectedSounds.Count > RESOLVE_INITIAL_DELAY_MS)
        {
            IsVisibleCancelButton = true;
            IsVisibleProgressBar = true;
            ProgressDialogIsEnableCancel = false;
            ProgressDialogValue = 0;
            ProgressDialogIsIndeterminate = true;
            ShowProgressDialog("Adding Sounds ...", "Please wait", "");
        }

        // The group is filled on the task pool, so the UI stays responsive. HideProgressDialog has
        // to be sent back to the main thread because it touches the UI.
        Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
        {
            foreach (var soundView in selectedSounds)
            {
                var songItem = new SongItem();
                songItem.SetValues(soundView);
                // Members are added without per-item reindexing; the group is reindexed once after
                // all are in.
                groupItem.AddGroupMember(songItem, false, false);
            }

            groupItem.DoReIndexOnGroup();
            // The dialog is hidden only after DoReIndexOnGroup returns, so it stays up until the
            // group is fully reindexed.
            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
            {
                HideProgressDialog();
            });
        });
    }

    /// <summary>
    /// Both ids are numeric, but tree items keep their Id as a string. The lookups below therefore
    /// compare against ToString; for example, importId 42 matches the item whose Id is "42".
    /// </summary>
    public async void CombineImport(long importId, long targetImportId)
    {
        // Merging is refused in the Free edition before any lookup.
        if (Instance.Version == VersionControl.Free)
        {
            Utils.ShowMessage(LogEventType.Error, "Merge Imports:",
                "The Merging and Rescanning of 'Imports' NOT possible in the FREE Edition.  Upgrade to a Premium version to get this ability.");
            return;
        }

        // When there is no database provider, the method ends here without a message.
        var dbProvider = ((App)Avalonia.Application.Current).GetDBProvider();
        if (dbProvider != null)
        {
            IChildItemBase fromImportItem = NodeTreeViewModel.Instance.Imports.Children.Where(i => i.Id == importId.ToString()).FirstOrDefault();
            IChildItemBase targetImportItem = NodeTreeViewModel.Instance.Imports.Children.Where(i => i.Id == targetImportId.ToString()).FirstOrDefault();
            // If either import is not found in the tree, nothing happens and no message is shown.
            if (fromImportItem != null && targetImportItem != null)
            {
                // Both items were found by their own id, so this fires exactly when importId
                // equals targetImportId.
                if (fromImportItem.Id == targetImportItem.Id)
                {
                    Utils.ShowInfoMessage(LogEventType.Error, "Merge Imports:",
                        "You can't drag an 'Import' to into itself.");
                    return;
                }

                // Only the Primary answer goes on to the merge; any other result leaves both
                // imports unchanged.
                if (await Utils.ShowQuestion("Merge Imports:",
                        $"Combine '{fromImportItem.Title}' into '{targetImportItem.Title}'?\r\nNOTE: This Can NOT be undone.") != ContentDialogResult.Primary)
                {
                    return;
                }

                // The wait dialog stays up across the background merge and is hidden in the
                // main-thread callback that follows it.
                ShowWaitDialog("Merging Imports...", "Please wait...");

                // The merge runs off the UI thread. Tree updates are marshalled back afterwards.
                Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
                {
                    // The source is passed by its string tree Id and the target by its numeric id.
                    dbProvider?.UpdateCombineImports(fromImportItem.Id, targetImportId);
                    // Everything after the database merge changes the tree, the grid and the
                    // dialogs, so it runs on the main thread.
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        HideWaitDialog();
                        Utils.SetMark("Import " + fromImportItem.Title + " successfully merged into " +
                                      targetImportItem.Title, true);
                        // When the merged source was on screen, the grid is cleared and reloaded
                        // with Imports, and the target is selected in its place.
                        if (fromImportItem.Id ==
                            NodeTreeViewModel.Instance.CurrentNodeItem.Id)
                        {
                            NodeTreeViewModel.Instance.MyTreeDataGridSource.Items =
                                new List<NodeTreeItem>();
                            NodeTreeViewModel.Instance.MyTreeDataGridSource.Items =
                                NodeTreeViewModel.Instance.Imports.Children;
                            NodeTreeViewModel.Instance.MyTreeDataGridSource.RowSelection!.SingleSelect = false;
                            // Multi-select is turned on before the target row is selected. The row
                            // is found by its position in Imports.Children, the list just assigned
                            // to Items.
                            NodeTreeViewModel.Instance.MyTreeDataGridSource.RowSelection!.Select(NodeTreeViewModel
                                .Instance.MyTreeDataGridSource.Items.IndexOf(targetImportItem));
                        }
                        else if (targetImportId == NodeTreeViewModel.Instance.CurrentNodeItem.Id)
                        {
                            // When the target import is the node being shown, its results are
                            // requested again so that the merged sounds appear.
                            NodeTreeViewModel.Instance.RequestResults(targetImportItem);
                        }

                        // "All Collections" is found by its title and reindexed after every merge,
                        // then reloaded if it is the current node.
                        CollectionItem allCollections = NodeTreeViewModel.Instance.Collections.Children
                            .FirstOrDefault(s => s.Title == "All Collections") as CollectionItem;
                        if (allCollections != null)
                        {
                            allCollections.DoReIndexOnCollection();
                            // The collection is reindexed even when it is not on screen, but its
                            // results are reloaded only when it is the current node.
                            if (allCollections.Id == NodeTreeViewModel.Instance.CurrentNodeItem.Id)
                            {
                                NodeTreeViewModel.Instance.RequestResults(NodeTreeViewModel.Instance.CurrentNodeItem);
                            }
                        }
                    });
                });
            }
        }
    }
}

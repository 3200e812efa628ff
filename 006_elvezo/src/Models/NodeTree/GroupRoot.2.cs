/*
 * Serves as the root tree node whose children are the GroupItem nodes. It adds groups with unique
 * default names and random colours, shows or hides all groups, and deletes all groups. It also
 * loads each group's sound ids from the database and answers which groups contain a given sound.
 * Database work runs on the task pool scheduler, and changes to Children are scheduled back on the
 * main thread. Most commands first return when MainWindowViewModel reports database work in
 * progress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Windows.Input;
using Avalonia;
using Avalonia.Media;
using FluentAvalonia.UI.Controls;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Enums;
using elvezo.Model.Interface;
using elvezo.Model.Services;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;
using ReactiveUI;

namespace elvezo.Models.NodeTree;

public class GroupRoot : ParentItemBase, IGroupRootItem
{
    public ICommand AddCommand { get; }
    public ICommand ShowAllCommand { get; }
    public ICommand HideAllCommand { get; }
    public ICommand RemoveAllCommand { get; }
    public string NewGroupName = "";
    /// <summary>
    /// Counter for default names; it only grows, so later names continue after the last one used.
    /// </summary>
    private int _newNameIndex = 0;

    public GroupRoot()
    {
        Id = nameof(IGroupRootItem);
        Title = nameof(IGroupRootItem);

        AddCommand = ReactiveCommand.Create(OnAddGroup);
        ShowAllCommand = ReactiveCommand.Create(OnShowAllGroup);
        HideAllCommand = ReactiveCommand.Create(OnHideAllGroup);
        RemoveAllCommand = ReactiveCommand.Create(OnRemoveAll);
        // Removing the root node only hides the "Groups" tree entry.
        RemoveNodeCommand = ReactiveCommand.Create(() => { NodeTreeViewModel.Instance.HideNodeTreeItem("Groups"); });
    }

    private async void OnRemoveAll()
    {
        if( MainWindowViewModel.Instance.IsDBProcessing(true))
            return;
        
        if (!UserSessionManager.Instance.CanPerformOperation(OperationType.DeleteGroup))
        {
            string message = UserSessionManager.Instance.GetPermissionDeniedMessage(OperationType.DeleteGroup);
            Utils.ShowInfoMessage(LogEventType.Notice, "Permission Denied:", message);
            return;
        }
                
        var dlgRes = await Utils.ShowQuestion("Remove All 'Groups':",
            "Are you sure you want to remove all assigned 'Groups' in the entire Database?\r\nThis action can NOT be undone.");
        if (dlgRes != ContentDialogResult.Primary)
            return;

        var dbProvider = ((App)Application.Current!).GetDBProvider();
        if (dbProvider != null)
        {
            // Groups are deleted one at a time, and the children are cleared only after every
            // deletion has been awaited.
            foreach (GroupItem groupItem in Children)
            {
                var group = groupItem.Model!;

                await dbProvider.OnRemoveGroup(group);
            }

            Children.Clear();
        }
    }

    public void RemoveGroup(GroupItem groupItem)
    {
        Children.Remove(groupItem);
    }

    private async void OnHideAllGroup()
    {
        if( MainWindowViewModel.Instance.IsDBProcessing(true))
            return;
        
        var dbProvider = ((App)Application.Current!).GetDBProvider();
        if (dbProvider != null)
        {
            // isDimmed is set to 1 outright instead of toggled, so groups that are already hidden
            // stay hidden. Each update is awaited before the next one.
            foreach (var item in Children)
            {
                item.IsShowHide = false;
                
                var model = ((GroupItem)item).Model;
                model.isDimmed = 1;
                await dbProvider.OnUpdateGroup(model);
            }
        }
    }

    private async void OnShowAllGroup()
    {
        if( MainWindowViewModel.Instance.IsDBProcessing(true))
            return;
        
        var dbProvider = ((App)Application.Current!).GetDBProvider();
        if (dbProvider != null)
        {
            foreach (var item in Children)
            {
                item.IsShowHide = true;

                var model = ((GroupItem)item).Model;
                // The opposite of OnHideAllGroup: every group is marked visible, with isDimmed 0.
                model.isDimmed = 0;
                await dbProvider.OnUpdateGroup(model);
            }
        }
    }

    private void OnAddGroup()
    {
        if( MainWindowViewModel.Instance.IsDBProcessing(true))
            return;
        
        if (!UserSessionManager.Instance.CanPerformOperation(OperationType.CreateGroup))
        {
            string message = UserSessionManager.Instance.GetPermissionDeniedMessage(OperationType.CreateGroup);
            Utils.ShowInfoMessage(LogEventType.Notice, "Permission Denied:", message);
            return;
        }
        MainWindowViewModel.Instance.soundPlayer.Pause();
        
        // Expands the root before the name is chosen so the new child appears in view once it is
        // added.
        Expand();
        
        // D2 pads to two digits, for example 0 gives "Group_00" and 100 gives "Group_100". If
        // Group_00 is taken, the loop tries Group_01, and the counter ends at 2 for the next add.
        string newTitle = $"Group_{_newNameIndex.ToString("D2")}";
        while (IsExistsTitle(newTitle))
        {
            _newNameIndex++;
            newTitle = $"Group_{_newNameIndex.ToString("D2")}";
        }
        _newNameIndex++;

        Scheduler.Schedule(RxApp.TaskpoolScheduler, async () =>
        {
            var dbProvider = ((App)Application.Current!).GetDBProvider();
            if (dbProvider != null)
            {

                // The seed comes from the clock ticks truncated to int.
                var random = new Random((int)DateTime.Now.Ticks);
                var colorValue = random.Next();
                // Keeps random RGB bits and forces alpha to 0xFF so the colour is always opaque.
                // For example, 0x12345678 becomes 0xFF345678.
                colorValue = (int)((long)colorValue & 0x00FFFFFF);       // AARRGGBB
                colorValue = (int)((long)colorValue | 0xFF000000);

                Database.Domain.Entities.Group group = new Database.Domain.Entities.Group()
                {
                    GroupName = newTitle,
                    Color = colorValue,
                    isDimmed = 0
                };

                await dbProvider.OnAddGroup(group);

                // The item is built only after the insert has been awaited, and it takes its Id
                // from group.idGroup.
                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                {
                    NewGroupName = newTitle;
                    GroupItem newOne = new GroupItem(group, Color.FromUInt32((uint)group.Color!.Value))
                    {
                        Id = group!.idGroup.ToString(),
                        Title = group.GroupName,
                        IsShowHide = group.isDimmed == 1 ? false : true,
                        FontSize = FontSize
                    };
                    Children.Add(newOne);
                    
                    Expand();
                });
            }
        });
    }


    /// <summary>
    /// Returns an empty list when no group holds the sound.
    /// </summary>
    public List<GroupItem> GetGroupItems(long idSound)
    {
        List<GroupItem> result = new List<GroupItem>();
        foreach (GroupItem item in Children)
        {
            if (!item.SoundIds.Contains(idSound))
                continue;

            result.Add(item);
        }

        return result;
    }

    public List<IChildItemBase> GetDimmedItems()
    {
        var result = Children.Where(x => x.IsShowHide == false).ToList();
        
        return result;
    }
    
    public List<IChildItemBase> GetHighlightedItems()
    {
        var result = Children.Where(x => x.IsHighlighted == true).ToList();
        return result;
    }

    /// <summary>
    /// Does nothing without a provider. When the query returns no rows, each group keeps its
    /// current SoundIds.
    /// </summary>
    public void ReadGroupItems()
    {
        var dbProvider = ((App)Application.Current!).GetDBProvider();
        if (dbProvider == null)
            return;

        Scheduler.Schedule(RxApp.TaskpoolScheduler, async () =>
        {
            var groups = await dbProvider.OnGetGroupAllSoundAsync();
            var soundList = groups;

            if (soundList.Any())
            {
                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                {
                    foreach (GroupItem groupItem in Children)
                    {
                        // Each group Id must be a numeric string; long.Parse throws otherwise.
                        long groupId = long.Parse(groupItem.Id);
                        var idSounds = soundList.Where(x => x.idGroup == groupId).Select(x => x.idSound)
                            .ToList();

                        // The set is cleared and refilled, so ids removed elsewhere in the
                        // database disappear locally. Null sound ids are skipped.
                        groupItem.SoundIds.Clear();
                        foreach (var idSound in idSounds)
                        {
                            if (idSound == null)
                                continue;
                            
                            if (!groupItem.SoundIds.Contains(idSound.Value))
                            {
                                groupItem.SoundIds.Add(idSound.Value);
                            }
                        }
                    }
                });
            }
        });
    }
}

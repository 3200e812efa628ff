using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Windows.Input;
using Avalonia.Controls.Primitives;
using ReactiveUI;
using System;
using elvezo.Database;
using elvezo.Database.Domain.Entities;
using Avalonia.Threading;
using elvezo.Helper;
using elvezo.Model.Enums;
using elvezo.Model.Interface;
using elvezo.Model.Services;
using elvezo.Models.Options;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;
using FluentAvalonia.UI.Controls;

using Avalonia;
using Avalonia.Data;
using Avalonia.Media;

// ReSharper disable NotResolvedInText

namespace elvezo.Models.NodeTree;

/// <summary>
/// 'The GroupRoot class inherits from the ParentItemBase class and has two fields, four ICommand properties, and methods to read and manage the group items from a database.'
/// </summary>
public class GroupRoot : ParentItemBase, IGroupRootItem
{
    /// <summary>
    /// '_newNameIndex is an integer field in the GroupRoot class that is used to keep track of the index of the new name added to the node tree.'
    /// </summary>
    private int _newNameIndex;

    #region Commands
    /// <summary>
    /// 'The properties AddCommand, ShowAllCommand, HideAllCommand, and RemoveAllCommand are all ICommand objects that are used to invoke the corresponding functions when called.'
    /// </summary>
    /// <value>"AddCommand" is an ICommand that adds a new group.
    /// 
    /// "ShowAllCommand" is an ICommand to show all groups.
    /// 
    /// "HideAllCommand" is an ICommand to hide all groups.
    /// 
    /// "RemoveAllCommand" is an ICommand used to remove all groups.</value>
    public ICommand AddCommand { get; }
    public ICommand ShowAllCommand { get; }
    public ICommand HideAllCommand { get; }
    public ICommand RemoveAllCommand { get; }
    #endregion

    #region Properties
    /// <summary>
    /// 'The string field NewGroupName is public and can be accessed by other classes.'
    /// </summary>
    /// <value>The value is an empty string "".</value>
    public string NewGroupName = "";
    #endregion

    /// <summary>
    /// 'The GroupRoot class is a subclass of the ParentItemBase class that represents a group in the node tree view.'
    /// </summary>
    public GroupRoot()
    {
        Id = "IGroupRootItem";
        Title = "IGroupRootItem";
        AddCommand = ReactiveCommand.Create(OnAddGroup);
        ShowAllCommand = ReactiveCommand.Create(OnShowAllGroup);
        HideAllCommand = ReactiveCommand.Create(OnHideAllGroup);
        RemoveAllCommand = ReactiveCommand.Create(OnRemoveAll);
        // Removing this node only hides the Groups branch; no group is deleted.
        RemoveNodeCommand = ReactiveCommand.Create(() =>
        {
            NodeTreeViewModel.Instance.HideNodeTreeItem("Groups");
        });
    }

    /// <summary>
    /// 'The function OnRemoveAll is a callback function that is called when a user clicks the "Remove All" button in the context menu. It first checks if the system is free to process the request, if the user has the permission to perform the operation, and if the user confirms the action. If all checks pass, it removes every group from the database and clears the `Children` collection.'
    /// </summary>
    private async void OnRemoveAll()
    {
        // Checks run in order: database busy, delete permission, then confirmation. No dialog
        // appears while the database is busy or the user lacks the right.
        if (MainWindowViewModel.Instance.IsDBProcessing(true)) return;

        if (!UserSessionManager.Instance.CanPerformOperation(OperationType.DeleteData))
        {
            var denialMessage = UserSessionManager.Instance.GetPermissionDeniedMessage(OperationType.DeleteData);
            Utils.ShowInfoMessage(LogEventType.Warning, "Permission Denied:", denialMessage);
            return;
        }

        ContentDialogResult result = await Utils.ShowQuestion("Remove All 'Groups':", "Are you sure you want to remove all assigned 'Groups' in the entire Database?\r\nThis action can NOT be undone.");
        if (result != ContentDialogResult.Primary)
        {
            return;
        }

        
        // Without a provider nothing is removed and the tree keeps its groups. Groups are deleted
        // one at a time, and the tree is cleared only after every delete has been awaited.
        if (((App)Application.Current)?.GetDBProvider() is { } provider)
        {
            // Every child must be a GroupItem, since each is cast to read its Group model.
            foreach (IChildItemBase child in Children)
            {
                Group group = ((GroupItem)child).Model;
                await provider.OnRemoveGroup(group);
            }
            Children.Clear();
        }
    }

    /// <summary>
    /// 'The function RemoveGroup() removes a child item from the GroupRoot node tree view.'
    /// </summary>
    /// <param name="groupItem">The group who want to be removed.</param>
    public void RemoveGroup(GroupItem groupItem)
    {
        // This does not touch the database; GroupItem.OnRemove deletes the row before calling it.
        Children.Remove(groupItem);
    }

    /// <summary>
    /// 'The function OnHideAllGroup() hides all groups by setting their IsShowHide property to false and updating them in the database.'
    /// </summary>
    private async void OnHideAllGroup()
    {
        // isDimmed 1 marks a hidden group in the database and matches IsShowHide false. Without a
        // provider neither the tree nor the database changes.
        if (MainWindowViewModel.Instance.IsDBProcessing(true)) return;

        IDBProvider? provider = ((App)Application.Current)?.GetDBProvider();
        if (provider != null)
        {
            foreach (IChildItemBase child in Children)
            {
                // Each group is shown as hidden before its own update is awaited, and groups are
                // written one after another.
                child.IsShowHide = false;
                Group group = ((GroupItem)child).Model;
                group.isDimmed = 1;
                await provider.OnUpdateGroup(group);
            }
        }
    }

    /// <summary>
    /// 'The function OnShowAllGroup() sets the IsShowHide property of all child items in the node tree view to true and updates them in the database.'
    /// </summary>
    private async void OnShowAllGroup()
    {
        if (MainWindowViewModel.Instance.IsDBProcessing(true)) return;

        IDBProvider? provider = ((App)Application.Current)?.GetDBProvider();

        if (provider != null)
        {
            foreach (IChildItemBase child in Children)
            {
                child.IsShowHide = true;
                Group group = ((GroupItem)child).Model;
                // isDimmed 0 stores the group as visible, matching IsShowHide true.
                group.isDimmed = 0;
                await provider.OnUpdateGroup(group);
            }
        }
    }

    /// <summary>
    /// 'The function OnAddGroup() adds a new group to a group row in the node tree view, and inserts the new group row in the 'group' table. And it'll generate a new group name if the new group name already exists.'
    /// </summary>
    private void OnAddGroup()
    {
        // The busy and create-permission checks come before the player is paused or the tree is
        // expanded.
        if (MainWindowViewModel.Instance.IsDBProcessing(true)) return;

        if (!UserSessionManager.Instance.CanPerformOperation(OperationType.CreateData))
        {
            var denialMessage = UserSessionManager.Instance.GetPermissionDeniedMessage(OperationType.CreateData);
            Utils.ShowInfoMessage(LogEventType.Warning, "Permission Denied:", denialMessage);
            return;
        }
        //we don't want player keep playing when we're adding a group.
        MainWindowViewModel.Instance.soundPlayer.Pause();
        //Need to Expand() function always, otherwise it'll be like to context menu bar disappear after pressing 'Add Group' button.

        Expand();
        // Names are Group_ plus the index with at least two digits, so 3 gives Group_03 and
        // 123 gives Group_123. The index only grows, so a taken name is skipped by counting up
        // from the last index used.
        string newTitle = string.Format("Group_{0}",_newNameIndex.ToString("D2"));
        while(IsExistsTitle(newTitle))
        {
            _newNameIndex++;
            newTitle = string.Format("Group_{0}",_newNameIndex.ToString("D2"));
        }
        _newNameIndex++;
        // The insert runs on the task pool, and the tree item is built back on the main thread
        // because it changes tree state shown in the UI.
        Scheduler.Schedule(RxApp.TaskpoolScheduler, async () =>
        {
            IDBProvider? provider = ((App)Application.Current)?.GetDBProvider();
            if (provider! == null)
                return;

            // Seeded from the low 32 bits of the current tick count.
            Random randomNumber = new Random((int)DateTime.Now.Ticks);
            // Next() is never negative. The mask keeps only the red, green and blue bytes and
            // alpha is forced to 0xFF, so 0x12345678 becomes 0xFF345678. That value is negative as
            // an int and is read back through a uint cast.
            int newColor = randomNumber.Next();
            // first, clear alpha bits, second, set alpha bits to 0xFF
            newColor = newColor & 0x00FFFFFF;
            // Set alpha to 0xFF
            newColor |= unchecked((int)0xFF000000);

            Group model = new Group
            {
                GroupName = newTitle,
                Color = newColor,
                isDimmed = 0,
            };

            // The item is built only after the insert has been awaited, so its Id is taken from
            // model.idGroup as it stands after the insert.
            await provider.OnAddGroup(model);

            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
            {
                // NewGroupName holds the name of the last group added here.
                NewGroupName = newTitle;
                GroupItem item = new GroupItem(model, Color.FromUInt32((uint)model.Color))
                {
                    Id = model.idGroup.ToString()!,
                    Title = model.GroupName,
                    IsShowHide = model.isDimmed is 1 ? false : true,
                    IsStayingOnSelect = false,
                    FontSize = FontSize
                };

                Children.Add(item);
                Expand();
            });
        });
    }

    /// <summary>
    /// 'The function GetGroupItems() takes a long parameter and returns a list of GroupItem objects from the children of the ParentItemBase object.'
    /// </summary>
    /// <param name="idSound">The parameter idSound is a long integer representing the sound identifier of the sound file the group belongs to.</param>
    /// <returns>A list of GroupItem objects that contain the idSound.</returns>
    public List<GroupItem> GetGroupItems(long idSound)
    {
        // Every child must be a GroupItem. Returns an empty list when no group holds the sound.
        List<GroupItem> childItems = new List<GroupItem>();
        foreach (GroupItem child in Children)
        {
            if (child.SoundIds.Contains(idSound))
            {
                childItems.Add(child);
            }
        }

        return childItems;
    }

    /// <summary>
    /// 'The function GetDimmedItems() returns a list of all the children of the GroupRoot node tree view that are not visible.'
    /// </summary>
    /// <returns>A list of IChildItemBase objects that are not show object.</returns>
    public List<IChildItemBase> GetDimmedItems()
    {
        // Hidden groups are those with IsShowHide false, stored as isDimmed 1.
        return Children.Where(x => x.IsShowHide is false).ToList();
    }

    /// <summary>
    /// 'The function GetHighlightedItems() returns a list of all the children of the GroupRoot node tree view that are highlighted.'
    /// </summary>
    /// <returns>A list of IChildItemBase objects that are highlighted.</returns>
    public List<IChildItemBase> GetHighlightedItems()
    {
        return Children.Where(x => x.IsHighlighted).ToList();
    }

    /// <summary>
    /// 'The function ReadGroupItems() reads the sound ids of every group from the database and stores them in the group items of the node tree view.'
    /// </summary>
    public void ReadGroupItems()
    {
        IDBProvider? provider = ((App)Application.Current)?.GetDBProvider();
        if (provider == null)
        {
            return;
        }
        // The read runs on the main thread, as the tree's other reads do: the catalogue's contexts
        // share one connection, and a read on the task pool could break a search running there.
        Scheduler.Schedule(RxApp.MainThreadScheduler, async () =>
        {
            var result = await provider.OnGetGroupAllSoundAsync();

            // With no rows at all, the items keep their current SoundIds instead of being emptied.
            if(result.Any())
            {
                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                {
                    foreach (GroupItem child in Children)
                    {
                        // Each child Id must parse as a long, since it holds the group's idGroup.
                        long id = long.Parse(child.Id);
                        List<long?> childIDs = result.Where(x=>x.idGroup == id).Select(x=>x.idSound).ToList();
                        // The set is rebuilt from scratch so memberships removed in the database
                        // disappear. Null sound ids and repeats are skipped.
                        child.SoundIds.Clear();
                        foreach (long? item in childIDs)
                        {
                            if (item.HasValue && !child.SoundIds.Contains(item.Value))
                            {
                                child.SoundIds.Add(item.Value);
                            }
                        }
                    }
                });
            }
        });
    }
}

/*
 * Owns the group items of the peek tree and the commands that act on all groups at once. Adding a
 * group builds a unique name and a random color on the task pool and inserts the Group entity
 * through the database provider. It then creates and appends the matching GroupItem on the main
 * scheduler. Show-all, hide-all and remove-all walk the children and update each stored entity
 * with its own awaited database call. ReadGroupItems fills every child's SoundIds from a single
 * query, and GetGroupItems relies on those caches to find the groups of a sound.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using elvezo.Model;
using FluentAvalonia.UI.Controls;
using ReactiveUI;
using System.Windows.Input;
using elvezo.Model.Interface;
using elvezo.ViewModels;

namespace elvezo.Models.PeekTree;

public class GroupRoot : ParentItemBase, IGroupRootItem
{
    /// <summary>
    /// Counter for generated names. It is never reset, so the search for a free name resumes from
    /// the last index used.
    /// </summary>
    private int _newNameIndex;
    public ICommand AddCommand { get; }
    public ICommand ShowAllCommand { get; }
    public ICommand HideAllCommand { get; }
    public ICommand RemoveAllCommand { get; }
    public string NewGroupName = "";

    public GroupRoot()
    {
        Id = nameof(IGroupRootItem);
        Title = nameof(IGroupRootItem);

        AddCommand = ReactiveCommand.Create(OnAddGroup);
        ShowAllCommand = ReactiveCommand.Create(OnShowAllGroup);
        HideAllCommand = ReactiveCommand.Create(OnHideAllGroup);
        RemoveAllCommand = ReactiveCommand.Create(OnRemoveAll);
    }


    private async void OnRemoveAll()
    {
        if (MainWindowViewModel.Instance.IsDBProcessing())
            return;

        //are you sure?
        if (await Utils.ShowQuestion("Remove All 'Groups':",
              "Are you sure you want to remove all assigned 'Groups' in the entire Database?\r\nThis action can NOT be undone.") is not
            ContentDialogResult.Primary)
            return;

        // Deletes the group entities one by one, awaiting each call, and clears the tree only
        // after the loop finishes. Nothing is removed when no provider is available.
        var dbProvider =
            ((App)Avalonia.Application.Current).GetDBProvider();
        if (dbProvider != null)
        {
            foreach (var child in Children)
            {
                var group = ((GroupItem)child).Model;
                await dbProvider.OnRemoveGroup(group);
            }

            Children.Clear();
        }
    }

    /// <summary>
    /// Removes only the tree item; GroupItem.OnRemove deletes the database entity before it calls
    /// this.
    /// </summary>
    public void RemoveGroup(GroupItem groupItem)
    {
        Children.Remove(groupItem);
    }

    private async void OnHideAllGroup()
    {
        if (MainWindowViewModel.Instance.IsDBProcessing())
            return;

        var dbProvider =
            ((App)Avalonia.Application.Current).GetDBProvider();
        if (dbProvider != null)
        {
            // IsShowHide false pairs with isDimmed 1, the same mapping new items use when they
            // derive IsShowHide from isDimmed.
            foreach (var child in Children)
            {
                //update ui
                child.IsShowHide = false;

                //update db
                var group = ((GroupItem)child).Model;
                group.isDimmed = 1;
                await dbProvider.OnUpdateGroup(group);
            }
        }
    }

    private async void OnShowAllGroup()
    {
        if (MainWindowViewModel.Instance.IsDBProcessing())
            return;

        var dbProvider =
            ((App)Avalonia.Application.Current).GetDBProvider();
        if (dbProvider != null)
        {
            foreach (var child in Children)
            {
                //update ui
                child.IsShowHide = true;

                //update db
                var group = ((GroupItem)child).Model;
                group.isDimmed = 0;
                await dbProvider.OnUpdateGroup(group);
            }
        }
    }

    private void OnAddGroup()
    {
        if (MainWindowViewModel.Instance.IsDBProcessing())
            return;

        MainWindowViewModel.Instance.soundPlayer.Pause();
        this.Expand();

        // Name generation, the random color and the insert run on the task pool. The children
        // collection is changed only inside the nested main-thread schedule.
        RxApp.TaskpoolScheduler.Schedule(async () =>
        {
            var dbProvider =
                ((App)Avalonia.Application.Current).GetDBProvider();
            if (dbProvider != null)
            {
                //generate a nice unique title for the group
                var newTitle = $"Group_{_newNameIndex.ToString("D2")}";
                // The format gives at least two digits: index 3 gives Group_03 and index 123 gives
                // Group_123. If Group_00 and Group_01 exist, the loop advances to index 2 and
                // settles on Group_02.
                while (IsExistsTitle(newTitle))
                {
                    _newNameIndex++;
                    newTitle = $"Group_{_newNameIndex.ToString("D2")}";
                }

                //random color
                Random rnd = new Random((int)DateTime.Now.Ticks);
                // Example: a random value 0x12345678 becomes 0x00345678 and then 0xFF345678, which
                // is negative as an int.
                int uintColor = rnd.Next();
                // Keeps the random lower three bytes and forces the alpha byte to 0xFF before
                // storing as int.
                uintColor = (int)(uintColor & 0x00FFFFFF);
                uintColor = (int)(uintColor | 0xFF000000);

                var model = new Database.Domain.Entities.Group
                {
                    GroupName = newTitle,
                    Color = uintColor,
                    isDimmed = 0
                };

                await dbProvider.OnAddGroup(model);
                RxApp.MainThreadScheduler.Schedule(() =>
                {
                    NewGroupName = newTitle;
                    // The item Id is the entity's idGroup as read after the awaited insert.
                    // ReadGroupItems later parses it back with long.Parse.
                    var g = new GroupItem(model, Avalonia.Media.Color.FromUInt32((uint)model.Color))
                    {
                        Id = model.idGroup.ToString(),
                        Title = model.GroupName,
                        IsShowHide = model.isDimmed != 1,
                        FontSize = this.FontSize
                    };
                    Children.Add(g);
                    this.Expand();
                    return;
                });
            }
        });
    }

    /// <summary>
    /// The result is only as current as the SoundIds caches, which ReadGroupItems and the GroupItem
    /// add and remove methods keep filled.
    /// </summary>
    public List<GroupItem> GetGroupItems(long idSound)
    {
        List<GroupItem> results = new List<GroupItem>();
        foreach (GroupItem child in Children)
        {
            if (child.SoundIds.Contains(idSound))
            {
                results.Add(child);
            }
        }

        return results;
    }

    public List<IChildItemBase> GetDimmedItems()
    {
        return Children.Where(x => !x.IsShowHide).ToList();
    }

    public List<IChildItemBase> GetHighlightedItems()
    {
        return Children.Where(x => x.IsHighlighted).ToList();
    }

    /// <summary>
    /// Loads all group-sound rows once and filters them for each child by idGroup. Every child's Id
    /// must therefore be a numeric string, or long.Parse throws. Null sound ids are skipped.
    /// </summary>
    public async void ReadGroupItems()
    {
        var dbProvider =
            ((App)Avalonia.Application.Current).GetDBProvider();
        if (dbProvider == null)
            return;

        var data = await dbProvider.OnGetGroupAllSoundAsync();

        foreach (GroupItem child in Children)
        {
            var idGroup = long.Parse(child.Id);
            List<long?> listIdSounds = data.Where(x => x.idGroup == idGroup).Select(x => x.idSound).ToList();
            child.SoundIds.Clear();

            foreach (long? i in listIdSounds)
            {
                if (i.HasValue && !child.SoundIds.Contains(i.Value))
                {
                    child.SoundIds.Add(i.Value);
                }
            }
        }
    }
}

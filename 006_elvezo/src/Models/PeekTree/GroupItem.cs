/*
 * Represents one user-defined group in the peek tree. It wraps a database Group entity and caches
 * the ids of the group's sounds in SoundIds. Its commands toggle visibility, recolor, rename and
 * delete the group; each one first returns early while the main window reports database work in
 * progress, then writes the changed entity back through the application's database provider. The
 * sound add and remove methods change SoundIds only after the provider call. The IEditableObject
 * members let an inline cell edit rename the group, and the change is saved only when the title
 * actually differs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using elvezo.Database.Domain.Entities;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Model.Interface;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;
using FluentAvalonia.Core;
using FluentAvalonia.UI.Controls;
using ReactiveUI;

namespace elvezo.Models.PeekTree;

public class GroupItems : System.Collections.ObjectModel.ObservableCollection<GroupItem>
{
    public GroupItems() { }

    public GroupItems(IEnumerable<GroupItem> collection) : base(collection) { }
}

public class GroupItem : ChildItemBase, System.ComponentModel.IEditableObject
{
    private Color? _Color, _ForegroundColor;
    public Group Model { get; set; }
    public Color? Color
    {
        get => _Color;
        // Assigning a color also derives a readable text color. Assigning null leaves the previous
        // foreground color as it was.
        set
        {
            this.RaiseAndSetIfChanged(ref _Color, value);
            if (value.HasValue)
            {
                ForegroundColor = IdealTextColor(value.Value);
            }
        }
    }

    public Color? ForegroundColor
    {
        get => _ForegroundColor;
        set => this.RaiseAndSetIfChanged(ref _ForegroundColor, value);
    }

    public ICommand ChangeColorCommand { get; set; }
    public ICommand RemoveCommand { get; set; }
    public ICommand RenameCommand { get; set; }
    public ICommand FirstCommand { get; }

    /// <summary>
    /// Holds the tree cell that shows this item; OnRename can start editing only when this is a
    /// TreeDataGridCell.
    /// </summary>
    public Control Cell;
    /// <summary>
    /// Cached sound ids, used by GroupRoot.GetGroupItems and by OnRemove to find member sounds
    /// without a database query.
    /// </summary>
    public HashSet<long> SoundIds = new HashSet<long>();

    
    
    public GroupItem()
    {
        ChangeColorCommand = ReactiveCommand.Create(OnChangeColor);
        RemoveCommand = ReactiveCommand.Create(OnRemove);
        FirstCommand = ReactiveCommand.Create(OnFirstCommand);
        RenameCommand = ReactiveCommand.Create(OnRename);
    }

    private void OnRename()
    {
        if (MainWindowViewModel.Instance.IsDBProcessing())
            return;
        if (Cell is TreeDataGridCell cell)
        {
            cell.BeginEdit();
        }
    }


    /// <summary>
    /// The provider adds all ids in one call. Only when it reports success are the ids added to the
    /// cache, so a failed call leaves SoundIds unchanged.
    /// </summary>
    public async Task<bool> AddSounds(long?[] soundIds)
    {
        var dbProvider =
            ((App)Avalonia.Application.Current).GetDBProvider();
        if (dbProvider == null)
            return false;
        bool result = await dbProvider.AddFilesToGroup(Model.idGroup, soundIds);

        if (result)
        {
            //add ids
            foreach (long? idSound in soundIds)
            {
                var id = (int)idSound;
                if (!SoundIds.Contains(id))
                {
                    SoundIds.Add(id);
                }
            }
        }
        return result;
    }

    public async Task<bool> RemoveSounds(long?[] idSounds)
    {
        var dbProvider =
            ((App)Avalonia.Application.Current).GetDBProvider();
        if (dbProvider == null)
            return false;

        // All removals run inside one transaction, and the cache is updated afterwards. The method
        // returns true whenever a provider exists.
        dbProvider.BeginTransaction();
        foreach (var idSound in idSounds)
            await dbProvider.RemoveFileToGroupWithoutTransaction(Model.idGroup, idSound);
        dbProvider.CommitTransaction();

        foreach (long? idSound in idSounds)
            SoundIds.Remove(idSound.Value);
        return true;
    }

    public async Task<bool> RemoveSound(int? idSound)
    {
        var dbProvider =
            ((App)Avalonia.Application.Current).GetDBProvider();
        if (dbProvider == null)
            return false;

        // SoundIds changes only when the provider reports that the removal succeeded.
        bool result = await dbProvider.RemoveFileToGroup(Model.idGroup, idSound);

        if (result)
            SoundIds.Remove(idSound.Value);

        return result;
    }

    public GroupItem(Group model, Color color)
    {
        ChangeColorCommand = ReactiveCommand.Create(OnChangeColor);
        RemoveCommand = ReactiveCommand.Create(OnRemove);
        FirstCommand = ReactiveCommand.Create(OnFirstCommand);
        this.Model = model;
        _Color = color;
        // Writing the backing fields skips the Color setter, so the foreground color is computed
        // here directly.
        _ForegroundColor = IdealTextColor(color);
    }

    /// <summary>
    /// Weights the channels by perceived brightness (0.299 R, 0.587 G, 0.114 B). Text is black when
    /// that brightness is above 130 and light gray otherwise. Example: white gives 255, and
    /// 255-255=0 &lt; 125, so black. Pure blue (0,0,255) gives 29, and 255-29=226 &gt;= 125, so
    /// gray.
    /// </summary>
    private Color IdealTextColor(Color bg)
    {
        int nThreshold = 125;
        int bgDelta = Convert.ToInt32(((bg.R * 0.299) + (bg.G * 0.587) + (bg.B * 0.114)));

        var
            color = (((255 - bgDelta) < nThreshold) ? new Color(255, 0, 0, 0) : new Color(255, 179, 182, 174));
        return color;
    }


    /// <summary>
    /// Rebuilds the cache from the database and skips rows whose sound id is null.
    /// </summary>
    private async void ReadSounds()
    {
        SoundIds.Clear();
        var dbProvider =
            ((App)Avalonia.Application.Current).GetDBProvider();
        if (dbProvider == null)
            return;

        IList<GroupSound> data = await dbProvider.ReadGroupSound(Model.idGroup);
        foreach (var item in data)
        {
            if (item.idSound.HasValue && !SoundIds.Contains(item.idSound.Value))
            {
                SoundIds.Add(item.idSound.Value);
            }
        }
    }

    /// <summary>
    /// Flips the shown flag even when no provider is available. With a provider, isDimmed is also
    /// toggled between 0 and 1 and stored. When the group ends up hidden, any search block whose Id
    /// equals this group's Id is removed from the search bar.
    /// </summary>
    private async void OnFirstCommand()
    {
        if (MainWindowViewModel.Instance.IsDBProcessing())
            return;
        IsShowHide = !IsShowHide;

        var dbProvider =
            ((App)Avalonia.Application.Current).GetDBProvider();
        if (dbProvider != null)
        {
            Model.isDimmed = Model.isDimmed == 1 ? 0 : 1;
            await dbProvider.OnUpdateGroup(Model);
        }

        if (!IsShowHide)
        {
            var find = SearchBarViewModel.Instance.SearchBlocks.Where(x => x.Id == Id).FirstOrDefault();
            if (find != null)
                SearchBarViewModel.Instance.SearchBlocks.Remove(find);
        }
    }


    public async void OnChangeColor()
    {
        if (MainWindowViewModel.Instance.IsDBProcessing())
            return;
        // Stores the current color's packed ARGB value, cast to int.
        Model.Color = (int)Color.Value.ToUInt32();
        var dbProvider =
            ((App)Avalonia.Application.Current).GetDBProvider();
        if (dbProvider != null)
        {
            await dbProvider.OnUpdateGroup(Model);
        }
    }

    private async void OnRemove()
    {
        if (MainWindowViewModel.Instance.IsDBProcessing())
            return;

        //are you sure?
        if (await Utils.ShowQuestion($"Remove '{Title}' Group",
              "Are you sure you want to remove this Group?") is not ContentDialogResult.Primary)
            return;

        var dbProvider =
            ((App)Avalonia.Application.Current).GetDBProvider();
        if (dbProvider != null)
        {
            //Untagged SoundViewModel
            foreach (var sound in ResultsViewModel.Instance.SoundTable)
            {
                int count = SoundIds.Where(x => x == sound.id.Value).Count();
                if (count > 0)
                {
                    // The sound lists the library tree's group item for this group, not this one.
                    sound.GroupItems.Remove(sound.GroupItems.FirstOrDefault(g => g.Id == Id));
                }
            }
            SoundIds.Clear(); //Clear all

            // The entity is deleted from the database before the item leaves the group tree.
            // Without a provider, nothing is removed.
            await dbProvider.OnRemoveGroup(Model);
            PeekTreeViewModel.Instance.Groups.RemoveGroup(this);
        }
    }

    /// <summary>
    /// First makes sure the group is shown and stored as not dimmed. It then adds a Group search
    /// block, unless a block of that type already carries this title in its Field.
    /// </summary>
    public override async void PutIntoSearchBlock()
    {
        if (!IsShowHide)
        {
            IsShowHide = !IsShowHide;
            var dbProvider =
                ((App)Avalonia.Application.Current).GetDBProvider();
            if (dbProvider != null)
            {
                Model.isDimmed = Model.isDimmed == 1 ? 0 : 1;
                await dbProvider.OnUpdateGroup(Model);
            }
        }

        var find = SearchBarViewModel.Instance.SearchBlocks.Where(x => x.Field == Title && x.Type == PeekItemType.Group)
            .FirstOrDefault();
        if (find != null)
            return;

        SearchBarViewModel.Instance.SearchBlocks.Add(new SearchBlockViewModel(Id, Title, "", "", PeekItemType.Group));
    }

    private string _UndoTitle = "";


    /// <summary>
    /// Remembers the title at edit start, so that CancelEdit can restore it and EndEdit can tell
    /// whether it changed.
    /// </summary>
    void System.ComponentModel.IEditableObject.BeginEdit()
    {
        _UndoTitle = Title;
    }

    void System.ComponentModel.IEditableObject.CancelEdit()
    {
        Title = _UndoTitle;
    }

    void System.ComponentModel.IEditableObject.EndEdit()
    {
        //save
        if (Title != _UndoTitle)
        {
            UpdateGroup();
        }
    }

    /// <summary>
    /// Copies the edited title into the entity's GroupName and stores it. Any exception is caught
    /// and ignored, and the tree keeps the new title.
    /// </summary>
    private async void UpdateGroup()
    {
        var dbProvider =
            ((App)Avalonia.Application.Current).GetDBProvider();

        if (dbProvider != null)
        {
            try
            {
                if (Model != null)
                {
                    Model.GroupName = Title;
                    await dbProvider.OnUpdateGroup(Model);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}

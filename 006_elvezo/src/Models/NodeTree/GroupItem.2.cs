/*
 * Represents one group node in the tree. It holds the database Group entity in Model, the ids of
 * the sounds assigned to it in SoundIds, and the background and text colours. Commands run
 * handlers that first return when MainWindowViewModel reports database work in progress, and for
 * rename and delete they also check the user's permission. Sound changes go to the database
 * through the app's provider first, and the local SoundIds set is changed only after that.
 * Renaming uses IEditableObject: the title is saved on BeginEdit and written to the database on
 * EndEdit if it changed, with a rollback on failure.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Concurrency;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using elvezo.Database;
using elvezo.Database.Domain.Entities;
using elvezo.Helper;
using FluentAvalonia.UI.Controls;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Model.Enums;
using elvezo.Model.Interface;
using elvezo.Model.Services;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;
using ReactiveUI;
using Control = Avalonia.Controls.Control;
using SearchBarViewModel = elvezo.ViewModels.Tools.SearchBarViewModel;

namespace elvezo.Models.NodeTree;

public class GroupItem : ChildItemBase, IEditableObject
{
    private Color? _Color;
    private Color? _ForegroundColor;
    /// <summary>
    /// OnRename can start editing only when this is a TreeDataGridCell.
    /// </summary>
    public Control? Cell;
    /// <summary>
    /// Local copy of the group's sound ids; GroupRoot.GetGroupItems and OnRemove read it to find
    /// membership.
    /// </summary>
    public HashSet<long> SoundIds = [];

    public Group Model { get; set; }

    public Color? Color
    {
        get => _Color;
        set
        {
            // Setting a non-null colour also recomputes the text colour; setting null leaves the
            // old text colour in place.
            this.RaiseAndSetIfChanged(ref _Color, value);
            if (value != null)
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
    public ICommand CreateGroupFilterBlockCommand { get; }


    public GroupItem()
    {
        ChangeColorCommand = ReactiveCommand.Create(OnChangeColor);
        RemoveCommand = ReactiveCommand.Create(OnRemove);
        FirstCommand = ReactiveCommand.Create(OnFirstCommand);
        RenameCommand = ReactiveCommand.Create(OnRename);
        CreateGroupFilterBlockCommand = ReactiveCommand.Create(PutIntoSearchBlock);
    }

    /// <summary>
    /// The backing fields are set directly, so building an item raises no change notifications for
    /// the colours.
    /// </summary>
    public GroupItem(Group model, Color color) : this()
    {
        Model = model;
        _Color = color;
        _ForegroundColor = IdealTextColor(color);
    }

    private void OnRename()
    {
        if( MainWindowViewModel.Instance.IsDBProcessing(true))
            return;
        
        if (!UserSessionManager.Instance.CanPerformOperation(OperationType.UpdateGroup))
        {
            string message = UserSessionManager.Instance.GetPermissionDeniedMessage(OperationType.UpdateGroup);
            Utils.ShowInfoMessage(LogEventType.Notice, "Permission Denied:", message);
            return;
        }
        
        if (Cell != null && Cell is TreeDataGridCell treeDataGridCell)
        {
            treeDataGridCell.BeginEdit();
        }
    }

    /// <summary>
    /// The database call runs first; the ids are added to SoundIds only when it reports success.
    /// </summary>
    public async Task<bool> AddSounds(long?[] soundIds)
    {
        var dbProvider = ((App)Application.Current!).GetDBProvider();
        if (dbProvider == null)
            return false;

        var res = await dbProvider.AddFilesToGroup(Model.idGroup, soundIds);
        if (res)
        {
            foreach (var item in soundIds)
            {
                // Each id must be non-null; converting a null long? to int throws
                // InvalidOperationException.
                int idSound = (int)item;
                if (!SoundIds.Contains(idSound))
                {
                    SoundIds.Add(idSound);
                }
            }
        }

        return res;
    }


    /// <summary>
    /// All removals share one transaction that is committed after the loop. The method returns true
    /// without checking each removal's result.
    /// </summary>
    public async Task<bool> RemoveSounds(long?[] idSounds)
    {
        var dbProvider = ((App)Application.Current!).GetDBProvider();
        if (dbProvider == null)
            return false;

        dbProvider.BeginTransaction();
        foreach (var id in idSounds)
        {
            await dbProvider.RemoveFileToGroupWithoutTransaction(Model.idGroup, id);
        }

        dbProvider.CommitTransaction();

        foreach (var id in idSounds)
        {
            // The local set changes only after the commit, and a null id throws on .Value at this
            // point.
            SoundIds.Remove(id!.Value);
        }

        return true;
    }

    public async Task<bool> RemoveSound(int? idSound)
    {
        var dbProvider = ((App)Application.Current!).GetDBProvider();
        if (dbProvider == null)
            return false;

        // SoundIds changes only when the database reports success.
        var res = await dbProvider.RemoveFileToGroup(Model.idGroup, idSound);
        if (res)
        {
            SoundIds.Remove(idSound!.Value);
        }

        return res;
    }

    /// <summary>
    /// Uses the luma weights 0.299, 0.587 and 0.114 and picks black text when the luma is above
    /// 130, otherwise light grey. For example, white gives luma 255, and 255 − 255 = 0 &lt; 125, so
    /// black; mid grey (128,128,128) gives 127, which is not below 125, so grey.
    /// </summary>
    private Color IdealTextColor(Color bg)
    {
        var nThreshold = 125;
        var bgDelta = Convert.ToInt32(bg.R * 0.299 + bg.G * 0.587 + bg.B * 0.114);
        var foreColor = 255 - bgDelta < nThreshold ? new Color(255, 0, 0, 0) : new Color(255, 179, 182, 174);
        return foreColor;
    }

    /// <summary>
    /// Toggles visibility and flips isDimmed between 1 and 0 to match. IsShowHide changes even when
    /// there is no database provider.
    /// </summary>
    private async void OnFirstCommand()
    {
        if( MainWindowViewModel.Instance.IsDBProcessing(true))
            return;
        
        IsShowHide = !IsShowHide;
        
        var dbProvider = ((App)Application.Current!).GetDBProvider();
        if (dbProvider != null)
        {
            Model.isDimmed = Model.isDimmed == 1 ? 0 : 1;
            await dbProvider.OnUpdateGroup(Model);
        }

        // Hiding the group also takes its filter block out of the search bar, matched by Id.
        if (IsShowHide == false)
        {
            var searchBlock = SearchBarViewModel.Instance.SearchBlocks.Where(x => x.Id == Id).FirstOrDefault();
            if (searchBlock != null)
            {
                SearchBarViewModel.Instance.SearchBlocks.Remove(searchBlock);
            }
        }
    }

    public async void OnChangeColor()
    {
        if( MainWindowViewModel.Instance.IsDBProcessing(true))
            return;
        
        // ToUInt32 packs the colour as ARGB, so an opaque colour becomes a negative int when
        // stored. Color must not be null here.
        Model.Color = (int)Color!.Value.ToUInt32();

        var dbProvider = ((App)Application.Current!).GetDBProvider();
        if (dbProvider != null)
        {
            await dbProvider.OnUpdateGroup(Model);
        }
    }

    private async void OnRemove()
    {
        if( MainWindowViewModel.Instance.IsDBProcessing(true))
            return;
        
        if (!UserSessionManager.Instance.CanPerformOperation(OperationType.DeleteGroup))
        {
            string message = UserSessionManager.Instance.GetPermissionDeniedMessage(OperationType.DeleteGroup);
            Utils.ShowInfoMessage(LogEventType.Notice, "Permission Denied:", message);
            return;
        }

        var dlgRes = await Utils.ShowQuestion($"Remove '{Title}' Group",
            "Are you sure you want to remove this Group?");
        if (dlgRes != ContentDialogResult.Primary)
            return;

        var dbProvider = ((App)Application.Current!).GetDBProvider();
        if (dbProvider != null)
        {
            
            // Before the group is deleted, each loaded sound in this group drops its reference to
            // it, so no sound row keeps pointing at a removed group.
            foreach (var sound in ResultsViewModel.Instance.SoundTable)
            {
                int count = SoundIds.Where(x => x == sound.id!.Value).Count();
                if (count > 0)
                {
                    sound.GroupItems.Remove(this);
                }
            }

            // Order: clear the local ids, delete from the database, then take the node out of the
            // tree.
            SoundIds.Clear();
            await dbProvider.OnRemoveGroup(Model);
            NodeTreeViewModel.Instance.Groups.RemoveGroup(this);
        }
    }

    /// <summary>
    /// A hidden group is made visible first by flipping isDimmed, the same toggle OnFirstCommand
    /// uses.
    /// </summary>
    public override async void PutIntoSearchBlock()
    {
        if (!IsShowHide)
        {
            IsShowHide = true;
            var dbProvider = ((App)Application.Current!).GetDBProvider();
            if (dbProvider != null)
            {
                Model.isDimmed = Model.isDimmed == 1 ? 0 : 1;
                await dbProvider.OnUpdateGroup(Model);
            }
        }

        // Duplicates are found by title and the Groups type, while OnFirstCommand finds the block
        // by Id.
        var prev = SearchBarViewModel.Instance.SearchBlocks.Where(x => x.Field == Title && x.Type == PeekItemType.Groups)
            .FirstOrDefault();
        if (prev != null)
        {
            return;
        }

        SearchBarViewModel.Instance.SearchBlocks.Add(new SearchBlockViewModel(Id
            , Title
            , string.Empty
            , string.Empty
            , PeekItemType.Groups));
    }


    /// <summary>
    /// Records the title before inline editing so that CancelEdit and UpdateGroup can restore it.
    /// </summary>
    void IEditableObject.BeginEdit()
    {
        _UndoTitle = Title;
    }

    void IEditableObject.CancelEdit()
    {
        Title = _UndoTitle;
    }

    void IEditableObject.EndEdit()
    {
        // The database is written only when the title actually changed.
        if (Title != _UndoTitle)
        {
            UpdateGroup();
        }
    }

    private string _UndoTitle = "";

    /// <summary>
    /// Runs as async void from EndEdit, so the try block here is the only place an update failure
    /// is handled. The undo title is copied before the await, which keeps the rollback value fixed
    /// even if another edit starts while the update is pending.
    /// </summary>
    private async void UpdateGroup()
    {
        var dbProvider = ((App)Application.Current!).GetDBProvider();
        if (dbProvider != null)
        {
            // On a database error the old title is restored in the tree and the model, and the user is told.
            var oldTitle = _UndoTitle;
            try
            {
                if (Model != null)
                {
                    Model.GroupName = Title;
                    await dbProvider.OnUpdateGroup(Model);
                }
            }
            catch (Exception ex)
            {
                if (Model != null)
                {
                    Model.GroupName = oldTitle;
                }
                Title = oldTitle;
                Utils.ShowInfoMessage(LogEventType.Notice, "Rename Failed:", ex.Message);
            }
        }
    }
}

using Avalonia;

using System;
using System.Linq;
using Avalonia.Media;

using System.Collections.Generic;
using System.Windows.Input;
using System.Reactive;
using System.Reactive.Concurrency;
using System.ComponentModel;
using ReactiveUI;

using Avalonia.Threading;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

using elvezo.Model;
using elvezo.Model.Interface;
using elvezo.Model.Enum;
using elvezo.Model.Enums;
using elvezo.Model.Services;
using elvezo.Database;
using elvezo.Database.Domain.Entities;
using elvezo.Helper;
using elvezo.ViewModels;
using elvezo.Theme.UI.Controls;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;

using FluentAvalonia.UI.Controls;

using elvezo.Models.Options;

using DynamicData;
using System.Threading.Tasks;

// ReSharper disable NotResolvedInText

namespace elvezo.Models.NodeTree
{
    /// <summary>
    /// <list type="table">
    ///     <item>
    ///         <term>_Color</term>
    ///         <para>1.index type is the same as <b> Group.Color </b>'s type is 'int?'.</para>
    ///         <para>2. use 'Color <b> _Color </b> ' to be the fetching agency across the app.</para>
    ///         <para>3.whenever 'Group.Color' got changed, make sure that returing value of 'Color' property is 'Avalonia.Media.Color?' type.</para>
    ///     </item>
    /// </list>
    /// </summary>
    public class GroupItem : ChildItemBase, IEditableObject
    {
        #region Original Fields
        /// <summary>
        /// <list type="table">
        ///     <item>
        ///         <term>_Color</term>
        ///         <para>1.index type is the same as <b> Group.Color </b>'s type is 'int?'.</para>
        ///         <para>2. use 'Color <b> _Color </b> ' to be the fetching agency across the app.</para>
        ///         <para>3.whenever 'Group.Color' got changed, make sure that returing value of 'Color' property is 'Avalonia.Media.Color?' type.</para>
        ///     </item>
        /// </list>
        /// </summary>
        private Color? _Color;
        public Group Model { get; set; }

        private Color? _ForegroundColor;
        /// <summary>
        /// Setting a non-null color also picks a readable text color; a null color keeps the
        /// previous ForegroundColor.
        /// </summary>
        public Color? Color
        {
            get => _Color;
            set
            {
                this.RaiseAndSetIfChanged(ref _Color, value);
                if (value != null)
                    ForegroundColor = IdealTextColor(value.Value);
            }
        }

        public Color? ForegroundColor { get => _ForegroundColor; set => this.RaiseAndSetIfChanged(ref _ForegroundColor, value); }
        public ICommand ChangeColorCommand { get; set; }
        public ICommand CanOpenColorPickerCommand { get; set; }
        /// <summary>
        /// delete(remove) the 'group' instance and all files belonged to it. 
        /// </summary>
        public ICommand RemoveCommand { get; set; }
        /// <summary>
        /// starts editing the group name in its cell.
        /// </summary>
        public ICommand RenameCommand { get; set; }
        /// <summary>
        /// Cell is set from outside, and renaming only starts when it holds a TreeDataGridCell.
        /// </summary>
        public Control Cell;

        #endregion
        #region Newly Added Fields & Properties.
        /// <summary>
        /// SoundIds is to distinguish different source file but with the same containing group
        /// </summary>
        public HashSet<long> SoundIds;
        /// <summary>
        /// 'The property is FirstCommand is an ICommand.'
        /// </summary>
        /// <value>first press to hide the group; second press to restore visibility.</value>
        public ICommand FirstCommand { get; }
        public ICommand CreateGroupFilterBlockCommand { get; }
        #endregion

        /// <summary>
        /// The string property "_UndoTitle" is used to store the original title of the group.
        /// </summary>
        private string _UndoTitle;

        /// <summary>
        /// Cancelling the event keeps the color picker closed for users without write permission,
        /// before any color can be chosen.
        /// </summary>
        private void OnCanOpenColorPicker(BHCanOpenEventArgs args)
        {
            if (!UserSessionManager.Instance.CanPerformOperation(OperationType.Write))
            {
                var denialMessage = UserSessionManager.Instance.GetPermissionDeniedMessage(OperationType.Write);
                Utils.ShowInfoMessage(LogEventType.Warning, "Permission Denied", denialMessage);
                args.Cancel = true;
            }
        }

        /// <summary>
        /// 'The GroupItem() constructor creates a new instance of the GroupItem class and initializes its properties.'
        /// </summary>
        public GroupItem()
        {
            SoundIds = new HashSet<long>();
            _UndoTitle = "";

            // Commands
            ChangeColorCommand = ReactiveCommand.Create<Color>(_ => OnChangeColor()); // Change the group color visually (the picker hands the new colour, already set on Color)
            CanOpenColorPickerCommand = ReactiveCommand.Create<BHCanOpenEventArgs>(OnCanOpenColorPicker);
            RemoveCommand = ReactiveCommand.Create(OnRemove);
            FirstCommand = ReactiveCommand.Create(OnFirstCommand);
            RenameCommand = ReactiveCommand.Create(OnRename);
            CreateGroupFilterBlockCommand = ReactiveCommand.Create(() =>
            {
                PutIntoSearchBlock();
            });
        }

        /// <summary>
        /// 'The function GroupItem() is a constructor for the GroupItem class that takes a Group object and a Color object as parameters.'
        /// </summary>
        /// <param name="model">The model is a Group object that contains information about a group, such as its ID, title, and color.</param>
        /// <param name="color">The parameter `color` is a Color object that represents the color of the group item. If the item is a group.</param>
        public GroupItem(Group model, Color color):this()
        {
            // Backing fields are set directly, so no change notifications fire while the item is
            // built.
            Model = model;
            _Color = color;
            _ForegroundColor = IdealTextColor(color);
        }

        /// <summary>
        /// 'The function OnRename() is a callback for the rename command. It checks if the database is processing, if the user has permission to edit the group, and if the cell is not null. If all these conditions are met, it begins the editing process of the cell.'
        /// </summary>
        private void OnRename()
        {
            // This only starts the cell editor; the name is saved from EndEdit when it changed.
            if (MainWindowViewModel.Instance.IsDBProcessing(true))return;

            if (!UserSessionManager.Instance.CanPerformOperation(OperationType.UpdateData))
            {
                var denialMessage = UserSessionManager.Instance.GetPermissionDeniedMessage(OperationType.UpdateData);
                Utils.ShowInfoMessage(LogEventType.Warning, "Permission Denied:", denialMessage);
                return;
            }

            if (Cell != null)
            {
                if (Cell is TreeDataGridCell cell)
                    cell.BeginEdit();
            }
        }

        /// <summary>
        /// 'The function AddSounds() asynchronously adds a list of sounds to a group in the database.'
        /// </summary>
        /// <param name="soundIds">An array of unique identifiers for the sounds to be added to the group.</param>
        /// <returns>The method AddSounds returns a boolean value indicating whether the operation was successful or not.</returns>
        public async Task<bool> AddSounds(long?[] soundIds)
        {
            var provider = ((App)Application.Current)?.GetDBProvider();
            if (provider is null) return false;

            // The database is written first, and SoundIds is updated only when the provider
            // reports success.
            bool result = await provider.AddFilesToGroup(Model.idGroup,soundIds);
            if (result)
            {
                // This loop converts each entry to int, so soundIds must hold no nulls.
                foreach (int id in soundIds)
                {
                    if (SoundIds.Contains(id) is false)
                    {
                        SoundIds.Add(id);
                    }
                }
            }
            return result;
        }

        public async Task<bool> RemoveSounds(long?[] idSounds)
        {
            var provider = ((App)Application.Current)?.GetDBProvider();
            if (provider is null) return false;

            // All removals share one transaction that is committed after the last one is awaited.
            // The in-memory set changes only after the commit.
            provider.BeginTransaction();

            foreach (long? item in idSounds)
            {

                await provider.RemoveFileToGroupWithoutTransaction(Model.idGroup,item);
            }

            provider.CommitTransaction();

            foreach (long? item in idSounds)
            {
                // Entries must be non-null, since Value is read. The method returns true whenever
                // a provider exists; the per-item results are not read.
                SoundIds.Remove(item.Value);
            }
            return true;
        }

        public async Task<bool> RemoveSound(int? idSound)
        {
            var provider = ((App)Application.Current)?.GetDBProvider();
            if (provider is null) return false;
            // idSound must be non-null when the removal succeeds, since Value is then read.
            bool result = await provider.RemoveFileToGroup(Model.idGroup, idSound);
            if (result) SoundIds.Remove(idSound.Value);
            return result;
        }

        /// <summary>
        /// 'The function IdealTextColor() calculates the ideal color of a text column based on its background color.'
        /// </summary>
        private Color IdealTextColor(Color bg)
        {
            // Perceived brightness uses the weights 0.299, 0.587 and 0.114. A result of 130 or
            // below counts as a dark background and gets light grey text, otherwise the text is
            // black. Red 255,0,0 gives 76 and so light text; white gives 255 and so black.
            int nThreshold = 125;
            int bgDelta = Convert.ToInt32((bg.R * 0.299) + (bg.G * 0.587) + (bg.B * 0.114));

            if(255-bgDelta >= nThreshold)
            {
                return new Color(255, 179, 182, 174);
            }
            else
            {
                return new Color(255, 0, 0, 0);
            }
        }

        /// <summary>
        /// 'The function OnFirstCommand is a callback function that is called when the user presses the "Show/Hide Group" button. It checks if the system is free and if the user has the permission to perform the operation. Then, it toggles the IsShowHide property between true and false. If the group item exists in the database, it updates the isDimmed property of the corresponding row in the group table.'
        /// </summary>
        private async void OnFirstCommand()
        {
            // The busy and write-permission checks come before anything is toggled.
            if (MainWindowViewModel.Instance.IsDBProcessing(true)) return;
            if (!UserSessionManager.Instance.CanPerformOperation(OperationType.Write))
            {
                var denialMessage = UserSessionManager.Instance.GetPermissionDeniedMessage(OperationType.Write);
                Utils.ShowInfoMessage(LogEventType.Warning, "Permission Denied", denialMessage);
                return;
            }


            // The tree flag flips even without a provider. isDimmed flips alongside it, with 1
            // meaning hidden.
            IsShowHide = !IsShowHide;
            var provider = ((App)Application.Current)?.GetDBProvider();
            if (provider != null)
            {
                Model.isDimmed = Model.isDimmed == 1 ? 0 : 1;
                await provider.OnUpdateGroup(Model);
            }

            // A hidden group no longer filters, so its search block is dropped, matched by Id.
            if(IsShowHide is false)
            {
                //means won't apply group to filter list anymore.
                var existItem = SearchBarViewModel.Instance.SearchBlocks.Where(item => item.Id == Id).FirstOrDefault();
                if (existItem is not null)
                {
                    SearchBarViewModel.Instance.SearchBlocks.Remove(existItem);
                }
            }
        }

        /// <summary>
        /// 'The function OnChangeColor() is used to store the changed color of a group item in the database.'
        /// </summary>
        public async void OnChangeColor()
        {
            if (MainWindowViewModel.Instance.IsDBProcessing(true)) return;
            if (!UserSessionManager.Instance.CanPerformOperation(OperationType.Write))
            {
                var denialMessage = UserSessionManager.Instance.GetPermissionDeniedMessage(OperationType.Write);
                Utils.ShowInfoMessage(LogEventType.Warning, "Permission Denied", denialMessage);
                return;
            }

            // Color must be non-null here. The ARGB value is stored as its uint bits in an int, so
            // 0xFF345678 is kept as -13347208.
            Model.Color = (int)Color.Value.ToUInt32();
            var provider = ((App)Application.Current)?.GetDBProvider();

            if (provider != null)
                await provider.OnUpdateGroup(Model);
        }

        /// <summary>
        /// 'The function OnRemove() is used to remove a group from the database and update the node tree view.'
        /// </summary>
        private async void OnRemove()
        {
            // Checks run in order: busy, delete permission, then confirmation.
            if (MainWindowViewModel.Instance.IsDBProcessing(true)) return;
            if (!UserSessionManager.Instance.CanPerformOperation(OperationType.DeleteData))
            {
                var denialMessage = UserSessionManager.Instance.GetPermissionDeniedMessage(OperationType.DeleteData);
                Utils.ShowInfoMessage(LogEventType.Warning, "Permission Denied:", denialMessage);
                return;
            }

            ContentDialogResult result = await Utils.ShowQuestion($"Remove '{Title}' Group", "Are you sure you want to remove this Group?");
            if (result != ContentDialogResult.Primary)
            {
                return;
            }

            var provider = ((App)Application.Current)?.GetDBProvider();

            // Without a provider nothing is removed after the confirmation.
            if (provider != null)
            {
                // Every loaded sound row in this group first drops its reference to this item.
                // Each row's id must be non-null.
                foreach (SoundViewModel sound in ResultsViewModel.Instance.SoundTable)
                {
                    var searchedRes = SoundIds.Where(x => x == sound.id.Value);
                    if (searchedRes.Count() > 0)
                    {
                        sound.GroupItems.Remove(this);
                    }
                }

                SoundIds.Clear();
                // The database row is removed before the tree item, and the tree item is removed
                // through the root's RemoveGroup.
                await provider.OnRemoveGroup(Model);
                NodeTreeViewModel.Instance.Groups.RemoveGroup(this);
            }
        }

        /// <summary>
        /// 'The function PutIntoSearchBlock() shows the group if it is hidden, and then adds a search block for the group to the search bar if it doesn't already exist.'
        /// </summary>
        public override async void PutIntoSearchBlock()
        {
            // A hidden group is first shown and saved as visible, since hiding a group drops its
            // search block.
            if (IsShowHide is false)
            {
                IsShowHide = true;
                var provider = ((App)Application.Current)?.GetDBProvider();
                if (provider != null)
                {
                    Model.isDimmed = Model.isDimmed == 1 ? 0 : 1;
                    await provider.OnUpdateGroup(Model);
                }
            }

            // Duplicates are found here by title and Group type, while hiding removes blocks by
            // Id.
            var existItem = SearchBarViewModel.Instance.SearchBlocks.Where(item => item.Field == Title && item.Type == PeekItemType.Group).FirstOrDefault();
            if (existItem is not null)
            {
                return;
            }

            SearchBarViewModel.Instance.SearchBlocks.Add(new SearchBlockViewModel(Id, Title, string.Empty, string.Empty, PeekItemType.Group));
        }

        #region IEditableObject methods
        /// <summary>
        /// 'The function BeginEdit() saves the current title of the group.'
        /// </summary>
        void IEditableObject.BeginEdit() => _UndoTitle = Title;

        /// <summary>
        /// 'The function CancelEdit() reverts the title of a node back to its original title.'
        /// </summary>
        void IEditableObject.CancelEdit() => Title = _UndoTitle;
        /// <summary>
        /// 'The function EndEdit() recognizes change in the node title.'
        /// </summary>
        void IEditableObject.EndEdit()
        {
            // if changed
            if (Title != _UndoTitle)
            {
                // call group update from db
                UpdateGroup();
            }
        }
        #endregion

        /// <summary>
        /// 'The function is used to update a group in a database.'
        /// </summary>
        private async void UpdateGroup()
        {
            // Writes the edited title as the group name. If the save fails, the previous title is
            // restored and the user is informed.
            var provider = ((App)Application.Current)?.GetDBProvider();
            if (provider != null)
            {
                try
                {
                    if (Model != null)
                    {
                        Model.GroupName = Title;
                        await provider.OnUpdateGroup(Model);
                    }
                }
                catch (Exception ex)
                {
                    Model.GroupName = _UndoTitle;
                    Title = _UndoTitle;
                    Utils.ShowInfoMessage(LogEventType.Warning, "Rename Failed", ex.Message);
                }
            }
        }
    }
}

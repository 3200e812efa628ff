/*
 * Root node of the play-history list, which keeps recently played sounds newest first and mirrors
 * changes into the saved history store. Add moves an existing entry for the same sound id to the
 * top. Otherwise it builds a new HistoryItem, decrypting the folder to decide whether the sound is
 * a cloud sound, and saves the store. It then trims the list to the configured maximum. The copy
 * constructor copies the children into a new collection but adds no separator or hide entry to the
 * option menu.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Model.Interface;
using elvezo.Model.Menu;
using elvezo.ViewModels;
using elvezo.ViewModels.Menus;
using elvezo.ViewModels.Tools;
using ReactiveUI;

namespace elvezo.Models.NodeTree;

public class HistoryRoot : ParentItemBase, IHistoryRootItem, IRootItem, IParentItem, IChildItemBase
{
    public List<BHMenuItemBase> OptionMenuItems { get; set; }

    public HistoryRoot()
    {
        this.Id = nameof(IHistoryRootItem);
        this.Title = nameof(IHistoryRootItem);
        OptionMenuItems = NodeTreeOptionMenuItemProvider.GetPlayHistoryOptionMenuItems();
        OptionMenuItems.Add(new BHMenuSeparator());
        // This entry hides the tree node keyed "History", not this root's Id.
        OptionMenuItems.Add(new BHMenuItem { Text = "Remove 'Playlist' Node", Command = ReactiveCommand.Create(() => 
            { NodeTreeViewModel.Instance.HideNodeTreeItem("History"); }) });
    }

    public HistoryRoot(HistoryRoot historyRoot)
    {
        this.Id = historyRoot.Id;
        this.Title = historyRoot.Title;
        // The list is new but holds the same child objects, so adding to or removing from either
        // root's list leaves the other unchanged.
        this.Children = new ObservableCollection<IChildItemBase>(historyRoot.Children);
        OptionMenuItems = NodeTreeOptionMenuItemProvider.GetPlayHistoryOptionMenuItems();
    }

    public void Remove(HistoryItem soundItem)
    {
        // Any exception from the tree or the store is swallowed, so the caller never sees a failed
        // removal.
        try
        {
            base.Children.Remove(soundItem);
            elvezoOptions.Instance.HistoryStoreOption.RemovePlayHistoryStore(soundItem.Sound);
        }
        catch (Exception)
        {
        }
    }

    public void Add(SoundViewModel soundItem)
    {
        // Add ignores sounds of these two view-model types, so they never enter history.
        if (soundItem is PSESoundViewModel || soundItem is SESSoundViewModel)
            return;

        try
        {
            IChildItemBase? _history = null;
            foreach (var item in base.Children)
            {
                // Filenames starting with "PERF-" never match, so replaying one always adds a new
                // entry. The cast assumes every child is a HistoryItem. Any other child, or a null
                // filename, throws into the catch below, which skips the add and the store update.
                if (!soundItem.filename!.StartsWith("PERF-") && soundItem.id == ((HistoryItem)item).Sound.id)
                {
                    _history = item;
                    break;
                }
            }

            if (_history is not null)
            {
                //move the history to the first node
                base.Children.Remove(_history);
                // Replaying a known sound only reorders the tree; the saved store is not changed
                // in this branch.
                base.Children.Insert(0, _history);
            }
            else
            {
                // On platforms other than macOS, a web folder gets the filename appended to form
                // the path.
                if (soundItem.folder!.StartsWith("http") && !Utils.IsMacOS())
                    soundItem.path = soundItem.folder + soundItem.filename;

                bool isCloudSound = IsCloudSound(soundItem);
                if (isCloudSound)
                    soundItem.UpdateRealPath(false, "", MainWindowViewModel.Instance.strUserID, false, false);

                base.Children.Insert(0, new HistoryItem
                {
                    Title = soundItem.filename,
                    Sound = soundItem,
                    ToolTip = soundItem.path,
                    IsPerfFile = soundItem.filename!.Contains("PERF-"),
                    IsCloudFile = isCloudSound,
                    FontSize = FontSize
                });

                if (elvezoOptions.Instance.HistoryStoreOption.PlayHistoryStores == null)
                    elvezoOptions.Instance.HistoryStoreOption.PlayHistoryStores = new List<SoundViewModel>();

                if (elvezoOptions.Instance.HistoryStoreOption.PlayHistoryStores.Count > 0)
                    elvezoOptions.Instance.HistoryStoreOption.PlayHistoryStores.Insert(0, soundItem);
                else
                    elvezoOptions.Instance.HistoryStoreOption.PlayHistoryStores.Add(soundItem);

                elvezoOptions.Instance.SaveHistoryStoreOption();
            }
        }
        catch
        {
            // ignored
        }

        // Trimming runs even when the add above failed. A non-numeric setting skips it, and a
        // setting of zero or below falls back to 30; for example, "-5" trims to 30 items.
        if (int.TryParse(elvezoOptions.Instance.NodeTreeOption.MaxShownPlayHistory, out var maxShownItems))
        {
            if (maxShownItems <= 0)
                maxShownItems = 30; // use default 30 if invalid number entered
            ResetMaxShownItems(maxShownItems);
        }
    }

    private bool IsCloudSound(SoundViewModel? soundItem)
    {
        if (soundItem == null || string.IsNullOrEmpty(soundItem.folder))
            return false;

        string folder = soundItem.folder;
        // An encrypted folder is decrypted before the http prefix test. A fixed key is used for
        // TCP cloud packs and the current user's id for other sounds.
        if (Encryption.IsEncrypt(folder))
        {
            if (soundItem.is_cloudpack == CloudPackType.TCP)
                folder = Encryption.Decrypt(folder, "CLOUD_TCP_KEY_PLACEHOLDER");
            else
                folder = Encryption.Decrypt(folder, MainWindowViewModel.Instance.strUserID);
        }
        return folder.StartsWith("http");
    }
}

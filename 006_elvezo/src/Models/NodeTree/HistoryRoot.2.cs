/*
 * Keeps the play-history node of the node tree: a parent item whose children are HistoryItem
 * entries, kept newest first and mirrored into the saved PlayHistoryStores list of elvezoOptions.
 * Add either moves a sound that is already listed to the top, or creates a new entry at index 0,
 * records the sound in the store and saves it. In both cases it then trims the shown entries
 * through ResetMaxShownItems. Remove takes an entry out of both the children and the store.
 * IsCloudSound decides whether a sound's folder, decrypted first if needed, points to an http
 * location.
 */
using elvezo.Model.Enum;
using elvezo.Model.Interface;
using elvezo.Model.Menu;
using elvezo.ViewModels;
using elvezo.ViewModels.Menus;
using elvezo.ViewModels.Tools;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Dock.Model;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using elvezo.Helper;
using System.Collections.ObjectModel;

namespace elvezo.Models.NodeTree
{
    public class HistoryRoot : ParentItemBase, IHistoryRootItem
    {
        public List<BHMenuItemBase> OptionMenuItems { get; set; }
        public HistoryRoot()
        {
            Id = "IHistoryRootItem";
            Title = "IHistoryRootItem";
            OptionMenuItems = NodeTreeOptionMenuItemProvider.GetPlayHistoryOptionMenuItems();
            OptionMenuItems.Add(new BHMenuSeparator());
            // The hide command targets the tree node keyed "History" through the NodeTreeViewModel
            // singleton.
            OptionMenuItems.Add(new BHMenuItem { Text = "Remove 'Playlist' Node", Command = ReactiveCommand.Create(() => { NodeTreeViewModel.Instance.HideNodeTreeItem("History"); }) });
        }
        /// <summary>
        /// The copy shares the same child references in a new collection, and its menu holds only
        /// the provider items, without the separator and hide entry added above.
        /// </summary>
        public HistoryRoot(HistoryRoot historyRoot)
        {
            Id = historyRoot.Id;
            Title = historyRoot.Title;
            Children = new ObservableCollection<IChildItemBase>(historyRoot.Children);
            OptionMenuItems = NodeTreeOptionMenuItemProvider.GetPlayHistoryOptionMenuItems();
        }
        public void Remove(HistoryItem soundItem)
        {
            try
            {
                // The entry is dropped from the tree and from the saved store, so it does not come
                // back on the next load.
                Children.Remove(soundItem);
                elvezoOptions.Instance.HistoryStoreOption.RemovePlayHistoryStore(soundItem.Sound);
            }
            catch (Exception ex)
            {
                //ignored
            }
        }
        public void Add(SoundViewModel soundItem)
        {
            // PSE and SES sound view models are never recorded in the history.
            if (soundItem is PSESoundViewModel || soundItem is SESSoundViewModel) return;
            try
            {
                IChildItemBase? foundSoundItem = null;
                foreach (IChildItemBase historyItem in Children)
                {
                    // Matching is by sound id, but a sound whose filename starts with "PERF-"
                    // never matches, so each play of such a file adds a new entry.
                    if (!soundItem.filename.StartsWith("PERF-") && soundItem.id == ((HistoryItem)historyItem).Sound.id)
                    {
                        foundSoundItem = historyItem;
                        break;
                    }
                }
                if (foundSoundItem is not null)
                {
                    // A repeat play only reorders the tree; the store is neither changed nor saved
                    // in this branch.
                    Children.Remove(foundSoundItem);
                    Children.Insert(0, foundSoundItem);
                }
                else
                {
                    if (soundItem.folder.StartsWith("http") && !Utils.IsMacOS())
                    {
                        // Plain concatenation adds no separator, so the folder must already end
                        // with one.
                        soundItem.path = soundItem.folder + soundItem.filename;
                    }
                    bool isCloudFile = IsCloudSound(soundItem);
                    if (isCloudFile)
                    {
                        soundItem.UpdateRealPath(false, "", MainWindowViewModel.Instance.strUserID, false, false); // Decrypt folder path before add into History Store
                    }
                    Children.Insert(0,
                        new HistoryItem
                        {
                            Title = soundItem.filename,
                            Sound = soundItem,
                            ToolTip = soundItem.path,
                            IsPerfFile = soundItem.filename.Contains("PERF-"),
                            IsCloudFile = isCloudFile,
                            FontSize = FontSize,
                        });
                    if (elvezoOptions.Instance.HistoryStoreOption.PlayHistoryStores == null)
                    {
                        elvezoOptions.Instance.HistoryStoreOption.PlayHistoryStores = new List<SoundViewModel>();
                    }
                    // On an empty list Insert(0) and Add give the same result, so the new sound
                    // always ends up at the front of the store.
                    if (elvezoOptions.Instance.HistoryStoreOption.PlayHistoryStores.Count > 0)
                    {
                        elvezoOptions.Instance.HistoryStoreOption.PlayHistoryStores.Insert(0, soundItem);
                    }
                    else
                    {
                        elvezoOptions.Instance.HistoryStoreOption.PlayHistoryStores.Add(soundItem);
                    }
                    elvezoOptions.Instance.SaveHistoryStoreOption();
                }
            }
            catch
            {
                //ignored
            }
            // Trimming happens only when the option parses as an integer: "0" or "-5" fall back to
            // 30, and text such as "abc" leaves the list untrimmed.
            if (int.TryParse(elvezoOptions.Instance.NodeTreeOption.MaxShownPlayHistory, out int maxShownItems))
            {
                if (maxShownItems <= 0)
                {
                    maxShownItems = 30;
                }
                ResetMaxShownItems(maxShownItems);
            }
        }
        private bool IsCloudSound(SoundViewModel soundItem)
        {
            // A null sound or an empty folder counts as not cloud.
            if (soundItem is null || string.IsNullOrEmpty(soundItem.folder)) return false;

            string folder = soundItem.folder;
            // Decrypt folder path if encryption enabled
            if (Encryption.IsEncrypt(folder))
            {

                // OPDB cloud packs are decrypted with a fixed key, and all other sounds with the
                // current user id.
                if (soundItem.is_cloudpack == CloudPackType.OPDB)
                {
                    folder = Encryption.Decrypt(folder, "bh-000");
                }
                else
                {
                    folder = Encryption.Decrypt(folder, MainWindowViewModel.Instance.strUserID);
                }
            }
            // The http test runs on the decrypted folder, so encrypted cloud folders are still
            // detected.
            return folder.StartsWith("http");
        }
    }
}

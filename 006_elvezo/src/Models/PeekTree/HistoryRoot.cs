/*
 * Keeps the play-history node of the tree as a most-recent-first list of HistoryItem children,
 * mirrored into the stored HistoryStoreOption.PlayHistoryStores list. Add either moves a sound
 * that is already listed to the top, or inserts a new entry at index 0 and appends it to the
 * store. It then trims the list to the configured limit. Remove drops an entry from both the tree
 * and the store.
 */
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using elvezo.Database.Domain.Entities;
using elvezo.Database;
using System.Collections.ObjectModel;
using Avalonia.Animation.Animators;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Interface;
using elvezo.Model.Enum;
using elvezo.Database.Domain;
using elvezo.Model.Menu;
using elvezo.ViewModels.Menus;
using System.Linq;
using elvezo.ViewModels;

namespace elvezo.Models.PeekTree
{
    public class HistoryRoot : ParentItemBase, IHistoryRootItem
    {
        public List<BHMenuItemBase> OptionMenuItems { get; set; }
        public HistoryRoot() : base()
        {
            Id = "IHistoryRootItem";
            Title = "IHistoryRootItem";
            OptionMenuItems = NodeTreeOptionMenuItemProvider.GetPlayHistoryOptionMenuItems();
        }
        public HistoryRoot(HistoryRoot historyRoot) : base()
        {
            Id = historyRoot.Id;
            Title = historyRoot.Title;
            // Builds a separate collection from the source's children, so later adds or removes on
            // one root do not change the other's list.
            Children = new ObservableCollection<IChildItemBase>(historyRoot.Children);
            OptionMenuItems = NodeTreeOptionMenuItemProvider.GetPlayHistoryOptionMenuItems();
        }
        public void Remove(HistoryItem soundItem)
        {
            try
            {
                // Any exception from either removal is ignored, so a failure in the store removal
                // leaves the child already gone from the tree.
                Children.Remove(soundItem);
                elvezoOptions.Instance.HistoryStoreOption.RemovePlayHistoryStore(soundItem.Sound);
            }
            catch (Exception) { }
        }
        public void Add(SoundViewModel soundItem)
        {
            // SoundQViewModel instances never enter the history.
            if (soundItem is SoundQViewModel) return;
            int maxHistoryLimit;
            try
            {
                IChildItemBase? foundItem = null;
                foreach (IChildItemBase item in Children)
                {
                    // A filename starting with "PERF-" never matches, so each play of such a sound
                    // adds a fresh entry. The cast throws if a child is not a HistoryItem, and the
                    // empty catch below then skips the whole add.
                    if (!soundItem.filename.StartsWith("PERF-") && soundItem.id == ((HistoryItem)item).Sound.id)
                    {
                        foundItem = item;
                        break;
                    }
                }
                if (foundItem != null)
                {
                    // move to top of the queue
                    Children.Remove(foundItem);
                    Children.Insert(0, foundItem);
                }
                else
                {
                    // On platforms other than macOS, a sound whose folder starts with "http" gets
                    // its path by plain string concatenation with no separator added, so the
                    // folder must already end in one.
                    if (soundItem.folder.StartsWith("http") && !Utils.IsMacOS())
                        soundItem.path = soundItem.folder + soundItem.filename;
                    uint color;
                    // Unlike the match test above, "PERF-" anywhere in the name picks the PERF
                    // colour.
                    if (soundItem.filename.Contains("PERF-"))
                        color = GeneralDataService.HistoryPERFColor;
                    else
                        color = GeneralDataService.HistoryDefaultColor;

                    Children.Insert(0, new HistoryItem()
                    {
                        Title = soundItem.filename,
                        Sound = soundItem,
                        ToolTip = soundItem.path,
                        ForgroundColor = color,
                        FontSize = this.FontSize
                    });

                    // The store list is created on first use, before the new sound is appended.
                    if (elvezoOptions.Instance.HistoryStoreOption.PlayHistoryStores == null)
                        elvezoOptions.Instance.HistoryStoreOption.PlayHistoryStores = new List<SoundViewModel>();
                    elvezoOptions.Instance.HistoryStoreOption.PlayHistoryStores.Add(soundItem);
                }
            }
            catch { }

            // Trimming runs even when the add above failed. A setting that does not parse skips
            // trimming, and zero or a negative number falls back to 30, so "0" gives a limit of
            // 30.
            if (int.TryParse(elvezoOptions.Instance.NodeTreeOption.MaxShownPlayHistory, out maxHistoryLimit))
            {
                if (maxHistoryLimit <= 0) maxHistoryLimit = 30;
                ResetMaxShownItems(maxHistoryLimit);
            }
        }
    }
}

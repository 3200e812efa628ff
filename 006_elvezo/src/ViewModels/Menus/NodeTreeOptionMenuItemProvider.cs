/*
 * Builds the option menus for five node-tree sections (recent searches, play history, paths,
 * transfers and Wwise objects), each made of a clear command, a separator and a "Max. Shown"
 * submenu. Every builder walks the same shared MaxShownList, makes one checkable entry per value,
 * and checks the entry whose text matches that section's current limit in the node-tree options.
 * The clear commands act on the NodeTreeViewModel and elvezoOptions singletons, so both must
 * exist before a command runs. Building a menu only reads the options.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using elvezo.Model.Menu;
using elvezo.ViewModels.Tools;

namespace elvezo.ViewModels.Menus;

public class NodeTreeOptionMenuItemProvider
{
    public static List<BHMenuItemBase> GetRecentSearchesOptionMenuItems()
    {
        var tempItems = new List<MaxShownRecentSearchMenuItem>();
        // One entry per MaxShownList value, and all of them share this section's GroupName.
        // IsChecked compares both sides as strings, so an option value of 20 checks only the entry
        // whose text is "20". If no value matches, no entry is checked.
        foreach (var aItem in Model.GeneralDataService.MaxShownList)
        {
            var menuItem = new MaxShownRecentSearchMenuItem()
            {
                Text = aItem,
                GroupName = "RecentSearches",
                IsChecked = Models.elvezoOptions.Instance.NodeTreeOption.MaxShownRSearches.ToString() == aItem.ToString()
            };
            tempItems.Add(menuItem);
        }

        // The command only captures the work, so nothing is cleared until the menu item is
        // invoked. It empties the visible node children first and then drops the stored searches,
        // leaving the tree and the store empty together.
        var CleanCommand = ReactiveUI.ReactiveCommand.Create(() =>
        {
            NodeTreeViewModel.Instance.RecentSearches.Children.Clear();
            Models.elvezoOptions.Instance.SearchStoreOption.RemoveAllRecentSearchStores();
        });

        return new List<BHMenuItemBase>()
        {
            new BHMenuItem {Text = "Clear 'Recent Searches'", Icon = null, Command=CleanCommand},
            new BHMenuSeparator(),

            new BHMenuSubItem {Text = "Max. Shown", SubItems = new (tempItems)}
        };
    }

    public static List<BHMenuItemBase> GetPlayHistoryOptionMenuItems()
    {
        var tempItems = new List<MaxShownPlayHistoryMenuItem>();
        foreach (var aItem in Model.GeneralDataService.MaxShownList)
        {
            var menuItem = new MaxShownPlayHistoryMenuItem()
            {
                Text = aItem,
                GroupName = "PlayHistory",
                IsChecked = Models.elvezoOptions.Instance.NodeTreeOption.MaxShownPlayHistory.ToString() == aItem.ToString()
            };
            tempItems.Add(menuItem);
        }

        var cleanCommand = ReactiveUI.ReactiveCommand.Create(() =>
        {
            NodeTreeViewModel.Instance.History.Children.Clear();
            Models.elvezoOptions.Instance.HistoryStoreOption.RemoveAllPlayHistoryStores();
        });

        return new List<BHMenuItemBase>()
        {
            new BHMenuItem {Text = "Clear all 'Play History'", Command = cleanCommand},
            new BHMenuSeparator(),

            new BHMenuSubItem {Text = "Max. Shown", SubItems = new (tempItems)}
        };
    }

    public static ObservableCollection<BHMenuItemBase> GetPathsOptionMenuItems()
    {
        // Unlike the other builders, this one uses ObservableCollection for both its entries and
        // its result, and it sets From to "NodeTree" on each entry.
        var tempItems = new ObservableCollection<MaxShownPathsMenuItem>();
        foreach (var aItem in Model.GeneralDataService.MaxShownList)
        {
            var menuItem = new MaxShownPathsMenuItem()
            {
                Text = aItem,
                GroupName = "Paths", 
                From = "NodeTree",
                IsChecked = Models.elvezoOptions.Instance.NodeTreeOption.MaxShownPaths.ToString() == aItem.ToString()
            };

            tempItems.Add(menuItem);
        }

        // The order matters here. The tree and the stored paths are cleared before the transfer
        // folder is re-added, so after clearing, the Paths section holds that folder again rather
        // than nothing. This is the only clear command here that calls SaveNodeTreeOption itself.
        var CleanCommand = ReactiveUI.ReactiveCommand.Create(() =>
        {
            NodeTreeViewModel.Instance.Paths.Children.Clear();
            Models.elvezoOptions.Instance.NodeTreeOption.RemoveAllPathsStores();
            NodeTreeViewModel.Instance.AddPath(Helper.Utils.GetTransferPathFolder());
            Models.elvezoOptions.Instance.SaveNodeTreeOption();
        });

        return new ObservableCollection<BHMenuItemBase>()
        {
            new BHMenuItem {Text = "Clear all 'Paths'", Command = CleanCommand},
            new BHMenuSeparator(),
            new BHMenuSubItem { Text = "Max. Shown", SubItems = new ObservableCollection<BHMenuItemBase>(tempItems)}
        };
    }

    public static List<BHMenuItemBase> GetXfersOptionMenuItems()
    {
        var tempItems = new List<MaxShownXfersMenuItem>();
        foreach (var aItem in Model.GeneralDataService.MaxShownList)
        {
            var menuItem = new MaxShownXfersMenuItem()
            {
                Text = aItem, 
                GroupName = "Xfers",
                IsChecked = Models.elvezoOptions.Instance.NodeTreeOption.MaxShownXfers.ToString() == aItem.ToString()
            };
            tempItems.Add(menuItem);
        }

        var cleanCommand = ReactiveUI.ReactiveCommand.Create(() =>
        {
            NodeTreeViewModel.Instance.Xfers.Children.Clear();
            Models.elvezoOptions.Instance.XferStoreOption.RemoveAllXfersStores();
        });

        return new List<BHMenuItemBase>()
        {
            new BHMenuItem {Text = "Clear 'Xfers'", Command = cleanCommand},
            new BHMenuSeparator(),

            new BHMenuSubItem {Text = "Max. Shown", SubItems = new ObservableCollection<BHMenuItemBase>(tempItems)}
        };
    }
    
    /// <summary>
    /// This builder follows the same pattern, but its clear item reads "Remove" and it drops stores
    /// through NodeTreeOption rather than through a separate store option.
    /// </summary>
    public static List<BHMenuItemBase> GetWwiseOptionMenuItems()
    {
        var tempItems = new List<MaxShownWwiseMenuItem>();
        foreach (var aItem in Model.GeneralDataService.MaxShownList)
        {
            var menuItem = new MaxShownWwiseMenuItem()
            {
                Text = aItem,
                GroupName = "Wwise",
                IsChecked = Models.elvezoOptions.Instance.NodeTreeOption.MaxShownWwise.ToString() == aItem.ToString()
            };
            tempItems.Add(menuItem);
        }

        var cleanCommand = ReactiveUI.ReactiveCommand.Create(() =>
        {
            NodeTreeViewModel.Instance.Wwise.Children.Clear();
            Models.elvezoOptions.Instance.NodeTreeOption.RemoveAllWwiseStores();
        });

        return new List<BHMenuItemBase>()
        {
            new BHMenuItem {Text = "Remove all 'Wwise' Objects", Command = cleanCommand},
            new BHMenuSeparator(),
            new BHMenuSubItem {Text = "Max. Shown", SubItems = new ObservableCollection<BHMenuItemBase>(tempItems)}
        };
    }
}

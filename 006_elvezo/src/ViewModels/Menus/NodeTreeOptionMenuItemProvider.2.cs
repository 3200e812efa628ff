/*
 * Builds option menus for five node tree sections: recent searches, play history, paths, transfers
 * and Wwise. Each method gives the same three entries: a clear command, a separator and a "Max.
 * Shown" submenu holding one item per value in GeneralDataService.MaxShownList. Each submenu item
 * carries a section-specific GroupName and is checked when its value matches the section's current
 * MaxShown option. A clear command empties the section's node tree children and its stored option
 * entries. Menus and commands are built fresh on every call, so the checked state reflects the
 * options at call time.
 */
using Avalonia.Media;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Menu;
using elvezo.Models;
using elvezo.ViewModels.Tools;
using ReactiveUI;
using System.Collections.Generic;
using System.Collections.ObjectModel;
namespace elvezo.ViewModels.Menus;
public class NodeTreeOptionMenuItemProvider
{
    /// <summary>
    /// Builds the Recent Searches option menu.
    /// </summary>
    public static List<BHMenuItemBase> GetRecentSearchesOptionMenuItems()
    {
        var maxShownRSearchesMenuItems = new List<MaxShownRecentSearchMenuItem>();

        foreach (var maxSearches in GeneralDataService.MaxShownList)
        {
            maxShownRSearchesMenuItems.Add
            (
                new MaxShownRecentSearchMenuItem { Text = maxSearches, GroupName = "RecentSearches", IsChecked = elvezoOptions.Instance.NodeTreeOption.MaxShownRSearches.ToString() == maxSearches.ToString() }
            );
        }

        // The command clears the visible children first, then the stored recent searches.
        var removeRSearches = ReactiveCommand.Create(() =>
        {
            NodeTreeViewModel.Instance.RecentSearches.Children.Clear();
            elvezoOptions.Instance.SearchStoreOption.RemoveAllRecentSearchStores();
        });

        // The entries are returned in display order: clear, separator, then the Max. Shown
        // submenu.
        var items = new List<BHMenuItemBase>
        {
            new BHMenuItem { Text = "Clear 'Recent Searches'", Icon = null, Command = removeRSearches},
            new BHMenuSeparator(),
            new BHMenuSubItem { Text = "Max. Shown", SubItems = new ObservableCollection<BHMenuItemBase>(maxShownRSearchesMenuItems) }
        };
        return items;
    }

    /// <summary>
    /// Builds the Play History option menu, with the same layout as Recent Searches, using
    /// GroupName "PlayHistory".
    /// </summary>
    public static List<BHMenuItemBase> GetPlayHistoryOptionMenuItems()
    {
        var maxShownPlayHistoryMenuItems = new List<MaxShownPlayHistoryMenuItem>();

        foreach (var maxSearches in GeneralDataService.MaxShownList)
        {
            maxShownPlayHistoryMenuItems.Add
            (
                new MaxShownPlayHistoryMenuItem { Text = maxSearches, GroupName = "PlayHistory", IsChecked = elvezoOptions.Instance.NodeTreeOption.MaxShownPlayHistory.ToString() == maxSearches.ToString() }
            );
        }

        var removePlayHistory = ReactiveCommand.Create(() =>
        {
            // The history node is emptied before the stored play history entries are removed.
            NodeTreeViewModel.Instance.History.Children.Clear();
            elvezoOptions.Instance.HistoryStoreOption.RemoveAllPlayHistoryStores();
        });

        var items = new List<BHMenuItemBase>
        {
            new BHMenuItem { Text = "Clear all 'Play History'",Command = removePlayHistory},
            new BHMenuSeparator(),
            new BHMenuSubItem { Text = "Max. Shown", SubItems = new ObservableCollection<BHMenuItemBase>(maxShownPlayHistoryMenuItems) }
        };
        return items;
    }

    /// <summary>
    /// Builds the Paths option menu; unlike the others, it returns an ObservableCollection, and its
    /// items also set From to "NodeTree".
    /// </summary>
    public static ObservableCollection<BHMenuItemBase> GetPathsOptionMenuItems()
    {
        var maxShownPathsMenuItems = new ObservableCollection<MaxShownPathsMenuItem>();

        foreach (var maxSearches in GeneralDataService.MaxShownList)
        {
            maxShownPathsMenuItems.Add
            (
                new MaxShownPathsMenuItem { Text = maxSearches, GroupName = "Paths", From = "NodeTree", IsChecked = elvezoOptions.Instance.NodeTreeOption.MaxShownPaths.ToString() == maxSearches.ToString() }
            );
        }

        // Unlike the other clear commands, this one re-adds the transfer path folder after
        // clearing and then saves the node tree options.
        var removePaths = ReactiveCommand.Create(() =>
        {
            NodeTreeViewModel.Instance.Paths.Children.Clear();
            elvezoOptions.Instance.NodeTreeOption.RemoveAllPathsStores();
            // The paths list is never left empty after a clear, because the transfer folder is
            // added back right away.
            NodeTreeViewModel.Instance.AddPath(Utils.GetTransferPathFolder());
            elvezoOptions.Instance.SaveNodeTreeOption();
        });

        var items = new ObservableCollection<BHMenuItemBase>
        {
            new BHMenuItem { Text = "Clear all 'Paths'", Command = removePaths},
            new BHMenuSeparator(),
            new BHMenuSubItem { Text = "Max. Shown", SubItems = new ObservableCollection<BHMenuItemBase>(maxShownPathsMenuItems) }
        };
        return items;
    }

    /// <summary>
    /// Builds the Xfers option menu; its clear command removes the stored entries through
    /// XferStoreOption.
    /// </summary>
    public static List<BHMenuItemBase> GetXfersOptionMenuItems()
    {
        var maxShownXfersMenuItems = new List<MaxShownXfersMenuItem>();

        foreach (var maxSearches in GeneralDataService.MaxShownList)
        {
            maxShownXfersMenuItems.Add
            (
                new MaxShownXfersMenuItem { Text = maxSearches, GroupName = "Xfers", IsChecked = elvezoOptions.Instance.NodeTreeOption.MaxShownXfers.ToString() == maxSearches.ToString() }
            );
        }

        var removeXfers = ReactiveCommand.Create(() =>
        {
            NodeTreeViewModel.Instance.Xfers.Children.Clear();
            elvezoOptions.Instance.XferStoreOption.RemoveAllXfersStores();
        });

        var items = new List<BHMenuItemBase>
        {
            new BHMenuItem { Text = "Clear 'Xfers'",Command = removeXfers },
            new BHMenuSeparator(),
            new BHMenuSubItem { Text = "Max. Shown", SubItems = new ObservableCollection<BHMenuItemBase>(maxShownXfersMenuItems) }
        };
        return items;
    }

    /// <summary>
    /// Builds the Wwise option menu; its stored entries are removed through NodeTreeOption, not a
    /// separate store option.
    /// </summary>
    public static List<BHMenuItemBase> GetWwiseOptionMenuItems()
    {
        var maxShownWwiseMenuItems = new List<MaxShownWwiseMenuItem>();

        foreach (var maxSearches in GeneralDataService.MaxShownList)
        {
            maxShownWwiseMenuItems.Add
            (
                new MaxShownWwiseMenuItem { Text = maxSearches, GroupName = "Wwise", IsChecked = elvezoOptions.Instance.NodeTreeOption.MaxShownWwise.ToString() == maxSearches.ToString() }
            );
        }

        var removeWwise = ReactiveCommand.Create(() =>
        {
            NodeTreeViewModel.Instance.Wwise.Children.Clear();
            // Unlike Paths, clearing Wwise does not call SaveNodeTreeOption here.
            elvezoOptions.Instance.NodeTreeOption.RemoveAllWwiseStores();
        });

        var items = new List<BHMenuItemBase>
        {
            new BHMenuItem { Text = "Remove all 'Wwise' Objects", Command = removeWwise },
            new BHMenuSeparator(),
            new BHMenuSubItem { Text = "Max. Shown", SubItems = new ObservableCollection<BHMenuItemBase>(maxShownWwiseMenuItems) }
        };
        return items;
    }
}

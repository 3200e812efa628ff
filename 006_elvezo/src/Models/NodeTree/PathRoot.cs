/*
 * Root of the Paths section, listing folder paths with the most recently used first. OnAddPath
 * gets a folder from the picker, moves or inserts it at the top with Add, records it once in the
 * options' PathsStores and makes it the info strip's transfer path. The option menu is the
 * provider's paths items plus a separator and an entry that hides this section.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Input;
using elvezo.Helper;
using elvezo.Models.Options;
using elvezo.Model;
using elvezo.Model.Interface;
using elvezo.Model.Menu;
using elvezo.ViewModels;
using elvezo.ViewModels.Menus;
using elvezo.ViewModels.Tools;
using elvezo.Views;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using ReactiveUI;

namespace elvezo.Models.NodeTree;

public class PathRoot : ParentItemBase, IPathRootItem
{
    public ObservableCollection<BHMenuItemBase>? OptionMenuItems { get; set; }
    public ICommand? AddPathCommand { get; set; }

    public PathRoot()
    {
        Id = nameof(IPathRootItem);
        Title = nameof(IPathRootItem);
        var optionsMenuItemList = NodeTreeOptionMenuItemProvider.GetPathsOptionMenuItems();
        optionsMenuItemList.Add(new BHMenuSeparator());
        optionsMenuItemList.Add(
            new BHMenuItem
            {
                Text = "Remove 'Paths' Node",
                Command = ReactiveCommand.Create(() => { NodeTreeViewModel.Instance.HideNodeTreeItem("Paths"); })
            });
        OptionMenuItems = optionsMenuItemList;
        AddPathCommand = ReactiveCommand.Create(OnAddPath);
    }

    /// <summary>
    /// Matching is by Text, so maxShown must equal a label exactly. Only items nested in
    /// BHMenuSubItem entries are searched, and each match is checked while IsSkip is set true.
    /// </summary>
    public void CheckMaxShownItem(string maxShown)
    {
        foreach (var menuItem in OptionMenuItems)
        {
            if (menuItem is BHMenuSubItem subItems)
            {
                foreach (var item in subItems.SubItems)
                {
                    if (item is MaxShownPathsMenuItem maxShownPathsMenuItem && maxShownPathsMenuItem.Text == maxShown)
                    {
                        maxShownPathsMenuItem.IsSkip = true;
                        maxShownPathsMenuItem.IsChecked = true;
                        maxShownPathsMenuItem.IsSkip = false;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Removes the node and its stored path; the transfer path menu is refreshed only when the info
    /// strip exists.
    /// </summary>
    public void Remove(PathItem pathItem)
    {
        try
        {
            Children.Remove(pathItem);
            elvezoOptions.Instance.NodeTreeOption.RemovePathsStore(pathItem.Path);
            if (InfoStripViewModel.Instance != null)
            {
                InfoStripViewModel.Instance.UpdateTransferPathMenu();
            }
        }
        catch (System.Exception e)
        {
        }
    }

    async void OnAddPath()
    {
        var storageProvider = MainWindow.Instance.StorageProvider;
        var folders = await storageProvider.OpenFolderPickerAsync(
            new FolderPickerOpenOptions { AllowMultiple = false, Title = "Select A Folder" });
        if (folders is null || folders.Count == 0) return;
        var path = "";
        // A Basic host name type makes the code unescape the URI's AbsolutePath; other URIs use
        // LocalPath as the path.
        if (folders[0].Path.HostNameType == UriHostNameType.Basic)
        {
            path = Utils.UnescapeDataString(folders[0].Path.AbsolutePath);
        }
        else
        {
            path = folders[0].Path.LocalPath;
        }
        Add(path);
        // The count check stores each path only once, so PathsStores gets no duplicates.
        var count = elvezoOptions.Instance.NodeTreeOption.PathsStores.Where(x => x == path).Count();
        if (count <= 0)
            elvezoOptions.Instance.NodeTreeOption.PathsStores.Add(path);
        if (InfoStripViewModel.Instance != null)
        {
            InfoStripViewModel.Instance.UpdateTransferPathMenu();
        }

        if (InfoStripViewModel.Instance != null)
        {
            InfoStripViewModel.Instance.TransferPath = path;
            Utils.ShowMessage(LogEventType.Confirm, "Path Added to 'Paths' Node:", path);
        }
    }

    /// <summary>
    /// Only the visible list changes here; the store is updated by callers such as OnAddPath. Every
    /// child is read as a PathItem. An existing path moves to the top. A new one gets a title
    /// shortened by Utils.TruncatePath to 38 with backslash separators, and the full path as its
    /// tooltip.
    /// </summary>
    public void Add(string? path)
    {
        IChildItemBase item = null;
        foreach (IChildItemBase pathItem in Children)
        {
            if (path == (pathItem as PathItem).Path)
            {
                item = pathItem;
                break;
            }
        }

        if (item != null)
        {
            Children.Remove(item);
            Children.Insert(0, item);
        }
        else
        {
            Children.Insert(0, new PathItem
            {
                Title = Utils.TruncatePath(path, 38, '\\'),
                Path = path,
                IsStayingOnSelect = false,
                ToolTip = path,
                FontSize = FontSize,
            });
        }

        // A non-numeric MaxShownPaths skips trimming. With "5", adding a sixth path drops the
        // last, least recently used, entry.
        if (int.TryParse(elvezoOptions.Instance.NodeTreeOption.MaxShownPaths, out int maxShown))
        {
            ResetMaxShownItems(maxShown);
        }
    }
}

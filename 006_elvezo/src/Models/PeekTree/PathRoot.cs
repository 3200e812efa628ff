/*
 * Keeps the Paths node as a most-recent-first list of folders. Add moves a known path to the front
 * or inserts a new item there, then trims to the MaxShownPaths option. Picking a folder also
 * records it in the stored path list and updates the info strip. Remove drops a path from both the
 * tree and the store, and CheckMaxShownItem marks the menu entry for the current limit in the menu
 * built by the provider.
 */
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Interface;
using elvezo.Model.Menu;
using elvezo.ViewModels.Menus;
using elvezo.ViewModels.Tools;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace elvezo.Models.PeekTree
{
    public class PathRoot : ParentItemBase, IPathRootItem
    {
        public ObservableCollection<BHMenuItemBase> OptionMenuItems { get; set; }
        public ICommand AddPathCommand { get; set; }

        public PathRoot()
        {
            Id = "IPathRootItem";
            Title = "IPathRootItem";
            OptionMenuItems = NodeTreeOptionMenuItemProvider.GetPathsOptionMenuItems();
            AddPathCommand = ReactiveCommand.Create(OnAddPath);
        }

        /// <summary>
        /// Scans one level of submenus and checks every MaxShownPathsMenuItem whose Text equals
        /// maxShown; other entries are not unchecked here.
        /// </summary>
        public void CheckMaxShownItem(string maxShown)
        {
            // 블럭 선택 체크박수...
            foreach (BHMenuItemBase item in OptionMenuItems)
            {
                if (item is BHMenuSubItem subItem)
                {
                    foreach (BHMenuItemBase xItem in subItem.SubItems)
                    {
                        if (xItem is MaxShownPathsMenuItem mp && mp.Text == maxShown)
                        {
                            // IsSkip is raised only around this one IsChecked assignment and reset
                            // right after it.
                            mp.IsSkip = true;
                            mp.IsChecked = true;
                            mp.IsSkip = false;
                        }
                    }
                }
            }
        }

        public void Remove(PathItem pathItem)
        {
            // An exception stops the remaining steps and is caught without being passed on.
            try
            {
                Children.Remove(pathItem);
                elvezoOptions.Instance.NodeTreeOption.RemovePathsStore(pathItem.Path);
                if (InfoStripViewModel.Instance != null) InfoStripViewModel.Instance.UpdateTransferPathMenu();
            }
            catch (Exception)
            {
            }
        }

        private async void OnAddPath()
        {
            var topLevel = TopLevel.GetTopLevel(Views.MainWindow.Instance);
            var folders = await topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions()
            {
                Title = "Select A Folder",
                AllowMultiple = false
            });
            // A cancelled picker gives no folders, and the method then changes nothing.
            if (folders == null || folders.Count == 0) return;
            // The picker returns a URI path, so escaped characters such as %20 are turned back
            // into plain characters here.
            string path = Helper.Utils.UnescapeDataString(folders[0].Path.AbsolutePath);
            Add(path);
            // The stored list gets each path only once; ordering in the tree was already handled
            // by Add.
            bool isExists = elvezoOptions.Instance.NodeTreeOption.PathsStores.Where(x => x == path).Count() > 0;
            if (!isExists) elvezoOptions.Instance.NodeTreeOption.PathsStores.Add(path);
            if (InfoStripViewModel.Instance != null) InfoStripViewModel.Instance.UpdateTransferPathMenu();

            if (InfoStripViewModel.Instance != null)
            {
                InfoStripViewModel.Instance.TransferPath = path;
                Utils.ShowMessage(Helper.LogEventType.Information, "Path Added to 'Paths' Node:", path);
            }
        }

        /// <summary>
        /// Compares paths by exact string and casts every child to PathItem. A new item shows the
        /// path shortened by TruncatePath to 38, keeps the full path as its tooltip and takes the
        /// root's font size. When MaxShownPaths does not parse as a number, no trimming occurs.
        /// With a limit of 5 and five paths, a new path makes six and the last one is removed.
        /// </summary>
        public void Add(string path)
        {
            IChildItemBase lastOne = null;
            foreach (IChildItemBase item in Children)
            {
                if (path == ((PathItem)item).Path)
                {
                    lastOne = item;
                    break;
                }
            }

            if (lastOne != null)
            {
                Children.Remove(lastOne);
                Children.Insert(0, lastOne);
            }
            else
            {
                Children.Insert(0, new PathItem()
                {
                    Title = Helper.Utils.TruncatePath(path, 38),
                    Path = path,
                    IsStayingOnSelect = false,
                    ToolTip = path,
                    FontSize = FontSize
                });
            }

            // 최대 허용 개수 넘을시...
            if (int.TryParse(elvezoOptions.Instance.NodeTreeOption.MaxShownPaths, out int max)) ResetMaxShownItems(max);
        }
    }
}

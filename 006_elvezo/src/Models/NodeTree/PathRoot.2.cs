using System.Collections.ObjectModel;
using Avalonia.Controls.Primitives;
using elvezo.Model;
using elvezo.Model.Interface;
using elvezo.Model.Menu;
using ReactiveUI;
using System.Linq;
using System.Windows.Input;
using Avalonia.Platform.Storage;
using System.Collections.Generic;
using elvezo.Helper;
using System;
using elvezo.Views;
using elvezo.ViewModels.Tools;
using elvezo.ViewModels.Menus;

namespace elvezo.Models.NodeTree
{
    /// <summary>
    /// Root of the Paths node, holding chosen folders newest first, with NodeTreeOption.PathsStores
    /// as the stored list. The constructor takes the provider's option menu and appends a separator
    /// and a "Remove 'Paths' Node" entry. OnAddPath opens a folder picker, turns the picked URI
    /// into a path string, moves or inserts it at the top through Add, stores it if it is new, and
    /// points the info strip's transfer path at it.
    /// </summary>
    public class PathRoot : ParentItemBase, IPathRootItem
    {
        public ObservableCollection<BHMenuItemBase> OptionMenuItems { get; set; }
        public ICommand AddPathCommand { get; set; }
        public PathRoot() : base()
        {
            Id = "IPathRootItem";
            Title = "IPathRootItem";

            var menus = NodeTreeOptionMenuItemProvider.GetPathsOptionMenuItems();
            menus.Add(new BHMenuSeparator());
            menus.Add(new BHMenuItem
            {
                Text = "Remove 'Paths' Node",
                Command = ReactiveCommand.Create(() => NodeTreeViewModel.Instance.HideNodeTreeItem("Paths")),
            });
            OptionMenuItems = menus;
            AddPathCommand = ReactiveCommand.Create(OnAddPath);
        }
        /// <summary>
        /// Only items nested inside sub-menus are searched; a MaxShownPathsMenuItem is checked when
        /// its Text equals maxShown. IsSkip is true only while IsChecked is being set and is
        /// cleared right after.
        /// </summary>
        public void CheckMaxShownItem(string maxShown)
        {
            foreach (var item in OptionMenuItems)
            {
                if (item is BHMenuSubItem subItem)
                {
                    foreach (var optItem in subItem.SubItems)
                    {
                        if (optItem is MaxShownPathsMenuItem mItem && mItem.Text == maxShown)
                        {
                            mItem.IsSkip = true;
                            mItem.IsChecked = true;
                            mItem.IsSkip = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes the item from the node, removes its path from the options store, and refreshes
        /// the transfer-path menu; any exception along the way is swallowed.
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
            catch (Exception)
            {
            }
        }


        async void OnAddPath()
        {
            var topLevel = ((MainWindow)MainWindow.Instance);
            var folderOptions = new FolderPickerOpenOptions
            {
                Title = "Select A Folder",
                AllowMultiple = false
            };

            // A null or empty result means the picker was dismissed. With AllowMultiple off, only
            // the first entry is used.
            var result = await topLevel.StorageProvider.OpenFolderPickerAsync(folderOptions);
            if (result == null || result.Count == 0)
            {
                return;
            }

            string path = string.Empty;
            // For a URI whose host type is Basic, the escaped AbsolutePath is unescaped; otherwise
            // LocalPath supplies the file-system path.
            if (result[0].Path.HostNameType == System.UriHostNameType.Basic)
            {
                path = Utils.UnescapeDataString(result[0].Path.AbsolutePath);
            }
            else
            {
                path = result[0].Path.LocalPath;
            }

            Add(path);

            // The store is only appended to, so its order can differ from the tree's newest-first
            // order; an existing path is not added twice.
            var contains = elvezoOptions.Instance.NodeTreeOption.PathsStores.Where(x => x == path).Count() > 0;
            if (contains == false)
            {
                elvezoOptions.Instance.NodeTreeOption.PathsStores.Add(path);
            }

            // The menu refresh and the transfer-path update each check separately that the info
            // strip exists.
            if (InfoStripViewModel.Instance != null)
            {
                InfoStripViewModel.Instance.UpdateTransferPathMenu();
            }
            if (InfoStripViewModel.Instance != null)
            {
                InfoStripViewModel.Instance.TransferPath = path;
                Utils.ShowMessage(LogEventType.Information, "Path Added to 'Paths' Node:", path);
            }
        }

        /// <summary>
        /// The search compares Path values and casts every child to PathItem. Example: with [A, B,
        /// C], adding B gives [B, A, C] and adding D gives [D, B, A, C]. The title is cut to 38
        /// characters while the tooltip keeps the full path.
        /// </summary>
        public void Add(string path)
        {
            IChildItemBase duplicate = null;
            foreach (var item in Children)
            {
                if (path == ((PathItem)item).Path)
                {
                    duplicate = item; break;
                }
            }
            if (duplicate != null)  // Remove and Insert First
            {
                Children.Remove(duplicate);
                Children.Insert(0, duplicate);
            }
            else
            {
                // Insert First
                Children.Insert(0, new PathItem() { Title = Utils.TruncatePath(path, 38), Path = path, IsStayingOnSelect = false, ToolTip = path, FontSize = FontSize });
            }
            // MaxShownPaths is a string; if it does not parse as an integer, no trimming happens.
            if (int.TryParse(elvezoOptions.Instance.NodeTreeOption.MaxShownPaths, out int max))
            {
                ResetMaxShownItems(max);
            }
        }
    }
}

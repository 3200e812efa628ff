/*
 * Serves as the root node of a store tree and exposes expiry and info-text state as ReactiveUI
 * properties that notify bindings only when a value actually changes. Its constructor sets a fixed
 * identifier and title and wires the commands. The two bulk commands walk the children and set
 * IsShowHide on every StoreItem child, while the remove command asks the node tree view model
 * singleton to hide the "Stores" entry.
 */
using System.Collections.Generic;
using ReactiveUI;
using elvezo.Model;
using elvezo.Model.Interface;
using elvezo.ViewModels.Tools;

namespace elvezo.Models.NodeTree
{
    public class StoreRoot : ParentItemBase, ICloudPackRootItem
    {
        private bool _IsExpired;
        private bool _IsVisibleInfoText;
        public System.Windows.Input.ICommand ActivateAllCommand { get; }
        public System.Windows.Input.ICommand DeactivateAllCommand { get; }
        public System.Windows.Input.ICommand GoToOptionCommand { get; }
        public System.Windows.Input.ICommand OpenInfoPanelCommand { get; }

        /// <summary>
        /// Each setter goes through RaiseAndSetIfChanged, so assigning the current value raises no
        /// PropertyChanged; the other properties here follow the same pattern.
        /// </summary>
        public bool IsExpired
        {
            get
            {
                return _IsExpired;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _IsExpired, value, "IsExpired");
            }
        }

        /// <summary>
        /// Starts with a fixed message rather than empty, unlike InfoText.
        /// </summary>
        private string _ExpiredText = "Store Streaming Ended";
        public string ExpiredText
        {
            get
            {
                return _ExpiredText;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _ExpiredText, value, "ExpiredText");
            }
        }

        public bool IsVisibleInfoText
        {
            get
            {
                return _IsVisibleInfoText;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _IsVisibleInfoText, value, "IsVisibleInfoText");
            }
        }

        private string _InfoText = "";
        public string InfoText
        {
            get
            {
                return _InfoText;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _InfoText, value, "InfoText");
            }
        }

        public List<StoreItem> AutoAddItems = new List<StoreItem>();
        public List<StoreItem> BackItems = new List<StoreItem>();

        public StoreRoot()
        {
            // Id and Title are set to the same fixed string, so every instance of this root
            // carries the same identifier.
            Id = "ICloudPackRootItem";
            Title = "ICloudPackRootItem";

            // コマンド準備
            ActivateAllCommand = ReactiveUI.ReactiveCommand.Create(() => OnActiveAllStores());
            DeactivateAllCommand = ReactiveUI.ReactiveCommand.Create(() => OnDeactivateAllStores());
            RemoveNodeCommand = ReactiveUI.ReactiveCommand.Create(() => NodeTreeViewModel.Instance.HideNodeTreeItem("Stores"));
        }

        /// <summary>
        /// Children that are not StoreItem are left untouched, and an empty child list makes the
        /// loop do nothing; OnActiveAllStores below works the same way but sets true.
        /// </summary>
        private void OnDeactivateAllStores()
        {
            foreach (IChildItemBase child in Children)
            {
                if (child is StoreItem)
                {
                    ((StoreItem)child).IsShowHide = false;
                }
            }
        }

        private void OnActiveAllStores()
        {
            foreach (IChildItemBase child in Children)
            {
                if (child is StoreItem)
                {
                    ((StoreItem)child).IsShowHide = true;
                }
            }
        }
    }
}

/*
 * Makes a tree root node whose children include store items, with one command that sets IsShowHide
 * to true on every StoreItem child and another that sets it to false. It also carries expiry and
 * info-text state through ReactiveUI change notification. Its remove command asks the shared
 * NodeTreeViewModel to hide the "Stores" entry.
 */
using elvezo.Model.Interface;
using elvezo.ViewModels.Tools;
using ReactiveUI;
using System.Collections.Generic;
using System.Windows.Input;

namespace elvezo.Models.NodeTree;

public class StoreRoot : ParentItemBase, ICloudPackRootItem
{
    public ICommand ActivateAllCommand { get; }
    public ICommand DeactivateAllCommand { get; }
    public ICommand GoToOptionCommand { get; }
    public ICommand OpenInfoPanelCommand { get; }

    private bool _IsExpired = false;
    public bool IsExpired
    {
        get => _IsExpired;
        set => this.RaiseAndSetIfChanged(ref _IsExpired, value);
    }

    private bool _IsVisibleInfoText = false;
    public bool IsVisibleInfoText
    {
        get => _IsVisibleInfoText;
        set => this.RaiseAndSetIfChanged(ref _IsVisibleInfoText, value);
    }

    private string _InfoText = "";
    public string InfoText
    {
        get => _InfoText;
        set => this.RaiseAndSetIfChanged(ref _InfoText, value);
    }

    public List<StoreItem> AutoAddItems = new();
    public List<StoreItem> BackItems = new();

    public StoreRoot()
    {
        // Id and Title are given the same fixed text.
        Id = "ICloudPackRootItem";
        Title = "ICloudPackRootItem";

        ActivateAllCommand = ReactiveCommand.Create((OnActiveAllStores));
        DeactivateAllCommand = ReactiveCommand.Create((OnDeactivateAllStores));

        // Removal is delegated to NodeTreeViewModel.Instance.HideNodeTreeItem with the key
        // "Stores"; nothing is removed from this node itself.
        RemoveNodeCommand = ReactiveCommand.Create((() =>
        {
            NodeTreeViewModel.Instance.HideNodeTreeItem("Stores");
        }));
    }

    private void OnDeactivateAllStores()
    {
        // Children that are not StoreItem are skipped. An empty Children collection makes this a
        // no-op.
        foreach (var item in this.Children)
        {
            if ((item as StoreItem) != null)
            {
                (item as StoreItem)!.IsShowHide = false;
            }
        }
    }

    /// <summary>
    /// Mirrors OnDeactivateAllStores, but sets IsShowHide to true.
    /// </summary>
    private void OnActiveAllStores()
    {
        foreach (var item in this.Children)
        {
            if ((item as StoreItem) != null)
            {
                (item as StoreItem)!.IsShowHide = true;
            }
        }
    }
}

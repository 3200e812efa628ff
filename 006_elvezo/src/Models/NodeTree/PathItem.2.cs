/*
 * Folder-path child node. Path raises change notification, and RemoveCommand takes this item out
 * of the node tree's Paths and then refreshes the info strip's transfer-path menu so that menu no
 * longer lists it.
 */
using System.Windows.Input;
using elvezo.Model;
using elvezo.ViewModels.Tools;
using ReactiveUI;

namespace elvezo.Models.NodeTree
{
    public class PathItem : ChildItemBase
    {
        private string _Path = "";
        public string Path
        {
            get => _Path;
            set => this.RaiseAndSetIfChanged(ref _Path, value);
        }
        public ICommand RemoveCommand { get; }
        public PathItem() : base()
        {
            RemoveCommand = ReactiveCommand.Create(OnRemove);
        }

        void OnRemove()
        {
            NodeTreeViewModel.Instance.Paths.Remove(this);
            InfoStripViewModel.Instance.UpdateTransferPathMenu();
        }
    }
}

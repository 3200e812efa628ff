/*
 * Base for tree nodes that own children. The constructor creates an empty observable Children
 * collection and wires ClickCommand and PinNodeCommand. Expand and Collapse walk up the visual
 * tree from the stored Cell to the enclosing TreeDataGridExpanderCell and keep its IsExpanded in
 * step with the model's IsExpanded. ResetMaxShownItems trims from the end of the list, so lists
 * that insert at index 0 keep their newest entries.
 */
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Logging;
using elvezo.Model;
using elvezo.Model.Interface;
using ReactiveUI;

namespace elvezo.Models.NodeTree
{
    [DataContract(IsReference = true)]
    public abstract class ParentItemBase : ChildItemBase, IParentItem
    {
        /// <summary>
        /// The view must assign this for Expand and Collapse to reach the grid. While it is null,
        /// only the model's IsExpanded flag changes.
        /// </summary>
        public Control Cell;   // Cell AvaloniaObject
        public ICommand RemoveNodeCommand { get; set; }
        public ICommand PinNodeCommand { get; }

        delegateOnDoClicked _OnDoClickedCallBack;
        public delegateOnDoClicked OnDoClickedCallBack
        {
            get => _OnDoClickedCallBack;
            set { _OnDoClickedCallBack = value; }
        }

        /// <summary>
        /// The walk starts at Cell itself and follows Parent links until an expander cell or the
        /// top of the tree is reached; it returns null if none is found.
        /// </summary>
        protected TreeDataGridExpanderCell? GetExpanderCell()
        {
            Avalonia.StyledElement? parent = Cell;
            while (parent != null)
            {
                if (parent is TreeDataGridExpanderCell expanderCell)
                {
                    return expanderCell;
                }
                parent = parent.Parent;
            }
            return null;
        }

        public void Expand()
        {
            var expanderCell = GetExpanderCell();
            if (expanderCell != null)
            {
                expanderCell.IsExpanded = true;
            }
            IsExpanded = true;
        }

        public void Collapse()
        {
            var expanderCell = GetExpanderCell();
            if (expanderCell != null)
            {
                expanderCell.IsExpanded = false;
            }
            IsExpanded = false;
        }

        public ParentItemBase()
        {
            Children = new System.Collections.ObjectModel.ObservableCollection<IChildItemBase>();
            ClickCommand = ReactiveCommand.Create(OnItemClicked);
            PinNodeCommand = ReactiveCommand.Create(PinUnpinNode);
        }

        /// <summary>
        /// A click toggles expansion, selects the node, and then calls the optional callback.
        /// </summary>
        void OnItemClicked()
        {
            IsExpanded = !IsExpanded;
            IsSelected = true;
            _OnDoClickedCallBack?.Invoke();
        }
        /// <summary>
        /// A value of zero or less leaves the list alone. Otherwise the last entries are removed,
        /// so 7 children with a maximum of 5 lose the last two. The work is synchronous and the
        /// returned Task is already complete.
        /// </summary>
        public Task ResetMaxShownItems(int maxShown)
        {
            if (maxShown <= 0)
            {
                return Task.CompletedTask;
            }

            while (Children.Count > 0 && Children.Count > maxShown)
            {
                    Children.RemoveAt(Children.Count - 1);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Uses exact, case-sensitive string equality on Title.
        /// </summary>
        public bool IsExistsTitle(string title)
        {
            var child = Children.Where(x => x.Title == title).FirstOrDefault();
            if(child!=null)
            {
                return true;
            }
            return false;
        }

        public delegate void delegateOnDoClicked();
    }
}

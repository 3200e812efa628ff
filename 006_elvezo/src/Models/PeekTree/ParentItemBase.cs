/*
 * Base for parent nodes in the tree, owning an observable Children collection. A click toggles
 * expansion, selects the node and then runs the optional callback. Expand and Collapse keep the
 * IsExpanded flag in step with the TreeDataGrid expander cell found above Cell.
 */
using elvezo.Model;
using elvezo.Model.Interface;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using ReactiveUI;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.Linq;
using System.Threading.Tasks;

namespace elvezo.Models.PeekTree
{
    [DataContract(IsReference = true)]
    public abstract class ParentItemBase : ChildItemBase, IParentItem
    {
        public delegate void delegateOnDoClicked();
        private delegateOnDoClicked _OnDoClickedCallBack;
        public delegateOnDoClicked OnDoClickedCallBack
        {
            get => _OnDoClickedCallBack;
            set => _OnDoClickedCallBack = value;
        }
        public Control Cell;

        /// <summary>
        /// Walks up the Parent chain starting at Cell itself and returns the first
        /// TreeDataGridExpanderCell, or null when Cell is unset or no ancestor matches.
        /// </summary>
        protected TreeDataGridExpanderCell GetExpanderCell()
        {
            Avalonia.StyledElement parent = Cell;
            while (parent != null)
            {
                if (parent is TreeDataGridExpanderCell cell)
                    return cell;
                parent = parent.Parent;
            }
            return null;
        }

        /// <summary>
        /// The model flag is set even when no expander cell is found.
        /// </summary>
        public void Expand()
        {
            var cell = GetExpanderCell();
            if (cell != null) cell.IsExpanded = true;

            IsExpanded = true;
        }

        public void Collapse()
        {
            var cell = GetExpanderCell();
            if (cell != null) cell.IsExpanded = false;

            IsExpanded = false;
        }

        public ParentItemBase()
        {
            Children = new ObservableCollection<IChildItemBase>();

            ClickCommand = ReactiveCommand.Create(OnItemClicked);
        }

        private void OnItemClicked()
        {
            IsExpanded = !IsExpanded;
            IsSelected = true;
            _OnDoClickedCallBack?.Invoke();
        }

        /// <summary>
        /// Zero or a negative limit means no trimming; otherwise items are removed from the end,
        /// where the oldest sit because subclasses insert at the front. With 7 children and a limit
        /// of 5, the last two are removed. The work is synchronous and the returned task is already
        /// complete.
        /// </summary>
        public Task ResetMaxShownItems(int maxShown)
        {
            if (maxShown <= 0) return Task.CompletedTask;

            while (Children.Count > 0 && Children.Count > maxShown)
            {
                Children.RemoveAt(Children.Count - 1);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns false when Children is null or no child has exactly that title.
        /// </summary>
        public bool IsExistsTitle(string title)
        {
            var result = Children?.Where(x => x.Title == title).FirstOrDefault();
            if (result != null) return true;
            return false;
        }
    }
}

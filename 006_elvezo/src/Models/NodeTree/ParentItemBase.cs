/*
 * Abstract base for tree nodes that own children. It creates the Children collection and the click
 * and pin commands, and keeps the visual expander and the IsExpanded flag in step. A click toggles
 * expansion, selects the node and then calls any registered callback.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Windows.Input;
using elvezo.Model;
using elvezo.Model.Interface;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using ReactiveUI;

 namespace elvezo.Models.NodeTree;

 [DataContract(IsReference = true)]
 public abstract class ParentItemBase : ChildItemBase, IParentItem
 {
	/// <summary>
	/// GetExpanderCell walks upward from here; when this is null, Expand and Collapse change only
	/// IsExpanded.
	/// </summary>
	public Control? Cell;
	private delegateOnDoClicked? _OnDoClickedCallBack = null;

	public delegateOnDoClicked OnDoClickedCallBack
	{
		get => _OnDoClickedCallBack;
		set => _OnDoClickedCallBack = value;
	}

	public ICommand? RemoveNodeCommand { get; set; }
	public ICommand? PinNodeCommand { get;}

	protected TreeDataGridExpanderCell? GetExpanderCell()
	{
		StyledElement? ctrl = Cell;
		while (ctrl != null)
		{
			if (ctrl is TreeDataGridExpanderCell element)
			{
				return element;
			}

			ctrl = ctrl.Parent;
		}

		return null;
	}

	public void Expand()
	{
		TreeDataGridExpanderCell? expander = GetExpanderCell();
		if (expander != null)
		{
			expander.IsExpanded = true;
		}

		IsExpanded = true;
	}

	public void Collapse()
	{
		TreeDataGridExpanderCell? expander = GetExpanderCell();
		if (expander != null)
		{
			expander.IsExpanded = false;
		}

		IsExpanded = false;
	}


	public ParentItemBase()
	{
		Children = new ObservableCollection<IChildItemBase>();
		ClickCommand = ReactiveCommand.Create(OnItemClicked);
		PinNodeCommand = ReactiveCommand.Create(this.PinUnpinNode);
	}

	private void OnItemClicked()
	{
		IsExpanded = !IsExpanded;
		IsSelected = true;
		_OnDoClickedCallBack?.Invoke();
	}

	/// <summary>
	/// Trims from the end, so the first entries stay: with 5 children and maxShown 3 the last two
	/// are removed, and 0 or less changes nothing. The work is done synchronously and a completed
	/// task is returned.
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

	public bool IsExistsTitle(string title)
	{
		var item = Children.Where(x => x.Title == title).FirstOrDefault();
		if (item != null) return true;
		return false;
	}

	public delegate void delegateOnDoClicked();

}

/*
 * Tag item view models carry a title, path, editing flag and hover flag with change notification,
 * and remember the title when editing begins. Removal is handed to the taglist singleton. A plain
 * class holds a path, a checked flag and a name.
 */
using ReactiveUI;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace elvezo.ViewModels.Documents;

public class TagItemViewModel : ReactiveObject
{
	private string _OldTitle = "";
	public string OldTitle
	{
		get => _OldTitle;
		set
		{
			// Unlike the other properties, this raises no change notification.
			_OldTitle = value;
		}
	}

	private string _Title = "";

	public string Title
	{
		get => _Title;
		set
		{
			this.RaiseAndSetIfChanged(ref _Title, value);
		}
	}

	private string _FullPath = "";

	public string FullPath
	{
		get => _FullPath;
		set
		{
			this.RaiseAndSetIfChanged(ref _FullPath, value);
		}
	}

	private bool _IsEditing = false;
	public bool IsEditing
	{
		get => _IsEditing;
		set
		{
			this.RaiseAndSetIfChanged(ref _IsEditing, value);
			// The snapshot happens only when editing turns on, so OldTitle keeps the pre-edit
			// title, e.g. "Drums" while the user types "Drum loops".
			if (value)
			{
				OldTitle = Title;
			}
		}
	}

	private bool _IsPointerOver;
	public bool IsPointerOver
	{
		get => _IsPointerOver;
		set
		{
			// An item titled "(default)" ignores hover changes and keeps its current value.
			if (Title != "(default)")
			{
				this.RaiseAndSetIfChanged(ref _IsPointerOver, value);
			}
		}
	}

	public ICommand RemoveCommand { get; }

	private ObservableCollection<TagViewModel> _TagChildren = new ObservableCollection<TagViewModel>();

	public ObservableCollection<TagViewModel> TagChildren
	{
		get => _TagChildren;
		set
		{
			this.RaiseAndSetIfChanged(ref _TagChildren, value);
		}
	}


	public TagItemViewModel()
	{
		RemoveCommand = ReactiveCommand.Create(OnRemove);
	}

	private void OnRemove()
	{
		TaglistViewModel.Instance.OnRemoveTaglist(this);
	}
}

public class LegacyTaglistItem
{
	public string Path { get; set; }
	public bool IsChecked { get; set; }
	public string Name { get; set; }
}

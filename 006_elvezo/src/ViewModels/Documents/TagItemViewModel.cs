/*
 * Holds one tag item's state for binding: title, path, editing and hover flags, and child tags,
 * raising ReactiveUI change notifications. Starting an edit records the current title, and the
 * remove command passes this item to the shared TaglistViewModel instance.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ReactiveUI;

namespace elvezo.ViewModels.Documents;

public class TagItemViewModel : ReactiveObject
{
    private string _OldTitle = "";
    /// <summary>
    /// Raises no change notification, so bound views do not refresh when it changes.
    /// </summary>
    public string OldTitle
    {
        get => _OldTitle;
        set => _OldTitle = value;
    }
    private string _Title = "";
    public string Title { get => _Title; set => this.RaiseAndSetIfChanged(ref _Title, value); }
    private string _FullPath = "";
    public string FullPath { get => _FullPath; set => this.RaiseAndSetIfChanged(ref _FullPath, value); }
    private bool _IsEditing;
    public bool IsEditing
    {
        get => _IsEditing;
        set
        {
            this.RaiseAndSetIfChanged(ref _IsEditing, value);
            // Runs after the notification, and on every true assignment even when already editing,
            // so OldTitle holds the title from the latest true set.
            if (value)
            {
                OldTitle = Title;
            }
        }
    }

    private bool _IsPointerOver = false;

    public bool IsPointerOver
    {
        get => _IsPointerOver;
        set
        {
            // Hover changes are dropped for the item titled "(default)", so its flag keeps its
            // current value.
            if (Title != "(default)")
            {
                this.RaiseAndSetIfChanged(ref _IsPointerOver, value);
            }
        }
    }

    public ICommand RemoveCommand { get; }

    private ObservableCollection<TagViewModel> _TagChildren = new();
    public ObservableCollection<TagViewModel> TagChildren { get => _TagChildren; set => this.RaiseAndSetIfChanged(ref _TagChildren, value); }

    public TagItemViewModel()
    {
        RemoveCommand = ReactiveCommand.Create(OnRemove);
    }

    private void OnRemove()
    {
        TaglistViewModel.Instance.OnRemoveTaglist(this);
    }
}

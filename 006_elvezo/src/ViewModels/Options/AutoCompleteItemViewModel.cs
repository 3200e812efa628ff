/*
 * Wraps one auto-complete entry for the options list, reading and writing the wrapped item's
 * fields by ref so that each change also raises a property-change notification. Changing IsDelete
 * or IsDisable also asks the search bar's shared instance to rebuild its auto-complete list.
 * Changing Text or IsPointerOver only notifies. RemoveCommand passes this wrapper to the options
 * page's shared instance, which marks the item deleted and rebuilds the list.
 */
using elvezo.ViewModels.Tools;
using System.Windows.Input;
using ReactiveUI;
using elvezo.Models.Options;

namespace elvezo.ViewModels.Options
{
    public class AutoCompleteItemViewModel : ReactiveObject
    {
        private AutoCompleteItem _AutoCompleteItem;
        private bool _IsPointerOver = false;
        
        public bool IsDelete
        {
            get => _AutoCompleteItem.IsDelete;
            set
            {
                // The search bar refresh runs only after the field holds the new value, so the
                // rebuilt list already sees the new flag.
                this.RaiseAndSetIfChanged(ref _AutoCompleteItem.IsDelete, value);
                SearchBarViewModel.Instance.RefreshAutoCompleteList();
            }
            
        }
        public bool IsDisable
        {
            get => _AutoCompleteItem.IsDisable;
            set
            {
                this.RaiseAndSetIfChanged(ref _AutoCompleteItem.IsDisable, value);
                SearchBarViewModel.Instance.RefreshAutoCompleteList();
            }
        }
        public string Text
        {
            get => _AutoCompleteItem.Text;
            set
            {
                this.RaiseAndSetIfChanged(ref _AutoCompleteItem.Text, value);
            }
        }
        
        public bool IsPointerOver
        {
            get => _IsPointerOver;
            set
            {
                this.RaiseAndSetIfChanged(ref _IsPointerOver, value);
            }
        }
        public ICommand RemoveCommand { get; }

        public AutoCompleteItemViewModel(AutoCompleteItem item)
        {
            _AutoCompleteItem = item;
            RemoveCommand = ReactiveCommand.Create(OnRemove);
        }
        void OnRemove()
        {
            AutoCompleteOptionViewModel.Instance.OnRemove(this);
        }
    }
}

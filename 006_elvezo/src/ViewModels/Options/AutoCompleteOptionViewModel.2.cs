/*
 * Keeps an observable list of entry view models that is rebuilt from the stored
 * elvezoOptions.Instance.AutoCompleteOption.AutoCompleteList. OnFilter clears the list and adds
 * the stored items sorted by text. It skips items flagged IsDelete and, when the filter is not
 * empty, keeps only case-insensitive substring matches. Single removals never take items out of
 * the store; they set IsDelete and then filter again with the current Filter. OnRemoveAll clears
 * the store itself, but only after the user confirms. The constructor fills the list once and then
 * publishes itself as Instance, and item view models call back through it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using elvezo.Views.Options;
using ReactiveUI;
using elvezo.Model;
using elvezo.Models;
using elvezo.Models.Options;
using FluentAvalonia.UI.Controls;
using elvezo;

namespace elvezo.ViewModels.Options
{
    public class AutoCompleteOptionViewModel : ReactiveObject
    {
        /// <summary>
        /// Assigned as the last step of each constructor run, so it points at the most recently
        /// built page.
        /// </summary>
        public static AutoCompleteOptionViewModel Instance;
        private ObservableCollection<AutoCompleteItemViewModel> _AutoCompleteList = new ObservableCollection<AutoCompleteItemViewModel>();

        public ObservableCollection<AutoCompleteItemViewModel> AutoCompleteList
        {
            get => _AutoCompleteList;
            set
            {
                this.RaiseAndSetIfChanged(ref _AutoCompleteList, value);
            }
        }
        private IList<AutoCompleteItemViewModel> _SelectedItems;
        public IList<AutoCompleteItemViewModel> SelectedItems
        {
            get => _SelectedItems;
            set
            {
                this.RaiseAndSetIfChanged(ref _SelectedItems, value);
            }
        }
        private AutoCompleteItemViewModel _SelectedItem;
        public AutoCompleteItemViewModel SelectedItem
        {
            get => _SelectedItem;
            set
            {
                this.RaiseAndSetIfChanged(ref _SelectedItem, value);
            }
        }
        private string _Filter = "";
        public string Filter
        {
            get => _Filter;
            set
            {
                // Each keystroke that changes Filter rebuilds the whole list, creating new item
                // view models every time.
                this.RaiseAndSetIfChanged(ref _Filter, value);
                OnFilter(value);
            }
        }
        public ICommand RemoveCommand { get; }
        public ICommand RemoveAllCommand { get; }
        public ICommand SortCommand { get; }
        public AutoCompleteOptionViewModel()
        {
            RemoveCommand = ReactiveCommand.Create(OnRemove);
            RemoveAllCommand = ReactiveCommand.Create(OnRemoveAll);
            SortCommand = ReactiveCommand.Create(OnSort);
            OnFilter("");
            Instance = this;
        }
        /// <summary>
        /// Sort direction toggle: the first sort is ascending and each later call flips it.
        /// Example: b, a, c gives a, b, c, then c, b, a on the next call.
        /// </summary>
        bool _isAccending = false;
        void OnSort()
        {
            if (_isAccending == false)
            {
                // ToList materializes the order before Clear; a lazy query would otherwise
                // enumerate the collection it is emptying.
                List<AutoCompleteItemViewModel> SortedItems = AutoCompleteList.OrderBy(x => x.Text).ToList();
                _isAccending = true;
                // The list is cleared and refilled rather than replaced, so bindings keep watching
                // the same collection instance.
                AutoCompleteList.Clear();
                for (int i = 0; i < SortedItems.Count; i++)
                {
                    AutoCompleteList.Add(SortedItems[i]);
                }
            } else
            {
                var SortedItems = AutoCompleteList.OrderByDescending(x => x.Text).ToList();
                _isAccending = false;
                AutoCompleteList.Clear();
                for (int i = 0; i < SortedItems.Count; i++)
                {
                    AutoCompleteList.Add(SortedItems[i]);
                }
            }           
        }
        async void OnRemoveAll()
        {
            // Only the Primary button proceeds; closing the dialog or choosing the other button
            // leaves everything untouched.
            ContentDialogResult result = await Utils.ShowQuestion("Clear all Auto-Complete Values?", "This can't be undone");

            if (result != ContentDialogResult.Primary)
                return;

            // The store is emptied, so the OnFilter call that follows leaves the visible list
            // empty; the Filter text itself is not reset.
            elvezoOptions.Instance.AutoCompleteOption.AutoCompleteList.Clear();
            OnFilter();
            SelectedItem = null;
        }
        public void OnFilter(string filter = "")
        {
            AutoCompleteList.Clear();
            // Example: with filter "ab", the entries "Abc", "xAB" and "bc" give "Abc" and "xAB",
            // as long as neither is flagged deleted.
            foreach (var item in elvezoOptions.Instance.AutoCompleteOption.AutoCompleteList.OrderBy(x => x.Text))
            {
                if (string.IsNullOrEmpty(filter) && !item.IsDelete)
                {
                    AutoCompleteList.Add(new AutoCompleteItemViewModel(item));
                }
                else if (item.Text.ToLower().Contains(filter.ToLower()) && !item.IsDelete)
                {
                    AutoCompleteList.Add(new AutoCompleteItemViewModel(item));
                }
            }
        }
        public void OnFilter2(string filter = "")
        {
            AutoCompleteList.Clear();
            // Builds 10000 entries from GeneralDataService words that are not backed by the
            // options store, so flags set on them never reach the store.
            foreach (string item in GeneralDataService.GetRandomEnglishWord(10000).OrderBy(x => x))
            {
                if (string.IsNullOrEmpty(filter))
                {
                    AutoCompleteList.Add(new AutoCompleteItemViewModel(new AutoCompleteItem { IsDelete = false, IsDisable = false, Text = item }));
                }
                else if (item.ToLower().Contains(filter.ToLower()))
                {
                    AutoCompleteList.Add(new AutoCompleteItemViewModel(new AutoCompleteItem { IsDelete = false, IsDisable = false, Text = item }));
                }
            }
        }        
        public void OnRemove()
        {
            // With no selection this does nothing.
            if (SelectedItem != null)
            {
                SelectedItem.IsDelete = true;                
                // Refiltering drops the flagged item and keeps the current filter text applied.
                OnFilter(Filter);
                // Refiltering replaced every item view model, so the old selection no longer
                // refers to a listed item.
                SelectedItem = null;
            }
        }
        public void OnRemove(AutoCompleteItemViewModel vm)
        {
            if (vm != null)
            {
                // The IsDelete setter also refreshes the search bar's list before this page
                // refilters; the selection is left as it is.
                vm.IsDelete = true;                
                OnFilter(Filter);
            }
        }
    }
}

/*
 * Shows the auto-complete entries stored in elvezoOptions as a sorted, filterable list of wrapper
 * view models, and lets the user hide or clear them. Each wrapper writes straight into the fields
 * of its AutoCompleteItem, and it asks the search bar to refresh after IsDelete or IsDisable
 * changes. Removing one entry only marks it deleted, and the list is then rebuilt from the
 * options. The static Instance is set in the options constructor, and each item's RemoveCommand
 * calls through it, so an AutoCompleteOptionViewModel must exist before any item is removed.
 */
using FluentAvalonia.UI.Controls;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using elvezo.Models;
using elvezo.Models.Options;
using elvezo.Model;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;

namespace elvezo.ViewModels.Options
{
    public class AutoCompleteItemViewModel : ReactiveObject
    {
        /// <summary>
        /// Shared with the options list rather than copied, so edits made here are edits to the
        /// stored entry.
        /// </summary>
        AutoCompleteItem _AutoCompleteItem;
        public bool IsDelete
        {
            get => _AutoCompleteItem.IsDelete;
            set
            {
                // The search bar refresh below runs on every set, even when the value did not
                // change.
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
            set => this.RaiseAndSetIfChanged(ref _AutoCompleteItem.Text, value);
        }

        bool _IsPointerOver;
        public bool IsPointerOver
        {
            get => _IsPointerOver;
            set => this.RaiseAndSetIfChanged(ref _IsPointerOver, value);
        }

        public AutoCompleteItemViewModel(AutoCompleteItem item)
        {
            _AutoCompleteItem = item;
            RemoveCommand = ReactiveCommand.Create(OnRemove);
        }

        private void OnRemove()
        {
            // This goes through the static Instance, so it does nothing useful until the options
            // view model has been constructed.
            AutoCompleteOptionViewModel.Instance.OnRemove(this);
        }

        public ICommand RemoveCommand { get; }
    }

    public class AutoCompleteOptionViewModel : ReactiveObject
    {
        public static AutoCompleteOptionViewModel Instance = null;
        ObservableCollection<AutoCompleteItemViewModel> _AutoCompleteList = new ObservableCollection<AutoCompleteItemViewModel>();
        public ObservableCollection<AutoCompleteItemViewModel> AutoCompleteList
        {
            get => _AutoCompleteList;
            set => this.RaiseAndSetIfChanged(ref _AutoCompleteList, value);
        }

        IList<AutoCompleteItemViewModel> _SelectedItems;
        public IList<AutoCompleteItemViewModel> SelectedItems
        {
            get => _SelectedItems;
            set => this.RaiseAndSetIfChanged(ref _SelectedItems, value);
        }

        AutoCompleteItemViewModel _SelectedItem;
        public AutoCompleteItemViewModel SelectedItem
        {
            get => _SelectedItem;
            set => this.RaiseAndSetIfChanged(ref _SelectedItem, value);
        }

        string _Filter = "";
        public string Filter
        {
            get => _Filter;
            set
            {
                this.RaiseAndSetIfChanged(ref _Filter, value);
                OnFilter(value);
            }
        }

        public ICommand RemoveCommand { get; }
        public ICommand RemoveAllCommand { get; }
        public ICommand SortCommand { get; }
        bool _isAccending = false;

        public AutoCompleteOptionViewModel()
        {
            RemoveCommand = ReactiveCommand.Create(OnRemove);
            RemoveAllCommand = ReactiveCommand.Create(OnRemoveAll);
            SortCommand = ReactiveCommand.Create(OnSort);
            // The list is filled from the options as soon as the view model is built, with an
            // empty filter.
            OnFilter();
            Instance = this;
        }

        /// <summary>
        /// The first call sorts ascending, and later calls alternate between descending and
        /// ascending. The list is cleared and refilled rather than replaced, so bindings keep the
        /// same collection instance.
        /// </summary>
        private void OnSort()
        {
            if (!_isAccending)
            {
                var tmp = AutoCompleteList.OrderBy(x => x.Text).ToList();
                _isAccending = true;
                AutoCompleteList.Clear();
                for (int i = 0; i < tmp.Count; i++)
                {
                    AutoCompleteList.Add(tmp[i]);
                }
            }
            else
            {
                var tmp = AutoCompleteList.OrderByDescending(x => x.Text).ToList();
                _isAccending = false;
                AutoCompleteList.Clear();
                for (int i = 0; i < tmp.Count; i++)
                {
                    AutoCompleteList.Add(tmp[i]);
                }
            }
        }

        private async void OnRemoveAll()
        {
            var result = await Utils.ShowQuestion("Clear all Auto-Complete Values?", $"This can't be undone", false);
            if (result != ContentDialogResult.Primary) return;
            // Unlike single removal, this empties the stored list outright instead of marking
            // entries deleted.
            elvezoOptions.Instance.AutoCompleteOption.AutoCompleteList.Clear();
            OnFilter("");
            SelectedItem = null;
        }

        /// <summary>
        /// A null or empty filter shows every entry not marked deleted. Otherwise the match is a
        /// case-insensitive substring test, so "Dog" keeps "hotdog". Every call builds new
        /// wrappers, so any wrapper held from before no longer belongs to the list.
        /// </summary>
        public void OnFilter(string filter = "")
        {
            AutoCompleteList.Clear();
            var tmp = elvezoOptions.Instance.AutoCompleteOption.AutoCompleteList.OrderBy(x => x.Text).ToList();
            foreach (var item in tmp)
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
            var tmp = GeneralDataService.GetRandomEnglishWord(10000).OrderBy(x => x).ToList();
            foreach (var item in tmp)
            {
                if (string.IsNullOrEmpty(filter))
                {
                    AutoCompleteList.Add(new AutoCompleteItemViewModel(new AutoCompleteItem() { IsDelete = false, IsDisable = false, Text = item }));
                }
                else if (item.ToLower().Contains(filter.ToLower()))
                {
                    AutoCompleteList.Add(new AutoCompleteItemViewModel(new AutoCompleteItem() { IsDelete = false, IsDisable = false, Text = item }));
                }
            }
        }
        public void OnRemove()
        {
            if (SelectedItem != null)
            {
                // Setting IsDelete on the wrapper writes the stored item and refreshes the search
                // bar. The rebuild with the current Filter then drops the item from view.
                SelectedItem.IsDelete = true;
                OnFilter(Filter);
                // Cleared because the rebuild replaced the wrapper that was selected.
                SelectedItem = null;
            }
        }

        /// <summary>
        /// Used by each item's own RemoveCommand. Unlike the parameterless overload, it leaves
        /// SelectedItem untouched.
        /// </summary>
        public void OnRemove(AutoCompleteItemViewModel vm)
        {
            if (vm != null)
            {
                vm.IsDelete = true;
                OnFilter(Filter);
            }
        }
    }
}

/*
 * Sets up the autocomplete editor a results grid shows when a cell enters edit mode. Its focus
 * events pause playback and switch text-box key gestures. When autocomplete editing is enabled,
 * the editor's suggestions come from a per-field cache on the main window view model, which is
 * filled from the database provider the first time a field is edited. The separate singleton
 * search service turns a queryable of Sound records into an observable stream of SoundViewModel
 * objects.
 */
using Avalonia.Controls;
using elvezo.Database.Domain.Entities;
using elvezo.Models;
using elvezo.Services;
using Dock.Model.Mvvm.Controls;
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace elvezo.ViewModels.Documents;
using AutoCompleteBox = elvezo.Theme.UI.Controls.AutoCompleteBox;

public partial class ResultsViewModel : Document
{
	private async void DataGrid_OnPreparingCellForEdit(object? sender, BHDataGridPreparingCellForEditEventArgs args)
	{
		var control = (Control?)args.EditingElement;
		if (control is AutoCompleteBox autoCompleteBox)
		{
			autoCompleteBox.IsAutoComplete = true;
			autoCompleteBox.IsSelectAllAfterCreated = true;
			autoCompleteBox.GotFocus += (ss, ee) =>
			{
				SoundPlayer.Instance.Pause();
				Utils.HasFocus = true;
				MainWindowViewModel.Instance.KeyBindingService.ResetGestureForTextBox();
			};
			autoCompleteBox.LostFocus += (ss, ee) =>
			{
				Utils.HasFocus = false;
				MainWindowViewModel.Instance.KeyBindingService.SetGestureForTextBox();
			};

			if (elvezoOptions.Instance.GeneralOption.IsAutoCompleteEditing)
			{
				if (args.Row.DataContext is SoundViewModel soundViewModel)
				{
					// The column header text is the field name, used both as the cache key and as
					// the query sent to the provider.
					string fieldName = args.Column.Header.ToString();
					// Only a missing key triggers a database query; a null result is not cached,
					// so the next edit of that field queries again.
					if (!MainWindowViewModel.Instance.AutoCompleteFieldValuesPair.ContainsKey(fieldName))
					{
						var dbprovider = ((App)Avalonia.Application.Current).GetDBProvider();
						if (dbprovider != null)
						{
							var result = await dbprovider.OnGetFieldValues(fieldName);
							if (result != null)
							{
								MainWindowViewModel.Instance.AutoCompleteFieldValuesPair[fieldName] = result;
							}
						}
					}
					if (MainWindowViewModel.Instance.AutoCompleteFieldValuesPair.TryGetValue(fieldName, out var fieldValues))
					{
						// ToList gives the box its own list rather than the cached collection
						// itself.
						autoCompleteBox.ItemsSource = fieldValues.ToList();
					}
				}
			}
		}
	}
}
public class SearchService
{
	private static SearchService _Inst;
	public static SearchService Instance
	{
		get
		{
			if (_Inst == null)
			{
				_Inst = new SearchService();
			}
			return _Inst;
		}
	}

	public IObservable<SoundViewModel> GetSearchRecords(IQueryable<Sound> data)
	{
		return Observable.Create<SoundViewModel>(
			(obs) =>
			{
				try
				{
					// Enumerating runs the query, and every record is pushed before Subscribe
					// returns, so nothing remains to cancel and an empty disposable is returned.
					foreach (var record in data)
					{
						obs.OnNext(new SoundViewModel(record));
					}
					obs.OnCompleted();
				}
				catch (Exception e)
				{
					obs.OnError(e);
				}
				return Disposable.Empty;
			});
	}
}

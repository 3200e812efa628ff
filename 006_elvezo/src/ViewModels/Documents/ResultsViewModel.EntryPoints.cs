using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using FluentAvalonia.UI.Controls;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Model.Enums;
using elvezo.Model.Services;
using elvezo.Helper;
using elvezo.Services;
using elvezo.Models;
using elvezo.Models.NodeTree;
using elvezo.ViewModels.Tools;

namespace elvezo.ViewModels.Documents;

public partial class ResultsViewModel
{
    /// <summary>
    /// The most recently built results view; Inst_List holds every open one.
    /// </summary>
    public static ResultsViewModel Instance;
    public static List<ResultsViewModel> Inst_List = new List<ResultsViewModel>();

    /// <summary>
    /// The group the results' group menu acts on (group) and the one it moves sounds to (group2),
    /// read by the btGroup*/btRemove handlers.
    /// </summary>
    private GroupItem group, group2;

    private long _searchIdCounter = 0;
    private bool _isFirstSearchDone = false;

    /// <summary>
    /// Runs the search of the search bar again. With autoPlay the first row found starts playing,
    /// as a click on it would; without it the rows are only listed.
    /// </summary>
    public async void DoSearch(bool autoPlay = true)
    {
        int count = await DoSearchWithExtraField(PeekItemType.Search);
        // The results list has been filled by a search: its rows can now be auditioned and pitched.
        MainWindowViewModel.Instance.bSearched = true;
        if (autoPlay && count > 0 && SelectedSound != null)
        {
            _PlayingSoundVM = SelectedSound;
            MainWindowViewModel.Instance.UpdateSelectedSoundsFromResults();
            MainWindowViewModel.Instance.dgdGlobalRowChanged(null);
        }
    }

    /// <summary>
    /// Fills the results once for a view that needs them before the user has searched. A search
    /// that is already under way counts as the first one.
    /// </summary>
    public void FirstSearch()
    {
        if (_isFirstSearchDone)
            return;
        _isFirstSearchDone = true;
        if (_currentSearchId == 0)
            DoSearch(false);
    }

    /// <summary>
    /// Gives the keyboard focus to the results grid once the pending layout has run.
    /// </summary>
    public void FocusDataGrid()
    {
        Dispatcher.UIThread.Post(() => DataGrid?.Focus());
    }

    /// <summary>
    /// A first page cancels the store request still running and starts with a new token; a next
    /// page goes on with the current one.
    /// </summary>
    private void PrepareStoreSearch(bool isNextSearch)
    {
        if (isNextSearch == false || _CancellationToken == null)
        {
            _CancellationToken?.Cancel();
            _CancellationToken = new CancellationTokenSource();
        }
    }

    /// <summary>
    /// Lists the sound-effects store's results for the search bar's word: a first page, or the
    /// next one. Rows are added to the table as they come; totalCount (the local rows already
    /// listed) is passed on by the callers. As in DoPSEChildSearch, only a fresh search (neither
    /// appended nor a next page) clears the table first; the search bar's store search appends.
    /// </summary>
    public void DoPSESearch(PSEItem sqItem, bool isNextSearch = false, Action? completedAction = null, long totalCount = 0,
        bool isAppend = false, List<KeyValuePair<string, string>>? extraValuePairs = null)
    {
        PrepareStoreSearch(isNextSearch);
        if (isNextSearch == false && isAppend == false)
            ClearForStoreSearch();
        long startTime = _sw.ElapsedMilliseconds;
        int limitRecords = elvezoOptions.Instance.GeneralOption.MaxRecordsReturned;
        Task.Run(() => PSESearchTask(sqItem, isNextSearch, limitRecords, startTime, extraValuePairs, completedAction));
    }

    /// <summary>
    /// The second store's counterpart of DoPSESearch.
    /// </summary>
    public void DoSESSearch(SESItem sqItem, bool isNextSearch = false, Action? completedAction = null, long totalCount = 0,
        bool isAppend = false, List<KeyValuePair<string, string>>? extraValuePairs = null)
    {
        PrepareStoreSearch(isNextSearch);
        if (isNextSearch == false && isAppend == false)
            ClearForStoreSearch();
        long startTime = _sw.ElapsedMilliseconds;
        int limitRecords = elvezoOptions.Instance.GeneralOption.MaxRecordsReturned;
        Task.Run(() => SESSearchTask(sqItem, isNextSearch, limitRecords, startTime, extraValuePairs, completedAction));
    }

    /// <summary>
    /// Lists one library of the store. Only a fresh search (neither appended nor a next page)
    /// clears the table first.
    /// </summary>
    public void DoPSEChildSearch(PSEChildItem sqItem, bool isAppend = false, bool isNextSearch = false, Action? completedAction = null)
    {
        PrepareStoreSearch(isNextSearch);
        if (isNextSearch == false && isAppend == false)
            ClearForStoreSearch();
        long startTime = _sw.ElapsedMilliseconds;
        Task.Run(() => PSEChildSearchTask(sqItem, isNextSearch, startTime, null, completedAction));
    }

    /// <summary>
    /// Lists one library of the second store; a page still being fetched makes it do nothing.
    /// </summary>
    public void DoSESChildSearch(SESChildItem sesItem, bool isAppend = false, Action? completedAction = null)
    {
        if (_IsNextSearching)
            return;
        PrepareStoreSearch(false);
        if (isAppend == false)
            ClearForStoreSearch();
        long startTime = _sw.ElapsedMilliseconds;
        Task.Run(() => SESChildSearchTask(sesItem, startTime, completedAction));
    }

    private void ClearForStoreSearch()
    {
        SelectedIdx = -1;
        bPreventPlay = true;
        _cloudRecords = 0;
        Utils.ClearWaveform();
        SoundTable.Clear();
        _BackSoundTable.Clear();
    }

    /// <summary>
    /// Lists the sounds under a folder of an import. On Windows the folder comes in two forms;
    /// the second is tried when the first finds nothing. Returns the number of rows listed.
    /// </summary>
    public async Task<int> DoSearchFolderEx(string folder, string otherFolder = null)
    {
        _showFolderContents = folder ?? "";
        Task<int> search = DoSearchWithExtraField(PeekItemType.Filepath);
        _showFolderContents = "";
        int count = await search;
        if (count == 0 && !string.IsNullOrEmpty(otherFolder))
        {
            _showFolderContents = otherFolder;
            search = DoSearchWithExtraField(PeekItemType.Filepath);
            _showFolderContents = "";
            count = await search;
        }
        return count;
    }

    /// <summary>
    /// Keeps, of the rows listed, those whose category is one of the UCS tree's categories, or
    /// with isNotUCS those whose category is not.
    /// </summary>
    public void DisplayUCSRecords(bool isNotUCS)
    {
        var ucs = NodeTreeViewModel.Instance?.UCS;
        var categories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (ucs?.Children != null)
        {
            foreach (var root in ucs.Children)
                categories.Add(root.Title ?? "");
        }
        var rows = SoundTable.Where(x => categories.Contains(x.category ?? "") != isNotUCS).ToList();
        SelectedIdx = -1;
        SoundTable.Clear();
        foreach (var row in rows)
            SoundTable.Add(row);
        Utils.SetWaveformLabel(rows.Count == 0 ? "No Records Found" : "Displaying " + rows.Count + " Records");
        if (rows.Count > 0)
        {
            bPreventPlay = true;
            SelectedIdx = 0;
            FocusDataGrid();
        }
    }

    /// <summary>
    /// Saves the current column layout into snapshot slot idx (1 to 4).
    /// </summary>
    public void StoreSnapshotForHeaders(int idx)
    {
        ReadColumnsIntoHeaderOptions();
        elvezoOptions.Instance.StoreHeaderSnapshot(idx.ToString());
    }

    /// <summary>
    /// Lays the columns out as saved in snapshot slot idx; an empty slot changes nothing.
    /// </summary>
    public void RestoreSnapshotForHeaders(int idx)
    {
        if (elvezoOptions.Instance.RestoreHeaderSnapshot(idx.ToString()))
        {
            BuildFieldItems();
        }
    }

    // The view has loaded: the results grid is found in it and its columns take the saved layout.
    private void OnLoaded(RoutedEventArgs e)
    {
        if (e?.Source is Avalonia.Visual visual)
        {
            DataGrid = visual as BHDataGrid ?? GetVisualDescendants(visual).OfType<BHDataGrid>().FirstOrDefault();
            // The dock builds the view again when its tab is shown again: the old grid's scroll bar is looked up anew.
            if (_resultsGrid != DataGrid)
                _dataGridHScrollViewer = null;
            _resultsGrid = DataGrid;
        }
        BuildFieldItems();
    }

    /// <summary>
    /// One FieldItems entry per column that has a saved header option; each column takes the
    /// option's width, visibility and position.
    /// </summary>
    private void BuildFieldItems()
    {
        var items = new System.Collections.ObjectModel.ObservableCollection<ResultsListHeaderOptionViewModel>();
        if (DataGrid != null)
        {
            foreach (BHDataGridColumn column in DataGrid.Columns)
            {
                HeaderOption option = elvezoOptions.Instance.ResultListHeaderOption.HeaderOptions.FirstOrDefault(x => x.Name == column.Header as string);
                if (option == null)
                    continue;
                column.IsVisible = option.IsVisible;
                if (option.Width > 0)
                    column.Width = new BHDataGridLength(option.Width);
                if (option.DisplayIndex >= 0 && option.DisplayIndex < DataGrid.Columns.Count)
                    column.DisplayIndex = option.DisplayIndex;
                items.Add(new ResultsListHeaderOptionViewModel(option) { Tag = column });
            }
        }
        FieldItems = items;
    }

    // The width and position of each column are written into its header option.
    private void ReadColumnsIntoHeaderOptions()
    {
        if (DataGrid == null)
            return;
        foreach (BHDataGridColumn column in DataGrid.Columns)
        {
            HeaderOption option = elvezoOptions.Instance.ResultListHeaderOption.HeaderOptions.FirstOrDefault(x => x.Name == column.Header as string);
            if (option == null)
                continue;
            option.DisplayIndex = column.DisplayIndex;
            option.Width = column.ActualWidth > 0 ? column.ActualWidth : option.Width;
            option.IsVisible = column.IsVisible;
        }
    }

    private void OnDataGridResult_ColumnDisplayIndexChanged(BHDataGridColumnEventArgs e)
    {
        HeaderOption option = elvezoOptions.Instance.ResultListHeaderOption.HeaderOptions.FirstOrDefault(x => x.Name == e.Column.Header as string);
        if (option != null)
        {
            option.DisplayIndex = e.Column.DisplayIndex;
        }
    }

    private void OnDataGridResult_ColumnReordered(BHDataGridColumnEventArgs e)
    {
        ReadColumnsIntoHeaderOptions();
        elvezoOptions.Instance.SaveHeaderOption();
    }

    private void OnCellPreparingCellForEdit(BHDataGridPreparingCellForEditEventArgs args)
    {
        DataGrid_OnPreparingCellForEdit(DataGrid, args);
    }

    private void OnShowAllFields()
    {
        foreach (ResultsListHeaderOptionViewModel item in FieldItems)
        {
            item.IsVisible = true;
        }
        elvezoOptions.Instance.SaveHeaderOption();
    }

    // Every column takes back its default width, visibility and position.
    private void OnResetToDefault()
    {
        foreach (HeaderOption option in elvezoOptions.Instance.ResultListHeaderOption.HeaderOptions)
        {
            HeaderOption def = GeneralDataService.HeaderOptionDefaultList.FirstOrDefault(x => x.Name == option.Name);
            if (def == null || ReferenceEquals(def, option))
                continue;
            option.Width = def.Width;
            option.IsVisible = def.IsVisible;
            option.DisplayIndex = def.DisplayIndex;
        }
        BuildFieldItems();
        elvezoOptions.Instance.SaveHeaderOption();
    }

    /// <summary>
    /// The menu of a text cell: copy its value, make a search block of it, or search for it.
    /// </summary>
    private FAMenuFlyout CreateCellContextMenu(string field, string value, SoundViewModel sound)
    {
        if (sound == null)
            return null;
        value ??= "";
        FAMenuFlyout menu = new FAMenuFlyout();
        menu.Placement = PlacementMode.Pointer;
        menu.ShowMode = FlyoutShowMode.Standard;

        List<MenuFlyoutItemBase> items = new List<MenuFlyoutItemBase>();
        var mi = new MenuFlyoutItem { Text = string.Format("Copy Value: '{0}'", Utils.TruncateMiddle(value, 50)) };
        mi.Click += (s, e) => elvezo.Services.Clipboard.Copy(value);
        items.Add(mi);
        items.Add(new MenuFlyoutSeparator());

        mi = new MenuFlyoutItem { Text = string.Format("Create Search Block for [{0}]: '{1}'", field, Utils.TruncateMiddle(value, 40)) };
        mi.Click += (s, e) => SearchBarViewModel.Instance.NewSearchBlock(field, value);
        items.Add(mi);

        mi = new MenuFlyoutItem { Text = string.Format("Search [{0}] for '{1}'", field, Utils.TruncateMiddle(value, 40)) };
        mi.Click += (s, e) =>
        {
            SearchBarViewModel.Instance.RemoveAllSearchBlock();
            SearchBarViewModel.Instance.NewSearchBlock(field, value);
            DoSearch();
        };
        items.Add(mi);

        menu.ItemsSource = items;
        return menu;
    }

    /// <summary>
    /// The menu of the groups cell: one entry per group, adding the selected sounds to it or,
    /// when they all are in it, removing them from it. Null when there are no groups.
    /// </summary>
    public FAMenuFlyout CreateGroupCellContextMenu()
    {
        var groups = NodeTreeViewModel.Instance?.Groups?.Children?.OfType<GroupItem>().ToList();
        if (groups == null || groups.Count == 0)
            return null;

        FAMenuFlyout menu = new FAMenuFlyout();
        menu.Placement = PlacementMode.Pointer;
        menu.ShowMode = FlyoutShowMode.Standard;
        List<MenuFlyoutItemBase> items = new List<MenuFlyoutItemBase>();
        foreach (GroupItem item in groups)
        {
            bool allIn = SelectedSounds.Count > 0 && SelectedSounds.All(x => x.GroupItems.Contains(item));
            var mi = new MenuFlyoutItem { Text = (allIn ? "Remove from '" : "Add to '") + item.Title + "'" };
            mi.Click += (s, e) =>
            {
                group = item;
                group2 = item;
                if (allIn)
                    btRemove_Click(s, e);
                else
                    btGroup_Click(s, e);
            };
            items.Add(mi);
        }
        menu.ItemsSource = items;
        return menu;
    }

    private bool _IsVisibleCreateButton;
    /// <summary>
    /// Whether the results tab shows the button that opens another results tab.
    /// </summary>
    public bool IsVisibleCreateButton
    {
        get => _IsVisibleCreateButton;
        set => SetProperty(ref _IsVisibleCreateButton, value);
    }

    /// <summary>
    /// The edition changed: the columns that depend on it are read again.
    /// </summary>
    public void UpdateVersion(VersionControl version)
    {
        OnPropertyChanged(nameof(IsArtworkColumnVisible));
        OnPropertyChanged(nameof(IsMiniWaveformColumnVisible));
    }

    /// <summary>
    /// Another database was opened: the search history of the old one is dropped and the
    /// search bar's search runs on the new one.
    /// </summary>
    public void DoSearchWhenOpenDB()
    {
        _isFirstSearchDone = true;
        _SearchingHistory.Clear();
        _SearchingHistoryPos = -1;
        SearchBarViewModel.Instance.IsVisibleBackButton = false;
        DoSearch(false);
    }

    /// <summary>
    /// Lists the sounds of the given imports.
    /// </summary>
    public Task<int> DoSearchFromImports(long[] importIds)
    {
        var infos = new List<string>();
        foreach (long id in importIds)
        {
            infos.Add("import");
            infos.Add(id.ToString());
        }
        return Dispatcher.UIThread.InvokeAsync(() => DoSearchWithExtraField(PeekItemType.Import, infos.ToArray()));
    }

    /// <summary>
    /// Lists the records with the given ids: viewType 1 for offline files, 2 (or isDuplicate) for
    /// duplicates, which are sorted by file name so that copies stand together; 0 for others.
    /// With autoPlay the first row starts playing.
    /// </summary>
    public async Task<int> DoSearchFromIDs(long[] ids, int viewType = 0, bool autoPlay = false, bool isDuplicate = false)
    {
        var dbProvider = ((App)Avalonia.Application.Current).GetDBProvider();
        var rows = new List<SoundViewModel>();
        if (dbProvider != null && ids != null && ids.Length > 0)
        {
            var sounds = await dbProvider.OnGetSoundFromIdsAsync(ids);
            rows = sounds.Select(x => new SoundViewModel(x)).ToList();
        }
        if (viewType == 2 || isDuplicate)
        {
            rows = rows.OrderBy(x => x.filename, StringComparer.OrdinalIgnoreCase).ToList();
        }
        string kind = viewType == 1 ? " Offline" : (viewType == 2 || isDuplicate) ? " Duplicate" : "";
        await Dispatcher.UIThread.InvokeAsync(() => ShowRows(rows, "Displaying " + rows.Count + kind + " Records"));
        if (autoPlay && rows.Count > 0 && SelectedSound != null)
        {
            _PlayingSoundVM = SelectedSound;
            MainWindowViewModel.Instance.UpdateSelectedSoundsFromResults();
            MainWindowViewModel.Instance.dgdGlobalRowChanged(null);
        }
        return rows.Count;
    }

    /// <summary>
    /// Lists rows that were built elsewhere (the records of a finished import).
    /// </summary>
    public void ShowSoundRecordsFromData(List<elvezo.Database.Domain.Entities.Sound> records)
    {
        var rows = records.Select(s => new SoundViewModel(s)).ToList();
        Dispatcher.UIThread.Post(() => ShowRows(rows, "Displaying " + rows.Count + " Imported Records"));
    }

    // The table is filled with rows and, when there are any, the first is selected without
    // playing it.
    private void ShowRows(IList<SoundViewModel> rows, string label)
    {
        SelectedIdx = -1;
        SoundTable.Clear();
        _BackSoundTable.Clear();
        foreach (var row in rows)
            SoundTable.Add(row);
        LocalRecordCount = rows.Count;
        Utils.ClearWaveform();
        Utils.SetWaveformLabel(rows.Count == 0 ? "No Records Found" : label);
        MainWindowViewModel.Instance.bSearched = true;
        if (rows.Count > 0)
        {
            bPreventPlay = true;
            _PlayingSoundVM = null;
            SelectedIdx = 0;
            FocusDataGrid();
        }
    }

    /// <summary>
    /// Steps back through the searches made (forward with isForward) and lists the rows that
    /// search found.
    /// </summary>
    public async void BackSearchHistory(bool isForward = false)
    {
        int pos = _SearchingHistoryPos + (isForward ? 1 : -1);
        if (pos < 0 || pos >= _SearchingHistory.Count)
            return;
        _SearchingHistoryPos = pos;
        SearchHistoryModel history = _SearchingHistory[pos];
        await DoSearchFromIDs(history.Ids.ToArray());
        Utils.SetWaveformLabel("Displaying " + SoundTable.Count + " Records for '" + history.SearchWord + "'");
    }

    /// <summary>
    /// Cloud packs were excluded from searches: their rows leave the results.
    /// </summary>
    public void RemoveCloudPacksFromResult()
    {
        var rows = SoundTable.Where(x => x.is_cloudpack == CloudPackType.Purchased || x.is_cloudpack == CloudPackType.Free).ToList();
        foreach (var row in rows)
            SoundTable.Remove(row);
    }

    /// <summary>
    /// The selected records are dimmed as played ones (before they are spotted).
    /// </summary>
    public void DimRecords()
    {
        foreach (SoundViewModel sound in SelectedSounds.ToList())
        {
            MainWindowViewModel.Instance.DoDimmed(sound);
        }
    }

    /// <summary>
    /// Deletes the selected files from disk, after a question unless isSilently, and takes their
    /// rows out of the results. The records stay in the database.
    /// </summary>
    public async void DeleteFile(bool isSilently = false)
    {
        if (!UserSessionManager.Instance.CanPerformOperation(OperationType.DeleteFiles))
        {
            Utils.ShowInfoMessage(LogEventType.Warning, "Permission Denied:", UserSessionManager.Instance.GetPermissionDeniedMessage(OperationType.DeleteFiles), 0, false, true);
            return;
        }
        var sounds = SelectedSounds.Where(x => x.is_cloudpack == CloudPackType.None).ToList();
        if (sounds.Count == 0)
            return;
        SoundPlayer.Instance.Stop();
        if (!isSilently)
        {
            string message = sounds.Count == 1 ? "Are you sure you want to delete this file?" : $"Are you sure you want to delete these {sounds.Count} files?";
            var answer = await Utils.ShowQuestion("Delete Files:", message + "\n\nWARNING: This operation can NOT be Undone!\n\nNOTE: This will NOT remove the records from the database, so you'll need to run (Database/'Remove Offline Media') to clean up orphaned records.", false);
            if (answer != ContentDialogResult.Primary)
                return;
        }
        var failedFiles = new List<string>();
        foreach (SoundViewModel sound in sounds)
        {
            try
            {
                string filePath = sound.GetFullPath();
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
                SoundTable.Remove(sound);
            }
            catch (Exception ex)
            {
                failedFiles.Add(sound.filename);
                Utils.LogWrite(LogEventType.Error, "Failed to delete file: " + ex.Message);
            }
        }
        if (failedFiles.Count > 0)
        {
            Utils.ShowInfoMessage(LogEventType.Warning, "Delete Files:", "These files could not be deleted: " + string.Join(", ", failedFiles), 0, false, true);
        }
    }

    /// <summary>
    /// Removes the selected records from the database, after a question, and from the results.
    /// The files stay on disk.
    /// </summary>
    public async void DeleteRecords()
    {
        if (!UserSessionManager.Instance.CanPerformOperation(OperationType.DeleteRecords))
        {
            Utils.ShowInfoMessage(LogEventType.Warning, "Permission Denied:", UserSessionManager.Instance.GetPermissionDeniedMessage(OperationType.DeleteRecords), 0, false, true);
            return;
        }
        var ids = SelectedSounds.Where(x => x.id != null && x.is_cloudpack == CloudPackType.None).Select(x => x.id.Value).ToList();
        if (ids.Count == 0)
            return;
        var answer = await Utils.ShowQuestion("Delete Records:", $"Are you sure you want to remove {ids.Count} record(s) from the database?\n\nThe files are not deleted.", false);
        if (answer != ContentDialogResult.Primary)
            return;
        var dbProvider = ((App)Avalonia.Application.Current).GetDBProvider();
        if (dbProvider == null)
            return;
        SoundPlayer.Instance.Stop();
        await dbProvider.OnRemoveSoundWithIds(ids);
        RemoveItems(new HashSet<long>(ids));
    }
}

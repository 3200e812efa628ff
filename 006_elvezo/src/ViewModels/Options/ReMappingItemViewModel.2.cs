/*
 * Backs one remapping rule row: its bindable properties read and write the fields of a wrapped
 * ReMappingItem, and unchecking the rule dims the row. Two folder pickers fill the From and To
 * paths. Apply checks the remapping permission, asks for confirmation and has the database
 * provider replace From with To, then reloads the import tree on success and re-runs the current
 * search. Remove asks first, then deletes the rule from the stored options and from the list view
 * model.
 */
namespace elvezo.ViewModels.Options;

public class ReMappingItemViewModel : ReactiveObject
{


    private string _OnContentText = "";
    /// <summary>
    /// Writes straight into the wrapped item's field; a checked rule shows at opacity 1.0 and an
    /// unchecked one at 0.5.
    /// </summary>
    public bool IsChecked
    {
        get => ReMappingItem.IsChecked;
        set
        {
            this.RaiseAndSetIfChanged(ref ReMappingItem.IsChecked, value);
           
            if (value)
            {
                Opacity = 1.0;
            }
            else
            {
                Opacity = 0.5;
            }
        }
    }


    public string OnContentText
    {
        get => _OnContentText;
        set { this.RaiseAndSetIfChanged(ref _OnContentText, value); }
    }

    public string FromText
    {
        get => ReMappingItem.FromText;
        set { this.RaiseAndSetIfChanged(ref ReMappingItem.FromText, value); }
    }

    public string ToText
    {
        get => ReMappingItem.ToText;
        set { this.RaiseAndSetIfChanged(ref ReMappingItem.ToText, value); }
    }

    private double _Opacity = 1.0;
    public double Opacity
    {
        get => _Opacity;
        set { this.RaiseAndSetIfChanged(ref _Opacity, value); }
    }

    private bool _IsEnableCommitButton = true;
    
    public bool IsEnableCommitButton
    {
        get => _IsEnableCommitButton;
        set { this.RaiseAndSetIfChanged(ref _IsEnableCommitButton, value); }
    }

    public bool IsMacOS => Helper.Utils.IsMacOS();

    /// <summary>
    /// The option model this row edits. FromText, ToText and IsChecked go through its fields, so
    /// edits reach the stored rule directly.
    /// </summary>
    public ReMappingItem ReMappingItem;

    public ReMappingItemViewModel(ReMappingItem item)
    {
        ReMappingItem = item;
        RemoveCommand = ReactiveCommand.Create<ReMappingItemViewModel>(OnRemove);
        ApplyCommand = ReactiveCommand.Create<ReMappingItemViewModel>(OnApply);
        OpenFromFolderCommand = ReactiveCommand.Create(OnOpenFromFolder);
        OpenToFolderCommand = ReactiveCommand.Create(OnOpenToFolder);
    }

    public ICommand RemoveCommand { get; }
    public ICommand ApplyCommand { get; }
    public ICommand OpenFromFolderCommand { get; }
    public ICommand OpenToFolderCommand { get; }

    private async void OnOpenToFolder()
    {
        FolderPickerOpenOptions options = new()
        {
            AllowMultiple = false
        };

        // The picker opens at the current folder only when the text names an existing directory;
        // cancelling or an empty result leaves ToText as it was.
        if (ToText.Length > 0 && Directory.Exists(ToText))
            options.SuggestedStartLocation =
                await MainWindow.Instance.StorageProvider.TryGetFolderFromPathAsync(ToText);

        IReadOnlyList<IStorageFolder> result =
            await MainWindow.Instance.StorageProvider.OpenFolderPickerAsync(options);

        if (result == null || result.Count == 0) return;

        // The URI path is unescaped first. When the URI carries a host name, as a network share
        // does, LocalPath replaces it so the host stays in the path.
        ToText = Helper.Utils.UnescapeDataString(result[0].Path.AbsolutePath);

        if (result[0].Path.HostNameType != UriHostNameType.Basic)
            ToText = result[0].Path.LocalPath;
    }

    /// <summary>
    /// Same flow as OnOpenToFolder, filling FromText instead.
    /// </summary>
    private async void OnOpenFromFolder()
    {
        FolderPickerOpenOptions options = new()
        {
            AllowMultiple = false
        };

        if (FromText.Length > 0 && Directory.Exists(FromText))
            options.SuggestedStartLocation =
                await MainWindow.Instance.StorageProvider.TryGetFolderFromPathAsync(FromText);

        IReadOnlyList<IStorageFolder> result =
            await MainWindow.Instance.StorageProvider.OpenFolderPickerAsync(options);

        if (result == null || result.Count == 0) return;

        FromText = Helper.Utils.UnescapeDataString(result[0].Path.AbsolutePath);

        if (result[0].Path.HostNameType != UriHostNameType.Basic)
            FromText = result[0].Path.LocalPath;
    }

    private async void OnApply(ReMappingItemViewModel item)
    {
        // CHECK PERMISSIONS
        if (!UserSessionManager.Instance.CanPerformOperation(OperationType.ReMapping))
        {
            string message = UserSessionManager.Instance.GetPermissionDeniedMessage(OperationType.ReMapping);
            Utils.ShowInfoMessage(LogEventType.Warning, "Permission Denied", message);
            return;
        }

        if (await Utils.ShowQuestion("Commit Remapping changes to the Database?",
                "Pressing 'YES' will physically Find and Replace the [folder]/[path] fields in the current selected Database with these values.  \r\n" +
                "\r\nNOTE: This can NOT be undone unless you reverse the values and press 'Commit' again.\n\rAlso, this will replace the Import Root [folder]/[path] that matched.") !=
            ContentDialogResult.Primary) return;

        IDBProvider? provider = (Application.Current as App)?.GetDBProvider();
        // Without an App or a database provider the commit ends with no message.
        if (provider == null) return;

        bool res = await provider.OnRemapping(FromText, ToText);
        // Only a true result reloads the import tree; unchecking the row, the success message and
        // the new search follow either way.
        if (res)
        {
            Tools.NodeTreeViewModel.Instance.ReadImports();
        }
 
        IsChecked = false;
        Utils.ShowInfoMessage(LogEventType.Success, "Remapping Changes Committed:","The database was just modified with the updated values");


        ViewModels.Documents.ResultsViewModel.Instance.DoSearch(false);
    }

    private async void OnRemove(ReMappingItemViewModel item)
    {
        if (await Utils.ShowQuestion("Remove ReMapping Rule?",
                "Are you sure your want to remove this remapping rule?") != ContentDialogResult.Primary) return;

        // The rule is taken out of both the stored options and the list view model before that
        // list is refreshed.
        elvezoOptions.Instance.ReMappingOption.ReMappingItems.Remove(item.ReMappingItem);
        ReMappingOptionViewModel.Instance.ReMappingItems.Remove(item);
        
        ReMappingOptionViewModel.Instance.RefreshReMappingItem();
    }
}

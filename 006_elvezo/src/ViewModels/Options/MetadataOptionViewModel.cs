/*
 * Exposes the metadata settings page as bindable properties that mostly read and write fields of
 * elvezoOptions.Instance.MetadataUCSOption by ref, saving the whole option set after each
 * assignment. The class is reached through a lazily created singleton, so every binding shares one
 * state. Picking a language stores it and relabels each UCS tree root. The three UCS filename and
 * search flags are forwarded to UCSTreeViewModel, with _isNotChanging stopping that forwarding
 * while UpdateUCSOptions rewrites them. IsEditDatabaseOnly changes go out on the ReactiveUI
 * message bus, which this class also listens to.
 */
namespace elvezo.ViewModels.Options;

using elvezo.Models;
using elvezo.Models.Options;
using elvezo.Services;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Models.NodeTree;
using elvezo.ViewModels.NodeTree;
using DynamicData;
using ReactiveUI;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;


/// <summary>
/// View model for the metadata settings page. Nearly all state lives in
/// elvezoOptions.Instance.MetadataUCSOption; this class adds only the level labels, the language
/// list and the current language choice.
/// </summary>
public class MetadataOptionViewModel : ReactiveObject
{
    /// <summary>
    /// Backing field for the singleton; stays null until Instance is first read.
    /// </summary>
    private static MetadataOptionViewModel? _Instance;
    public static MetadataOptionViewModel Instance
    {
        get
        {
            // Built on the first read; every later read returns the same object, so all pages
            // bound to Instance see one shared set of labels, languages and selection.
            _Instance ??= new();
            return _Instance;
        }
    }

    /// <summary>
    /// Read from MainWindowViewModel.Instance when this object is constructed; later values arrive
    /// only through UpdateVersion or this property's setter.
    /// </summary>
    private VersionControl _Version = MainWindowViewModel.Instance.Version;
    public VersionControl Version
    {
        get => _Version;
        set => this.RaiseAndSetIfChanged(ref _Version, value);
    }

    /// <summary>
    /// Filled once in the constructor from the first UCS tree root; it stays empty if the tree has
    /// no items at that moment, and nothing here refills it later.
    /// </summary>
    private ObservableCollection<UCSLanguageItem> _UCSLangItems = new();
    public ObservableCollection<UCSLanguageItem> UCSLangItems
    {
        get => _UCSLangItems;
        set => this.RaiseAndSetIfChanged(ref _UCSLangItems, value);
    }

    private UCSLanguageItem? _SelectedLang;
    public UCSLanguageItem? SelectedLang
    {
        get => _SelectedLang;
        set
        {
            // Everything after the notification runs on every non-null assignment, even when the
            // same item is chosen again, so the option is stored, the tree relabelled and the file
            // saved each time. Assigning null only clears the selection and leaves the stored
            // language as it was.
            this.RaiseAndSetIfChanged(ref _SelectedLang, value);

            if (value is not null)
            {
                elvezoOptions.Instance
                    .MetadataUCSOption.UCSLang = value.StoredValue;

                // Switch the UCS tree category names and descriptions to the chosen language
                if (GeneralDataService.LangDics.ContainsKey(value.StoredValue))
                {
                    // StoredValue is the key into LangDics, and the entry found there is what each
                    // root's ChangeLang receives. If the key is missing, the language is still
                    // stored and saved but the tree keeps its current names.
                    var lang = GeneralDataService.LangDics[value.StoredValue];
                    // Every item in UCSTreeViewModel.Instance.Items must be a UCSRoot, or the cast
                    // below throws.
                    foreach (var root in UCSTreeViewModel.Instance.Items)
                    {
                        ((UCSRoot)root).ChangeLang(lang);
                    }
                }

                // Saved last, once per non-null assignment, whether or not the tree was
                // relabelled.
                elvezoOptions.Instance.SaveMetadataUCSOption();
            }
        }
    }

    // Reset all the metadata import and transfer options to their default values
    public IReactiveCommand ResetAllMetaChunksCommand { get; }

    /// <summary>
    /// Runs in this order: command, level labels, language list, initial selection, then the
    /// message bus subscription.
    /// </summary>
    public MetadataOptionViewModel()
    {
        // Wire up the Reset All Metadata Chunks command
        ResetAllMetaChunksCommand = ReactiveCommand.Create(OnResetAllMetaChunks);

        // The labels are set here from the stored flag because their field defaults always show
        // low; after construction only the IsUCSHigh setter changes them.
        if (elvezoOptions.Instance.MetadataUCSOption.IsUCSHigh)
        {
            UCSLabel = "UCS (high)";
            UCSLabel2 = "High";
        }
        else
        {
            UCSLabel = "UCS (low)";
            UCSLabel2 = "Low";
        }

        // Initialise the UCS language dropdown
        if (UCSLangItems.Count == 0 && UCSTreeViewModel.Instance.Items.Count > 0)
        {
            // Languages are taken only from the Tag of the first root, which must be a non-null
            // UCSDataModel for these casts to succeed.
            foreach (var row in ((UCSDataModel)((UCSRoot)UCSTreeViewModel.Instance.Items[0]).Tag!).LangData)
            {
                // A code found in LangDics is shown under its native name from LangNativeNames,
                // falling back to the mapped name; a code not found there is added with the raw
                // row value for both arguments.
                if (GeneralDataService.LangDics.ContainsKey(row.Lang))
                {
                    var lang = GeneralDataService.LangDics[row.Lang];
                    var nativeName = GeneralDataService.LangNativeNames.ContainsKey(lang)
                        ? GeneralDataService.LangNativeNames[lang]
                        : lang;
                    UCSLangItems.Add(new elvezo.Model.UCSLanguageItem(lang, nativeName));
                }
                else
                {
                    UCSLangItems.Add(new elvezo.Model.UCSLanguageItem(row.Lang, row.Lang));
                }
            }
        }
        // An empty or null saved language counts as "English". Example: saved "X" with no matching
        // item falls to the "English" item; with no English item, the first item is used; with an
        // empty list, the selection is null.
        var savedLang = elvezoOptions.Instance.MetadataUCSOption.UCSLang;
        if (string.IsNullOrEmpty(savedLang)) savedLang = "English";
        // Set the backing field directly so the language switch in the property setter is not run here
        this._SelectedLang = UCSLangItems.FirstOrDefault(x => x.StoredValue == savedLang)
                             ?? UCSLangItems.FirstOrDefault(x => x.StoredValue == "English")
                             ?? UCSLangItems.FirstOrDefault();

        // This message is used to let other classes know when one of the properties on this class
        // has been changed. It is done via the messae bus because the property is normally accessed
        // via the singleton instance, so a simple INotifyPropertyChanged wouldn't work.
        MessageBus.Current.Listen<MetadataOptionChangedMessage>()
            .Subscribe(async _ =>
            {
                // Any MetadataOptionChangedMessage, including the one this instance's own
                // IsEditDatabaseOnly setter sends, re-raises the change so bindings re-read the
                // value from the shared options.
                this.RaisePropertyChanged(nameof(IsEditDatabaseOnly));
            });
    }

    /// <summary>
    /// Goes through the Version setter, so bindings are notified only when the new value differs.
    /// </summary>
    public void UpdateVersion(VersionControl version)
    {
        Version = version;
    }

    public bool IsiXMLImport
    {
        get => elvezoOptions.Instance.MetadataUCSOption.IsiXMLImport;
        set
        {
            // RaiseAndSetIfChanged writes straight into the options field through ref and notifies
            // only on a real change, but the save below runs on every assignment. All the chunk
            // flags that follow use this same pattern.
            this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.MetadataUCSOption.IsiXMLImport, value);
            elvezoOptions.Instance.SaveMetadataUCSOption();
        }
    }

    public bool IsiXMLEdit
    {
        get => elvezoOptions.Instance.MetadataUCSOption.IsiXMLEdit;
        set
        {
            this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.MetadataUCSOption.IsiXMLEdit, value);
            elvezoOptions.Instance.SaveMetadataUCSOption();
        }
    }

    public bool IsiXMLTransfer
    {
        get => elvezoOptions.Instance.MetadataUCSOption.IsiXMLTransfer;
        set
        {
            this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.MetadataUCSOption.IsiXMLTransfer, value);
            elvezoOptions.Instance.SaveMetadataUCSOption();
        }
    }

    /// <summary>
    /// Shows low until the constructor or the IsUCSHigh setter replaces it; UCSLabel2 below is kept
    /// in step with it.
    /// </summary>
    private string _UCSLabel = "UCS (low)";
    public string UCSLabel
    {
        get => _UCSLabel;
        set => this.RaiseAndSetIfChanged(ref _UCSLabel, value);
    }

    private string _UCSLabel2 = "Low";
    public string UCSLabel2
    {
        get => _UCSLabel2;
        set => this.RaiseAndSetIfChanged(ref _UCSLabel2, value);
    }

    public bool IsUCSHigh
    {
        get => elvezoOptions.Instance.MetadataUCSOption.IsUCSHigh;
        set
        {
            // The labels follow the new value: true gives "UCS (high)" and "High", false gives
            // "UCS (low)" and "Low". They are updated and the options saved even when the flag
            // itself did not change.
            this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.MetadataUCSOption.IsUCSHigh, value);

            if (value)
            {
                UCSLabel = "UCS (high)";
                UCSLabel2 = "High";
            }
            else
            {
                UCSLabel = "UCS (low)";
                UCSLabel2 = "Low";
            }
            elvezoOptions.Instance.SaveMetadataUCSOption();
        }
    }

    public bool IsBextImport
    {
        get => elvezoOptions.Instance.MetadataUCSOption.IsBextImport;
        set
        {
            this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.MetadataUCSOption.IsBextImport, value);
            elvezoOptions.Instance.SaveMetadataUCSOption();
        }
    }

    public bool IsBextEdit
    {
        get => elvezoOptions.Instance.MetadataUCSOption.IsBextEdit;
        set
        {
            this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.MetadataUCSOption.IsBextEdit, value);
            elvezoOptions.Instance.SaveMetadataUCSOption();
        }
    }

    public bool IsBextTransfer
    {
        get => elvezoOptions.Instance.MetadataUCSOption.IsBextTransfer;
        set
        {
            this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.MetadataUCSOption.IsBextTransfer, value);
            elvezoOptions.Instance.SaveMetadataUCSOption();
        }
    }

    public bool IsSNDMImport
    {
        get => elvezoOptions.Instance.MetadataUCSOption.IsSNDMImport;
        set
        {
            this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.MetadataUCSOption.IsSNDMImport, value);
            elvezoOptions.Instance.SaveMetadataUCSOption();
        }
    }

    public bool IsNMIXImport
    {
        get => elvezoOptions.Instance.MetadataUCSOption.IsNMIXImport;
        set
        {
            this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.MetadataUCSOption.IsNMIXImport, value);
            elvezoOptions.Instance.SaveMetadataUCSOption();
        }
    }

    public bool IsID3Import
    {
        get => elvezoOptions.Instance.MetadataUCSOption.IsID3Import;
        set
        {
            this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.MetadataUCSOption.IsID3Import, value);
            elvezoOptions.Instance.SaveMetadataUCSOption();
        }
    }

    public bool IsID3Edit
    {
        get => elvezoOptions.Instance.MetadataUCSOption.IsID3Edit;
        set
        {
            this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.MetadataUCSOption.IsID3Edit, value);
            elvezoOptions.Instance.SaveMetadataUCSOption();
        }
    }

    public bool IsID3Transfer
    {
        get => elvezoOptions.Instance.MetadataUCSOption.IsID3Transfer;
        set
        {
            this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.MetadataUCSOption.IsID3Transfer, value);
            elvezoOptions.Instance.SaveMetadataUCSOption();
        }
    }

    public bool IsLISTImport
    {
        get => elvezoOptions.Instance.MetadataUCSOption.IsLISTImport;
        set
        {
            this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.MetadataUCSOption.IsLISTImport, value);
            elvezoOptions.Instance.SaveMetadataUCSOption();
        }
    }

    public bool IsLISTEdit
    {
        get => elvezoOptions.Instance.MetadataUCSOption.IsLISTEdit;
        set
        {
            this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.MetadataUCSOption.IsLISTEdit, value);
            elvezoOptions.Instance.SaveMetadataUCSOption();
        }
    }

    public bool IsLISTTransfer
    {
        get => elvezoOptions.Instance.MetadataUCSOption.IsLISTTransfer;
        set
        {
            this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.MetadataUCSOption.IsLISTTransfer, value);
            elvezoOptions.Instance.SaveMetadataUCSOption();
        }
    }

    public bool IsCUETransfer
    {
        get => elvezoOptions.Instance.MetadataUCSOption.IsCUETransfer;
        set
        {
            this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.MetadataUCSOption.IsCUETransfer, value);
            elvezoOptions.Instance.SaveMetadataUCSOption();
        }
    }

    public bool IsFMTTransfer
    {
        get => elvezoOptions.Instance.MetadataUCSOption.IsFMTTransfer;
        set
        {
            this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.MetadataUCSOption.IsFMTTransfer, value);
            elvezoOptions.Instance.SaveMetadataUCSOption();
        }
    }

    public bool IsOtherTransfer
    {
        get => elvezoOptions.Instance.MetadataUCSOption.IsOtherTransfer;
        set
        {
            this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.MetadataUCSOption.IsOtherTransfer, value);
            elvezoOptions.Instance.SaveMetadataUCSOption();
        }
    }

    public bool IsNMIXTransfer
    {
        get => elvezoOptions.Instance.MetadataUCSOption.IsNMIXTransfer;
        set
        {
            this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.MetadataUCSOption.IsNMIXTransfer, value);
            elvezoOptions.Instance.SaveMetadataUCSOption();
        }
    }

    public bool IsSNDMTransfer
    {
        get => elvezoOptions.Instance.MetadataUCSOption.IsSNDMTransfer;
        set
        {
            this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.MetadataUCSOption.IsSNDMTransfer, value);
            elvezoOptions.Instance.SaveMetadataUCSOption();
        }
    }

    public bool IsEditDatabaseOnly
    {
        get => elvezoOptions.Instance.MetadataUCSOption.IsEditDatabaseOnly;
        set
        {
            this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.MetadataUCSOption.IsEditDatabaseOnly, value);
            elvezoOptions.Instance.SaveMetadataUCSOption();
            // Sent after the save on every assignment, changed or not, carrying the new value so
            // listeners need not read the options themselves.
            MessageBus.Current.SendMessage(
                new MetadataOptionChangedMessage { IsEditDatabaseOnly = value }
            );
        }
    }

    public bool IsAddCatIDToFilename
    {
        get => elvezoOptions.Instance.MetadataUCSOption.IsAddCatIDToFilename;
        set
        {
            this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.MetadataUCSOption.IsAddCatIDToFilename, value);
            // _isNotChanging guard: UpdateUCSOptions sets this property to trigger RaisePropertyChanged
            // for UI binding, but should not call UpdateUCSOptions again (would cause infinite loop)
            if (!_isNotChanging)
            {
                // Passes all three flags with the new value in place, so the tree always gets a
                // complete set. Nothing is forwarded while UpdateUCSOptions is running, or if the
                // tree instance is null.
                UCSTreeViewModel.Instance?.UpdateUCSOptions(
                    value,
                    this.IsBurnIntoMetadataAlso,
                    this.IsStrictUCSSearch);
            }
            elvezoOptions.Instance.SaveMetadataUCSOption();
        }
    }

    public bool IsBurnIntoMetadataAlso
    {
        get => elvezoOptions.Instance.MetadataUCSOption.IsBurnIntoMetadataAlso;
        set
        {
            this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.MetadataUCSOption.IsBurnIntoMetadataAlso, value);
            // _isNotChanging guard: UpdateUCSOptions sets this property to trigger RaisePropertyChanged
            // for UI binding, but should not call UpdateUCSOptions again (would cause infinite loop)
            if (!_isNotChanging)
            {
                // Same forwarding as IsAddCatIDToFilename, with the burn flag taking the new
                // value.
                UCSTreeViewModel.Instance?.UpdateUCSOptions(
                    this.IsAddCatIDToFilename,
                    value,
                    this.IsStrictUCSSearch);
            }
            elvezoOptions.Instance.SaveMetadataUCSOption();
        }
    }

    public bool IsStrictUCSSearch
    {
        get => elvezoOptions.Instance.MetadataUCSOption.IsStrictUCSSearch;
        set
        {
            this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.MetadataUCSOption.IsStrictUCSSearch, value);
            // _isNotChanging guard: UpdateUCSOptions sets this property to trigger RaisePropertyChanged
            // for UI binding, but should not call UpdateUCSOptions again (would cause infinite loop)
            if (!_isNotChanging)
            {
                // Same forwarding again, with the strict search flag taking the new value.
                UCSTreeViewModel.Instance?.UpdateUCSOptions(
                    this.IsAddCatIDToFilename,
                    this.IsBurnIntoMetadataAlso,
                    value);
            }
            elvezoOptions.Instance.SaveMetadataUCSOption();
        }
    }

    // The _isNotChanging guard is required because UpdateUCSOptions toggles the underlying properties
    // (false then true) to force UI binding updates. Without the guard, each toggled setter would
    // re-enter UpdateUCSOptions, causing infinite recursion.

    private bool _isNotChanging = false;

    /// <summary>
    /// Each flag is set to its opposite and then back, so RaiseAndSetIfChanged sees a real change
    /// twice and bindings refresh even when the value is already current. Example: isAdd is true
    /// and the stored value is true; the first assignment stores false and notifies, the second
    /// stores true and notifies. Altogether this makes six saves, and the final stored values equal
    /// the arguments.
    /// </summary>
    public void UpdateUCSOptions(bool isAdd, bool isBurn, bool isStrict)
    {
        // The values are toggled to refresh the UI, while the guard keeps the setters from calling back.
        _isNotChanging = true;

        // First turn the event off...
        IsAddCatIDToFilename = !isAdd;

        // And then back on
        IsAddCatIDToFilename = isAdd;

        IsBurnIntoMetadataAlso = !isBurn;
        IsBurnIntoMetadataAlso = isBurn;

        IsStrictUCSSearch = !isStrict;
        IsStrictUCSSearch = isStrict;

        // Cleared only after all six assignments, so none of the setters above forwarded to
        // UCSTreeViewModel.
        _isNotChanging = false;
    }

    // Reset all the metadata import and transfer options to their default values
    public void OnResetAllMetaChunks()
    {
        // Each assignment goes through its setter, so every line saves the options on its own and
        // notifies only when its value actually changes.
        this.IsiXMLImport = true;
        this.IsiXMLEdit = true;
        this.IsiXMLTransfer = true;

        this.IsBextImport = true;
        this.IsBextEdit = true;
        // The chained assignment sets IsID3Transfer to false first and then IsID3Edit to false,
        // each through its own setter.
        this.IsID3Edit = this.IsID3Transfer = false;
        this.IsBextTransfer = true;

        this.IsSNDMImport = true;

        this.IsNMIXImport = true;

        this.IsID3Import = true;

        this.IsLISTImport = true;
        this.IsLISTEdit = true;
        this.IsLISTTransfer = true;

        this.IsCUETransfer = true;

        this.IsFMTTransfer = true;

        // Setting IsUCSHigh through its setter also switches both labels to the high text.
        this.IsUCSHigh = true;

        // These transfers default to off. The UCS filename and search flags, IsEditDatabaseOnly
        // and the selected language are not touched by the reset.
        this.IsOtherTransfer = false;

        this.IsSNDMTransfer = false;
        this.IsNMIXTransfer = false;
    }
}

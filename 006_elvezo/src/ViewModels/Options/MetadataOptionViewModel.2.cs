/*
 * Exposes the metadata and UCS options for binding. Almost every property reads and writes a field
 * of elvezoOptions.Instance.MetadataUCSOption directly instead of keeping its own copy. A typical
 * setter stores the value through RaiseAndSetIfChanged, which raises PropertyChanged for that
 * property only when the value differs, and then saves every option through SaveMetadataUCSOption.
 * Some setters also push changes outward: the language goes to the roots of UCSTreeViewModel, the
 * edit-database flag goes over MessageBus, and the three UCS search options go to
 * UCSTreeViewModel.UpdateUCSOptions. The language list is filled only in the constructor, so it
 * stays empty unless the tree already holds roots when the instance is built.
 */
using System;
using elvezo.Model;
using elvezo.Models;
using elvezo.Models.NodeTree;
using elvezo.Models.Options;
using elvezo.Models.Services;
using elvezo.Services;
using elvezo.ViewModels.NodeTree;
using MonoMac.Foundation;
using System.Collections.ObjectModel;
using elvezo.Model.Enum;
using ReactiveUI;
using static System.Net.Mime.MediaTypeNames;

namespace elvezo.ViewModels.Options;

public class MetadataOptionViewModel : ReactiveObject
{
    /// <summary>
    /// Backing field for Instance; it is filled on the first read of Instance and reused after
    /// that.
    /// </summary>
    private static MetadataOptionViewModel? _Instance;
    public static MetadataOptionViewModel Instance
    {
        get
        {
            if (_Instance == null)
            {
                _Instance = new MetadataOptionViewModel();
            }
            return _Instance;
        }
    }

    /// <summary>
    /// Copies the main window's Version once, when this object is built; later values arrive only
    /// through UpdateVersion or the Version setter.
    /// </summary>
    private VersionControl _Version = MainWindowViewModel.Instance.Version;

    public VersionControl Version
    {
        get => _Version;
        set => this.RaiseAndSetIfChanged(ref _Version, value);
    }

    /// <summary>
    /// The setter runs its lookup and save on every assignment, even when RaiseAndSetIfChanged
    /// finds the value unchanged and raises nothing.
    /// </summary>
    public string? SelectedLang
    {
        get => elvezoOptions.Instance.MetadataUCSOption.UCSLang;
        set
        {
            this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.MetadataUCSOption.UCSLang, value);
            // Dictionary.ContainsKey throws ArgumentNullException on a null key, so a null value
            // skips the lookup and is still saved.
            if(value != null && GeneralDataService.LangDics.ContainsKey(value))
            {
                // v is the LangDics value for the key, and each root receives v, not the key
                // itself.
                var v = GeneralDataService.LangDics[value];

                // The foreach casts each item to UCSRoot, so an item of any other type throws
                // InvalidCastException here.
                foreach(UCSRoot uCSRoot in UCSTreeViewModel.Instance.Items)
                {
                    uCSRoot.ChangeLang(v);
                }
            }
            elvezoOptions.Instance.SaveMetadataUCSOption();
        }
    }

    /// <summary>
    /// Filled once in the constructor; assigning a new collection raises PropertyChanged so bound
    /// lists switch to it.
    /// </summary>
    private ObservableCollection<string> _UCSLangItems = new();
    public ObservableCollection<string> UCSLangItems
    {
        get => _UCSLangItems;
        set => this.RaiseAndSetIfChanged(ref _UCSLangItems, value);
    }

    /// <summary>
    /// Unlike the other option setters, this one does not call SaveMetadataUCSOption; it sends a
    /// MetadataOptionChangedMessage instead.
    /// </summary>
    public bool IsEditDatabaseOnly
    {
        get => elvezoOptions.Instance.MetadataUCSOption.IsEditDatabaseOnly;
        set
        {
            this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.MetadataUCSOption.IsEditDatabaseOnly, value);
            // This instance also listens for this message in its constructor, so it receives its
            // own broadcast and raises PropertyChanged for IsEditDatabaseOnly a second time.
            MessageBus.Current.SendMessage(new MetadataOptionChangedMessage() { IsEditDatabaseOnly = value });
        }
    }

    public IReactiveCommand ResetAllMetaChunksCommand { get; }

    /// <summary>
    /// Steps run in this order: the command is created, the labels are set from the saved
    /// IsUCSHigh, the language list is built, the default language is applied, and then the message
    /// subscription starts.
    /// </summary>
    public MetadataOptionViewModel()
    {
        ResetAllMetaChunksCommand = ReactiveCommand.Create(OnResetAllMetaChunks);

        // The field initializers always start at the low labels, so the saved flag is applied here
        // with the same mapping the IsUCSHigh setter uses.
        if(elvezoOptions.Instance.MetadataUCSOption.IsUCSHigh)
        {
            UCSLabel = "UCS (high)";
            UCSLabel2 = "High";
        }
        else
        {
            UCSLabel = "UCS (low)";
            UCSLabel2 = "Low";
        }
        // The list is built only when it is empty and the tree has at least one root; its
        // languages come from the first root alone, read from that root's Tag cast to
        // UCSDataModel.
        if (UCSLangItems.Count == 0 && UCSTreeViewModel.Instance.Items.Count > 0)
        {
            foreach (var item in ((UCSDataModel)((UCSRoot)UCSTreeViewModel.Instance.Items[0]).Tag).LangData)
            {
                // A language code that LangDics contains is listed by its mapped value; any other
                // code is listed as it is.
                if (GeneralDataService.LangDics.ContainsKey(item.Lang))
                {
                    var lang = GeneralDataService.LangDics[item.Lang];
                    UCSLangItems.Add(lang);
                }
                else
                {
                    UCSLangItems.Add(item.Lang);
                }
            }
        }
        // An empty saved language becomes "English" through the setter, so it also updates the
        // roots and saves; a null language does not equal "" and stays null.
        if(SelectedLang == "")
        {
            SelectedLang = "English";
        }
        // Any MetadataOptionChangedMessage, from this instance or another sender, only makes
        // bindings re-read IsEditDatabaseOnly from the shared options; the value carried in the
        // message is not used.
        MessageBus.Current.Listen<MetadataOptionChangedMessage>().Subscribe(async _ =>
        {
            this.RaisePropertyChanged(nameof(IsEditDatabaseOnly));
        });
    }

    /// <summary>
    /// Assigns through the property so bindings on Version are notified when the value changes.
    /// </summary>
    public void UpdateVersion(VersionControl version)
    {
        Version = version;
    }

    /// <summary>
    /// This flag and the import, edit and transfer flags that follow share one pattern: write the
    /// shared field, raise PropertyChanged if the value changed, then save every option.
    /// </summary>
    public bool IsiXMLImport
    {
        get => elvezoOptions.Instance.MetadataUCSOption.IsiXMLImport;
        set
        {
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
            this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.MetadataUCSOption.IsUCSHigh, value);
            // Keeps both labels in step with the flag, using the same mapping the constructor
            // applies at start.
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

    /// <summary>
    /// While this is true, the three UCS search setters below store and save their values without
    /// calling UCSTreeViewModel; only UpdateUCSOptions sets it.
    /// </summary>
    private bool _isNotChanging = false;

    public bool IsAddCatIDToFilename
    {
        get => elvezoOptions.Instance.MetadataUCSOption.IsAddCatIDToFilename;
        set
        {
            this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.MetadataUCSOption.IsAddCatIDToFilename, value);
            // Each of the three setters passes its own new value together with the current values
            // of the other two, read back from the shared options.
            if(!_isNotChanging)
                UCSTreeViewModel.Instance?.UpdateUCSOptions(value, IsBurnIntoMetadataAlso, IsStrictUCSSearch);
            elvezoOptions.Instance.SaveMetadataUCSOption();
        }
    }

    public bool IsBurnIntoMetadataAlso
    {
        get => elvezoOptions.Instance.MetadataUCSOption.IsBurnIntoMetadataAlso;
        set
        {
            this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.MetadataUCSOption.IsBurnIntoMetadataAlso, value);
            if(!_isNotChanging)
                UCSTreeViewModel.Instance?.UpdateUCSOptions(IsAddCatIDToFilename, value, IsStrictUCSSearch);
            elvezoOptions.Instance.SaveMetadataUCSOption();
        }
    }

    public bool IsStrictUCSSearch
    {
        get => elvezoOptions.Instance.MetadataUCSOption.IsStrictUCSSearch;
        set
        {
            this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.MetadataUCSOption.IsStrictUCSSearch, value);
            if(!_isNotChanging)
                UCSTreeViewModel.Instance?.UpdateUCSOptions(IsAddCatIDToFilename, IsBurnIntoMetadataAlso, value);
            elvezoOptions.Instance.SaveMetadataUCSOption();
        }
    }
    /// <summary>
    /// Sets each property to the opposite value and then to the requested one, so
    /// RaiseAndSetIfChanged sees a change twice and PropertyChanged fires even when the stored
    /// value already matched. Example: with isAdd true and the stored flag true, the flag goes to
    /// false and back to true, which raises two notifications and saves twice.
    /// </summary>
    public void UpdateUCSOptions(bool isAdd, bool isBurn, bool isStrict)
    {
        // Set before the six assignments so that none of them calls
        // UCSTreeViewModel.UpdateUCSOptions, and cleared after the last one.
        _isNotChanging = true;

        IsAddCatIDToFilename = !isAdd;
        IsAddCatIDToFilename = isAdd;

        IsBurnIntoMetadataAlso = !isBurn;
        IsBurnIntoMetadataAlso = isBurn;

        IsStrictUCSSearch = !isStrict;
        IsStrictUCSSearch = isStrict;

        _isNotChanging = false;
    }

    /// <summary>
    /// Restores the default chunk flags through the property setters, so each assignment raises its
    /// notification and saves all options. The language, IsEditDatabaseOnly and the three UCS
    /// search options are left as they are.
    /// </summary>
    public void OnResetAllMetaChunks()
    {
        IsiXMLImport = true;
        IsiXMLEdit = true;
        IsiXMLTransfer = true;

        IsBextImport = true;
        IsBextEdit = true;
        // The chained assignment sets IsID3Transfer to false first and then IsID3Edit, while
        // IsID3Import below stays true.
        IsID3Edit = IsID3Transfer = false;
        IsBextTransfer = true;

        IsSNDMImport = true;

        IsNMIXImport = true;

        IsID3Import = true;

        IsLISTImport = true;
        IsLISTEdit = true;
        IsLISTTransfer = true;

        IsCUETransfer = true;

        IsFMTTransfer = true;

        // Going through the setter also switches both labels to the high text.
        IsUCSHigh = true;

        // These three transfer flags, together with ID3 edit and transfer, are the only flags the
        // reset turns off.
        IsOtherTransfer = false;

        IsSNDMTransfer = false;

        IsNMIXTransfer = false;

    }
}

/*
 * Backs the search bar tool. It holds the main search text, an ordered collection of pill blocks
 * (field search blocks, result-list blocks, import, group and cloud-pack items, thesaurus terms
 * and one main-text block) and the single block being edited. Many properties read and write
 * straight into the shared elvezoOptions.Instance option objects, so changing them also changes
 * stored settings, and committed search blocks are mirrored into SearchPanelOption.SearchBlocks.
 * The version tier gates features and drives reloading of fields, blocks and thesauri. Searching
 * and history go to ResultsViewModel.Instance, and focus changes go through the public Action
 * callbacks, which must be assigned before members that invoke them run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using elvezo.Models;
using elvezo.Models.Options;
using elvezo.Services;
using elvezo.ViewModels.Documents;
using elvezo.Views;
using elvezo.Views.Documents;
using elvezo.Views.Options;
using elvezo.Views.Tools;
using Dock.Model.Mvvm.Controls;
using DynamicData;
using FluentAvalonia.UI.Controls;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using elvezo.Database;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Theme.Resources;
using elvezo.ViewModels.Media;
using elvezo.ViewModels.Options;

namespace elvezo.ViewModels.Tools;

public class SearchBarViewModel : Tool
{
    /// <summary>
    /// Assigned at the end of the constructor, so it points at the most recently built instance;
    /// OnDisableSearchBlock and OnEnableSearchBlock read IsLiveUpdateBlocks through it.
    /// </summary>
    public static SearchBarViewModel Instance;
    private bool _IsEnableSearchPanel = true;

    private bool _IsVisibleBackButton;
    private int _Height = 80;
    private bool _IsFieldDropDownOpen;
    private bool _IsConditionDropDownOpen;
    private SearchBlockViewModel _CurrentEditBlock;
    private bool _IsVisibleOptionPanel;
    /// <summary>
    /// Seeded from auto-complete entries that are neither deleted nor disabled;
    /// RefreshAutoCompleteList rebuilds it with the same filter.
    /// </summary>
    private ObservableCollection<string> _AutoCompleteList = new(elvezoOptions.Instance.AutoCompleteOption
        .AutoCompleteList.Where(x => !x.IsDelete && !x.IsDisable).Select(x => x.Text));

    /// <summary>
    /// Order matters: BlockPos counts the leading run of SearchBlock entries and new search blocks
    /// are inserted right after that run, result lists follow them, thesaurus pills are appended,
    /// and the main-text block is pushed to the end by the CollectionChanged handler.
    /// </summary>
    private ObservableCollection<SearchBlockViewModel> _SearchBlocks;
    private string _SearchIconToolTip;
    private bool _IsShowFieldsButtonIcon = true;
    private bool _IsVisibleShowFieldsPanel;
    private bool _IsEditMode;
    private Avalonia.Controls.Control _TargetControl;
    private bool _IsVisibleFieldsPanel;

    /// <summary>
    /// One shared instance is added to and removed from SearchBlocks by reference, and its Word is
    /// kept equal to SearchWord.
    /// </summary>
    private MainSearchBlockViewModel _MainSearchBlock =
        new("M", "", "", PeekItemType.MainSearchText); //MainSearhBox Search Block;

    private string _SearchWord = "";
    /// <summary>
    /// Field initializers run before the constructor body, so MainWindowViewModel.Instance must
    /// already exist when this view model is created.
    /// </summary>
    private VersionControl _Version = MainWindowViewModel.Instance.Version;

    private IList<string> _Conditions;
    private double _SearBlockPanelMinHeight = 0;

    /// <summary>
    /// These callbacks are invoked without null checks, so each must be set before the member that
    /// calls it runs (for example, closing a dropdown calls OnGotFocusSearchBlock).
    /// </summary>
    public Action OnGotFocusSearchBox;
    public Action OnGotFocusSearchBoxWithClean;
    public Action OnGotFocusSearchBlock;
    public Action SetFocusSearchBlockFieldAction;

    private ObservableCollection<SearchBarHeaderOptionViewModel> _FieldItems = [];
    private ObservableCollection<ThesaurusViewModel> _UserThesaurus = [];
    private ObservableCollection<ThesaurusViewModel> _InternalThesaurus = [];

    public int _MainSearchBoxFontSize = elvezoOptions.Instance.SearchPanelOption.MainSearhBoxFontSize;
    private bool _IsCheckedFontSizeNormal = false;
    private bool _IsCheckedFontSizeLarger = false;
    private bool _IsCheckedFontSizeLargest = false;
    /// <summary>
    /// Holds the thesaurus pills that the last UpdateThesurusPill call inserted, so the next call
    /// can remove exactly those before computing new ones.
    /// </summary>
    private List<SearchBlockViewModel> _tmpSearchBlock = new();

    public SearchBarViewModel()
    {
        // Holding Ctrl (or CMD on macOS) while clicking passes true to BackSearchHistory; a plain
        // click passes false.
        SearchHistoryCommand = ReactiveCommand.Create(() =>
        {
            if (Utils.IsCtrlOrCMDKeyDown())
                ResultsViewModel.Instance.BackSearchHistory(true);
            else
                ResultsViewModel.Instance.BackSearchHistory(false);
        });
        SearchCommand = ReactiveCommand.Create(OnSearch);
        SearchFieldStatusCommand = ReactiveCommand.Create<string>(OnSearchFieldStatus);
        AddNewSearchBlockCommand = ReactiveCommand.Create<string>(OnAddNewSearchBlock);
        AddSearchResultsCommand = ReactiveCommand.Create(OnAddSearchResults);
        ClearSearchBlockCommand = ReactiveCommand.Create(OnClearSearchValueAndAllBlocks);
        DisableSearchBlockCommand = ReactiveCommand.Create(OnDisableSearchBlock);
        EnableSearchBlockCommand = ReactiveCommand.Create(OnEnableSearchBlock);
        FavoriteSearchBlockCommand = ReactiveCommand.Create(OnFavoriteSearchBlock);
        ShowOptionsPanelCommand = ReactiveCommand.Create<string>(OnShowOptionsPanel);
        CheckAllCommand = ReactiveCommand.Create(OnCheckAll);
        MinimalCommand = ReactiveCommand.Create(OnMinimal);
        ResetDefaultCommand = ReactiveCommand.Create(OnResetDefault);
        ChooseFieldCommand = ReactiveCommand.Create(OnChooseFields);
        ExcludeSearchCommand = ReactiveCommand.Create(() => { IsExcludeSearch = !IsExcludeSearch; });
        // The parameter is parsed as an integer, so a non-numeric value throws FormatException.
        // All three size flags are cleared before UpdateFontSizeStatus sets one, so only one radio
        // option stays checked.
        ChangeFontSizeCommand = ReactiveCommand.Create<string>(fontsize =>
        {
            MainSearchBoxFontSize = int.Parse(fontsize);
            ResetFontSize();
            UpdateFontSizeStatus();
        });

        UpdateFontSizeStatus();

        // Professional and higher tiers open the option panel; lower tiers go straight to the
        // field chooser.
        OptionCommand = ReactiveCommand.Create(() =>
        {
            if (Version >= VersionControl.Professional)
                IsVisibleOptionPanel = true;
            else
            {
                OnChooseFields();
            }
        });

        InitFields();
        SearchBlocks = new ObservableCollection<SearchBlockViewModel>();
        // When a non-main block is added, the main-text block is moved back to the end after 100
        // ms. The move is deferred because doing it inside the handler would change the collection
        // while it is still raising its own change event.
        SearchBlocks.CollectionChanged += (ss, ee) =>
        {
            if (ee.Action == NotifyCollectionChangedAction.Add)
            {
                // The move itself re-adds the main block, which raises another Add whose first new
                // item is that block; returning here stops that from starting another timer and
                // looping forever.
                if (ee.NewItems.Count > 0 && ee.NewItems[0] is MainSearchBlockViewModel)
                    return;


                // System.Timers.Timer raises Elapsed on a thread-pool thread, so the collection
                // edit is scheduled back onto the UI thread. AutoReset false makes it fire once.
                var aTimer = new Timer();
                aTimer.AutoReset = false;
                aTimer.Interval = 100;
                aTimer.Elapsed += (sss, eee) =>
                {
                    RxApp.MainThreadScheduler.Schedule(() =>
                    {
                        var mainSearchBlock = SearchBlocks.Where(x => x is MainSearchBlockViewModel).FirstOrDefault();
                        if (mainSearchBlock != null)
                        {
                            SearchBlocks.Remove(mainSearchBlock);
                            SearchBlocks.Add(mainSearchBlock);
                        }
                    });
                };
                aTimer.Start();
            }
        };
        // Only the SDK tier loads stored blocks and both thesauri at construction; other tiers
        // start with an empty block list.
        if (Version == VersionControl.SDK)
        {
            ReloadSearchBlock();
            InitInternalThesaurus();
            InitUserThesaurus();
        }

        // The fields button icon is shown exactly when deep character search is off, the same rule
        // the IsDeepCharacterSearch setter applies.
        if (IsDeepCharacterSearch == false)
            IsShowFieldsButtonIcon = true;
        else
            IsShowFieldsButtonIcon = false;

     

        // The block panel reserves 28 units of height only when the thesaurus is on under SDK,
        // matching the IsThesaurus setter.
        if (IsThesaurus && Version == VersionControl.SDK)
            SearBlockPanelMinHeight = 28;
        else
            SearBlockPanelMinHeight = 0;


        SearchIconToolTip = "Hold " + (Utils.IsMacOS() ? "CMD" : "Ctrl") + " and click icon to toggle Search Modes";
        Instance = this;

        // The IsExcludeSearch setter sends this same message, so every listening instance,
        // including this one, raises the change and bindings re-read the stored option.
        MessageBus.Current.Listen<CPMOptionChangedMessage>()
            .Subscribe(_ => { OnPropertyChanged(nameof(IsExcludeSearch)); });
    }


    #region Font Size

    /// <summary>
    /// Maps 14 to Normal, 17 to Larger and any other size to Largest. It sets one flag but clears
    /// none, so callers clear them first with ResetFontSize, as ChangeFontSizeCommand does.
    /// </summary>
    private void UpdateFontSizeStatus()
    {
        if (MainSearchBoxFontSize == 14)
        {
            IsCheckedFontSizeNormal = true;
        }
        else if (MainSearchBoxFontSize == 17)
        {
            IsCheckedFontSizeLarger = true;
        }
        else
        {
            IsCheckedFontSizeLargest = true;
        }
    }

    /// <summary>
    /// There is no backing field: the value lives in the search panel options, and SetProperty
    /// writes to it by reference, so a change is stored in the settings immediately.
    /// </summary>
    public int MainSearchBoxFontSize
    {
        get => elvezoOptions.Instance.SearchPanelOption.MainSearhBoxFontSize;
        set => SetProperty(ref elvezoOptions.Instance.SearchPanelOption.MainSearhBoxFontSize, value);
    }

    private void ResetFontSize()
    {
        IsCheckedFontSizeNormal = false;
        IsCheckedFontSizeLarger = false;
        IsCheckedFontSizeLargest = false;
    }

    public bool IsCheckedFontSizeNormal
    {
        get => _IsCheckedFontSizeNormal;
        set => SetProperty(ref _IsCheckedFontSizeNormal, value);
    }

    public bool IsCheckedFontSizeLarger
    {
        get => _IsCheckedFontSizeLarger;
        set => SetProperty(ref _IsCheckedFontSizeLarger, value);
    }

    public bool IsCheckedFontSizeLargest
    {
        get => _IsCheckedFontSizeLargest;
        set => SetProperty(ref _IsCheckedFontSizeLargest, value);
    }

    #endregion

    #region Var Def

    public bool IsEnableSearchPanel
    {
        get => _IsEnableSearchPanel;
        set => SetProperty(ref _IsEnableSearchPanel, value);
    }

    public bool IsVisibleBackButton
    {
        get => _IsVisibleBackButton;
        set => SetProperty(ref _IsVisibleBackButton, value);
    }

    public elvezo.MenuBinding.ToolTipService ToolTipService => elvezo.MenuBinding.ToolTipService.Instance;


    public bool IsFieldDropDownOpen
    {
        get => _IsFieldDropDownOpen;
        set
        {
            SetProperty(ref _IsFieldDropDownOpen, value);
            // Closing the dropdown hands focus back to the block editor through
            // OnGotFocusSearchBlock.
            if (value == false) OnGotFocusSearchBlock();
        }
    }

    public bool IsConditionDropDownOpen
    {
        get => _IsConditionDropDownOpen;
        set
        {
            SetProperty(ref _IsConditionDropDownOpen, value);
            if (value == false) OnGotFocusSearchBlock();
        }
    }

    /// <summary>
    /// Counts only the unbroken run of SearchBlock entries at the start and stops at the first
    /// other type. For example, [Search, Search, ResultList, Search] gives 2. The value is used as
    /// the insertion index for new search blocks.
    /// </summary>
    public int BlockPos
    {
        get
        {
            var count = 0;
            foreach (var block in SearchBlocks)
                if (block.Type == PeekItemType.SearchBlock)
                    count++;
                else
                    break;

            return count;
        }
    }

    /// <summary>
    /// Counts the first run of ResultList entries wherever it starts. Leading entries of other
    /// types are skipped, and counting stops after the run ends. For example, [Search, Search,
    /// ResultList, ResultList, Main] gives 2, and [Search, ResultList, Search, ResultList] gives 1.
    /// </summary>
    public int ResultListsPos
    {
        get
        {
            var pos = 0;
            var isFound = false;
            foreach (var block in SearchBlocks)
                if (block.Type == PeekItemType.ResultList)
                {
                    pos++;
                    isFound = true;
                }
                else if (isFound)
                {
                    break;
                }

            return pos;
        }
    }

    public SearchBlockViewModel CurEditBlock
    {
        get => _CurrentEditBlock;
        set
        {
            // The previously edited block goes back to the idle look (no border, 0.9 opacity,
            // close button shown) before the new one is highlighted. Re-assigning the same block
            // therefore ends with it highlighted.
            if (_CurrentEditBlock != null)
            {
                _CurrentEditBlock.BorderThickness = new Thickness(0);
                _CurrentEditBlock.Opacity = 0.9;
                _CurrentEditBlock.IsVisibleCloseButton = true;
            }

            SetProperty(ref _CurrentEditBlock, value);
            if (value != null)
            {
                value.IsVisibleCloseButton = false;
                value.BorderThickness = new Thickness(1);
                value.Opacity = 1;
            }
        }
    }

    public int Height
    {
        get => _Height;
        set => _Height = value;
    }

    public bool IsVisibleOptionPanel
    {
        get => _IsVisibleOptionPanel;
        set => SetProperty(ref _IsVisibleOptionPanel, value);
    }

    /// <summary>
    /// The value is stored in the CPM options, and the setter broadcasts a CPMOptionChangedMessage
    /// so other listeners refresh.
    /// </summary>
    public bool IsExcludeSearch
    {
        get => elvezoOptions.Instance.CPMOption.IsExcludeSearch;
        set
        {
            SetProperty(ref elvezoOptions.Instance.CPMOption.IsExcludeSearch, value);
            MessageBus.Current.SendMessage(new CPMOptionChangedMessage());
        }
    }

    public ObservableCollection<SearchBlockViewModel> SearchBlocks
    {
        get => _SearchBlocks;
        set => SetProperty(ref _SearchBlocks, value);
    }

    /// <summary>
    /// Turning the thesaurus on or off shows or hides the existing thesaurus pills and then
    /// recomputes them from the current text. UpdateThesurusPill removes its temporary pills and
    /// stops early when the thesaurus is off.
    /// </summary>
    public bool IsThesaurus
    {
        get => elvezoOptions.Instance.SearchPanelOption.IsThesaurus;
        set
        {
            SetProperty(ref elvezoOptions.Instance.SearchPanelOption.IsThesaurus, value);
            foreach (var block in SearchBlocks)
                if (block.Type == PeekItemType.ThesaurusTerm)
                    block.IsVisible = value;

            UpdateThesurusPill(SearchWord);
            if (Version == VersionControl.SDK)
            {
                if (value)
                {
                    Utils.SetMark("Thesaurus Enabled!");
                    SearBlockPanelMinHeight = 28;
                }

                else
                {
                    Utils.SetMark("Thesaurus Disabled!");
                    SearBlockPanelMinHeight = 0;
                }
            }
            else
            {
                SearBlockPanelMinHeight = 0;
            }
        }
    }

    public string SearchIconToolTip
    {
        get => _SearchIconToolTip;
        set => SetProperty(ref _SearchIconToolTip, value);
    }

    /// <summary>
    /// Status marks are shown only once a search has already run (bSearched). The fields icon
    /// visibility follows the inverse of the new value.
    /// </summary>
    public bool IsDeepCharacterSearch
    {
        get => elvezoOptions.Instance.SearchPanelOption.IsDeepSearch;
        set
        {
            SetProperty(ref elvezoOptions.Instance.SearchPanelOption.IsDeepSearch, value);
            if (value == false)
            {
                IsShowFieldsButtonIcon = true;
                if (MainWindowViewModel.Instance.bSearched)
                    Utils.SetMark("Deep Char. Search Disabled:");
            }
            else
            {
                IsShowFieldsButtonIcon = false;
                if (MainWindowViewModel.Instance.bSearched)
                    Utils.SetMark("Deep Char. Search Enabled:");
            }
        }
    }

    /// <summary>
    /// The getters of this and the next two options also require a tier above Professional, so a
    /// stored true still reads as false on lower tiers. The setters write the option whatever the
    /// tier.
    /// </summary>
    public bool IsLiveUpdateBlocks
    {
        get => Version > VersionControl.Professional &&
               elvezoOptions.Instance.SearchPanelOption.IsLiveUpdateBlocks;
        set => SetProperty(ref elvezoOptions.Instance.SearchPanelOption.IsLiveUpdateBlocks, value);
    }

    public bool IsShowMainSearchText
    {
        get => Version > VersionControl.Professional &&
               elvezoOptions.Instance.SearchPanelOption.IsShowMainSearchText;
        // Uses the raw new value, not the tier-gated getter. Turning it on adds the main block
        // only when there is text and the block is not already present; turning it off removes the
        // block if present.
        set
        {
            SetProperty(ref elvezoOptions.Instance.SearchPanelOption.IsShowMainSearchText, value);
            MainSearchBlock.Word = SearchWord;
            if (value && SearchWord.Length > 0)
            {
                var mainSearchBlock = SearchBlocks.Where(x => x.Type == PeekItemType.MainSearchText).FirstOrDefault();
                if (mainSearchBlock == null)
                    SearchBlocks.Add(MainSearchBlock);
            }
            else if (value == false)
            {
                var mainSearchBlock = SearchBlocks.Where(x => x.Type == PeekItemType.MainSearchText).FirstOrDefault();
                if (mainSearchBlock != null)
                    SearchBlocks.Remove(MainSearchBlock);
            }
        }
    }

    public bool IsAutoComplete
    {
        get => Version > VersionControl.Professional && elvezoOptions.Instance.SearchPanelOption.IsAutoComplete;
        set => SetProperty(ref elvezoOptions.Instance.SearchPanelOption.IsAutoComplete, value);
    }

    public ObservableCollection<string> AutoCompleteList
    {
        get => _AutoCompleteList;
        set => SetProperty(ref _AutoCompleteList, value);
    }

    public bool IsSpellCorrect
    {
        get => elvezoOptions.Instance.SearchPanelOption.IsSpellCorrect;
        set => SetProperty(ref elvezoOptions.Instance.SearchPanelOption.IsSpellCorrect, value);
    }

    public bool IsVisibleShowFieldsPanel
    {
        get => _IsVisibleShowFieldsPanel;
        set => SetProperty(ref _IsVisibleShowFieldsPanel, value);
    }

    public bool IsShowFieldsButtonIcon
    {
        get => _IsShowFieldsButtonIcon;
        set => SetProperty(ref _IsShowFieldsButtonIcon, value);
    }

    public MainSearchBlockViewModel MainSearchBlock
    {
        get => _MainSearchBlock;
        set => SetProperty(ref _MainSearchBlock, value);
    }

    public bool IsEditMode
    {
        get => _IsEditMode;
        set
        {
            // Below Professional, edit mode is forced off whatever value is assigned.
            if (Version >= VersionControl.Professional)
            {
                SetProperty(ref _IsEditMode, value);
                if (value)
                {
                    // Entering edit mode shows the main-text block if the option is on and there
                    // is text. Leaving edit mode removes it only when the option is off.
                    if (IsShowMainSearchText && SearchWord.Length > 0)
                    {
                        var mainSearchBlock = SearchBlocks.Where(x => x.Type == PeekItemType.MainSearchText)
                            .FirstOrDefault();
                        if (mainSearchBlock == null)
                            SearchBlocks.Add(MainSearchBlock);
                    }
                }
                else
                {
                    if (IsShowMainSearchText == false)
                    {
                        var mainSearchBlock = SearchBlocks.Where(x => x.Type == PeekItemType.MainSearchText)
                            .FirstOrDefault();
                        if (mainSearchBlock != null)
                            SearchBlocks.Remove(mainSearchBlock);
                    }
                }
            }
            else
            {
                SetProperty(ref _IsEditMode, false);
            }
        }
    }

    /// <summary>
    /// The value must not be null, because its Length is read.
    /// </summary>
    public string SearchWord
    {
        get => _SearchWord;
        set
        {
            SetProperty(ref _SearchWord, value);
            //Update Thesaurus
            if (IsEditMode == false)
                UpdateThesurusPill(value);

            // Empty text clears the main block's word and removes that block from the collection.
            if (value.Length == 0)
            {
                MainSearchBlock.Word = "";
                var mainSearchBlock = SearchBlocks.Where(x => x.Type == PeekItemType.MainSearchText)
                    .FirstOrDefault();
                if (mainSearchBlock != null)
                    SearchBlocks.Remove(MainSearchBlock);
            }
        }
    }

    public VersionControl Version
    {
        get => _Version;
        set => SetProperty(ref _Version, value);
    }

    /// <summary>
    /// Version is set first so that later gates such as the IsEditMode setter see the new tier.
    /// InitFields then rebuilds the field lists. SDK reloads stored blocks and thesauri. The other
    /// listed tiers clear every block and turn off the features they lack, writing those choices
    /// into the options. A tier not listed only gets its fields rebuilt.
    /// </summary>
    public void UpdateVersion(VersionControl version)
    {
        Version = version;
        InitFields();
        if (version == VersionControl.SDK)
        {
            ReloadSearchBlock();
            InitInternalThesaurus();
            InitUserThesaurus();
        }
        else if (version == VersionControl.TrialMode)
        {
            ReloadSearchBlock(true);
            IsThesaurus = false;
        }
        else if (version == VersionControl.Professional)
        {
            ReloadSearchBlock(true);
            IsAutoComplete = false;
            IsEditMode = false;
            IsThesaurus = false;
        }
        else if (version == VersionControl.AcademicUser)
        {
            ReloadSearchBlock(true);
            IsAutoComplete = false;
            IsEditMode = false;
            IsThesaurus = false;
        }
        else if (version == VersionControl.NonCommercial)
        {
            ReloadSearchBlock(true);
            IsAutoComplete = false;
            IsEditMode = false;
            IsThesaurus = false;
            IsDeepCharacterSearch = false;
            IsSpellCorrect = false;
        }
    }

    public Control TargetControl
    {
        get => _TargetControl;
        set => SetProperty(ref _TargetControl, value);
    }

    /// <summary>
    /// The main window overlay is shown and hidden together with the fields panel.
    /// </summary>
    public bool IsVisibleFieldsPanel
    {
        get => _IsVisibleFieldsPanel;
        set
        {
            SetProperty(ref _IsVisibleFieldsPanel, value);
            MainWindowViewModel.Instance.IsVisibleOverlay = value;
        }
    }

    public IList<string> Fields { get; set; }

    public IList<string> Conditions
    {
        get => _Conditions;
        set => SetProperty(ref _Conditions, value);
    }

    public double SearBlockPanelMinHeight
    {
        get => _SearBlockPanelMinHeight;
        set => SetProperty(ref _SearBlockPanelMinHeight, value);
    }

    #endregion

    #region Command Def

    public ICommand SearchCommand { get; }
    public ICommand AddNewSearchBlockCommand { get; }
    public ICommand AddSearchResultsCommand { get; }
    public ICommand ClearSearchBlockCommand { get; }
    public ICommand DisableSearchBlockCommand { get; }
    public ICommand EnableSearchBlockCommand { get; }
    public ICommand FavoriteSearchBlockCommand { get; }
    public ICommand ExcludeSearchCommand { get; }
    public ICommand OptionCommand { get; }
    public ICommand SearchFieldStatusCommand { get; }
    public ICommand ShowOptionsPanelCommand { get; }
    public ICommand SearchHistoryCommand { get; }
    public ICommand ChooseFieldCommand { get; }
    public ICommand ChangeFontSizeCommand { get; }
    /// <summary>
    /// Maps each field name to whether the main search includes it. It lives in the search panel
    /// options, so it is shared and stored.
    /// </summary>
    public ObservableDictionary<string, bool> SearchFieldCheckList
    {
        get => elvezoOptions.Instance.SearchPanelOption.SearchCheckedFields;
        set => SetProperty(ref elvezoOptions.Instance.SearchPanelOption.SearchCheckedFields, value);
    }

    public ObservableCollection<SearchBarHeaderOptionViewModel> FieldItems
    {
        get => _FieldItems;
        set => SetProperty(ref _FieldItems, value);
    }


    public ObservableCollection<ThesaurusViewModel> UserThesaurus
    {
        get => _UserThesaurus;
        set => SetProperty(ref _UserThesaurus, value);
    }

    public ObservableCollection<ThesaurusViewModel> InternalThesaurus
    {
        get => _InternalThesaurus;
        set => SetProperty(ref _InternalThesaurus, value);
    }

    public ICommand CheckAllCommand { get; }
    public ICommand MinimalCommand { get; }
    public ICommand ResetDefaultCommand { get; }

    #endregion

    #region Method Def

    /// <summary>
    /// Scans from pos forward, or backward when isNext is false, and returns the index of the first
    /// enabled SearchBlock, or -1 if there is none. For example, with [Search(disabled),
    /// ResultList, Search] a forward scan from 0 returns 2. A start past either end returns -1 at
    /// once.
    /// </summary>
    private int FindFavoriteSearchBlock(int pos, bool isNext = true)
    {
        if (isNext == true)
            for (; pos < SearchBlocks.Count; pos++)
            {
                var block = SearchBlocks[pos];
                if (block.Type == PeekItemType.SearchBlock && !block.IsDisabled)
                    return pos;
            }
        else
            for (; pos >= 0; pos--)
            {
                var block = SearchBlocks[pos];
                if (block.Type == PeekItemType.SearchBlock && !block.IsDisabled)
                    return pos;
            }

        return -1;
    }

    public void NextSearchBlock()
    {
        // With nothing being edited, the first enabled search block is opened for editing.
        if (CurEditBlock == null)
        {
            if (SearchBlocks.Count > 0)
            {
                var pos = FindFavoriteSearchBlock(0);
                if (pos >= 0) SearchBlocks[pos].EditModeCommand.Execute(null);
            }
        }
        else
        {
            // IndexOf gives -1 for a draft block that is not yet in the collection, so the scan
            // then starts at index 0.
            var pos = SearchBlocks.IndexOf(CurEditBlock);
            var nextPos = FindFavoriteSearchBlock(pos + 1);
            if (nextPos >= 0)
            {
                // The current edit is committed through the "Add" path before the next block's
                // edit mode starts.
                AddNewSearchBlockCommand.Execute("Add");
                SearchBlocks[nextPos].EditModeCommand.Execute(null);
            }
            else
            {
                AddNewSearchBlockCommand.Execute("Add");
                // When there is no next block, the edit is committed and focus returns to the main
                // search box after a 50 ms delay, marshalled back to the UI thread.
                RxApp.TaskpoolScheduler.Schedule(async () =>
                {
                    await Task.Delay(50);
                    RxApp.MainThreadScheduler.Schedule(() => { OnGotFocusSearchBox(); });
                });
            }
        }
    }

    public void PrevSearchBlock()
    {
        if (CurEditBlock == null)
        {
            if (SearchBlocks.Count > 0)
            {
                // With nothing being edited, the scan starts from the last block and moves
                // backward.
                var pos = FindFavoriteSearchBlock(SearchBlocks.Count - 1, false);
                if (pos >= 0) SearchBlocks[pos].EditModeCommand.Execute(null);
            }
        }
        else
        {
            var pos = SearchBlocks.IndexOf(CurEditBlock);
            // For a draft not yet in the collection, pos is -1 and the scan starts at -2, returns
            // -1, and focus goes back to the main search box.
            var nextPos = FindFavoriteSearchBlock(pos - 1, false);
            if (nextPos >= 0)
            {
                AddNewSearchBlockCommand.Execute("Add");
                SearchBlocks[nextPos].EditModeCommand.Execute(null);
            }
            else
            {
                AddNewSearchBlockCommand.Execute("Add");
                RxApp.TaskpoolScheduler.Schedule(async () =>
                {
                    await Task.Delay(50);
                    RxApp.MainThreadScheduler.Schedule(() => { OnGotFocusSearchBox(); });
                });
            }
        }
    }

    /// <summary>
    /// Uses the same conditions as the IsShowMainSearchText setter and refreshes the block's word
    /// before adding it, so a block already present is not added twice.
    /// </summary>
    public void AddMainSearchBlock()
    {
        if (IsShowMainSearchText && SearchWord.Length > 0)
        {
            MainSearchBlock.Word = SearchWord;
            var mainSearchBlock = SearchBlocks.Where(x => x.Type == PeekItemType.MainSearchText).FirstOrDefault();
            if (mainSearchBlock == null)
                SearchBlocks.Add(MainSearchBlock);
        }
    }

    private void InitFields()
    {
        // Starts from header option names, minus those ContainsInVisibleHeader reports, then minus
        // those hidden for the current version and those starting with "user", sorted by name.
        var headerFields = elvezoOptions.Instance.ResultListHeaderOption.HeaderOptions.Select(x => x.Name)
            .Where(x => GeneralDataService.ContainsInVisibleHeader(x) == false).OrderBy(x => x).ToList();
        headerFields = headerFields.Where(x =>
                GeneralDataService.ContainsInVisibleHeaderForVersion(MainWindowViewModel.Instance.Version, x) == false &&
                x.StartsWith("user") == false)
            .ToList();

        // Fields also drops names starting with "group"; headerFields keeps them for the check
        // list and field items.
        Fields = headerFields.Where(x => x.StartsWith("group") == false)
            .ToList();
        var category = Fields.Where(x => x == "category").FirstOrDefault();
        var subcategory = Fields.Where(x => x == "subcategory").FirstOrDefault();

        // Moves subcategory to sit directly after category. Because subcategory sorts after
        // category, removing it does not shift category's index, so categoryIndex + 1 stays
        // correct.
        if (category != null && subcategory != null)
        {
            var categoryIndex = Fields.IndexOf(category);
            Fields.Remove(subcategory);
            Fields.Insert(categoryIndex + 1, subcategory);
        }

        Conditions = new List<string>(GeneralDataService.TextFieldConditions);
        // The check list is created with defaults only when none is stored. A stored list is kept
        // as it is, so a header field that is new since then gets no entry and no field item
        // below.
        if (SearchFieldCheckList == null)
        {
            SearchFieldCheckList = new ObservableDictionary<string, bool>();
            foreach (var field in headerFields)
            {
                SearchFieldCheckList.Add(field, false);
                if (IsDefaultField(field)) SearchFieldCheckList[field] = true;
            }
        }

        FieldItems.Clear();
        foreach (var field in headerFields)
            if (SearchFieldCheckList.ContainsKey(field))
                FieldItems.Add(new SearchBarHeaderOptionViewModel { Name = field, IsVisible = SearchFieldCheckList[field] });
    }

    private void OnChooseFields()
    {
        IsVisibleOptionPanel = false;
        TargetControl = SearchBarView.Instance.GetTargetControl();
        IsVisibleFieldsPanel = true;
    }

    /// <summary>
    /// Clears every block, including main-text and thesaurus pills. Unless isClear is set, it
    /// rebuilds search blocks from the stored options, skipping any whose Id is already present,
    /// and then drops import, group and cloud-pack items that no longer match the node tree.
    /// </summary>
    public void ReloadSearchBlock(bool isClear = false)
    {
        SearchBlocks.Clear();
        if (isClear == false && elvezoOptions.Instance.SearchPanelOption.SearchBlocks != null)
            foreach (var block in elvezoOptions.Instance.SearchPanelOption.SearchBlocks)
            {
                var vm = new SearchBlockViewModel(block);
                if (ExistsSameBlock(vm) == false) SearchBlocks.Add(vm);
            }

        RefreshSearchBlocks();
    }

    private void OnSearch()
    {
        // Ctrl or CMD while clicking toggles deep character search instead of searching, as the
        // icon tooltip describes.
        if (Utils.IsCtrlOrCMDKeyDown())
        {
            IsDeepCharacterSearch = !IsDeepCharacterSearch;
        }
        else
            ResultsViewModel.Instance.DoSearch(false);
    }

    public void RefreshAutoCompleteList()
    {
        AutoCompleteList.Clear();
        AutoCompleteList = new ObservableCollection<string>(elvezoOptions.Instance.AutoCompleteOption.AutoCompleteList
            .Where(x => !x.IsDelete && !x.IsDisable).Select(x => x.Text));
    }

    /// <summary>
    /// Ids are reassigned 1, 2, 3… in enumeration order on every call. Entries in the disable list
    /// are still listed but unselected, and any pill showing their text is removed.
    /// </summary>
    private void InitInternalThesaurus()
    {
        InternalThesaurus.Clear();
        var id = 1;
        foreach (var item in GeneralDataService.GetInternalThesaurus())
        {
            item.Id = id++;
            var tVM = new ThesaurusViewModel(item);
            if (elvezoOptions.Instance.ThesaurusOption.InternalDisableList.Contains(tVM.ToString()))
            {
                tVM.IsSelected = false;
                RemoveThesaurusPill(tVM.ToString());
            }

            InternalThesaurus.Add(tVM);
        }
    }

    /// <summary>
    /// An entry that throws while being wrapped is logged and skipped, and the rest are still
    /// loaded.
    /// </summary>
    public void InitUserThesaurus()
    {
        Utils.LogWrite(LogEventType.Information, "User Thesaurus Reading...");
        UserThesaurus.Clear();
        foreach (var item in elvezoOptions.Instance.ThesaurusOption.UserList)
            try
            {
                UserThesaurus.Add(new ThesaurusViewModel(item));
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

        Utils.LogWrite(LogEventType.Information, "User Thesaurus Finished!");
    }

    /// <summary>
    /// Groups user and internal entries by GetEqualRank and takes the highest rank. It returns the
    /// first entry at that rank only when the rank is non-zero and that entry is selected. User
    /// entries come first in each group because they are added first. For example, rank 3 holding
    /// [user A, internal B] returns A if A is selected; if A is not selected it returns "", even
    /// when B is selected.
    /// </summary>
    public string SearchThesaurus(string word)
    {
        if (string.IsNullOrEmpty(word) == false)
        {
            var dicList = new Dictionary<int, List<ThesaurusViewModel>>();
            foreach (var item in UserThesaurus)
            {
                var rank = item.GetEqualRank(word);
                if (dicList.ContainsKey(rank) == false)
                    dicList.Add(rank, new List<ThesaurusViewModel>() { item });
                else
                    dicList[rank].Add(item);
            }

            // Internal entries are left out entirely when the internal thesaurus is disabled in
            // the options.
            if (elvezoOptions.Instance.ThesaurusOption.IsInternalDisable == false)
                foreach (var item in InternalThesaurus)
                {
                    var rank = item.GetEqualRank(word);
                    if (dicList.ContainsKey(rank) == false)
                        dicList.Add(rank, new List<ThesaurusViewModel>() { item });
                    else
                        dicList[rank].Add(item);
                }

            var ranks = dicList.Keys.OrderByDescending(x => x).ToList();
            if (ranks.Count > 0 && ranks[0] != 0 && dicList[ranks[0]][0].IsSelected)
                return dicList[ranks[0]][0].ToString();
        }

        return "";
    }

    /// <summary>
    /// The parameter is compared in lower case, and it must not be null. The last-opened tab is
    /// stored before the options page is shown. Navigation runs only if OptionsView.Instance
    /// exists. Any other value just closes the panel.
    /// </summary>
    private void OnShowOptionsPanel(string param)
    {
        if (param.ToLower() == "thesaurus")
        {
            elvezoOptions.Instance.MainOption.LastOpenedOptionTab = OptionTabs.Thesaurus;
            elvezoFactory.Instance.ShowOptionsPage();
            OptionsView.Instance?.OptionNavigate(typeof(ThesaurusOptionView));
        }
        else if (param.ToLower() == "autocomplete")
        {
            elvezoOptions.Instance.MainOption.LastOpenedOptionTab = OptionTabs.AutoComplete;
            elvezoFactory.Instance.ShowOptionsPage();
            OptionsView.Instance?.OptionNavigate(typeof(AutoCompleteOptionView));
        }

        IsVisibleOptionPanel = false;
    }

    public void ChangeSearchBlockBackground()
    {
        foreach (var block in SearchBlocks)
            block.ChangeBackground();
    }

    public void RefreshSearchBlocks()
    {
        // The matching blocks are copied into lists first, so SearchBlocks can be changed while
        // those lists are walked.
        var imports = SearchBlocks.Where(x => x.Type == PeekItemType.ImportItem).ToList();
        var groups = SearchBlocks.Where(x => x.Type == PeekItemType.GroupItem).ToList();
        var cloudPacks = SearchBlocks.Where(x => x.Type == PeekItemType.CloudPackItem).ToList();

        foreach (var item in imports)
        {
            var node = NodeTreeViewModel.Instance.Imports.Children.Where(x => x.Id == item.Id).FirstOrDefault();
            // A block stays only while a node with its Id still exists and that node's title still
            // equals the block's Field; a renamed or deleted node removes the block.
            if (node == null || node.Title != item.Field) SearchBlocks.Remove(item);
        }

        foreach (var item in groups)
        {
            var node = NodeTreeViewModel.Instance.Groups.Children.Where(x => x.Id == item.Id).FirstOrDefault();
            if (node == null || node.Title != item.Field) SearchBlocks.Remove(item);
        }

        // Cloud-pack blocks are not checked while exclude-search is on.
        if (elvezoOptions.Instance.CPMOption.IsExcludeSearch == false)
            foreach (var item in cloudPacks)
            {
                var node = NodeTreeViewModel.Instance.CloudPacks.Children.Where(x => x.Id == item.Id).FirstOrDefault();
                if (node == null || node.Title != item.Field) SearchBlocks.Remove(item);
            }
    }


    //Set All Search Blocks Instead Of Search Fields
    public void SetSearchFields(IList<string> fields, List<SearchBlockViewModel> searchBlocks = null,
        bool isAddAllBlock = false)
    {
        // Each given field is checked, and missing names are added. Fields not in the list keep
        // their current state.
        foreach (var field in fields)
            if (SearchFieldCheckList.ContainsKey(field))
                SearchFieldCheckList[field] = true;
            else
                SearchFieldCheckList.Add(field, true);

        // Without blocks, only the field check list changes. With blocks, existing SearchBlock
        // entries are replaced in both the view collection and the options. isAddAllBlock instead
        // clears everything and copies every block type.
        if (searchBlocks != null)
        {
            SearchBlocks.RemoveMany(SearchBlocks.Where(x => x.Type == PeekItemType.SearchBlock));
            elvezoOptions.Instance.SearchPanelOption.SearchBlocks.RemoveMany(elvezoOptions.Instance.SearchPanelOption
                .SearchBlocks.Where(x => x.Type == PeekItemType.SearchBlock));
            var vms = searchBlocks.Where(x => x.Type == PeekItemType.SearchBlock).ToList();
            if (isAddAllBlock)
            {
                vms = searchBlocks;
                SearchBlocks.Clear();
                elvezoOptions.Instance.SearchPanelOption.SearchBlocks.Clear();
            }

            foreach (var block in vms)
            {
                var vm = new SearchBlockViewModel(block.SearchBlock);
                // Each new block goes at BlockPos, right after the leading run. After the old
                // search blocks are removed, the first copy lands at index 0, the next at 1, and
                // so on, so the given order is kept.
                if (SearchBlocks.Count == 0 || BlockPos == SearchBlocks.Count)
                    SearchBlocks.Add(vm);
                else
                    SearchBlocks.Insert(BlockPos, vm);

                elvezoOptions.Instance.SearchPanelOption.AddSearchBlock(block.SearchBlock);
            }

            // Stale item blocks are pruned and the search panel options are saved once after all
            // blocks are added.
            RefreshSearchBlocks();
            elvezoOptions.Instance.SaveSearchPanelOption();
        }
    }

    public void SetSearchFieldAndValue(string field, string value)
    {
        // Every field is unchecked first. An unknown field therefore leaves nothing checked before
        // the search runs.
        foreach (var item in SearchFieldCheckList.Keys) SearchFieldCheckList[item] = false;

        if (SearchFieldCheckList.ContainsKey(field)) SearchFieldCheckList[field] = true;

        SearchWord = value;
        ResultsViewModel.Instance.DoSearch(false);
    }

    /// <summary>
    /// Returns the checked field names in the check list's key order.
    /// </summary>
    public IList<string> GetSearchFields()
    {
        var list = new List<string>();
        foreach (var item in SearchFieldCheckList.Keys)
            if (SearchFieldCheckList[item])
                list.Add(item);

        return list;
    }

    /// <summary>
    /// These presets change only the FieldItems entries, not SearchFieldCheckList directly.
    /// </summary>
    private void OnCheckAll()
    {
        foreach (var item in FieldItems)
            item.IsVisible = true;
    }

    /// <summary>
    /// The minimal preset keeps only filename and description.
    /// </summary>
    private void OnMinimal()
    {
        foreach (var item in FieldItems)
        {
            item.IsVisible = false;
            if (item.Name == "filename" || item.Name == "description")
                item.IsVisible = true;
        }
    }

    private void OnResetDefault()
    {
        foreach (var item in FieldItems)
        {
            item.IsVisible = false;
            if (IsDefaultField(item.Name))
                item.IsVisible = true;
        }
    }

    private void OnSearchFieldStatus(string param)
    {
        if (param == "CheckAll")
            OnCheckAll();
        else if (param == "Minimal")
            OnMinimal();
        else if (param == "ResetDefault")
        {
            OnResetDefault();
            Utils.ShowInfoMessage(LogEventType.Success,
                "Main Search [fields] Reset:",
                "The search [fields] were just reset back to the default choices.");
        }
    }

    /// <summary>
    /// Seven fields make up the default set. They are used when a new check list is built and by
    /// the reset preset.
    /// </summary>
    private bool IsDefaultField(string field)
    {
        if (field == "filename" || field == "description" || field == "subcategory"
            || field == "category" || field == "keywords" || field == "comments" || field == "notes"
           )
            return true;

        return false;
    }

    /// <summary>
    /// Blocks count as the same when their Ids match, whatever their type or text.
    /// </summary>
    private bool ExistsSameBlock(SearchBlockViewModel block)
    {
        foreach (var vm in SearchBlocks)
            if (vm.Id == block.Id)
                return true;

        return false;
    }

    public void OnClearSearchText()
    {
        OnGotFocusSearchBoxWithClean();
    }

    public async void OnClearSearchValueAndKeepBlocks()
    {
        // Edit mode is left first, and the 100 ms wait comes before the confirmation question.
        if (IsEditMode) IsEditMode = false;

        await Task.Delay(100);
        if (SearchBlocks.Count > 0)
        {
            IsVisibleOptionPanel = false;

            // Declining returns without moving focus. With no blocks there is no question, and
            // focus goes straight back to the cleared search box.
            if (await Utils.ShowQuestion("Clear Search Values?", "This will clear the search text, but keep all blocks.") !=
                ContentDialogResult.Primary)
                return;

            // Words are cleared on both the view models and the stored blocks, so the blocks
            // remain but match nothing until they are edited.
            foreach (var block in SearchBlocks) block.Word = "";

            foreach (var block in elvezoOptions.Instance.SearchPanelOption.SearchBlocks) block.Word = "";

            // With live updates on, one search runs 300 ms later so results reflect the cleared
            // values.
            if (IsLiveUpdateBlocks)
            {
                await Task.Delay(300);
                ResultsViewModel.Instance.DoSearch(false);
            }
        }

        OnGotFocusSearchBoxWithClean();
    }

    public async void OnClearSearchValueAndAllBlocks()
    {
        if (IsEditMode) IsEditMode = false;

        await Task.Delay(100);
        if (SearchBlocks.Count > 0)
        {
            IsVisibleOptionPanel = false;

            if (await Utils.ShowQuestion("Clear Search and All Blocks?", "This will clear the search text and all blocks.") !=
                ContentDialogResult.Primary)
                return;

            // This clears every block type, including main-text and thesaurus pills, together with
            // all stored blocks.
            SearchBlocks.Clear();
            elvezoOptions.Instance.SearchPanelOption.SearchBlocks.Clear();
            if (IsLiveUpdateBlocks)
            {
                await Task.Delay(300);
                ResultsViewModel.Instance.DoSearch(false);
            }
        }

        OnGotFocusSearchBoxWithClean();
    }

    private void OnDisableSearchBlock()
    {
        if (SearchBlocks.Count > 0)
        {
            // Each block changes state without starting its own search. With live updates on, one
            // search is then scheduled after 300 ms on the UI thread.
            foreach (var block in SearchBlocks) block.ChangeIsDisabledWithNoSearch(true);

            IsVisibleOptionPanel = false;
            if (Instance.IsLiveUpdateBlocks)
                RxApp.TaskpoolScheduler.Schedule(async () =>
                {
                    await Task.Delay(300);
                    RxApp.MainThreadScheduler.Schedule(() => { ResultsViewModel.Instance.DoSearch(false); });
                });
        }
        else
        {
            Utils.SetMark("No Blocks Exist to Disable");
        }
    }

    private void OnEnableSearchBlock()
    {
        if (SearchBlocks.Count > 0)
        {
            // Mirrors OnDisableSearchBlock: each block is re-enabled without its own search,
            // followed by one delayed search.
            foreach (var block in SearchBlocks) block.ChangeIsDisabledWithNoSearch(false);

            IsVisibleOptionPanel = false;
            if (Instance.IsLiveUpdateBlocks)
                RxApp.TaskpoolScheduler.Schedule(async () =>
                {
                    await Task.Delay(300);
                    RxApp.MainThreadScheduler.Schedule(() => { ResultsViewModel.Instance.DoSearch(false); });
                });
        }
        else
        {
            Utils.SetMark("No Blocks Exist to Enable!");
        }
    }

    private void OnFavoriteSearchBlock()
    {
        IsVisibleOptionPanel = false;
    }

    private void OnAddSearchResults()
    {
        // The name uses the length of the current result-list run plus one. The block is inserted
        // after the leading search blocks and that run. For example, with [Search, Search,
        // ResultList, Main], ResultListsPos is 1, so "Results List 2" goes in at index 3, before
        // Main.
        var vm = new SearchBlockViewModel(string.Format("Results List {0}", ResultListsPos + 1), PeekItemType.ResultList);
        var pos = BlockPos + ResultListsPos;
        if (SearchBlocks.Count == 0 || pos == SearchBlocks.Count)
            SearchBlocks.Add(vm);
        else
            SearchBlocks.Insert(pos, vm);

        IsVisibleOptionPanel = false;
    }

    public void RemoveAllSearchBlock()
    {
        // Only SearchBlock entries are removed, both from the options and from the view. They are
        // copied to an array first so the collection can change during the loop.
        var vms = SearchBlocks.Where(x => x.Type == PeekItemType.SearchBlock).ToArray();
        foreach (var vm in vms)
        {
            elvezoOptions.Instance.SearchPanelOption.RemoveSearchBlock(vm.GetSearchBlock());
            SearchBlocks.Remove(vm);
        }
    }

    public void NewSearchBlock(string field = "", string value = "", string condition = "")
    {
        // The default condition is chosen from the field as passed, before an empty field is
        // turned into description.
        if (condition.Length == 0)
        {
            if (GeneralDataService.NumericFields.Contains(field))
                condition = GeneralDataService.DefaultNumberFieldCondition;
            else
                condition = GeneralDataService.DefaultTextFieldCondition;
        }

        if (field.Length == 0) field = "description";

        // The block is inserted after the leading run of search blocks and recorded in the search
        // panel options.
        var vm = new SearchBlockViewModel(field, value, condition, PeekItemType.SearchBlock);
        if (SearchBlocks.Count == 0 || BlockPos == SearchBlocks.Count)
            SearchBlocks.Add(vm);
        else
            SearchBlocks.Insert(BlockPos, vm);
        elvezoOptions.Instance.SearchPanelOption.AddSearchBlock(vm.GetSearchBlock());
    }

    public void OnChangeSearchBlock(SearchBlockViewModel searchBlock)
    {
        // Restoring the previous block's word discards any edit that was never committed.
        if (CurEditBlock != null) CurEditBlock.RestoreWord();

        CurEditBlock = null;

        // The condition list is switched to match the field type before the editor opens.
        if (GeneralDataService.NumericFields.Contains(searchBlock.Field))
            Conditions = new List<string>(GeneralDataService.NumberFieldConditions);
        else
            Conditions = new List<string>(GeneralDataService.TextFieldConditions);

        IsEditMode = true;
        IsFieldDropDownOpen = false;
        // CurEditBlock is set on a later UI-thread pass, after CurEditBlock was cleared and after
        // the dropdown close has run its focus callback.
        RxApp.MainThreadScheduler.Schedule(() => { CurEditBlock = searchBlock; });
    }

    public void RemoveBlockWhenDBIsReloaded()
    {
        // Blocks are collected first so the collection is not changed while it is being
        // enumerated. Only the view collection is pruned; stored options are untouched.
        IList<SearchBlockViewModel> markForDeletion = new List<SearchBlockViewModel>();
        foreach (var vm in SearchBlocks)
            if (vm.Type == PeekItemType.ImportItem || vm.Type == PeekItemType.GroupItem ||
                vm.Type == PeekItemType.CloudPackItem)
                markForDeletion.Add(vm);

        foreach (var vmDel in markForDeletion) SearchBlocks.Remove(vmDel);
    }


    public void OnAddNewSearchBlock(string param)
    {
        IsVisibleOptionPanel = false;
        if (param == "New")
        {
            // "New" builds a draft block for description with the default text condition. The
            // draft is not in SearchBlocks until it is committed with "Add" or "AddAndNew".
            var defCondition = GeneralDataService.DefaultTextFieldCondition;
            var field = "description";
            Conditions = new List<string>(GeneralDataService.TextFieldConditions);
            CurEditBlock = new SearchBlockViewModel(field, "", defCondition, PeekItemType.SearchBlock);
            IsEditMode = true;
            SetFocusSearchBlockFieldAction();
            IsFieldDropDownOpen = true;
        }
        else if (param == "Add")
        {
            // CurEditBlock must be set here, because its Word is read. A block already in the
            // collection is only taken out of edit mode, since it is already present.
            if (SearchBlocks.Contains(CurEditBlock) == false)
            {
                // An empty draft is dropped instead of being added.
                if (CurEditBlock.Word.Length == 0)
                {
                    IsEditMode = false;
                    CurEditBlock = null;
                    return;
                }

                if (SearchBlocks.Count == 0 || BlockPos == SearchBlocks.Count)
                    SearchBlocks.Add(CurEditBlock);
                else
                    SearchBlocks.Insert(BlockPos, CurEditBlock);
                elvezoOptions.Instance.SearchPanelOption.AddSearchBlock(CurEditBlock.GetSearchBlock());
            }

            IsEditMode = false;
            CurEditBlock = null;
        }
        else if (param == "AddAndNew")
        {
            // Commits the draft only when it is new and non-empty, then starts a fresh draft that
            // keeps the same field and condition, with the matching condition list.
            if (SearchBlocks.Contains(CurEditBlock) == false && CurEditBlock.Word.Length > 0)
            {
                if (SearchBlocks.Count == 0 || BlockPos == SearchBlocks.Count)
                    SearchBlocks.Add(CurEditBlock);
                else
                    SearchBlocks.Insert(BlockPos, CurEditBlock);
                elvezoOptions.Instance.SearchPanelOption.AddSearchBlock(CurEditBlock.GetSearchBlock());
            }

            var condition = CurEditBlock.Condition;
            var field = CurEditBlock.Field;
            CurEditBlock = null;
            if (GeneralDataService.NumericFields.Contains(field))
                Conditions = new List<string>(GeneralDataService.NumberFieldConditions);
            else
                Conditions = new List<string>(GeneralDataService.TextFieldConditions);
            CurEditBlock = new SearchBlockViewModel(field, "", condition, PeekItemType.SearchBlock);
            IsEditMode = true;
            SetFocusSearchBlockFieldAction();
            IsFieldDropDownOpen = true;
        }
        else if (param == "Cancel")
        {
            // The word is restored only for a block that already exists in the options, so editing
            // an existing block can be undone; a new draft is just dropped.
            if (CurEditBlock != null && elvezoOptions.Instance.SearchPanelOption.IsExists(CurEditBlock.GetSearchBlock())) CurEditBlock.RestoreWord();

            IsEditMode = false;
            CurEditBlock = null;
        }
    }

    public void RemoveThesaurusPill(string thesaurus)
    {
        // Removes only the first thesaurus pill whose Field equals the given text.
        var block = SearchBlocks.Where(x => x.Type == PeekItemType.ThesaurusTerm && x.Field == thesaurus).FirstOrDefault();
        if (block != null)
            SearchBlocks.Remove(block);
    }

    public void UpdateThesurusPill(string words)
    {
        try
        {
            // Pills from the previous call are removed even when the thesaurus is now off, so
            // turning it off clears them.
            foreach (var item in _tmpSearchBlock)
                SearchBlocks.Remove(item);

            _tmpSearchBlock.Clear();

            if (IsThesaurus == false) return;

            // Each space-separated word is looked up on its own. A match adds a pill only when no
            // block already has that Field, so two words that map to the same term give one pill.
            // For example, "car fast" with car mapped to "automobile" appends an "automobile" pill
            // whose MasterThesaurusKey is "car".
            var strWords = words.Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries);
            for (var i = 0; i < strWords.Length; i++)
            {
                var searchWord = SearchThesaurus(strWords[i]);
                if (string.IsNullOrEmpty(searchWord) == false &&
                    SearchBlocks.Where(x => x.Field == searchWord).Count() <= 0)
                {
                    if (i >= _tmpSearchBlock.Count)
                    {
                        var vm = new SearchBlockViewModel(searchWord, PeekItemType.ThesaurusTerm);
                        vm.MasterThesaurusKey = strWords[i];

                        _tmpSearchBlock.Add(vm);
                        // Appending raises Add, which triggers the delayed move that keeps the
                        // main-text block last.
                        SearchBlocks.Insert(SearchBlocks.Count, vm);
                    }
                    else
                    {
                        _tmpSearchBlock[i].Field = searchWord;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception is logged with the method name as a prefix and is not rethrown.
            Utils.LogWrite(LogEventType.Error, "UpdateThesurusPill" + ex.Message);
        }
    }

    #endregion
}

/*
 * Drives a search bar: it holds the main search word, an ordered SearchBlocks list of block view
 * models (pills) and a set of toggles, most of which read and write fields of the shared options
 * singleton so that they persist. Commands built in the constructor route user actions to handlers
 * that add, edit, reorder, clear, disable or enable blocks, and many of these then call
 * ResultsViewModel.Instance.DoSearch. Editing a block follows a fixed order:
 * OnAddNewSearchBlock("New") or OnChangeSearchBlock sets CurEditBlock and IsEditMode, and then
 * "Add", "AddAndNew" or "Cancel" commits or drops it. New blocks go in at BlockPos, just after the
 * leading run of FavoriteSearch blocks, while thesaurus pills are appended and the main search
 * block is moved back to the end after each addition. Speech-to-text events reach SearchWord on
 * the UI thread, and the constructor publishes itself through the static Instance.
 */
using Avalonia.Controls;
using Avalonia.Media;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Interface;
using elvezo.Models;
using elvezo.Services;
using elvezo.Tcp;
using elvezo.ViewModels.Options;
using elvezo.ViewModels.Tools;
using elvezo.Views.Tools;
using Dock.Model.Mvvm.Controls;
using DynamicData;
using FluentAvalonia.UI.Controls;
using ReactiveUI;
using elvezo.MenuBinding;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using elvezo.ViewModels.Documents;
using elvezo.Model.Enum;

namespace elvezo.ViewModels.Tools
{
    public class SearchBarViewModel : Tool
    {
        /// <summary>
        /// Assigned as the last step of the constructor, so it stays null until one instance is
        /// built; the block enable and disable handlers below read IsLiveUpdateBlocks through it.
        /// </summary>
        public static SearchBarViewModel Instance;

        #region V2

        private bool _IsEnableSearchPanel = true;
        public bool IsEnableSearchPanel
        {
            get => _IsEnableSearchPanel;
            set => this.SetProperty<bool>(ref _IsEnableSearchPanel, value);
        }

        private bool _IsVisibleBackButton = false;
        public bool IsVisibleBackButton
        {
            get => _IsVisibleBackButton;
            set => this.SetProperty<bool>(ref _IsVisibleBackButton, value);
        }

        public ICommand SearchCommand { get; }
        public ICommand AddNewSearchBlockCommand { get; }
        public ICommand AddSearchResultsCommand { get; }
        public ICommand ClearSearchBlockCommand { get; }
        public ICommand DisableSearchBlockCommand { get; }
        public ICommand EnableSearchBlockCommand { get; }
        public ICommand FavoriteSearchBlockCommand { get; }
        public ICommand ExcludeSearchCommand { get; }
        public ICommand OptionCommand { get; }
        /// <summary>
        /// Exposes the shared tooltip service singleton so views can bind to it through this view
        /// model.
        /// </summary>
        public elvezo.MenuBinding.ToolTipService ToolTipService { get { return elvezo.MenuBinding.ToolTipService.Instance; } }

        #region ComboBox

        #region Field

        private bool _IsFieldDropDownOpen = false;
        /// <summary>
        /// Closing the field dropdown hands focus back to the block editor through
        /// OnGotFocusSearchBlock, which is invoked without a null check, so the view must assign
        /// that action before the dropdown can close.
        /// </summary>
        public bool IsFieldDropDownOpen
        {
            get => _IsFieldDropDownOpen;
            set
            {
                this.SetProperty<bool>(ref _IsFieldDropDownOpen, value);
                if (!value)
                {
                    OnGotFocusSearchBlock();
                }
            }
        }

        /// <summary>
        /// These actions are assigned from outside and called directly by setters and commands
        /// here, so each must be set before the code that calls it runs; OnAddNewSearchBlock calls
        /// SetFocusSearchBlockFieldAction, and the clear handlers call
        /// OnGotFocusSearchBoxWithClean.
        /// </summary>
        public System.Action OnGotFocusSearchBox;
        public System.Action OnGotFocusSearchBoxWithClean;
        public System.Action OnGotFocusSearchBlock;
        public System.Action SetFocusSearchBlockFieldAction;
        #endregion

        #region Condition
        private bool _IsConditionDropDownOpen = false;
        /// <summary>
        /// Works like IsFieldDropDownOpen: a false value returns focus to the block editor through
        /// the same OnGotFocusSearchBlock action.
        /// </summary>
        public bool IsConditionDropDownOpen
        {
            get => _IsConditionDropDownOpen;
            set
            {
                this.SetProperty<bool>(ref _IsConditionDropDownOpen, value);

                if (!value)
                {
                    OnGotFocusSearchBlock();
                }
            }

        }
        #endregion
        /// <summary>
        /// Counts the consecutive FavoriteSearch blocks at the start of SearchBlocks and stops at
        /// the first block of any other type. For [Fav, Fav, Header, Fav] it returns 2, and for an
        /// empty list it returns 0; callers use it as the insertion index for new blocks.
        /// </summary>
        public int BlockPos
        {
            get
            {
                int i = 0;
                foreach (var item in SearchBlocks)
                {
                    if (item.Type != PeekItemType.FavoriteSearch)
                    {
                        break;
                    }
                    i++;
                }
                return i;
            }
        }

        /// <summary>
        /// Counts the first contiguous run of ResultList blocks, wherever that run starts, and
        /// stops at the first other block after it. For [Fav, RL, RL, Header, RL] it returns 2, and
        /// with no result lists it returns 0.
        /// </summary>
        public int ResultListsPos
        {
            get
            {
                int i = 0;
                bool bFound = false;
                foreach (var item in SearchBlocks)
                {
                    if (item.Type == PeekItemType.ResultList)
                    {
                        i++;
                        bFound = true;
                    }
                    else if (bFound)
                    {
                        break;
                    }
                }
                return i;
            }
        }
        #endregion

        private SearchBlockViewModel _CurrentEditBlock = null;
        /// <summary>
        /// Only one block is highlighted at a time: the setter first returns the old block to its
        /// idle look (no border, 0.9 opacity, close button shown), then gives the new one a 1-pixel
        /// border, full opacity and a hidden close button. Assigning null only resets the old
        /// block.
        /// </summary>
        public SearchBlockViewModel CurEditBlock
        {
            get => _CurrentEditBlock;
            set
            {
                if (_CurrentEditBlock != null)
                {
                    _CurrentEditBlock.BorderThickness = new Avalonia.Thickness(0);
                    _CurrentEditBlock.Opacity = 0.9;
                    _CurrentEditBlock.IsVisibleCloseButton = true;
                }

                this.SetProperty<SearchBlockViewModel>(ref _CurrentEditBlock, value);
                if (value != null)
                {
                    value.IsVisibleCloseButton = false;
                    value.BorderThickness = new Avalonia.Thickness(1);
                    value.Opacity = 1;
                }
            }
        }

        private int _Height = 80;
        public int Height
        {
            get => _Height;
            set
            {
                _Height = value;
            }
        }

        private bool _IsVisibleOptionPanel = false;
        public bool IsVisibleOptionPanel
        {
            get => _IsVisibleOptionPanel;
            set
            {
                this.SetProperty<bool>(ref _IsVisibleOptionPanel, value);         
            }
        }

        /// <summary>
        /// Backed by a field of the cloud-pack options, which RefreshSearchBlocks also reads to
        /// decide whether to check cloud-pack blocks against the tree.
        /// </summary>
        public bool IsExcludeSearch
        {
            get => elvezoOptions.Instance.CPMOption.IsExcludeSearch;
            set
            {
                // A ref argument must be a field, so the options members passed to SetProperty
                // throughout this class are fields. The message broadcast here is also heard by
                // the constructor's subscription, which raises PropertyChanged, so a change made
                // elsewhere refreshes this binding too.
                this.SetProperty(ref elvezoOptions.Instance.CPMOption.IsExcludeSearch, value);
                MessageBus.Current.SendMessage(new elvezo.Models.Options.CPMOptionChangedMessage(), null);
            }
        }

        private ObservableCollection<SearchBlockViewModel> _SearchBlocks;
        public ObservableCollection<SearchBlockViewModel> SearchBlocks
        {
            get => _SearchBlocks;
            set
            {
                this.SetProperty<ObservableCollection<SearchBlockViewModel>>(ref _SearchBlocks, value);             
            }
        }

        /// <summary>
        /// Switching the thesaurus shows or hides the existing Thesaurus pills, rebuilds the pills
        /// for the current SearchWord, and sets the block panel's minimum height to 28 only when
        /// the version is V3, otherwise to 0.
        /// </summary>
        public bool IsThesaurus
        {
            get => elvezoOptions.Instance.SearchPanelOption.IsThesaurus;
            set
            {
                this.SetProperty(ref elvezoOptions.Instance.SearchPanelOption.IsThesaurus, value);
                foreach (var item in SearchBlocks)
                {
                    if (item.Type == PeekItemType.Thesaurus)
                    {
                        item.IsVisible = value;
                    }
                }

                // UpdateThesurusPill reads IsThesaurus, so it must run after the new value is
                // stored; with false it only removes the pills it added earlier and returns.
                UpdateThesurusPill(SearchWord);

                if (Version == VersionControl.V3)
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

        private string _SearchIconToolTip;
        public string SearchIconToolTip
        {
            get=> _SearchIconToolTip;
            set => this.SetProperty(ref _SearchIconToolTip, value);
        }

        /// <summary>
        /// The fields-button icon is shown only while deep character search is off. The status
        /// marks appear only once a search has already run in the main window.
        /// </summary>
        public bool IsDeepCharacterSearch
        {
            get => elvezoOptions.Instance.SearchPanelOption.IsDeepSearch;
            set
            {
                this.SetProperty(ref elvezoOptions.Instance.SearchPanelOption.IsDeepSearch, value);

                if (value == false)
                {
                    IsShowFieldsButtonIcon = true;
                    if (MainWindowViewModel.Instance.bSearched)
                    {
                        Utils.SetMark("Deep Char. Search Disabled:");
                    }
                }
                else
                {
                    IsShowFieldsButtonIcon = false;
                    if (MainWindowViewModel.Instance.bSearched)
                    {
                        Utils.SetMark("Deep Char. Search Enabled:");
                    }
                }

            }
        }

        public bool IsLiveUpdateBlocks
        {
            // Compares the enum by its underlying value, so for V0 and V1 this reads false
            // whatever the stored option says, while the setter still writes the option.
            get => Version > VersionControl.V1 ? elvezoOptions.Instance.SearchPanelOption.IsLiveUpdateBlocks : false;
            set
            {
                this.SetProperty(ref elvezoOptions.Instance.SearchPanelOption.IsLiveUpdateBlocks, value);
            }
        }

        /// <summary>
        /// Same version gate as IsLiveUpdateBlocks. When turned on with a non-empty SearchWord, the
        /// shared MainSearchBlock is added if the list lacks it; when turned off, it is removed.
        /// The word is copied into the block in both cases.
        /// </summary>
        public bool IsShowMainSearchText
        {
            get => Version > VersionControl.V1 ? elvezoOptions.Instance.SearchPanelOption.IsShowMainSearchText : false;
            set
            {
                this.SetProperty(ref elvezoOptions.Instance.SearchPanelOption.IsShowMainSearchText, value);
                MainSearchBlock.Word = SearchWord;
                if (value == true && SearchWord.Length > 0)
                {
                    if (SearchBlocks.Where(x => x.Type == PeekItemType.MainSearchBlock).FirstOrDefault() == null)
                    {
                        SearchBlocks.Add(MainSearchBlock);
                    }
                }
                else if (value == false)
                {
                    if (SearchBlocks.Where(x => x.Type == PeekItemType.MainSearchBlock).FirstOrDefault() != null)
                    {
                        SearchBlocks.Remove(MainSearchBlock);
                    }
                }
            }
        }


        public bool IsAutoComplete
        {
            get => Version > VersionControl.V1 ? elvezoOptions.Instance.SearchPanelOption.IsAutoComplete : false;
            set
            {
                this.SetProperty(ref elvezoOptions.Instance.SearchPanelOption.IsAutoComplete, value);
            }
        }

        #region Auto Complete List

        /// <summary>
        /// Seeded once from the saved autocomplete entries that are neither deleted nor disabled;
        /// RefreshAutoCompleteList rebuilds it with the same filter.
        /// </summary>
        private ObservableCollection<string> _AutoCompleteList = new (elvezoOptions.Instance.AutoCompleteOption.AutoCompleteList.Where(x=> !x.IsDelete && !x.IsDisable).Select(x=> x.Text));
        public ObservableCollection<string> AutoCompleteList
        {
            get => _AutoCompleteList;
            set => this.SetProperty(ref _AutoCompleteList, value);
        }

        #endregion

        public bool IsSpellCorrect
        {
            get => elvezoOptions.Instance.SearchPanelOption.IsSpellCorrect;
            set
            {
                this.SetProperty(ref elvezoOptions.Instance.SearchPanelOption.IsSpellCorrect, value);
            }
        }

        // ── Voice Search ──

        /// <summary>
        /// Whether the voice search feature is enabled in user settings.
        /// </summary>
        public bool IsVoiceSearchEnabled
        {
            get => elvezoOptions.Instance.SearchPanelOption.IsVoiceSearchEnabled;
            set
            {
                // Turning the feature on before the model exists starts the download dialog and
                // returns without storing true; DownloadVoiceModelAsync stores the value itself
                // once the model is ready. The call is not awaited, so the setter returns while
                // the dialog is still open.
                if (value && !elvezo.Services.SpeechToTextService.Instance.IsModelReady)
                {
                    // User is trying to turn on, but model is not downloaded — show download dialog
                    DownloadVoiceModelAsync();
                    return; // Don't set the toggle until model is ready
                }
                this.SetProperty(ref elvezoOptions.Instance.SearchPanelOption.IsVoiceSearchEnabled, value);
                OnPropertyChanged(nameof(IsVoiceMicVisible));
            }
        }

        /// <summary>
        /// Whether the mic button should be visible in the search bar.
        /// Requires both: user setting enabled AND model downloaded.
        /// </summary>
        public bool IsVoiceMicVisible => IsVoiceSearchEnabled && elvezo.Services.SpeechToTextService.Instance.IsModelReady;

        /// <summary>
        /// Exists only for the duration of one download: the dialog's Closed handler cancels it,
        /// and it is disposed and set back to null after the dialog returns.
        /// </summary>
        private System.Threading.CancellationTokenSource? _downloadCts;

        /// <summary>
        /// Runs the model download behind a progress dialog. The download runs on the thread pool
        /// and closes the dialog when InitializeModelAsync returns, while ShowAsync keeps this
        /// method waiting until the dialog closes by either path. After that the progress handler
        /// is detached and the setting is stored only if the model reports ready.
        /// </summary>
        private async System.Threading.Tasks.Task DownloadVoiceModelAsync()
        {
            var stt = elvezo.Services.SpeechToTextService.Instance;
            _downloadCts = new System.Threading.CancellationTokenSource();

            var dlg = new elvezo.Theme.UI.Controls.BHProgressDialog
            {
                Title = "Voice Search Setup",
                IsVisible = false,
                Content = $"Downloading offline voice recognition model ({elvezo.Services.SpeechToTextService.GetLanguageDisplayName(elvezo.Models.elvezoOptions.Instance.GeneralOption.Language)})...",
                SubContent = "This is a one-time download (~40 MB)",
                ProgressValue = 0,
                Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(226, 226, 226)),
                CloseButtonText = "Cancel",
            };

            // Wire progress to the dialog
            System.Action<int> progressHandler = (pct) =>
            {
                // Progress may arrive off the UI thread, so the dialog's values are updated
                // through the dispatcher.
                Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    dlg.ProgressValue = pct;
                    dlg.SubContent = $"Downloading... {pct}%";
                });
            };
            stt.OnModelDownloadProgress += progressHandler;

            // Closed fires both when the user cancels and when the download task closes the
            // dialog; checking IsModelReady tells the two apart, so a finished download is not
            // cancelled.
            dlg.Closed += (s, e) =>
            {
                // User clicked Cancel — cancel the download
                if (!stt.IsModelReady)
                {
                    _downloadCts?.Cancel();
                }
            };

            var ct = _downloadCts.Token;

            // Start download before showing dialog, close dialog when done
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                await stt.InitializeModelAsync(ct);
                Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    dlg.Close();
                });
            });

            // Returns only after the dialog closes, whether by the Cancel button or by the Close
            // call above.
            await dlg.ShowAsync();

            // Clean up progress handler
            stt.OnModelDownloadProgress -= progressHandler;
            _downloadCts?.Dispose();
            _downloadCts = null;

            // Only enable if model is actually ready
            if (!stt.IsModelReady)
            {
                // Download was cancelled or failed — don't toggle the setting
                OnPropertyChanged(nameof(IsVoiceSearchEnabled));
                return;
            }

            this.SetProperty(ref elvezoOptions.Instance.SearchPanelOption.IsVoiceSearchEnabled, true);
            OnPropertyChanged(nameof(IsVoiceMicVisible));
        }


        #region Search box button visibility    

        private bool _IsVisibleShowFieldsPanel = false;

        /// <summary>
        /// Controls whether the FieldsPanel should be rendered in the visual tree
        /// </summary>
        public bool IsVisibleShowFieldsPanel
        {
            get => _IsVisibleShowFieldsPanel;
            set => this.SetProperty(ref _IsVisibleShowFieldsPanel, value);
        }

        private bool _IsShowFieldsButtonIcon = true;
        public bool IsShowFieldsButtonIcon
        {
            get => _IsShowFieldsButtonIcon;
            set
            {
                this.SetProperty(ref _IsShowFieldsButtonIcon, value);
            }
        }

        #endregion

        private bool _IsEditMode;

        /// <summary>
        /// One shared instance is added to and removed from SearchBlocks by reference, so Contains
        /// and Remove work only because it is never replaced during those operations.
        /// </summary>
        private MainSearchBlockViewModel _MainSearchBlock = new MainSearchBlockViewModel("M", "", "", PeekItemType.MainSearchBlock);
        public MainSearchBlockViewModel MainSearchBlock
        {
            get { return _MainSearchBlock; }
            set
            {
                this.SetProperty(ref _MainSearchBlock, value);
            }
        }
        /// <summary>
        /// Edit mode can be entered only when Version is V1 or later by enum value; below that the
        /// field is forced to false. Entering adds the main search block when main-text display is
        /// on and SearchWord is non-empty; leaving removes it only when main-text display is off.
        /// </summary>
        public bool IsEditMode
        {
            get => _IsEditMode;
            set
            {
                if (Version>= VersionControl.V1)
                {
                    this.SetProperty(ref _IsEditMode, value);
                    if (value == true)
                    {
                        if (IsShowMainSearchText && SearchWord.Length > 0)
                        {
                            if (SearchBlocks.Where(x => x.Type == PeekItemType.MainSearchBlock).FirstOrDefault() == null)
                            {
                                SearchBlocks.Add(MainSearchBlock);
                            }
                        }
                       
                    }
                    else
                    {
                        if (IsShowMainSearchText is false)
                        {
                            SearchBlockViewModel exist = SearchBlocks.Where(x => x.Type == PeekItemType.MainSearchBlock).FirstOrDefault();
                            if (exist is not null)
                            {
                                SearchBlocks.Remove(exist);
                            }
                        }                     
                    }
                }
                else
                {
                    this.SetProperty(ref _IsEditMode, false);
                }              
            }
        }

        private string _SearchWord = "";
        /// <summary>
        /// Thesaurus pills follow the typed word only outside edit mode. An empty word also empties
        /// the main block and removes it from SearchBlocks. The setter calls value.Length, so the
        /// word must not be null.
        /// </summary>
        public string SearchWord
        {
            get => _SearchWord;
            set
            {
                this.SetProperty(ref _SearchWord, value);
                if (!IsEditMode)
                {
                    UpdateThesurusPill(value);
                }
                if (value.Length == 0)
                {
                    MainSearchBlock.Word = "";
                    if (SearchBlocks.Where(x => x.Type == PeekItemType.MainSearchBlock).FirstOrDefault() != null)
                    {
                        SearchBlocks.Remove(MainSearchBlock);
                    }
                }
            }
        }

        /// <summary>
        /// Read from the main window view model at construction, so that instance must already
        /// exist before this one is built.
        /// </summary>
        private VersionControl _Version = MainWindowViewModel.Instance.Version;
        public VersionControl Version
        {
            get => _Version;
            set
            {
                this.SetProperty(ref _Version, value);
            }
        }

        /// <summary>
        /// Version is assigned first because the IsEditMode and IsThesaurus setters used below
        /// branch on it. V3 reloads the saved blocks and both thesaurus lists; V2 reloads the saved
        /// blocks and turns the thesaurus off; V1 and V4 empty the block list and turn off
        /// autocomplete, edit mode and thesaurus; V0 does the same and also turns off deep
        /// character search and spell correction.
        /// </summary>
        public void UpdateVersion(VersionControl version)
        {
            Version = version;
            InitFields();
            if (version == VersionControl.V3)
            {
                ReloadSearchBlock(false);
                InitInternalThesaurus();
                InitUserThesaurus();
            }
            else if (version == VersionControl.V2)
            {
                ReloadSearchBlock(false);
                IsThesaurus = false;
            }
            else if (version == VersionControl.V1)
            {
                ReloadSearchBlock(true);
                IsAutoComplete = false;
                IsEditMode = false;
                IsThesaurus = false;
            }
            else if (version == VersionControl.V4)
            {
                ReloadSearchBlock(true);
                IsAutoComplete = false;
                IsEditMode = false;
                IsThesaurus = false;
            }
            else if (version == VersionControl.V0)
            {
                ReloadSearchBlock(true);
                IsAutoComplete = false;
                IsEditMode = false;
                IsThesaurus = false;
                IsDeepCharacterSearch = false;
                IsSpellCorrect = false;
            }
        }

        private Control _TargetControl;
        public Control TargetControl
        {
            get => _TargetControl;
            set => this.SetProperty<Control>(ref _TargetControl, value);
        }

        /// <summary>
        /// Showing the fields panel also turns on the main window's overlay, and hiding it turns
        /// the overlay off.
        /// </summary>
        private bool _IsVisibleFieldsPanel = false;
        public bool IsVisibleFieldsPanel
        {
            get => _IsVisibleFieldsPanel;
            set
            {
                this.SetProperty<bool>(ref _IsVisibleFieldsPanel, value);
                MainWindowViewModel.Instance.IsVisibleOverlay = value;
            }
        }

        /// <summary>
        /// Filled by InitFields with the searchable field names, without group fields and with
        /// subcategory placed right after category.
        /// </summary>
        public IList<string> Fields { get; set; }

        private IList<string> _Conditions;
        public IList<string> Conditions
        {
            get => _Conditions;
            set
            {
                this.SetProperty(ref _Conditions, value);    
            }
        }

        private double _SearBlockPanelMinHeight = 0;
        public double SearBlockPanelMinHeight
        {
            get => _SearBlockPanelMinHeight;
            set { this.SetProperty(ref _SearBlockPanelMinHeight, value); }
        }

        public ICommand MicCommand { get; }

        private bool _IsListening;
        public bool IsListening
        {
            get => _IsListening;
            set => this.SetProperty(ref _IsListening, value);
        }

        /// <summary>
        /// Computed on read with no notification of its own; the listening handler in the
        /// constructor raises PropertyChanged for it after it updates IsListening.
        /// </summary>
        public string SearchBoxWatermark => _IsListening ? "Listening..." : "";

        public ICommand SearchFieldStatusCommand { get; }
        public ICommand ShowOptionsPanelCommand { get; }
        public ICommand SearchHistoryCommand { get; }
        public ICommand ChooseFieldCommand { get; }
        public ICommand ChangeFontSizeCommand { get; }   
        /// <summary>
        /// Maps each field name to whether the main search looks in it; it lives in the options so
        /// the choice persists, and GetSearchFields returns the keys whose value is true.
        /// </summary>
        public ObservableDictionary<string, bool> SearchFieldCheckList
        {
            get => elvezoOptions.Instance.SearchPanelOption.SearchCheckedFields;
            set { this.SetProperty(ref elvezoOptions.Instance.SearchPanelOption.SearchCheckedFields, value); }
        }

        /// <summary>
        /// Rebuilt by InitFields with one entry for each field that has a key in
        /// SearchFieldCheckList; the check-all, minimal and reset-default handlers change only the
        /// entries' IsVisible flags.
        /// </summary>
        private ObservableCollection<SearchBarHeaderOptionViewModel> _FieldItems = new();
        public ObservableCollection<SearchBarHeaderOptionViewModel> FieldItems
        {
            get => _FieldItems;
            set => this.SetProperty(ref _FieldItems, value);
        }

        private ObservableCollection<ThesaurusViewModel> _UserThesaurus = new();
        public ObservableCollection<ThesaurusViewModel> UserThesaurus
        {
            get => _UserThesaurus;
            set => this.SetProperty(ref _UserThesaurus, value);
        }

        private ObservableCollection<ThesaurusViewModel> _InternalThesaurus = new();
        public ObservableCollection<ThesaurusViewModel> InternalThesaurus
        {
            get => _InternalThesaurus;
            set => this.SetProperty(ref _InternalThesaurus, value);
        }
        public ICommand CheckAllCommand { get; }   
        public ICommand MinimalCommand { get; }       
        public ICommand ResetDefaultCommand { get; }

        public int MainSearchBoxFontSize
        {
            get => elvezoOptions.Instance.SearchPanelOption.MainSearhBoxFontSize;
            set { this.SetProperty(ref elvezoOptions.Instance.SearchPanelOption.MainSearhBoxFontSize, value); }
        }

        public int _MainSearchBoxFontSize = elvezoOptions.Instance.SearchPanelOption.MainSearhBoxFontSize;

        /// <summary>
        /// Clears all three size radio flags so that the following UpdateFontSizeStatus call leaves
        /// exactly one of them checked.
        /// </summary>
        private void ResetFontSize()
        {
            IsCheckedFontSizeNormal = false;
            IsCheckedFontSizeLarger = false;
            IsCheckedFontSizeLargest = false;
        }

        private bool _IsCheckedFontSizeNormal = false;
        public bool IsCheckedFontSizeNormal
        {
            get=> _IsCheckedFontSizeNormal;
            set => this.SetProperty(ref _IsCheckedFontSizeNormal, value);
        }

        private bool _IsCheckedFontSizeLarger = false;
        public bool IsCheckedFontSizeLarger
        {
            get => _IsCheckedFontSizeLarger;
            set => this.SetProperty(ref _IsCheckedFontSizeLarger, value);
        }

        private bool _IsCheckedFontSizeLargest = false;
        public bool IsCheckedFontSizeLargest
        {
            get => _IsCheckedFontSizeLargest;
            set => this.SetProperty(ref _IsCheckedFontSizeLargest, value);
        }

        /// <summary>
        /// SearchBlocks stays null until it is created further down, so no setter that reads it may
        /// run before that point; the speech handlers only queue work on the dispatcher and so run
        /// later.
        /// </summary>
        public SearchBarViewModel()
        {
            // A plain click passes false to step back through the search history.
            SearchHistoryCommand = ReactiveCommand.Create(() =>
            {
                // Cmd/Ctrl + click goes forward (try to recover undone steps)
                if (Utils.IsCtrlOrCMDKeyDown())
                {
                    ResultsViewModel.Instance.BackSearchHistory(true);
                }
                else
                {
                    ResultsViewModel.Instance.BackSearchHistory(false);
                }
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
            ExcludeSearchCommand = ReactiveCommand.Create(() =>
            {
                IsExcludeSearch = !IsExcludeSearch;
            });
            // The parameter goes through int.Parse, so the view must pass a numeric string, and a
            // non-numeric one makes the command throw; the radio flags are then reset and set
            // again from the new size.
            ChangeFontSizeCommand = ReactiveCommand.Create<string>((fontsize) => 
            {
                MainSearchBoxFontSize = int.Parse(fontsize);
                ResetFontSize();
                UpdateFontSizeStatus();
            });
            // Sets the initial radio flag from the stored size; all three start false, so no reset
            // is needed here.
            UpdateFontSizeStatus();
            // From V1 onwards by enum value the options panel opens; older versions skip it and go
            // straight to the field chooser.
            OptionCommand = ReactiveCommand.Create(() =>
            {
                if (Version >= VersionControl.V1)
                {
                    IsVisibleOptionPanel = true;
                }
                else
                {
                    OnChooseFields();
                }
            });

            MicCommand = ReactiveCommand.Create(OnMicToggle);

            var stt = SpeechToTextService.Instance;
            // Each partial result replaces SearchWord, which also runs the setter's thesaurus and
            // main-block updates as the user speaks.
            stt.OnPartialResult += (text) =>
            {
                Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    SearchWord = text;
                });
            };
            // The final phrase becomes the search word and a search runs right away; IsPSESearch
            // is set to true only around this one DoSearch call and reset to false afterwards.
            stt.OnSearchTriggered += (text) =>
            {
                Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    SearchWord = text;
                    ResultsViewModel.Instance.IsPSESearch = true;
                    ResultsViewModel.Instance.DoSearch();
                    ResultsViewModel.Instance.IsPSESearch = false;
                });
            };
            stt.OnReset += () =>
            {
                Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    SearchWord = "";
                });
            };
            // IsListening is stored first so that the recomputed SearchBoxWatermark reads the new
            // state.
            stt.OnListeningChanged += (listening) =>
            {
                Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    IsListening = listening;
                    OnPropertyChanged(nameof(SearchBoxWatermark));
                });
            };
            stt.OnError += (errorMsg) =>
            {
                Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    elvezo.Helper.Utils.LogWrite(LogEventType.Warning, errorMsg);
                });
            };
            // Pre-load model in background if voice search is enabled
            if (IsVoiceSearchEnabled && !stt.IsModelReady)
            {
                System.Threading.Tasks.Task.Run(async () =>
                {
                    await stt.InitializeModelAsync();
                    if (stt.IsModelReady)
                    {
                        // Notify UI so mic button appears
                        Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            OnPropertyChanged(nameof(IsVoiceMicVisible));
                        });
                    }
                });
            }

            InitFields();

            SearchBlocks = new ObservableCollection<SearchBlockViewModel>();
            // Every added block other than the main one starts a one-shot 100 ms timer that
            // removes and re-adds the main block, keeping it last. The timer fires on a pool
            // thread, so the move is posted to the main thread scheduler; re-adding the main block
            // raises an Add that returns early, so the move does not trigger itself again.
            SearchBlocks.CollectionChanged += (ss, ee) =>
            {
                if (ee.Action == NotifyCollectionChangedAction.Add)
                {
                    if (ee.NewItems.Count > 0)
                    {
                        if (ee.NewItems[0] is MainSearchBlockViewModel)
                        {
                            return;
                        }
                    }
                    // Adjusting to the last block position
                    System.Timers.Timer timer = new System.Timers.Timer();
                    timer.AutoReset = false;
                    timer.Interval = 100;
                    timer.Elapsed += (sss, eee) =>
                    {
                        Observable.Start(() =>
                        {
                            SearchBlockViewModel mblock = SearchBlocks.Where(x => x is MainSearchBlockViewModel).FirstOrDefault();
                            if (mblock != null)
                            {
                                SearchBlocks.Remove(mblock);
                                SearchBlocks.Add(mblock);
                            }
                        }, RxApp.MainThreadScheduler);
                    };
                    timer.Start();                   
                }
            };
            // At construction only V3 loads the saved blocks and thesaurus lists; other versions
            // start with an empty list until UpdateVersion runs.
            if (Version == VersionControl.V3)
            {
                ReloadSearchBlock(false);
                InitInternalThesaurus();
                InitUserThesaurus(); 
            }

            if (IsDeepCharacterSearch == false)
            {
                IsShowFieldsButtonIcon = true;
            }
            else
            {
                IsShowFieldsButtonIcon = false;
            }

            // Same rule as the IsThesaurus setter: the 28-pixel minimum height applies only to V3
            // with the thesaurus on.
            if (IsThesaurus && Version == VersionControl.V3)
            {
                SearBlockPanelMinHeight = 28;
            }
            else
            {
                SearBlockPanelMinHeight = 0;
            }

            SearchIconToolTip = "Hold " + (elvezo.Helper.Utils.IsMacOS() ? "CMD" : "Ctrl") + " and click icon to toggle Search Modes";
            Instance = this;

            // Keeps IsExcludeSearch bound views in step when another component changes the
            // cloud-pack option and broadcasts the same message.
            MessageBus.Current.Listen<elvezo.Models.Options.CPMOptionChangedMessage>()
               .Subscribe(_ => OnPropertyChanged(nameof(IsExcludeSearch)));
        }

        /// <summary>
        /// Sets only one flag to true and clears none: 14 maps to Normal, 17 to Larger, and any
        /// other size to Largest, so callers clear the flags first.
        /// </summary>
        private void UpdateFontSizeStatus()
        {
            if(MainSearchBoxFontSize == 14)
            {
                IsCheckedFontSizeNormal = true;
            }
            else if(MainSearchBoxFontSize == 17)
            {
                IsCheckedFontSizeLarger = true;
            }
            else
            {
                IsCheckedFontSizeLargest = true;
            }
        }

        #region Keyboard
        /// <summary>
        /// Scans SearchBlocks from pos, forwards or backwards, for the first FavoriteSearch block
        /// that is not disabled and returns its index, or -1. For [Fav(disabled), Header, Fav] a
        /// forward scan from 0 returns 2; a forward start at or past Count, or a backward start
        /// below 0, returns -1 at once.
        /// </summary>
        private int FindFavoriteSearchBlock(int pos, bool isNext = true)
        {
            if (isNext)
            {
                for (; pos < SearchBlocks.Count; pos++)
                {
                    var item = SearchBlocks[pos];
                    if (item.Type == PeekItemType.FavoriteSearch && item.IsDisabled == false)
                    {
                        return pos;
                    }
                }
            }
            else
            {
                while (pos >= 0)
                {
                    var item = SearchBlocks[pos];
                    if (item.Type == PeekItemType.FavoriteSearch && item.IsDisabled == false)
                    {
                        return pos;
                    }
                    pos--;
                }
            }
            return -1;
        }
        /// <summary>
        /// With nothing being edited, opens the first enabled favourite block. Otherwise it commits
        /// the current edit through the "Add" command and opens the next enabled favourite after
        /// it; when none follows, it commits and moves focus back to the main search box. A new,
        /// unsaved block has index -1, so its search starts from 0.
        /// </summary>
        public void NextSearchBlock()
        {
            if (CurEditBlock == null)
            {
                if (SearchBlocks.Count > 0)
                {
                    int i = FindFavoriteSearchBlock(0);
                    if (i >= 0)
                    {
                        SearchBlocks[i].EditModeCommand.Execute(null);
                    }
                }
            }
            else
            {
                int pos = SearchBlocks.IndexOf(CurEditBlock);
                int i = FindFavoriteSearchBlock(pos + 1);
                if (i >= 0)
                {
                    AddNewSearchBlockCommand.Execute("Add");
                    SearchBlocks[i].EditModeCommand.Execute(null);
                }
                else
                {
                    AddNewSearchBlockCommand.Execute("Add");
                    // Focus returns after a 50 ms wait on the task pool, and the focus call itself
                    // is posted back to the main thread scheduler because it touches the view.
                    Observable.Start(async () =>
                    {
                        await Task.Delay(50);
                        Observable.Start(() =>
                        {
                            OnGotFocusSearchBox();
                        }, RxApp.MainThreadScheduler);

                    }, RxApp.TaskpoolScheduler);
                }
            }
        }

        /// <summary>
        /// Mirror of NextSearchBlock that scans backwards. For a new, unsaved block IndexOf gives
        /// -1, so the scan starts at -2, finds nothing, commits the block and returns focus to the
        /// main box.
        /// </summary>
        public void PrevSearchBlock()
        {
            if (CurEditBlock == null)
            {
                if (SearchBlocks.Count > 0)
                {
                    int i = FindFavoriteSearchBlock(SearchBlocks.Count - 1, false);
                    if (i >= 0)
                    {
                        SearchBlocks[i].EditModeCommand.Execute(null);
                    }
                }
            }
            else
            {
                int pos = SearchBlocks.IndexOf(CurEditBlock);
                int i = FindFavoriteSearchBlock(pos - 1, false);
                if (i >= 0)
                {
                    AddNewSearchBlockCommand.Execute("Add");
                    SearchBlocks[i].EditModeCommand.Execute(null);
                }
                else
                {
                    AddNewSearchBlockCommand.Execute("Add");
                    Observable.Start(async () =>
                    {
                        await Task.Delay(50);
                        Observable.Start(() =>
                        {
                            OnGotFocusSearchBox();
                        }, RxApp.MainThreadScheduler);

                    }, RxApp.TaskpoolScheduler);
                }
            }
        }

        #endregion

        /// <summary>
        /// Adds the main block with the current word only when main-text display is on and the word
        /// is non-empty; the word is refreshed even when the block is already in the list.
        /// </summary>
        public void AddMainSearchBlock()
        {
            if(IsShowMainSearchText && SearchWord.Length > 0)
            {
                MainSearchBlock.Word = SearchWord;
                if (SearchBlocks.Where(x => x.Type == PeekItemType.MainSearchBlock).FirstOrDefault() == null)
                {
                    SearchBlocks.Add(MainSearchBlock);
                }
            }
        }

        #region Searchbar - header search fields

        /// <summary>
        /// Builds the field lists from the result-list header options: it drops names the data
        /// service marks as visible headers for the main window's version, names starting with
        /// "user", and then sorts them. Fields also drops "group" names, but the check list and
        /// FieldItems are built from the unfiltered list.
        /// </summary>
        private void InitFields()
        {
            //get the visible fields list
            var fields = elvezoOptions.Instance.ResultListHeaderOption.HeaderOptions
                    .Select(x => x.Name)
                    .Where(x => !GeneralDataService.ContainsInVisibleHeader(x))
                    .OrderBy(x => x)
                    .ToList();

            fields = fields.Where(x => !GeneralDataService.ContainsInVisibleHeaderForVersion(MainWindowViewModel.Instance.Version, x) && !x.StartsWith("user")).ToList();

            //remove group
            Fields = new List<string>(fields.Where(x => !x.StartsWith("group")));

            //categories and subcategories are different rows
            var tmp1 = Fields.Where(x => x == "category").FirstOrDefault();
            var tmp2 = Fields.Where(x => x == "subcategory").FirstOrDefault();
            // Moves subcategory right after category. Sorted [category, description, filename,
            // subcategory] becomes [category, subcategory, description, filename].
            if(tmp1 != null && tmp2 != null)
            {
                int pos = Fields.IndexOf(tmp1);
                Fields.Remove(tmp2);
                Fields.Insert(pos + 1, tmp2);
            }

            //init conditions
            Conditions = new List<string>(GeneralDataService.TextFieldConditions);

            //init search box header fields
            if (SearchFieldCheckList == null)
            {
                SearchFieldCheckList = new ObservableDictionary<string, bool>();
                foreach (var item in fields)
                {
                    SearchFieldCheckList.Add(item, false);
                    if (IsDefaultField(item))
                    {
                        SearchFieldCheckList[item] = true;
                    }
                }
            }

            FieldItems.Clear();
            foreach (var item in fields)
            {
                if (SearchFieldCheckList.ContainsKey(item))
                {
                    FieldItems.Add(new SearchBarHeaderOptionViewModel()
                    {
                        Name = item,
                        IsVisible = SearchFieldCheckList[item]
                    });
                }
            }
        }

        /// <summary>
        /// Closes the options panel, takes the anchor control from the search bar view, and opens
        /// the fields panel, which also raises the main window's overlay.
        /// </summary>
        private void OnChooseFields()
        {
            IsVisibleOptionPanel = false;
            TargetControl = SearchBarView.Instance.GetTargetControl();
            IsVisibleFieldsPanel = true;
        }
        #endregion

        /// <summary>
        /// Empties the list and, unless isClear is true, rebuilds it from the saved blocks,
        /// skipping any whose Id is already present. RefreshSearchBlocks then drops blocks whose
        /// tree node is gone or renamed, so saved blocks can disappear here.
        /// </summary>
        public void ReloadSearchBlock(bool isClear = false)
        {
            SearchBlocks.Clear();

            if (isClear == false)
            {
                //read the user opion settings to init Search Blocks
                if (elvezoOptions.Instance.SearchPanelOption.SearchBlocks != null)
                {
                    foreach (var item in elvezoOptions.Instance.SearchPanelOption.SearchBlocks)
                    {
                        var newItem = new SearchBlockViewModel(item);
                        if (ExistsSameBlock(newItem))
                        {
                            continue;
                        }

                        SearchBlocks.Add(newItem);
                    }
                }
            }

            RefreshSearchBlocks();
        }

        #region OnSearch
        /// <summary>
        /// bSearched is set only on the plain path, so a Ctrl/Cmd toggle before the first search
        /// changes the mode without running a search.
        /// </summary>
        private void OnSearch()
        {
            if (Utils.IsCtrlOrCMDKeyDown())
            {
                // When Ctrl/Cmd is pressed, toggle Deep Character Search
                IsDeepCharacterSearch = !IsDeepCharacterSearch;

                // If we've already searched, run another search to apply the toggle
                if (MainWindowViewModel.Instance.bSearched)
                {
                    ResultsViewModel.Instance.DoSearch();
                }
            }
            else
            {
                // Normal search
                ResultsViewModel.Instance.DoSearch();
                MainWindowViewModel.Instance.bSearched = true;
            }
        }

        /// <summary>
        /// Starting to listen first empties the search word and pauses the sound player; the
        /// service's listening event then updates IsListening and the watermark.
        /// </summary>
        private void OnMicToggle()
        {
            var stt = SpeechToTextService.Instance;
            if (stt.IsListening)
            {
                stt.StopListening();
            }
            else
            {
                SearchWord = "";
                elvezo.Services.SoundPlayer.Instance.Pause();
                stt.StartListening();
            }
        }

        /// <summary>
        /// Re-populate AutoCompleteList from the current AutoCompleteOption.
        /// </summary>
        public void RefreshAutoCompleteList()
        {
            AutoCompleteList.Clear();
            AutoCompleteList = new ObservableCollection<string>(
                elvezoOptions.Instance.AutoCompleteOption.AutoCompleteList
                    .Where(x => !x.IsDelete && !x.IsDisable)
                    .Select(x => x.Text));
        }

        #endregion

        #region V3
        
        /// <summary>
        /// Entries get sequential Ids starting at 1 in the order the service returns them. Entries
        /// on the saved disable list are kept but marked unselected, and any pill they already
        /// produced is removed.
        /// </summary>
        private void InitInternalThesaurus()
        {
            InternalThesaurus.Clear();

            int i = 1;
            foreach (var item in GeneralDataService.GetInternalThesaurus())
            {
                item.Id = i++;
                ThesaurusViewModel vm = new ThesaurusViewModel(item);
                if (elvezoOptions.Instance.ThesaurusOption.InternalDisableList.Contains(vm.ToString()))
                {
                    vm.IsSelected = false;
                    RemoveThesaurusPill(vm.ToString());
                }
                InternalThesaurus.Add(vm);
            }
        }

        /// <summary>
        /// Each user entry is wrapped in its own try block, so one entry that fails to load is
        /// logged and skipped while the rest still load.
        /// </summary>
        public void InitUserThesaurus()
        {
            elvezo.Helper.Utils.LogWrite(LogEventType.Information, $"User Thesaurus Reading...");

            UserThesaurus.Clear();
            foreach (var item in elvezoOptions.Instance.ThesaurusOption.UserList)
            {
                try
                {
                    UserThesaurus.Add(new ThesaurusViewModel(item));
                }
                catch (Exception ex)
                {
                    elvezo.Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
                }
            }


            elvezo.Helper.Utils.LogWrite(LogEventType.Information, $"User Thesaurus Finished!");
        }

        /// <summary>
        /// Groups entries by their match rank for the word, looks only at the highest rank, and
        /// returns the first entry in that group if it is selected, else an empty string; rank 0
        /// counts as no match. User entries are added before internal ones, so a user entry wins a
        /// tie. Example: user rank 2 and internal ranks 2 and 3 give keys [3, 2], so the rank-3
        /// internal entry is returned if selected; if it is not, the result is empty even though
        /// the rank-2 user entry is selected.
        /// </summary>
        public string SearchThesaurus(string word)
        {
            if (string.IsNullOrEmpty(word) is false)
            {
                Dictionary<int, List<ThesaurusViewModel>> all = new Dictionary<int, List<ThesaurusViewModel>> { };
                foreach (var item in UserThesaurus)
                {
                    int rank = item.GetEqualRank(word);
                    if (!all.ContainsKey(rank))
                    {
                        all.Add(rank, new List<ThesaurusViewModel> { item });
                    }
                    else
                    {
                        all[rank].Add(item);
                    }
                }
                if (elvezoOptions.Instance.ThesaurusOption.IsInternalDisable is false)
                {
                    foreach (var item in InternalThesaurus)
                    {
                        int rank = item.GetEqualRank(word);
                        if (!all.ContainsKey(rank))
                        {
                            all.Add(rank, new List<ThesaurusViewModel> { item });
                        }
                        else
                        {
                            all[rank].Add(item);
                        }
                    }
                }
                var keys = all.Keys.OrderByDescending(x => x).ToList();
                if (keys.Count > 0 && keys[0] != 0 && all[keys[0]][0].IsSelected == true)
                {
                    return all[keys[0]][0].ToString();
                }
            }
            return "";
        }
        /// <summary>
        /// The parameter is lowercased, so any casing of "thesaurus" or "autocomplete" opens that
        /// options page; any other value only closes the options panel.
        /// </summary>
        private void OnShowOptionsPanel(string param)
        {
            if (param.ToLower() == "thesaurus")
            {
                elvezoOptions.Instance.MainOption.LastOpenedOptionTab = elvezo.Models.Options.OptionTabs.Thesaurus;
                elvezoFactory.Instance.ShowOptionsPage();
                // Navigate to the specific Thesaurus option view
                elvezo.Views.Documents.OptionsView.Instance?.OptionNavigate(typeof(elvezo.Views.Options.ThesaurusOptionView));
            }
            else if(param.ToLower() == "autocomplete")
            {
                elvezoOptions.Instance.MainOption.LastOpenedOptionTab = elvezo.Models.Options.OptionTabs.AutoComplete;
                elvezoFactory.Instance.ShowOptionsPage();
                // Navigate to the specific AutoComplete option view
                elvezo.Views.Documents.OptionsView.Instance?.OptionNavigate(typeof(elvezo.Views.Options.AutoCompleteOptionView));
            }

            IsVisibleOptionPanel = false;
        }

        public void ChangeSearchBlockBackground()
        {
            foreach(var item in SearchBlocks)
            {
                item.ChangeBackground();
            }
        }
        #endregion

        /// <summary>
        /// This section to refresh all the search block items whether they exist on the navigation tree
        /// </summary>
        public void RefreshSearchBlocks()
        {
            var headers = SearchBlocks.Where(x => x.Type == PeekItemType.Header).ToList();
            var groups = SearchBlocks.Where(x => x.Type == PeekItemType.Group).ToList();
            var cloudPacks = SearchBlocks.Where(x => x.Type == PeekItemType.CloudPack).ToList();

            foreach (var item in headers)
            {
                var tmp = NodeTreeViewModel.Instance.Imports.Children.Where(x => x.Id == item.Id).FirstOrDefault();
                if (tmp is null || tmp.Title != item.Field)
                {
                    SearchBlocks.Remove(item);
                }
            }

            foreach (var item in groups)
            {
                var tmp = NodeTreeViewModel.Instance.Groups.Children.Where(x => x.Id == item.Id).FirstOrDefault();
                if (tmp is null || tmp.Title != item.Field)
                {
                    SearchBlocks.Remove(item);
                }
            }

            // Cloud-pack blocks are checked against the tree only while the exclude-search option
            // is off.
            if (!elvezoOptions.Instance.CPMOption.IsExcludeSearch)
            {
                foreach (var item in cloudPacks)
                {
                    var tmp = NodeTreeViewModel.Instance.CloudPacks.Children.Where(x => x.Id == item.Id).FirstOrDefault();
                    if (tmp is null || tmp.Title != item.Field)
                    {
                        SearchBlocks.Remove(item);
                    }
                }
            }
        }

        /// <summary>
        /// Marks every given field as searched, adding unknown names; it never unchecks fields.
        /// When blocks are passed, the favourite blocks are replaced in both the view list and the
        /// saved options, or with isAddAllBlock every block is replaced, and the result is pruned
        /// against the tree and saved.
        /// </summary>
        public void SetSearchFields(IList<string> fields, List<SearchBlockViewModel> searchBlocks = null, bool isAddAllBlock = false)
        {
            foreach (var item in fields)
            {
                if (SearchFieldCheckList.ContainsKey(item))
                {
                    SearchFieldCheckList[item] = true;
                }
                else
                {
                    SearchFieldCheckList.Add(item, true);
                }
            }

            if (searchBlocks != null)
            {
                //clear history search
                SearchBlocks.RemoveMany(SearchBlocks.Where(x => x.Type == PeekItemType.FavoriteSearch));
                elvezoOptions.Instance.SearchPanelOption.SearchBlocks.RemoveMany(elvezoOptions.Instance.SearchPanelOption.SearchBlocks.Where(x => x.Type == PeekItemType.FavoriteSearch));

                List<SearchBlockViewModel> newSearchBlocks = searchBlocks.Where(x => x.Type == PeekItemType.FavoriteSearch).ToList();
                
                if(isAddAllBlock)
                {
                    newSearchBlocks = searchBlocks;
                    SearchBlocks.Clear();
                    elvezoOptions.Instance.SearchPanelOption.SearchBlocks.Clear();
                }

                //reset history 
                foreach (var item in newSearchBlocks)
                {
                    // Each favourite lengthens the leading run, so BlockPos keeps their order.
                    // From [Header] with incoming favourites [A, B]: A is inserted at 0, giving
                    // [A, Header], then B at 1, giving [A, B, Header].
                    var vm = new SearchBlockViewModel(item.SearchBlock);

                    if (SearchBlocks.Count == 0 || BlockPos == SearchBlocks.Count)
                    {
                        SearchBlocks.Add(vm);
                    }
                    else
                    {
                        SearchBlocks.Insert(BlockPos, vm);
                    }

                    elvezoOptions.Instance.SearchPanelOption.AddSearchBlock(item.SearchBlock);
                }
                
                RefreshSearchBlocks();

                elvezoOptions.Instance.SaveSearchPanelOption();
            }
        }

        /// <summary>
        /// Leaves exactly one field checked when the name is known, or none when it is not, then
        /// sets the word, which also updates the thesaurus pills, and runs the search.
        /// </summary>
        public void SetSearchFieldAndValue(string field, string value)
        {
            foreach (var item in SearchFieldCheckList.Keys)
            {
                SearchFieldCheckList[item] = false;
            }

            if(SearchFieldCheckList.ContainsKey(field))
            {
                SearchFieldCheckList[field] = true;
            }
            SearchWord = value;

            ResultsViewModel.Instance.DoSearch();
        }

        /// <summary>
        /// Returns the checked field names in the dictionary's key order; an empty list means no
        /// field is checked.
        /// </summary>
        public IList<string> GetSearchFields()
        {
            var fields = new List<string>();
            foreach (var item in SearchFieldCheckList.Keys)
            {
                if (SearchFieldCheckList[item])
                {
                    fields.Add(item);
                }
            }

            return fields;
        }

        #region A. / B. Check All / Reset default 
        private void OnCheckAll()
        {
            foreach (var item in FieldItems)
            {
                item.IsVisible = true;
            }
        }

        /// <summary>
        /// Leaves only filename and description visible.
        /// </summary>
        private void OnMinimal()
        {
            foreach (var item in FieldItems)
            {
                item.IsVisible = false;
                if(item.Name == "filename" || item.Name == "description")
                {
                    item.IsVisible = true;
                }
            }
        }

        /// <summary>
        /// Restores the same seven defaults that InitFields uses when it seeds a new check list.
        /// </summary>
        private void OnResetDefault()
        {
            foreach (var item in FieldItems)
            {
                item.IsVisible = false;
                if (IsDefaultField(item.Name))
                {
                    item.IsVisible = true;
                }
            }
        }

        /// <summary>
        /// Expects one of the exact strings "CheckAll", "Minimal" or "ResetDefault"; any other
        /// value does nothing, and only the reset shows a confirmation message.
        /// </summary>
        private void OnSearchFieldStatus(string param)
        {
            if(param == "CheckAll")
            {
                OnCheckAll();
            }
            else if(param == "Minimal")
            {
                OnMinimal();
            }
            else if(param == "ResetDefault")
            {
                OnResetDefault();
                Utils.ShowInfoMessage(LogEventType.Success, "Main Search [fields] Reset:", $"The search [fields] were just reset back to the default choices.");
            }
        }

        private bool IsDefaultField(string field)
        {
            if (field == "filename" ||
                field == "description" ||
                field == "subcategory" ||
                field == "category" ||
                field == "keywords" || 
                field == "comments" ||
                field == "notes"
                )
            {
                return true;
            }
            return false;
        }

        #endregion

        /// <summary>
        /// Blocks count as the same when their Id matches; field, word and type are not compared.
        /// </summary>
        private bool ExistsSameBlock(SearchBlockViewModel block)
        {
            foreach (var item in SearchBlocks)
            {
                if (item.Id == block.Id)
                    return true;
            }
            return false;
        }

        #region Option Menu
        public void OnClearSearchText()
        {
            OnGotFocusSearchBoxWithClean();
        }

        /// <summary>
        /// Leaves edit mode first and waits 100 ms before anything else. With blocks present it
        /// asks for confirmation, then empties the word of every block in both the view list and
        /// the saved options, keeping the blocks. If the user declines, it returns without
        /// refocusing; with no blocks it only refocuses and empties the search box.
        /// </summary>
        public async void OnClearSearchValueAndKeepBlocks()
        {
            if (IsEditMode)
            {
                IsEditMode = false;
            }
            await Task.Delay(100);
            if (SearchBlocks.Count > 0)
            {
                IsVisibleOptionPanel = false;
                if (await Utils.ShowQuestion("Clear Search Values?", "This will clear the search text, but keep all blocks.") != ContentDialogResult.Primary)
                {
                    return;
                }
                foreach (var item in SearchBlocks)
                {
                    item.Word = "";
                }

                foreach (var item in elvezoOptions.Instance.SearchPanelOption.SearchBlocks)
                {
                    item.Word = "";
                }

                // With live update on, the search runs again 300 ms after the words are emptied so
                // results match the emptied blocks.
                if (IsLiveUpdateBlocks)
                {
                    await Task.Delay(300);
                    ResultsViewModel.Instance.DoSearch();
                }
            }
            OnGotFocusSearchBoxWithClean();
        }

        /// <summary>
        /// Same flow as OnClearSearchValueAndKeepBlocks, but on confirmation the blocks themselves
        /// are removed from both the view list and the saved options.
        /// </summary>
        public async void OnClearSearchValueAndAllBlocks()
        {
            if (IsEditMode)
            {
                IsEditMode = false;
            }
            await Task.Delay(100);
            if (SearchBlocks.Count > 0)
            {
                IsVisibleOptionPanel = false;
                if (await Utils.ShowQuestion("Clear Search and All Blocks?", "This will clear the search text and all blocks.") != ContentDialogResult.Primary)
                {
                    return;
                }
                SearchBlocks.Clear();
                elvezoOptions.Instance.SearchPanelOption.SearchBlocks.Clear();
                if (IsLiveUpdateBlocks)
                {
                    await Task.Delay(300);
                    ResultsViewModel.Instance.DoSearch();
                }
            }
            OnGotFocusSearchBoxWithClean();
        }

        /// <summary>
        /// Every block is switched to disabled through ChangeIsDisabledWithNoSearch, and then, with
        /// live update on, a single search runs 300 ms later on the main thread scheduler. An empty
        /// list only shows a status mark.
        /// </summary>
        private void OnDisableSearchBlock()
        {
            if (SearchBlocks.Count > 0)
            {
                foreach (var item in SearchBlocks)
                {
                    item.ChangeIsDisabledWithNoSearch(true);
                }
                IsVisibleOptionPanel = false;

                if (SearchBarViewModel.Instance.IsLiveUpdateBlocks)
                {
                    Observable.Start(async () =>
                    {
                        await Task.Delay(300);

                        Observable.Start(() =>
                        {
                            ResultsViewModel.Instance.DoSearch();
                        }, RxApp.MainThreadScheduler);
                    }, RxApp.TaskpoolScheduler);
                }
            }
            else
            {
                Utils.SetMark("No Blocks Exist to Disable");
            }
        }

        /// <summary>
        /// Mirror of OnDisableSearchBlock that switches every block back to enabled.
        /// </summary>
        private void OnEnableSearchBlock()
        {
            if (SearchBlocks.Count > 0)
            {
                foreach (var item in SearchBlocks)
                {
                    item.ChangeIsDisabledWithNoSearch(false);
                }
                IsVisibleOptionPanel = false;

                if (SearchBarViewModel.Instance.IsLiveUpdateBlocks)
                {
                    Observable.Start(async () =>
                    {
                        await Task.Delay(300);

                        Observable.Start(() =>
                        {
                            ResultsViewModel.Instance.DoSearch();
                        }, RxApp.MainThreadScheduler);
                    }, RxApp.TaskpoolScheduler);
                }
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
        /// <summary>
        /// The new block is labelled with the next result-list number and inserted after the
        /// favourites and the existing result lists; it is not written to the saved options. From
        /// [Fav, RL1, Header], BlockPos 1 plus ResultListsPos 1 gives index 2, so "Results List 2"
        /// lands between RL1 and Header.
        /// </summary>
        private void OnAddSearchResults()
        {
            SearchBlockViewModel block = new SearchBlockViewModel($"Results List {ResultListsPos + 1}", PeekItemType.ResultList);
            int pos = BlockPos + ResultListsPos;
            if (SearchBlocks.Count == 0 || pos == SearchBlocks.Count)
            {
                SearchBlocks.Add(block);
            }
            else
            {
                SearchBlocks.Insert(pos, block);
            }                  
            IsVisibleOptionPanel = false;
        }
        /// <summary>
        /// Only FavoriteSearch blocks are removed, from the saved options and the view list; the
        /// array snapshot lets the loop remove from the collection it reads.
        /// </summary>
        public void RemoveAllSearchBlock()
        {
            foreach (var item in SearchBlocks.Where(x => x.Type == PeekItemType.FavoriteSearch).ToArray())
            {
                elvezoOptions.Instance.SearchPanelOption.RemoveSearchBlock(item.GetSearchBlock());
                SearchBlocks.Remove(item);
            }
        }
        #endregion

        #region Search Block

        /// <summary>
        /// The condition is chosen before the empty field falls back to "description", so a call
        /// with no field picks its condition from how "" is classified. The block is inserted at
        /// BlockPos and saved to the options at once.
        /// </summary>
        public void NewSearchBlock(string field = "", string value = "", string condition = "")
        {
            if (condition.Length == 0)
            {
                if (GeneralDataService.NumericFields.Contains(field))
                {
                    condition = GeneralDataService.DefaultNumberFieldCondition;
                }
                else
                {
                    condition = GeneralDataService.DefaultTextFieldCondition;
                }
            }


            if (field.Length == 0)
            {
                field = "description";
            }

            SearchBlockViewModel block = new SearchBlockViewModel(field, value, condition, PeekItemType.TinyAdvanced);
            if (SearchBlocks.Count == 0 || BlockPos == SearchBlocks.Count)
            {
                SearchBlocks.Add(block);
            }
            else
            {
                SearchBlocks.Insert(BlockPos, block);
            }

            elvezoOptions.Instance.SearchPanelOption.AddSearchBlock(block.GetSearchBlock());
        }

        /// <summary>
        /// The block being left gets its saved word back, discarding unsaved edits, and then the
        /// condition list is matched to the new block's field type. CurEditBlock is assigned
        /// through the main thread scheduler, after edit mode starts and the field dropdown closes,
        /// so the highlight goes on the clicked block last.
        /// </summary>
        public void OnChangeSearchBlock(SearchBlockViewModel searchBlock)
        {
            //change the origin block color
            if (CurEditBlock != null)
            {
                CurEditBlock.RestoreWord();
            }


            CurEditBlock = null;

            if (GeneralDataService.NumericFields.Contains(searchBlock.Field))
            {
                Conditions = new List<string>(GeneralDataService.NumberFieldConditions);
            }
            else
            {
                Conditions = new List<string>(GeneralDataService.TextFieldConditions);         
            }
            
            IsEditMode = true;
            IsFieldDropDownOpen = false; //hide dropdown
            Observable.Start(() =>
            {
                CurEditBlock = searchBlock;
            }, RxApp.MainThreadScheduler);
        }

        /// <summary>
        /// Removes header, group and cloud-pack blocks from the view list only, leaving the saved
        /// options untouched; they are gathered first so the collection is not changed while it is
        /// read.
        /// </summary>
        public void RemoveBlockWhenDBIsReloaded()
        {
            IList<SearchBlockViewModel> list = new List<SearchBlockViewModel>();
            foreach(var item in SearchBlocks)
            {
                if (item.Type == PeekItemType.Header || item.Type == PeekItemType.Group || item.Type == PeekItemType.CloudPack)
                {
                    list.Add(item);
                }
            }

            foreach(var item in list)
            {
                SearchBlocks.Remove(item);
            }
        }
        /// <summary>
        /// param: New, Add, AddAndNew, Cancel(ESC)
        /// </summary>
        public void OnAddNewSearchBlock(string param)
        {
            IsVisibleOptionPanel = false;
            // "New" opens an empty description block with the default text condition that is not
            // yet in the list, then focuses its field and opens the field dropdown.
            if (param == "New")
            {
                string retainCondition = GeneralDataService.DefaultTextFieldCondition;
                string field = "description";

                Conditions = new List<string>(GeneralDataService.TextFieldConditions);

                CurEditBlock = new SearchBlockViewModel(field, "", retainCondition, PeekItemType.TinyAdvanced);
                IsEditMode = true;
                SetFocusSearchBlockFieldAction();
                IsFieldDropDownOpen = true; //show dropdown
            }
            else if (param == "Add")
            {
                // Requires CurEditBlock to be set. A new block with no word is dropped, and edit
                // mode ends. A block that is already in the list stays where it is, because its
                // edits were made on the same object.
                if (!SearchBlocks.Contains(CurEditBlock))
                {
                    if (CurEditBlock.Word.Length == 0)
                    {
                        IsEditMode = false;
                        CurEditBlock = null;
                        return;
                    }

                    if (SearchBlocks.Count == 0 || BlockPos == SearchBlocks.Count)
                    {
                        SearchBlocks.Add(CurEditBlock);
                    }
                    else
                    {
                        SearchBlocks.Insert(BlockPos, CurEditBlock);
                    }

                    elvezoOptions.Instance.SearchPanelOption.AddSearchBlock(CurEditBlock.GetSearchBlock());
                }
                IsEditMode = false;
                CurEditBlock = null;
            }
            else if (param == "AddAndNew")
            {
                // Commits the current block only when it has a word, then starts a new empty block
                // that keeps the previous field and condition, with the condition list matched to
                // that field's type.
                if (!SearchBlocks.Contains(CurEditBlock))
                {
                    if (CurEditBlock.Word.Length > 0)
                    {
                        if (SearchBlocks.Count == 0 || BlockPos == SearchBlocks.Count)
                        {
                            SearchBlocks.Add(CurEditBlock);
                        }
                        else
                        {
                            SearchBlocks.Insert(BlockPos, CurEditBlock);
                        }

                        elvezoOptions.Instance.SearchPanelOption.AddSearchBlock(CurEditBlock.GetSearchBlock());
                    }
                }

                string retainCondition = CurEditBlock.Condition;
                string field = CurEditBlock.Field;
                CurEditBlock = null;

                if (GeneralDataService.NumericFields.Contains(field))
                {
                    Conditions = new List<string>(GeneralDataService.NumberFieldConditions);
                }
                else
                {
                    Conditions = new List<string>(GeneralDataService.TextFieldConditions);
                }

                CurEditBlock = new SearchBlockViewModel(field, "", retainCondition, PeekItemType.TinyAdvanced);
                IsEditMode = true;
                SetFocusSearchBlockFieldAction();
                IsFieldDropDownOpen = true; //show dropdown
            }
            else if (param == "Cancel") //ESC
            {
                // A block that exists in the saved options gets its saved word back; a new one is
                // just dropped when CurEditBlock is cleared.
                if (CurEditBlock != null)
                {
                    if (elvezoOptions.Instance.SearchPanelOption.IsExists(CurEditBlock.GetSearchBlock()))
                    {
                        CurEditBlock.RestoreWord();
                    }
                }

                IsEditMode = false;
                CurEditBlock = null;
            }
        }
        #endregion

        #region Thesaurus Pill
        /// <summary>
        /// Removes the first Thesaurus pill whose Field equals the given text; other matches are
        /// left.
        /// </summary>
        public void RemoveThesaurusPill(string thesaurus)
        {
            var remove = SearchBlocks.Where(x => x.Type == PeekItemType.Thesaurus && x.Field == thesaurus).FirstOrDefault();
            if(remove != null)
            {
                SearchBlocks.Remove(remove);
            }
        }
        /// <summary>
        /// Holds the pills that UpdateThesurusPill added, so the next call can remove exactly those
        /// before adding new ones.
        /// </summary>
        private List<SearchBlockViewModel> _tmpSearchBlock = new List<SearchBlockViewModel>();
        /// <summary>
        /// Removes the pills from the previous call, stops if the thesaurus is off, then looks up
        /// each space-separated word and appends a pill for each match, recording the word it came
        /// from. A match already present as any block's Field is skipped, so two words with the
        /// same match give one pill. For "car fast", where only "car" matches "automobile", one
        /// "automobile" pill is added. Errors are logged instead of thrown.
        /// </summary>
        public void UpdateThesurusPill(string words)
        {
            try
            {
                foreach (var item in _tmpSearchBlock)
                {
                    SearchBlocks.Remove(item);
                }
                _tmpSearchBlock.Clear();
                if (!IsThesaurus)
                {
                    return;
                }

                string[] arrWords = words.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < arrWords.Length; i++)
                {
                    string thesaurus = SearchThesaurus(arrWords[i]);
                    if (string.IsNullOrEmpty(thesaurus) is false && SearchBlocks.Where(x => x.Field == thesaurus).Count() <= 0)
                    {
                        if (i >= _tmpSearchBlock.Count)
                        {
                            var block = new SearchBlockViewModel(thesaurus, PeekItemType.Thesaurus);
                            block.MasterThesaurusKey = arrWords[i];
                            _tmpSearchBlock.Add(block);
                            // Inserting at Count appends, and that Add starts the collection
                            // handler's timer, which moves the main search block back to the end.
                            SearchBlocks.Insert(SearchBlocks.Count, block);
                        }
                        else
                        {
                            _tmpSearchBlock[i].Field = thesaurus;
                        }
                    }
                }             
            }
            catch (Exception ex)
            {
                elvezo.Helper.Utils.LogWrite(LogEventType.Error, "UpdateThesurusPill" + ex.Message);
            }
        }
        #endregion

        #endregion
    }
}

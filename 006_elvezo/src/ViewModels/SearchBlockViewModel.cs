/*
 * Presents one search filter block in the search bar. The view model wraps a SearchBlock model,
 * writes Id, Word, Field, Condition and Type straight into its members, and derives an SVG icon
 * and a tinted background from the block's kind. It works through singletons:
 * SearchBarViewModel.Instance holds the block list, edit mode and condition choices,
 * ResultsViewModel.Instance runs searches, and elvezoOptions.Instance supplies colour saturation
 * and stores blocks. Hiding, disabling or removing a block can schedule a search 300 ms later on
 * the UI thread. MainSearchBlockViewModel adds commands for the bar's main search block.
 */
using Avalonia.Media;
using Avalonia.Svg.Skia;
using Avalonia.Themes.Fluent;
using elvezo.Helper;
using elvezo.Models;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;
using elvezo.Model;
using elvezo.Model.Enum;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Threading.Tasks;
using System.Windows.Input;
using FluentAvalonia.UI.Media;

namespace elvezo.ViewModels
{
    public class SearchBlockViewModel : ReactiveObject
    {
        private SearchBlock _searchBlock;
        /// <summary>
        /// Word as it was when edit mode was entered, put back by RestoreWord; it stays empty until
        /// OnEditMode first runs.
        /// </summary>
        private string _oldWord = "";
        private bool _IsVisible = true;
        private Avalonia.Thickness _BorderThickness = new Avalonia.Thickness(0);
        private double _Opacity = 0.9;
        private bool _IsVisibleCloseButton = true;
        /// <summary>
        /// True only while ChangeIsDisabledWithNoSearch runs, to keep the IsDisabled setter from
        /// scheduling a search.
        /// </summary>
        private bool _isNoSearch = false;
        private bool _IsDisabled = false;
        private SvgImage _Icon;
        private IBrush _Background;
        public SearchBlock SearchBlock
        {
            get
            {
                return _searchBlock;
            }
        }
        public string Id
        {
            get
            {
                return _searchBlock.Id;
            }
            set
            {
                // RaiseAndSetIfChanged takes the model's member by ref, so Id and the members set
                // below must be fields of SearchBlock, and each change lands in the wrapped block
                // itself.
                this.RaiseAndSetIfChanged(ref _searchBlock.Id, value);
            }
        }
        public string Word
        {
            get
            {
                return _searchBlock.Word;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _searchBlock.Word, value);
            }
        }
        public string Field
        {
            get
            {
                return _searchBlock.Field;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _searchBlock.Field, value);
                // The rest runs even when Field is set to its current value: the search bar's
                // condition list is replaced with a fresh copy of the numeric or text choices, and
                // Condition is reset to that kind's default, discarding any chosen condition.
                if (GeneralDataService.NumericFields.Contains(value))
                {
                    SearchBarViewModel.Instance.Conditions = new List<string>(GeneralDataService.NumberFieldConditions);
                    // The Condition setter already refreshes the icon; the ChangeIcon call below
                    // does it again with the stored Type and Condition.
                    Condition = GeneralDataService.DefaultNumberFieldCondition;
                }
                else
                {
                    SearchBarViewModel.Instance.Conditions = new List<string>(GeneralDataService.TextFieldConditions);
                    Condition = GeneralDataService.DefaultTextFieldCondition;
                }
                ChangeIcon();
            }
        }
        public string Condition
        {
            get
            {
                return _searchBlock.Condition;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _searchBlock.Condition, value);
                // Passes the new value directly; the icon is rebuilt on every set, changed or not.
                ChangeIcon(Type, value);
            }
        }
        public PeekItemType Type
        {
            get
            {
                return _searchBlock.Type;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _searchBlock.Type, value);
                // Only the icon follows a new Type; Background keeps the colour chosen at
                // construction until ChangeBackground runs again.
                ChangeIcon(value, Condition);
            }
        }
        public bool IsDisabled
        {
            get
            {
                return _IsDisabled;
            }
            set
            {
                // Compared before the set because RaiseAndSetIfChanged overwrites the field, after
                // which the old value can no longer be checked.
                bool raise = _IsDisabled != value;
                this.RaiseAndSetIfChanged(ref _IsDisabled, value);
                // A search is scheduled only for a real change, with live block updates on and no
                // suppression from ChangeIsDisabledWithNoSearch.
                if (SearchBarViewModel.Instance.IsLiveUpdateBlocks && raise && !_isNoSearch)
                {
                    // Waits 300 ms on the task pool, then runs DoSearch on the UI thread; each
                    // change schedules its own search, so two quick toggles queue two searches.
                    RxApp.TaskpoolScheduler.Schedule(async () =>
                    {
                        await Task.Delay(300);
                        RxApp.MainThreadScheduler.Schedule(() =>
                        {
                            ResultsViewModel.Instance.DoSearch();
                            return;
                        });
                    });
                }
            }
        }
        /// <summary>
        /// The setter runs synchronously, so the flag covers exactly this one assignment; IsVisible
        /// does not check the flag.
        /// </summary>
        public void ChangeIsDisabledWithNoSearch(bool isDisabled)
        {
            _isNoSearch = true;
            IsDisabled = isDisabled;
            _isNoSearch = false;
        }
        public bool IsVisible
        {
            get
            {
                return _IsVisible;
            }
            set
            {
                bool raise = _IsVisible != value;
                this.RaiseAndSetIfChanged(ref _IsVisible, value);
                // No suppression flag is checked here, unlike in IsDisabled.
                if (SearchBarViewModel.Instance.IsLiveUpdateBlocks && raise)
                {
                    RxApp.TaskpoolScheduler.Schedule(async () =>
                    {
                        await Task.Delay(300);
                        RxApp.MainThreadScheduler.Schedule(() =>
                        {
                            ResultsViewModel.Instance.DoSearch();
                            return;
                        });
                    });
                }
            }
        }
        public Avalonia.Thickness BorderThickness
        {
            get
            {
                return _BorderThickness;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _BorderThickness, value);
            }
        }
        public double Opacity
        {
            get
            {
                return _Opacity;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _Opacity, value);
            }
        }
        public bool IsVisibleCloseButton
        {
            get
            {
                return _IsVisibleCloseButton;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _IsVisibleCloseButton, value);
            }
        }
        public SvgImage Icon
        {
            get
            {
                return _Icon;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _Icon, value);
            }
        }
        public IBrush Background
        {
            get
            {
                return _Background;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _Background, value);
            }
        }
        public string Tag
        {
            get
            {
                return _searchBlock.Tag;
            }
        }
        public ICommand ShowHideCommand { get; set; }
        public ICommand RemoveCommand { get; set; }
        public ICommand EditModeCommand { get; set; }
        /// <summary>
        /// Text that OnRemove strips from the search bar's word when a Thesaurus block is removed.
        /// </summary>
        public string MasterThesaurusKey = "";
        /// <summary>
        /// Starts from an empty SearchBlock with a new Id, so the ChangeBackground and ChangeIcon
        /// calls here have a block to read Type from.
        /// </summary>
        public SearchBlockViewModel()
        {
            ShowHideCommand = ReactiveCommand.Create(OnShowHide);
            RemoveCommand = ReactiveCommand.Create(OnRemove);
            EditModeCommand = ReactiveCommand.Create(OnEditMode);
            _searchBlock = new SearchBlock
            {
                Id = Guid.NewGuid().ToString(),
                Word = "",
                Condition = ""
            };
            ChangeBackground();
            ChangeIcon();
        }
        /// <summary>
        /// Wraps the given block as it is, without a new Id; its stored Type and Condition choose
        /// the colour and icon.
        /// </summary>
        public SearchBlockViewModel(SearchBlock searchBlock)
        {
            ShowHideCommand = ReactiveCommand.Create(OnShowHide);
            RemoveCommand = ReactiveCommand.Create(OnRemove);
            EditModeCommand = ReactiveCommand.Create(OnEditMode);
            _searchBlock = searchBlock;
            ChangeBackground();
            ChangeIcon();
        }
        /// <summary>
        /// Condition starts empty, so a Word block built here shows the fallback icon until a
        /// condition is set.
        /// </summary>
        public SearchBlockViewModel(string field, PeekItemType type)
        {
            ShowHideCommand = ReactiveCommand.Create(OnShowHide);
            RemoveCommand = ReactiveCommand.Create(OnRemove);
            EditModeCommand = ReactiveCommand.Create(OnEditMode);
            _searchBlock = new SearchBlock
            {
                Id = Guid.NewGuid().ToString(),
                Type = type,
                Field = field,
                Word = "",
                Condition = ""
            };
            ChangeBackground();
            ChangeIcon();
        }
        public SearchBlockViewModel(string field, string word, PeekItemType type)
        {
            ShowHideCommand = ReactiveCommand.Create(OnShowHide);
            RemoveCommand = ReactiveCommand.Create(OnRemove);
            EditModeCommand = ReactiveCommand.Create(OnEditMode);
            _searchBlock = new SearchBlock
            {
                Id = Guid.NewGuid().ToString(),
                Type = type,
                Field = field,
                Word = word,
                Condition = ""
            };
            ChangeBackground();
            ChangeIcon();
        }
        public SearchBlockViewModel(string field, string word, string condition, PeekItemType type)
        {
            ShowHideCommand = ReactiveCommand.Create(OnShowHide);
            RemoveCommand = ReactiveCommand.Create(OnRemove);
            EditModeCommand = ReactiveCommand.Create(OnEditMode);
            // For favourites the word is a path: Word keeps only the file name while Tag holds the
            // full path, e.g. /sounds/boom.wav gives Word boom.wav and Tag /sounds/boom.wav.
            if (type == PeekItemType.Favorite)
            {
                _searchBlock = new SearchBlock
                {
                    Id = Guid.NewGuid().ToString(),
                    Type = type,
                    Field = field,
                    Word = Path.GetFileName(word),
                    Tag = word,
                    Condition = condition
                };
            }
            else
            {
                _searchBlock = new SearchBlock
                {
                    Id = Guid.NewGuid().ToString(),
                    Type = type,
                    Field = field,
                    Word = word,
                    Condition = condition
                };
            }
            ChangeBackground();
            ChangeIcon();
        }
        /// <summary>
        /// Same as the four-argument form but keeps the given id, so a block can be rebuilt with an
        /// Id it already had.
        /// </summary>
        public SearchBlockViewModel(string id, string field, string word, string condition, PeekItemType type)
        {
            ShowHideCommand = ReactiveCommand.Create(OnShowHide);
            RemoveCommand = ReactiveCommand.Create(OnRemove);
            EditModeCommand = ReactiveCommand.Create(OnEditMode);
            if (type == PeekItemType.Favorite)
            {
                _searchBlock = new SearchBlock
                {
                    Id = id,
                    Type = type,
                    Field = field,
                    Word = Path.GetFileName(word),
                    Tag = word,
                    Condition = condition
                };
            }
            else
            {
                _searchBlock = new SearchBlock
                {
                    Id = id,
                    Type = type,
                    Field = field,
                    Word = word,
                    Condition = condition
                };
            }
            ChangeBackground();
            ChangeIcon();
        }
        public SearchBlock GetSearchBlock()
        {
            return _searchBlock;
        }
        public void RestoreWord()
        {
            // Only Word blocks enter edit mode and save a word; before the first edit _oldWord is
            // empty, so this would clear Word.
            if (Type == PeekItemType.Word)
                Word = _oldWord;
        }
        public void ChangeBackground()
        {
            // The fallback colour argument is evaluated on every call, so SearchBlockBackgrounds
            // needs a MainSearch entry even when Type has its own colour.
            float percent = elvezoOptions.Instance.PersonalizeOption.GetSaturationF();
            // Low saturation settings get 0.4 added and the rest get 0.3 taken off: a
            // GetSaturationF value of 0.2 with Saturation 20 becomes 0.6, and 0.8 with Saturation
            // 80 becomes 0.5.
            if (elvezoOptions.Instance.PersonalizeOption.Saturation < 50)
                percent += 0.4f;
            else
                percent -= 0.3f;
            // A kind without its own colour takes the main search's.
            this.Background = new SolidColorBrush(Color2.FromUInt(GeneralDataService.SearchBlockBackgrounds.GetValueOrDefault(Type, GeneralDataService.SearchBlockBackgrounds[PeekItemType.MainSearch])).SaturatePercent(percent), 1);

        }
        private void OnEditMode()
        {
            // Blocks other than Word blocks are not editable; clicking one while the bar is in
            // edit mode cancels the edit instead.
            if (Type != PeekItemType.Word)
            {
                if (SearchBarViewModel.Instance.IsEditMode)
                {
                    SearchBarViewModel.Instance.AddNewSearchBlockCommand.Execute("Cancel");
                }
                return;
            }
            // Clicking the block already being edited does nothing, so _oldWord is not overwritten
            // with the half-edited word.
            if (SearchBarViewModel.Instance.IsEditMode && SearchBarViewModel.Instance.CurEditBlock == this)
                return;
            // Saved before the block is handed to the search bar, so RestoreWord can undo the
            // edit.
            _oldWord = Word;
            SearchBarViewModel.Instance.OnChangeSearchBlock(this);
        }
        private void OnRemove()
        {
            // The membership check makes a second remove do nothing, so the options and the search
            // are touched only once.
            if (SearchBarViewModel.Instance.SearchBlocks.Contains(this))
            {
                SearchBarViewModel.Instance.SearchBlocks.Remove(this);
                // Also drops the block from the search panel options, keeping them in step with
                // the list.
                elvezoOptions.Instance.SearchPanelOption.RemoveSearchBlock(GetSearchBlock());
                if (Type == PeekItemType.Thesaurus)
                {
                    // A Thesaurus block also strips its key from the search bar's word and always
                    // searches, whether live updates are on or not; e.g. with the word "heavy rain
                    // storm" and the key "rain", Replace gives "heavy  storm" and the double-space
                    // pass turns it into "heavy storm".
                    if (SearchBarViewModel.Instance.SearchWord.Contains(MasterThesaurusKey))
                    {
                        string word = new string(SearchBarViewModel.Instance.SearchWord.ToCharArray());
                        word = word.Replace(MasterThesaurusKey, "").Trim();
                        word = word.Replace("  ", " ").Trim();
                        SearchBarViewModel.Instance.SearchWord = word;

                        RxApp.TaskpoolScheduler.Schedule(async () =>
                        {
                            await Task.Delay(300);
                            RxApp.MainThreadScheduler.Schedule(() =>
                            {
                                ResultsViewModel.Instance.DoSearch();
                                return;
                            });
                        });
                    }
                }
                else if (SearchBarViewModel.Instance.IsLiveUpdateBlocks)
                {
                    // Other kinds search again only when live block updates are on.
                    RxApp.TaskpoolScheduler.Schedule(async () =>
                    {
                        await Task.Delay(300);
                        RxApp.MainThreadScheduler.Schedule(() =>
                        {
                            ResultsViewModel.Instance.DoSearch();
                            return;
                        });
                    });
                }
            }
        }
        private void OnShowHide()
        {
            // Goes through the setter, so a toggle may schedule a live search.
            IsDisabled = !IsDisabled;
        }
        public void ChangeIcon()
        {
            ChangeIcon(Type, Condition);
        }
        /// <summary>
        /// Maps the kind to a packaged SVG; Word blocks use the image registered for their
        /// condition and fall back to a default when the condition is null, empty or unregistered.
        /// Import and Favorite share one icon.
        /// </summary>
        public void ChangeIcon(PeekItemType type, string condition)
        {
            string path = "";
            switch (type)
            {
                case PeekItemType.Category:
                    path = "avares://elvezo/Assets/NodeTree/BHCategories.svg";
                    break;
                case PeekItemType.Word:
                    if (condition == null || condition == "" || !GeneralDataService.ConditionToImageList.Keys.Contains(condition))
                        path = "avares://elvezo/Assets/QualeBexGlassLeft.svg";
                    else
                        path = GeneralDataService.ConditionToImageList[condition];
                    break;
                case PeekItemType.Package:
                    path = "avares://elvezo/Assets/NodeTree/BHGroups.svg";
                    break;
                case PeekItemType.Import:
                    path = "avares://elvezo/Assets/NodeTree/BHImports.svg";
                    break;
                case PeekItemType.Favorite:
                    path = "avares://elvezo/Assets/NodeTree/BHImports.svg";
                    break;
                case PeekItemType.Cloud:
                    path = "avares://elvezo/Assets/Blocks/BHCloudPacks.svg";
                    break;
                case PeekItemType.Store:
                    path = "avares://elvezo/Assets/NodeTree/BHStores.svg";
                    break;
                case PeekItemType.LockedAssets:
                    path = "avares://elvezo/Assets/Blocks/BHLockBlock.svg";
                    break;
                case PeekItemType.Thesaurus:
                    path = "avares://elvezo/Assets/BHThesaurus.svg";
                    break;
                case PeekItemType.Thesaurus2:
                    path = "avares://elvezo/Assets/BHFolder.svg";
                    break;
                default:
                    path = "";
                    break;
            }
            // Kinds with no mapping leave the current Icon as it is rather than clearing it.
            if (path == "")
                return;
            // The using declaration keeps the stream open until the method ends, after the SVG has
            // been read from it.
            using var svgStream = Avalonia.Platform.AssetLoader.Open(new Uri(path), null);
            var svgSource = SvgSource.LoadFromStream(svgStream);
            var svgImage = new SvgImage
            {
                Source = svgSource
            };

            Icon = svgImage;
        }
    }
    /// <summary>
    /// The search bar's main search block, with extra commands to leave edit mode and to remove
    /// itself while clearing the search word.
    /// </summary>
    public class MainSearchBlockViewModel : SearchBlockViewModel
    {
        public ICommand RemoveMainSearchCommand { get; }
        public ICommand CloseEditModeCommand { get; }
        public MainSearchBlockViewModel(string field, string word, string condition, PeekItemType type)
            : base(field, word, condition, type)
        {
            RemoveMainSearchCommand = ReactiveCommand.Create(OnRemoveMainSearch);
            CloseEditModeCommand = ReactiveCommand.Create(OnCloseEditMode);
        }
        private void OnCloseEditMode()
        {
            if (SearchBarViewModel.Instance.IsEditMode)
            {
                SearchBarViewModel.Instance.AddNewSearchBlockCommand.Execute("Cancel");
            }
        }
        private void OnRemoveMainSearch()
        {
            // This neither updates the search panel options nor schedules a search, unlike
            // OnRemove; it only takes the block out of the list and empties SearchWord.
            if (SearchBarViewModel.Instance.SearchBlocks.Contains(this) && this != null)
            {
                SearchBarViewModel.Instance.SearchBlocks.Remove(this);
                SearchBarViewModel.Instance.SearchWord = "";
            }
        }
    }
}

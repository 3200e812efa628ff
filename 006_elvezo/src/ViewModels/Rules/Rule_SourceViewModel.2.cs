/*
 * Holds the state of one rename rule that takes its text from a chosen result-list column, and
 * writes the selected column into the matching rule in the shared rename-rule manager. The column
 * choices come from the result-list header options and are built once into a static cache that
 * every instance shares. A change to any property looks up the column name at IdxSourceField and
 * pushes it to the rule at GetViewId, then redraws the preview. Delete and drag-and-drop follow
 * the same pattern as the other rule view models, keeping controls, type names and manager rules
 * in the same order.
 */
using Avalonia.Input;
using ReactiveUI;
using System.Reactive;
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Generic;
using System.Linq;
using elvezo.Modal;
using Avalonia.Controls;
using elvezo.Services;
using elvezoCommon;
using elvezo.Model;
using elvezo.Models;
using System.ComponentModel;
using elvezo.ViewModels.Tools;



namespace elvezo.ViewModels.Rules
{
    public class Rule_SourceViewModel : ObservableObject
    {
        /// <summary>
        /// The list is static, so after the first non-empty build every instance returns the same
        /// list object.
        /// </summary>
        private static List<string> _SourceFieldList = new List<string>();
        private bool _IsSourceRuleExpanded = true;
        private bool _IsRctLowerVisible;
        private bool _IsRctUpperVisible;
        private int _IdxSourceField;

        public IReactiveCommand DelImgClicked { get; }
        public IReactiveCommand TogglePressed { get; }
        public IReactiveCommand ToggleReleased { get; }
        public Func<int> GetViewId { get; set; }
        public Func<object> GetView { get; set; }
        public Func<PointerEventArgs, int> ToggleButtonPressed { get; set; }
        public Func<PointerEventArgs, int> ToggleButtonReleased { get; set; }

        public List<string> SourceFieldList
        {
            get
            {
                // An empty result is never cached, so if every header is filtered out the list is
                // rebuilt on each read.
                if(_SourceFieldList.Count > 0)
                {
                    return _SourceFieldList;
                }

                List<HeaderOption> bradavanHeaderOption = elvezoOptions.Instance.ResultListHeaderOption.HeaderOptions as List<HeaderOption>;

                // Headers are walked from last to first, but the order is discarded by the sort
                // below.
                for (int i = bradavanHeaderOption.Count - 1; i >= 0; i--)
                {
                    HeaderOption everyOption = bradavanHeaderOption[i] as HeaderOption;

                    string columnName = everyOption.Name;
                    // Blank column names and names beginning with "user" never become choices.
                    if (columnName.Equals(" ") || columnName.StartsWith("user")) { continue; }
                    // The option's Name is renamed in place to "groups", and the list gets the
                    // renamed name.
                    if(everyOption.Name == "group")
                    {
                        everyOption.Name = "groups";
                    }
                    _SourceFieldList.Add(everyOption.Name);
                }

                List<string> bradavanTemp = _SourceFieldList.ToList();
                // string.CompareTo is a culture-aware comparison, so the order follows the current
                // culture rather than raw character codes.
                bradavanTemp.Sort((x, y) => x.CompareTo(y));

                // Names that GeneralDataService reports as invisible headers for the current
                // main-window version are dropped.
                bradavanTemp = bradavanTemp.Where(x => GeneralDataService.ContainsInVisibleHeaderForVersion(MainWindowViewModel.Instance.Version, x) is false).ToList();

                string subCategory = bradavanTemp.Where(x => x == "subcategory").FirstOrDefault();
                string category = bradavanTemp.Where(x => x == "category").FirstOrDefault();

                // "subcategory" is moved to sit directly after "category". For [category, name,
                // subcategory], it is removed and then inserted at index 1, giving [category,
                // subcategory, name]. "subcategory" sorts after "category", so removing it does
                // not shift category's index.
                if (subCategory != null && category != null)
                {
                    int idxCategory = bradavanTemp.IndexOf(category);
                    bradavanTemp.Remove(subCategory);
                    bradavanTemp.Insert(idxCategory + 1, subCategory);
                }

                // During the loop the static list held the unfiltered names; here it is replaced
                // by the sorted, filtered copy.
                _SourceFieldList = new List<string>(bradavanTemp);
                return _SourceFieldList;
            }
        }

        

        public Rule_SourceViewModel()
        {
            DelImgClicked = ReactiveCommand.Create(OnDelImgClicked);
            TogglePressed = ReactiveCommand.Create<PointerEventArgs>(OnTogglePressed);
            ToggleReleased = ReactiveCommand.Create<PointerEventArgs>(OnToggleReleased);
            // Every property change, including the expand and visibility flags, resends the
            // selected column to the rule.
            PropertyChanged += Rule_SourceViewModel_PropertyChanged;
        }

        private void Rule_SourceViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (RenameViewModel.Instance.renameRulesMgr != null)
            {
                int ctrlCount = RenameViewModel.Instance.renameRulesMgr.m_bradavanRenameRules.Count;

                if (GetViewId == null)
                {
                    return;
                }

                if (GetViewId() < ctrlCount)
                {
                    RenameSourceRule rule = RenameViewModel.Instance.renameRulesMgr.m_bradavanRenameRules[GetViewId()] as RenameSourceRule;
                    // IdxSourceField indexes the filtered, reordered list, so index 0 is the first
                    // name after the sort and the subcategory move.
                    rule.SetSourceText(SourceFieldList[IdxSourceField]);
                    RenameViewModel.Instance.displayRenameOutput();
                }
            }
        }

        public bool IsSourceRuleExpanded
        {
            get => _IsSourceRuleExpanded;
            set => SetProperty(ref _IsSourceRuleExpanded, value);
        }

        public bool IsRctLowerVisible
        {
            get => _IsRctLowerVisible;
            set => SetProperty(ref _IsRctLowerVisible, value);
        }

        public bool IsRctUpperVisible
        {
            get => _IsRctUpperVisible;
            set => SetProperty(ref _IsRctUpperVisible, value);
        }

        public int IdxSourceField
        {
            get => _IdxSourceField;
            set => SetProperty(ref _IdxSourceField, value);
        }


        public void OnDelImgClicked()
        {
            // Before the row is removed, a nonzero rename function selection is reset to 0 and
            // flagged as changed.
            if(RenameViewModel.Instance.IdxFunction != 0)
            {
                RenameViewModel.Instance.m_bRenameFunctionChanged = true;
                RenameViewModel.Instance.IdxFunction = 0;
            }

            RenameViewModel.Instance.delRuleControl(GetViewId());
        }

        public void OnTogglePressed(PointerEventArgs e)
        {
            ToggleButtonPressed(e);
        }

        public void OnToggleReleased(PointerEventArgs e)
        {
            int movingId = Views.Tools.RenameView.Instance.MovingId;
            int targetId = Views.Tools.RenameView.Instance.TargetId;

            // The ids are read from the rename view before its release callback runs; -1 in either
            // id means there is no drop.
            if (targetId != -1 && movingId != -1)
            {
                // move the dragged control to the target position
                RenameViewModel.Instance.ruleControls.RemoveAt(movingId);
                // The view itself is reinserted at targetId after being removed from movingId, so
                // targetId counts positions in the shortened list.
                RenameViewModel.Instance.ruleControls.Insert(targetId, GetView());
                RenameViewModel.Instance.ruleTypeArray.RemoveAt(movingId);
                RenameViewModel.Instance.ruleTypeArray.Insert(targetId, "Rule_Source");
                RenameViewModel.Instance.ReOrderIdx();
            }

            // The release callback runs between the control reorder and the manager reorder, using
            // the ids read earlier.
            ToggleButtonReleased(e);

            if (targetId != -1 && movingId != -1)
            {
                // The manager's rules are moved with the same indices so that index-based lookups
                // in the property handler still match each row.
                RenameViewModel.Instance.renameRulesMgr.MoveRenameRule(movingId, targetId);
                RenameViewModel.Instance.displayRenameOutput();
            }
        }
    }
}

/*
 * Backs one rule panel that takes its rename source from a list of result-list header names. That
 * list is static and is filled on first read from the header options, then filtered, sorted and
 * adjusted; IdxSourceField picks an entry from it. Any property change writes the chosen field
 * name into the rule at this panel's index and refreshes the output. Deleting the panel also
 * resets RenameViewModel's function index to 0 when it is not already 0, and a drag release
 * reorders the shared lists with the existing view before moving the rule.
 */
using Avalonia.Input;
using elvezo.Model;
using elvezo.Models;
using elvezo.ViewModels.Tools;
using elvezo.Views.Tools;
using elvezo.Views.Rules;
using CommunityToolkit.Mvvm.ComponentModel;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace elvezo.ViewModels.Rules
{
    public class Rule_SourceViewModel : ObservableObject
    {

        public IReactiveCommand DelImgClicked { get; }

        public IReactiveCommand TogglePressed { get; }

        public IReactiveCommand ToggleReleased { get; }

        public Func<int> GetViewId { get; set; }

        public Func<object> GetView { get; set; }
        public Func<PointerEventArgs, int> ToggleButtonPressed { get; set; }

        public Func<PointerEventArgs, int> ToggleButtonReleased { get; set; }

        public List<string> SourceFieldList { 
            get { 
                // A non-empty list is returned as is, so the header scan and filtering run only
                // while the list is empty; if every name is filtered out, the next read scans
                // again.
                if (_SourceFieldList.Count > 0)
                    return _SourceFieldList;

                var headerOptions = elvezoOptions.Instance.ResultListHeaderOption.HeaderOptions;

                // Walks the options from last to first; the order does not matter because the
                // result is sorted below.
                for(int i = headerOptions.Count-1; i >= 0; i--)
                {
                    HeaderOption headerOption = headerOptions[i] as HeaderOption;
                    string option = headerOption.Name;
                    // Names equal to a single space, or starting with user, are left out.
                    if ((option != " ") && (!option.StartsWith("user")))
                    {
                        // The new name is written back onto the header option object itself, not
                        // only into this list.
                        if (headerOption.Name == "group")
                        {
                            headerOption.Name = "groups"; //because in db, 'groups' is the name.
                        }
                        _SourceFieldList.Add(headerOption.Name);
                    }
                }

                var tempSourceFiledList = _SourceFieldList.ToList();
                // Sorted with string.CompareTo; names that the version check reports are then
                // dropped.
                tempSourceFiledList.Sort((x, y) => x.CompareTo(y));

                //filter by version
                tempSourceFiledList = tempSourceFiledList.Where(x => !GeneralDataService.ContainsInVisibleHeaderForVersion(MainWindowViewModel.Instance.Version, x)).ToList();

                // Switch...Relocate "subcategory".
                var searchItem_subcategory = tempSourceFiledList.Where(x => x == "subcategory").FirstOrDefault();
                var searchItem_category = tempSourceFiledList.Where(x => x == "category").FirstOrDefault();
                // Only when both names are present, subcategory is moved directly after category.
                // For example, with [category, name, subcategory] the index is 0, removal gives
                // [category, name], and inserting at 1 gives [category, subcategory, name]. The
                // index is taken before the removal, which stays correct while subcategory sorts
                // after category.
                if ((searchItem_subcategory != null) && (searchItem_category != null))
                {
                    int index = tempSourceFiledList.IndexOf(searchItem_category);
                    tempSourceFiledList.Remove(searchItem_subcategory);
                    tempSourceFiledList.Insert(index + 1, searchItem_subcategory);
                }

                _SourceFieldList = new List<string>(tempSourceFiledList);

                return _SourceFieldList;
            }
        }
        /// <summary>
        /// Static, so every instance of this view model shares one list.
        /// </summary>
        private static List<string> _SourceFieldList = new List<string>();

        #region Rule_Source

        private bool _IsSourceRuleExpanded = true;

        public Rule_SourceViewModel()
        {
            DelImgClicked = ReactiveCommand.Create(OnDelImgClicked);
            TogglePressed = ReactiveCommand.Create<PointerEventArgs>(OnTogglePressed);
            ToggleReleased = ReactiveCommand.Create<PointerEventArgs>(OnToggleReleased);

            // Subscribed to every property, so expansion and visibility changes also re-send the
            // field name.
            this.PropertyChanged += Rule_SourceViewModel_PropertyChanged;
        }

        private void Rule_SourceViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (RenameViewModel.Instance.renameRulesMgr == null)
                return;

            int ruleCount = RenameViewModel.Instance.renameRulesMgr.m_bradavanRenameRules.Count;

            if (GetViewId == null)
                return;

            int viewId = GetViewId();
            if (viewId >= ruleCount)
                return;

            (RenameViewModel.Instance.renameRulesMgr.m_bradavanRenameRules[viewId] as RenameSourceRule).SetSourceText(SourceFieldList[IdxSourceField]);

            RenameViewModel.Instance.displayRenameOutput();
        }

        public bool IsSourceRuleExpanded
        {
            get => _IsSourceRuleExpanded;
            set
            {
                SetProperty(ref _IsSourceRuleExpanded, value);
            }
        }

        #endregion //Rule_Source

        private bool _IsRctLowerVisible;
        public bool IsRctLowerVisible
        {
            get => _IsRctLowerVisible;
            set
            {
                SetProperty(ref _IsRctLowerVisible, value);
            }
        }

        private bool _IsRctUpperVisible;
        public bool IsRctUpperVisible
        {
            get => _IsRctUpperVisible;
            set
            {
                SetProperty(ref _IsRctUpperVisible, value);
            }
        }

        /// <summary>
        /// Index into SourceFieldList; the handler reads SourceFieldList[IdxSourceField], so the
        /// value must stay within that list's bounds.
        /// </summary>
        private int _IdxSourceField;
        public int IdxSourceField
        {
            get => _IdxSourceField;
            set
            {
                SetProperty(ref _IdxSourceField, value);
            }
        }

        public void OnDelImgClicked()
        {
            if (RenameViewModel.Instance.IdxFunction!= 0)
            {
                // The changed flag is raised before IdxFunction is reset, so it is already true
                // when the reset is applied; the reset is skipped when the index is already 0.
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
            int movingId = RenameView.Instance.MovingId;
            int targetId = RenameView.Instance.TargetId;

            if ((targetId != -1) && (movingId != -1))
            {
                RenameViewModel.Instance.ruleControls.RemoveAt(movingId);

                // Unlike the text-entry panels, this reinserts the existing control from GetView
                // rather than a rebuilt one, so the callbacks are not rewired.
                RenameViewModel.Instance.ruleControls.Insert(targetId, (Avalonia.Controls.Control)GetView());

                RenameViewModel.Instance.ruleTypeArray.RemoveAt(movingId);
                RenameViewModel.Instance.ruleTypeArray.Insert(targetId, "Rule_Source");

                RenameViewModel.Instance.ReOrderIdx();
            }

            // Runs whether or not a move happened; the rule move below happens only after it.
            ToggleButtonReleased(e);

            if ((targetId != -1) && (movingId != -1))
            {
                RenameViewModel.Instance.renameRulesMgr.MoveRenameRule(movingId, targetId);
                RenameViewModel.Instance.displayRenameOutput();
            }
        }
    }
}

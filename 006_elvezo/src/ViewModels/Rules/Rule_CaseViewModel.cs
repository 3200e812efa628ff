/*
 * Backs one case-conversion rule panel in the rename screen. Any property change, whatever its
 * name, maps IdxCase onto a CaseActionType, writes it into the rule at this panel's index in the
 * rename rules manager and refreshes the rename output. The panel supplies its index, its control
 * and its drag callbacks through the Func properties. A drag release reorders the shared control
 * and type lists, runs the release callback, then moves the matching rule so both lists end in the
 * same order.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using elvezo.ViewModels.Tools;
using elvezo.Views.Tools;
using elvezo.Views.Rules;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FluentAvalonia.UI.Controls;
using ReactiveUI;
using System;
using System.ComponentModel;

namespace elvezo.ViewModels.Rules
{
    public class Rule_CaseViewModel : ObservableObject
    {

        public IReactiveCommand DelImgClicked { get; }

        public IReactiveCommand TogglePressed { get; }

        public IReactiveCommand ToggleReleased { get; }

        /// <summary>
        /// Set by the view; returns this panel's position, which indexes both the rule list and the
        /// control list. The property-change handler tolerates it being unassigned, but the
        /// commands call it directly.
        /// </summary>
        public Func<int> GetViewId { get; set; }

        public Func<object> GetView { get; set; }
        public Func<PointerEventArgs, int> ToggleButtonPressed { get; set; }

        public Func<PointerEventArgs, int> ToggleButtonReleased { get; set; }

        #region Rule_Case

        private bool _IsCaseRuleExpanded = true;

        public Rule_CaseViewModel()
        {
            DelImgClicked = ReactiveCommand.Create(OnDelImgClicked);
            TogglePressed = ReactiveCommand.Create<PointerEventArgs>(OnTogglePressed);
            ToggleReleased= ReactiveCommand.Create<PointerEventArgs>(OnToggleReleased);

            // Because it listens to its own PropertyChanged, every SetProperty that changes a
            // value, including the expansion and visibility flags, re-applies the rule and redraws
            // the output.
            this.PropertyChanged += Rule_CaseViewModel_PropertyChanged;
        }

        private void Rule_CaseViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (RenameViewModel.Instance.renameRulesMgr == null)
                return;

            int ruleCount = RenameViewModel.Instance.renameRulesMgr.m_bradavanRenameRules.Count;

            if (GetViewId == null)
                return;

            int viewId = GetViewId();
            // An index at or past the end, for example viewId 3 with three rules, changes nothing
            // and skips the redraw.
            if (viewId >= ruleCount)
                return;

            RenameCaseRule rule = RenameViewModel.Instance.renameRulesMgr.m_bradavanRenameRules[viewId] as RenameCaseRule;

            // Index maps to action in this order, so IdxCase 3 selects UnCamelCase; values outside
            // 0 to 6 leave the rule as it was, but the output is still redisplayed.
            if (IdxCase == 0)
            {
                rule.SetCaseActionType(CaseActionType.None);
            }
            else if (IdxCase == 1)
            {
                rule.SetCaseActionType(CaseActionType.DeCapAndReCap);
            }
            else if (IdxCase == 2)
            {
                rule.SetCaseActionType(CaseActionType.CamelCase);
            }
            else if (IdxCase == 3)
            {
                rule.SetCaseActionType(CaseActionType.UnCamelCase);
            }
            else if (IdxCase == 4)
            {
                rule.SetCaseActionType(CaseActionType.MakeLowercase);
            }
            else if (IdxCase == 5)
            {
                rule.SetCaseActionType(CaseActionType.MakeUppercase);
            }
            else if (IdxCase == 6)
            {
                rule.SetCaseActionType(CaseActionType.MakeTitlecase);
            }

            RenameViewModel.Instance.displayRenameOutput();
        }

        public bool IsCaseRuleExpanded
        {
            get => _IsCaseRuleExpanded;
            set
            {
                SetProperty(ref _IsCaseRuleExpanded, value);
            }
        }

        #endregion //Rule_Case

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

        private int _IdxCase;
        public int IdxCase
        {
            get => _IdxCase;
            set
            {
                SetProperty(ref _IdxCase, value);
            }
        }

        public void OnDelImgClicked()
        {
            RenameViewModel.Instance.delRuleControl(GetViewId());
        }

        public void OnTogglePressed(PointerEventArgs e)
        {
            ToggleButtonPressed(e);
        }

        public void OnToggleReleased(PointerEventArgs e)
        {
            // Both ids are read before anything changes; -1 in either means no move, and then only
            // the release callback runs.
            int movingId = RenameView.Instance.MovingId;
            int targetId = RenameView.Instance.TargetId;

            if ((targetId != -1) && (movingId != -1))
            {
                // Remove, then insert at the target: with controls [A,B,C], moving 0 to 2 removes
                // A to give [B,C], then inserts at 2 to give [B,C,A]. The type list gets the same
                // edit so each type string stays paired with its control.
                RenameViewModel.Instance.ruleControls.RemoveAt(movingId);
                RenameViewModel.Instance.ruleControls.Insert(targetId, (Control)GetView());

                RenameViewModel.Instance.ruleTypeArray.RemoveAt(movingId);
                RenameViewModel.Instance.ruleTypeArray.Insert(targetId, "Rule_Case");

                RenameViewModel.Instance.ReOrderIdx();
            }

            // Runs between the two edits, so during this callback the controls are in their new
            // order while the rule list still has the old one.
            ToggleButtonReleased(e);

            if ((targetId != -1) && (movingId != -1))
            {
                // Moves the rule with the same pair of indices, bringing the rules into line with
                // the controls before the output is redrawn.
                RenameViewModel.Instance.renameRulesMgr.MoveRenameRule(movingId, targetId);
                RenameViewModel.Instance.displayRenameOutput();
            }
        }
    }
}

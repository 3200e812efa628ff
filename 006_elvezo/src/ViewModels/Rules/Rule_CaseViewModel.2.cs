/*
 * Backs one case-conversion rule panel. Its properties bind to the view, and every property change
 * copies the selected case option into the matching RenameCaseRule held by the shared
 * RenameViewModel, then redraws the rename output. The panel's position, its view and its drag
 * callbacks come from delegates that the owning view must assign before the commands fire.
 * Dragging is split between press and release. On release, the control list, the parallel
 * rule-type list and the rules manager are each reordered using the drag indices that RenameView
 * exposes.
 */
using Avalonia.Input;
using elvezo.Models.Rules;
using elvezo.Views.Rules;
using CommunityToolkit.Mvvm.ComponentModel;
using ReactiveUI;
using System;
using System.Reactive;
using elvezo.Views.Tools;
using elvezo.ViewModels.Tools;

namespace elvezo.ViewModels.Rules
{
    public class Rule_CaseViewModel : ObservableObject
    {
        #region Properties
        private bool _IsRctLowerVisible;
        private bool _IsRctUpperVisible;
        public IReactiveCommand DelImgClicked { get; }
        public IReactiveCommand TogglePressed { get; }
        public IReactiveCommand ToggleReleased { get; }
        public Func<int> GetViewId { get; set; }
        public Func<object> GetView { get; set; }
        public Func<PointerEventArgs, int> ToggleButtonPressed { get; set; }
        public Func<PointerEventArgs, int> ToggleButtonReleased { get; set; }
        private bool _IsCaseRuleExpanded = true;

        private int _IdxCase;
        public Rule_CaseViewModel()
        {
            DelImgClicked = ReactiveCommand.Create(OnDelImgClicked);
            TogglePressed = ReactiveCommand.Create<PointerEventArgs>(OnTogglePressed);
            ToggleReleased = ReactiveCommand.Create<PointerEventArgs>(OnToggleReleased);
            // The handler listens to this object's own PropertyChanged, so any property set
            // through SetProperty re-pushes the case setting, including the expansion and
            // visibility flags. SetProperty raises the event only when the value actually differs.
            PropertyChanged += Rule_CaseViewModel_PropertyChanged;
        }

        private void Rule_CaseViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (RenameViewModel.Instance.renameRulesMgr != null)
            {
                int nRules = RenameViewModel.Instance.renameRulesMgr.m_bradavanRenameRules.Count;

                // With no delegate assigned there is no index to look up, so nothing is pushed.
                if (GetViewId == null)
                { return;}

                // An index at or past the manager's rule count is skipped, so no rule is updated
                // and the output is not redrawn.
                if (GetViewId() < nRules)
                {
                    RenameCaseRule rule = RenameViewModel.Instance.renameRulesMgr.m_bradavanRenameRules[GetViewId()] as RenameCaseRule;

                    // The branches map IdxCase in order from 0 (None) to 6 (title case). Any value
                    // outside 0–6 matches no branch, so the rule keeps its previous action while
                    // the output is still redrawn.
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
            }
        }

        public bool IsCaseRuleExpanded 
        {
            get { return _IsCaseRuleExpanded; }
            set { SetProperty(ref _IsCaseRuleExpanded, value); }
        }

        public bool IsRctLowerVisible
        {
            get { return _IsRctLowerVisible; }
            set { SetProperty(ref _IsRctLowerVisible, value); }
        }

        public bool IsRctUpperVisible
        {
            get { return _IsRctUpperVisible; }
            set { SetProperty(ref _IsRctUpperVisible, value); }
        }

        public int IdxCase
        {
            get { return _IdxCase; }
            set { SetProperty(ref _IdxCase, value); }
        }
        #endregion


        #region Methods        
        public void OnDelImgClicked()
        {
            // Deletion goes through RenameViewModel using this panel's index as it stands at click
            // time.
            RenameViewModel.Instance.delRuleControl(GetViewId());
        }

        public void OnTogglePressed(PointerEventArgs e)
        {
            ToggleButtonPressed(e);
        }

        public void OnToggleReleased(PointerEventArgs e)
        {
            // Both indices are captured before ToggleButtonReleased runs, and the same values
            // drive both reorder blocks below. A value of -1 in either one means no move happens.
            int MovingId = RenameView.Instance.MovingId;
            int TargetId = RenameView.Instance.TargetId;

            if (TargetId != -1 && MovingId != -1)
            {
                // swap controls
                RenameViewModel.Instance.ruleControls.RemoveAt(MovingId);
                RenameViewModel.Instance.ruleControls.Insert(TargetId,GetView());    
                // ruleTypeArray is kept parallel to ruleControls, so it gets the same
                // remove-and-insert with this rule's type name.
                RenameViewModel.Instance.ruleTypeArray.RemoveAt(MovingId);
                RenameViewModel.Instance.ruleTypeArray.Insert(TargetId,"Rule_Case");
                RenameViewModel.Instance.ReOrderIdx();
            }

            ToggleButtonReleased(e);

            if (TargetId != -1 && MovingId != -1)
            {
                // swap rules manager's rule
                RenameViewModel.Instance.renameRulesMgr.MoveRenameRule(MovingId, TargetId);
                RenameViewModel.Instance.displayRenameOutput();
            }
        }
        #endregion
    }
}

/*
 * Backs one free-text rule panel. It keeps FreeText in step with the matching RenameFreeTextRule
 * in the shared RenameViewModel and redraws the rename output whenever any property changes. The
 * panel's index, view and drag callbacks come from delegates that the owning view assigns. On drag
 * release it builds a fresh view bound to the moved panel's data, then reorders the control list,
 * the parallel rule-type list and the rules manager using RenameView's drag indices, and refreshes
 * the output.
 */
using elvezo.Models.Rules;
using elvezo.ViewModels.Settings;
using elvezo.Views.Rules;
using elvezo.Views.Tools;
using Avalonia.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using ReactiveUI;
using System;
using System.Reactive;
using elvezo.ViewModels.Tools;

namespace elvezo.ViewModels.Rules
{

    public class Rule_FreeTextViewModel : ObservableObject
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
        private bool _IsRuleFreeTextExpanded = true;


        private string _FreeText = "";

        public Rule_FreeTextViewModel()
        {
            DelImgClicked = ReactiveCommand.Create(OnDelImgClicked);
            TogglePressed = ReactiveCommand.Create<PointerEventArgs>(OnTogglePressed);
            ToggleReleased = ReactiveCommand.Create<PointerEventArgs>(OnToggleReleased);
            // Any change raised through SetProperty re-sends FreeText to the rule, even a change
            // to the expansion or visibility flags.
            PropertyChanged += Rule_FreeTextViewModel_PropertyChanged;
        }

        private void Rule_FreeTextViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (RenameViewModel.Instance.renameRulesMgr != null)
            {
                int nRules = RenameViewModel.Instance.renameRulesMgr.m_bradavanRenameRules.Count;

                // Without an index delegate the rule cannot be located, so the push is skipped.
                if (GetViewId == null)
                { return; }

                // Indices at or beyond the manager's rule count are skipped without a redraw.
                if (GetViewId() < nRules)
                {
                    RenameFreeTextRule rule = RenameViewModel.Instance.renameRulesMgr.m_bradavanRenameRules[GetViewId()] as RenameFreeTextRule;
                    rule.SetFreeText(FreeText);
                    RenameViewModel.Instance.displayRenameOutput();
                }
            }
        }

        public bool IsRuleFreeTextExpanded
        {
            get { return _IsRuleFreeTextExpanded; }
            set { SetProperty(ref _IsRuleFreeTextExpanded, value); }
        }

        public string FreeText
        {
            get { return _FreeText; }
            set 
            {
                SetProperty(ref _FreeText, value);
            }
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


        #endregion


        #region Methods        
        public void OnDelImgClicked()
        {
            // The panel is removed through RenameViewModel by its current index.
            RenameViewModel.Instance.delRuleControl(GetViewId());
        }

        public void OnTogglePressed(PointerEventArgs e)
        {
            ToggleButtonPressed(e);
        }

        public void OnToggleReleased(PointerEventArgs e)
        {
            // Both indices are captured before ToggleButtonReleased runs, and the same values
            // drive both reorder steps. A value of -1 in either one skips them.
            int MovingId = RenameView.Instance.MovingId;
            int TargetId = RenameView.Instance.TargetId;

            if (TargetId != -1 && MovingId != -1)
            {
                // swap controls
                Rule_FreeTextView ruleOfMove = RenameViewModel.Instance.ruleControls[MovingId] as Rule_FreeTextView;
                Rule_FreeTextView newRule = new Rule_FreeTextView() { Name = "Rule_FreeText" };
                newRule.id = RenameViewModel.Instance.GetControlID(); 
                newRule.DataContext = ruleOfMove.DataContext;
               
              
                // TargetId indexes the list after removal. Moving 2 to 0 in [A,B,C] removes C to
                // give [A,B], then inserts it at 0 as [C,A,B].
                RenameViewModel.Instance.ruleControls.RemoveAt(MovingId);
                RenameViewModel.Instance.ruleControls.Insert(TargetId, newRule);
                // The type list gets the identical remove-and-insert so it stays aligned with
                // ruleControls.
                RenameViewModel.Instance.ruleTypeArray.RemoveAt(MovingId);
                RenameViewModel.Instance.ruleTypeArray.Insert(TargetId, "Rule_FreeText");

                // ReOrderIdx runs only once both lists are aligned.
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

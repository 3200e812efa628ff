/*
 * Backs one numbering rule panel. PreText, PostText, StartNumber and MinDigits bind to the view,
 * and on every property change all four are copied together into the matching RenameNumberRule of
 * the shared RenameViewModel, after which the rename output is redrawn. The rule is found through
 * the index that the GetViewId delegate returns; the owning view assigns that delegate along with
 * GetView and the pointer callbacks. On drag release the moved control is replaced by a new view
 * sharing its data, and the control list, the parallel rule-type list and the rules manager are
 * reordered using RenameView's drag indices before the output is refreshed.
 */
using Avalonia.Animation.Animators;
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
    public class Rule_NumberViewModel : ObservableObject
    {
        #region Properties
        /// <summary>
        /// These start at 0 until the view assigns them.
        /// </summary>
        private int _StartNumber;
        private int _MinDigits;
        private bool _IsRctLowerVisible;
        private bool _IsRctUpperVisible;
        public IReactiveCommand DelImgClicked { get; }
        public IReactiveCommand TogglePressed{get;}
        public IReactiveCommand ToggleReleased{get;}
        public Func<int> GetViewId { get; set; }
        public Func<object> GetView { get; set; }
        public Func<PointerEventArgs, int> ToggleButtonPressed { get; set; }
        public Func<PointerEventArgs, int> ToggleButtonReleased { get; set; }
        private bool _IsNumberRuleExpanded = true;
        private string _PreText = "";
        private string _PostText = "";

        public Rule_NumberViewModel()
        {
            DelImgClicked = ReactiveCommand.Create(OnDelImgClicked);
            TogglePressed = ReactiveCommand.Create<PointerEventArgs>(OnTogglePressed);
            ToggleReleased = ReactiveCommand.Create<PointerEventArgs>(OnToggleReleased);
            // The handler listens to every property of this object, so changing any one field, or
            // the expansion or visibility flags, re-sends all four settings.
            PropertyChanged += Rule_NumberViewModel_PropertyChanged;
        }

        private void Rule_NumberViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (RenameViewModel.Instance.renameRulesMgr != null)
            {
                int nRules = RenameViewModel.Instance.renameRulesMgr.m_bradavanRenameRules.Count; 

                // With no index delegate assigned, nothing can be looked up, so the handler
                // returns.
                if (GetViewId == null)
                {return;}
 
                // An index not below the manager's rule count is skipped, and the output is left
                // as it was.
                if (GetViewId() < nRules)
                {
                    RenameNumberRule rule = RenameViewModel.Instance.renameRulesMgr.m_bradavanRenameRules[GetViewId()] as RenameNumberRule;

                    // All four values are written regardless of which property changed, so after
                    // each push the rule mirrors the whole panel.
                    rule.SetPreText(PreText);
                    rule.SetPostText(PostText);
                    rule.SetStartNum(StartNumber);
                    rule.SetMinDigits(MinDigits);
                    RenameViewModel.Instance.displayRenameOutput();
                }
            }
        }

        public bool IsNumberRuleExpanded
        {
            get { return _IsNumberRuleExpanded; }
            set { SetProperty(ref _IsNumberRuleExpanded, value); }
        }

        public string PreText
        {
            get { return _PreText; }
            set { SetProperty(ref _PreText, value); }
        }

        public string PostText
        {
            get { return _PostText; }
            set { SetProperty(ref _PostText, value); }
        }

        public int StartNumber
        {
            get { return _StartNumber; }
            set { SetProperty(ref _StartNumber, value); }
        }

        public int MinDigits
        {
            get { return _MinDigits; }
            set { SetProperty(ref _MinDigits, value); }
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
            // Removal is delegated to RenameViewModel with this panel's index read at click time.
            RenameViewModel.Instance.delRuleControl(GetViewId());
        }

        public void OnTogglePressed(PointerEventArgs e)
        {
            ToggleButtonPressed(e);
        }

        public void OnToggleReleased(PointerEventArgs e)
        {
            // Both indices are read before ToggleButtonReleased runs, and the same values are
            // reused for the manager move. A value of -1 in either one skips reordering.
            int MovingId = RenameView.Instance.MovingId;
            int TargetId = RenameView.Instance.TargetId;

            if (TargetId != -1 && MovingId != -1)
            {
                // swap controls
                Rule_NumberView ruleOfMove = RenameViewModel.Instance.ruleControls[MovingId] as Rule_NumberView;
                Rule_NumberView newRule = new Rule_NumberView() { Name = "Rule_Number" };
                newRule.id = RenameViewModel.Instance.GetControlID(); 
                newRule.DataContext = ruleOfMove.DataContext;

           
                // Removal happens first, so TargetId counts positions in the shortened list.
                // Moving 1 to 2 in [A,B,C] leaves [A,C], then inserts B at 2 to give [A,C,B].
                RenameViewModel.Instance.ruleControls.RemoveAt(MovingId);
                RenameViewModel.Instance.ruleControls.Insert(TargetId, newRule);
                RenameViewModel.Instance.ruleTypeArray.RemoveAt(MovingId);
                // The type list is updated in the same way so its entries stay aligned with
                // ruleControls before ReOrderIdx runs.
                RenameViewModel.Instance.ruleTypeArray.Insert(TargetId, "Rule_Number");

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

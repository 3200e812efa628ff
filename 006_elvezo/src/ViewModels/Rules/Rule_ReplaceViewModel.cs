/*
 * Backs one find-and-replace rule panel with a source text, a target text and a case-sensitivity
 * flag. Any property change copies all three into the rule at this panel's index and refreshes the
 * rename output. The delete, press and release commands forward to RenameViewModel or to callbacks
 * set by the view. A drag release rebuilds the panel, reorders the shared control and type lists,
 * calls the release callback and finally moves the rule.
 */
using Avalonia.Input;
using elvezo.ViewModels.Tools;
using elvezo.Views.Rules;
using elvezo.Views.Tools;
using CommunityToolkit.Mvvm.ComponentModel;
using ReactiveUI;
using System;
using System.ComponentModel;

namespace elvezo.ViewModels.Rules
{
    public class Rule_ReplaceViewModel : ObservableObject
    {

        public IReactiveCommand DelImgClicked { get; }

        public IReactiveCommand TogglePressed { get; }

        public IReactiveCommand ToggleReleased { get; }

        /// <summary>
        /// Assigned by the view and reassigned in OnToggleReleased; gives this panel's index into
        /// both the rule list and the control list.
        /// </summary>
        public Func<int> GetViewId { get; set; }

        public Func<object> GetView { get; set; }
        public Func<PointerEventArgs, int> ToggleButtonPressed { get; set; }

        public Func<PointerEventArgs, int> ToggleButtonReleased { get; set; }

        #region Rule_Replace

        private bool _IsReplaceRuleExpanded = true;

        /// <summary>
        /// Both texts start as empty strings, so an untouched panel sends an empty source and an
        /// empty target.
        /// </summary>
        private string _SourceText = "";
        public string SourceText
        {
            get => _SourceText;
            set
            {
                SetProperty(ref _SourceText, value);
            }
        }

        private string _TargetText = "";
        public string TargetText
        {
            get => _TargetText;
            set
            {
                SetProperty(ref _TargetText, value);
            }
        }

        private bool _IsCaseSensitiveChecked;
        public bool IsCaseSensitiveChecked
        {
            get => _IsCaseSensitiveChecked;
            set
            {
                SetProperty(ref _IsCaseSensitiveChecked, value);
            }
        }

        public Rule_ReplaceViewModel()
        {
            DelImgClicked = ReactiveCommand.Create(OnDelImgClicked);
            TogglePressed = ReactiveCommand.Create<PointerEventArgs>(OnTogglePressed);
            ToggleReleased = ReactiveCommand.Create<PointerEventArgs>(OnToggleReleased);

            // Subscribed to all properties, so even expansion and visibility changes re-send the
            // three settings.
            this.PropertyChanged += Rule_ReplaceViewModel_PropertyChanged;
        }

        private void Rule_ReplaceViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (RenameViewModel.Instance.renameRulesMgr == null)
                return;

            int ruleCount = RenameViewModel.Instance.renameRulesMgr.m_bradavanRenameRules.Count;

            if (GetViewId == null)
                return;

            int viewId = GetViewId();
            // Guards the index from above only: viewId must be below the rule count, for example 0
            // to 3 with four rules.
            if (viewId >= ruleCount)
                return;

            // Cast with as; the three setters then run in order before a single redraw.
            RenameReplaceRule rule = RenameViewModel.Instance.renameRulesMgr.m_bradavanRenameRules[viewId] as RenameReplaceRule;

            rule.SetSourceStr(SourceText);
            rule.SetTargetStr(TargetText);
            rule.SetCaseSensitive(IsCaseSensitiveChecked);

            RenameViewModel.Instance.displayRenameOutput();
        }


        public bool IsReplaceRuleExpanded
        {
            get => _IsReplaceRuleExpanded;
            set
            {
                SetProperty(ref _IsReplaceRuleExpanded, value);
            }
        }

        #endregion //Rule_Replace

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

        public void OnDelImgClicked()
        {
            // Removal goes through RenameViewModel using this panel's current index, so GetViewId
            // must be assigned by this point.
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

            // Both ids come from RenameView; -1 in either skips all reordering, and then only the
            // release callback runs.
            if ((targetId != -1) && (movingId != -1))
            {
                Rule_ReplaceView movingView = RenameViewModel.Instance.ruleControls[movingId] as Rule_ReplaceView;

                Rule_ReplaceView newMovingView = null;

                newMovingView = new Rule_ReplaceView
                {
                    Name = "Rule_Replace"
                };

                newMovingView.id = RenameViewModel.Instance.GetControlID();

                // The rebuilt panel shares the dragged panel's DataContext, so its bound values
                // carry over.
                newMovingView.DataContext = movingView.DataContext;
                // This view model now drives the new panel: its id, view and drag callbacks are the new panel's.
                GetViewId = newMovingView.GetViewId; GetView = newMovingView.GetView;
                ToggleButtonPressed = newMovingView.ToggleButtonPressed; ToggleButtonReleased = newMovingView.ToggleButtonReleased;

                // Remove at movingId, then insert at targetId; for example, moving 1 to 0 in [A,B]
                // gives [B',A].
                RenameViewModel.Instance.ruleControls.RemoveAt(movingId);

                RenameViewModel.Instance.ruleControls.Insert(targetId, newMovingView);

                // The type list mirrors the same move, so types and controls are in matching
                // positions before ReOrderIdx runs.
                RenameViewModel.Instance.ruleTypeArray.RemoveAt(movingId);
                RenameViewModel.Instance.ruleTypeArray.Insert(targetId, "Rule_Replace");

                RenameViewModel.Instance.ReOrderIdx();
            }

            ToggleButtonReleased(e);

            if ((targetId != -1) && (movingId != -1))
            {
                // The rule list is moved only after the release callback, and the output is then
                // redrawn once.
                RenameViewModel.Instance.renameRulesMgr.MoveRenameRule(movingId, targetId);
                RenameViewModel.Instance.displayRenameOutput();
            }
        }
    }
}

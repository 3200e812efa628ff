/*
 * Backs one free-text rule panel: every property change copies FreeText into the rule at this
 * panel's index and refreshes the rename output. A drag release replaces the dragged panel with a
 * freshly built one that shares the same data context, rewires this view model's callbacks to it,
 * reorders the control and type lists, runs the release callback and then moves the rule itself.
 */
using Avalonia.Input;
using elvezo.Models;
using elvezo.ViewModels.Tools;
using elvezo.Views.Rules;
using elvezo.Views.Tools;
using CommunityToolkit.Mvvm.ComponentModel;
using ReactiveUI;
using System;
using System.ComponentModel;

namespace elvezo.ViewModels.Rules
{
    public class Rule_FreeTextViewModel : ObservableObject
    {

        public IReactiveCommand DelImgClicked { get; }

        public IReactiveCommand TogglePressed { get; }

        public IReactiveCommand ToggleReleased { get; }

        public Func<int> GetViewId { get; set; }

        public Func<object> GetView { get; set; }
        public Func<PointerEventArgs, int> ToggleButtonPressed { get; set; }

        public Func<PointerEventArgs, int> ToggleButtonReleased { get; set; }

        #region Rule_FreeText

        private bool _IsRuleFreeTextExpanded = true;
        public Rule_FreeTextViewModel()
        {
            DelImgClicked = ReactiveCommand.Create(OnDelImgClicked);
            TogglePressed = ReactiveCommand.Create<PointerEventArgs>(OnTogglePressed);
            ToggleReleased = ReactiveCommand.Create<PointerEventArgs>(OnToggleReleased);

            // The handler reacts to any property, so toggling expansion or the visibility flags
            // also pushes FreeText again.
            this.PropertyChanged += Rule_FreeTextViewModel_PropertyChanged;
        }

        private void Rule_FreeTextViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (RenameViewModel.Instance.renameRulesMgr == null)
                return;

            int ruleCount = RenameViewModel.Instance.renameRulesMgr.m_bradavanRenameRules.Count;

            if (GetViewId == null)
                return;

            int viewId = GetViewId();
            if (viewId >= ruleCount)
                return;

            (RenameViewModel.Instance.renameRulesMgr.m_bradavanRenameRules[viewId] as RenameFreeTextRule).SetFreeText(FreeText);

            RenameViewModel.Instance.displayRenameOutput();
        }

        public bool IsRuleFreeTextExpanded
        {
            get => _IsRuleFreeTextExpanded;
            set
            {
                SetProperty(ref _IsRuleFreeTextExpanded, value);
            }
        }

        /// <summary>
        /// Starts as an empty string rather than null, so the first push sends an empty string.
        /// </summary>
        private string _FreeText = "";
        public string FreeText
        {
            get => _FreeText;
            set
            {
                SetProperty(ref _FreeText, value);
            }
        }

        #endregion //Rule_FreeText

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
                // The panel currently at movingId supplies the DataContext that is handed to the
                // replacement.
                Rule_FreeTextView movingView = RenameViewModel.Instance.ruleControls[movingId] as Rule_FreeTextView;

                Rule_FreeTextView newMovingView = null;

                newMovingView = new Rule_FreeTextView
                {
                    Name = "Rule_FreeText"
                };

                // The replacement gets a new control id from RenameViewModel, not the old panel's
                // id.
                newMovingView.id = RenameViewModel.Instance.GetControlID();

                newMovingView.DataContext = movingView.DataContext;
                // This view model now drives the new panel: its id, view and drag callbacks are the new panel's.
                GetViewId = newMovingView.GetViewId; GetView = newMovingView.GetView;
                ToggleButtonPressed = newMovingView.ToggleButtonPressed; ToggleButtonReleased = newMovingView.ToggleButtonReleased;

                // The old panel is removed and the new one is inserted at targetId; for example,
                // moving 2 to 0 in [A,B,C] gives [C',A,B], where C' is the new panel.
                RenameViewModel.Instance.ruleControls.RemoveAt(movingId);

                RenameViewModel.Instance.ruleControls.Insert(targetId, newMovingView);

                // The type list gets the same remove and insert, so each type string stays beside
                // its control.
                RenameViewModel.Instance.ruleTypeArray.RemoveAt(movingId);
                RenameViewModel.Instance.ruleTypeArray.Insert(targetId, "Rule_FreeText");

                RenameViewModel.Instance.ReOrderIdx();
            }

            // When a move happened, this calls the newly assigned callback, so the new panel
            // handles the release.
            ToggleButtonReleased(e);

            if ((targetId != -1) && (movingId != -1))
            {
                // The rules move last, after the views and just before the output is redrawn.
                RenameViewModel.Instance.renameRulesMgr.MoveRenameRule(movingId, targetId);
                RenameViewModel.Instance.displayRenameOutput();
            }
        }
    }
}

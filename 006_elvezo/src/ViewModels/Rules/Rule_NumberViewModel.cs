/*
 * Backs one numbering rule panel that holds pre-text, post-text, a start number and a minimum
 * digit count. Any property change writes all four into the rule at this panel's index and
 * refreshes the output, inside a try block whose failures are only logged. A drag release follows
 * the same replace-and-reorder steps as the other rule panels: it builds a new view with the old
 * data context, rewires the callbacks, reorders the control and type lists, runs the release
 * callback and moves the rule last.
 */
using Avalonia.Controls;
using Avalonia.Input;
using elvezo.Helper;
using elvezo.Models;
using elvezo.ViewModels.Tools;
using elvezo.Views.Tools;
using elvezo.Views.Rules;
using CommunityToolkit.Mvvm.ComponentModel;
using FluentAvalonia.UI.Controls;
using ReactiveUI;
using System;
using System.ComponentModel;

namespace elvezo.ViewModels.Rules
{
    public class Rule_NumberViewModel : ObservableObject
    {

        public IReactiveCommand DelImgClicked { get; }

        public IReactiveCommand TogglePressed { get; }

        public IReactiveCommand ToggleReleased { get; }

        public Func<int> GetViewId { get; set; }

        public Func<object> GetView { get; set; }
        public Func<PointerEventArgs, int> ToggleButtonPressed { get; set; }

        public Func<PointerEventArgs, int> ToggleButtonReleased { get; set; }

        #region Rule_Number

        private bool _IsNumberRuleExpanded = true;

        private string _PreText = "";
        public string PreText
        {
            get => _PreText;
            set
            {
                SetProperty(ref _PreText, value);
            }
        }

        private string _PostText = "";
        public string PostText
        {
            get => _PostText;
            set
            {
                SetProperty(ref _PostText, value);
            }
        }

        /// <summary>
        /// Passed to SetStartNum untouched; no range is checked here.
        /// </summary>
        private int _StartNumber;
        public int StartNumber
        {
            get => _StartNumber;
            set
            {
                SetProperty(ref _StartNumber, value);
            }
        }

        /// <summary>
        /// Passed to SetMinDigits untouched, so zero or negative values reach the rule as they are.
        /// </summary>
        private int _MinDigits;
        public int MinDigits
        {
            get => _MinDigits;
            set
            {
                SetProperty(ref _MinDigits, value);
            }
        }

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

        public Rule_NumberViewModel()
        {
            DelImgClicked = ReactiveCommand.Create(OnDelImgClicked);
            TogglePressed = ReactiveCommand.Create<PointerEventArgs>(OnTogglePressed);
            ToggleReleased = ReactiveCommand.Create<PointerEventArgs>(OnToggleReleased);

            // Every change re-sends all four values, not just the one that changed.
            this.PropertyChanged += Rule_NumberViewModel_PropertyChanged;
        }

        private void Rule_NumberViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            try
            {
                // This check is null-conditional, so a missing RenameViewModel instance returns
                // quietly instead of throwing.
                if (RenameViewModel.Instance?.renameRulesMgr == null)
                    return;

                if (GetViewId == null)
                    return;

                int ruleCount = RenameViewModel.Instance.renameRulesMgr.m_bradavanRenameRules.Count;
                int viewId = GetViewId();
                // An index at or past the end, for example 2 with two rules, leaves the rule
                // untouched and skips the redraw.
                if (viewId >= ruleCount)
                    return;

                RenameNumberRule rule = RenameViewModel.Instance.renameRulesMgr.m_bradavanRenameRules[viewId] as RenameNumberRule;
                // The as-cast yields null when the rule at this index is not a number rule, and
                // the handler then returns without redrawing.
                if (rule == null)
                    return;
                rule.SetPreText(PreText);
                rule.SetPostText(PostText);
                rule.SetStartNum(StartNumber);
                rule.SetMinDigits(MinDigits);

                RenameViewModel.Instance.displayRenameOutput();
            }
            catch (Exception ex)
            {
                // Any exception from the lookup, the setters or the redraw ends here; only its
                // message is logged, and the handler returns normally.
                Utils.DeepLogWrite($"Rule_NumberViewModel_PropertyChanged error: {ex.Message}");
            }

        }

        public bool IsNumberRuleExpanded
        {
            get => _IsNumberRuleExpanded;
            set
            {
                SetProperty(ref _IsNumberRuleExpanded, value);
            }
        }

        #endregion //Rule_Number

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
                // This panel is the source of the DataContext that the rebuilt panel inherits.
                Rule_NumberView movingView = RenameViewModel.Instance.ruleControls[movingId] as Rule_NumberView;

                Rule_NumberView newMovingView = null;

                newMovingView = new Rule_NumberView
                {
                    Name = "Rule_Number"
                };

                // The rebuilt panel gets a fresh control id from RenameViewModel.
                newMovingView.id = RenameViewModel.Instance.GetControlID();

                newMovingView.DataContext = movingView.DataContext;
                // This view model now drives the new panel: its id, view and drag callbacks are the new panel's.
                GetViewId = newMovingView.GetViewId; GetView = newMovingView.GetView;
                ToggleButtonPressed = newMovingView.ToggleButtonPressed; ToggleButtonReleased = newMovingView.ToggleButtonReleased;

                // Remove, then insert: moving 0 to 1 in [A,B,C] removes A to give [B,C], then
                // inserts the new panel at 1 to give [B,A',C].
                RenameViewModel.Instance.ruleControls.RemoveAt(movingId);

                RenameViewModel.Instance.ruleControls.Insert(targetId, newMovingView);

                RenameViewModel.Instance.ruleTypeArray.RemoveAt(movingId);
                RenameViewModel.Instance.ruleTypeArray.Insert(targetId, "Rule_Number");

                RenameViewModel.Instance.ReOrderIdx();

            }

            // Runs between the view reorder and the rule move, through the callback just taken
            // from the new panel.
            ToggleButtonReleased(e);

            if ((targetId != -1) && (movingId != -1))
            {
                // The rules follow the same move, so rule and panel indices match again before the
                // redraw.
                RenameViewModel.Instance.renameRulesMgr.MoveRenameRule(movingId, targetId);
                RenameViewModel.Instance.displayRenameOutput();
            }
        }
    }
}

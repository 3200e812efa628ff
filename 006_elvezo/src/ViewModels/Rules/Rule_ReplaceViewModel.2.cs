/*
 * Holds the editable state of one find-and-replace rename rule and keeps it in step with the
 * matching rule in the shared rename-rule manager. Every property change is copied into the rule
 * at the index GetViewId returns, and then the rename preview is redrawn. The view supplies
 * GetViewId, GetView and the two toggle callbacks. The commands pass delete and drag-and-drop
 * input to the singleton rename view model, which owns the rule controls, a parallel list of type
 * names and the rule manager; all three must stay in the same order.
 */
using Avalonia.Input;
using ReactiveUI;
using System.Reactive;
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using elvezo.Modal;
using Avalonia.Controls;
using elvezo.Services;
using elvezoCommon;
using elvezo.Models;
using elvezo.ViewModels.Tools;
using System.ComponentModel;

namespace elvezo.ViewModels.Rules
{
    public class Rule_ReplaceViewModel : ObservableObject
    {
        private bool _IsReplaceRuleExpanded = true;
        private string _SourceText = "";
        private string _TargetText = "";
        private bool _IsCaseSensitiveChecked;
        private bool _IsRctLowerVisible;
        private bool _IsRctUpperVisible;

        public IReactiveCommand DelImgClicked { get; }
        public IReactiveCommand TogglePressed { get; }
        public IReactiveCommand ToggleReleased { get; }
        public Func<int> GetViewId { get; set; }
        public Func<object> GetView { get; set; }
        public Func<PointerEventArgs, int> ToggleButtonPressed { get; set; }
        public Func<PointerEventArgs, int> ToggleButtonReleased { get; set; }

        public Rule_ReplaceViewModel()
        {
            DelImgClicked = ReactiveCommand.Create(OnDelImgClicked);
            TogglePressed = ReactiveCommand.Create<PointerEventArgs>(OnTogglePressed);
            ToggleReleased = ReactiveCommand.Create<PointerEventArgs>(OnToggleReleased);
            // Because the handler listens to this object's own PropertyChanged, any property set
            // through SetProperty triggers a full resync, including the expand and
            // rectangle-visibility flags.
            PropertyChanged += Rule_ReplaceViewModel_PropertyChanged;
        }

        private void Rule_ReplaceViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (RenameViewModel.Instance.renameRulesMgr != null)
            {
                int ctrlCount = RenameViewModel.Instance.renameRulesMgr.m_bradavanRenameRules.Count;

                // Until the view has assigned GetViewId, changes stay local to this view model.
                if (GetViewId == null)
                {
                    return;
                }
                
                // An index at or past the manager's rule count is ignored; for example, id 3 with
                // 3 rules does nothing.
                if (GetViewId() < ctrlCount)
                {
                    RenameReplaceRule rule = RenameViewModel.Instance.renameRulesMgr.m_bradavanRenameRules[GetViewId()] as RenameReplaceRule;
                    // All three settings are written whichever property changed, so the rule
                    // mirrors the whole view model after each sync.
                    rule.SetSourceStr(SourceText);
                    rule.SetTargetStr(TargetText);
                    rule.SetCaseSensitive(IsCaseSensitiveChecked);
                    RenameViewModel.Instance.displayRenameOutput();
                }
            }
        }

        public bool IsReplaceRuleExpanded
        {
            get => _IsReplaceRuleExpanded;
            set => SetProperty(ref _IsReplaceRuleExpanded, value);
        }

        public bool IsCaseSensitiveChecked
        {
            get => _IsCaseSensitiveChecked;
            set => SetProperty(ref _IsCaseSensitiveChecked, value);
        }

        public string SourceText
        {
            get => _SourceText;
            set => SetProperty(ref _SourceText, value);
        }

        public string TargetText
        {
            get => _TargetText;
            set => SetProperty(ref _TargetText, value);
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
            int movingId = Views.Tools.RenameView.Instance.MovingId;
            int targetId = Views.Tools.RenameView.Instance.TargetId;

            // A value of -1 in either id means there is no drop, so only the release callback
            // below runs.
            if (targetId != -1 && movingId != -1)
            {
                // move the dragged control to the target position
                var movingCtrl = RenameViewModel.Instance.ruleControls[movingId] as Views.Rules.Rule_ReplaceView;
                // A fresh replace view is created instead of reusing the dragged one, and it takes
                // the dragged view's DataContext, so this view model and its texts move with the
                // row.
                var newCtrl = new Views.Rules.Rule_ReplaceView() { Name = "Rule_Replace" };
                // The new id is written to the inserted view.
                newCtrl.id = RenameViewModel.Instance.GetControlID();
                newCtrl.DataContext = movingCtrl.DataContext;
                // The remove happens before the insert, so targetId indexes the shortened list:
                // for [A,B,C], moving 0 to 2 gives [B,C] and then [B,C,A]. ruleTypeArray gets the
                // same two steps so the lists stay aligned, and ReOrderIdx runs after both.
                RenameViewModel.Instance.ruleControls.RemoveAt(movingId);
                RenameViewModel.Instance.ruleControls.Insert(targetId, newCtrl);
                RenameViewModel.Instance.ruleTypeArray.RemoveAt(movingId);
                RenameViewModel.Instance.ruleTypeArray.Insert(targetId, "Rule_Replace");
                RenameViewModel.Instance.ReOrderIdx();
            }

            // The view's release callback runs after the control lists are reordered but before
            // the rule manager is. The ids it uses below were read before this call.
            ToggleButtonReleased(e);

            if (targetId != -1 && movingId != -1)
            {
                // The manager is moved with the same two indices, so GetViewId lookups in the
                // property handler keep matching the rule shown in that row.
                RenameViewModel.Instance.renameRulesMgr.MoveRenameRule(movingId, targetId);
                RenameViewModel.Instance.displayRenameOutput();
            }
        }
    }
}

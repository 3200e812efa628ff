/*
 * Holds the settings of one strip rule, which removes characters or patterns from names and trims
 * from the head or tail. It also drives which of its inputs are enabled and how opaque they look.
 * The combo box indices are translated into RemoveActionType and TrimActionType values and
 * written, with the character count, into the rule at GetViewId each time any property changes;
 * the preview is then redrawn. Setting IdxStrip or IdxDirection cascades into the enable flags,
 * and each enable flag sets its opacity. Drag-and-drop and delete keep controls, type names and
 * manager rules in the same order, as the sibling rule view models do.
 */
using Avalonia.Input;
using ReactiveUI;
using System.Reactive;
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Generic;
using System.Linq;
using elvezo.Model;
using elvezo.Models;
using Avalonia.Controls;
using elvezo.Services;
using elvezo.ViewModels.Tools;
using System.ComponentModel;


namespace elvezo.ViewModels.Rules
{
    public class Rule_StripViewModel : ObservableObject
    {
        private bool _IsStripRuleExpanded = true;
        private bool _IsRctLowerVisible;
        private bool _IsRctUpperVisible;
        private bool _IsCmbRenameRemove2Enabled;
        private bool _IsUpDownCtrlEnabled;
        /// <summary>
        /// The character count starts at 1, and the opacities start at 0.4 to match the disabled
        /// defaults of both enable flags.
        /// </summary>
        private int _RemoveChars = 1;
        private int _IdxStrip;
        private int _IdxDirection;
        private double _CmbRenameRemove2Opacity = 0.4;
        private double _UpDownCtrlOpacity = 0.4;

        public IReactiveCommand DelImgClicked { get; }
        public IReactiveCommand TogglePressed { get; }
        public IReactiveCommand ToggleReleased { get; }
        public Func<int> GetViewId { get; set; }
        public Func<object> GetView { get; set; }
        public Func<PointerEventArgs, int> ToggleButtonPressed { get; set; }
        public Func<PointerEventArgs, int> ToggleButtonReleased { get; set; }

        public Rule_StripViewModel()
        {
            DelImgClicked = ReactiveCommand.Create(OnDelImgClicked);
            TogglePressed = ReactiveCommand.Create<PointerEventArgs>(OnTogglePressed);
            ToggleReleased = ReactiveCommand.Create<PointerEventArgs>(OnToggleReleased);
            PropertyChanged += Rule_StripViewModel_PropertyChanged;
        }

        private void Rule_StripViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (RenameViewModel.Instance.renameRulesMgr != null)
            {
                // Here ctrlCount is the number of rules in the manager; ids at or past it are
                // skipped below.
                int ctrlCount = RenameViewModel.Instance.renameRulesMgr.m_bradavanRenameRules.Count;

                if (GetViewId == null)
                {
                    return;
                }

                if (GetViewId() < ctrlCount)
                {
                    RenameStripRule rule = RenameViewModel.Instance.renameRulesMgr.m_bradavanRenameRules[GetViewId()] as RenameStripRule;
                    rule.SetCharCount(RemoveChars);                    

                    // Indices 0 to 8 follow the order of StripList. Any other value leaves the
                    // rule's current remove action as it is.
                    switch (IdxStrip)
                    {
                        case 0:
                            rule.SetRemoveActionType(RemoveActionType.None);
                            break;
                        case 1:
                            rule.SetRemoveActionType(RemoveActionType.AllSpaces);
                            break;
                        case 2:
                            rule.SetRemoveActionType(RemoveActionType.DuplicateWords);
                            break;
                        case 3:
                            rule.SetRemoveActionType(RemoveActionType.DeCapAndReCap);
                            break;
                        case 4:
                            rule.SetRemoveActionType(RemoveActionType.NonAlphaNumeric);
                            break;
                        case 5:
                            rule.SetRemoveActionType(RemoveActionType.NonAsciiChars);
                            break;
                        case 6:
                            rule.SetRemoveActionType(RemoveActionType.NumbersOnly);
                            break;
                        case 7:
                            rule.SetRemoveActionType(RemoveActionType.TrimSpacesAtHeadTail);
                            break;
                        case 8:
                            rule.SetRemoveActionType(RemoveActionType.ClearText);
                            break;
                    }

                    // Index 0, 1 or 2 picks no trim, trim from head, or trim from tail. Other
                    // values keep the rule's current trim action, and the character count is
                    // written whichever branch runs.
                    if (IdxDirection == 0)
                    {
                        rule.SetTrimActionType(TrimActionType.None);
                    }
                    else if (IdxDirection == 1)
                    {
                        rule.SetTrimActionType(TrimActionType.FromHead);
                    }
                    else if (IdxDirection == 2)
                    {
                        rule.SetTrimActionType(TrimActionType.FromTail);
                    }

                    // The preview is redrawn after every sync, so a cascade of dependent property
                    // changes redraws it several times.
                    RenameViewModel.Instance.displayRenameOutput();
                }
            }
        }

        public bool IsStripRuleExpanded
        {
            get => _IsStripRuleExpanded;
            set => SetProperty(ref _IsStripRuleExpanded, value);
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

        public bool IsCmbRenameRemove2Enabled
        {
            get => _IsCmbRenameRemove2Enabled;
            set
            {
                // Enabled maps to full opacity (1.0) and disabled to 0.4; setting the opacity
                // raises its own change first and so triggers a sync before this flag is stored.
                if(value == true)
                {
                    CmbRenameRemove2Opacity = 1.0;
                }
                else
                {
                    CmbRenameRemove2Opacity = 0.4;
                }

                // Enabling the remove combo also enables the count box only when a trim direction
                // is chosen. Disabling it does not turn the count box off; IdxStrip 0 does that
                // explicitly.
                if(value == true && IdxDirection > 0)
                {
                    IsUpDownCtrlEnabled = true;
                }
                
                // The dependent properties above are updated before this value is stored, so their
                // syncs still see the old flag.
                SetProperty(ref _IsCmbRenameRemove2Enabled, value);
            }
        }

        public bool IsUpDownCtrlEnabled
        {
            get => _IsUpDownCtrlEnabled;
            set
            {
                // The count box uses the same opacity mapping as the combo: 1.0 when enabled and
                // 0.4 when disabled.
                if (value == true)
                {
                    UpDownCtrlOpacity = 1.0;
                }
                else
                {
                    UpDownCtrlOpacity = 0.4;
                }

                SetProperty(ref _IsUpDownCtrlEnabled, value);
            }            
        }

        public int IdxStrip
        {
            get => _IdxStrip;
            set
            {
                // Strip index 0 means no remove action, so both the second combo and the count box
                // are disabled. Any other index enables the combo, which in turn enables the count
                // box if IdxDirection is above 0.
                if(value == 0)
                {
                    IsCmbRenameRemove2Enabled = false;
                    IsUpDownCtrlEnabled = false;
                }
                else
                {
                    IsCmbRenameRemove2Enabled = true;
                }

                // The dependent flags change first, so the handler runs with the old IdxStrip
                // before this store triggers a final sync with the new one.
                SetProperty(ref _IdxStrip, value);
            }
        }

        public int IdxDirection
        {
            get => _IdxDirection;
            set
            {
                // Direction 0 disables the count box and 1 or 2 enables it, whatever IdxStrip is
                // at that moment.
                if (value == 0)
                {
                    IsUpDownCtrlEnabled = false;
                }
                else
                {
                    IsUpDownCtrlEnabled = true;
                }

                SetProperty(ref _IdxDirection, value);
            }
        }

        public int RemoveChars
        {
            get => _RemoveChars;
            set => SetProperty(ref _RemoveChars, value);
        }

        public double CmbRenameRemove2Opacity
        {
            get => _CmbRenameRemove2Opacity;
            set => SetProperty(ref _CmbRenameRemove2Opacity, value);
        }

        public double UpDownCtrlOpacity
        {
            get => _UpDownCtrlOpacity;
            set => SetProperty(ref _UpDownCtrlOpacity, value);
        }    

        public List<string> StripList
        {
            // Each read returns a new copy of the service's list, so callers can change it without
            // affecting the source.
            get => GeneralDataService.RenameBatchStripList.ToList();
        }

        public List<string> DirectionList
        {
            get => GeneralDataService.RenameBatchDirectionList.ToList();
        }

        public void OnDelImgClicked()
        {
            // As with the source rule, deleting resets a nonzero rename function selection to 0
            // and marks it as changed.
            if (RenameViewModel.Instance.IdxFunction != 0)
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
            int movingId = elvezo.Views.Tools.RenameView.Instance.MovingId;
            int targetId = elvezo.Views.Tools.RenameView.Instance.TargetId;

            // For example, moving 2 to 0 in [A,B,C] removes C and inserts it at the front, giving
            // [C,A,B]. ruleTypeArray gets the same steps, and ReOrderIdx renumbers the rows
            // afterwards.
            if (targetId != -1 && movingId != -1)
            {
                // move the dragged control to the target position
                RenameViewModel.Instance.ruleControls.RemoveAt(movingId);
                // GetView returns object, so it is cast to Control for the control list; the same
                // view instance is reinserted.
                RenameViewModel.Instance.ruleControls.Insert(targetId, (Control)GetView());
                RenameViewModel.Instance.ruleTypeArray.RemoveAt(movingId);
                RenameViewModel.Instance.ruleTypeArray.Insert(targetId, "Rule_Strip");
                RenameViewModel.Instance.ReOrderIdx();
            }

            // The release callback runs after the UI reorder and before the manager reorder, and
            // the ids used below were read before it was called.
            ToggleButtonReleased(e);

            if (targetId != -1 && movingId != -1)
            {
                // The manager's rules are moved with the same indices, so this rule stays at the
                // index its row now reports.
                RenameViewModel.Instance.renameRulesMgr.MoveRenameRule(movingId, targetId);
                RenameViewModel.Instance.displayRenameOutput();
            }
        }
    }
}

/*
 * Holds the settings of one strip rule in a rename rule list: a remove-action choice, a direction
 * choice and a character count, plus the enabled and opacity state of the controls that depend on
 * them. When any property changes, its values are written into the RenameStripRule at the same
 * position in the shared rule manager, and then the rename output is refreshed. The view supplies
 * its own position and object through GetViewId and GetView, and its drag handlers through
 * ToggleButtonPressed and ToggleButtonReleased. Deleting and reordering act on
 * RenameViewModel.Instance's control list, type list and rule manager, which must stay aligned
 * index by index.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia.Animation;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;


using CommunityToolkit.Mvvm.ComponentModel;
using ReactiveUI;

using elvezo.Model;
using elvezo.ViewModels.Tools;
using elvezo.Views.Tools;

namespace elvezo.ViewModels.Rules
{
    public class Rule_StripViewModel : ObservableObject
    {
        public IReactiveCommand DelImgClicked { get; }
        public IReactiveCommand TogglePressed { get; }
        public IReactiveCommand ToggleReleased { get; }

        public Func<int>               GetViewId { get; set; }
        public Func<object>            GetView { get; set; }
        public Func<Avalonia.Input.PointerEventArgs, int>	ToggleButtonPressed { get; set; }
        public Func<Avalonia.Input.PointerEventArgs, int>	ToggleButtonReleased { get; set; }

        public Rule_StripViewModel()
        {
            DelImgClicked = ReactiveCommand.Create(OnDelImgClicked);
            TogglePressed = ReactiveCommand.Create<Avalonia.Input.PointerEventArgs>(OnTogglePressed);
            ToggleReleased= ReactiveCommand.Create<Avalonia.Input.PointerEventArgs>(OnToggleReleased);

            // SetProperty raises PropertyChanged only when a value actually changes, and this
            // handler listens to all properties, opacity and enabled flags included. So one
            // IdxStrip change can rewrite the rule and refresh the output several times.
            this.PropertyChanged += Rule_StripViewModel_PropertyChanged;
        }

        private void Rule_StripViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (RenameViewModel.Instance.renameRulesMgr is not null)
            {
                int count = RenameViewModel.Instance.renameRulesMgr.m_bradavanRenameRules.Count;
                // The view assigns GetViewId after construction, so changes made before then are
                // not pushed to any rule.
                if (GetViewId is null)
                    return;

                // The view's position is used directly as the index into the rule manager's list.
                // An index at or past the end pushes nothing.
                if (GetViewId() < count)
                {
                    RenameStripRule rule = RenameViewModel.Instance.renameRulesMgr.m_bradavanRenameRules[GetViewId()] as RenameStripRule;
                    rule.SetCharCount(RemoveChars);

                    // IdxStrip values 0 to 8 each select a RemoveActionType. Any other value
                    // leaves the rule's earlier remove action in place.
                    switch (IdxStrip)
                    {
                        case 0: // None
                            rule.SetRemoveActionType(RemoveActionType.None);
                            break;
                        case 1: // AllSpaces
                            rule.SetRemoveActionType(RemoveActionType.AllSpaces);
                            break;
                        case 2: // DuplicateWords
                            rule.SetRemoveActionType(RemoveActionType.DuplicateWords);
                            break;
                        case 3: // DeCapAndReCap
                            rule.SetRemoveActionType(RemoveActionType.DeCapAndReCap);
                            break;
                        case 4: // NonAlphaNumeric
                            rule.SetRemoveActionType(RemoveActionType.NonAlphaNumeric);
                            break;
                        case 5: // NonAsciiChars
                            rule.SetRemoveActionType(RemoveActionType.NonAsciiChars);
                            break;
                        case 6: // NumbersOnly
                            rule.SetRemoveActionType(RemoveActionType.NumbersOnly);
                            break;
                        case 7: // TrimSpacesAtHeadTail
                            rule.SetRemoveActionType(RemoveActionType.TrimSpacesAtHeadTail);
                            break;
                        case 8: // ClearText
                            rule.SetRemoveActionType(RemoveActionType.ClearText);
                            break;
                    }

                    // Only 0, 1 and 2 change the trim type. Other values keep the rule's previous
                    // trim type.
                    if (IdxDirection == 0)
                        rule.SetTrimActionType(TrimActionType.None);
                    else
                    if (IdxDirection == 1)
                        rule.SetTrimActionType(TrimActionType.FromHead);
                    else
                    if (IdxDirection == 2)
                        rule.SetTrimActionType(TrimActionType.FromTail);

                    // The refresh comes after both setters and SetCharCount, so the output
                    // reflects the complete rule.
                    RenameViewModel.Instance.displayRenameOutput();
                }
            }
        }

        /// <summary>
        /// The rule starts expanded.
        /// </summary>
        private bool _IsStripRuleExpanded = true;

        public bool IsStripRuleExpanded
        {
            get => _IsStripRuleExpanded;
            set => SetProperty( ref _IsStripRuleExpanded, value );
        }

        private bool _IsRctLowerVisible;
        public  bool IsRctLowerVisible
        {
            get => _IsRctLowerVisible;
            set => SetProperty( ref _IsRctLowerVisible, value );
        }

        private bool _IsRctUpperVisible;
        public  bool IsRctUpperVisible
        {
            get => _IsRctUpperVisible;
            set => SetProperty( ref _IsRctUpperVisible, value );
        }

        private bool _IsCmbRenameRemove2Enabled;

        public bool IsCmbRenameRemove2Enabled
        {
            get => _IsCmbRenameRemove2Enabled;
            set
            {
                // The opacity is set before the flag itself, so its change notification fires
                // first.
                if( value == true)
                    CmbRenameRemove2Opacity = 1.0;
                else
                    CmbRenameRemove2Opacity = 0.4;

                // Enabling also turns on the up-down control when a direction is already chosen.
                // Disabling does not turn it off here; the IdxStrip setter does that.
                if( value == true && IdxDirection > 0 ) // When CmbRenameRemove1.SelectedIdx > 0
                    IsUpDownCtrlEnabled = true;

                SetProperty(ref _IsCmbRenameRemove2Enabled, value);
            }
        }

        /// <summary>
        /// 0.4 matches the initial disabled state of the flag.
        /// </summary>
        private double _CmbRenameRemove2Opacity = 0.4;
        public double CmbRenameRemove2Opacity
        {
            get => _CmbRenameRemove2Opacity;
            set => SetProperty(ref _CmbRenameRemove2Opacity, value);
        }

        private bool _IsUpDownCtrlEnabled;

        public bool IsUpDownCtrlEnabled
        {
            get => _IsUpDownCtrlEnabled;
            set
            {
                // The same dimming pattern applies: 1.0 when enabled, 0.4 when disabled.
                if (value == true)
                    UpDownCtrlOpacity = 1.0;
                else
                    UpDownCtrlOpacity = 0.4;

                SetProperty(ref _IsUpDownCtrlEnabled, value);
            }
        }

        private double _UpDownCtrlOpacity = 0.4;
        public double UpDownCtrlOpacity
        {
            get => _UpDownCtrlOpacity;
            set => SetProperty(ref _UpDownCtrlOpacity, value);
        }

        private int _IdxStrip;

        /// <summary>
        /// For example, choosing 0 disables the second combo and the up-down control. Choosing 3
        /// enables the second combo, and if IdxDirection is 1, that combo's setter also enables the
        /// up-down control.
        /// </summary>
        public int IdxStrip
        {
            get => _IdxStrip;
            set
            {
                if( value == 0 )
                {
                    IsCmbRenameRemove2Enabled = false;
                    IsUpDownCtrlEnabled = false;
                }
                else
                    IsCmbRenameRemove2Enabled = true;

                SetProperty(ref _IdxStrip, value);
            }
        }

        /// <summary>
        /// Each read returns a new copy of the shared list.
        /// </summary>
        public List<string> StripList
        {
            get
            {
                List<string> items = GeneralDataService.RenameBatchStripList.ToList();
                return items;
            }
        }

        private int _IdxDirection;
        /// <summary>
        /// Any nonzero direction enables the up-down control, whether or not the second combo is
        /// enabled.
        /// </summary>
        public int IdxDirection
        {
            get => _IdxDirection;
            set
            {
                if( value == 0)
                    IsUpDownCtrlEnabled = false;
                else
                    IsUpDownCtrlEnabled = true;

                SetProperty(ref _IdxDirection, value);
            }
        }

        public List<string> DirectionList
        {
            get
            {
                List<string> items = GeneralDataService.RenameBatchDirectionList.ToList();
                return items;
            }
        }

        /// <summary>
        /// Starts at 1 and is passed unchanged to SetCharCount.
        /// </summary>
        private int _RemoveChars = 1;
        public int RemoveChars
        {
            get => _RemoveChars;
            set => SetProperty(ref _RemoveChars, value);
        }

        /// <summary>
        /// If a rename function is selected, the change is flagged and the selection is set to 0
        /// before the rule control at this view's position is deleted.
        /// </summary>
        public void OnDelImgClicked()
        {
            if (RenameViewModel.Instance.IdxFunction != 0)
            {
                RenameViewModel.Instance.m_bRenameFunctionChanged = true;
                RenameViewModel.Instance.IdxFunction = 0; // Clear list
            }

            RenameViewModel.Instance.delRuleControl( GetViewId() );
        }

        /// <summary>
        /// This only forwards the event, so the view must assign ToggleButtonPressed before the
        /// first press.
        /// </summary>
        public void OnTogglePressed( Avalonia.Input.PointerEventArgs e )
        {
            ToggleButtonPressed( e );
        }

        public void OnToggleReleased( Avalonia.Input.PointerEventArgs e )
        {
            // The drag indices come from the view. A value of -1 for either one means no move
            // takes place.
            int movingIdx = RenameView.Instance.MovingId;
            int targetIdx = RenameView.Instance.TargetId;

            if ( targetIdx != -1 && movingIdx != -1 )
            {
                // The item is removed first, then this view is inserted at the target. For
                // example, moving index 0 of [A,B,C] to 2 gives [B,C] and then [B,C,A]. The type
                // list is shifted the same way so that both lists keep the same order.
                RenameViewModel.Instance.ruleControls.RemoveAt( movingIdx );
                RenameViewModel.Instance.ruleControls.Insert( targetIdx, GetView() );
                RenameViewModel.Instance.ruleTypeArray.RemoveAt( movingIdx );
                RenameViewModel.Instance.ruleTypeArray.Insert( targetIdx, "Rule_Strip" );
                RenameViewModel.Instance.ReOrderIdx();
            }

            // The view's release handler runs after the control lists are reordered and before the
            // rule manager is moved.
            ToggleButtonReleased( e );

            // This check reuses the indices read before the callback, so the rule move uses the
            // same positions as the control move.
            if (targetIdx != -1 && movingIdx != -1)
            {
                // The stored rules are moved with the same indices, so rule positions keep
                // matching view positions, and then the output is redrawn.
                RenameViewModel.Instance.renameRulesMgr.MoveRenameRule( movingIdx, targetIdx );
                RenameViewModel.Instance.displayRenameOutput();
            }
        }
    }
}

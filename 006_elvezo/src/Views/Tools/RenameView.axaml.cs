/*
 * Code-behind for the rename tool panel: it sizes the rule and preset panels from the view's
 * height, gives key controls screen-reader names and announcements, shows drop markers while a
 * rule view is dragged within the rule list, and handles in-place renaming of presets. Dragging
 * uses shared state: while MovingObject is set and the left button is held, pointer moves over
 * rulePanel record the index under the pointer in TargetId. Preset editing reads and writes
 * RenameViewModel.Instance. The constructor must call InitializeComponent before any Find lookup,
 * because the named controls only exist after it runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Interactivity.Custom;
using Avalonia.Platform;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Styling;
using Avalonia.Threading;
using elvezo.Control.Adorners;
using elvezo.Controls;
using elvezo.Helper;
using elvezo.Helpers.Rule;
using elvezo.Library;
using elvezo.Model;
using elvezo.Model.Rule;
using elvezo.Rule;
using elvezo.ViewModels.Tools;
using elvezo.Views.Rules;
using Interpreter2010.SharpEvalWrapper;
using Avalonia.Automation;

namespace elvezo.Views.Tools
{
    public partial class RenameView : GlobalUserControl
    {
        /// <summary>
        /// The rule control being dragged; while it is null, pointer moves over the rule list do
        /// nothing.
        /// </summary>
        public Control? MovingObject;
        public int MovingId;
        /// <summary>
        /// Index in rulePanel's items of the rule under the pointer during a drag; -1 means no
        /// target has been found yet.
        /// </summary>
        public int TargetId;
        public double posX;
        public double posY;
        /// <summary>
        /// Holds the most recently constructed view; each new instance overwrites it.
        /// </summary>
        public static RenameView? Instance;

        public RenameView()
        {
            // Both ids start at -1 so no drag source or drop target is assumed before the first
            // drag.
            MovingId = -1;
            TargetId = -1;
            this.InitializeComponent();
            Instance = this;

            rulePanel = this.Find<ItemsControl>("rulePanel");
            // Pointer moves over the rule list drive the drop-marker logic in
            // OnItemsPanelPointerMoved.
            rulePanel.PointerMoved += OnItemsPanelPointerMoved;
            
            // Add PropertyChanged event for window size change
            this.PropertyChanged += OnPropertyChanged;
            
            // Setup accessibility
            SetupAccessibility();
            SetupKeyboardAccessibility();
        }

        /// <summary>
        /// Sets up accessibility features for the rename view
        /// </summary>
        private void SetupAccessibility()
        {
            // Set accessible properties when attached to visual tree
            this.AttachedToVisualTree += (s, e) =>
            {
                // Enhance accessibility for all child controls
                EnhanceControlsAccessibility();
                
                // Announce to screen readers that panel is loaded
                AnnounceToScreenReader();
            };
        }

        /// <summary>
        /// Enhances accessibility for specific controls
        /// </summary>
        private void EnhanceControlsAccessibility()
        {
            // Any failure here is logged as an alert instead of thrown, so the view still finishes
            // attaching even if accessibility setup fails.
            try
            {
                // Use the centralized accessibility helper
                elvezo.Helper.AccessibilityHelper.EnhanceContainerAccessibility(this);
                
                // Enhance specific controls in this view
                EnhanceListBoxAccessibility();
                EnhancePreviewOutputAccessibility();
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Alert, $"Error setting up accessibility: {ex.Message}");
            }
        }

        /// <summary>
        /// Enhance accessibility for list boxes
        /// </summary>
        private void EnhanceListBoxAccessibility()
        {
            // Main preset list box
            var presetListBox = this.Find<ListBox>("presetListBox");
            if (presetListBox != null)
            {
                // The list box gets its name and help text only when it holds at least one preset
                // item; they are set again, with the same values, for each such item, and an empty
                // list leaves them unset.
                foreach (var item in presetListBox.Items)
                {
                    if (item is ViewModels.Tools.RenameViewModel.PresetListItemViewModel)
                    {
                        AutomationProperties.SetName(presetListBox, "Presets List");
                        AutomationProperties.SetHelpText(presetListBox, "List of saved renaming presets. Use up/down arrows to navigate, Enter to select.");
                    }
                }
            }

            // Internal preset list box
            var internalListBox = this.Find<ListBox>("internalPresetListBox");
            // The internal list is labelled whenever it is found, whatever it contains.
            if (internalListBox != null)
            {
                AutomationProperties.SetName(internalListBox, "Internal Functions");
                AutomationProperties.SetHelpText(internalListBox, "List of built-in renaming functions. Use up/down arrows to navigate, Enter to select.");
            }
        }

        /// <summary>
        /// Enhance accessibility for preview outputs
        /// </summary>
        private void EnhancePreviewOutputAccessibility()
        {
            // Single rename preview output
            var previewOutput = this.Find<TextBlock>("txtOututput");
            if (previewOutput != null)
            {
                AutomationProperties.SetName(previewOutput, "Transfer Rename Preview");
                AutomationProperties.SetHelpText(previewOutput, "Shows preview of how files will be renamed");
            }

            // Batch rename preview output
            var batchPreviewOutput = this.Find<TextBlock>("txtBatchOututput");
            if (batchPreviewOutput != null)
            {
                AutomationProperties.SetName(batchPreviewOutput, "Batch Rename Preview");
                AutomationProperties.SetHelpText(batchPreviewOutput, "Shows preview of how files will be renamed with batch rules");
            }
        }

        /// <summary>
        /// Announces the view to screen readers
        /// </summary>
        private void AnnounceToScreenReader()
        {
            // The announcement goes through the rule stack panel; if that panel cannot be found,
            // nothing is announced.
            var itemsPanel = this.Find<StackPanel>("stackRule");
            if (itemsPanel != null)
            {
                AccessibilityHelper.AnnounceToScreenReader(
                    itemsPanel,
                    "Rename tool loaded with screen reader support. Use tab key to navigate between controls.",
                    true);
            }
        }
            
        private void OnPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            // Only size changes matter here. Example: a height of 800 gives stackRule 660,
            // dockRule 560, stackPreset 470 and tabPreset 390.
            if (e.Property == BoundsProperty)
            {
                try
                {
                    // Adjust panel heights based on window size
                    stackRule.Height = Bounds.Height - 140;
                    dockRule.Height = stackRule.Height - 100;

                    stackPreset.Height = Bounds.Height - 330;
                    tabPreset.Height = stackPreset.Height - 80;
                }
                catch (Exception ex)
                {
                    // Ignore errors during window resize - controls might not exist yet
                    // or window is being closed/disposed
                    // Common cases: NullReferenceException when controls are null,
                    // ObjectDisposedException when window is being closed
                }
            }
        }

        /// <summary>
        /// Handles F6 key to announce current content to screen reader
        /// </summary>
        private void OnKeyUp(object sender, Avalonia.Input.KeyEventArgs e)
        {
            // F6 repeats the load announcement, and marking the event handled stops it from
            // reaching other key handlers.
            if (e.Key == Avalonia.Input.Key.F6)
            {
                AnnounceToScreenReader();
                e.Handled = true;
            }
        }
        
        #region Interactivity
        public void OnItemsPanelPointerMoved(object? sender, PointerEventArgs e)
        {
            if (MovingObject != null)
            {
                // Positions are measured against the ItemsControl that raised the event, so any
                // other sender is ignored.
                if (sender is not ItemsControl parent)
                    return;

                Control ctrl = MovingObject;
                var p = e.GetCurrentPoint(parent).Position;
                var md = e.GetCurrentPoint(MovingObject).Position;
                double y = 0;
                var i = 0;

                // Markers change only while the left button is held over the dragged control.
                if (e.GetCurrentPoint(MovingObject).Properties.IsLeftButtonPressed == true)
                {
                    // All markers are cleared first, so at most one item shows a marker after each
                    // move.
                    foreach (Control? c in parent.Items)
                    {
                        CheckWhichControl(c, null);
                    }
                    // If the pointer is still inside the dragged control, no marker is shown and
                    // TargetId keeps its previous value.
                    if (md.Y < ctrl.Bounds.Height && md.Y >= 0)
                        return;

                    // Item heights are added up until the sum passes the pointer's Y. Example:
                    // heights 50, 50 and 50 with the pointer at Y 120 stop at the third item, so
                    // TargetId becomes 2. If the pointer is below every item, no target is set.
                    foreach (Control? c in parent.Items)
                    {
                        y += c.Bounds.Height;
                        if (y > p.Y)
                        {
                            var mode = false;
                            // md is relative to the dragged control, so a positive Y here means
                            // the pointer is below it (lower marker) and a negative Y means it is
                            // above it (upper marker).
                            if (md.Y > 0)
                            {
                                mode = false;
                            }
                            else
                            {
                                mode = true;
                            }
                            CheckWhichControl(c, mode);
                            TargetId = i;
                            break;
                        }
                        i += 1;
                    }
                }
            }
        }

        /// <summary>
        /// Shows the upper or lower drop marker on a rule view, or hides both when IsUpper is null.
        /// It finds the view's rectangles named rctUpper and rctLower by name.
        /// </summary>
        public void CheckWhichControl(object ctrl, bool? IsUpper)
        {
            object? cast = null;
            var upper = false;
            var lower = false;

            // With IsUpper true only rctUpper shows; with false only rctLower shows.
            if (IsUpper != null)
            {
                lower = !(bool)IsUpper;
                upper = (bool)IsUpper;
            }

            // Each block matches one rule view type and returns once it has set the markers;
            // objects of any other type are left untouched, and lookup errors are swallowed.
            try
            {
                cast = ctrl as Rule_SourceView;
                if (cast != null)
                {
                    ((Rule_SourceView)cast).Find<Avalonia.Controls.Shapes.Rectangle>("rctLower").IsVisible = lower;
                    ((Rule_SourceView)cast).Find<Avalonia.Controls.Shapes.Rectangle>("rctUpper").IsVisible = upper;
                    return;
                }

                cast = ctrl as Rule_StripView;
                if (cast != null)
                {
                    ((Rule_StripView)cast).Find<Avalonia.Controls.Shapes.Rectangle>("rctLower").IsVisible = lower;
                    ((Rule_StripView)cast).Find<Avalonia.Controls.Shapes.Rectangle>("rctUpper").IsVisible = upper;
                    return;
                }

                cast = ctrl as Rule_CaseView;
                if (cast != null)
                {
                    ((Rule_CaseView)cast).Find<Avalonia.Controls.Shapes.Rectangle>("rctLower").IsVisible = lower;
                    ((Rule_CaseView)cast).Find<Avalonia.Controls.Shapes.Rectangle>("rctUpper").IsVisible = upper;
                    return;
                }

                cast = ctrl as Rule_ReplaceView;
                if (cast != null)
                {
                    ((Rule_ReplaceView)cast).Find<Avalonia.Controls.Shapes.Rectangle>("rctLower").IsVisible = lower;
                    ((Rule_ReplaceView)cast).Find<Avalonia.Controls.Shapes.Rectangle>("rctUpper").IsVisible = upper;
                    return;
                }

                cast = ctrl as Rule_FreeTextView;
                if (cast != null)
                {
                    ((Rule_FreeTextView)cast).Find<Avalonia.Controls.Shapes.Rectangle>("rctLower").IsVisible = lower;
                    ((Rule_FreeTextView)cast).Find<Avalonia.Controls.Shapes.Rectangle>("rctUpper").IsVisible = upper;
                    return;
                }

                cast = ctrl as Rule_NumberView;
                if (cast != null)
                {
                    ((Rule_NumberView)cast).Find<Avalonia.Controls.Shapes.Rectangle>("rctLower").IsVisible = lower;
                    ((Rule_NumberView)cast).Find<Avalonia.Controls.Shapes.Rectangle>("rctUpper").IsVisible = upper;
                }
            }
            catch (Exception ex)
            {
                // Ignore errors during control processing
                // Common cases: cast to wrong type (InvalidCastException),
                // control has been removed/disposed from visual tree
            }
        }
        #endregion

        #region Preset
        private void OnPresetList_DoubleTapped(object? sender, TappedEventArgs e)
        {
            // The preset is chosen by the view model's IdxPreset, not by which row was tapped.
            var preset = RenameViewModel.Instance.PresetList[RenameViewModel.Instance.IdxPreset];
            // Every edit flag is cleared first, so at most one preset is in edit mode.
            foreach (var item in RenameViewModel.Instance.PresetList)
            {
                item.IsEditing = false;
            }

            if (preset != null)
            {
                if (!preset.IsEditing)
                {
                    preset.IsEditing = true;
                    
                    // Try to find text box in the item
                    if (sender is Grid grid)
                    {
                        // The first TextBox in the tapped row's grid gets focus with its whole
                        // text selected, so typing replaces the old name.
                        var textBox = grid.Children.Where(x => x is TextBox).FirstOrDefault();
                        if (textBox != null && textBox is TextBox tb)
                        {
                            tb.Focus();
                            tb.SelectAll();
                        }
                    }
                }
            }
            else
            {
                Utils.ShowMessage(LogEventType.Information, "PresetList",
                        "Select the preset list item.");
            }
        }
        
        private void PresetList_EditBox_KeyDown(object? sender, KeyEventArgs e)
        {
            // The edit box's Tag carries its preset item; when there is no such item, keys are
            // ignored.
            var preset = ((TextBox)sender!).Tag as RenameViewModel.PresetListItemViewModel;
            
            if (preset != null)
            {
                // Enter commits the new name through the view model, Escape cancels the edit
                // there, and other keys pass through to the text box.
                if (e.Key == Key.Enter)
                {
                    RenameViewModel.Instance.RenamePresetlist(preset);
                }
                else if (e.Key == Key.Escape)
                {
                    RenameViewModel.Instance.EscapeRenamePresetlist(preset);
                }
            }
        }

        #endregion
    }
}

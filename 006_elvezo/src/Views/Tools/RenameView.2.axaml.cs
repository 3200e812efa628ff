/*
 * Drives the rename tool's view. While the view is attached, it shows the view model's rule panels
 * in rulePanel. It resizes the rule and preset areas whenever the view's bounds change, and lets a
 * preset name be edited in place: a double tap starts the edit, Enter commits it and Escape
 * cancels it. While MovingObject is set and the left button is held, pointer moves over the rule
 * panel pick the rule under the pointer as TargetId and light one of its marker rectangles through
 * CheckWhichControl. Each attach applies accessibility names, help texts and a screen-reader
 * announcement, and F6 repeats the announcement.
 */
using Avalonia;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using elvezo.ViewModels.Rules;
using System.Collections.Generic;
using elvezo.Converters;
using System;
using Avalonia.Layout;
using Avalonia.VisualTree;
using System.Linq.Expressions;
using elvezo.ViewModels;
using FluentAvalonia.Core;
using elvezo.ViewModels.Tools;
using elvezo.Helper;
using Avalonia.Automation;

namespace elvezo.Views.Tools;

public partial class RenameView : GlobalUserControl
{
    /// <summary>
    /// The rule panel being dragged; while it is non-null, OnItemsPanelPointerMoved measures drop
    /// positions relative to it.
    /// </summary>
    public Control? MovingObject;
    /// <summary>
    /// Both indices start at -1, meaning no index. TargetId is set to the rule index under the
    /// pointer during a drag.
    /// </summary>
    public Int32 MovingId;
    public Int32 TargetId;
    public double posX;
    public double posY;

    public RenameView()
    {
        // With both at -1, no rule counts as moving or as a drop target until a drag sets them.
        MovingId = -1;
        TargetId = -1;
        // InitializeComponent must run before the Find calls below, since it creates the named
        // controls.
        InitializeComponent();
        // Instance is overwritten by each new view, so it refers to the most recently constructed
        // one.
        Instance = this;
        rulePanel = this.Find<ItemsControl>("rulePanel");
        // Drag tracking is done on the panel, so pointer positions are measured against the whole
        // list of rules.
        rulePanel.PointerMoved += OnItemsPanelPointerMoved;
        // The panel shows the view model's rule panels while this view is on screen (a rule panel has one parent at a time).
        AttachedToVisualTree += (s, e) => rulePanel.ItemsSource = RenameViewModel.Instance.ruleControls;
        DetachedFromVisualTree += (s, e) => rulePanel.ItemsSource = null;
        // Bounds changes reach OnPropertyChanged through this handler and drive the height layout.
        PropertyChanged += OnPropertyChanged;
        
        // Setup accessibility
        SetupAccessibility();
        
        // Setup basic keyboard navigation accessibility
        SetupKeyboardAccessibility();
    }

    /// <summary>
    /// Sets up accessibility support for Rename View
    /// </summary>
    private void SetupAccessibility()
    {
        // Wait until fully initialized before setting up accessibility
        this.AttachedToVisualTree += (s, e) =>
        {
            // Enhance container accessibility
            EnhanceControlsAccessibility();
            
            // Announce view to screen reader
            AnnounceToScreenReader();
        };
    }
    
    /// <summary>
    /// Enhances accessibility for all containers in the view
    /// </summary>
    private void EnhanceControlsAccessibility()
    {
        // A failure anywhere in these steps is logged as a warning, and the steps after the
        // failing one are skipped for that attach.
        try
        {
            // Enhance all ItemsControls and ListBoxes
            AccessibilityHelper.EnhanceContainerAccessibility(this);
            
            // Special handling for the ListBoxes
            EnhanceListBoxAccessibility();
            
            // Special handling for the preview output
            EnhancePreviewOutputAccessibility();
        }
        catch (Exception ex)
        {
            Utils.LogWrite(LogEventType.Warn, "Error setting up accessibility: " + ex.Message);
        }
    }
    
    /// <summary>
    /// Enhances accessibility for list controls
    /// </summary>
    private void EnhanceListBoxAccessibility()
    {
        // Enhance presetListBox
        var presetListBox = this.Find<ListBox>("presetListBox");
        if (presetListBox != null)
        {
            // The name and help text go on the list box itself and are set again for each preset
            // item, so an empty list, or one with no preset items, gets neither.
            foreach (var item in presetListBox.Items)
            {
                if (item is RenameViewModel.PresetListItemViewModel presetItem)
                {
                    // Set metadata
                    AutomationProperties.SetName(presetListBox, "Presets List");
                    AutomationProperties.SetHelpText(presetListBox, "List of saved renaming presets. Use up/down arrows to navigate, Enter to select.");
                }
            }
        }
        
        // Enhance internalPresetListBox
        var internalPresetListBox = this.Find<ListBox>("internalPresetListBox");
        if (internalPresetListBox != null)
        {
            // Set metadata
            AutomationProperties.SetName(internalPresetListBox, "Internal Functions");
            AutomationProperties.SetHelpText(internalPresetListBox, "List of built-in renaming functions. Use up/down arrows to navigate, Enter to select.");
        }
    }
    
    /// <summary>
    /// Enhances accessibility for preview output text
    /// </summary>
    private void EnhancePreviewOutputAccessibility()
    {
        // Enhance txtOututput
        var txtOutput = this.Find<TextBlock>("txtOututput");
        // Each preview block is labelled only when a control with that name is found.
        if (txtOutput != null)
        {
            AutomationProperties.SetName(txtOutput, "Transfer Rename Preview");
            AutomationProperties.SetHelpText(txtOutput, "Shows preview of how files will be renamed");
        }
        
        // Enhance txtBatchOutput
        var txtBatchOutput = this.Find<TextBlock>("txtBatchOututput");
        if (txtBatchOutput != null)
        {
            AutomationProperties.SetName(txtBatchOutput, "Batch Rename Preview");
            AutomationProperties.SetHelpText(txtBatchOutput, "Shows preview of how files will be renamed with batch rules");
        }
    }
    
    /// <summary>
    /// Announces the view to screen readers
    /// </summary>
    private void AnnounceToScreenReader()
    {
        // stackRule is the anchor for the announcement; nothing is announced if it cannot be
        // found.
        var notificationArea = this.Find<Panel>("stackRule");
        if (notificationArea != null)
        {
            AccessibilityHelper.AnnounceToScreenReader(notificationArea, 
                "Rename tool loaded with screen reader support. Use tab key to navigate between controls.");
        }
    }
    
    /// <summary>
    /// Setup basic keyboard accessibility
    /// </summary>
    private void SetupKeyboardAccessibility()
    {
        // Add a keyboard shortcut help command (using KeyDown instead of KeyBinding)
        this.KeyDown += (s, e) => 
        {
            // F6 announces the view again
            if (e.Key == Key.F6)
            {
                AnnounceToScreenReader();
                // Marking the key handled stops F6 from being processed further by other handlers.
                e.Handled = true;
            }
        };
    }

    private void OnPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Only layout bounds changes matter here; every other property change is ignored.
        if (e.Property == Visual.BoundsProperty)
        {
            try
            {
                // All four heights follow the view height. For example, a height of 600 gives
                // stackRule 460, dockRule 360 (at least: the rules grow them and the view scrolls),
                // stackPreset 270 and tabPreset 190. Any exception from these assignments is swallowed.
                stackRule.MinHeight = this.Bounds.Height - 140;          // 290をベースに作成
                dockRule.MinHeight = stackRule.MinHeight - 100;         // 200をベースに作成
                stackPreset.Height = this.Bounds.Height - 330;          // 480をベースに作成
                tabPreset.Height = stackPreset.Height - 80;             // 400をベースに作成
            }
            catch (Exception ex)
            {
            }
        }
    }


    /// <summary>
    /// Puts the preset selected in the view model (IdxPreset) into edit mode and focuses the tapped
    /// row's text box with its text selected. Every preset leaves edit mode first, so at most one
    /// preset is edited at a time.
    /// </summary>
    private void OnPresetList_DoubleTapped(object sender, TappedEventArgs e)
    {
        // The item is taken from the view model's selected index, not from the tapped row.
        RenameViewModel.PresetListItemViewModel? PreItem = RenameViewModel.Instance.PresetList[RenameViewModel.Instance.IdxPreset];

        foreach (var item in RenameViewModel.Instance.PresetList)
        {
            item.IsEditing = false;
        }

        if (PreItem != null)
        {
            if (!PreItem.IsEditing)
            {
                PreItem.IsEditing = true;
                // The sender is the row Grid, and its first TextBox child is the name editor.
                var targetRow = sender as Grid;

                if (targetRow != null)
                {
                    var targetItem = targetRow.Children.Where(x => x is TextBox).FirstOrDefault();
                    if (targetItem != null)
                    {
                        TextBox editBox = targetItem as TextBox;

                        if (editBox != null)
                        {
                            editBox.Focus();
                            // Selecting all the text lets typing replace the whole name.
                            editBox.SelectAll();
                        }
                    }
                }
            }

        }
        else
        {
            Utils.ShowMessage(LogEventType.Information, "PresetList", "Select the preset list item.");
        }
    }

    private void PresetList_EditBox_KeyDown(object? sender, KeyEventArgs e)
    {
        // The edit box's Tag carries its preset item. The cast assumes the sender is a TextBox.
        RenameViewModel.PresetListItemViewModel? PreItem = ((TextBox)sender!).Tag as RenameViewModel.PresetListItemViewModel;

        if (PreItem != null)
        {
            if (e.Key == Key.Enter)
            {
                // Enter hands the item to the view model to apply the new name.
                RenameViewModel.Instance.RenamePresetlist(PreItem);
            }
            else if (e.Key == Key.Escape)
            {
                // Escape hands the item to the view model to cancel the edit.
                RenameViewModel.Instance.EscapeRenamePresetlist(PreItem);
            }
        }
    }

    /// <summary>
    /// Tracks where a dragged rule would land. It finds the rule under the pointer by adding up
    /// item heights from the top of the panel, stores its index in TargetId and shows that rule's
    /// upper or lower marker.
    /// </summary>
    public void OnItemsPanelPointerMoved(object? sender, PointerEventArgs e)
    {
        if (MovingObject != null)
        {
            var pan = sender as ItemsControl;
            if (pan == null) return;

            Control movingControl = MovingObject;
            // pos01 is the pointer position within the panel; pox02 is the same pointer measured
            // from the dragged control's top-left.
            Point pos01 = e.GetCurrentPoint(pan).Position;
            Point pox02 = e.GetCurrentPoint(MovingObject).Position;
            double totalHeight = 0;

            int idx = 0;
            // Markers are updated only while the left button is held; plain hovering changes
            // nothing.
            if (e.GetCurrentPoint(MovingObject).Properties.IsLeftButtonPressed)
            {
                foreach (Control item in pan.Items)
                {
                    CheckWhichControl(item as object, null);                 // いったん全部解除
                }

                // PointerがまだMoving Object内にあれば何もしない
                if (pox02.Y < movingControl.Bounds.Height && pox02.Y >= 0)
                {
                    // Returning here leaves every marker hidden and TargetId at its previous
                    // value.
                    return;
                }

                // Example: with item heights 50, 80 and 60 and the pointer at panel Y 100, the
                // running total goes 50 (not past 100), then 130, so idx 1 is chosen.
                foreach (Control item in pan.Items)
                {
                    // OPointer位置がどのコントロール内にあるか算出
                    totalHeight += item.Bounds.Height;
                    if (totalHeight > pos01.Y)
                    {
                        // Moving Objectの移動方向により点滅表示を切り替え
                        bool upper = false;
                        // A negative Y relative to the dragged control means the pointer is above
                        // it, so upper is true. Y cannot be 0 here, because the check above has
                        // already returned for that case.
                        if (pox02.Y > 0)
                        {
                            upper = false;
                        }
                        else
                        {
                            upper = true;
                        }

                        CheckWhichControl(item as object, upper);
                        // TargetId holds the position in the panel's items, counted from 0.
                        TargetId = idx;
                        break;
                    }

                    // If the pointer is below the sum of all item heights, no item matches and
                    // TargetId is not updated.
                    idx++;
                }
            }
        }
    }

    /// <summary>
    /// Shows or hides a rule view's rctUpper and rctLower marker rectangles. True shows rctUpper
    /// and hides rctLower, false does the opposite, and null hides both.
    /// </summary>
    public void CheckWhichControl(object ctrl, bool? IsUpper = null)
    {
        // parameterがnullの時は全部消す
        // parameterが中間の時は引数で指定した方を消す
        // parameterがtrueの時は下側のように見せる
        // parameterがfalseの時は上側のように見せる
        object? cv = null;

        Boolean trueControll = false;                       // 消灯するコントロール
        Boolean falseControll = false;                       // 点灯するコントロール
        if (IsUpper != null)
        {
            // When IsUpper is null, both flags stay false, so both rectangles are hidden.
            falseControll = !IsUpper.Value;
            trueControll = IsUpper.Value;
        }

        try
        {
            // Each supported rule view type is tried in turn, and the six branches do the same
            // work. Any other control type is left unchanged.
            cv = ctrl as Rules.Rule_SourceView;

            if (cv != null)
            {
                // If a rectangle is not found, the assignment throws and the empty catch swallows
                // it, which also skips the other assignment in that branch.
                Avalonia.Controls.Shapes.Rectangle? rl = ((Rules.Rule_SourceView)cv).Find<Avalonia.Controls.Shapes.Rectangle>("rctLower");
                rl.IsVisible = falseControll;
                Avalonia.Controls.Shapes.Rectangle? ru = ((Rules.Rule_SourceView)cv).Find<Avalonia.Controls.Shapes.Rectangle>("rctUpper");
                ru.IsVisible = trueControll;
            }
            else
            {
                cv = ctrl as Rules.Rule_StripView;

                if (cv != null)
                {
                    Avalonia.Controls.Shapes.Rectangle? rl = ((Rules.Rule_StripView)cv).Find<Avalonia.Controls.Shapes.Rectangle>("rctLower");
                    rl.IsVisible = falseControll;
                    Avalonia.Controls.Shapes.Rectangle? ru = ((Rules.Rule_StripView)cv).Find<Avalonia.Controls.Shapes.Rectangle>("rctUpper");
                    ru.IsVisible = trueControll;
                }
                else
                {
                    cv = ctrl as Rules.Rule_CaseView;

                    if (cv != null)
                    {
                        Avalonia.Controls.Shapes.Rectangle? rl = ((Rules.Rule_CaseView)cv).Find<Avalonia.Controls.Shapes.Rectangle>("rctLower");
                        rl.IsVisible = falseControll;
                        Avalonia.Controls.Shapes.Rectangle? ru = ((Rules.Rule_CaseView)cv).Find<Avalonia.Controls.Shapes.Rectangle>("rctUpper");
                        ru.IsVisible = trueControll;
                    }
                    else
                    {
                        cv = ctrl as Rules.Rule_ReplaceView;

                        if (cv != null)
                        {
                            Avalonia.Controls.Shapes.Rectangle? rl = ((Rules.Rule_ReplaceView)cv).Find<Avalonia.Controls.Shapes.Rectangle>("rctLower");
                            rl.IsVisible = falseControll;
                            Avalonia.Controls.Shapes.Rectangle? ru = ((Rules.Rule_ReplaceView)cv).Find<Avalonia.Controls.Shapes.Rectangle>("rctUpper");
                            ru.IsVisible = trueControll;
                        }
                        else
                        {
                            cv = ctrl as Rules.Rule_FreeTextView;

                            if (cv != null)
                            {
                                Avalonia.Controls.Shapes.Rectangle? rl = ((Rules.Rule_FreeTextView)cv).Find<Avalonia.Controls.Shapes.Rectangle>("rctLower");
                                rl.IsVisible = falseControll;
                                Avalonia.Controls.Shapes.Rectangle? ru = ((Rules.Rule_FreeTextView)cv).Find<Avalonia.Controls.Shapes.Rectangle>("rctUpper");
                                ru.IsVisible = trueControll;
                            }
                            else
                            {
                                cv = ctrl as Rules.Rule_NumberView;

                                if (cv != null)
                                {
                                    Avalonia.Controls.Shapes.Rectangle? rl = ((Rules.Rule_NumberView)cv).Find<Avalonia.Controls.Shapes.Rectangle>("rctLower");
                                    rl.IsVisible = falseControll;
                                    Avalonia.Controls.Shapes.Rectangle? ru = ((Rules.Rule_NumberView)cv).Find<Avalonia.Controls.Shapes.Rectangle>("rctUpper");
                                    ru.IsVisible = trueControll;
                                }
                            }
                        }
                    }
                }

            }

        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// Set by the constructor, so it is null until a view has been created.
    /// </summary>
    public static RenameView? Instance;
}

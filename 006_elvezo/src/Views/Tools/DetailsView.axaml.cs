/*
 * Code-behind for the details panel that connects its controls to DetailsViewModel. The
 * constructor hooks size changes, the two popup buttons and accessibility setup. OnInitialized
 * then copies the title and FFT state from the DataContext and installs a callback so later
 * toggles reach the canvas. Each popup button configures its popup's placement and then raises a
 * visibility flag on the shared DetailsViewModel.Instance rather than on the DataContext. The
 * drag-and-drop handlers accept only text or file-name payloads.
 */
using System;
using System.Dynamic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using elvezo.ViewModels;
using System.IO;
using Avalonia.LogicalTree;
using static elvezo.Helper.Utils;
using static elvezo.ViewModels.Tools.DetailsViewModel;
using elvezo.ViewModels.Tools;
using elvezo.Helper;

namespace elvezo.Views.Tools;

public partial class DetailsView : GlobalUserControl
{
    public DetailsView()
    {
        InitializeComponent(true);
        SizeChanged += DetailsView_SizeChanged;
        btnMoreOption.Click += BtnMoreOption_Click;
        btnFieldsPanel.Click += BtnFieldsPanel_Click;
        SetupAccessibility();
    }

    private void AnnounceAccessibilityHelp()
    {
        // The grid is looked up by name; if it is not found, nothing is announced.
        var dropGrid = this.FindControl<Grid>("dropGrid");
        if (dropGrid != null)
        {
            AccessibilityHelper.AnnounceToScreenReader(dropGrid,
                "Details panel. Shows metadata for the selected audio file. " +
                "Use arrow keys to navigate fields. Press Enter to edit editable fields.");
        }
    }

    protected override void OnInitialized()
    {
        base.OnInitialized();
        var vm = DataContext as DetailsViewModel;
        // When the DataContext is not a DetailsViewModel, the title and FFT state are left at
        // their defaults and no toggle callback is installed.
        if (vm != null) dataGridDetails.Title = vm.Title;

        // Initialize FFT canvas state from ViewModel and subscribe to toggle changes
        if (vm != null)
        {
            detailsFFTCanvas.SetEnabled(vm.ShowDetailsFFT);
            // Assigning the delegate replaces any earlier one, so only this canvas receives later
            // toggle notifications.
            vm.DetailsFFTToggled = enabled => detailsFFTCanvas.SetEnabled(enabled);
        }
    }

    private void BtnFieldsPanel_Click(object sender, RoutedEventArgs e)
    {
        // The popup's current Bounds.Top becomes its vertical offset; every placement property is
        // set before the view-model flag is raised.
        var info = popupFieldsPanel.Bounds;
        popupFieldsPanel.HorizontalOffset = 0;
        popupFieldsPanel.VerticalOffset = info.Top;
        popupFieldsPanel.Placement = PlacementMode.BottomEdgeAlignedRight;
        popupFieldsPanel.IsLightDismissEnabled = true;
        popupFieldsPanel.OverlayDismissEventPassThrough = true;
        popupFieldsPanel.WindowManagerAddShadowHint = true;
        popupFieldsPanel.PlacementTarget = btnFieldsPanel;
        // This goes through the static Instance, so it assumes that instance is the one bound to
        // this view.
        DetailsViewModel.Instance.IsVisibleFieldsPanel = true;
    }

    private void BtnMoreOption_Click(object sender, RoutedEventArgs e)
    {
        var info = popupMoreOptions.Bounds;
        popupMoreOptions.HorizontalOffset = 0;
        popupMoreOptions.VerticalOffset = info.Top;
        popupMoreOptions.Placement = PlacementMode.BottomEdgeAlignedRight;
        popupMoreOptions.IsLightDismissEnabled = true;
        popupMoreOptions.OverlayDismissEventPassThrough = true;
        popupMoreOptions.WindowManagerAddShadowHint = true;
        popupMoreOptions.PlacementTarget = btnMoreOption;
        DetailsViewModel.Instance.IsVisibleMoreOptionPanel = true;
    }

    private void DetailsView_SizeChanged(object? sender, SizeChangedEventArgs e)
    {
        var vm = DataContext as DetailsViewModel;
        if (vm != null)
        {
            // The value column gets the width left after reserving 110 units. For example, a
            // 400-wide view gives 290. At 110 or less, the previous width is kept.
            double newValueWidth = e.NewSize.Width - 110;
            if (newValueWidth > 0)
            {
                vm.ValueCellWidth = new BHDataGridLength(newValueWidth);
            }
        }
    }

    // MARK: SetupDnD - accept drag and drop only over alert view
    private void SetupDnD()
    {
        void DragOverHandler(object? sender, DragEventArgs e)
        {
            if (e.Source is Control)
            {
                // The mask keeps Copy only if the source offered it and clears every other effect.
                e.DragEffects &= DragDropEffects.Copy;
            }
            // Only text or file-name data keeps its effect; any other payload is refused with
            // None.
            if (e.Data.Contains(DataFormats.Text) || e.Data.Contains(DataFormats.FileNames))
            {
            }
            else
            {
                e.DragEffects = DragDropEffects.None;
            }
        }

        void BasicDropHandler(object? sender, DragEventArgs e)
        {
            // handle the drop
            //Function: drop a file on details text to load file
            e.DragEffects &= DragDropEffects.Copy;
            if (e.Data.Contains(DataFormats.FileNames))
            {
                var fileNames = e.Data.GetFileNames();
                // A drop of several files is ignored entirely.
                if (fileNames.Count() == 1) // only a single dropped file is handled
                {
                    var path = fileNames.First();
                    Utils.DeepLogWrite(path);
                    // Lowercasing lets ".PNG" and ".JPG" match the same check.
                    string ext = System.IO.Path.GetExtension(path)!.ToLower();
                    if (File.Exists(path))
                    {
                        if (ext == ".png" || ext == ".jpg")
                        {
                            ShowInfoMessage(LogEventType.Information, "Not Implemented yet");
                        }
                    }
                }
            }
            // The drop is marked handled in every case, including when it is ignored.
            e.Handled = true;
        }
        // Passing false means these handlers do not run for events already handled by a child.
        AddHandler(DragDrop.DropEvent, BasicDropHandler, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
        AddHandler(DragDrop.DragOverEvent, DragOverHandler, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
    }

    // MARK: Details Accessibility Setup
    private void SetupAccessibility()
    {
        // Enhancement waits until the control is in the visual tree and runs again on each attach.
        // Failures are logged instead of thrown.
        this.AttachedToVisualTree += (s, e) =>
        {
            try
            {
                AccessibilityHelper.EnhanceContainerAccessibility(this);
            }
            catch (Exception ex)
            {
                Utils.DeepLogWrite($"Error setting up accessibility: {ex.Message}");
            }
        };

        // Add keyboard shortcut for accessibility help
        this.KeyDown += (sender, keyEvent) =>
        {
            // F6 announces the help text and marks the key handled, so it goes no further.
            if (keyEvent.Key == Key.F6)
            {
                AnnounceAccessibilityHelp();
                keyEvent.Handled = true;
            }
        };
    }
}

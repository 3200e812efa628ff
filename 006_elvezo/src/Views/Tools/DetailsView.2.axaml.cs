/*
 * Code-behind for a details panel that wires its interactions to a view model. The constructor
 * hooks a resize handler and two button clicks. Each click anchors a popup to its button and sets
 * a visibility flag on the shared DetailsViewModel.Instance. Resizing passes the new width to the
 * DataContext view model as the value column width, and initialization copies that view model's
 * title onto the grid. A separate drag-and-drop setup accepts only copy drags of text or file
 * names and reacts to a single dropped .png or .jpg file.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using elvezo.ViewModels.Tools;
using elvezo.Helper;

namespace elvezo.Views.Tools
{
    public partial class DetailsView : GlobalUserControl
    {
        public DetailsView()
        {
            InitializeComponent();
            // Handlers are attached once, in the constructor, so each instance subscribes exactly
            // once.
            SizeChanged += DetailsView_SizeChanged;
            btnMoreOption.Click += BtnMoreOption_Click;
            btnFieldsPanel.Click += this.BtnFieldsPanel_Click;
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();

            // The title is copied a single time and only when DataContext is a DetailsViewModel; a
            // later Title change is not pushed to the grid by this code.
            var vm = DataContext as DetailsViewModel;
            if (vm != null) dataGridDetails.Title = vm.Title;
        }

        void BtnFieldsPanel_Click(object? sender, RoutedEventArgs e)
        {
            var bounds = popupFieldsPanel.Bounds;
            popupFieldsPanel.HorizontalOffset = 0;
            // The vertical offset comes from the popup's own current Bounds, so it depends on the
            // popup's last layout.
            popupFieldsPanel.VerticalOffset = bounds.Top;
            popupFieldsPanel.Placement = PlacementMode.BottomEdgeAlignedRight;
            popupFieldsPanel.IsLightDismissEnabled = true;
            popupFieldsPanel.OverlayDismissEventPassThrough = true;
            popupFieldsPanel.WindowManagerAddShadowHint = true;
            popupFieldsPanel.PlacementTarget = this.btnFieldsPanel;

            // Visibility is driven through the static Instance, not through DataContext.
            DetailsViewModel.Instance.IsVisibleFieldsPanel = true; 
        }

        void BtnMoreOption_Click(object? sender, RoutedEventArgs e)
        {
            var bounds = popupMoreOptions.Bounds;
            popupMoreOptions.HorizontalOffset = 0;
            popupMoreOptions.VerticalOffset = bounds.Top;
            popupMoreOptions.Placement = PlacementMode.BottomEdgeAlignedRight;
            popupMoreOptions.IsLightDismissEnabled = true;
            popupMoreOptions.OverlayDismissEventPassThrough = true;
            popupMoreOptions.WindowManagerAddShadowHint = true;
            popupMoreOptions.PlacementTarget = this.btnMoreOption;

            DetailsViewModel.Instance.IsVisibleMoreOptionPanel = true;
        }

        void DetailsView_SizeChanged(object? sender, SizeChangedEventArgs e)
        {
            var vw = this.DataContext as DetailsViewModel;
            if ( vw != null )
            {
                // The value column gets the width minus 110, for example 400 gives 290; widths of
                // 110 or less leave the previous column width in place.
                var delta = e.NewSize.Width - 110;
                if ( delta > 0)
                {
                    vw.ValueCellWidth = new BHDataGridLength(delta);
                }
            }
        }

        void SetupDnD()
        {
            void OnDragOver(object? sender, DragEventArgs e)
            {
                var targetControl = e.Source as Control;
                // The AND keeps Copy only if the source offered it; otherwise the result is None.
                if ( targetControl != null)
                {
                    //Limit to copy only
                    e.DragEffects &= DragDropEffects.Copy;
                }
                // Only allow if the dragged data contains text or filenames.
                if (!e.Data.Contains(DataFormats.Text) &&
                    !e.Data.Contains(DataFormats.FileNames))
                    e.DragEffects = DragDropEffects.None;
            }

            void OnDrop(object? sender, DragEventArgs e)
            {
                e.DragEffects &= DragDropEffects.Copy;
                if (e.Data.Contains(DataFormats.FileNames))
                {
                    var files = e.Data.GetFileNames();
                    // Drops of several files are ignored; only a single file is processed.
                    if ( files.Count() == 1)
                    {
                        var file = files.First();

                        Utils.DeepLogWrite(file);
                        // The extension includes the dot and is lower-cased, so ".PNG" also
                        // matches.
                        var ext = Path.GetExtension(file).ToLower();

                        if (System.IO.File.Exists(file))
                        {
                            if ( ext == ".png" || ext == ".jpg")
                            {
                                Utils.ShowInfoMessage(LogEventType.Statud, "Not Implemented yet");

                            }
                        }
                    }
                }
                // The drop is marked handled whatever its outcome, which stops it from bubbling
                // further.
                e.Handled = true;
            }
            // Direct plus Bubble lets drops on child controls reach this handler as well.
            this.AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            this.AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        }
    }
}

/*
 * Code-behind for an info strip control that ties its view model to the visual controls. The
 * constructor reads the view model from DataContext, hooks its select-all events to the start and
 * end second text boxes, and registers drag-and-drop handlers. It then exposes the transfer path
 * button and stores itself in the static Instance. Dropping a single folder changes the transfer
 * path through the view model's static instance and shows a message.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using elvezo.Helper;
using elvezo.ViewModels.Tools;

namespace elvezo.Views.Tools {
    public partial class InfoStripView : GlobalUserControl {

        public static InfoStripView Instance;
        public SplitButton TransferPathButton;

        public InfoStripView() {
            InitializeComponent();
            // DataContext must already be an InfoStripViewModel once InitializeComponent returns,
            // because it is used without a null check.
            InfoStripViewModel vm = DataContext as InfoStripViewModel;

            vm.SelectAllStart += SelectAllStart;
            vm.SelectAllEnd += SelectAllEnd;

            SetupDnD();

            TransferPathButton = btnTransferPath;

            Instance = this;
        }

        protected override void OnLoaded(RoutedEventArgs e) {
            base.OnLoaded(e);

            InfoStripViewModel vm = DataContext as InfoStripViewModel;
            // The flyout is rebuilt by the view model each time the control loads.
            btnTransferPath.Flyout = vm.CreatePathContextMenu();
        }

        public void SelectAllStart() {
            this.FindControl<TextBox>("lblStartSec").SelectAll();
        }

        public void SelectAllEnd() {
            this.FindControl<TextBox>("lblEndSec").SelectAll();
        }

        private void SetupDnD() {
            void OnDragOver(object sender, DragEventArgs e) {
                // Over the transfer path button, the AND keeps Copy only when the source offers
                // it, so no other effect is shown.
                if (e.Source is Control c && c.Name == "btnTransferPath")
                    e.DragEffects &= DragDropEffects.Copy;
                // Payloads with neither text nor files are refused.
                if (!e.Data.Contains(DataFormats.Text) && !e.Data.Contains(DataFormats.Files))
                    e.DragEffects = DragDropEffects.None;
            }
            void OnDrop(object sender, DragEventArgs e) {
                e.DragEffects &= DragDropEffects.Copy;
                if (e.Data.Contains(DataFormats.Files)) {
                    // A null file list becomes empty, so its count is zero and nothing changes.
                    var files = e.Data.GetFiles() ?? Array.Empty<IStorageItem>();
                    // Drops of two or more items are ignored.
                    if (files.Count() == 1)
                    {
#pragma warning disable CA1416
                        var item = files.First();
                        string str = Utils.UnescapeDataString(item.Path.AbsolutePath);

                        if (item.Path.HostNameType != UriHostNameType.Basic)
                            str = item.Path.LocalPath;

                        Utils.DeepLogWrite(str);

                        FileAttributes attr;
                        try {
                            attr = System.IO.File.GetAttributes(str);
                        } catch (Exception) {
                            // A missing or unreadable path yields no attribute flags, so the
                            // folder check below fails.
                            attr = default;
                        }

                        // Plain files leave the transfer path unchanged.
                        if (attr.HasFlag(FileAttributes.Directory)) {
                            InfoStripViewModel.Instance.ChangeTransferPath(str);
                            Utils.ShowMessage(LogEventType.Information, "Transfer Path Changed to...", str);
                        }
#pragma warning restore CA1416
                    }
                }

                // The drop is marked handled whether or not the path changed.
                e.Handled = true;
            }

            AddHandler(DragDrop.DropEvent, OnDrop);
            AddHandler(DragDrop.DragOverEvent, OnDragOver);
        }
    }
}

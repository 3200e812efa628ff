/*
 * Code-behind for a licence view that binds to the shared licence window view model, colours each
 * grid row's status cell as the row loads, copies a single dropped .key file into the licence
 * folder, and passes button and key events on to the view model. The constructor publishes the
 * view through the static Instance and hooks the grid and drop handlers. The admin login, admin
 * info change and sync handlers each call TryConnectToLLS first and go on only when it returns
 * true. After a successful copy the view model is told to open the licence page and then refresh.
 */
#nullable disable
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using elvezo.Helper;
using elvezo.Theme.UI.Controls;
using elvezo.ViewModels;
using FluentAvalonia.UI.Controls;
using System;
using System.Linq;
using System.IO;
using Avalonia.Platform.Storage;
using Avalonia.Interactivity;
using Avalonia.Controls;

namespace elvezo.Views.Tools
{
    public partial class LicenseView : GlobalUserControl
    {
        /// <summary>
        /// Set by each constructor call, so it always points at the most recently built view.
        /// </summary>
        public static LicenseView Instance;
        public Action WindowClosed;
        public LicenseView()
        {
            InitializeComponent();
            Instance = this;
            // The shared singleton view model is used, and the handlers below cast DataContext
            // back to this type.
            DataContext = LicenseWindowViewModel.Instance;
            licenseDataGrid.LoadingRow += DataGrid_LoadingRow;
            // A .key file dropped onto the view is copied into the licence folder.
            SetupDnd(".key", null, DragDropEffects.Copy);

            closeButton.IsView = true;
            // The type check makes closing do nothing if DataContext has been replaced with
            // another type.
            closeButton.CloseAction += () =>
            {
                if (DataContext is LicenseWindowViewModel viewModel)
                {
                    viewModel.CloseView();
                }
            };
        }

        /// <summary>
        /// Runs for each row as the grid loads it; statusCell stays null when the column content
        /// has no BHDataGridCell parent, and it is passed on as is.
        /// </summary>
        private void DataGrid_LoadingRow(object sender, BHDataGridRowEventArgs e)
        {
            // Get the view model for the row
            var viewModel = (LicenseViewModel)e.Row.DataContext;

            // Get the Status column cell (assuming it's the first column - "Status")
            // The grid's rows don't list their cells: the cell is the parent of the column's content.
            var statusCell = licenseDataGrid.Columns[0].GetCellContent(e.Row)?.Parent as BHDataGridCell;

            // The cast above expects each row's DataContext to be a LicenseViewModel or null; rows
            // with null are skipped here.
            if (viewModel != null)
            {
                LicenseWindowViewModel.Instance.RefreshStatusColor(viewModel, statusCell);
            }
        }

        private void SetupDnd(string suffix, Action<DataObject> factory, DragDropEffects effects)
        {
            this.AddHandler(DragDrop.DragOverEvent, (object sender, DragEventArgs e) =>
            {
                // Only allow if the dragged data contains text or filenames.
                if ((e.Source as Control)?.Name == "btnDrop")
                {
                    e.DragEffects &= DragDropEffects.Copy;
                }
                else
                {
                    e.DragEffects &= DragDropEffects.Copy;
                }

                // Data carrying neither text nor files gets None, so no drop is offered.
                if (!e.Data.Contains(DataFormats.Text) && !e.Data.Contains(DataFormats.Files))
                    e.DragEffects = DragDropEffects.None;
            });
            this.AddHandler(DragDrop.DropEvent, async (sender, e) =>
            {
                e.DragEffects &= DragDropEffects.Copy;
                if (e.Data.Contains(DataFormats.Files))
                {
                    var items = e.Data.GetFiles();
                    // Only a drop of exactly one file is handled; dropping two or more files does
                    // nothing.
                    if (items.Count() == 1)
                    {
                        var file = items.First();
                        string localPath = Utils.UnescapeDataString(file.Path.AbsolutePath);
                        // For any host type other than Basic, the URI's LocalPath replaces the
                        // unescaped absolute path.
                        if (file.Path.HostNameType != UriHostNameType.Basic)
                        {
                            localPath = file.Path.LocalPath;
                        }

                        // ToLower makes the extension check case-insensitive, so NAME.KEY is
                        // accepted too.
                        if (File.Exists(localPath) && Path.GetExtension(localPath).ToLower() == ".key")
                        {
                            try
                            {
                                string destinationFolder = Utils.GetLicenseFolder();
                                if (localPath.StartsWith(destinationFolder))// license of the source ad destination are files of the same folder-ne
                                    return;//exit the funtion

                                string newFileName = Path.Combine(destinationFolder, Path.GetFileName(localPath));
                                if (File.Exists(newFileName))
                                {
                                    // The main window is brought to the front first so the
                                    // question dialog is seen.
                                    if (Application.Current.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime cdl)
                                    {
                                        cdl.MainWindow.Activate();
                                    }
                                    // Only the primary answer lets the copy go ahead.
                                    var answer = await Utils.ShowQuestion("Replace the file in destination?", $"The destination already has a file name '{Path.GetFileName(file.Path.AbsolutePath)}'");
                                    //it are automtically cancel the copy if the user respond 'no'
                                    if (answer != ContentDialogResult.Primary)
                                        return;
                                }
                                // Overwriting is allowed here because either no file existed or
                                // the user agreed to replace it.
                                File.Copy(localPath, newFileName, true);

                                // The licence page is opened before the refresh so the newly
                                // copied key is listed.
                                LicenseWindowViewModel.Instance.OnGotoLicense();
                                LicenseWindowViewModel.Instance.OnRefresh();
                            }
                            catch (Exception ex)
                            {
                                // Any exception from the folder lookup, the dialog or the copy is
                                // logged by its message only, and the drop then ends without
                                // further notice.
                                Utils.LogWrite(LogEventType.Error, ex.Message);
                            }
                        }
                    }
                }
            });
        }

        // The server refuses a seat by closing the connection, so the admin login connects again first.
        private void OnAdminLoginClick(object sender, RoutedEventArgs e)
        {
            if (DataContext is LicenseWindowViewModel viewModel && viewModel.TryConnectToLLS())
            {
                // Null box text is sent as empty strings.
                viewModel.OnLSLogin(adminNameBox.Text ?? "", adminPasswordBox.Text ?? "");
            }
        }

        private void OnAdminInfoChangeClick(object sender, RoutedEventArgs e)
        {
            if (DataContext is LicenseWindowViewModel viewModel && viewModel.TryConnectToLLS())
            {
                viewModel.OnLSAdminInfoChange(newAdminNameBox.Text ?? "", newAdminPasswordBox.Text ?? "");
            }
        }

        private void OnSyncClick(object sender, RoutedEventArgs e)
        {
            if (DataContext is LicenseWindowViewModel viewModel && viewModel.TryConnectToLLS())
            {
                viewModel.OnLSSync();
            }
        }

        private void OnServerIPKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (DataContext is LicenseWindowViewModel viewModel)
                {
                    // Enter runs the connect command only when CanExecute allows it.
                    if (viewModel.LSConnectCommand?.CanExecute(null) == true)
                    {
                        viewModel.LSConnectCommand.Execute(null);
                    }
                }
                // Enter is marked handled whether or not the command ran, so it goes no further.
                e.Handled = true;
            }
        }
    }
}

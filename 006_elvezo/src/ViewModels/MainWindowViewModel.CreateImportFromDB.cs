/*
 * Lets the user pick a database file and copy its sounds into the current database as a new, named
 * 'Import', without blocking the UI. OnCreateImportFromDB first calls CanRunDBOperation, which
 * refuses while other database work runs or the user lacks permission, and otherwise pauses
 * playback. It then shows a file picker and a name prompt, and opens a wait dialog. The provider
 * call runs on the task pool scheduler, and its result is handed to the main thread scheduler.
 * There the dialog is hidden and, on success, the tree node is added and a search is run over the
 * new import.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reactive.Concurrency;
using Avalonia.Platform.Storage;
using ReactiveUI;
using elvezo.Helper;
using elvezo.Model.Enums;
using elvezo.Model.Services;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;
using elvezo.Views;

namespace elvezo.ViewModels;

public partial class MainWindowViewModel : ReactiveObject
{
    // Set by the licence window when a licence is activated.
    public bool IsEnableCCM { get; set; }

    /// <summary>
    /// The checks the database menu commands ran before their scan: no other database work
    /// running, and the user's permission for the operation. Playback is paused when they pass.
    /// </summary>
    private bool CanRunDBOperation(OperationType operation)
    {
        if (Instance.IsDBProcessing())
            return false;

        if (!UserSessionManager.Instance.CanPerformOperation(operation)) {
            var msg = UserSessionManager.Instance.GetPermissionDeniedMessage(operation);
            Utils.ShowInfoMessage(LogEventType.Warning, "Permission Denied:", msg);
            return false;
        }

        // Playback is paused only after both checks pass, so a refused operation leaves it
        // playing.
        soundPlayer.Pause();
        return true;
    }

    /// <summary>
    /// Copies the sounds of another database file into the current one as a new 'Import'
    /// (IDBProvider.CreateImportFromDB), adds it to the tree and shows its sounds.
    /// </summary>
    public async void OnCreateImportFromDB()
    {
        if (!CanRunDBOperation(OperationType.ManageImports))
            return;

        var fileList = await MainWindow.Instance.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions {
            AllowMultiple = false,
            FileTypeFilter = new List<FilePickerFileType>() {
                new FilePickerFileType("Database File") { Patterns = new List<string> { "*.db" } }
            },
        });
        if (fileList == null || fileList.Count == 0)
            return;

        // A file URI gives its local path; any other URI falls back to the unescaped absolute
        // path, so "%20" becomes a space.
        var importFile = fileList[0].Path.IsAbsoluteUri && fileList[0].Path.IsFile
            ? fileList[0].Path.LocalPath
            : Uri.UnescapeDataString(fileList[0].Path.AbsolutePath);

        // The suggested name is the file name without extension, made unique among existing
        // imports; an empty or cancelled answer below aborts before any work starts.
        var importName = NodeTreeViewModel.Instance.Imports.GetUniqueName(Path.GetFileNameWithoutExtension(importFile), false);
        importName = await Utils.ShowInputDialog("Create 'Import' from Database:", "Name this 'Import'", "/Assets/NodeTree/BHImports.svg", importName);
        if (string.IsNullOrEmpty(importName))
            return;

        ShowWaitDialog("Creating an 'Import' from Database...", "Please wait...This may take some time..");
        var dbProvider = ((App)Avalonia.Application.Current!).GetDBProvider();

        RxApp.TaskpoolScheduler.Schedule(async () => {
            (long importId, long firstId) result = (0, 0);
            try {
                result = await dbProvider.CreateImportFromDB(importFile, importName);
            } catch (Exception ex) {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            // Dialog, tree and search updates touch UI-bound state, so they are scheduled back on
            // the main thread.
            RxApp.MainThreadScheduler.Schedule(async () => {
                HideWaitDialog();
                if (result.importId > 0) {
                    NodeTreeViewModel.Instance.AddImport(result.importId.ToString());
                    await ResultsViewModel.Instance.DoSearchFromImports(new long[] { result.importId });
                    Utils.ShowInfoMessage(LogEventType.Success, "Created an 'Import' From Database Successfully!", "", 0, false, true);
                } else {
                    Utils.ShowMessage(LogEventType.Error, "Creating an 'Import' from Database:", "An error occurred while creating an 'Import' from a database.");
                }
                // This runs after both success and failure.
                CheckIsEmptyDB();
            });
        });
    }
}

/*
 * Backs one import node in the library tree. It holds the import's database record and exposes
 * commands for renaming, hiding, removing, rescanning, exploding folders and finding offline or
 * duplicate media, with the dialogs and progress displays each one needs. The root folders live in
 * one string joined by "$$$", kept both on Model.FolderPath and on the FolderPath property; each
 * method that edits them writes the record through the database provider and then copies the value
 * across. Long work runs on the ReactiveUI task pool, and the UI updates made from that work are
 * scheduled back onto the main thread. A rescan sorts the stored records against the disk, relinks
 * moved files in AnalysisMissingAndNewFiles, deletes what stays missing and hands new files to the
 * import window, with its cancellation token passed between those steps through a field.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using elvezo.Database;
using elvezo.Database.Domain.Entities;
using elvezo.FileImport;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Model.Enums;
using elvezo.Model.Interface;
using elvezo.Model.Services;
using elvezo.Services;
using elvezo.Theme.UI.Controls;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;
using elvezo.Views;
using FluentAvalonia.UI.Controls;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace elvezo.Models.NodeTree
{
  public class ImportItem : ParentItemBase, IChildItemBase, IEditableObject
  {
    /// <summary>
    /// True while OnExplodeFolder builds its folder list in the background; a second explode
    /// request returns early while it is set.
    /// </summary>
    private bool _IsProcessing = false;
    /// <summary>
    /// Whether the root folders are currently shown as children. Only this class changes it; after
    /// a rescan a true value is cleared and OnExplodeFolder is called again, so the children are
    /// rebuilt from the updated folders.
    /// </summary>
    private bool _IsExplode;
    private string _FolderPath = "";
    private string _ToolTipExplodeFolder = "Explode Folders";
    /// <summary>
    /// Title saved by BeginEdit so CancelEdit can restore it and EndEdit can tell whether it
    /// changed.
    /// </summary>
    private string _UndoTitle = "";
    /// <summary>
    /// Token of the latest committed rescan, set by OnRescan just before AnalysisMissingAndNewFiles
    /// runs. The analysis links its own cancellation source to it, so the cancel in the wait dialog
    /// also stops the analysis. Before any rescan it holds the default token, which never cancels.
    /// </summary>
    private CancellationToken _RescanCancelToken;

    /// <summary>
    /// Database record of the import. Its FolderPath is the stored root list; DateScanned,
    /// isDimmed, useDriveId, idGroup and idImport are read by the commands below, most of which
    /// expect the record and its idImport to be set.
    /// </summary>
    public Import Model { get; set; }
    /// <summary>
    /// Copy of the root list read by UpdateToolTip and OnExplodeFolder; the methods that change
    /// Model.FolderPath assign it afterwards so bindings see the new value.
    /// </summary>
    public string FolderPath
    {
      get => _FolderPath;
      set => this.RaiseAndSetIfChanged(ref _FolderPath, value);
    }

    public bool IsProcessing
    {
      get => _IsProcessing;
      set => this.RaiseAndSetIfChanged(ref _IsProcessing, value);
    }
    public ICommand RenameCommand { get; }
    public ICommand FirstCommand { get; }
    public ICommand ExplodeFolderCommand { get; }
    public ICommand RemoveCommand { get; }
    public ICommand RescanCommand { get; }
    public ICommand ShowOfflineMediaCommand { get; }
    public ICommand ShowDuplicateRecordsCommand { get; }
    public ICommand RemoveOfflineMediaCommand { get; }
    public ICommand RemoveDuplicateRecordsCommand { get; }
    public ICommand CreateImportFilterBlockCommand { get; }
    public bool IsExplode => _IsExplode;
    /// <summary>
    /// Switched between "Explode Folders" and "Implode Folders" by OnExplodeFolder.
    /// </summary>
    public string ToolTipExplodeFolder
    {
      get => _ToolTipExplodeFolder;
      set => this.RaiseAndSetIfChanged(ref _ToolTipExplodeFolder, value);
    }

    /// <summary>
    /// True only when the record's useDriveId is 1; a missing record counts as false. Passed to
    /// file scanning and folder nodes, and during a rescan it decides whether drive letters or
    /// drive IDs are used.
    /// </summary>
    public bool IsUseDriveID => Model is not null && Model.useDriveId == 1;

    /// <summary>
    /// Each command calls its handler directly with no can-execute condition, so the guards live
    /// inside the handlers.
    /// </summary>
    public ImportItem()
    {
      FirstCommand = ReactiveCommand.Create(OnFirstCommand);
      ExplodeFolderCommand = ReactiveCommand.Create(OnExplodeFolder);
      RemoveCommand = ReactiveCommand.Create(OnRemove);
      RescanCommand = ReactiveCommand.Create(OnRescan);
      RenameCommand = ReactiveCommand.Create(OnRename);
      ShowOfflineMediaCommand = ReactiveCommand.Create(OnShowOfflineMedia);
      ShowDuplicateRecordsCommand = ReactiveCommand.Create(OnShowDuplicateRecords);
      RemoveOfflineMediaCommand = ReactiveCommand.Create(OnRemoveOfflineMedia);
      RemoveDuplicateRecordsCommand = ReactiveCommand.Create(OnRemoveDuplicateMedia);
      CreateImportFilterBlockCommand = ReactiveCommand.Create(PutIntoSearchBlock);

    }

    /// <summary>
    /// Start of the in-place title edit that OnRename opens through the tree cell.
    /// </summary>
    void IEditableObject.BeginEdit()
    {
      _UndoTitle = Title;
    }
    void IEditableObject.CancelEdit()
    {
      Title = _UndoTitle;
    }

    /// <summary>
    /// The record is written only when the title really changed, so opening and closing the editor
    /// without typing makes no database call.
    /// </summary>
    void IEditableObject.EndEdit()
    {
      if (Title != _UndoTitle)
      {
        UpdateImport();
      }
    }

    /// <summary>
    /// Copies the edited title into the record and saves it. As an async void method it returns
    /// before the save ends, and any exception from the save is swallowed, so a failed save leaves
    /// the new title in the tree with no message.
    /// </summary>
    private async void UpdateImport()
    {
      var dbProvider = ((App)Avalonia.Application.Current).GetDBProvider();
      if (dbProvider != null)
      {
        try
        {
          if (Model != null)
          {
            Model.ImportName = Title;
            await dbProvider.OnUpdateImport(Model);
          }
        }
        catch (Exception)
        {
        }
      }
    }
    /// <summary>
    /// Shows the import if it was hidden, then adds one search block for it keyed by the node Id; a
    /// second call for the same Id finds the existing block and adds nothing.
    /// </summary>
    public override void PutIntoSearchBlock()
    {
      if (IsShowHide == false) { IsShowHide = true; }
      var block = SearchBarViewModel.Instance.SearchBlocks.Where(x => x.Id == Id).FirstOrDefault();
      if (block is not null) { return; }

      SearchBarViewModel.Instance.SearchBlocks.Add(new(Id, Title, "", "", PeekItemType.Import));
    }

    /// <summary>
    /// Editing starts only when the database is idle and the node has a cell; the edit then goes
    /// through the IEditableObject methods above.
    /// </summary>
    private void OnRename()
    {
      if (MainWindowViewModel.Instance.IsDBProcessing(true)) { return; }
      if (Cell is not null)
      {
        (Cell as Avalonia.Controls.Primitives.TreeDataGridCell)?.BeginEdit();
      }
    }
    /// <summary>
    /// Scans the import's records for duplicates on the task pool, then shows the found ids in the
    /// results view. The dialog's cancel action does nothing, and its cancel button stays disabled
    /// until the first progress report arrives. Returns at once when the record has no idImport.
    /// </summary>
    private void OnShowDuplicateRecords()
    {
      if (Model.idImport == null) { return; }
      SoundPlayer.Instance.Pause();
      var message = "Detecting Duplicate Media:";
      var message2 = "Scanning Records...";
      Utils.ClearWaveform();
      MainWindowViewModel.Instance.ShowProgressDialog(message, message2, "scanning...", false, () => { });
      var dbProvider = ((App)Avalonia.Application.Current).GetDBProvider();
      MainWindowViewModel.Instance.ProgressDialogIsEnableCancel = false;

      List<long> duplicateIds = new();
      // The provider call runs on the task pool and its progress callback can fire from there, so
      // each report is scheduled onto the main thread.
      Scheduler.Schedule(RxApp.TaskpoolScheduler, async () =>
      {
        duplicateIds = await dbProvider.GetDuplicateFileIdsInImport(Model.idImport.Value, x => GetFullPath(x), (total, count, duplicateCount) =>
        {
          Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
          {
            MainWindowViewModel.Instance.ChangeProgressDialogMsg($"Total: {total}, Duplicate Records: {duplicateCount}");
            // Share of records checked; for example 25 of 200 gives 12.5. The cast to double keeps
            // integer division from rounding it to 0.
            MainWindowViewModel.Instance.ChangeProgressDialogValue((double)count / total * 100);
            MainWindowViewModel.Instance.ProgressDialogIsEnableCancel = true;
          });
        });

        // Scheduled only after the await returns, so the results view gets the full id list before
        // the dialog closes.
        Scheduler.Schedule(RxApp.MainThreadScheduler, async () =>
        {
          await ResultsViewModel.Instance.DoSearchFromIDs(duplicateIds.ToArray(), 2);
          MainWindowViewModel.Instance.HideProgressDialog();
        });
      });
    }
    /// <summary>
    /// Same flow as the duplicate scan, but the provider reports records whose file GetFullPath
    /// cannot find, and the ids are only shown in the results view.
    /// </summary>
    private void OnShowOfflineMedia()
    {
      if (Model.idImport == null) { return; }
      SoundPlayer.Instance.Pause();

      var message = "Detecting Offline Media:";
      var message2 = "Scanning Records...";
      Utils.ClearWaveform();
      MainWindowViewModel.Instance.ShowProgressDialog(message, message2, "scanning...", false, () => { });
      var dbProvider = ((App)Avalonia.Application.Current).GetDBProvider();
      MainWindowViewModel.Instance.ProgressDialogIsEnableCancel = false;

      List<long> missingIds = new();
      Scheduler.Schedule(RxApp.TaskpoolScheduler, async () =>
      {
        missingIds = await dbProvider.GetMissingFileIdsInImport(Model.idImport.Value, x => GetFullPath(x), (total, count, missingCount) =>
        {
          Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
          {
            MainWindowViewModel.Instance.ChangeProgressDialogMsg($"Total: {total}, Missing Count: {missingCount}");
            MainWindowViewModel.Instance.ChangeProgressDialogValue((double)count / total * 100);
            MainWindowViewModel.Instance.ProgressDialogIsEnableCancel = true;
          });
        });

        Scheduler.Schedule(RxApp.MainThreadScheduler, async () =>
        {
          await ResultsViewModel.Instance.DoSearchFromIDs(missingIds.ToArray(), 1);
          MainWindowViewModel.Instance.HideProgressDialog();
        });
      });
    }

    /// <summary>
    /// Finds the import's records whose file is missing and deletes them after a yes from the user.
    /// The cancel callback only sets a flag; the scan still runs to its end, and the flag is read
    /// afterwards to skip the question and the delete.
    /// </summary>
    private void OnRemoveOfflineMedia()
    {
      if (Model.idImport == null) { return; }
      SoundPlayer.Instance.Pause();
      var dbProvider = ((App)Avalonia.Application.Current).GetDBProvider();


      var message = "Detecting Offline Media:";
      var message2 = "Scanning Records...";
      bool isCancel = false;
      MainWindowViewModel.Instance.ShowProgressDialog(message, message2, "scanning...", false, () =>
      {
        isCancel = true;
      });
      MainWindowViewModel.Instance.ProgressDialogIsEnableCancel = false;

      List<long> missingIds = new();
      Scheduler.Schedule(RxApp.TaskpoolScheduler, async () =>
      {
        missingIds = await dbProvider.GetMissingFileIdsInImport(Model.idImport.Value, x => GetFullPath(x), (total, count, missingCount) =>
        {
          Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
          {
            MainWindowViewModel.Instance.ChangeProgressDialogMsg($"Total: {total}, Missing Count: {missingCount}");
            MainWindowViewModel.Instance.ChangeProgressDialogValue((double)count / total * 100);
            MainWindowViewModel.Instance.ProgressDialogIsEnableCancel = true;
          });
        });

        Scheduler.Schedule(RxApp.MainThreadScheduler, async () =>
        {
          // The dialog is hidden first so the message or question that follows is not shown behind
          // it.
          MainWindowViewModel.Instance.HideProgressDialog();
          if (isCancel)
          {
            Utils.SetMark("'Removal of 'Offline Media' was Cancelled."); ;
            return;
          }
          // An empty list only shows a message; a non-empty one leads to the confirm dialog, where
          // only the primary button deletes.
          if (missingIds.Count == 0)
          {
            Utils.ShowMessage(LogEventType.Information, $"Remove Missing Records in '{Title}': ", "All files found and no records were needed to be removed.");
          }
          if (missingIds.Count > 0)
          {
            var result = await Utils.ShowQuestion($"Scan for Missing Records Completed in '{Title}':", $"a Total of '{missingIds.Count}' Missing records were found.\r\nClick 'Yes' to remove them.");
            if (result == ContentDialogResult.Primary)
            {
              // The success message and the new search come only after the delete has finished, so
              // the results no longer list the removed records.
              await dbProvider.OnRemoveSoundWithIds(missingIds);
              Utils.ShowMessage(LogEventType.Success, $"Remove Offline Media From '{Title}':", $"{missingIds.Count} records removed from the database.");
              ResultsViewModel.Instance.DoSearch();
            }
          }
        });
      });
    }
    /// <summary>
    /// Mirrors OnRemoveOfflineMedia, but takes duplicate ids from the provider, asks for
    /// confirmation and deletes those records through the same removal call.
    /// </summary>
    private void OnRemoveDuplicateMedia()
    {
      if (Model.idImport == null) { return; }
      SoundPlayer.Instance.Pause();
      var dbProvider = ((App)Avalonia.Application.Current).GetDBProvider();

      var message = "Detecting Offline Media:";
      var message2 = "Scanning Records...";
      bool isCancel = false;
      MainWindowViewModel.Instance.ShowProgressDialog(message, message2, "scanning...", false, () =>
      {
        isCancel = true;
      });
      MainWindowViewModel.Instance.ProgressDialogIsEnableCancel = false;

      List<long> missingIds = new();
      Scheduler.Schedule(RxApp.TaskpoolScheduler, async () =>
      {
        missingIds = await dbProvider.GetDuplicateFileIdsInImport(Model.idImport.Value, x => GetFullPath(x), (total, count, missingCount) =>
        {
          Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
          {
            MainWindowViewModel.Instance.ChangeProgressDialogMsg($"Total: {total}, Missing Count: {missingCount}");
            MainWindowViewModel.Instance.ChangeProgressDialogValue((double)count / total * 100);
            MainWindowViewModel.Instance.ProgressDialogIsEnableCancel = true;
          });
        });
        Scheduler.Schedule(RxApp.MainThreadScheduler, async () =>
        {
          MainWindowViewModel.Instance.HideProgressDialog();
          if (isCancel)
          {
            Utils.SetMark("'Removal of 'Duplicate Records' was Cancelled."); ;
            return;
          }
          if (missingIds.Count == 0)
          {
            Utils.ShowMessage(LogEventType.Information, $"Remove Duplicate Records in '{Title}': ", "All files found and no records were needed to be removed.");
          }
          if (missingIds.Count > 0)
          {
            var result = await Utils.ShowQuestion($"Scan for Duplicate Records Completed in '{Title}':", $"a Total of '{missingIds.Count}' Duplicate records were found.\r\nClick 'Yes' to remove them.");
            if (result == ContentDialogResult.Primary)
            {
              await dbProvider.OnRemoveSoundWithIds(missingIds);
              Utils.ShowMessage(LogEventType.Success, $"Remove Duplicate Media From '{Title}':", $"{missingIds.Count} records removed from the database.");
              ResultsViewModel.Instance.DoSearch();
            }
          }
        });
      });
    }
    /// <summary>
    /// Builds the node's tooltip from Title and the distinct roots in FolderPath: none, one (shown
    /// after substPath) or several. Editions above Lite also get the last scan date, shown as
    /// "Unknown" when DateScanned is empty or matches none of the three formats. It reads
    /// Model.DateScanned, so the record must be set.
    /// </summary>
    public void UpdateToolTip()
    {
      // Empty parts are dropped and duplicates removed, so "C:\A$$$$$$C:\A" counts as one folder.
      var folders = FolderPath.Split("$$$", StringSplitOptions.RemoveEmptyEntries).Distinct().ToArray();

      // Format the DateScanned
      string dateScannedText = "Unknown";
      DateTime dateScanned = DateTime.Now;
      // The slash forms and the dash format written by a rescan are accepted here.
      if (!string.IsNullOrEmpty(Model.DateScanned) &&
          DateTime.TryParseExact(Model.DateScanned, new[] { "yyyy/MM/dd HH:mm:ss", "yyyy/M/d HH:mm:ss", "yyyy-MM-dd HH:mm:ss" }, null, System.Globalization.DateTimeStyles.None, out dateScanned))
      {
        dateScannedText = dateScanned.ToShortDateString();
      }

      if (folders.Count() == 0)
      {
        if (MainWindowViewModel.Instance.Version > VersionControl.Lite)
        {
          ToolTip = $"Name: {Title}\r\nRoot Folder: Files Only (No Folders)\r\nDate Last Scanned: {dateScannedText}";
        }
        else
        {
          ToolTip = $"Name: {Title}\r\nRoot Folder: Files Only (No Folders)";
        }
      }
      else if (folders.Count() == 1)
      {
        // With exactly one root its substituted path is shown; two or more are reported only as
        // multiple folders.
        if (MainWindowViewModel.Instance.Version > VersionControl.Lite)
        {
          ToolTip = $"Name: {Title}\r\nRoot Folder: {MainWindowViewModel.Instance.substPath(folders[0])}\r\nDate Last Scanned: {dateScannedText}";
        }
        else
        {
          ToolTip = $"Name: {Title}\r\nRoot Folder: {MainWindowViewModel.Instance.substPath(folders[0])}";
        }
      }
      else
      {
        if (MainWindowViewModel.Instance.Version > VersionControl.Lite)
        {
          ToolTip = $"Name: {Title} \r\nRoot Folder: (Multiple Folders)\r\nDate Last Scanned: {dateScannedText}";
        }
        else
        {
          ToolTip = $"Name: {Title} \r\nRoot Folder: (Multiple Folders)";
        }
      }
    }

    /// <summary>
    /// Tries the two slash formats, then the dash format a rescan writes, then a general parse.
    /// When all fail, TryParse leaves DateTime.MinValue, so every file on disk looks newer than the
    /// last scan and GetSoundFiles marks it changed. A null string ends the same way, since
    /// ParseExact throws and TryParse fails. A null provider means the current culture.
    /// </summary>
    private DateTime GetDateScanned(string dateTime)
    {
      var result = DateTime.Now;
      try
      {
        result = DateTime.ParseExact(dateTime, "yyyy/MM/dd HH:mm:ss", null);
      }
      catch
      {
        try
        {
          result = DateTime.ParseExact(dateTime, "yyyy/M/d HH:mm:ss", null);
        }
        catch
        {
          try
          {
            result = DateTime.ParseExact(dateTime, "yyyy-MM-dd HH:mm:ss", null);
          }
          catch
          {
            DateTime.TryParse(dateTime, out result);
          }
        }
      }
      return result;
    }

    /// <summary>
    /// Returns true when every root folder exists. Callers also get the checks and messages as
    /// side effects.
    /// </summary>
    public bool ExistsRootFolder(bool isMsg = true)
    {
      // Reads the stored list on the record; each root goes through substPath before the existence
      // check, and that substituted form is what gets collected, logged and reported.
      var folders = Model.FolderPath.Split("$$$", StringSplitOptions.RemoveEmptyEntries).Distinct().ToArray();
      List<string> existingFolders = new List<string>();
      List<string> noExistingFolders = new List<string>();
      foreach (var selectedFolder in folders)
      {
        var ss = MainWindowViewModel.Instance.substPath(selectedFolder);

        if (Directory.Exists(ss))
        {
          existingFolders.Add(ss);
          Utils.DeepLogWrite($"ROOT Folder Found: '{ss}'");

        }
        else
        {
          noExistingFolders.Add(ss);
          Utils.DeepLogWrite($"ROOT Folder Missing: '{ss}'");
        }
      }
      Utils.DeepLogWrite($"noExistingFolders.Count: {noExistingFolders.Count}");
      // A missing root that looks like a path of the other operating system leads to a platform
      // warning instead of a relink offer: off macOS a leading "/" marks it, on macOS the lack of
      // one does. A single such root picks that branch for all missing roots.
      if (noExistingFolders.Count > 0)
      {
        bool isOtherPlatform = false;
        if (!Utils.IsMacOS())
        {
          isOtherPlatform = noExistingFolders.Where(x => x.StartsWith("/")).FirstOrDefault() != null;
        }
        else
        {
          isOtherPlatform = noExistingFolders.Where(x => !x.StartsWith("/")).FirstOrDefault() != null;
        }
        if (isOtherPlatform)
        {

          // With isMsg false nothing is shown and the caller only gets the result.
          if (isMsg)
          {
            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
            {
              var import_platform = Utils.IsMacOS() ? "Windows" : "macOS";
              Utils.ShowInfoMessage(LogEventType.Warning, $"The ROOT Folder Missing: ", $"This 'Import' was created on '{import_platform}'{Environment.NewLine}You need to 'Rescan' it on '{import_platform}' to avoid problems and path conflicts.");
            });
          }
        }
        else
        {
          string missingFolders = string.Join(Environment.NewLine, noExistingFolders);
          if (isMsg)
          {
            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
            {
              // Standard edition and above are offered a remapping rule for all missing roots;
              // lower editions get a folder picker that replaces them directly.
              if (MainWindowViewModel.Instance.Version >= VersionControl.Standard)
              {
                Utils.ShowInfoMessageWithAction(LogEventType.Warning,
                                   $"One or More ROOT Folders are Missing:",
                                   $"'Explode Folders' of this Import to view and 'Relocate' the broken one.{Environment.NewLine}{Environment.NewLine}OR create a remapping rule that allows remapping to the new location.",
                                   "Create Remapping Rule", false, 0, true, false, () =>
                                  {
                                    CreateAutoRemapping(noExistingFolders);

                                  });
              }
              else
              {
                Utils.ShowInfoMessageWithAction(LogEventType.Warning,
                                    $"ROOT Folder Missing: ",
                                    $"Choose the new location to update this folder...\n{missingFolders}",
                                    "Relink Folder", false, 0, true, false, async () =>
                                   {
                                     var topLevel = TopLevel.GetTopLevel(MainWindow.Instance);
                                     var options = new FolderPickerOpenOptions
                                     {
                                       AllowMultiple = false,
                                       Title = "Select Root Folder To Import"
                                     };

                                     var folders = await topLevel.StorageProvider.OpenFolderPickerAsync(options);

                                     if (folders != null && folders.Count > 0)
                                     {
                                       string selectedFolder = "";
                                       // The picked folder's URI becomes a plain path: the
                                       // unescaped absolute path when its host type is Basic, the
                                       // local path otherwise.
                                       if (folders[0].Path.HostNameType != UriHostNameType.Basic)
                                       {
                                         selectedFolder = folders[0].Path.LocalPath;
                                       }
                                       else
                                       {
                                         selectedFolder = Utils.UnescapeDataString(folders[0].Path.AbsolutePath);
                                       }

                                       if (selectedFolder.Length > 0)
                                       {
                                         // The chosen folder takes the place of the missing roots;
                                         // the roots still found stay in the import.
                                         Model.FolderPath = string.Join("$$$", Model.FolderPath.Split("$$$", StringSplitOptions.RemoveEmptyEntries)
                                           .Where(x => !noExistingFolders.Contains(MainWindowViewModel.Instance.substPath(x))).Append(selectedFolder).Distinct());
                                         // The record is saved first and only then copied to
                                         // FolderPath and the tooltip, so the node shows the new
                                         // root once the record holds it.
                                         var dbProvider = ((App)Avalonia.Application.Current).GetDBProvider();
                                         await dbProvider.OnUpdateImport(Model);

                                         FolderPath = Model.FolderPath;
                                         UpdateToolTip();

                                         // The rescan question comes 600 ms later, from a
                                         // task-pool wait and back on the main thread; a yes runs
                                         // the full OnRescan flow, which checks the roots again.
                                         Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
                                         {
                                           Thread.Sleep(600);
                                           Scheduler.Schedule(RxApp.MainThreadScheduler, async () =>
                                           {
                                             var result = await Utils.ShowQuestion("ROOT folder Changed:", "Do you want to Rescan now to update the Import with the new changes?");
                                             if (result == ContentDialogResult.Primary)
                                             {
                                               OnRescan();
                                             }
                                           });
                                         });

                                       }

                                       selectedFolder = null;
                                     }
                                    });
              }
            });
          }
        }
      }
      // Counts missing roots of either kind, so a root from the other platform also makes the
      // result false. The dialogs are only scheduled, so they appear after the caller already has
      // the result.
      return noExistingFolders.Count == 0;
    }
    /// <summary>
    /// Adds one checked remapping rule per missing path, with the substituted path as source and an
    /// empty target for the user to fill in, then opens the remapping options page. Rules are
    /// appended on every call, so two calls for the same path add two rules.
    /// </summary>
    private void CreateAutoRemapping(List<string> folders)
    {
      foreach (var folder in folders)
      {
        elvezoOptions.Instance.ReMappingOption.ReMappingItems.Add(new elvezo.Model.ReMappingItem()
        {
          IsChecked = true,
          FromText = folder,
          ToText = ""
        });
      }
      MainWindowViewModel.Instance.GotoRemappingOptionPage();
    }
    /// <summary>
    /// Brings the import in line with its folders on disk. It stops when the user lacks the rescan
    /// permission, when the database is busy, when there are no roots or when any root is missing,
    /// offering a remapping rule in that last case. Otherwise it sorts the stored records, collects
    /// the files on disk, shows a report and, after a yes, relinks moved files, updates changed
    /// ones, deletes what stays missing and passes new files to the import window in rescan mode.
    /// </summary>
    private async void OnRescan()
    {
      if (!UserSessionManager.Instance.CanPerformOperation(OperationType.RescanFiles))
      {
        string permissionMessage = UserSessionManager.Instance.GetPermissionDeniedMessage(OperationType.RescanFiles);
        Utils.ShowInfoMessage(LogEventType.Warning, "Permission Denied", permissionMessage);
        return;
      }

      // Playback stops before any check, so it also stops when a later check ends the rescan.
      SoundPlayer.Instance.Stop();
      Utils.LogWrite(LogEventType.Information, $"Starting rescan of import '{Title}'");

      var dateStart = DateTime.Now;
      if (MainWindowViewModel.Instance.IsDBProcessing(false))
      {
        await Utils.ShowDialog($"Rescan Import:", "Importing is currently in progress...\r\nTry again when the current databasee process has finished.", true);
        Utils.LogWrite(LogEventType.Warning, $"Rescan cancelled - database is already processing");
        return;
      }
      var dbProvider = ((App)Avalonia.Application.Current).GetDBProvider();
      if (dbProvider == null) { return; }

      // Reads Model.FolderPath, the stored list, rather than the FolderPath property.
      var folders = Model.FolderPath.Split("$$$", StringSplitOptions.RemoveEmptyEntries).Distinct().ToArray();

      if (folders == null || folders.Count() == 0)
      {
        Utils.ShowInfoMessage(LogEventType.Warning, "No ROOT folders found in Import:", "This Import looks to not contain ROOT folder so so rescanning not neeeded.");
        return;
      }

      var existingFolders = new List<string>();
      var noExistingFolders = new List<string>();
      foreach (var selectedFolder in folders)
      {
        var ss = MainWindowViewModel.Instance.substPath(selectedFolder);

        if (Directory.Exists(ss))
        {
          existingFolders.Add(ss);
          Utils.DeepLogWrite($"ROOT Folder Found: '{ss}'");

        }
        else
        {
          noExistingFolders.Add(ss);
          Utils.DeepLogWrite($"ROOT Folder Missing: '{ss}'");
        }
      }

      Utils.DeepLogWrite($"noExistingFolders.Count: {noExistingFolders.Count}");
      // Any missing root ends the rescan once its dialogs are done; a partial scan of the other
      // roots never starts, so records under a missing root are not reported as missing.
      if (noExistingFolders.Count > 0)
      {
        bool isOtherPlatform = false;
        if (!Utils.IsMacOS())
        {
          isOtherPlatform = noExistingFolders.Where(x => x.ToLower().StartsWith("/".ToLower())).FirstOrDefault() != null;
        }
        else
        {
          isOtherPlatform = noExistingFolders.Where(x => !x.ToLower().StartsWith("/".ToLower())).FirstOrDefault() != null;
        }

        if (isOtherPlatform)
        {
          // Names the other platform for the message: on macOS the missing paths are taken as
          // Windows ones, elsewhere as macOS ones.
          var import_platform = Utils.IsMacOS() ? "Windows" : "macOS";
          var attachedMessage = $"{import_platform} ROOT Folder: '{noExistingFolders[0]}'";
          if (noExistingFolders.Count > 1)
          {
            attachedMessage = $"{import_platform} ROOT Folders:{Environment.NewLine}{Environment.NewLine}";
            foreach (string folder in noExistingFolders)
            {
              attachedMessage += folder + Environment.NewLine;
            }
          }
          await Utils.ShowDialog($"Import '{Title}' Rescanning Issue:", $"{attachedMessage}{Environment.NewLine}{Environment.NewLine}This 'Import' was created on '{import_platform}'{Environment.NewLine}You need to 'Rescan' it on '{import_platform}' to avoid problems and path conflicts.", true);
        }
        else
        {
          var attachedMessage2 = $"The ROOT Folder '{noExistingFolders[0]}' is missing.";
          if (noExistingFolders.Count > 1)
          {
            attachedMessage2 = $"One or more ROOT Folders are missing:{Environment.NewLine}{Environment.NewLine}";
            foreach (string folder in noExistingFolders)
            {
              attachedMessage2 += folder + Environment.NewLine;
            }
          }
          // Shows the roots in the tree, where missing ones appear as placeholders, so the user
          // can relocate from there after choosing No.
          if (IsExplode == false)
          {
            OnExplodeFolder();
          }
          var result = await Utils.ShowQuestion($"Import '{Title}' Rescanning Issue:", $"{attachedMessage2}{Environment.NewLine}{Environment.NewLine}Do you want to create a 'Remapping' rule to correct this?{Environment.NewLine}After it's shown, set the bottom path TO the new location and 'Commit' the change to the database to update.\n\nClick 'No' to select the new location in the 'Imports' node to the right of the ROOT folder.");
          if (result != ContentDialogResult.Primary)
          {
            return;
          }

          CreateAutoRemapping(noExistingFolders);



        }
        return;
      }




      // The date in this question comes from GetDateScanned, so a value that cannot be parsed
      // shows as the minimum date.
      var questionResult = await Utils.ShowQuestion($"The last time the '{Title}' Import was scanned was '{GetDateScanned(Model.DateScanned).ToShortDateString()}'", $"Rescan it now for changes?", false);

      if (questionResult != ContentDialogResult.Primary)
      {
        return;
      }
      var date = GetDateScanned(Model.DateScanned);

      IList<ImportSound> allImportSounds = new List<ImportSound>();
      // Filled on the task pool by GetSoundFiles: existing files keyed by full path, missing ones,
      // ones written after the last scan, virtual records, and import entries whose sound row no
      // longer exists.
      var existingFiles = new Dictionary<string, Sound>();
      var missingFiles = new Dictionary<string, Sound>();
      var changedFiles = new Dictionary<string, Sound>();
      var virtualFiles = new Dictionary<string, Sound>();
      var missingIds = new HashSet<ImportSound>();

      // Initialize blacklist tracking
      int blacklistedFilesSkipped = 0;

      var title = "Scanning...";
      var subTitle = $"Import Name: {Title}";

      var Infobar = Utils.ShowProgressInfoBar(ProgressType.Scanning, title, subTitle);
      Infobar.ProgressMin = 0;
      Infobar.ProgressMax = 100;
      Infobar.ProgressValue = 0;

      // Local helper that can be called from the task pool; it schedules each infobar change onto
      // the main thread and, when asked, truncates the file name in the middle to 20 characters.
      void UpdateInfobar(int percentProgress, RescanState rescanState)
      {
        Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
        {
          Infobar.Title = rescanState.title;
          Infobar.ProgressValue = percentProgress;
          if (rescanState.isTruncate)
          {
            Infobar.ProgressText = Utils.TruncateMiddle(rescanState.fileName, 20);
          }
          else
          {
            Infobar.ProgressText = rescanState.fileName;
          }
        });
      }

      // Progress callback for GetSoundFiles. Example: 150 of 600 records gives 25, shown as
      // "Getting Missing/Changed Files... 25%".
      Action<RescanState> progressAction = (rescanState) =>
      {
        var percentProgress = (int)((float)rescanState.proccessed / (float)rescanState.total * 100);
        rescanState.title = title = $"Getting Missing/Changed Files... {percentProgress}%";
        UpdateInfobar(percentProgress, rescanState);
      };
      // Everything up to the report runs on the task pool, so the database reads, the sorting and
      // the directory walk do not block the UI.
      Scheduler.Schedule(RxApp.TaskpoolScheduler, async () =>
      {
        UpdateInfobar(0, new RescanState() { title = "Getting All Sounds...", isTruncate = false });
        allImportSounds = await dbProvider.OnGetImportAllSoundAsync(Model.idImport.Value);
        UpdateInfobar(100, new RescanState() { title = "Getting All Sounds...", isTruncate = false });

        (existingFiles, missingFiles, changedFiles, virtualFiles, missingIds) = await GetSoundFiles(allImportSounds, progressAction);

        UpdateInfobar(0, new RescanState() { title = "Getting All Files From Folder...", isTruncate = false });
        // Only roots that exist are walked; the HashSet from GetFiles drops files reached through
        // two overlapping roots.
        var allFiles = GetFiles(existingFolders.ToArray());
        UpdateInfobar(100, new RescanState() { title = "Getting All Files From Folder...", isTruncate = false });

        HashSet<string> newFiles = new();
        var proccessed = 0;
        foreach (var file in allFiles)
        {
          proccessed++;
          var percentProgress = (int)((float)proccessed / (float)allFiles.Count * 100);

          UpdateInfobar(percentProgress, new RescanState() { title = "Getting New Files...", proccessed = proccessed, total = allFiles.Count, fileName = file, isTruncate = true });

          // A file counts as new when no stored record has the same full path. Both sides come
          // from Path.GetFullPath, so normalised paths are compared; changed files are also in
          // existingFiles and never land here.
          if (existingFiles.ContainsKey(file) == false)
          {
            // SKIP BLACKLISTED FILES INSTEAD OF ADDING THEM TO newFiles
            if (!BlackListManager.IsFileBlacklisted(file, existingFolders))
            {
              newFiles.Add(file);
            }
            else
            {
              blacklistedFilesSkipped++;
              Utils.LogWrite(LogEventType.Information, $"Ignoring blacklisted new file during rescan: {file}");
            }
          }
        }

        // The report and all later steps start on the main thread once the walk is done.
        Scheduler.Schedule(RxApp.MainThreadScheduler, async () =>
        {
          Infobar.Hide();

          // Virtual records are not part of this test, so on their own they never make the report
          // appear.
          if (newFiles.Count == 0 && changedFiles.Count == 0 && missingFiles.Count == 0)
          {
            var message = $"'{Title}' was analyzed and no changes have been made since your last scan.";
            if (blacklistedFilesSkipped > 0)
            {
              var fileText = blacklistedFilesSkipped == 1 ? "file" : "files";
              message += $"\r\n\r\nNote: {blacklistedFilesSkipped} blacklisted {fileText} were skipped.";
            }
            Utils.ShowInfoMessage(LogEventType.Information, $"Rescan of 'Import' Completed:", message);
            // Written in the dash format, which UpdateToolTip and GetDateScanned both accept, and
            // saved right after.
            Model.DateScanned = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            await dbProvider.OnUpdateImport(Model);
          }
          else
          {
            // Create a more detailed summary message
            var summary = new System.Text.StringBuilder();

            if (newFiles.Count > 0)
            {
              var fileText = newFiles.Count == 1 ? "file" : "files";
              summary.Append($"{newFiles.Count} new {fileText}\r\n");
            }
            if (changedFiles.Count > 0)
            {
              var fileText = changedFiles.Count == 1 ? "file" : "files";
              summary.Append($"{changedFiles.Count} changed {fileText}\r\n");
            }
            if (missingFiles.Count > 0)
            {
              var fileText = missingFiles.Count == 1 ? "file" : "files";
              summary.Append($"{missingFiles.Count} missing {fileText}\r\n");
            }
            if (virtualFiles.Count > 0)
            {
              var recordText = virtualFiles.Count == 1 ? "record" : "records";
              summary.Append($"{virtualFiles.Count} virtual {recordText}\r\n");
            }
            // SHOW BLACKLISTED FILES SUMMARY
            if (blacklistedFilesSkipped > 0)
            {
              var fileText = blacklistedFilesSkipped == 1 ? "file" : "files";
              summary.Append($"{blacklistedFilesSkipped} blacklisted {fileText} will be skipped\r\n");
            }

            // Each part ends with a line break; the trailing ones are cut so the question text
            // follows after a single blank line.
            var summaryText = summary.ToString().TrimEnd('\r', '\n');
            questionResult = await Utils.ShowQuestion($"The '{Title}' Import was Analyzed. Here's the report...", $"{summaryText}\r\n\r\nCommit these changes to the Database?", false);
            if (questionResult == ContentDialogResult.Primary)
            {
              // Taken before analysis and saved only after it succeeds, so files changed earlier
              // still count as changed after a failed or cancelled run.
              var scanStamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

              // Add blacklist debugging before scan
              try
              {
                foreach (var folder in existingFolders)
                {
                  var blacklistCount = BlackListManager.GetBlackListCount(folder);
                  if (blacklistCount > 0)
                  {
                    Utils.LogWrite(LogEventType.Information, $"Blacklist for import folder '{folder}': {blacklistCount} total files");
                  }
                }
              }
              catch (Exception ex)
              {
                Utils.LogWrite(LogEventType.Warning, $"Failed to get blacklist statistics: {ex.Message}");
              }

              Utils.LogWrite(LogEventType.Information, $"Starting file analysis with: New: {newFiles.Count}, Changed: {changedFiles.Count}, Missing: {missingFiles.Count}, Blacklisted skipped: {blacklistedFilesSkipped}");

              var cancellationTokenSource = new System.Threading.CancellationTokenSource();
              // Stored in the field before the analysis starts so AnalysisMissingAndNewFiles can
              // link to it.
              _RescanCancelToken = cancellationTokenSource.Token;

              var infoTitle = $"Processing '{Title}' Import:";
              var infoMessage = $"Please wait...{Environment.NewLine}Processing {newFiles.Count + changedFiles.Count + missingFiles.Count} files...";
              // Centres the text in 70 columns: a 30-character title is left-padded to 50, adding
              // 20 spaces, then right-padded to 70, adding another 20.
              string str_title = infoTitle.PadLeft((70 + infoTitle.Length) / 2).PadRight(70);
              var sb = new System.Text.StringBuilder();
              sb.AppendLine();
              sb.AppendLine();
              sb.AppendLine(infoMessage.PadLeft((70 + infoMessage.Length) / 2).PadRight(70));
              sb.AppendLine();
              sb.AppendLine();
              MainWindowViewModel.Instance.ShowWaitDialog(str_title, sb.ToString(), true);
              MainWindowViewModel.Instance.ProgressDialogIsEnableCancel = true;
              // Cancelling sets the token and hides the dialog at once; the task-pool work below
              // notices it at its next check.
              MainWindowViewModel.Instance.ProgressDialogCancelCommand = ReactiveCommand.Create(() =>
              {
                cancellationTokenSource.Cancel();
                Utils.SetMark("Analysis cancelled by user:");
                MainWindowViewModel.Instance.HideWaitDialog();
              });

              MainWindowViewModel.Instance.ProgressDialogSubTitle = $"New: {newFiles.Count} | Changed: {changedFiles.Count} | Missing: {missingFiles.Count}";
              // Missing files are left out of this total because the loops below step only through
              // new and changed files.
              int totalFiles = newFiles.Count + changedFiles.Count;

              // The two loops below only move the progress display through new and changed files,
              // five milliseconds each; the scanning itself happens in AnalysisMissingAndNewFiles.
              // With 400 files they alone take at least two seconds.
              Scheduler.Schedule(RxApp.TaskpoolScheduler, async () =>
              {
                int filesProcessed = 0;

                foreach (var newFile in newFiles)
                {
                  filesProcessed++;
                  // Example: file 30 of 120 gives 25; with no files the value is 100, so it never
                  // divides by zero.
                  double progressPercentage = totalFiles > 0 ? (double)filesProcessed / totalFiles * 100 : 100;

                  // Update the UI
                  Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                  {

                    MainWindowViewModel.Instance.ProgressDialogValue = progressPercentage;
                    MainWindowViewModel.Instance.ProgressDialogContent = $"Processing file {filesProcessed} of {totalFiles}";

                    // Set the file name as the subtitle to indicate current file being processed
                    string currentFileName = string.IsNullOrEmpty(newFile) ? "Analyzing files..." :
                                           $"Analyzing: {Utils.TruncateMiddle(Path.GetFileName(newFile), 40)}";
                    MainWindowViewModel.Instance.ProgressDialogSubTitle = currentFileName;
                  });

                  // Small delay to allow UI updates
                  await Task.Delay(5);
                };

                foreach (var changedFile in changedFiles.Keys)
                {
                  filesProcessed++;
                  double progressPercentage = totalFiles > 0 ? (double)filesProcessed / totalFiles * 100 : 100;

                  // Update the UI
                  Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                  {

                    MainWindowViewModel.Instance.ProgressDialogValue = progressPercentage;
                    MainWindowViewModel.Instance.ProgressDialogContent = $"Processing file {filesProcessed} of {totalFiles}";

                    // Set the file name as the subtitle to indicate current file being processed
                    string currentFileName = string.IsNullOrEmpty(changedFile) ? "Analyzing files..." :
                                           $"Analyzing: {Utils.TruncateMiddle(Path.GetFileName(changedFile), 40)}";
                    MainWindowViewModel.Instance.ProgressDialogSubTitle = currentFileName;
                  });

                  // Small delay to allow UI updates
                  await Task.Delay(5);
                };

                // Cancel is read only after both loops, so a cancel during them lets the loops
                // finish before the rescan stops.
                if (cancellationTokenSource.IsCancellationRequested) { return; }
                // Update UI to show we're finalizing
                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                {
                  MainWindowViewModel.Instance.ProgressDialogSubTitle = "Finalizing analysis...";
                });
                Utils.LogWrite(LogEventType.Information, "Starting AnalysisMissingAndNewFiles...");
                // The analysis changes the collections in place: relinked files leave missingFiles
                // and newFiles, and changed files that rescanned leave changedFiles. What remains
                // drives the deletions and the import below.
                var isSuccess = await AnalysisMissingAndNewFiles(missingFiles, changedFiles, newFiles, existingFolders);
                Utils.LogWrite(LogEventType.Information, $"AnalysisMissingAndNewFiles completed with result: {isSuccess}");
                if (cancellationTokenSource.IsCancellationRequested) { return; }
                if (!isSuccess)
                {
                  Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                  {
                    MainWindowViewModel.Instance.HideWaitDialog();
                  });
                  return;
                }
                // The stamp is written only after a successful analysis that was not cancelled.
                Model.DateScanned = scanStamp;
                await dbProvider.OnUpdateImport(Model);

                if (missingFiles.Count > 0 || changedFiles.Count > 0)
                {
                  Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                  {
                    String strTitle = "Updating Database Records";
                    String strMsg = $"Processing {missingFiles.Count + changedFiles.Count} files...";
                    string str_title = strTitle.PadLeft((70 + strTitle.Length) / 2).PadRight(70);
                    var strCotent = new System.Text.StringBuilder();
                    strCotent.AppendLine();
                    strCotent.AppendLine();
                    strCotent.AppendLine(strMsg.PadLeft((70 + strMsg.Length) / 2).PadRight(70));
                    strCotent.AppendLine();
                    strCotent.AppendLine();
                    MainWindowViewModel.Instance.ShowWaitDialog(str_title, strCotent.ToString(), true);
                    MainWindowViewModel.Instance.ProgressDialogSubTitle = $"Removing missing: {missingFiles.Count} | Updating changed: {changedFiles.Count}";
                    MainWindowViewModel.Instance.ProgressDialogIsEnableCancel = true;

                    MainWindowViewModel.Instance.ProgressDialogCancelCommand = ReactiveCommand.Create(() =>
                    {
                      Utils.SetMark("Database update was cancelled by user.");
                      MainWindowViewModel.Instance.HideWaitDialog();
                    });
                  });
                  // Files still missing after relinking and changed files whose rescan gave no
                  // sound are deleted, together with the import entries whose sound row was
                  // already gone.
                  var deleteSoundIds = missingFiles.Values.ToArray().Concat(changedFiles.Values.ToArray()).ToArray();
                  await dbProvider.RemoveMissingSoundForRescan(deleteSoundIds, missingIds.ToArray(), Model.idImport.Value);

                };



                // Runs after the deletions have been awaited. The wait dialog closes half a second
                // later through a delayed continuation.
                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                {
                  // Analysis complete - show 100% progress with appropriate message
                  MainWindowViewModel.Instance.ProgressDialogContent = $"Analysis complete";
                  MainWindowViewModel.Instance.ProgressDialogSubTitle = $"Found {newFiles.Count} new files, {changedFiles.Count} changed files, and {missingFiles.Count} missing files";
                  MainWindowViewModel.Instance.ProgressDialogValue = 100;


                  Task.Delay(500).ContinueWith(_ =>
                  {
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                      MainWindowViewModel.Instance.HideWaitDialog();
                    });
                  });

                  // These counts are what is left after analysis, so the import window runs only
                  // for new files that were not relinked and for changed files that were deleted
                  // above.
                  if (newFiles.Count > 0 || changedFiles.Count > 0)
                  {
                    ImportWindowViewModel.Instance.SubClear();
                    ImportWindowViewModel.Instance.Clear();
                    ImportWindowViewModel.Instance.ImportItem = this;
                    ImportWindowViewModel.Instance.IsExistingImport = true;
                    ImportWindowViewModel.Instance.IsNewImport = false;

                    // Set the import name from the existing import
                    ImportWindowViewModel.Instance.ImportName = Model.ImportName;

                    // The user's drive settings are saved here and put back when the import
                    // finishes, or at once when there are no folders to import.
                    var prevUseDriveLetters = elvezoOptions.Instance.ImportOption.IsUseDriveLetters;
                    var prevUseHardDriveIds = elvezoOptions.Instance.ImportOption.IsUseHardDriveIds;
                    // Set drive letter usage from import settings, not user preferences
                    elvezoOptions.Instance.ImportOption.IsUseDriveLetters = !this.IsUseDriveID;
                    elvezoOptions.Instance.ImportOption.IsUseHardDriveIds = this.IsUseDriveID;

                    // Marks the import window as a rescan of this node; its new-file list then
                    // gets the remaining new and changed paths.
                    ImportWindowViewModel.Instance.IsRescan = true;

                    ImportWindowViewModel.Instance.NewFiles.Clear();
                    foreach (var file in newFiles)
                    {
                      ImportWindowViewModel.Instance.NewFiles.Add(file);
                    }
                    foreach (var file in changedFiles.Keys)
                    {
                      ImportWindowViewModel.Instance.NewFiles.Add(file);
                    }

                    // idGroup is a string, and an empty value or "0" means no group. Otherwise it
                    // is converted to a number and matched against the group nodes; no match
                    // leaves GroupItem null.
                    if (Model.idGroup != null && Model.idGroup.Length > 0 && Model.idGroup != "0")
                    {
                      var group = NodeTreeViewModel.Instance.Groups.Children.Where(x => (x as GroupItem).Model.idGroup == Convert.ToInt64(Model.idGroup)).FirstOrDefault();
                      ImportWindowViewModel.Instance.GroupItem = group as GroupItem;
                    }

                    if (existingFolders.Count > 0)
                    {
                      ImportResults importResults = new ImportResults();
                      importResults.ImportItems.AddRange(existingFolders.ToArray());
                      importResults.importName = Model.ImportName;
                      importResults.IsUseDriveLetter = !IsUseDriveID; // Use import's drive letter settings, not user settings
                      // Example: two roots give "Multiple Folders", one root gives its own path.
                      importResults.folder = importResults.ImportItems.Count > 1 ? "Multiple Folders" : importResults.ImportItems[0];
                      importResults.IsRescan = true;
                      ImportBackgroundWorker backgroundWorker = new ImportBackgroundWorker(importResults);
                      backgroundWorker.RunWorkerAsync(importResults);
                      // When the worker completes, the import window is cleared, the drive
                      // settings come back and an exploded node is exploded again.
                      backgroundWorker.RunWorkerCompleted += (ss, ee) =>
                      {
                        ImportWindowViewModel.Instance.SubClear();
                        ImportWindowViewModel.Instance.Clear();
                        elvezoOptions.Instance.ImportOption.IsUseDriveLetters = prevUseDriveLetters;
                        elvezoOptions.Instance.ImportOption.IsUseHardDriveIds = prevUseHardDriveIds;

                        // _IsExplode is cleared first so that OnExplodeFolder takes its explode
                        // branch and rebuilds the children from the updated folders.
                        if (_IsExplode == true)
                        {
                          _IsExplode = false;
                          OnExplodeFolder();
                        }

                      };
                    }
                    else
                    {
                      ImportWindowViewModel.Instance.SubClear();
                      ImportWindowViewModel.Instance.Clear();
                      elvezoOptions.Instance.ImportOption.IsUseDriveLetters = prevUseDriveLetters;
                      elvezoOptions.Instance.ImportOption.IsUseHardDriveIds = prevUseHardDriveIds;
                    }
                  }
                  else
                  {
                    // No import runs here, but the tree is still rebuilt the same way so relinked
                    // and deleted records are reflected.
                    if (_IsExplode == true)
                    {
                      _IsExplode = false;
                      OnExplodeFolder();
                    }

                  }
                });
              });
            }
          }
        });
      });
    }

    /// <summary>
    /// Two records count as the same audio when filename, length, channels, bit depth and sample
    /// rate all match. Path and folder are not compared, which lets a moved file match its old
    /// record.
    /// </summary>
    private bool IsEqualTwoSounds(Sound sound1, Sound sound2)
    {
      if (sound1.filename != sound2.filename) { return false; }
      if (sound1.length != sound2.length) { return false; }
      if (sound1.channels != sound2.channels) { return false; }
      if (sound1.bit_depth != sound2.bit_depth) { return false; }
      if (sound1.sample_rate != sound2.sample_rate) { return false; }
      return true;
    }

    /// <summary>
    /// Counts records for the progress subtitle: is_split of -2 counts as virtual before anything
    /// else, a null or zero id as new, and any other id as changed. Example: three updated records
    /// and one virtual give "Changed: 3 Virtual: 1"; an empty list gives an empty string, which the
    /// caller leaves out.
    /// </summary>
    private string GetRecordTypeSummary(List<Sound> sounds)
    {
      int newCount = 0;
      int changedCount = 0;
      int virtualCount = 0;

      foreach (var sound in sounds)
      {
        if (sound.is_split == -2)
        {
          virtualCount++;
        }
        else if (sound.id == null || sound.id == 0)
        {
          newCount++;
        }
        else
        {
          changedCount++;
        }
      }

      var summary = new System.Text.StringBuilder();
      if (newCount > 0)
      {
        summary.Append($"New: {newCount} ");
      }
      if (changedCount > 0)
      {
        summary.Append($"Changed: {changedCount} ");
      }
      if (virtualCount > 0)
      {
        summary.Append($"Virtual: {virtualCount} ");
      }

      return summary.ToString().Trim();
    }

    /// <summary>
    /// Scans new files in parallel, relinks missing records to new files holding the same audio,
    /// rescans changed files into their stored records and writes all updated records to the
    /// database. It changes missingFiles, changedFiles and newFiles in place so the caller can act
    /// on what is left. Returns false when cancelled before the database phase or when an exception
    /// escapes; an error inside the database phase, or a cancel between batches, still returns
    /// true.
    /// </summary>
    private async Task<bool> AnalysisMissingAndNewFiles(Dictionary<string, Sound> missingFiles, Dictionary<string, Sound> changedFiles, HashSet<string> newFiles, List<string> importFolders)
    {
      Utils.LogWrite(LogEventType.Information, $"Starting analysis with {newFiles.Count} new files, {changedFiles.Count} changed files, {missingFiles.Count} missing files");

      try
      {
        var newFileSounds = new System.Collections.Concurrent.ConcurrentBag<Sound>();
        var dicNewFileSound = new System.Collections.Concurrent.ConcurrentDictionary<Sound, string>();
        var errorCollection = new System.Collections.Specialized.StringCollection();
        int missingNewFiles = 0;

        Utils.LogWrite(LogEventType.Information, $"Memory before processing: {GC.GetTotalMemory(false) / 1024 / 1024} MB");

        // Pre-load network path cache to avoid repeated expensive checks
        ImportBackgroundWorker.GetSMBFolders(true);

        // Set up parallel processing options - use fewer cores for file I/O bound operations
        var parallelOptions = new ParallelOptions
        {
          MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount / 2)
        };

        // Thread-safe counters
        int totalFiles = newFiles.Count;
        int processedFiles = 0;
        object lockObject = new object();

        // Batch progress updates to reduce UI thread saturation
        var lastUIUpdate = DateTime.Now;

        // Add performance monitoring variables
        var processingStartTime = DateTime.Now;
        // Linked to the rescan's token, so both the dialog's cancel and the long-running prompt
        // below stop the parallel scan.
        var cancellationTokenSource = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(_RescanCancelToken);
        var uiLock = new object();

        // Called from every parallel iteration. Interlocked.Increment gives each file its own
        // count; example: 37 of 150 gives 24.67, rounded to 25. The lock guards only the choice to
        // update, so one caller per window sets lastUIUpdate.
        Action<string> updateProgress = (currentFile) =>
        {
          int currentCount = System.Threading.Interlocked.Increment(ref processedFiles);
          int percentage = (int)Math.Round((100.0 * currentCount) / totalFiles);

          bool shouldUpdateUI = false;
          lock (uiLock)
          {
            // Only update UI every 500ms, on first/last file, or every 500 files for very large sets
            if ((DateTime.Now - lastUIUpdate).TotalMilliseconds > 500 ||
                currentCount == totalFiles ||
                currentCount == 1 ||
                (totalFiles > 1000 && currentCount % 500 == 0) ||
                (totalFiles <= 1000 && currentCount % 200 == 0))
            {
              // Example with 300 files: updates fire on file 1, on 200, on 300 and whenever more
              // than 500 ms passed since the last one; with 5000 files the count step is every 500
              // instead.
              lastUIUpdate = DateTime.Now;
              shouldUpdateUI = true;
            }
          }

          if (shouldUpdateUI)
          {
            // Capture the values outside the lambda
            int capturedCount = currentCount;
            int capturedPercentage = percentage;
            int capturedTotal = totalFiles;
            string fileName = string.IsNullOrEmpty(currentFile) ? "files" : Path.GetFileName(currentFile);

            // Monitor overall effort and provide cancellation option if needed
            var processingTime = DateTime.Now - processingStartTime;

            // Provide a meaningful option for canceling if it's taking too long
            if (processingTime.TotalMinutes > 5)
            {
              Utils.LogWrite(LogEventType.Warning, $"Processing is taking too long ({processingTime.TotalMinutes:F1} minutes). Checking if cancellation needed.");

              // 0.01 minutes is 0.6 seconds, so after five minutes the question can come up only
              // in the first 0.6 seconds of a minute, for example at 6.005 minutes, and only if a
              // progress update falls there.
              if (processingTime.TotalMinutes % 1 < 0.01)
              {
                // This is our best chance to ask the user once per minute
                // We don't wait for response to avoid blocking the main thread
                Scheduler.Schedule(RxApp.MainThreadScheduler, async () =>
                {
                  try
                  {
                    var result = await Utils.ShowQuestion(
                      "Processing is taking a long time",
                      $"The analysis has been running for {(int)processingTime.TotalMinutes} minutes. Do you want to continue?",
                      false);

                    if (result != ContentDialogResult.Primary)
                    {
                      // User wants to cancel
                      cancellationTokenSource.Cancel();
                      Utils.LogWrite(LogEventType.Information, $"Processing cancelled by user");
                    }
                  }
                  catch
                  {
                    // Ignore any exceptions from the UI prompt
                  }
                });
              }
            }

            // Update UI from background thread
            Task.Run(() =>
            {
              try
              {
                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                {
                  try
                  {
                    // The dialog may already be closed by a cancel, so the values are written only
                    // while it is visible.
                    if (MainWindowViewModel.Instance != null && MainWindowViewModel.Instance.IsVisibleProgressDialog)
                    {
                      // Always update the progress bar percentage
                      MainWindowViewModel.Instance.ProgressDialogValue = capturedPercentage;

                      // Only update the text messages at strategic points to reduce rendering overhead
                      if (capturedCount == 1 || capturedCount == capturedTotal || (capturedCount % 500 == 0))
                      {
                        if (capturedCount == 1)
                        {
                          MainWindowViewModel.Instance.ProgressDialogSubTitle = $"Relinking {capturedTotal:N0} files...";
                        }
                        else
                        {
                          MainWindowViewModel.Instance.ProgressDialogSubTitle = $"Relinked {capturedCount:N0} of {capturedTotal:N0} files";
                        }
                      }
                    }
                  }
                  catch (Exception ex)
                  {
                    Utils.LogWrite(LogEventType.Error, $"UI update error: {ex.Message}");
                  }
                });
              }
              catch
              {
                // Ignore UI update errors to prevent blocking the processing
              }
            });
          }
        };



        // Add try/catch around the parallel processing to capture any exceptions
        try
        {
          // Rebuilt with the linked token; Parallel.ForEach then throws OperationCanceledException
          // once the token is cancelled, and the catch below turns that into a false result.
          parallelOptions = new ParallelOptions()
          {
            MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount / 2),
            CancellationToken = cancellationTokenSource.Token
          };

          Parallel.ForEach(newFiles, parallelOptions, (path) =>
          {
            // Each iteration collects its errors in its own list and merges them under a lock,
            // since StringCollection is not thread-safe.
            var fileErrors = new System.Collections.Specialized.StringCollection();
            var sound = ImportBackgroundWorker.ScanAudioFile(path, fileErrors, IsUseDriveID, importFolders);
            if (fileErrors.Count > 0)
            {
              lock (errorCollection)
              {
                foreach (string error in fileErrors)
                  errorCollection.Add(error);
              }
            }
            if (sound is not null)
            {
              newFileSounds.Add(sound);
              // Remembers which path produced each sound so a relinked sound can be removed from
              // newFiles later.
              dicNewFileSound.TryAdd(sound, path);
            }
            else
            {
              // A file that gives no sound stays in newFiles; only this counter records it.
              System.Threading.Interlocked.Increment(ref missingNewFiles);
            }
            updateProgress(path);
          });
        }
        catch (OperationCanceledException)
        {
          Utils.LogWrite(LogEventType.Information, "Parallel processing was cancelled");
          Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
          {
            if (MainWindowViewModel.Instance != null && MainWindowViewModel.Instance.IsVisibleProgressDialog)
            {
              MainWindowViewModel.Instance.ProgressDialogSubTitle = "Processing was cancelled";
            }
          });
          return false;
        }

        // updatingSound gathers both relinked and rescanned records for one database write phase;
        // relinkedPaths holds the missing paths to drop afterwards.
        List<string> relinkedPaths = new List<string>();
        var updatingSound = new List<Sound>();

        // Phase 2: Single-threaded database operations
        Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
        {
          if (MainWindowViewModel.Instance.IsVisibleProgressDialog)
          {
            // Update subtitle to show what's happening, but keep main title and percentage
            MainWindowViewModel.Instance.ProgressDialogSubTitle = $"Searching for matches for missing files ...";
          }
        });

        // Get the list of missingFiles files
        var missingPaths = missingFiles.Keys.ToList();
        // A working list, so a new sound that relinks one missing record is removed and cannot
        // relink a second one of the same name.
        var newSoundList = newFileSounds.ToList();

        // Iterate over each missingFiles function
        foreach (var missingPath in missingPaths)
        {
          // Extract the missingFiles filename from the missingFiles path
          string missingFileName = Path.GetFileName(missingPath);

          // Find a matching newFile file by filename comparison
          var matchingInImport = newSoundList.FirstOrDefault(x => x.filename == missingFileName);

          // Only the first new sound with that filename is compared; when its audio does not
          // match, the missing record stays missing.
          if (matchingInImport is not null)
          {
            var matchingDeleted = missingFiles[missingPath];
            // Check if the matching importSound, given the matched filename, is also equal
            if (IsEqualTwoSounds(matchingInImport, matchingDeleted) == true)
            {
              // The old record keeps its id and other fields and only takes the new path and
              // folder, so the database write moves it rather than adding a record.
              matchingDeleted.path = matchingInImport.path;
              matchingDeleted.folder = matchingInImport.folder;
              updatingSound.Add(matchingDeleted);

              // Remove the matched item from the collections (mark for deletion)
              newSoundList.Remove(matchingInImport);
              relinkedPaths.Add(missingPath); // Path to remove later

              // Remove the matched importSound from the new file list
              if (dicNewFileSound.TryGetValue(matchingInImport, out var _importPath))
              {
                newFiles.Remove(_importPath);
              }


            }
          }
        }

        // Remove matched missingFiles files
        foreach (var path in relinkedPaths)
        {
          // Relinked records leave missingFiles so the caller does not delete them.
          missingFiles.Remove(path);
        }

        relinkedPaths.Clear();


        Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
        {
          // Only update subtitle to show what's happening, but keep main title and percentage
          if (MainWindowViewModel.Instance.IsVisibleProgressDialog)
          {
            MainWindowViewModel.Instance.ProgressDialogSubTitle = $"Processing {changedFiles.Count} changed files...";
          }
        });

        // Changed files are rescanned in parallel on all cores, without the cancellation token,
        // and each result is copied into its stored record with CopyWithoutId so the record keeps
        // its id.
        var changedPaths = changedFiles.Keys.ToList();
        object lockChangedFiles = new object();
        var errorCollection2 = new System.Collections.Specialized.StringCollection();
        var pathsToRemove = new List<string>();

        // Parallel processing for changedFiles
        Parallel.ForEach(changedPaths, new ParallelOptions() { MaxDegreeOfParallelism = Environment.ProcessorCount }, (path) =>
        {
          var fileErrors = new System.Collections.Specialized.StringCollection();
          var sound = ImportBackgroundWorker.ScanAudioFile(path, fileErrors, IsUseDriveID, importFolders);
          if (fileErrors.Count > 0)
          {
            lock (errorCollection2)
            {
              foreach (string error in fileErrors)
                errorCollection2.Add(error);
            }
          }
          if (sound is not null)
          {
            // The lock covers the dictionary read and both list adds, since List is not
            // thread-safe.
            lock (lockChangedFiles)
            {
              var soundModel = changedFiles[path];
              soundModel.CopyWithoutId(sound);
              updatingSound.Add(soundModel);
              pathsToRemove.Add(path); // Mark for removal later
            }
          }
        });

        // Remove processed paths sequentially
        foreach (var path in pathsToRemove)
        {
          // Files that rescanned leave changedFiles; those whose scan gave no sound stay, and the
          // caller deletes and re-imports them.
          changedFiles.Remove(path);
        }

        Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
        {
          // Re-enable the cancel button for the database update phase
          if (MainWindowViewModel.Instance.IsVisibleProgressDialog)
          {
            MainWindowViewModel.Instance.ProgressDialogIsEnableCancel = true;

            // Make sure the cancel command is properly set up for cleanup
            if (MainWindowViewModel.Instance.ProgressDialogCancelCommand == null)
            {
              // Set only when no cancel command exists; after OnRescan the one from its wait
              // dialog stays in place.
              MainWindowViewModel.Instance.ProgressDialogCancelCommand = ReactiveCommand.Create(() =>
              {
                try
                {
                  // Signal cancellation
                  cancellationTokenSource?.Cancel();
                  Utils.LogWrite(LogEventType.Information, "User requested cancellation of database update");
                }
                catch (Exception ex)
                {
                  Utils.LogWrite(LogEventType.Error, $"Error during cancellation: {ex.Message}");
                }
              });
            }

            MainWindowViewModel.Instance.ProgressDialogContent = "Database update in progress...";

            // Log detailed record information
            var recordSummary = GetRecordTypeSummary(updatingSound);
            MainWindowViewModel.Instance.ProgressDialogSubTitle = $"Updating database with {updatingSound.Count} records...";
            if (!string.IsNullOrEmpty(recordSummary))
            {
              MainWindowViewModel.Instance.ProgressDialogSubTitle += "\n" + recordSummary;
            }
            Utils.LogWrite(LogEventType.Information, $"Starting database update phase with {updatingSound.Count} records. Cancel button is {(MainWindowViewModel.Instance.ProgressDialogIsEnableCancel ? "enabled" : "disabled")}");
          }
        });

        // Last cancel check before writing; from here on a cancel only stops the loop between
        // batches.
        if (cancellationTokenSource.IsCancellationRequested) { return false; }
        // Batch size is a tenth of the records, held between 1 and 100. Example: 450 records give
        // ten batches of 45; 2000 give twenty batches of 100. Up to 100 records are written in one
        // call instead.
        int totalUpdates = updatingSound.Count;

        // Calculate batch size based on total records - increased for better performance
        int batchSize = Math.Min(100, Math.Max(1, totalUpdates / 10)); // 10% batches, max 100 records per batch
        int processedCount = 0;

        var dbProvider = ((App)Avalonia.Application.Current).GetDBProvider();
        if (dbProvider != null)
        {
          try
          {
            Utils.LogWrite(LogEventType.Information, $"Starting database update with {totalUpdates} records in batches of {batchSize}");

            // Use batch processing for better performance with large datasets
            if (totalUpdates > 100)
            {
              // The last batch may be short: 105 records in batches of 10 end with one batch of 5.
              for (int i = 0; i < updatingSound.Count; i += batchSize)
              {
                // Get current batch
                var batch = updatingSound.Skip(i).Take(batchSize).ToList();
                processedCount += batch.Count;

                // Calculate progress percentage
                int percentage = (int)((double)processedCount / totalUpdates * 100);

                // Update UI progress
                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                {
                  if (MainWindowViewModel.Instance.IsVisibleProgressDialog)
                  {
                    MainWindowViewModel.Instance.ProgressDialogValue = percentage;
                    MainWindowViewModel.Instance.ProgressDialogContent = $"Processed {processedCount} of {totalUpdates} records...";
                    MainWindowViewModel.Instance.ProgressDialogIsEnableCancel = true;
                  }
                });

                // Send batch to database
                Utils.LogWrite(LogEventType.Information, $"Updating batch {i / batchSize + 1} with {batch.Count} records");
                await dbProvider.OnUpdateSounds(batch);

                // Check for cancellation
                if (cancellationTokenSource.IsCancellationRequested)
                {
                  // Cancel is checked after a batch is written, so the batch in flight is always
                  // saved, and the break still leads to a true result.
                  Utils.LogWrite(LogEventType.Information, "Database update was cancelled by user");
                  break;
                }

                // Small delay to allow UI updates - reduced for faster processing
                await Task.Delay(50);
              }
            }
            else
            {
              // For small datasets, just update in one go
              Utils.LogWrite(LogEventType.Information, $"Updating all {totalUpdates} records at once");
              await dbProvider.OnUpdateSounds(updatingSound);

              Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
              {
                if (MainWindowViewModel.Instance.IsVisibleProgressDialog)
                {
                  MainWindowViewModel.Instance.ProgressDialogValue = 100;
                  MainWindowViewModel.Instance.ProgressDialogContent = "Database update complete";
                }
              });
            }
            Utils.LogWrite(LogEventType.Information, $"Database update completed for {processedCount} records");
          }
          catch (Exception ex)
          {
            // Errors here are logged and shown in the dialog but not rethrown, so the method still
            // returns true.
            Utils.LogWrite(LogEventType.Error, $"Error during database update: {ex.Message}");
            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
            {
              if (MainWindowViewModel.Instance.IsVisibleProgressDialog)
              {
                MainWindowViewModel.Instance.ProgressDialogContent = $"Error updating database: {ex.Message}";
              }
            });
          }
        }

        Utils.LogWrite(LogEventType.Information, $"Memory after processing: {GC.GetTotalMemory(false) / 1024 / 1024} MB");
        return true;
      }
      catch (Exception ex)
      {
        // Any other exception ends the analysis with false, which makes OnRescan hide the wait
        // dialog and skip the scan stamp and the deletions.
        Utils.LogWrite(LogEventType.Error, $"Error during file analysis: {ex.Message}");
        Utils.LogWrite(LogEventType.Error, $"Stack trace: {ex.StackTrace}");

        // Clean up UI
        Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
        {
          if (MainWindowViewModel.Instance != null && MainWindowViewModel.Instance.IsVisibleProgressDialog)
          {
            MainWindowViewModel.Instance.ProgressDialogSubTitle = "Error during processing";
            MainWindowViewModel.Instance.ProgressDialogContent = $"Error: {ex.Message}";
          }
        });

        return false;
      }
    }

    /// <summary>
    /// Builds a record's on-disk path the way the rescan compares it: on macOS from the stored
    /// path, elsewhere from the stored folder joined with the filename. Both go through substPath
    /// and Path.GetFullPath, so they match the keys GetFiles produces.
    /// </summary>
    private string GetFullPath(Sound sound)
    {
      if (Utils.IsMacOS())
      {
        var path = MainWindowViewModel.Instance.substPath(sound.path);
        return Path.GetFullPath(path);
      }
      else
      {
        string importFolderPath = MainWindowViewModel.Instance.substPath(sound.folder);
        return Path.GetFullPath(Path.Combine(importFolderPath, sound.filename));
      }
    }
    /// <summary>
    /// Progress message passed from the scan loops to the infobar; proccessed and total give the
    /// percentage, and isTruncate picks the middle-truncated file name.
    /// </summary>
    class RescanState
    {
      public string title;
      public string fileName;
      public int proccessed;
      public int total;
      public bool isTruncate = true;
    }

    /// <summary>
    /// Sorts the import's stored records by what is on disk, keyed by GetFullPath. Virtual records
    /// (is_split -2) are set aside without touching the disk; a file that exists goes into the
    /// first dictionary, and also into the changed one when it was written after the last scan; any
    /// other record is missing. A path seen twice keeps its first record. With no provider all five
    /// come back empty.
    /// </summary>
    private async Task<(Dictionary<string, Sound> results, Dictionary<string, Sound> missingSounds, Dictionary<string, Sound> changedSounds, Dictionary<string, Sound> virtualSounds, HashSet<ImportSound> missingIds)> GetSoundFiles(IList<ImportSound> allSounds, Action<RescanState> progressAction)
    {
      var results = new Dictionary<string, Sound>();
      var missingSounds = new Dictionary<string, Sound>();
      var changedSounds = new Dictionary<string, Sound>();
      var virtualSounds = new Dictionary<string, Sound>();
      HashSet<ImportSound> missingIds = new HashSet<ImportSound>();
      var dbProvider = ((App)Avalonia.Application.Current).GetDBProvider();
      if (dbProvider != null)
      {
        var dateScanned = GetDateScanned(Model.DateScanned);
        IList<Sound> sounds;

        // Entries without a sound id are skipped here and in the missing-id set.
        long[] soundIds = allSounds.Where(x => x.idSound.HasValue).Select(x => x.idSound.Value).ToArray();
        var allDBSounds = await dbProvider.OnGetSoundFromIdsAsync(soundIds);
        sounds = allDBSounds;
        var dbIds = sounds.Select(x => x.id.Value).ToList();
        // Import entries whose sound id the database did not return; the rescan deletes them along
        // with the missing files.
        missingIds = allSounds.Where(x => x.idSound != null && !dbIds.Contains(x.idSound.Value)).ToHashSet();

        var index = 0;
        foreach (var sound in sounds)
        {
          index++;
          var file = GetFullPath(sound);
          Console.WriteLine("Rescan: " + file);
          progressAction?.Invoke(new RescanState() { fileName = file, total = sounds.Count, proccessed = index });
          if (sound.is_split == -2)
          {
            if (!virtualSounds.ContainsKey(file))
            {
              virtualSounds.Add(file, sound);
            }
          }
          else if (File.Exists(file))
          {
            if (!results.ContainsKey(file))
            {
              results.Add(file, sound);
            }

            var info = new FileInfo(file);
            // Strictly newer than the scan date, so a file written in that same second does not
            // count as changed.
            if (info.LastWriteTime > dateScanned && !changedSounds.ContainsKey(file))
            {
              changedSounds.Add(file, sound);
            }
          }
          else if (!missingSounds.ContainsKey(file))
          {
            missingSounds.Add(file, sound);
          }
        }
      }
      return (results, missingSounds, changedSounds, virtualSounds, missingIds);
    }


    /// <summary>
    /// Collects full paths of the sound files under each existing folder, plus entries that are
    /// themselves files with a sound extension; anything else is ignored, and the HashSet drops
    /// duplicates across roots.
    /// </summary>
    private HashSet<string> GetFiles(string[] folders)
    {
      var results = new HashSet<string>();
      foreach (var folder in folders)
      {
        if (Directory.Exists(folder))
        {
          var allFiles = ImportBackgroundWorker.SearchFiles(folder);
          foreach (var file in allFiles)
          {
            results.Add(Path.GetFullPath(file));
          }
        }
        else if (File.Exists(folder) && ImportBackgroundWorker.IsSoundExtension(folder))
        {
          results.Add(Path.GetFullPath(folder));
        }
      }
      return results;
    }

    /// <summary>
    /// Asks for confirmation, then deletes the import on the task pool under a wait dialog,
    /// checking the same permission as OnRescan. The sound count is read first, and a count above
    /// 10000 starts a database vacuum. The tree node is removed only after a successful delete; an
    /// error hides the dialog, shows the message and leaves the node.
    /// </summary>
    private async void OnRemove()
    {
      if (!UserSessionManager.Instance.CanPerformOperation(OperationType.RescanFiles))
      {
        string permissionMessage = UserSessionManager.Instance.GetPermissionDeniedMessage(OperationType.RescanFiles);
        Utils.ShowInfoMessage(LogEventType.Warning, "Permission Denied", permissionMessage);
        return;
      }

      var questionResult = await Utils.ShowQuestion($"Remove '{Title}' from the Database:", $"Are you sure you want to remove this 'Import'?");
      if (questionResult != ContentDialogResult.Primary)
      {
        return;
      }

      MainWindowViewModel.Instance.ShowWaitDialog($"Removing the '{Title}' Records:", "Please wait...");
      Scheduler.Schedule(RxApp.TaskpoolScheduler, async () =>
      {
        var dbProvider = ((App)Avalonia.Application.Current).GetDBProvider();
        // Read before the delete, since afterwards the import has no sounds left to count.
        var allDBSounds = await dbProvider.OnGetImportAllSoundAsync(Model.idImport.Value);
        var count = allDBSounds.Count;
        // The database delete is awaited, so the tree node is removed and a vacuum may start
        // only after it has finished.
        try
        {
          await RemoveAsync();
        }
        catch (Exception ex)
        {
          Utils.LogWrite(LogEventType.Error, $"Error removing import '{Title}': {ex.Message}");
          Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
          {
            MainWindowViewModel.Instance.HideWaitDialog();
            Utils.ShowMessage(LogEventType.Error, $"Remove '{Title}':", ex.Message);
          });
          return;
        }
        Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
        {
          MainWindowViewModel.Instance.HideWaitDialog();
          if (count > 10000)
          {
            MainWindowViewModel.Instance.ShowWaitDialog($"Shrinking Database...", "Please wait...");
            Scheduler.Schedule(RxApp.TaskpoolScheduler, async () =>
            {
              var dbProvider = ((App)Avalonia.Application.Current).GetDBProvider();
              await dbProvider.RunVacuum();
              Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                {
                  MainWindowViewModel.Instance.HideWaitDialog();
                });
            });
          }
          // Runs right after the vacuum is scheduled, so the node disappears while the vacuum may
          // still be running.
          NodeTreeViewModel.Instance.RemoveImport(this);
        });
      });
    }

    /// <summary>
    /// Fire-and-forget wrapper for callers outside this class; it returns before the delete
    /// finishes.
    /// </summary>
    public async void Remove()
    {
      await RemoveAsync();
    }

    /// <summary>
    /// Deletes the import through the provider, then clears the results table and waveform on the
    /// main thread. Without a provider it does nothing; an exception from the delete reaches the
    /// caller, where OnRemove catches it.
    /// </summary>
    private async Task RemoveAsync()
    {
      var dbProvider = ((App)Avalonia.Application.Current).GetDBProvider();
      if (dbProvider != null)
      {
        await dbProvider.RemoveImport(Model.idImport.Value);
        try
        {
          Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
          {
            ResultsViewModel.Instance.SoundTable.Clear();
            Utils.ClearWaveformLabel();
            MainWindowViewModel.Instance.bIsDrawn = false;
          });
        }
        catch (Exception)
        {
        }
      }
    }

    /// <summary>
    /// Asks every child to refresh its existence flag. The foreach casts each child to
    /// ImportFolder, so a child of any other type throws.
    /// </summary>
    public void UpdateExistsSubFolders()
    {
      foreach (ImportFolder importFolder in Children)
      {
        importFolder.UpdateExistsStatus();
      }
    }

    /// <summary>
    /// Toggles between showing the roots as child nodes and hiding them. The Free edition gets a
    /// message instead, and a call during a build returns. Exploding clears the children, builds
    /// the new ones on the task pool after a one-second wait and swaps them in on the main thread;
    /// imploding clears them at once.
    /// </summary>
    public void OnExplodeFolder()
    {
      if (MainWindowViewModel.Instance.Version == VersionControl.Free)
      {
        MainWindowViewModel.Instance.IsFreeEditionMessage($"'Explode and Browse Folders'");
        return;
      }
      if (IsProcessing == true) { return; }
      if (_IsExplode == false)
      {
        Children.Clear();
        IsProcessing = true;
        var importFolders = new List<IChildItemBase>();
        Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
        {
          Thread.Sleep(1000);
          var folders = FolderPath.Split("$$$", StringSplitOptions.RemoveEmptyEntries).Distinct().ToArray();
          // If any root is missing, every existing root is added collapsed, so the missing
          // placeholders stay in view.
          bool isExpand = false;
          foreach (var folder_ in folders)
          {

            var path = MainWindowViewModel.Instance.substPath(folder_);

            if (Directory.Exists(path) == false)
            {
              isExpand = true;
              break;
            }
          }
          foreach (var folder_ in folders)
          {
            // Roots whose path contains one of these cache folder names, or __MACOSX, are left
            // out; GetFolders applies the same filter to subfolders.
            if (folder_.ToLower().Contains("_wfcache")
                   || folder_.ToLower().Contains("_localwfcache")
                   || folder_.ToLower().Contains("_bhcache")
                   || folder_.Contains("__MACOSX")
                   || folder_.ToLower().Contains("_bh3cache"))
            {
              continue;
            }
            var folder = MainWindowViewModel.Instance.substPath(folder_);
            if (Directory.Exists(folder))
            {
              // Ids are substituted paths, so two stored roots that substitute to the same folder
              // give only one node.
              var findFolders = importFolders.Where(x => x.Id == folder);
              if (findFolders.Count() > 0) { continue; }
              // A null result, such as when the folder cannot be read, leaves that root out.
              var importFolder_ = GetFolders(folder, folder_, IsUseDriveID);
              if (importFolder_ != null)
              {
                importFolder_.IsUseDriveId = IsUseDriveID;
                // RealPath keeps the stored, unsubstituted root so RemoveRootFolder can find it in
                // the record.
                importFolder_.RealPath = folder_;
                importFolder_.IsRootFolder = true;
                importFolder_.IsExpanded = !isExpand;
                importFolder_.ParentItem = this;
                importFolders.Add(importFolder_);
              }
            }

            else
            {
              // A missing root becomes a collapsed placeholder marked as not existing, so it can
              // still be relocated from the tree.
              var importFolder_ = new ImportFolder()
              {
                Id = folder,
                Title = Path.GetFileName(folder),
                ExistsFolder = false,
                IsUseDriveId = IsUseDriveID,
                RealPath = folder_,
                IsRootFolder = true,
                IsExpanded = false,
                ParentItem = this,
                Version = MainWindowViewModel.Instance.Version
              };

              importFolders.Add(importFolder_);
            }
          }

          Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
          {
            Children.Clear();
            foreach (var importFolder_ in importFolders)
            {
              Children.Add(importFolder_);
            }
            IsProcessing = false;
            // With no children the node stays imploded and the tooltip is unchanged; the message
            // is the only result.
            if (Children?.Count == 0)
            {
              Utils.ShowInfoMessage(LogEventType.Error, $"Explode Folders for '{Title}': ", "The folders for this 'Import' seems to be missing, empty or offline.");
              return;
            }
            Expand();
            _IsExplode = true;
            ToolTipExplodeFolder = "Implode Folders";
          });
        });
      }
      else
      {
        IsProcessing = false;
        Children.Clear();
        _IsExplode = false;
        ToolTipExplodeFolder = "Explode Folders";
      }
    }

    /// <summary>
    /// Builds one node for a folder with its visible subfolders as children, one level deep.
    /// Subfolders are sorted by name; cache folders, __MACOSX and hidden or system folders are
    /// skipped. The node's text is enabled only when it has sound files or subfolders. Any
    /// exception returns null.
    /// </summary>
    private ImportFolder GetFolders(string folder, string realFolder, bool isUseDriveID)
    {
      try
      {
        // Sound files are matched by lower-cased extension against the known list, top level only;
        // they are counted but not added as children.
        var files = Directory.EnumerateFiles(folder, "*.*", SearchOption
                        .TopDirectoryOnly).Where(x => GeneralDataService.SoundExtensions.Any(x.ToLower().EndsWith)).ToList();

        var folders = Directory.EnumerateDirectories(folder, "*", SearchOption.TopDirectoryOnly).ToList();
        folders.Sort((x, y) =>
        {
          var x_ = new DirectoryInfo(x);
          var y_ = new DirectoryInfo(y);
          return x_.Name.CompareTo(y_.Name);
        });
        var directoryInfo = new DirectoryInfo(folder);
        var title = directoryInfo.Name;
        if (string.IsNullOrEmpty(title))
        {
          title = folder;
        }

        var importFolder = new ImportFolder()
        {
          Id = folder,
          Title = title,
          IsShowHide = true,
          IsStayingOnSelect = true,
          IsExpanded = false,
          Version = MainWindowViewModel.Instance.Version,
          IsEnabledText = files.Count > 0 || folders.Count > 0,
          FontSize = FontSize,
          RealPath = realFolder,
          IsUseDriveId = isUseDriveID,

        };
        foreach (var folder_ in folders)
        {
          if (folder_.ToLower().Contains("_wfcache")
                || folder_.ToLower().Contains("_localwfcache")
                || folder_.ToLower().Contains("_bhcache")
                 || folder_.Contains("__MACOSX")
                || folder_.ToLower().Contains("_bh3cache"))
          {
            continue;
          }
          var folderInfo = new DirectoryInfo(folder_);
          if ((folderInfo.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden) { continue; }
          else if ((folderInfo.Attributes & FileAttributes.System) == FileAttributes.System) { continue; }
          var importFolder_ = new ImportFolder()
          {
            Id = folder_,
            Title = Path.GetFileName(folder_),
            IsShowHide = true,
            IsStayingOnSelect = true,
            IsExpanded = false,
            Version = MainWindowViewModel.Instance.Version,
            IsEnabledText = true,
            FontSize = FontSize,
            IsUseDriveId = isUseDriveID
          };
          // A child's RealPath comes from GetDriveIdPath, while a root keeps the stored path.
          importFolder_.RealPath = importFolder_.GetDriveIdPath(folder_);
          importFolder.Children.Add(importFolder_);
        }
        importFolder.HasSubFolders = (importFolder.Children.Count > 0);
        return importFolder;
      }
      catch
      {

      }
      return null;
    }

    /// <summary>
    /// Flips the dim flag between 0 and 1 and saves it on the task pool, then flips visibility on
    /// the main thread; hiding also drops the import's search block. Does nothing without a
    /// provider or record.
    /// </summary>
    private void OnFirstCommand()
    {
      Scheduler.Schedule(RxApp.TaskpoolScheduler, async () =>
              {
                var dbProvider = ((App)Avalonia.Application.Current).GetDBProvider();
                if (dbProvider != null && Model != null)
                {
                  Model.isDimmed = Model.isDimmed == 1 ? 0 : 1;
                  await dbProvider.OnUpdateImport(Model);


                  Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                  {
                    IsShowHide = !IsShowHide;

                    // If this import is being hidden, remove it from search filter
                    if (!IsShowHide)
                    {
                      var blockOption = elvezo.ViewModels.Tools.SearchBarViewModel.Instance.SearchBlocks.Where(x => x.Id == Id).FirstOrDefault();
                      if (blockOption is not null)
                      {
                        elvezo.ViewModels.Tools.SearchBarViewModel.Instance.SearchBlocks.Remove(blockOption);
                      }
                    }
                  });


                }
              });
    }

    /// <summary>
    /// Removes the stored root equal to the node's RealPath, saves the record, then updates
    /// FolderPath and drops the node. Duplicates merge on the way, so "A$$$B$$$A" minus B becomes
    /// "A".
    /// </summary>
    public async void RemoveRootFolder(ImportFolder importFolder)
    {
      var folders = Model.FolderPath.Split("$$$", StringSplitOptions.RemoveEmptyEntries).Distinct().ToArray();
      Model.FolderPath = string.Join("$$$", folders.Where(x => x != importFolder.RealPath).ToArray());
      var dbProvider = ((App)Avalonia.Application.Current).GetDBProvider();
      await dbProvider.OnUpdateImport(Model);
      FolderPath = Model.FolderPath;
      Children.Remove(importFolder);
    }
    /// <summary>
    /// Replaces oldPath with newPath, which moves to the end: "A$$$B$$$C" with B replaced by D
    /// becomes "A$$$C$$$D". If oldPath is not stored, newPath is still appended; if newPath is
    /// already there, Distinct keeps one copy. The tooltip is not rebuilt here.
    /// </summary>
    public async void UpdateRootFolderPath(string oldPath, string newPath)
    {
      var folders = Model.FolderPath.Split("$$$", StringSplitOptions.RemoveEmptyEntries);
      var folders2 = folders.Where(x => x != oldPath).Distinct().ToList();
      folders2.Add(newPath);
      Model.FolderPath = string.Join("$$$", folders2.Distinct().ToArray());
      var dbProvider = ((App)Avalonia.Application.Current).GetDBProvider();
      await dbProvider.OnUpdateImport(Model);
      FolderPath = Model.FolderPath;
    }
  }
}

/*
 * Backs one import node in the library tree: it holds the database Import record, offers the
 * node's commands, and turns them into database calls, progress dialogs and tree changes. An
 * import's root folders are kept in one string joined by "$$$", which most methods split, check on
 * disk through substPath, and rejoin before saving with OnUpdateImport. Rescan is the longest
 * path: OnRescan checks the roots, GetSoundFiles sorts stored records by full path, GetFiles lists
 * the disk, AnalysisMissingAndNewFiles relinks moved files and refreshes changed ones, and the
 * rest goes to database removal and an ImportBackgroundWorker. Heavy work runs on
 * RxApp.TaskpoolScheduler, and the UI updates from those jobs are scheduled back on
 * RxApp.MainThreadScheduler.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Models.TreeDataGrid;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using elvezo.Database;
using elvezo.Database.Domain.Entities;
using elvezo.FileImport;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Model.Enums;
using elvezo.Model.Interface;
using elvezo.Services;
using elvezo.Theme.UI.Controls;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;
using elvezo.Views;
using FluentAvalonia.UI.Controls;
using ReactiveUI;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Dock.Settings;
using System.ServiceModel.Syndication;
using elvezo.Model.Services;

namespace elvezo.Models.NodeTree;
/// <summary>
/// Tree node for one import. The IEditableObject hooks let an inline title edit be kept or rolled
/// back, and the ICommand properties are the actions offered on the node.
/// </summary>
public class ImportItem : ParentItemBase, IChildItemBase, IEditableObject
{
    /// <summary>
    /// Guards OnExplodeFolder. It is true from the moment the background folder scan starts until
    /// its results reach Children, so a second explode request during that time is ignored.
    /// </summary>
    private bool _IsProcessing;
    /// <summary>
    /// True while Children holds the root folder nodes. It is set only after a scan produced at
    /// least one child, and it is cleared on implode or by a rescan that rebuilds the folders.
    /// </summary>
    private bool _IsExplode;

    public bool IsProcessing
    {
        get { return _IsProcessing; }
        set => this.RaiseAndSetIfChanged(ref _IsProcessing, value);
    }

    /// <summary>
    /// Display copy of Model.FolderPath: root folders joined by "$$$". Methods that edit roots
    /// write Model.FolderPath first, save it, then copy it here. OnExplodeFolder and UpdateToolTip
    /// read this copy rather than the model.
    /// </summary>
    public string FolderPath
    {
        get { return _FolderPath; }
        set => this.RaiseAndSetIfChanged(ref _FolderPath, value);
    }

    /// <summary>
    /// Read-only from outside. Only OnExplodeFolder and the rescan completion code change the
    /// backing field.
    /// </summary>
    public bool IsExplode
    {
        get { return _IsExplode; }
    }

    /// <summary>
    /// Label for the explode menu entry. OnExplodeFolder switches it between "Explode Folders" and
    /// "Implode Folders" as the node toggles.
    /// </summary>
    public string ToolTipExplodeFolder
    {
        get { return _ToolTipExplodeFolder; }
        set => this.RaiseAndSetIfChanged(ref _ToolTipExplodeFolder, value);
    }

    /// <summary>
    /// True only when the stored useDriveId flag is exactly 1, and a null Model also gives false.
    /// It is passed to folder nodes and ScanAudioFile, and the rescan uses it to choose between
    /// drive letters and drive IDs for the import worker.
    /// </summary>
    public bool IsUseDriveID => Model?.useDriveId == 1;

    /// <summary>
    /// Remembers the title when an inline edit begins, so CancelEdit can restore it and EndEdit can
    /// tell whether anything changed.
    /// </summary>
    void IEditableObject.BeginEdit()
    {
        this._UndoTitle = Title;
    }

    void IEditableObject.CancelEdit()
    {
        Title = _UndoTitle;
    }

    /// <summary>
    /// Saves only when the title differs from the value captured in BeginEdit. An edit that ends
    /// with the same text causes no database write.
    /// </summary>
    void IEditableObject.EndEdit()
    {
        if (Title != _UndoTitle)
        {
            UpdateImport();
        }
    }

    /// <summary>
    /// Fire-and-forget save of a renamed title. Model.ImportName is set before the awaited write,
    /// so it keeps the new name even when OnUpdateImport throws. The exception is swallowed and the
    /// tree title stays changed. A null provider or a null Model skips the write.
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
                //Do nothing
            }
        }
    }

    /// <summary>
    /// Adds this import as a filter block in the search bar. A hidden import is made visible first.
    /// An existing block with the same Id stops a second one from being added, so repeated calls
    /// leave a single block.
    /// </summary>
    public override void PutIntoSearchBlock()
    {
        if (IsShowHide == false)
            IsShowHide = true;

        if (SearchBarViewModel.Instance.SearchBlocks.Where(x => x.Id == this.Id).FirstOrDefault() != null)
        {
            return;
        }
        SearchBarViewModel.Instance.SearchBlocks.Add(new SearchBlockViewModel(Id, Title, "", "", PeekItemType.Import));
    }

    /// <summary>
    /// Database row for this import. Most methods use it without a null check, so it has to be set
    /// before any command runs.
    /// </summary>
    public Import Model { get; set; }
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
    public ICommand CollapseRootFoldersCommand { get; }
    private string _FolderPath;
    private string _ToolTipExplodeFolder;
    private string _UndoTitle;

    /// <summary>
    /// True only while the node is exploded with two or more root nodes. OnExplodeFolder raises its
    /// change notification each time _IsExplode flips.
    /// </summary>
    public bool HasMultipleRootFolders => _IsExplode && Children.Count > 1;

    /// <summary>
    /// Gives the string fields non-null starting values and binds each command to its handler.
    /// CreateImportFilterBlockCommand reuses PutIntoSearchBlock directly.
    /// </summary>
    public ImportItem()
    {
        _FolderPath = "";
        _ToolTipExplodeFolder = "Explode Folders";
        _UndoTitle = "";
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
        CollapseRootFoldersCommand = ReactiveCommand.Create(OnCollapseRootFolders);
    }

    /// <summary>
    /// Starts an inline title edit in the grid cell bound to this node. Nothing happens while a
    /// database job runs (IsDBProcessing(true)) or when the node's Cell is not a TreeDataGridCell.
    /// </summary>
    private void OnRename()
    {
        if (MainWindowViewModel.Instance.IsDBProcessing(true))
            return;
        if (this.Cell != null)
        {
            if (this.Cell is TreeDataGridCell cell)
            {
                cell.BeginEdit();
            }
        }
    }

    /// <summary>
    /// Lists the duplicate records of this import in the results view. Playback is paused and the
    /// waveform cleared, a progress dialog opens, and the database scan runs on the task pool,
    /// using GetFullPath to turn each record into a disk path. The cancel callback passed to the
    /// dialog does nothing. When the id list arrives, the search and the closing of the dialog run
    /// on the UI thread.
    /// </summary>
    private void OnShowDuplicateRecords()
    {
        // An import with no stored id has nothing to scan, so the command returns at once.
        if (!Model.idImport.HasValue)
        {
            return;
        }
        SoundPlayer.Instance.Pause();
        var progressTitle = "Detecting Duplicate Media:";
        var progressMessage = "Scanning Records...";
        Utils.ClearWaveform();
        MainWindowViewModel.Instance.ShowProgressDialog(progressTitle, progressMessage, "scanning...", false, () =>
        {
            //is just the wait dialog is active so nothing todo
        });
        var dbProvider = ((App)Avalonia.Application.Current).GetDBProvider();
        // Cancel stays disabled until the first progress callback turns it on.
        MainWindowViewModel.Instance.ProgressDialogIsEnableCancel = false;
        var duplicateIds = new List<long>();
        RxApp.TaskpoolScheduler.Schedule(async () =>
        {
            duplicateIds = await dbProvider.GetDuplicateFileIdsInImport(Model.idImport.Value,
                  x =>
                  {
                      return GetFullPath(x);
                  },
                  (total, count, duplicateCount) =>
                  {
                      // Progress callbacks can arrive off the UI thread, so each one is marshalled
                      // to it. The percent is count / total * 100 in double, so 150 of 600 gives
                      // 25.
                      Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                      {
                          MainWindowViewModel.Instance.ChangeProgressDialogMsg($"Total: {total}, Duplicate Records: {duplicateCount}");
                          MainWindowViewModel.Instance.ChangeProgressDialogValue((double)count / total * 100);
                          MainWindowViewModel.Instance.ProgressDialogIsEnableCancel = true;
                      });
                  }
                );

            Scheduler.Schedule(RxApp.MainThreadScheduler, async () =>
            {
                // The second argument selects the kind of id search: this path passes 2, and the
                // offline-media path passes 1.
                await ResultsViewModel.Instance.DoSearchFromIDs(duplicateIds.ToArray(), 2);
                MainWindowViewModel.Instance.HideProgressDialog();
            });
        });
    }
    /// <summary>
    /// Same flow as OnShowDuplicateRecords, but it asks the database for records whose files are
    /// missing on disk and shows them with search kind 1.
    /// </summary>
    private void OnShowOfflineMedia()
    {
        if (!Model.idImport.HasValue)
        {
            return;
        }
        SoundPlayer.Instance.Pause();
        var progressTitle = "Detecting Offline Media:";
        var progressMessage = "Scanning Records...";
        Utils.ClearWaveform();
        MainWindowViewModel.Instance.ShowProgressDialog(progressTitle, progressMessage, "scanning...", false, () =>
        {
            //is just the wait dialog is active so nothing todo
        });
        var dbProvider = ((App)Avalonia.Application.Current).GetDBProvider();
        MainWindowViewModel.Instance.ProgressDialogIsEnableCancel = false;
        var missingIds = new List<long>();
        RxApp.TaskpoolScheduler.Schedule(async () =>
        {
            missingIds = await dbProvider.GetMissingFileIdsInImport(Model.idImport.Value,
             x =>
             {
                 return GetFullPath(x);
             },
                (total, count, missingCount) =>
                {
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        MainWindowViewModel.Instance.ChangeProgressDialogMsg($"Total: {total}, Missing Count: {missingCount}");
                        MainWindowViewModel.Instance.ChangeProgressDialogValue((double)count / total * 100);
                        MainWindowViewModel.Instance.ProgressDialogIsEnableCancel = true;
                    });
                }
              );

            Scheduler.Schedule(RxApp.MainThreadScheduler, async () =>
            {
                await ResultsViewModel.Instance.DoSearchFromIDs(missingIds.ToArray(), 1);
                MainWindowViewModel.Instance.HideProgressDialog();
            });
        });
    }

    /// <summary>
    /// Finds records of this import whose files are gone and, after a yes/no question, deletes
    /// them. The dialog's cancel callback only sets isCancel. The scan runs to its end either way,
    /// and the flag is read afterwards to decide between reporting a cancel and offering removal.
    /// </summary>
    private async void OnRemoveOfflineMedia()
    {
        if (!Model.idImport.HasValue)
        {
            return;
        }
        SoundPlayer.Instance.Pause();
        var dbProvider = ((App)Avalonia.Application.Current).GetDBProvider();
        var progressTitle = "Detecting Offline Media:";
        var progressMessage = "Scanning Records...";
        // Written by the dialog's cancel callback and read on the UI thread once the scan has
        // returned. It does not interrupt GetMissingFileIdsInImport itself.
        var isCancel = false;
        MainWindowViewModel.Instance.ShowProgressDialog(progressTitle, progressMessage, "scanning...", false, () =>
        {
            isCancel = true;
        });
        MainWindowViewModel.Instance.ProgressDialogIsEnableCancel = false;
        var missingIds = new List<long>();
        RxApp.TaskpoolScheduler.Schedule(async () =>
        {
            missingIds = await dbProvider.GetMissingFileIdsInImport(Model.idImport.Value,
             x =>
             {
                 return GetFullPath(x);
             },
                (total, count, missingCount) =>
                {
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        MainWindowViewModel.Instance.ChangeProgressDialogMsg($"Total: {total}, Missing Count: {missingCount}");
                        MainWindowViewModel.Instance.ChangeProgressDialogValue((double)count / total * 100);
                        MainWindowViewModel.Instance.ProgressDialogIsEnableCancel = true;
                    });
                }
              );

            Scheduler.Schedule(RxApp.MainThreadScheduler, async () =>
            {
                // The progress dialog is closed first, whether the run was cancelled or completed.
                MainWindowViewModel.Instance.HideProgressDialog();
                if (isCancel == false)
                {
                    // Zero ids gives an information message. A non-empty list leads to the
                    // question, and only a Primary answer deletes the ids and re-runs the current
                    // search so the removed rows leave the results.
                    if (missingIds.Count == 0)
                    {
                        Utils.ShowMessage(LogEventType.Information, $"Remove Missing Records in '{Title}': ",
                               "All files found and no records were needed to be removed.");
                    }
                    if (missingIds.Count > 0)
                    {
                        var bQuestionResult = await Utils.ShowQuestion($"Scan for Missing Records Completed in '{Title}':",
                            $"a Total of '{missingIds.Count}' Missing records were found.\r\nClick 'Yes' to remove them.");
                        if (bQuestionResult == ContentDialogResult.Primary)
                        {
                            await dbProvider.OnRemoveSoundWithIds(missingIds);
                            Utils.ShowMessage(LogEventType.Success, $"Remove Offline Media From '{Title}':",
                                $"{missingIds.Count} records removed from the database.");
                            ResultsViewModel.Instance.DoSearch(false);
                        }
                    }
                }
                else
                {
                    Utils.SetMark("'Removal of 'Offline Media' was Cancelled.");
                }
            });
        });
    }

    /// <summary>
    /// Mirrors OnRemoveOfflineMedia but calls GetDuplicateFileIdsInImport. The list named
    /// missingIds here holds duplicate ids. Removal, messages and the isCancel handling follow the
    /// same order.
    /// </summary>
    private async void OnRemoveDuplicateMedia()
    {
        if (!Model.idImport.HasValue)
        {
            return;
        }
        SoundPlayer.Instance.Pause();
        var dbProvider = ((App)Avalonia.Application.Current).GetDBProvider();
        var progressTitle = "Detecting Offline Media:";
        var progressMessage = "Scanning Records...";
        var isCancel = false;
        MainWindowViewModel.Instance.ShowProgressDialog(progressTitle, progressMessage, "scanning...", false, () =>
        {
            isCancel = true;
        });
        MainWindowViewModel.Instance.ProgressDialogIsEnableCancel = false;
        var missingIds = new List<long>();
        RxApp.TaskpoolScheduler.Schedule(async () =>
        {
            missingIds = await dbProvider.GetDuplicateFileIdsInImport(Model.idImport.Value,
             sound =>
             {
                 return GetFullPath(sound);
             },
                (total, count, missingCount) =>
                {
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        MainWindowViewModel.Instance.ChangeProgressDialogMsg($"Total: {total}, Missing Count: {missingCount}");
                        MainWindowViewModel.Instance.ChangeProgressDialogValue((double)count / total * 100);
                        MainWindowViewModel.Instance.ProgressDialogIsEnableCancel = true;
                    });
                }
              );

            Scheduler.Schedule(RxApp.MainThreadScheduler, async () =>
            {
                MainWindowViewModel.Instance.HideProgressDialog();
                if (isCancel == false)
                {
                    if (missingIds.Count == 0)
                    {
                        Utils.ShowMessage(LogEventType.Information, $"Remove Duplicate Records in '{Title}': ",
                               "All files found and no records were needed to be removed.");
                    }
                    if (missingIds.Count > 0)
                    {
                        var bQuestionResult = await Utils.ShowQuestion($"Scan for Duplicate Records Completed in '{Title}':",
                            $"a Total of '{missingIds.Count}' Duplicate records were found.\r\nClick 'Yes' to remove them.");
                        if (bQuestionResult == ContentDialogResult.Primary)
                        {
                            await dbProvider.OnRemoveSoundWithIds(missingIds);
                            Utils.ShowMessage(LogEventType.Success, $"Remove Duplicate Media From '{Title}':",
                                $"{missingIds.Count} records removed from the database.");
                            ResultsViewModel.Instance.DoSearch(false);
                        }
                    }
                }
                else
                {
                    Utils.SetMark("'Removal of 'Duplicate Records' was Cancelled.");
                }
            });
        });
    }

    /// <summary>
    /// Builds the node tooltip from the name, the root folder and a date. Pro and higher editions
    /// show DateScanned, lower editions DateAdded. The date is parsed against three exact formats
    /// with the current culture, and an empty or unparsable value stays "Unknown". The root line
    /// shows the substituted path for one root, "(Multiple Folders)" for two or more, and "Files
    /// Only (No Folders)" when FolderPath holds no entry.
    /// </summary>
    public void UpdateToolTip()
    {
        // Distinct drops repeated roots, so "A$$$A" counts as one folder and shows its path.
        var folders = FolderPath.Split("$$$", StringSplitOptions.RemoveEmptyEntries).Distinct().ToArray();
        var formats = new[] { "yyyy/MM/dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss", "yyyy/M/d HH:mm:ss" };

        var blpro = (MainWindowViewModel.Instance.Version >= VersionControl.Pro);
        var dateStamp = "Unknown";
        var dateTime = this.Model.DateScanned;
        var label = $"Date Last Scanned: ";
        if (blpro == false)
        {
            dateTime = this.Model.DateAdded;
            label = $"Date Imported: ";
        }

        if (!string.IsNullOrEmpty(dateTime) &&
            DateTime.TryParseExact(dateTime, formats, null, DateTimeStyles.None, out var date))
            dateStamp = $"{date.ToShortDateString()}";
        var runPath = "";
        if (folders.Count() == 0)
            runPath = "Files Only (No Folders)";
        else if (folders.Count() == 1)
            runPath = MainWindowViewModel.Instance.substPath(folders[0]);
        else
            runPath = $"(Multiple Folders)";
        this.ToolTip = $"Name: {Title}\r\nRoot Folder: {runPath}\r\n{label}{dateStamp}";
    }

    /// <summary>
    /// Parses a stored scan date by trying "yyyy/MM/dd HH:mm:ss", then "yyyy/M/d HH:mm:ss", then
    /// "yyyy-MM-dd HH:mm:ss", and finally a free-form TryParse. If all of them fail, including for
    /// null, TryParse leaves date at DateTime.MinValue, so the DateTime.Now start value is never
    /// returned. GetSoundFiles uses the result as the changed-file cutoff, so a MinValue cutoff
    /// marks every existing file as changed.
    /// </summary>
    private DateTime GetDateScanned(string dateTime)
    {
        DateTime date = DateTime.Now;
        try
        {
            date = DateTime.ParseExact(dateTime, "yyyy/MM/dd HH:mm:ss", null);
        }
        catch
        {
            try
            {
                date = DateTime.ParseExact(dateTime, "yyyy/M/d HH:mm:ss", null);
            }
            catch
            {
                try
                {
                    date = DateTime.ParseExact(dateTime, "yyyy-MM-dd HH:mm:ss", null);
                }
                catch
                {
                    DateTime.TryParse(dateTime, out date);
                }
            }
        }
        return date;
    }

    /// <summary>
    /// Checks every distinct root of Model.FolderPath on disk after substPath and logs each result.
    /// Returns true only when none is missing, which also holds for an import with no roots. When
    /// roots are missing and none looks like a path from the other OS, it can schedule a warning on
    /// the UI thread. Pro and higher get an offer to create remapping rules, and lower editions get
    /// a folder picker that relinks the import.
    /// </summary>
    public bool ExistsRootFolder(bool isMsg=true)
    {
        var folders = Model.FolderPath.Split("$$$", StringSplitOptions.RemoveEmptyEntries).Distinct().ToArray();
        var blExisties = new List<string>();
        var noExistingFolders = new List<string>();

        //First test we have any roots
        foreach (string _folder in folders)
        {
            string runPath = MainWindowViewModel.Instance.substPath(_folder);
            if (System.IO.Directory.Exists(runPath))
            {
                blExisties.Add(runPath);
                Utils.DeepLogWrite($"ROOT Folder Found: '{runPath}'");
            }
            else
            {
                noExistingFolders.Add(runPath);
                Utils.DeepLogWrite($"ROOT Folder Missing: '{runPath}'");
            }
        }

        Utils.DeepLogWrite($"noExistingFolders.Count: {noExistingFolders.Count}");
        if (noExistingFolders.Count > 0)
        {
            // Check OS, relink path could be out of the box wrong so
            // it can't be found as its the wrong OS.
            bool wrongOs = false;
            // A missing path counts as coming from the other OS when it starts with "/" while not
            // on macOS, or does not start with "/" on macOS. One such path is enough to skip the
            // message, and the result is still false.
            if (!Utils.IsMacOS())
            {
                wrongOs = noExistingFolders.Where(x => x.StartsWith("/")).FirstOrDefault() != null;
            }
            else
            {
                wrongOs = noExistingFolders.Where(x => !x.StartsWith("/")).FirstOrDefault() != null;
            }
            if (!wrongOs)
            {
                string missingFolders = string.Join(Environment.NewLine, noExistingFolders);
                if (isMsg)
                {
                    Scheduler.Schedule(
                                    RxApp.MainThreadScheduler, () =>
                                    {
                                        if ((int)MainWindowViewModel.Instance.Version >= (int)VersionControl.Pro)
                                        {
                                            Utils.ShowInfoMessageWithAction(LogEventType.Warning, "One or More ROOT Folders are Missing:",
                                                $"'Explode Folders' of this Import to view and 'Relocate' the broken one.{Environment.NewLine}{Environment.NewLine}OR create a remapping rule that allows remapping to the new location.",
                                                "Create Remapping Rule",
                                                false,
                                                0,
                                                true,
                                                false,
                                         () => { CreateAutoRemapping(noExistingFolders); });
                                        }
                                        else
                                        {
                                            Utils.ShowInfoMessageWithAction(LogEventType.Warning, $"ROOT Folder Missing: ",
                                                $"Choose the new location to update this folder...\n{missingFolders}",
                                                "Relink Folder",
                                                 false,
                                                0,
                                                true,
                                                false,
                                                async () =>
                                                {
                                                    // Folder picker for the relink. A null or empty
                                                    // result leaves the import unchanged.
                                                    var topLevel = TopLevel.GetTopLevel(MainWindow.Instance);
                                                    var folders = await topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
                                                    {
                                                        AllowMultiple = false,
                                                        Title = "Select Root Folder To Import"
                                                    });
                                                    if (folders != null && folders.Count > 0)
                                                    {
                                                        string path = "";
                                                        // A URI whose host type is not Basic gives its
                                                        // LocalPath. Otherwise the AbsolutePath is unescaped
                                                        // to get a usable path string.
                                                        if (folders[0].Path.HostNameType != UriHostNameType.Basic)
                                                            path = folders[0].Path.LocalPath;
                                                        else
                                                            path = Utils.UnescapeDataString(folders[0].Path.AbsolutePath);
                                                        if (path.Length > 0)
                                                        {
                                                            // The picked folder takes the place of the missing
                                                            // roots; the roots still found stay in the import.
                                                            Model.FolderPath = string.Join("$$$", Model.FolderPath.Split("$$$", StringSplitOptions.RemoveEmptyEntries)
                                                                .Where(x => !noExistingFolders.Contains(MainWindowViewModel.Instance.substPath(x))).Append(path).Distinct());
                                                            // The model is saved before FolderPath and the
                                                            // tooltip are refreshed, so the display follows the
                                                            // saved value.
                                                            await ((App)Application.Current).GetDBProvider().OnUpdateImport(Model);
                                                            FolderPath = Model.FolderPath;
                                                            UpdateToolTip();
                                                            // The rescan question is asked after a 600 ms pause
                                                            // on a pool thread, then shown on the UI thread. A
                                                            // Primary answer starts OnRescan with the new root.
                                                            RxApp.TaskpoolScheduler.Schedule(
                                                                () =>
                                                                {
                                                                    Thread.Sleep(600);
                                                                    RxApp.MainThreadScheduler.Schedule(
                                                                        async () =>
                                                                        {
                                                                            var rescanResult = await Utils.ShowQuestion($"ROOT folder Changed:",
                                                                                $"Do you want to Rescan now to update the Import with the new changes?");
                                                                            if (rescanResult == ContentDialogResult.Primary)
                                                                                OnRescan();
                                                                        });
                                                                });
                                                        }
                                                    }
                                                }
                                                );
                                        }
                                    });
                }
                return false;
            }
        }
        return noExistingFolders.Count == 0;
    }
    /// <summary>
    /// Adds one checked remapping rule with an empty target for each missing path that is not
    /// already a FromText, then opens the remapping options page so the target can be filled in.
    /// The paths arrive already substituted, matching the form the disk check used. Calling it
    /// twice with the same paths adds no duplicate rules.
    /// </summary>
    void CreateAutoRemapping (List<string> folders)
    {
        foreach (string folder in folders)
        {
            //check exists else add
            var item = elvezoOptions.Instance.ReMappingOption.ReMappingItems.Where(x => x.FromText == folder).FirstOrDefault();
            if ( item == null)
            {
                elvezoOptions.Instance.ReMappingOption.ReMappingItems.Add(new ReMappingItem
                {
                    IsChecked = true,
                    FromText = folder,
                    ToText = "",
                });
            }
        }
        MainWindowViewModel.Instance.GotoRemappingOptionPage(true);
    }
    /// <summary>
    /// Compares an import's stored records with its root folders on disk and commits the
    /// difference. It requires the Delete permission, stops playback, refuses while another
    /// database job runs, and needs at least one root. Missing roots end the run with either an
    /// OS-mismatch dialog or an offer to remap. After confirmation, a pool job sorts records and
    /// lists disk files, and the UI thread shows a report. On a second confirmation, a further pool
    /// job relinks and refreshes records, saves the scan date, removes what is still unresolved,
    /// and hands new files to an import worker.
    /// </summary>
    private async void OnRescan()
    {
        // Check if user has permission to modify imports
        if (!UserSessionManager.Instance.CanPerformOperation(OperationType.Delete))
        {
            var message = UserSessionManager.Instance.GetPermissionDeniedMessage(OperationType.Delete);
            Utils.ShowInfoMessage(LogEventType.Warning, "Permission Denied", message);
            return;
        }

        // Stop any playback so the player doesn't compete for I/O during rescan.
        SoundPlayer.Instance.Stop();

        Utils.DeepLogWrite($"[Rescan] Starting rescan of import '{Title}'");

        // A running database job blocks the rescan with a dialog and a log entry, before any root
        // is checked.
        if (MainWindowViewModel.Instance.IsDBProcessing())
        {
            await Utils.ShowDialog("Rescan Import:", "Importing is currently in progress...\r\nTry again when the current databasee process has finished.", true);
            Utils.DeepLogWrite($"[Rescan] Rescan cancelled - database is already processing");
            return;
        }
        
        // Without a provider the rescan ends silently.
        var dbProvider = ((App)Avalonia.Application.Current).GetDBProvider();
        if (dbProvider == null)
            return;

        /////////////////////////////////////////////////////////////////////////////
        //First test we have any roots
        var folders = this.Model.FolderPath.Split("$$$", StringSplitOptions.RemoveEmptyEntries).Distinct().ToArray();
        // Split with RemoveEmptyEntries never returns null, so this branch runs when the stored
        // string holds no root at all.
        if (folders == null || folders.Count() == 0)
        {
            Utils.ShowInfoMessage(LogEventType.Warning, "No ROOT folders found in Import:",
                $"This Import looks to not contain ROOT folder so so rescanning not neeeded." );
            return;
        }
        List<string> existingFolders = new List<string>();
        List<string> noExistingFolders = new List<string>();
        // Roots are tested in their substituted form. Only the existing ones are later listed by
        // GetFiles and passed to the analysis and the worker.
        foreach (string _folder in folders)
        {
            string runPath = MainWindowViewModel.Instance.substPath(_folder);
            if (System.IO.Directory.Exists(runPath))
            {
                existingFolders.Add(runPath);
                Utils.DeepLogWrite($"ROOT Folder Found: '{runPath}'");
            }
            else
            {
                noExistingFolders.Add(runPath);
                Utils.DeepLogWrite($"ROOT Folder Missing: '{runPath}'");
            }
        }
        Utils.DeepLogWrite($"noExistingFolders.Count: {noExistingFolders.Count}");
        // Any missing root ends the rescan on one of the branches below, and nothing in the
        // database is changed on either.
        if (noExistingFolders.Count > 0)
        {
            // Check OS, relink path could be out of the box wrong so
            // it can't be found as its the wrong OS.
            bool wrongOs = false;
            if (!Utils.IsMacOS())
            {
                wrongOs = noExistingFolders.Where(x => x.ToLower().StartsWith("/".ToLower())).FirstOrDefault() != null;
            }
            else
            {
                wrongOs = noExistingFolders.Where(x => !x.ToLower().StartsWith("/".ToLower())).FirstOrDefault() != null;
            }
            // A root written for the other OS cannot be resolved by relinking here, so the dialog
            // names the opposite of the current OS as the import's origin, and the method returns.
            if (wrongOs)
            {
                var os = Utils.IsMacOS() ? "Windows" : "macOS";
                var missing = $"{os} ROOT Folder: '{noExistingFolders[0]}'";
                if (noExistingFolders.Count > 1)
                {
                    missing = $"{os} ROOT Folders:{Environment.NewLine}{Environment.NewLine}";
                    foreach (string missed in noExistingFolders)
                    {
                        missing += $"{missed}{Environment.NewLine}";
                    }
                }
                await Utils.ShowDialog($"Import '{Title}' Rescanning Issue:", missing + 
                    $"{Environment.NewLine}{Environment.NewLine}This 'Import' was created on '{os}'" +
                    $"{Environment.NewLine}You need to 'Rescan' it on '{os}' to avoid problems and path conflicts.", true);
                return;
            }
            else
            {
                var missing = $"The ROOT Folder '{noExistingFolders[0]}' is missing.";
                if (noExistingFolders.Count > 1)
                {
                    missing = $"One or more ROOT Folders are missing:{Environment.NewLine}{Environment.NewLine}";
                    foreach (string missed in noExistingFolders)
                    {
                        missing += $"{missed}{Environment.NewLine}";
                    }
                }
                // Force explod and browse
                if (IsExplode == false)
                    OnExplodeFolder();
                // The roots were exploded just before this question, so a "No" answer leaves the
                // root nodes visible for relocating the broken one.
                var result =
                    await Utils.ShowQuestion($"Import '{Title}' Rescanning Issue:", missing + 
                        $"{Environment.NewLine}{Environment.NewLine}Do you want to create a 'Remapping' rule to correct this?" + 
                        $"{Environment.NewLine}After it's shown, set the bottom path TO the new location and 'Commit' the change to the database to update." + 
                        "\n\nClick 'No' to select the new location in the 'Imports' node to the right of the ROOT folder.");
                if (result != ContentDialogResult.Primary)
                {
                    return;
                }
                else
                {
                    // A Primary answer creates remapping rules for the missing roots and opens
                    // their options page. Either answer ends the rescan.
                    CreateAutoRemapping(noExistingFolders);
                    return;
                }
            }
        }
        /////////////////////////////////////////////////////////////////////////////

        var questionResult = await Utils.ShowQuestion($"The last time the '{Title}' Import was scanned was '{GetDateScanned(this.Model.DateScanned).ToShortDateString()}'", "Rescan it now for changes?");
        // The question shows the last scan date through GetDateScanned, so an unparsable stored
        // date appears as the short form of DateTime.MinValue. Any answer but Primary ends the
        // rescan with nothing changed.
        if (questionResult != ContentDialogResult.Primary)
            return;

        // Results of the first pool job: the stored link rows; records keyed by full path as
        // existing, missing, changed or virtual; link rows whose sound is gone; and new disk
        // paths. The later lambdas capture them, and AnalysisMissingAndNewFiles trims them in
        // place.
        IList<ImportSound> allImportSounds = new List<ImportSound>();
        var existingFiles = new Dictionary<string, Sound>();
        var missingFiles = new Dictionary<string, Sound>();
        var changedFiles = new Dictionary<string, Sound>();
        var virtualFiles = new Dictionary<string, Sound>();
        HashSet<ImportSound> missingIds = new HashSet<ImportSound>();
        var newFiles = new HashSet<string>();
        // Counts the new disk files that the blacklist excluded. The count appears in both the
        // no-change message and the report.
        int blacklistedFilesSkipped = 0;
        var title = "Scanning...";
        var subTitle = "Import Name: " + Title;
        var progressState = ProgressType.Indeterminate;
        // The info bar starts indeterminate with a range of 0 to 100. updateProgress sets its
        // title, value and file text from pool threads through the UI scheduler.
        var Infobar = Utils.ShowProgressInfoBar(progressState, title, subTitle, true);
        Infobar.ProgressMin = 0;
        Infobar.ProgressMax = 100;
        Infobar.ProgressValue = 0;

        RxApp.TaskpoolScheduler.Schedule(
            async () =>
            {
                // Marshals one progress step onto the UI thread. When isTruncate is set, long file
                // names are middle-truncated to 20 characters. The stage markers pass false.
                void updateProgress(int percentProgress, RescanState rescanState)
                {
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        Infobar.Title = rescanState.title;
                        Infobar.ProgressValue = percentProgress;
                        if (rescanState.isTruncate)
                            Infobar.ProgressText = Utils.TruncateMiddle(rescanState.fileName, 20);
                        else
                            Infobar.ProgressText = rescanState.fileName;
                    });
                }

                // Get All Sounds
                updateProgress(0, new RescanState { title = "Getting All Sounds...", proccessed = 0, total = 0, isTruncate = false });
                // Loads every link row of this import. GetSoundFiles then fetches their sounds and
                // sorts them by the state of their file on disk.
                allImportSounds = await dbProvider.OnGetImportAllSoundAsync(Model.idImport.Value);
                updateProgress(100, new RescanState { title = "Getting All Sounds...", proccessed = 0, total = 0, isTruncate = false });
                (existingFiles, missingFiles, changedFiles, virtualFiles, missingIds) =
                    await GetSoundFiles(allImportSounds, (RescanState progress) =>
                    {
                        // Percent of records checked: 50 of 400 gives 12, because the cast
                        // truncates 12.5. The title string is also stored in the outer title
                        // variable.
                        var progessPersent = (int)((float)progress.proccessed / (float)progress.total * 100);
                        progress.title = title = $"Getting Missing/Changed Files... {progessPersent}%";
                        updateProgress(progessPersent, progress);
                    });

                // Step 1: Check And Detect all Files
                updateProgress(0, new RescanState { title = "Getting All Files From Folder...", proccessed = 0, total = 0, isTruncate = false });
                // Disk listing of the existing roots only, as normalized full paths. They are
                // built the same way as GetFullPath's keys, so they can be looked up in
                // existingFiles.
                var allFiles = GetFiles(existingFolders.ToArray());
                updateProgress(100, new RescanState { title = "Getting All Files From Folder...", proccessed = 0, total = 0, isTruncate = false });
                var index = 0;
                foreach (string filePath in allFiles)
                {
                    index++;
                    updateProgress((int)((float)index / (float)allFiles.Count * 100), new RescanState { title = "Getting New Files...", proccessed = index, total = allFiles.Count, fileName = filePath, isTruncate = true });
                    // A disk path not found among the stored records is new, unless the blacklist
                    // for these roots excludes it. Excluded files are only counted and logged.
                    if (!existingFiles.ContainsKey(filePath))
                    {
                        // Check if file is blacklisted before adding to newFiles
                        if (!BlackListManager.IsFileBlacklisted(filePath, existingFolders))
                        {
                            newFiles.Add(filePath);
                        }
                        else
                        {
                            blacklistedFilesSkipped++;
                            Utils.DeepLogWrite($"[Rescan] Ignoring blacklisted new file during rescan: {filePath}");
                            
                        }
                    }
                }
                // Back on the UI thread with all lists filled. The info bar is hidden before
                // either outcome is shown.
                Scheduler.Schedule(RxApp.MainThreadScheduler, async () =>
                {
                    Infobar.Hide();
                    // With nothing new, changed or missing, the only write is the scan date,
                    // stored as "yyyy-MM-dd HH:mm:ss", the third format GetDateScanned tries.
                    // Virtual records and blacklisted files alone do not count as changes.
                    if (newFiles.Count == 0
                        && changedFiles.Count == 0
                        && missingFiles.Count == 0)
                    {
                        var noChangesMessage = $"'{Title}' was analyzed and no changes have been made since your last scan.";
                        if (blacklistedFilesSkipped > 0)
                        {
                            var skippedFileLabel = blacklistedFilesSkipped == 1 ? "file" : "files";
                            noChangesMessage += $"\r\n\r\nNote: {blacklistedFilesSkipped} blacklisted {skippedFileLabel} were skipped.";
                        }
                        Utils.ShowInfoMessage(LogEventType.Information, "Rescan of 'Import' Completed:", noChangesMessage);
                        var scanDate = DateTime.Now;
                        var dateTimeSqlite = scanDate.ToString("yyyy-MM-dd HH:mm:ss");
                        Utils.DeepLogWrite($"[Rescan] No changes - updating DateScanned from '{Model.DateScanned}' to '{dateTimeSqlite}'");
                        Model.DateScanned = dateTimeSqlite;
                        await dbProvider.OnUpdateImport(Model);
                        return;
                    }
                    else
                    {
                        // Build detailed user-facing message with warning for virtual items
                        var userMessage = new System.Text.StringBuilder();
                        // Report lines appear only for non-zero counts, with a singular or plural
                        // noun. One new file and three missing files give two lines, and the
                        // trailing line break is trimmed.
                        if (newFiles.Count > 0)
                        {
                            var newFileLabel = newFiles.Count == 1 ? "file" : "files";
                            userMessage.Append($"{newFiles.Count} new {newFileLabel}\r\n");
                        }
                        if (changedFiles.Count > 0)
                        {
                            var changedFileLabel = changedFiles.Count == 1 ? "file" : "files";
                            userMessage.Append($"{changedFiles.Count} changed {changedFileLabel}\r\n");
                        }
                        if (missingFiles.Count > 0)
                        {
                            var missingFileLabel = missingFiles.Count == 1 ? "file" : "files";
                            userMessage.Append($"{missingFiles.Count} missing {missingFileLabel}\r\n");
                        }
                        if (virtualFiles.Count > 0)
                        {
                            var virtualRecordLabel = virtualFiles.Count == 1 ? "record" : "records";
                            userMessage.Append($"{virtualFiles.Count} virtual {virtualRecordLabel}\r\n");
                        }
                        if (blacklistedFilesSkipped > 0)
                        {
                            var skippedFileLabel = blacklistedFilesSkipped == 1 ? "file" : "files";
                            userMessage.Append($"{blacklistedFilesSkipped} blacklisted {skippedFileLabel} will be skipped\r\n");
                        }
                        var messageText = userMessage.ToString().TrimEnd('\r', '\n');

                        var conformQuestionresult = await Utils.ShowQuestion($"The '{Title}' Import was Analyzed. Here's the report...", $"{messageText}\r\n\r\nCommit these changes to the Database?");
                        // The second answer overwrites questionResult. Any answer but Primary
                        // leaves the database as it was.
                        questionResult = conformQuestionresult;
                        if (questionResult != ContentDialogResult.Primary)
                            return;

                        // DateScanned is taken before any change is applied and saved only after
                        // the analysis succeeds, so files changed earlier still count as changed
                        // after a failed or cancelled run.
                        DateTime myday = DateTime.Now;
                        var dateTimeSqlite = myday.ToString("yyyy-MM-dd HH:mm:ss");

                        try
                        {
                            // Blacklist counts per root are only logged. A failure to read them is
                            // logged and does not stop the rescan.
                            foreach (var folder in existingFolders)
                            {
                                var blacklistCount = BlackListManager.GetBlackListCount(folder);
                                if (blacklistCount > 0)
                                {
                                    Utils.DeepLogWrite($"[Rescan] Blacklist for import folder '{folder}': {blacklistCount} total files");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Utils.DeepLogWrite($"[Rescan] Failed to get blacklist statistics: {ex.Message}");
                        }

                        // Add logging to track blacklisting during rescan
                        Utils.DeepLogWrite($"[Rescan] Starting file analysis with: New: {newFiles.Count}, Changed: {changedFiles.Count}, Missing: {missingFiles.Count}, Blacklisted skipped: {blacklistedFilesSkipped}");

                        // Add cancellation support
                        var cancellationTokenSource = new CancellationTokenSource();
                        
                        // Show wait dialog with cancel button
                        var headerText = $"Processing '{Title}' Import:";
                        var message2 = $"Please wait...{Environment.NewLine}Processing {newFiles.Count + changedFiles.Count + missingFiles.Count} files...";
                        // Centers text in a 70-character field: PadLeft to (70 + length) / 2, then
                        // PadRight to 70. A 30-character header gets 20 spaces on the left and 20
                        // on the right.
                        var title = headerText.PadLeft((70 + headerText.Length) / 2).PadRight(70);
                        var content = new System.Text.StringBuilder();
                        content.AppendLine();
                        content.AppendLine();
                        content.AppendLine(message2.PadLeft((70 + message2.Length) / 2).PadRight(70));
                        content.AppendLine();
                        content.AppendLine();
                        MainWindowViewModel.Instance.ShowWaitDialog(title, content.ToString(), true);
                        MainWindowViewModel.Instance.ProgressDialogIsEnableCancel = true;
                        // This cancel command cancels the source whose token goes to
                        // AnalysisMissingAndNewFiles, and it hides the wait dialog. The analysis's
                        // linked source sees the cancel, and the analysis creates no cancel
                        // command of its own while this one is set.
                        MainWindowViewModel.Instance.ProgressDialogCancelCommand = ReactiveCommand.Create(() =>
                        {
                            cancellationTokenSource.Cancel();
                            Utils.SetMark("Analysis cancelled by user:");
                            MainWindowViewModel.Instance.HideWaitDialog();
                        });
                        MainWindowViewModel.Instance.ProgressDialogSubTitle = $"New: {newFiles.Count} | Changed: {changedFiles.Count} | Missing: {missingFiles.Count}";

                        // Run analysis on background thread to keep UI responsive
                        RxApp.TaskpoolScheduler.Schedule(async () =>
                        {
                            // This pool loop only walks the new and changed paths to animate the
                            // dialog, with a 5 ms pause per file, and reads no file. Two hundred
                            // files therefore take at least about one second before the analysis
                            // begins. Missing files are not counted because the loop does not
                            // visit them.
                            var totalFiles = newFiles.Count + changedFiles.Count;

                            int filesProcessed = 0;

                            // Foreach NEW files
                            foreach (var filePath in newFiles)
                            {
                                filesProcessed++;
                                // Inside the loop totalFiles is at least 1, so the division runs.
                                // File 3 of 12 gives 25.
                                double progressPercentage = totalFiles > 0 ?
                                    (double)filesProcessed / totalFiles * 100 : 100;

                                RxApp.MainThreadScheduler.Schedule(() =>
                                {
                                    MainWindowViewModel.Instance.ProgressDialogValue = progressPercentage;
                                    MainWindowViewModel.Instance.ProgressDialogContent = $"Processing file {filesProcessed} of {totalFiles}";

                                    string fileName = string.IsNullOrEmpty(filePath) ?
                                        "Analyzing files..." :
                                        $"Analyzing: {Utils.TruncateMiddle(System.IO.Path.GetFileName(filePath), 40)}";

                                    MainWindowViewModel.Instance.ProgressDialogSubTitle = fileName;
                                });

                                // The short delay gives the UI thread time to apply each scheduled
                                // update before the next one is queued.
                                await Task.Delay(5);
                            }

                            // Foreach CHANGED files
                            foreach (var filePath in changedFiles.Keys)
                            {
                                filesProcessed++;
                                double progressPercentage = totalFiles > 0 ?
                                    (double)filesProcessed / totalFiles * 100 : 100;

                                RxApp.MainThreadScheduler.Schedule(() =>
                                {
                                    MainWindowViewModel.Instance.ProgressDialogValue = progressPercentage;
                                    MainWindowViewModel.Instance.ProgressDialogContent = $"Processing file {filesProcessed} of {totalFiles}";

                                    string fileName = string.IsNullOrEmpty(filePath) ?
                                        "Analyzing files..." :
                                        $"Analyzing: {Utils.TruncateMiddle(System.IO.Path.GetFileName(filePath), 40)}";

                                    MainWindowViewModel.Instance.ProgressDialogSubTitle = fileName;
                                });

                                await Task.Delay(5);
                            }

                            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                            {
                                MainWindowViewModel.Instance.ProgressDialogSubTitle = "Finalizing analysis...";
                            });
                            // A cancel during the animation stops here, before any database
                            // change. The cancel command has already hidden the wait dialog.
                            if (cancellationTokenSource.IsCancellationRequested)
                                return;
                            Utils.DeepLogWrite($"Starting AnalysisMissingAndNewFiles...");
                            var bFinished = await AnalysisMissingAndNewFiles(missingFiles, changedFiles, newFiles, existingFolders, cancellationTokenSource.Token);
                            Utils.DeepLogWrite($"AnalysisMissingAndNewFiles completed with result: {bFinished}");
                            // On this exit only the wait dialog is closed. No removal, date save
                            // or import runs.
                            if (!bFinished || cancellationTokenSource.IsCancellationRequested)
                            {
                                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                                {
                                    MainWindowViewModel.Instance.HideWaitDialog();
                                });
                                return;
                            }
                            Utils.DeepLogWrite($"[Rescan] Updating DateScanned from '{Model.DateScanned}' to '{dateTimeSqlite}'");
                            Model.DateScanned = dateTimeSqlite;
                            await dbProvider.OnUpdateImport(Model);

                            // After the analysis, missingFiles holds records with no matching
                            // moved file, and changedFiles holds changed records whose rescan
                            // returned null. Both are passed on for removal, together with link
                            // rows whose sound no longer exists.
                            if (missingFiles.Count() > 0 || changedFiles.Count() > 0)
                            {
                                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                                {
                                    var headerText = "Updating Database Records";
                                    var message = $"Processing {missingFiles.Count + changedFiles.Count} files...";
                                    var title = headerText.PadLeft((70 + headerText.Length) / 2).PadRight(70);
                                    var content = new System.Text.StringBuilder();
                                    content.AppendLine();
                                    content.AppendLine();
                                    content.AppendLine(message.PadLeft((70 + message.Length) / 2).PadRight(70));
                                    content.AppendLine();
                                    content.AppendLine();
                                    MainWindowViewModel.Instance.ShowWaitDialog(title, content.ToString(), true);

                                    // Update wait dialog progress
                                    MainWindowViewModel.Instance.ProgressDialogSubTitle = $"Removing missing: {missingFiles.Count} | Updating changed: {changedFiles.Count}";
                                    MainWindowViewModel.Instance.ProgressDialogIsEnableCancel = true;
                                    // This cancel command only logs and hides the dialog. The
                                    // removal call below receives no token.
                                    MainWindowViewModel.Instance.ProgressDialogCancelCommand = ReactiveCommand.Create(() =>
                                    {
                                        Utils.SetMark("Database update was cancelled by user.");
                                        MainWindowViewModel.Instance.HideWaitDialog();
                                    });
                                });
                                var missingFilesArray = missingFiles.Values.ToArray();
                                var changedFilesArray = changedFiles.Values.ToArray();
                                // Changed records whose rescan failed are removed together with
                                // the missing ones. Their paths are still keys of changedFiles, so
                                // they return as fresh records through the import worker below.
                                var allFilesToRemove = missingFilesArray.Concat(changedFilesArray).ToArray();
                                await dbProvider.RemoveMissingSoundForRescan(allFilesToRemove, missingIds.ToArray(), Model.idImport.Value);
                            }
                            // The dialog closes 500 ms after the final summary, through a
                            // continuation marshalled back to the UI thread.
                            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                            {
                                MainWindowViewModel.Instance.ProgressDialogContent = $"Analysis complete";
                                MainWindowViewModel.Instance.ProgressDialogSubTitle = $"Found {newFiles.Count} new files, {changedFiles.Count} changed files, and {missingFiles.Count} missing files";
                                MainWindowViewModel.Instance.ProgressDialogValue = 100;
                                Task.Delay(500).ContinueWith(_ => Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                                    MainWindowViewModel.Instance.HideWaitDialog()));

                                // User has the ability in the import window to reimport everything if they need translation changes
                                if (newFiles.Count > 0 || changedFiles.Count > 0)
                                {
                                    // The import window is reset and pointed at this existing
                                    // import. Remaining new paths and the changed paths whose
                                    // rescan failed become its NewFiles, so the worker adds them
                                    // to this import.
                                    ImportWindowViewModel.Instance.SubClear();
                                    ImportWindowViewModel.Instance.Clear();
                                    ImportWindowViewModel.Instance.ImportItem = this;
                                    ImportWindowViewModel.Instance.IsExistingImport = true;
                                    ImportWindowViewModel.Instance.IsNewImport = false;
                                    ImportWindowViewModel.Instance.ImportName = this.Model.ImportName;
                                    // The global drive-letter and drive-ID options are switched to
                                    // match this import. They are restored when the worker
                                    // completes, or at once when there is no existing root.
                                    var prevUseDriveLetters = elvezoOptions.Instance.ImportOption.IsUseDriveLetters;
                                    var prevUseHardDriveIds = elvezoOptions.Instance.ImportOption.IsUseHardDriveIds;
                                    elvezoOptions.Instance.ImportOption.IsUseDriveLetters = !IsUseDriveID;
                                    elvezoOptions.Instance.ImportOption.IsUseHardDriveIds = IsUseDriveID;
                                    ImportWindowViewModel.Instance.IsRescan = true;
                                    ImportWindowViewModel.Instance.NewFiles.Clear();
                                    foreach (string newFile in newFiles)
                                    {
                                        ImportWindowViewModel.Instance.NewFiles.Add(newFile);
                                    }
                                    foreach (string newFile in changedFiles.Keys)
                                    {
                                        ImportWindowViewModel.Instance.NewFiles.Add(newFile);
                                    }
                                    // A non-empty group id other than "0" reattaches the import
                                    // window to its GroupItem. Convert.ToInt64 needs the stored id
                                    // to be numeric.
                                    if (Model.idGroup != null && Model.idGroup.Length > 0 && Model.idGroup != "0")
                                    {
                                        var groupItem = NodeTreeViewModel.Instance.Groups.Children
                                    .Where(x => ((GroupItem)x).Model.idGroup == Convert.ToInt64(Model.idGroup)).FirstOrDefault();
                                        ImportWindowViewModel.Instance.GroupItem = (GroupItem)groupItem;
                                    }

                                    // Launch import worker process
                                    // Get all existing folder paths and add to import window
                                    if (existingFolders.Count > 0)
                                    {
                                        // The worker gets every existing root. Its folder text is
                                        // "Multiple Folders" for two or more roots, otherwise the
                                        // single root. IsRescan is set both here and on the import
                                        // window.
                                        var results = new ImportResults();
                                        results.ImportItems.AddRange(existingFolders.ToArray());
                                        results.importName = Model.ImportName;
                                        results.IsUseDriveLetter = !IsUseDriveID;
                                        results.folder = results.ImportItems.Count > 1 ? "Multiple Folders" : results.ImportItems[0];
                                        results.IsRescan = true;

                                        var worker = new ImportBackgroundWorker(results);
                                        worker.RunWorkerAsync(results);
                                        // On completion the import window is cleared, the options
                                        // are restored, and an exploded node is rebuilt.
                                        // _IsExplode is reset first so OnExplodeFolder explodes
                                        // again instead of imploding.
                                        worker.RunWorkerCompleted += (ss, ee) =>
                                        {
                                            ImportWindowViewModel.Instance.SubClear();
                                            ImportWindowViewModel.Instance.Clear();
                                            elvezoOptions.Instance.ImportOption.IsUseDriveLetters = prevUseDriveLetters;
                                            elvezoOptions.Instance.ImportOption.IsUseHardDriveIds = prevUseHardDriveIds;
                                            // Re-explode folders if needed
                                            if (this._IsExplode)
                                            {
                                                this._IsExplode = false;
                                                this.OnExplodeFolder();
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
                                    // With no files left to import, an exploded node is rebuilt
                                    // the same way.
                                    if (this._IsExplode)
                                    {
                                        this._IsExplode = false;
                                        this.OnExplodeFolder();
                                    }
                                }
                            });
                        });
                    }
                });
            }
        );
    }
    /// <summary>
    /// Treats two records as the same audio when file name, length, channel count, bit depth and
    /// sample rate are all equal. Path and folder are not compared, which lets a moved file match
    /// its old record. Any single differing field, such as 48000 against 44100 for the sample rate,
    /// rejects the match.
    /// </summary>
    bool IsEqualTwoSounds(Sound sound1, Sound sound2)
    {
        if (sound1.filename != sound2.filename) { return false; }
        if (sound1.length != sound2.length) { return false; }
        if (sound1.channels != sound2.channels) { return false; }
        if (sound1.bit_depth != sound2.bit_depth) { return false; }
        if (sound1.sample_rate != sound2.sample_rate) { return false; }
        return true;
    }

    /// <summary>
    /// Counts the records about to be written: is_split -2 is virtual, a non-null, non-zero id is
    /// changed, and anything else is new. Only non-zero groups appear, so 3 changed and 1 virtual
    /// give "Changed: 3 Virtual: 1". An empty list gives an empty string, which the caller skips.
    /// </summary>
    private string GetRecordTypeSummary(List<Sound> sounds)
    {
        var newCount = 0;
        var changedCount = 0;
        var virtualCount = 0;

        foreach (var sound in sounds)
        {
            if (sound.is_split == -2)
            {
                virtualCount++;
            }
            else if (sound.id != null && sound.id != 0)
            {
                changedCount++;
            }
            else
            {
                newCount++;
            }
        }

        var sb = new System.Text.StringBuilder();
        if (newCount > 0) sb.Append($"New: {newCount} ");
        if (changedCount > 0) sb.Append($"Changed: {changedCount} ");
        if (virtualCount > 0) sb.Append($"Virtual: {virtualCount} ");
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Does the database side of a rescan. New files are scanned in parallel. Each missing record
    /// whose file name and audio properties match a scanned new file takes over that file's path
    /// and folder, and the path leaves newFiles. Changed records are rescanned one by one and
    /// refreshed. All touched records are written with OnUpdateSounds, in batches when there are
    /// more than 100. The collections passed in are trimmed in place. Returns false on cancellation
    /// before writing or on an unexpected error.
    /// </summary>
    private async Task<bool> AnalysisMissingAndNewFiles(Dictionary<string, Sound> missingFiles, Dictionary<string, Sound> changedFiles, HashSet<string> newFiles, List<string> importFolders, CancellationToken rescanCancelToken = default)
    {
        Utils.DeepLogWrite($"[Rescan] Starting analysis with {newFiles.Count} new files, {changedFiles.Count} changed files, {missingFiles.Count} missing files");
        try
        {
            // Concurrent collections, because several worker threads add to them. dicNewFileSound
            // maps each scanned record back to its disk path, so a relinked file can be dropped
            // from newFiles.
            var newFileSounds = new System.Collections.Concurrent.ConcurrentBag<Sound>();
            var dicNewFileSound = new System.Collections.Concurrent.ConcurrentDictionary<Sound, string>();
            // StringCollection has no locking of its own, so worker threads add to it under a
            // lock.
            var errorCollection = new System.Collections.Specialized.StringCollection();
            var missingNewFiles = 0;
            var totalFiles = newFiles.Count;
            var processedFiles = 0;

            // Log initial memory usage
            Utils.DeepLogWrite($"[Rescan] Memory before processing: {GC.GetTotalMemory(false) / 1024 / 1024} MB");

            // Ensure the SMB LAN tracker is loaded from the DB before scanning new files
            ImportBackgroundWorker.GetSMBFolders(true);

            // Process files with optimized parallelism
            // Use a balanced approach for file processing - enough threads for
            // good performance but not so many it creates thread contention
            var parallelOptions = new ParallelOptions() 
            { 
                MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount / 2) // Use half of available cores to avoid overloading
            };

            // Track timing for progress updates and long-running warnings
            var lastUIUpdate = DateTime.Now;
            // Start of the parallel scan. updateProgressUI measures the elapsed time for the
            // five-minute check from here.
            var processingStartTime = DateTime.Now;
            // Serializes the throttle decision and the lastUIUpdate write between worker threads.
            var uiLock = new object();

            // Create cancellation token to allow user cancellation; the rescan dialog's cancel
            // also cancels it.
            var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(rescanCancelToken);
            // The linked source is cancelled either through the caller's token or locally, by the
            // long-run question or by a cancel command created here. Parallel.ForEach checks its
            // token, and so does the code before and between database batches.
            var cancellationToken = cancellationTokenSource.Token;

            // Create a helper method to handle progress updates with less overhead
            Action<string> updateProgressUI = (currentFile) => 
            {
                // Use atomic increment for thread safety
                int capturedCount = Interlocked.Increment(ref processedFiles);

                // Calculate percentage once
                int capturedPercentage = (int)Math.Round(100.0 * capturedCount / totalFiles);

                // Don't update UI too frequently - batch updates 
                bool shouldUpdateUI = false;

                // Use a lock to prevent multiple threads from updating UI simultaneously
                lock(uiLock)
                {
                    // Only update UI on these conditions:
                    // 1. At least 500ms has passed since last update OR
                    // 2. First or last item OR
                    // 3. Every 500 items for large datasets OR
                    // 4. Every 200 items for small datasets
                    if ((DateTime.Now - lastUIUpdate).TotalMilliseconds <= 500 && 
                        capturedCount != totalFiles && 
                        capturedCount != 1)
                    {
                        // Throttle: within 500 ms of the last shown update, and when the item is
                        // neither the first nor the last, the UI refreshes only on every 500th
                        // item above 1000 files or every 200th item otherwise. With 800 files,
                        // item 400 inside the window refreshes and item 401 does not.
                        if ((totalFiles > 1000 && (capturedCount % 500 != 0)) ||
                            (totalFiles <= 1000 && (capturedCount % 200 != 0)))
                        {
                            shouldUpdateUI = false;
                        }
                        else
                        {
                            shouldUpdateUI = true;
                        }
                    }
                    else
                    {
                        shouldUpdateUI = true;
                    }

                    if (shouldUpdateUI)
                    {
                        // Only a refresh moves lastUIUpdate, so the 500 ms window is measured from
                        // the last shown update.
                        lastUIUpdate = DateTime.Now;
                    }
                }

                if (shouldUpdateUI)
                {
                    // Capture variables for the UI update
                    int capturedCounter = capturedCount;
                    int capturedPercent = capturedPercentage;
                    int capturedTotal = totalFiles;

                    // Check for timeout - if processing has been going on for too long, log warning
                    TimeSpan processingTime = DateTime.Now - processingStartTime;
                    // Long-run check, reached only on refreshes. Past five minutes the question
                    // appears only when the fractional minute is below 0.01, that is within about
                    // 0.6 s after a whole minute. A refresh landing at 6.003 minutes asks, and one
                    // at 6.2 minutes does not.
                    if (processingTime.TotalMinutes > 5)
                    {
                        Utils.DeepLogWrite($"[Rescan] Processing is taking too long ({processingTime.TotalMinutes:F1} minutes). Checking if cancellation needed.");

                        // After 5 minutes, ask user if they want to continue or cancel
                        if (processingTime.TotalMinutes % 1 < 0.01) // Show prompt every minute
                        {
                            // Ask user if they want to continue (run on UI thread)
                            Scheduler.Schedule(RxApp.MainThreadScheduler, async () =>
                            {
                                try
                                {
                                    var result = await Utils.ShowQuestion(
                                        "Processing is taking a long time",
                                        $"The analysis has been running for {(int)processingTime.TotalMinutes} minutes. Do you want to continue?");

                                    // Any answer other than Primary cancels the linked source. A
                                    // dialog error is ignored and scanning continues.
                                    if (result != ContentDialogResult.Primary)
                                    {
                                        // User wants to cancel - this will be checked later
                                        cancellationTokenSource.Cancel();
                                        Utils.DeepLogWrite("[Rescan] Processing cancelled by user");
                                    }
                                }
                                catch
                                {
                                    // Ignore UI errors - default is to continue processing
                                }
                            });
                        }
                    }

                    // Use the single RxApp.MainThreadScheduler call for better batching
                    Task.Run(() => 
                    {
                        // The UI update is scheduled from a pool task and wrapped in two try
                        // blocks. Errors are logged or dropped and never reach the scanning loop.
                        try
                        {
                            // Use a single scheduled update to reduce thread switches
                            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                            {
                                try
                                {
                                    if (MainWindowViewModel.Instance != null && MainWindowViewModel.Instance.IsVisibleProgressDialog)
                                    {
                                        // The percent is written on every refresh. The subtitle
                                        // text changes only on the first, the last and every 500th
                                        // item, so 1, 500, 1000 and 1234 out of 1234.
                                        MainWindowViewModel.Instance.ProgressDialogValue = capturedPercent;

                                        // Only update text on the first, last and every 500th item
                                        if (capturedCounter == 1 || capturedCounter == capturedTotal || 
                                            capturedCounter % 500 == 0)
                                        {
                                            // Simple counter display for large datasets
                                            if (capturedCounter == 1)
                                            {
                                                MainWindowViewModel.Instance.ProgressDialogSubTitle = $"Relinking {capturedTotal:N0} files...";
                                            }
                                            else
                                            {
                                                MainWindowViewModel.Instance.ProgressDialogSubTitle = $"Relinked {capturedCounter:N0} of {capturedTotal:N0} files";
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Utils.DeepLogWrite($"[Rescan] UI update error: {ex.Message}");
                                    // Catch UI errors - don't let them affect processing
                                }
                            });
                        }
                        catch 
                        {
                            // Silently ignore any UI update errors - prioritize processing
                        }
                    });
                }
            };

            try
            {
                // Create cancellable parallel task
                parallelOptions.CancellationToken = cancellationToken;
                // Each file is scanned with its own error list, which is merged under a lock. A
                // null result is only counted and is not offered for relinking. updateProgressUI
                // runs for every file, whether it was readable or not.
                System.Threading.Tasks.Parallel.ForEach(newFiles, parallelOptions, path => 
                {
                    var fileErrors = new System.Collections.Specialized.StringCollection();
                    var scanFile = ImportBackgroundWorker.ScanAudioFile(path, fileErrors, IsUseDriveID, importFolders);
                    if (fileErrors.Count > 0)
                    {
                        lock (errorCollection)
                        {
                            foreach (string error in fileErrors)
                                errorCollection.Add(error);
                        }
                    }
                    if (scanFile != null)
                    {
                        newFileSounds.Add(scanFile);
                        dicNewFileSound.TryAdd(scanFile, path);
                    }
                    else
                    {
                        Interlocked.Increment(ref missingNewFiles);
                    }

                    updateProgressUI(path);
                });
            }
            catch (OperationCanceledException)
            {
                // Parallel.ForEach throws this when the token is cancelled. The subtitle shows the
                // cancel and nothing is written to the database.
                Utils.DeepLogWrite($"[Rescan] Parallel processing was cancelled");
                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                {
                    if (MainWindowViewModel.Instance != null && MainWindowViewModel.Instance.IsVisibleProgressDialog)
                    {
                        MainWindowViewModel.Instance.ProgressDialogSubTitle = $"Processing was cancelled";
                    }
                });
                return false;
            }

            var guidlessrFiles = new List<string>();
            var updatingSound = new List<Sound>();

            // Update UI before database operations
            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
            {
                if (MainWindowViewModel.Instance.IsVisibleProgressDialog)
                {
                    MainWindowViewModel.Instance.ProgressDialogSubTitle = $"Searching for matches for missing files ...";
                }
            });

            // Iterating over copies of the keys and of the scanned records lets missingFiles and
            // newSounds change without disturbing the loop. missingFiles keys are removed only
            // after it.
            var dbList = missingFiles.Keys.ToList();
            var newSounds = newFileSounds.ToList();
            foreach (var key in dbList)
            {
                // Match missing files by file name against the newly scanned files
                string missingFileName = Path.GetFileName(key);
                // The first scanned record with the same file name is the only candidate. If its
                // properties differ, the missing record stays missing even when a later record
                // would have matched.
                var guidelessrFile = newSounds.FirstOrDefault(x => x.filename == missingFileName);
                if (guidelessrFile != null)
                {
                    var dbSound = missingFiles[key];
                    if (IsEqualTwoSounds(guidelessrFile, dbSound))
                    {
                        dbSound.path = guidelessrFile.path;
                        dbSound.folder = guidelessrFile.folder;
                        updatingSound.Add(dbSound);
                        // Removing the matched record means each new file relinks at most one
                        // missing record.
                        newSounds.Remove(guidelessrFile);
                        guidlessrFiles.Add(key);
                        if (dicNewFileSound.TryGetValue(guidelessrFile, out var _filepath))
                        {
                            // The relinked path leaves newFiles, so it is not imported again as a
                            // new file.
                            newFiles.Remove(_filepath);
                        }
                    }
                }
            }
            foreach (var key in guidlessrFiles)
            {
                missingFiles.Remove(key);
            }
            // The list is cleared and reused below for the changed keys.
            guidlessrFiles.Clear();

            // Update UI before next processing phase
            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
            {
                if (MainWindowViewModel.Instance.IsVisibleProgressDialog)
                {
                    MainWindowViewModel.Instance.ProgressDialogSubTitle = $"Processing {changedFiles.Count} changed files...";
                }
            });

            // //////////////////////////////////////////////////////////////////////////
            /// Changed Files
            var dbChangeList = changedFiles.Keys.ToList();
            var cc = new System.Collections.Specialized.StringCollection();
            foreach (var key in dbChangeList)
            {
                // Changed files are scanned one after another on the calling thread. A null result
                // leaves the key in changedFiles, and the caller then removes that record and
                // re-imports the path.
                var scanFile = ImportBackgroundWorker.ScanAudioFile(key, cc, IsUseDriveID, importFolders);
                if (scanFile is not null)
                {
                    var dbSound = changedFiles[key];
                    // CopyWithoutId copies the fresh scan into the stored record. The stored
                    // record, not the scan result, is what gets written.
                    dbSound.CopyWithoutId(scanFile);
                    updatingSound.Add(dbSound);
                    guidlessrFiles.Add(key);
                    Utils.DeepLogWrite($"[Rescan] Changed file processed OK: '{Path.GetFileName(key)}'");
                }
                else
                {
                    Utils.DeepLogWrite($"[Rescan] Changed file ScanAudioFile returned null: '{key}'");
                }
            }
            foreach (var key in guidlessrFiles)
            {
                changedFiles.Remove(key);
            }

            // //////////////////////////////////////////////////////////////////////////
            // Batch database updates for better performance
            // Save database changes with progress updates
            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
            {
                if (MainWindowViewModel.Instance.IsVisibleProgressDialog)
                {
                    // In the rescan flow OnRescan has already set a cancel command, so the one
                    // below is created only when none exists.
                    MainWindowViewModel.Instance.ProgressDialogIsEnableCancel = true;
                    
                    // Check if we already have a cancel command, and if not, create one
                    if (MainWindowViewModel.Instance.ProgressDialogCancelCommand == null)
                    {
                        // Create new cancel command only if one doesn't already exist
                        MainWindowViewModel.Instance.ProgressDialogCancelCommand = ReactiveCommand.Create(() => 
                        {
                            try
                            {
                                // If cancel is requested, trigger the cancellation token
                                cancellationTokenSource?.Cancel();
                                Utils.DeepLogWrite($"[Rescan] User requested cancellation of database update");
                            }
                            catch (Exception ex)
                            {
                                Utils.DeepLogWrite($"[Rescan] Error during cancellation: {ex.Message}");
                            }
                        });
                    }
                    
                    MainWindowViewModel.Instance.ProgressDialogContent = $"Database update in progress...";
                    MainWindowViewModel.Instance.ProgressDialogSubTitle = $"Updating database with {updatingSound.Count} records...";

                    // Add the proper summary line to the progress message
                    var recordTypeSummary = GetRecordTypeSummary(updatingSound);
                    if (!string.IsNullOrEmpty(recordTypeSummary))
                    {
                        MainWindowViewModel.Instance.ProgressDialogSubTitle += "\n" + recordTypeSummary;
                    }

                    // Log database update start
                    Utils.DeepLogWrite($"[Rescan] Starting database update phase with {updatingSound.Count} records. Cancel button is {(MainWindowViewModel.Instance.ProgressDialogIsEnableCancel ? "enabled" : "disabled")}");
                }
            });

            // A cancel seen here returns false before any record is written.
            if (cancellationToken.IsCancellationRequested)
                return false;
            // Instead of processing one at a time, process in batches
            // This significantly reduces the number of database operations
            var totalUpdates = updatingSound.Count;
            // The batch size is a tenth of the total, clamped to between 1 and 100, and batches
            // are used only above 100 records. So 250 records go in 10 batches of 25, 5000 go in
            // 50 batches of 100, and 80 go in a single call.
            int batchSize = Math.Min(100, Math.Max(1, totalUpdates / 10)); // Adjust batch size based on total count
            var processedCount = 0;

            // Async database updates with progress reporting and cancellation support
            var database = ((App)Application.Current).GetDBProvider();
            if (database != null)
            {
                try
                {
                    // Log database update start
                    Utils.DeepLogWrite($"[Rescan] Starting database update with {totalUpdates} records in batches of {batchSize}");

                    if (totalUpdates > 100)
                    {
                        // Process in batches
                        for (int i = 0; i < updatingSound.Count; i += batchSize)
                        {
                            // Get the current batch
                            var currentBatch = updatingSound.Skip(i).Take(batchSize).ToList();
                            // processedCount counts records, so the percent follows records: after
                            // the third batch of 25 out of 250 it shows 30.
                            processedCount += currentBatch.Count;

                            // Calculate accurate percentage based on count of records, not batches
                            int percentage = (int)((double)processedCount / totalUpdates * 100);

                            // Update progress without Thread.Sleep
                            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                            {
                                if (MainWindowViewModel.Instance.IsVisibleProgressDialog)
                                {
                                    MainWindowViewModel.Instance.ProgressDialogValue = percentage;
                                    MainWindowViewModel.Instance.ProgressDialogContent = $"Processed {processedCount} of {totalUpdates} records...";
                                    MainWindowViewModel.Instance.ProgressDialogIsEnableCancel = true;
                                }
                            });

                            // Update the batch in the database
                            Utils.DeepLogWrite($"[Rescan] Updating batch {i/batchSize + 1} with {currentBatch.Count} records");
                            // Each batch is awaited before the cancel check, so a cancel lets the
                            // current batch finish and then stops the loop. The method still
                            // returns true with only part of the records written.
                            await database.OnUpdateSounds(currentBatch);
                            
                            // Check for cancellation using our local cancellation token
                            if (cancellationToken.IsCancellationRequested)
                            {
                                Utils.DeepLogWrite("[Rescan] Database update was cancelled by user");
                                break;
                            }

                            // Very brief pause between batches to keep UI responsive
                            await Task.Delay(50);
                        }
                    }
                    else
                    {
                        // Update all at once with one database call
                        Utils.DeepLogWrite($"[Rescan] Updating all {totalUpdates} records at once");
                        await database.OnUpdateSounds(updatingSound);
                        processedCount = totalUpdates;

                        // Update UI after completion
                        Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                        {
                            if (MainWindowViewModel.Instance.IsVisibleProgressDialog)
                            {
                                MainWindowViewModel.Instance.ProgressDialogValue = 100;
                                MainWindowViewModel.Instance.ProgressDialogContent = $"Database update complete";
                            }
                        });
                    }

                    Utils.DeepLogWrite($"[Rescan] Database update completed for {processedCount} records");
                }
                catch (Exception ex)
                {
                    // A database error is logged and shown in the dialog, but the method still
                    // returns true. The caller then goes on to save the scan date and remove
                    // records.
                    Utils.DeepLogWrite($"[Rescan] Error during database update: {ex.Message}");

                    // Update UI but don't stop the process
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        if (MainWindowViewModel.Instance.IsVisibleProgressDialog)
                        {
                            MainWindowViewModel.Instance.ProgressDialogContent = $"Error updating database: {ex.Message}";
                        }
                    });
                }
            }

            // Log final memory usage
            Utils.DeepLogWrite($"[Rescan] Memory after processing: {GC.GetTotalMemory(false) / 1024 / 1024} MB");

            // Reached both after success and after a handled database error.
            return true;
        }
        catch (Exception ex)
        {
            // Any other exception is logged with its stack trace and reported in the dialog.
            // Returning false makes the caller skip the scan date, the removals and the import.
            Utils.DeepLogWrite($"[Rescan] Error during file analysis: {ex.Message}");
            Utils.DeepLogWrite($"[Rescan] Stack trace: {ex.StackTrace}");

            // Make sure we exit the processing overlay in case of an error
            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
            {
                if (MainWindowViewModel.Instance != null && MainWindowViewModel.Instance.IsVisibleProgressDialog)
                {
                    MainWindowViewModel.Instance.ProgressDialogSubTitle = $"Error during processing";
                    MainWindowViewModel.Instance.ProgressDialogContent = $"Error: {ex.Message}";
                }
            });

            return false;
        }
    }
    /// <summary>
    /// Turns a stored record into the disk path used as the dictionary key throughout the rescan.
    /// On macOS it uses the stored path, elsewhere it combines folder and file name, in both cases
    /// after substPath. The result is normalized with Path.GetFullPath so it compares equal to the
    /// paths GetFiles returns.
    /// </summary>
    private string GetFullPath(Sound sound)
    {
        if (Utils.IsMacOS())
        {
            return Path.GetFullPath(MainWindowViewModel.Instance.substPath(sound.path));

        } else {
                return Path.GetFullPath(Path.Combine(MainWindowViewModel.Instance.substPath(sound.folder), sound.filename));
        }
    }
    /// <summary>
    /// Loads the sounds linked to this import and sorts them by full path. Records with is_split -2
    /// are virtual and only collected. Others go to results when the file exists, and also to
    /// changed when its last write time is later than the parsed DateScanned; otherwise they go to
    /// missing. The first record wins when a path repeats. A null provider returns all collections
    /// empty.
    /// </summary>
    private async Task<(Dictionary<string, Sound> results, Dictionary<string, Sound> missingSounds, Dictionary<string, Sound> changedSounds, Dictionary<string, Sound> virtualSounds, HashSet<ImportSound> importDBSound)>
                                     GetSoundFiles(IList<ImportSound> allSounds, Action<RescanState> progressAction)
    {
        var results = new Dictionary<string, Sound>();
        var missingSounds = new Dictionary<string, Sound>();
        var changedSounds = new Dictionary<string, Sound>();
        var virtualSounds = new Dictionary<string, Sound>();  // Track virtual/split records separately
        var missingIds = new HashSet<ImportSound>();
        var dbProvider = ((App)Avalonia.Application.Current).GetDBProvider();
        if (dbProvider != null)
        {
            // Log which dateScanned cutoff we're comparing against for this rescan.
            var dateScannedCutoff = GetDateScanned(this.Model.DateScanned);
            Utils.DeepLogWrite($"[Rescan] GetSoundFiles: Model.DateScanned='{this.Model.DateScanned}' parsed as={dateScannedCutoff:yyyy-MM-dd HH:mm:ss.fff}");

            // Link rows without a sound id are left out of the query and of the orphan check.
            var idsFinally = allSounds.Where(x => x.idSound != null)
                               .Select(x => x.idSound.Value).ToArray();
            var allDBSounds = await dbProvider.OnGetSoundFromIdsAsync(idsFinally.ToArray());
            var fullSplitIds = allDBSounds.Select(x => x.id.Value).ToList();
            // Orphan link rows: rows pointing to a sound id that the database did not return.
            missingIds = allSounds.Where(x => x.idSound != null && !fullSplitIds.Contains(x.idSound.Value)).ToHashSet();
            int i = 0;
            foreach (var sound in allDBSounds)
            {
                i++;
                var path = GetFullPath(sound);
                Console.WriteLine("Rescan: " + path);
                // One progress call per record, with the number of loaded sounds as the total.
                progressAction?.Invoke(new RescanState { fileName = path, total = allDBSounds.Count, proccessed = i });
                
                // Virtual/split records are tracked separately so they are not treated as missing
                if (sound.is_split == -2) // VIRTUAL_TIMELINE_POINTER
                {
                    if (!virtualSounds.ContainsKey(path))
                        virtualSounds.Add(path, sound);
                    continue;
                }
                if (File.Exists(path))
                {
                    if (!results.ContainsKey(path))
                        results.Add(path, sound);
                    // Check if the file is a changed file
                    var file = new FileInfo(path);
                    // A file written one second after the cutoff counts as changed. One written
                    // before or at the cutoff does not.
                    if (file.LastWriteTime > dateScannedCutoff)
                    {
                        var diff = file.LastWriteTime - dateScannedCutoff;
                        Utils.DeepLogWrite($"[Rescan] Changed file detected: '{path}' | LastWriteTime: {file.LastWriteTime:yyyy-MM-dd HH:mm:ss.fff} | DateScanned: {dateScannedCutoff:yyyy-MM-dd HH:mm:ss.fff} | Diff: {diff.TotalSeconds:F3}s");
                        if (!changedSounds.ContainsKey(path))
                            changedSounds.Add(path, sound);
                    }
                }
                else if (!missingSounds.ContainsKey(path))
                    missingSounds.Add(path, sound);
            }
        }
        return (results, missingSounds, changedSounds, virtualSounds, missingIds);
    }

    /// <summary>
    /// Lists importable files under the given roots as normalized full paths in a HashSet, so a
    /// file reachable from two roots appears once. A directory is searched with
    /// ImportBackgroundWorker.SearchFiles. An entry that is itself a file is kept only if it has a
    /// sound extension, and anything else is skipped.
    /// </summary>
    private HashSet<string> GetFiles(string[] folders)
    {
        var imported = new HashSet<string>();
        foreach (var folder in folders)
        {
            if (System.IO.Directory.Exists(folder))
            {
                foreach (var file in ImportBackgroundWorker.SearchFiles(folder))
                {
                    imported.Add(Path.GetFullPath(file));
                }
            }
            else if (System.IO.File.Exists(folder) && ImportBackgroundWorker.IsSoundExtension(folder))
            {
                imported.Add(Path.GetFullPath(folder));
            }
        }
        return imported;
    }
    /// <summary>
    /// Deletes the whole import after a Delete-permission check and a confirmation. On the task
    /// pool it counts the import's links and removes the import. Then, on the UI thread, it closes
    /// the wait dialog, starts a database vacuum on another pool job when more than 10000 links
    /// were removed, and removes this node from the tree without waiting for the vacuum.
    /// </summary>
    private async void OnRemove()
    {
        // Check if user has permission to delete imports
        if (!UserSessionManager.Instance.CanPerformOperation(OperationType.Delete))
        {
            var message = UserSessionManager.Instance.GetPermissionDeniedMessage(OperationType.Delete);
            Utils.ShowInfoMessage(LogEventType.Warning, "Permission Denied", message);
            return;
        }

        var questionResult = await Utils.ShowQuestion($"Remove '{Title}' from the Database:", "Are you sure you want to remove this 'Import'?");
        if (questionResult != ContentDialogResult.Primary)
            return;

        MainWindowViewModel.Instance.ShowWaitDialog($"Removing the '{Title}' Records:", "Please wait...");
        RxApp.TaskpoolScheduler.Schedule(async () =>
        {
            var allSounds = await ((App)Avalonia.Application.Current).GetDBProvider().OnGetImportAllSoundAsync((long)Model.idImport);
            // The count is taken before removal because it decides whether the vacuum runs
            // afterwards.
            var total = allSounds.Count();
            await RemoveAsync();
            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
            {
                MainWindowViewModel.Instance.HideWaitDialog();
                // SQLite vacuuming of deleted rows.
                if (total > 10000)
                {
                    MainWindowViewModel.Instance.ShowWaitDialog("Shrinking Database...", "Please wait...");
                    RxApp.TaskpoolScheduler.Schedule(async () =>
                    {
                        await ((App)Avalonia.Application.Current).GetDBProvider().RunVacuum();
                        Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                        {
                            MainWindowViewModel.Instance.HideWaitDialog();
                        });
                    });
                }
                NodeTreeViewModel.Instance.RemoveImport(this);
            });
        });
    }

    /// <summary>
    /// Public fire-and-forget entry that removes only the database import and clears the results.
    /// Unlike OnRemove, it asks nothing and leaves the tree node in place.
    /// </summary>
    public async void Remove()
    {
        await RemoveAsync();
    }

    /// <summary>
    /// Deletes the import row by id, then on the UI thread clears the results table, the waveform
    /// label and the drawn flag. A missing provider or id is logged and skipped. Any failure is
    /// logged and not rethrown, so callers cannot tell success from failure.
    /// </summary>
    private async Task RemoveAsync()
    {
        try
        {
            var dbProvider = ((App)Avalonia.Application.Current).GetDBProvider();
            if (dbProvider == null)
            {
                Utils.DeepLogWrite($"ImportItem.Remove: dbProvider is null");
                return;
            }

            if (Model == null || !Model.idImport.HasValue)
            {
                Utils.DeepLogWrite($"ImportItem.Remove: Import has no valid id, Name={Model?.ImportName}");
                return;
            }

            Utils.DeepLogWrite($"ImportItem.Remove: Removing import id={Model.idImport.Value}, Name={Model.ImportName}");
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
            catch (Exception ex)
            {
                Utils.DeepLogWrite($"ImportItem.Remove: UI cleanup error: {ex.Message}");
            }
        }
        catch (Exception ex)
        {
            Utils.DeepLogWrite($"ImportItem.Remove: Error removing import '{Model?.ImportName}': {ex.Message}");
        }        
    }
    /// <summary>
    /// Refreshes the exists flag of each child. The foreach casts every element, so Children must
    /// hold only ImportFolder nodes when this runs.
    /// </summary>
    public void UpdateExistsSubFolders()
    {
        foreach (ImportFolder folder in Children)
        {
            // Making sure exists value is set
            folder.UpdateExistsStatus();
        }
    }

    /// <summary>
    /// Toggles between showing the import's root folders as child nodes and showing none. The Free
    /// edition is refused, and a request during a running explode is ignored. Exploding clears
    /// Children, waits one second on the task pool, and builds one node per distinct root, skipping
    /// cache and __MACOSX paths. The UI thread sorts the nodes by title, fills Children, and marks
    /// the node exploded only if at least one child was made. Imploding clears Children at once.
    /// </summary>
    public void OnExplodeFolder()
    {
        if (MainWindowViewModel.Instance.Version == VersionControl.Free)
        {
            MainWindowViewModel.Instance.IsFreeEditionMessage("'Explode and Browse Folders'");
            return;
        }
        if (IsProcessing)
            return;
        if (!_IsExplode)
        {
            Children.Clear();
            IsProcessing = true;
            var importFolders = new List<IChildItemBase>();
            RxApp.TaskpoolScheduler.Schedule(() =>
            {
                Thread.Sleep(1000);
                var folders = FolderPath.Split("$$$", StringSplitOptions.RemoveEmptyEntries).Distinct().ToArray();
                bool bMissing_ = false;
                foreach (var _folder in folders)
                {
                    if (System.IO.Directory.Exists(MainWindowViewModel.Instance.substPath(_folder)) == false)
                    {
                        bMissing_ = true;
                        break;
                    }
                }
                // Roots open expanded only when there is exactly one root and every root exists.
                // With two roots, or with one missing, all start collapsed.
                bool bIsExpand = !bMissing_ && folders.Length == 1;

                foreach (var _folder in folders)
                {
                    // The cache filter matches substrings of the raw stored root without regard to
                    // case, except __MACOSX, which must match exactly.
                    if (!_folder.ToLower().Contains("_wfcache")
                        && !_folder.ToLower().Contains("_localwfcache")
                        && !_folder.ToLower().Contains("_bhcache")
                        && !_folder.Contains("__MACOSX")
                        && !_folder.ToLower().Contains("_bh3cache")) 
                    {
                        var folder = MainWindowViewModel.Instance.substPath(_folder);
                        if (System.IO.Directory.Exists(folder))
                        {
                            //double check it wasn't already added
                            if (importFolders.Where(x => x.Id == folder).Count() <= 0)
                            {
                                // An existing root whose substituted path is already a child is
                                // not added twice, even when two stored spellings substitute to
                                // the same path.
                                var tmpFolder = GetFolders(folder, _folder, IsUseDriveID);
                                // GetFolders returns null when the directory cannot be read, and
                                // such a root gets no node at all, not even a placeholder.
                                if ((tmpFolder is not null))
                                {
                                    tmpFolder.IsUseDriveId = IsUseDriveID;
                                    tmpFolder.RealPath = _folder;
                                    tmpFolder.IsRootFolder = true;
                                    tmpFolder.IsExpanded = bIsExpand;
                                    tmpFolder.ParentItem = this;
                                    importFolders.Add(tmpFolder);
                                }
                            }
                        }
                        else
                        {
                            // A missing root still gets a collapsed placeholder node marked as not
                            // existing, so it stays visible for relocation.
                            importFolders.Add(new ImportFolder
                            {
                                Id = folder,
                                Title = Path.GetFileName(folder),
                                ExistsFolder = false,
                                IsUseDriveId = IsUseDriveID,
                                RealPath = _folder,
                                IsRootFolder = true,
                                IsExpanded = false,
                                ParentItem = this,
                                Version = MainWindowViewModel.Instance.Version
                            });
                        }
                    }
                }

                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                {
                    Children.Clear();
                    importFolders.Sort((a, b) => string.Compare(a.Title, b.Title, StringComparison.InvariantCultureIgnoreCase));
                    foreach (var child in importFolders)
                    {
                        Children.Add(child);
                    }
                    IsProcessing = false;
                    // With no children an error is shown and _IsExplode stays false, so the next
                    // request tries to explode again.
                    if (Children?.Count == 0)
                    {
                        Utils.ShowInfoMessage(LogEventType.Error, "Explode Folders for '" + Title + "': ",
                      "The folders for this 'Import' seems to be missing, empty or offline.");
                    }
                    else
                    {
                        Expand();
                        _IsExplode = true;
                        ToolTipExplodeFolder = "Implode Folders";
                        this.RaisePropertyChanged(nameof(HasMultipleRootFolders));
                    }
                });
            });
        }
        else
        {
            IsProcessing = false;
            Children.Clear();
            _IsExplode = false;
            ToolTipExplodeFolder = "Explode Folders";
            this.RaisePropertyChanged(nameof(HasMultipleRootFolders));
        }
    }

    /// <summary>
    /// Collapses each root ImportFolder child. Other children are left alone.
    /// </summary>
    private void OnCollapseRootFolders()
    {
        foreach (IChildItemBase item in Children)
        {
            if (item is ImportFolder folder && folder.IsRootFolder)
            {
                folder.Collapse();
            }
        }
    }

    /// <summary>
    /// Builds a root node for one existing directory, with its direct subdirectories as children,
    /// and does not descend further. Subdirectories whose full path contains a cache marker or
    /// __MACOSX, or which are hidden or system, are left out; the rest are sorted by name without
    /// regard to case. The root's text is enabled only when the top level has sound files or
    /// subdirectories. Any exception yields null.
    /// </summary>
    private ImportFolder GetFolders(string folder, string realFolder, bool isUseDriveID)
    {
        try
        {
            var audioFiles = Directory.EnumerateFiles(folder, "*.*", SearchOption.TopDirectoryOnly)
                .Where(x => GeneralDataService.SoundExtensions.Any(x.ToLower().EndsWith)).ToList();
            var dirs = (Directory.EnumerateDirectories(folder, "*", SearchOption.TopDirectoryOnly)).ToList();
            dirs.Sort((x, y) => string.Compare(Path.GetFileName(x), Path.GetFileName(y), StringComparison.InvariantCultureIgnoreCase));

            // Root item
            var name = new DirectoryInfo(folder).Name;
            // Falls back to the full path when the directory name comes back empty.
            if (string.IsNullOrEmpty(name))
            {
                name = folder;
            }

            var node = new ImportFolder
            {
                Id = folder,
                Title = name,
                IsShowHide = true,
                IsStayingOnSelect = true,
                IsExpanded = false,
                Version = MainWindowViewModel.Instance.Version,
                IsEnabledText = (audioFiles.Count > 0 || dirs.Count > 0),
                FontSize = FontSize,
                RealPath = realFolder,
                IsUseDriveId = isUseDriveID
            };

            foreach (var item in dirs)
            {
                if (!item.ToLower().Contains("_wfcache")
                    && !item.ToLower().Contains("_localwfcache")
                    && !item.ToLower().Contains("_bhcache")
                    && !item.Contains("__MACOSX")
                    && !item.ToLower().Contains("_bh3cache")) 
                {
                    var currentDir = new DirectoryInfo(item);
                    bool isHidden = (currentDir.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden,
                        isSystem = (currentDir.Attributes & FileAttributes.System) == FileAttributes.System;
                    if (!isHidden && !isSystem)
                    {
                        var subNode = new ImportFolder
                        {
                            Id = item,
                            Title = Path.GetFileName(item),
                            IsShowHide = true,
                            IsStayingOnSelect = true,
                            IsExpanded = false,
                            Version = MainWindowViewModel.Instance.Version,
                            IsEnabledText = true,
                            FontSize = FontSize,
                            IsUseDriveId = isUseDriveID
                        };
                        // Subfolders store the path from GetDriveIdPath as RealPath, while the
                        // root keeps the raw stored root passed in as realFolder.
                        subNode.RealPath = subNode.GetDriveIdPath(item);
                        node.Children.Add(subNode);
                    }
                }
            }
            // Tells the node whether any subfolder survived the filters.
            node.HasSubFolders = node.Children.Count > 0;
            return node;
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Toggles the import between dimmed and shown. It needs the Toggle permission and does the
    /// database write on the task pool. Nothing happens without a provider or a Model.
    /// </summary>
    private void OnFirstCommand()
    {
        if (!UserSessionManager.Instance.CanPerformOperation(OperationType.Toggle))
        {
            var message = UserSessionManager.Instance.GetPermissionDeniedMessage(OperationType.Toggle);
            Utils.ShowInfoMessage(LogEventType.Warning, "Permission Denied", message);
            return;
        }

        RxApp.TaskpoolScheduler.Schedule(async () =>
            {
                var dbProvider = ((App)Avalonia.Application.Current).GetDBProvider();
                if (dbProvider != null)
                  if (Model != null)
                  {
                    // Flips isDimmed: 1 becomes 0, and any other value becomes 1. After the save,
                    // the UI thread flips IsShowHide, and when the node is now hidden, its search
                    // block is removed.
                    Model.isDimmed = Model.isDimmed == 1 ? 0 : 1;
                    await dbProvider.OnUpdateImport(Model);

                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        IsShowHide = !IsShowHide;
                        if (IsShowHide == false)
                        {
                            var findShowSearchBlockViewModel = SearchBarViewModel.Instance.SearchBlocks.Where(x => x.Id == this.Id).FirstOrDefault();
                            if (findShowSearchBlockViewModel != null)
                            {
                                SearchBarViewModel.Instance.SearchBlocks.Remove(findShowSearchBlockViewModel);
                            }
                        }
                    });
                }
            });
    }

    /// <summary>
    /// Drops one root from the import. Every stored entry equal to the node's RealPath is removed
    /// by exact, case-sensitive comparison, the joined string is saved, FolderPath is refreshed,
    /// and the node leaves Children. A root stored in another spelling stays.
    /// </summary>
    public async void RemoveRootFolder(ImportFolder importFolder)
    {
        var folders = this.Model.FolderPath.Split("$$$", StringSplitOptions.RemoveEmptyEntries).Distinct().ToArray();
        this.Model.FolderPath = string.Join("$$$", folders
          .Where(x => x != importFolder.RealPath).ToArray());
        await ((App)Avalonia.Application.Current).GetDBProvider().OnUpdateImport(this.Model);
        FolderPath = this.Model.FolderPath;
        Children.Remove(importFolder);
    }

    /// <summary>
    /// Replaces a root. Entries equal to oldPath are dropped, newPath is appended at the end, and
    /// the list is deduplicated, so A$$$B$$$C with B replaced by D becomes A$$$C$$$D. Only the
    /// model and FolderPath change; the child nodes stay as they are.
    /// </summary>
    public async void UpdateRootFolderPath(string oldPath, string newPath)
    {
        // Update Model
        var newList = this.Model.FolderPath.Split("$$$", StringSplitOptions.RemoveEmptyEntries).Distinct()
            .Where(x => x != oldPath).ToList();
        newList.Add(newPath);
        this.Model.FolderPath = string.Join("$$$", newList.Distinct().ToArray());
        await ((App)Avalonia.Application.Current).GetDBProvider().OnUpdateImport(this.Model);

        // Update Display
        FolderPath = this.Model.FolderPath;
    }
    /// <summary>
    /// Progress payload for the first rescan stage. isTruncate defaults to true, so per-file
    /// reports are middle-truncated unless a caller sets it to false.
    /// </summary>
    class RescanState
    {
        public string title;
        public string fileName;
        public int proccessed;
        public int total;
        public bool isTruncate = true;
    }
}

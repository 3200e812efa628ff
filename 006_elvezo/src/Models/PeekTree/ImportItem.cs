/*
 * Tree node for one import record: it lets the user rename, dim, remove, rescan and explode the
 * import, and runs the offline and duplicate record checks on it. The long actions share one
 * pattern: show a progress or wait dialog, run the database or disk work on a BackgroundWorker or
 * the task pool, push progress back through RxApp.MainThreadScheduler, and finish by updating the
 * results view or the tree. A rescan sorts the stored records against the disk by path and by
 * last-write time compared with Model.DateScanned, then passes new and changed files to the import
 * worker. Exploding builds one level of ImportFolder children from the comma-separated FolderPath.
 */
using Avalonia;
using Avalonia.Controls;
using elvezo.Database;
using elvezo.Database.Domain.Entities;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Model.Interface;
using elvezo.Services;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;
using FluentAvalonia.UI.Controls;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace elvezo.Models.PeekTree
{
    /// <summary>
    /// IEditableObject is how the tree grid's in-place rename is rolled back or written to the
    /// database, through BeginEdit, CancelEdit and EndEdit below.
    /// </summary>
    public class ImportItem : ParentItemBase, IChildItemBase, IEditableObject
    {

        /// <summary>
        /// Comma-separated root folder paths, in the same form as Model.FolderPath; callers split
        /// it with RemoveEmptyEntries, so an empty string means no roots.
        /// </summary>
        private string _FolderPath = "";
        /// <summary>
        /// Set while the explode worker runs; OnExplodeFolder returns at once while it is true, so
        /// repeated clicks cannot start a second worker.
        /// </summary>
        private bool _IsProcessing;
        

        /// <summary>
        /// Toggles between the explode and implode wording as OnExplodeFolder switches state.
        /// </summary>
        private string _ToolTipExplodeFolder = "Explode Folders";

        /// <summary>
        /// Snapshot of Title taken when a rename starts; CancelEdit restores it and EndEdit
        /// compares against it.
        /// </summary>
        private string _UndoTitle = "";

        /// <summary>
        /// True only after an explode run produced at least one child folder; it is written only by
        /// OnExplodeFolder and RemoveRootFolder.
        /// </summary>
        private bool _IsExplode;

        public bool IsProcessing
        {
            get { return _IsProcessing; }
            set { this.RaiseAndSetIfChanged(ref _IsProcessing, value); }
        }

        public string FolderPath
        {
            get { return _FolderPath; }
            set { this.RaiseAndSetIfChanged(ref _FolderPath, value); }
        }

        /// <summary>
        /// Read-only from outside, and changes to the backing field raise no property-changed
        /// notification.
        /// </summary>
        public bool IsExplode => _IsExplode;


        public string ToolTipExplodeFolder
        {
            get { return _ToolTipExplodeFolder; }
            set { this.RaiseAndSetIfChanged(ref _ToolTipExplodeFolder, value); }
        }

        /// <summary>
        /// Called by the grid when editing starts, before the user types, so the title can be
        /// restored on cancel.
        /// </summary>
        void IEditableObject.BeginEdit()
        {
            _UndoTitle = Title;
        }

        void IEditableObject.CancelEdit()
        {
            // Puts back the pre-edit title; nothing is written to the database on cancel.
            Title = _UndoTitle;
        }

        void IEditableObject.EndEdit()
        {
            // Writes only when the text differs from the snapshot, so confirming an unchanged name
            // causes no database update.
            if (Title != _UndoTitle)
            {
                UpdateImport();
            }
        }

        /// <summary>
        /// async void, so EndEdit cannot await it and the grid leaves edit mode before the write
        /// completes; any exception from the provider is swallowed, and Model.ImportName has
        /// already been changed in memory by then.
        /// </summary>
        private async void UpdateImport()
        {
            var dbProvider = ((App)Application.Current).GetDBProvider();
            if (dbProvider is not null)
            {
                try
                {
                    if (Model is not null)
                    {
                        Model.ImportName = Title;
                        await dbProvider.OnUpdateImport(Model);
                    }

                }
                catch (Exception ex)
                {
                }
            }
        }
   
        /// <summary>
        /// Makes the node visible and adds a search block for it to the search bar, keyed by this
        /// node's Id so the same import is never added twice.
        /// </summary>
        public override void PutIntoSearchBlock()
        {
            // Forces visibility even when the block already exists and the method returns early
            // below.
            if (!IsShowHide)
            {
                IsShowHide = true;
            }

            // Matching on Id rather than Title keeps a renamed import from getting a second block.
            var found = SearchBarViewModel.Instance.SearchBlocks.Where(x => x.Id == Id).FirstOrDefault();
            if (found != null)
            {
                return;
            }

            // PeekItemType.Import tags the block so the search bar can tell it apart from other
            // tree item kinds.
            SearchBarViewModel.Instance.SearchBlocks.Add(new SearchBlockViewModel(Id, Title, "", "", PeekItemType.Import));
        }

        // Model Data
        public Import Model { get; set; }

        // Command - property
        public ICommand RenameCommand { get; }

        public ICommand FirstCommand { get; }

        public ICommand ExplodeFolderCommand { get; }

        public ICommand RemoveCommand { get; }

        public ICommand RescanCommand { get; }


        public ICommand ShowOfflineMediaCommand { get; }

        public ICommand ShowDuplicateRecordsCommand { get; }

        public ICommand RemoveOfflineMediaCommand { get; }

        public ICommand RemoveDuplicateRecordsCommand { get; }

        /// <summary>
        /// Wires each command to a parameterless handler; none of them has a can-execute condition,
        /// so guards live inside the handlers.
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
        }

        /// <summary>
        /// Rename is carried out by putting the hosting TreeDataGridCell into edit mode; the grid
        /// then drives BeginEdit and EndEdit above. Nothing happens when Cell is null or is another
        /// control type.
        /// </summary>
        private void OnRename()
        {
            if (Cell is not null)
            {
                var treeCell = Cell as Avalonia.Controls.Primitives.TreeDataGridCell;
                if (treeCell is not null)
                {
                    treeCell.BeginEdit();
                }
            }
        }

        /// <summary>
        /// Finds duplicate records in this import on a worker and shows their ids in the results
        /// view, passing 2 as the second DoSearchFromIDs argument where the offline check passes 1.
        /// </summary>
        private void OnShowDuplicateRecords()
        {
            // An import that has no database id yet cannot be queried, so the command does
            // nothing; Model itself is expected to be set.
            if (!Model.idImport.HasValue)
                return;
            // Playback is paused and the waveform cleared because the results list is about to be
            // replaced.
            SoundPlayer.Instance.Pause();
            var messageFundata = $"Detecting Duplicate Media:";
            var messageStatus = $"Scanning Records...";
            var isCancel = false;
            Utils.ClearWaveform();

            MainWindowViewModel.Instance.ShowProgressDialog(messageFundata, messageStatus, "scanning...", false, () =>
            {
                isCancel = true;
            });

            var dbProvider = ((App)Application.Current).GetDBProvider();
            // Cancel stays disabled until the first progress callback from the provider turns it
            // back on.
            MainWindowViewModel.Instance.ProgressDialogIsEnableCancel = false;

            List<long> duplicateIds = new();
            BackgroundWorker worker = new();
            worker.DoWork += async (s, e) =>
            {
                // The provider reports (total, count, duplicateCount) as it goes; each report is
                // posted to the UI thread because the dialog is a UI object. For example, count 50
                // of total 200 sets the bar to 25.
                var duplicateHashCodes = await dbProvider.GetDuplicateFileIdsInImport(Model.idImport.Value, GetRemappedFullPath, (total, count, duplicateCount) =>
                {
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        MainWindowViewModel.Instance.ChangeProgressDialogMsg($"Total: {total}, Duplicate Records: {duplicateCount}");
                        MainWindowViewModel.Instance.ChangeProgressDialogValue(((double)count / (double)total) * (double)100);

                        MainWindowViewModel.Instance.ProgressDialogIsEnableCancel = true;
                    });

                });
                // The id list is written on the worker side and read by the completion handler
                // through the shared closure variable.
                duplicateIds = duplicateHashCodes;
            };
            worker.RunWorkerCompleted += (s, e) => 
            {
                // Results are shown before the dialog is hidden, so the list is already filled
                // when the dialog closes.
                ResultsViewModel.Instance.DoSearchFromIDs(duplicateIds.ToArray(), 2);
                MainWindowViewModel.Instance.HideProgressDialog();
            };

            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Same flow as OnShowDuplicateRecords, but it asks the provider for records whose files
        /// cannot be found, with remapped paths, and searches with mode 1.
        /// </summary>
        private void OnShowOfflineMedia()
        {
            if (!Model.idImport.HasValue)
                return;

            SoundPlayer.Instance.Pause();
            var messageFundata = $"Detecting Offline Media:";
            var messageStatus = $"Scanning Records...";
            var isCancel = false;
            Utils.ClearWaveform();

            MainWindowViewModel.Instance.ShowProgressDialog(messageFundata, messageStatus, "scanning...", false, () =>
            {
                isCancel = true;
            });

            var dbProvider = ((App)Application.Current).GetDBProvider();
            MainWindowViewModel.Instance.ProgressDialogIsEnableCancel = false;

            // Collects only the checked From/To remapping pairs from the global options, in their
            // list order.
            List<KeyValuePair<string, string>> pathRemappings = new();
            foreach (var item in elvezoOptions.Instance.ReMappingOption.ReMappingItems)
            {
                if (item.IsChecked)
                {
                    pathRemappings.Add(new KeyValuePair<string, string>(item.FromText, item.ToText));
                }
            }

            List<long> missingIds = new();
            BackgroundWorker worker = new();
            worker.DoWork += async (s, e) =>
            {
                // GetRemappedFullPath is passed as a delegate, so the provider resolves each
                // record's path with the remapping applied before checking for the file.
                var missingHashCodes = await dbProvider.GetMissingFileIdsInImport(Model.idImport.Value, GetRemappedFullPath, (total, count, missingCount) =>
                {
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        MainWindowViewModel.Instance.ChangeProgressDialogMsg($"Total: {total}, Missing Count: {missingCount}");
                        // Percentage of records checked so far, for example count 30 of total 120
                        // gives 25.
                        MainWindowViewModel.Instance.ChangeProgressDialogValue(((double)count / (double)total) * (double)100);

                        MainWindowViewModel.Instance.ProgressDialogIsEnableCancel = true;
                    });

                });
                missingIds = missingHashCodes;
            };
            worker.RunWorkerCompleted += (s, e) => 
            {
                ResultsViewModel.Instance.DoSearchFromIDs(missingIds.ToArray(), 1);
                MainWindowViewModel.Instance.HideProgressDialog();
            };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Scans for offline records like OnShowOfflineMedia, then asks whether to delete the found
        /// records from the database instead of only listing them.
        /// </summary>
        private void OnRemoveOfflineMedia()
        {
            if (!Model.idImport.HasValue)
                return;

            SoundPlayer.Instance.Pause();
            var dbProvider = ((App)Application.Current).GetDBProvider();
            var messageFundata = $"Detecting Offline Media:";
            var messageStatus = $"Scanning Records...";
            var isCancel = false;

            // The cancel callback sets isCancel, which the completion handler reads to skip the
            // report and the deletion.
            MainWindowViewModel.Instance.ShowProgressDialog(messageFundata, messageStatus, "scanning...", false, () =>
            {
                isCancel = true;
            });

            MainWindowViewModel.Instance.ProgressDialogIsEnableCancel = false;


            List<KeyValuePair<string, string>> pathRemappings = new();
            foreach (var item in elvezoOptions.Instance.ReMappingOption.ReMappingItems)
            {
                if (item.IsChecked)
                {
                    pathRemappings.Add(new KeyValuePair<string, string>(item.FromText, item.ToText));
                }
            }

            List<long> missingIds = new();
            BackgroundWorker worker = new();
            worker.DoWork += async (s, e) =>
            {
                var missingHashCodes = await dbProvider.GetMissingFileIdsInImport(Model.idImport.Value, GetRemappedFullPath, (total, count, missingCount) =>
                {
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        MainWindowViewModel.Instance.ChangeProgressDialogMsg($"Total: {total}, Missing Count: {missingCount}");
                        MainWindowViewModel.Instance.ChangeProgressDialogValue(((double)count / (double)total) * (double)100);

                        MainWindowViewModel.Instance.ProgressDialogIsEnableCancel = true;
                    });

                });
                missingIds = missingHashCodes;
            };
            // Runs once the worker reports completion: it hides the dialog first, then either
            // reports, asks and deletes, or records that the user cancelled.
            worker.RunWorkerCompleted += async (s, e) =>
            {
                MainWindowViewModel.Instance.HideProgressDialog();

                if (!isCancel)
                {
                    // Nothing found is shown as an information message, not a question.
                    if (missingIds.Count == 0)
                    {
                        Utils.ShowMessage(LogEventType.Information, $"Remove Missing Records in '{Title}': ",
                       $"All files found and no records were needed to be removed.");
                    }

                    if (missingIds.Count > 1)
                    {
                        // ContentDialogResult.Primary is the confirming button; any other result
                        // leaves the records in place.
                        ContentDialogResult result = await Utils.ShowQuestion($"Scan for Missing Records Completed in '{Title}':", $"a Total of '{missingIds.Count}' Missing records were found.\r\nClick 'Yes' to remove them.");
                        if (result == ContentDialogResult.Primary)
                        {
                            // Deletion goes through the same provider call used for duplicates,
                            // keyed by the ids the scan returned.
                            await dbProvider.OnRemoveSoundWithIds(missingIds);

                            Utils.ShowMessage(LogEventType.Error, $"Remove Offline Media From '{Title}':",
                     $"{missingIds.Count.ToString()} records removed from the database.");


                            // update ui
                            ResultsViewModel.Instance.DoSearch();
                        }
                    }
                }
                else
                {
                    // Shown as a mark rather than a dialog, so cancelling does not open another
                    // popup.
                    Utils.SetMark($"'Removal of 'Offline Media' was Cancelled.", true);
                }

            };

            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Same flow as OnRemoveOfflineMedia, but the ids come from the duplicate query; the local
        /// names still use "missing" for the duplicate ids.
        /// </summary>
        private void OnRemoveDuplicateMedia()
        {
            if (!Model.idImport.HasValue)
                return;

            SoundPlayer.Instance.Pause();
            var dbProvider = ((App)Application.Current).GetDBProvider();
            var messageFundata = $"Detecting Offline Media:";
            var messageStatus = $"Scanning Records...";
            var isCancel = false;

            MainWindowViewModel.Instance.ShowProgressDialog(messageFundata, messageStatus, "scanning...", false, () =>
            {
                isCancel = true;
            });

            MainWindowViewModel.Instance.ProgressDialogIsEnableCancel = false;


            List<KeyValuePair<string, string>> pathRemappings = new();
            foreach (var item in elvezoOptions.Instance.ReMappingOption.ReMappingItems)
            {
                if (item.IsChecked)
                {
                    pathRemappings.Add(new KeyValuePair<string, string>(item.FromText, item.ToText));
                }
            }

            List<long> missingIds = new();
            BackgroundWorker worker = new();
            worker.DoWork += async (s, e) =>
            {
                // Same delegate-based path resolution as the offline scan, so remappings also
                // affect which records count as duplicates.
                var missingHashCodes = await dbProvider.GetDuplicateFileIdsInImport(Model.idImport.Value, GetRemappedFullPath, (total, count, missingCount) =>
                {
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        MainWindowViewModel.Instance.ChangeProgressDialogMsg($"Total: {total}, Missing Count: {missingCount}");
                        MainWindowViewModel.Instance.ChangeProgressDialogValue(((double)count / (double)total) * (double)100);

                        MainWindowViewModel.Instance.ProgressDialogIsEnableCancel = true;
                    });

                });
                missingIds = missingHashCodes;
            };

            worker.RunWorkerCompleted += async (s, e) =>
            {
                MainWindowViewModel.Instance.HideProgressDialog();

                // isCancel comes from the progress dialog's cancel callback captured above.
                if (!isCancel)
                {
                    if (missingIds.Count == 0)
                    {
                        Utils.ShowMessage(LogEventType.Information, $"Remove Duplicate Records in '{Title}': ",
                       $"All files found and no records were needed to be removed.");
                    }

                    if (missingIds.Count > 1)
                    {
                        ContentDialogResult result = await Utils.ShowQuestion($"Scan for Duplicate Records Completed in '{Title}':", $"a Total of '{missingIds.Count}' Duplicate records were found.\r\nClick 'Yes' to remove them.");
                        if (result == ContentDialogResult.Primary)
                        {
                            // Removes the duplicate records by id once the user confirms.
                            await dbProvider.OnRemoveSoundWithIds(missingIds);

                            Utils.ShowMessage(LogEventType.Error, $"Remove Duplicate Media From '{Title}':",
                     $"{missingIds.Count.ToString()} records removed from the database.");


                            // update ui
                            ResultsViewModel.Instance.DoSearch();
                        }
                    }
                }
                else
                {
                    Utils.SetMark($"'Removal of 'Duplicate Records' was Cancelled.", true);
                }
            };

            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Builds the hover text from Title, the number of root folders and, for editions above
        /// Lite, the last scan date. The three cases are zero roots (loose files only), one root
        /// (its path shown) and several roots (a fixed label).
        /// </summary>
        public void UpdateToolTip()
        {
            // Empty entries are dropped, so an empty FolderPath or a string of commas counts as
            // zero roots.
            var paths = FolderPath.Split(",", StringSplitOptions.RemoveEmptyEntries);
            string dateScanned = "Unknown";

            DateTime dateScan;
            if (!string.IsNullOrEmpty(Model.DateScanned))
            {
                // Only the slash-separated format is accepted here; any other stored form leaves
                // the text "Unknown". A null provider means the current culture is used.
                if (DateTime.TryParseExact(Model.DateScanned, "yyyy/MM/dd HH:mm:ss", null, DateTimeStyles.None, out dateScan))
                {
                    dateScanned = dateScan.ToShortDateString();
                }
            }

            if (paths.Count() == 0)
            {
                // Relies on the VersionControl enum ordering: any edition value greater than Lite
                // gets the scan-date line.
                if (MainWindowViewModel.Instance.Version > VersionControl.Lite)
                    ToolTip = "Name: " + Title + "\r\nRoot Folder: Files Only (No Folders)" + $"\r\nDate Last Scanned: {dateScanned}";
                else
                    ToolTip = "Name: " + Title + "\r\nRoot Folder: Files Only (No Folders)";
            }
            else if (paths.Count() == 1)
            {
                if (MainWindowViewModel.Instance.Version > VersionControl.Lite)
                    ToolTip = "Name: " + Title + "\r\nRoot Folder: " + paths[0] + $"\r\nDate Last Scanned: {dateScanned}";
                else
                    ToolTip = "Name: " + Title + "\r\nRoot Folder: " + paths[0];
            }
            else
            {
                // Several roots are summarised rather than listed, so the tooltip stays short.
                if (MainWindowViewModel.Instance.Version > VersionControl.Lite)
                    ToolTip = "Name: " + Title + " \r\nRoot Folder: (Multiple Folders)" + $"\r\nDate Last Scanned: {dateScanned}";
                else
                    ToolTip = "Name: " + Title + " \r\nRoot Folder: (Multiple Folders)";
            }
        }

        /// <summary>
        /// Turns the stored scan-time text into a DateTime by trying three exact patterns in turn
        /// and then a general parse. If all fail, including for null, TryParse sets the out value
        /// to DateTime.MinValue, so the result is MinValue rather than the initial Now.
        /// </summary>
        private DateTime GetDateScanned(string dateTime)
        {
            DateTime startTime = DateTime.Now;
            try
            {
                // With a null provider the '/' in the pattern is the current culture's date
                // separator, so this pattern only matches slash-separated text under cultures that
                // use '/'.
                startTime = DateTime.ParseExact(dateTime, "yyyy/MM/dd HH:mm:ss", null);
            }
            catch
            {
                try
                {
                    // Accepts single-digit months and days, which the first pattern rejects.
                    startTime = DateTime.ParseExact(dateTime, "yyyy/M/d HH:mm:ss", null);
                }
                catch
                {
                    try
                    {
                        // The hyphenated form is the one OnRescan writes when it saves a scan
                        // time.
                        startTime = DateTime.ParseExact(dateTime, "yyyy-MM-dd HH:mm:ss", null);
                    }
                    catch
                    {
                        // Last fallback for any other culture-readable form; on failure the out
                        // value becomes DateTime.MinValue.
                        DateTime.TryParse(dateTime, out startTime);
                    }
                }
            }
            return startTime;
        }

        /// <summary>
        /// Rescan flow: confirm, classify the database records against the disk on a worker, report
        /// the counts, then on a second confirmation save the scan time, delete the missing and
        /// changed records and import the new and changed files.
        /// </summary>
        private async void OnRescan()
        {
            // Playback is stopped before any dialog, so the rescan does not compete with audio
            // reading the same files.
            SoundPlayer.Instance.Stop();
            // Only one database process may run at a time; the user is told to retry and nothing
            // is changed.
            if(MainWindowViewModel.Instance.IsDBProcessing())
            {
                await Utils.ShowDialog($"Rescan Import:", "Importing is currently in progress...\r\nTry again when the current databasee process has finished.", true);
                return;
            }

            var dbProvider = ((App)Application.Current).GetDBProvider();
            if (dbProvider is null)
            {
                return;
            }

            // Only roots that exist right now take part; unreachable roots are skipped for the
            // file walk and for the later import.
            var folders = Model.FolderPath.Split(",", StringSplitOptions.RemoveEmptyEntries);
            var existingFolders = new List<string>();
            foreach (var folder in folders)
            {
                if (Directory.Exists(folder))
                {
                    existingFolders.Add(folder);
                }
            }
            // The first confirmation comes before any scanning, and shows the previous scan date
            // through GetDateScanned.
            var questionResult = await Utils.ShowQuestion($"The last time the '{Title}' Import was scanned was '{GetDateScanned(Model.DateScanned).ToShortDateString()}'", $"Rescan it now for changes?");
            if (questionResult != ContentDialogResult.Primary)
            {
                return;
            }
           
            var dateScanned = GetDateScanned(Model.DateScanned);
            // These collections are captured by the worker and completion closures; the worker
            // replaces them, and the completion handler reads them after the scan.
            var allImportSounds = new List<ImportSound>();
            var existingFiles = new Dictionary<string, Sound>();
            var missingFiles = new Dictionary<string, Sound>();
            var changedFiles = new Dictionary<string, Sound>();
            var virtualFiles = new Dictionary<string, Sound>();
            var missingIds = new HashSet<ImportSound>();
            var newFiles = new HashSet<string>();
            string title = "Scanning...";
            string msg = $"Import Name: {Title}";
            // The info bar is set to a 0 to 100 range because every report below is already a
            // percentage.
            var Infobar = Utils.ShowProgressInfoBar(ProgressType.MarqueeWithBar, title, msg, true, false);
            Infobar.ProgressMin = 0.0;
            Infobar.ProgressMax = 100.0;
            Infobar.ProgressValue = 0.0;    

            

            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            // Turns worker reports into info bar updates on the UI thread; a report without a
            // RescanState is ignored.
            worker.ProgressChanged += (s, e) =>
            {
                var progress = e.UserState as RescanState;
                if (progress == null)
                {
                    return;
                }
                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                {
                    Infobar.Title = progress.title;
                    Infobar.ProgressValue = (double)e.ProgressPercentage;
                    // isTruncate defaults to true, so per-file reports from GetSoundFiles, which
                    // never set it, show the file name cut in the middle to 20 characters.
                    if (progress.isTruncate)
                    {
                        Infobar.ProgressText =  elvezo.Helper.Utils.TruncateMiddle(progress.fileName, 20);
                    }
                    else
                    {
                        Infobar.ProgressText = progress.fileName;
                    }
                });
            };
            var isCancelled = false;
            // Three phases report in order: load the import's sound links, sort them against the
            // disk, then walk the root folders for files that have no stored record.
            worker.DoWork += async (s, e) =>
            {
                
                worker.ReportProgress(0, new RescanState { title = "Getting All Sounds...", proccessed = 0, total = 0, isTruncate = false });

                // With no reachable root the rescan cannot compare anything, so it explains why on
                // the UI thread and marks the run cancelled; the completion handler then returns
                // silently.
                if(existingFolders.Count == 0)
                {
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        _ = Utils.ShowDialog($"Rescan Import '{Title}' Issue:", "NO Root Folders can be found in their original location \r\nOR\r\nthis 'Import' was created without a Root Folder.\r\n\r\nRescanning is NOT possible these cases.", true);
                        
                    });
                    isCancelled = true;
                    return;
                }
                allImportSounds = (await dbProvider.OnGetImportAllSoundAsync(Model.idImport.Value)).ToList();
                // Reports 100 only to mark the end of the loading phase; the next phase starts
                // again from its own percentages.
                worker.ReportProgress(100, new RescanState { title = "Getting All Sounds...", proccessed = 0, total = 0, isTruncate = false });

               // Each callback is turned into a percentage, for example 30 processed of 120 gives
               // 25. It also overwrites the captured title text.
               var result = await GetSoundFiles(allImportSounds, (progress) =>
                {
                    var curr = (int)((float)progress.proccessed / (float)progress.total * 100);
                    progress.title = title = $"Getting Missing/Changed Files... {curr}%";
                    worker.ReportProgress(curr, progress);
                });
                existingFiles = result.results;
                missingFiles = result.missingSounds;
                changedFiles = result.changedSounds;
                virtualFiles = result.virtualSounds;
                missingIds = result.missingIds;

                worker.ReportProgress(0, new RescanState { title = "Getting All Files From Folder...", proccessed = 0, total = 0, isTruncate = false });
                // GetFiles returns full paths normalised with Path.GetFullPath, the same form
                // GetSoundFiles uses for its keys, so the lookup below compares matching strings.
                var files = GetFiles(existingFolders.ToArray());
                worker.ReportProgress(100, new RescanState { title = "Getting All Files From Folder...", proccessed = 0, total = 0, isTruncate = false });


                var count = 0;
                foreach (var file in files)
                {
                    count++;
                    // Progress per file, for example file 40 of 160 reports 25.
                    worker.ReportProgress((int)((float)count / (float)files.Count * 100), new RescanState { title = "Getting New Files...", proccessed = count, total = files.Count, fileName = file, isTruncate = true });
                    // A file counts as new only when no stored, existing record has that path.
                    // Changed files are also in existingFiles and are not counted here. Virtual
                    // records are kept out of existingFiles, so a disk file at a virtual record's
                    // path counts as new.
                    if (!existingFiles.ContainsKey(file))
                    {
                        newFiles.Add(file);
                    }
                }



              
            };
            worker.RunWorkerCompleted += async (s, e) =>
            {
                // The bar is hidden in every case, including the no-root case that set
                // isCancelled.
                Infobar.Hide();
                if (isCancelled)
                    return;
                

                // Virtual records alone do not trigger the report; with no new, changed or missing
                // files the user only gets a no-changes message.
                if (newFiles.Count == 0  && changedFiles.Count == 0 && missingFiles.Count == 0)
                {
                    Utils.ShowInfoMessage(LogEventType.Information, $"Rescan of 'Import' Completed:",
             $"'{this.Title}' was analyzed and no changes have been made since your last scan.");
                    return;
                }
                // Build report
                string report = "";
                if (newFiles.Count > 0)
                {
                    // Singular or plural word for the count, for example 1 gives "file" and 3
                    // gives "files".
                    string lb = $"{(newFiles.Count > 1 ? "files" : "file")}";
                    report += $"{newFiles.Count.ToString()} Newly added {lb} (will be added)\r\n";
                }

                if (changedFiles.Count > 0)
                {
                    string lb = $"{(changedFiles.Count > 1 ? "files" : "file")}";
                    report += $"{changedFiles.Count.ToString()} Changed {lb} (will be modified)\r\n";
                }

                if (missingFiles.Count > 0)
                {
                    string lb = $"{(missingFiles.Count > 1 ? "files" : "file")}";
                    report += $"{missingFiles.Count.ToString()} Missing {lb} (will be removed)\r\n";
                }

                if (virtualFiles.Count > 0)
                {
                    string lb = $"{(virtualFiles.Count > 1 ? "records" : "record")}";
                    report += $"{virtualFiles.Count.ToString()} Virtual {lb} (will be refreshed)\r\n";
                }

                ContentDialogResult result = await Utils.ShowQuestion($"The '{Title}' Import was Analyzed. Here's the report...", $"{report}\r\nCommit these changes to the Database?");

                // The second confirmation reuses the variable from the first question; only
                // Primary commits the changes.
                questionResult = result;
                if (questionResult == ContentDialogResult.Primary)
                {
                    // save scan time
                    Model.DateScanned = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    await dbProvider.OnUpdateImport(Model);


                    MainWindowViewModel.Instance.ShowWaitDialog("Removing the missing files", "Please wait...", false);
                    // Deletion runs on the task pool while the wait dialog stays up on the UI
                    // thread.
                    Scheduler.Schedule(RxApp.TaskpoolScheduler, async () =>
                    {
                        // Remove db existin files
                        var importToBeDeleted = missingFiles.Values.ToArray().Concat(changedFiles.Values.ToArray()).ToArray();
                        await dbProvider.RemoveMissingSoundForRescan(importToBeDeleted, missingIds.ToArray(), Model.idImport.Value);


                        Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                        {
                            // The import hand-off must run on the UI thread because it
                            // reconfigures the shared import window view model.
                            MainWindowViewModel.Instance.HideWaitDialog();
                            // New files, and the changed ones whose records were removed above, go to
                            // the import worker as a rescan of this import (its library tree node).
                            if (newFiles.Count > 0 || changedFiles.Count > 0)
                            {
                                // The shared import window is cleared and pointed at this import's
                                // node in the library tree, which is looked up by Id. The cast
                                // yields null if no node there has this Id.
                                var importWindow = ImportWindowViewModel.Instance;
                                importWindow.SubClear();
                                importWindow.Clear();
                                importWindow.ImportItem = NodeTreeViewModel.Instance.Imports.Children.FirstOrDefault(x => x.Id == Id) as elvezo.Models.NodeTree.ImportItem;
                                importWindow.IsExistingImport = true;
                                importWindow.IsNewImport = false;
                                importWindow.ImportName = Model.ImportName;
                                // useDriveId equal to 1 means this import was made with drive ids.
                                // The global import options are switched to match for this run,
                                // and the user's previous values are kept so they can be restored.
                                var isUseDriveId = Model.useDriveId == 1;
                                var prevUseDriveLetters = elvezoOptions.Instance.ImportOption.IsUseDriveLetters;
                                var prevUseHardDriveIds = elvezoOptions.Instance.ImportOption.IsUseHardDriveIds;
                                elvezoOptions.Instance.ImportOption.IsUseDriveLetters = !isUseDriveId;
                                elvezoOptions.Instance.ImportOption.IsUseHardDriveIds = isUseDriveId;
                                importWindow.IsRescan = true;
                                importWindow.NewFiles.Clear();
                                // The import window gets the new files first, then the paths of
                                // the changed files whose records were just deleted.
                                foreach (var file in newFiles.Concat(changedFiles.Keys))
                                {
                                    importWindow.NewFiles.Add(file);
                                }
                                var results = new elvezo.FileImport.ImportResults();
                                results.ImportItems.AddRange(existingFolders.ToArray());
                                results.importName = Model.ImportName;
                                results.IsUseDriveLetter = !isUseDriveId;
                                // existingFolders has at least one entry here, since an empty list
                                // set isCancelled and stopped the completion handler earlier; one
                                // root uses its path as the label.
                                results.folder = results.ImportItems.Count > 1 ? "Multiple Folders" : results.ImportItems[0];
                                results.IsRescan = true;
                                var importWorker = new elvezo.FileImport.ImportBackgroundWorker(results);
                                // Restores the user's drive-letter and drive-id options and clears
                                // the window once the import finishes.
                                importWorker.RunWorkerCompleted += (ss, ee) =>
                                {
                                    importWindow.SubClear();
                                    importWindow.Clear();
                                    elvezoOptions.Instance.ImportOption.IsUseDriveLetters = prevUseDriveLetters;
                                    elvezoOptions.Instance.ImportOption.IsUseHardDriveIds = prevUseHardDriveIds;
                                };
                                importWorker.RunWorkerAsync(results);
                            }
                        });
                    });

                }
            };
         
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Path used for disk checks during a rescan. On macOS it is the stored full path;
        /// elsewhere it is folder plus file name. Both are normalised so they compare equal to
        /// GetFiles output.
        /// </summary>
        private string GetFullPath(Sound sound)
        {
            if (Utils.IsMacOS())
            {
                return Path.GetFullPath(sound.path);
            }
            else
            {
                return Path.GetFullPath(Path.Combine(sound.folder, sound.filename));
            }
        }

        /// <summary>
        /// Loads the sound records behind the import's links and sorts each one by its resolved
        /// path. Links whose record is gone go to missingIds. Records with is_split of -2 are
        /// counted as virtual without a disk check, files that are present go to results, and
        /// absent ones to missing. changedSounds is a subset of results: present files written
        /// after the last scan. For a repeated path the first record is kept.
        /// </summary>
        private async Task<(Dictionary<string, Sound> results, Dictionary<string, Sound> missingSounds, Dictionary<string, Sound> changedSounds, Dictionary<string, Sound> virtualSounds, HashSet<ImportSound> missingIds)> GetSoundFiles(IList<ImportSound> allSounds, Action<RescanState> progressAction = null)
        {
            var results = new Dictionary<string, Sound>();
            var missingSounds = new Dictionary<string, Sound>();
            var changedSounds = new Dictionary<string, Sound>();
            var virtualSounds = new Dictionary<string, Sound>();
            HashSet<ImportSound> missingIds = new();

            var dbProvider = ((App)Application.Current).GetDBProvider();
            if (dbProvider is not null)
            {
                // If the stored scan time cannot be parsed this is DateTime.MinValue, and every
                // present file then counts as changed.
                var startTime = GetDateScanned(Model.DateScanned);

                // Links without a sound id are left out of the query.
                var ids = allSounds.Where(x => x.idSound != null).Select(x => x.idSound.Value).ToArray();
                IList<Sound> results2 = await dbProvider.OnGetSoundFromIdsAsync(ids);

                var dbIds = results2.Select((x) => x.id.Value).ToList();
                // A link is missing when the query returned no record with its sound id.
                missingIds = allSounds.Where(x => !dbIds.Contains(x.idSound.Value)).ToHashSet();

                
                int c = 0;

                foreach (var itemSound in results2)
                {
                    c++;

                    var fileRequest = GetFullPath(itemSound) ;
                    Console.WriteLine($"Rescan: {fileRequest}");
                    if (progressAction is not null)
                    {
          
                        // The total is the number of records actually returned, so the percentage
                        // reaches 100 on the last record even if some links were dropped.
                        progressAction.Invoke(new RescanState { fileName = fileRequest, total = results2.Count, proccessed = c });
                    }
                    // Virtual records are keyed by path too, but their files are never checked.
                    if (itemSound.is_split == -2)
                    {                        
                        if (!virtualSounds.ContainsKey(fileRequest))
                        {
                            virtualSounds.Add(fileRequest, itemSound);
                        }
                    }
                    else if (File.Exists(fileRequest))
                    {                      
                        if (!results.ContainsKey(fileRequest))
                        {
                            results.Add(fileRequest, itemSound);
                        }

                        // Check for changes
                        FileInfo info = new FileInfo(fileRequest);

                        // File was changed
                        if (info.LastWriteTime > startTime)
                        {
                            if (!changedSounds.ContainsKey(fileRequest))
                            {
                                changedSounds.Add(fileRequest, itemSound);
                            }
                        }
                    }
                    else
                    {               
                        if (!missingSounds.ContainsKey(fileRequest))
                        {
                            missingSounds.Add(fileRequest, itemSound);
                        }
                    }
                }

            }
            return (results, missingSounds, changedSounds, virtualSounds, missingIds);
        }


        /// <summary>
        /// Gathers the current sound files under the given roots as a set of normalised full paths,
        /// so overlapping roots do not produce duplicates. A root that is a single file is included
        /// only if it has a sound extension.
        /// </summary>
        private HashSet<string> GetFiles(string[] folders)
        {
            var files = new HashSet<string>();
            foreach (string folderName in folders)
            {
                if (Directory.Exists(folderName))
                {
                    var found = elvezo.FileImport.ImportBackgroundWorker.SearchFiles(folderName);
                    foreach (var file in found)
                    {
                        files.Add(Path.GetFullPath(file));
                    }
                }
                else if (File.Exists(folderName))
                {
                    if (elvezo.FileImport.ImportBackgroundWorker.IsSoundExtension(folderName))
                    {
                        files.Add(Path.GetFullPath(folderName));
                    }
                }
            }
            return files;
        }


        /// <summary>
        /// Payload of one progress report; proccessed and total feed the percentage, and fileName
        /// is shown in the info bar.
        /// </summary>
        private class RescanState
        {
            public string title { get; set; }
            public string fileName { get; set; }
            public int proccessed { get; set; }
            public int total { get; set; }
            /// <summary>
            /// Defaults to true, so only reports that set it to false show their file name in full.
            /// </summary>
            public bool isTruncate { get; set; } = true;
        }

        /// <summary>
        /// Asks for confirmation, deletes the import on the task pool, compacts the database when
        /// more than 10000 links were involved, and finally removes this node from the tree.
        /// </summary>
        private async void OnRemove()
        {
            ContentDialogResult result = await Utils.ShowQuestion($"Remove '{Title}' from the Database:", $"Are you sure you want to remove this 'Import'?");
            if (result != ContentDialogResult.Primary)
                return;

            MainWindowViewModel.Instance.ShowWaitDialog($"Removing the '{Title}' Records:", "Please wait...", false);

            Scheduler.Schedule(RxApp.TaskpoolScheduler, async () =>
            {
                var dbProvider = ((App)Application.Current).GetDBProvider();
                // The link count is read before the import is removed, because the vacuum decision
                // depends on it.
                IList<ImportSound> allImportSound= await dbProvider.OnGetImportAllSoundAsync(Model.idImport.Value);
                int count = allImportSound.Count;
                Remove();
                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                {
                    MainWindowViewModel.Instance.HideWaitDialog();
                    // Vacuum only for large removals, for example 15000 linked sounds, since
                    // compacting takes time of its own behind a second wait dialog.
                    if (count > 10000)
                    {
                        MainWindowViewModel.Instance.ShowWaitDialog("Shrinking Database...", "Please wait...", false);
                        Scheduler.Schedule(RxApp.TaskpoolScheduler, async () =>
                        {
                            var dbProvider = ((App)Application.Current).GetDBProvider();
                            await dbProvider.RunVacuum();

                            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                            {
                                MainWindowViewModel.Instance.HideWaitDialog();
                            });
                        });
                    }

                    // The tree node is removed on the UI thread, after the first wait dialog is
                    // hidden.
                    PeekTreeViewModel.Instance.RemoveImport(this);

                });
            });
        }

        /// <summary>
        /// Deletes the import through the provider, then empties the results table and the waveform
        /// label on the UI thread, since they may show records of this import.
        /// </summary>
        public async void Remove()
        {
            var dbProvider = ((App)Application.Current).GetDBProvider();
            if (dbProvider is not null)
            {
                await dbProvider.RemoveImport((Int64)Model.idImport);

                try
                {
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        ResultsViewModel.Instance.SoundTable.Clear();
                        Utils.ClearWaveformLabel();
                    });

                }
                catch (Exception ex)
                {
                }
            }
        }

        /// <summary>
        /// Toggles between showing the import's root folders as child nodes and hiding them.
        /// Exploding builds the nodes on a worker and swaps them in on completion; imploding clears
        /// them at once.
        /// </summary>
        public void OnExplodeFolder()
        {
            // Folder browsing is not offered in the Free edition, which gets a notice instead.
            if(MainWindowViewModel.Instance.Version == VersionControl.Free)
            {
                MainWindowViewModel.Instance.IsFreeEditionMessage("'Explode and Browse Folders'");
                return;
            }
            if (IsProcessing)
            {
                return;
            }
            if (!this._IsExplode)
            {
                IsProcessing = true;
                List<IChildItemBase> importFolders = new List<IChildItemBase>();
                var workerExplodeFolders = new BackgroundWorker();
                workerExplodeFolders.DoWork += (ss, ee) =>
                {
                    // Waits one second on the worker thread before reading the roots.
                    Thread.Sleep(1000);
                    var folders = FolderPath.Split(",", StringSplitOptions.RemoveEmptyEntries);

                    foreach (var folder in folders)
                    {
                        // Filter out the cache folders
                        if (!folder.ToLower().Contains("_wfcache")
                            && !folder.ToLower().Contains("_localwfcache")
                            && !folder.ToLower().Contains("_bhcache")
                            && !folder.Contains("__MACOSX")
                            && !folder.ToLower().Contains("_bh3cache")
                            && Directory.Exists(folder))
                        {
                            // Child Ids are folder paths, so a root already shown as a child is
                            // not built again.
                            var item = Children
                                .Where((x) => x.Id == folder).ToList();
                            if (item.Count() > 0)
                            {
                                continue;
                            }
                            // A root that throws while being listed comes back null and is left
                            // out without an error.
                            ImportFolder root = GetFolders(folder);
                            if (root is not null)
                            {
                                root.IsRootFolder = true;
                                root.IsExpanded = true;
                                root.ParentItem = this;
                                importFolders.Add(root);
                            }
                        }
                    }
                };
                // Replaces the children with the freshly built roots and clears IsProcessing
                // before deciding the outcome.
                workerExplodeFolders.RunWorkerCompleted += (ss, ee) =>
                {
                    Children.Clear();
                    foreach (var importItem in importFolders)
                    {
                        Children.Add(importItem);
                    }
                    IsProcessing = false;
                    // With no usable roots the warning is shown and _IsExplode stays false, so the
                    // next click tries exploding again instead of imploding.
                    if (Children?.Count == 0)
                    {
                        Utils.ShowInfoMessage(LogEventType.Warning, $"Explode Folders for '{Title}': ",
                             $"The folders for this 'Import' seems to be missing, empty or offline.");
                        return;
                    }
                    Expand();
                    _IsExplode = true;
                    ToolTipExplodeFolder = "Implode Folders";
                };
                workerExplodeFolders.RunWorkerAsync();
            }
            else
            {
                // Implode needs no worker; it just drops the children and resets the flag and
                // tooltip.
                IsProcessing = false;
                Children.Clear();
                _IsExplode = false;
                ToolTipExplodeFolder = "Explode Folders";
            }
        }

        /// <summary>
        /// Builds an ImportFolder for one directory with only its direct subfolders as children.
        /// Sound files are counted only to decide whether the title is enabled. Any exception, such
        /// as denied access, yields null.
        /// </summary>
        private ImportFolder? GetFolders(string folder)
        {
            try
            {
                // The extension test lowercases the path and checks it against each entry of
                // SoundExtensions with EndsWith.
                List<string> litFileInfo = Directory.EnumerateFiles(folder, "*.*", SearchOption.TopDirectoryOnly)
                    .Where(x => GeneralDataService.SoundExtensions.Any(x.ToLower().EndsWith))
                    .ToList();
                List<string> litDirsPaths = Directory.EnumerateDirectories(folder, "*", SearchOption.TopDirectoryOnly).ToList();
                // Subfolders are ordered by their last path segment using string.CompareTo, which
                // is culture-aware.
                litDirsPaths.Sort((x, y) =>
                {
                    var xDi = new DirectoryInfo(x);
                    var yDi = new DirectoryInfo(y);
                    return xDi.Name.CompareTo(yDi.Name);
                });
                DirectoryInfo di = new DirectoryInfo(folder);
                var name = di.Name;
                // Falls back to the full path when the directory has no name of its own.
                if (string.IsNullOrEmpty(name))
                {
                    name = folder;
                }
                var newRootFolder = new ImportFolder()
                {
                    Id = folder,
                    Title = name,
                    IsShowHide = true,
                    IsStayingOnSelect = true,
                    IsExpanded = false,
                    Version = MainWindowViewModel.Instance.Version,
                    IsEnabledText = litFileInfo.Count > 0 || litDirsPaths.Count > 0,
                    FontSize = this.FontSize
                };

                foreach (string item in litDirsPaths)
                {
                    if (!item.ToLower().Contains("_wfcache")
                        && !item.ToLower().Contains("_localwfcache")
                        && !item.ToLower().Contains("_bhcache")
                        && !item.Contains("__MACOSX")
                        && !item.ToLower().Contains("_bh3cache"))
                    {

                        DirectoryInfo assemblyDirectoryInfo = new DirectoryInfo(item);
                        bool isAssemblyDirectoryHidden = (assemblyDirectoryInfo.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden;
                        bool isAssemblyDirectorySystem = (assemblyDirectoryInfo.Attributes & FileAttributes.System) == FileAttributes.System;
                        // Hidden or system subfolders are left out; a subfolder is kept only when
                        // neither attribute is set.
                        bool isActual = !(isAssemblyDirectoryHidden | isAssemblyDirectorySystem);
                        if (isActual)
                        {
                            var newSubfolder = new ImportFolder()
                            {
                                Id = item,
                                Title = Path.GetFileName(item),
                                IsShowHide = true,
                                IsStayingOnSelect = true,
                                IsExpanded = false,
                                Version = MainWindowViewModel.Instance.Version,
                                IsEnabledText = true,
                                FontSize = this.FontSize
                            };
                            newRootFolder.Children.Add(newSubfolder);
                        }
                    }

                }

                // Marks whether this root has children to expand.
                newRootFolder.HasSubFolders = newRootFolder.Children.Count > 0;
                return newRootFolder;
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Toggles the import's dimmed state in the database on the task pool, then flips
        /// visibility on the UI thread. isDimmed 1 becomes 0, and any other value becomes 1.
        /// </summary>
        private void OnFirstCommand()
        {
            Scheduler.Schedule(RxApp.TaskpoolScheduler, async () =>
            {
                var dbProvider = ((App)Application.Current).GetDBProvider();
                if (dbProvider is not null && Model is not null)
                {
                    Model.isDimmed = Model.isDimmed == 1 ? 0 : 1;
                    await dbProvider.OnUpdateImport(Model);

                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        // Visibility is flipped only after the database write completes, so the
                        // tree matches the stored value.
                        IsShowHide = !IsShowHide;
                        if (!IsShowHide)
                        {
                            // Hiding removes this import's search block; PutIntoSearchBlock adds
                            // it back.
                            var item = SearchBarViewModel.Instance.SearchBlocks.Where(x => x.Id == Id).FirstOrDefault();
                            if (item != null)
                            {
                                SearchBarViewModel.Instance.SearchBlocks.Remove(item);
                            }
                        }
                    });
                }
            });
        }

        /// <summary>
        /// Full path of a record for the missing and duplicate checks: like GetFullPath, but with the
        /// path remappings applied through substPath.
        /// </summary>
        private string GetRemappedFullPath(Sound sound)
        {
            if (Utils.IsMacOS())
                return Path.GetFullPath(MainWindowViewModel.Instance.substPath(sound.path));
            // The remapping applies to the folder part only; the file name is appended unchanged.
            return Path.GetFullPath(Path.Combine(MainWindowViewModel.Instance.substPath(sound.folder), sound.filename));
        }

        /// <summary>
        /// Removes one root from the import by exact string match on the folder node's Id, saves
        /// the shortened list, and copies it to FolderPath.
        /// </summary>
        internal async void RemoveRootFolder(ImportFolder importFolder)
        {
            var roots = Model.FolderPath.Split(",", StringSplitOptions.RemoveEmptyEntries);
            Model.FolderPath = string.Join(",", roots.Where(x => x != importFolder.Id).ToArray<string>());
            var dbProvider = ((App)Application.Current).GetDBProvider();
            await dbProvider.OnUpdateImport(Model);
            this.FolderPath = Model.FolderPath;
            if (IsExplode)
            {
                // Clearing the flag first makes OnExplodeFolder take its explode branch and
                // rebuild the children from the shortened list, instead of imploding; the
                // Free-edition and IsProcessing guards still apply.
                this._IsExplode = false;
                this.OnExplodeFolder();
            }
        }
    }

}

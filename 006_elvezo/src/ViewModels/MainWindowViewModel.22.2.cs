/*
 * Three background jobs on the main window's view model work against the sound database. The first
 * pages through local mono sounds in an older database and marks the ones that are split files.
 * The second searches a folder for a sound's missing split files and, once the user confirms,
 * writes the new locations back. The third adds a group tag to the selected sounds. The database
 * work runs off the UI thread, while progress-dialog, message and list updates are posted to
 * RxApp.MainThreadScheduler.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using Avalonia;
using elvezo.Database;
using elvezo.Database.Infrastructure;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Models.NodeTree;
using elvezo.Services;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;
using FluentAvalonia.UI.Controls;
using Microsoft.EntityFrameworkCore;
using ReactiveUI;

namespace elvezo.ViewModels
{
    public partial class MainWindowViewModel : ReactiveObject
    {
        #region Private and Public Methods

        /// <summary>
        /// Scans all mono sound records that are not remote or encrypted,
        /// checks if their file is a split file, and marks them with is_split = -3
        /// in one transaction per batch.
        /// Intended to run once when an older DB is opened for the first time.
        /// </summary>
        private async void DetectSplitFilesFromOlderDB()
        {
            try
            {
                var soundFilters = new List<KeyValuePair<string, string>>();

                var searchConditions = new List<KeyValuePair<string, SearchModel>>
                {
                    new KeyValuePair<string, SearchModel>("channels", new SearchModel
                    {
                        Value     = "1",
                        Condition = "=",
                        Type      = PeekItemType.Text,
                    }),
                };

                // The provider is fetched once and reused for every batch query and every
                // transaction in the loop below.
                IDBProvider dataProvider = ((App)Application.Current!).GetDBProvider();

                int batchSize = 10000;
                long offset   = 0;

                // Paging is by offset over rows ordered by id; the loop ends at the first empty
                // batch. For example, 25,000 matching rows give batches at offsets 0, 10000 and
                // 20000 (the last with 5,000 rows), and the query at 30000 returns nothing.
                // Setting is_split does not touch channels or path, so marked rows stay in the
                // filter and the offsets do not shift between batches.
                while (true)
                {
                    // Fetch a batch of local mono sounds
                    var soundsBatch = await ((elvezoContext)dataProvider.DBFactory.DbContext).Sound
                        .Where(s =>
                            s.channels == 1
                            && !s.path.StartsWith("http")
                            && !s.path.StartsWith("Encrypted")
                        )
                        .OrderBy(s => s.id)
                        .Skip((int)offset)
                        .Take(batchSize)
                        .Select(s => new
                        {
                            id       = s.id,
                            path     = s.path,
                            folder   = s.folder,
                            filename = s.filename,
                            channels = s.channels,
                        })
                        .ToListAsync();

                    // An empty batch is the only way out of the loop apart from an exception.
                    if (soundsBatch.Count == 0)
                        break;

                    // Detect split files and collect their ids
                    var splitIds = new List<long?>();

                    foreach (var sound in soundsBatch)
                    {
                        // On macOS the stored path is used as the file location; elsewhere the
                        // location is rebuilt from the folder and filename columns.
                        string absolutePath = sound.path;

                        if (!Utils.IsMacOS())
                            absolutePath = Path.Combine(sound.folder, sound.filename);

                        // A result of zero or more counts as a split file; a negative result
                        // leaves the sound unmarked.
                        int splitPairIndex = DetectSplitFileService.IsSplitFile(absolutePath, (int)sound.channels);

                        if (splitPairIndex >= 0)
                        {
                            splitIds.Add(sound.id);
                        }
                    }

                    // Flush this batch as its own transaction
                    if (splitIds.Count > 0)
                    {
                        // Each batch commits on its own, even when an update throws, so the split
                        // marks written before the error stay in the database.
                        dataProvider.BeginTransaction();
                        // The ids are updated one at a time with a parameterised statement, so
                        // each id is passed as a value rather than spliced into the SQL text.
                        try
                        {
                            foreach (var id in splitIds)
                                await dataProvider.DBFactory.DbContext.Database.ExecuteSqlRawAsync("UPDATE sound SET is_split = -3 WHERE id = {0}", id);
                        }
                        finally
                        {
                            dataProvider.CommitTransaction();
                        }
                    }

                    // The offset always advances by the full batch size, even when the batch was
                    // short; the next query then comes back empty and ends the loop.
                    offset += batchSize;
                }

                // UI state is restored here when every batch succeeded; if anything throws, the
                // catch below logs the error and restores the same UI state.
                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                {
                    HideProgressDialog();
                    IsProcessingOldDB = false;
                    NodeTreeViewModel.Instance.ReloadNodeTree(IsNewCreateDB);
                    ResultsViewModel.Instance.DoSearchWhenOpenDB();
                });
            }
            catch (Exception ex)
            {
                // Only the exception message is logged. The UI is then restored exactly as on
                // success, so the node tree reload and the opening search still run after a
                // failure.
                Utils.LogWrite(LogEventType.Error, ex.Message);
                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                {
                    HideProgressDialog();
                    IsProcessingOldDB = false;
                    NodeTreeViewModel.Instance.ReloadNodeTree(IsNewCreateDB);
                    ResultsViewModel.Instance.DoSearchWhenOpenDB();
                });
            }
        }

        /// <summary>
        /// Searches the folder for the missing split files and relinks them
        /// </summary>
        private void RelinkSplitFiles(SoundViewModel svm, string folder)
        {
            bool              isCancelled = false;

            // Execute contains no await of its own, so the whole folder search below runs
            // synchronously on the thread that called RelinkSplitFiles; the awaits occur only
            // inside Execute2 and the dialog lambda.
            async void Execute()
            {
                List<SoundViewModel> splitFiles = svm.SplitSounds;
                // Both dictionaries are keyed by split sound and hold the new values already in
                // the database format; they are filled during the search and applied in Execute2.
                Dictionary<SoundViewModel, string> svmPaths = new Dictionary<SoundViewModel, string>();
                Dictionary<SoundViewModel, string> svmFolders = new Dictionary<SoundViewModel, string>();
                List<string> oldPaths = new List<string>();
                List<string> newPaths = new List<string>();
                List<SoundViewModel> existingFiles = new List<SoundViewModel>();
                // This ends up as the directory of the last split file matched, and the parent
                // sound is moved there.
                string newFolder = "";

                // Execute2 runs only after the user confirms. It first applies the collected paths
                // to the matched splits, then moves the parent sound, then persists the splits and
                // finally the parent.
                async void Execute2()
                {
                    try
                    {
                        foreach (var split in existingFiles)
                        {
                            split.path   = svmPaths[split];
                            split.folder = svmFolders[split];
                        }

                        if (Utils.IsMacOS())
                        {
                            // The parent keeps its own file name but takes the directory of the
                            // last matched split. On macOS the folder gets the "<Mac Volume>"
                            // prefix, with forward slashes turned into backslashes.
                            svm.path   = Path.Combine(newFolder, Path.GetFileName(svm.path));
                            svm.folder = "<Mac Volume>" + newFolder.Replace("/", "\\");
                        }
                        else
                        {
                            svm.folder = newFolder;
                            string newPath  = svm.GetFullPath();
                            // The drive root is rewritten into a "<PC …>" token and backslashes
                            // become forward slashes. For example, "D:\Audio\a.wav" has root
                            // "D:\", which becomes "D:" and then "<PC D:>", giving "<PC
                            // D:>/Audio/a.wav".
                            svm.path   = newPath.Replace(Path.GetPathRoot(newPath).Replace("\\", ""), "<PC " + Path.GetPathRoot(newPath).Replace("\\", "")+">").Replace("\\","/");
                        }

                        IDBProvider dataProvider = ((App)Application.Current).GetDBProvider();

                        foreach (var split in existingFiles)
                        {
                            // The splits are written before the parent. If one update throws, the
                            // catch reports the error and the success message below is skipped.
                            await dataProvider.OnUpdateSound(split.Model);
                        }

                        await dataProvider.OnUpdateSound(svm.Model);
                    }
                    catch (Exception ex)
                    { 
                        Utils.LogWrite(LogEventType.Error, ex.Message);
                        Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                        {
                            HideProgressDialog();
                            Utils.ShowInfoMessage(LogEventType.Error, "Split Files NOT Relinked:", ex.Message);
                        });
                        return;
                    }

                    // This success message is shown only when the updates above did not throw.
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        HideProgressDialog();
                        Utils.ShowInfoMessage(LogEventType.Success, "Split Files Relinked:", "All split files reliked successfully.");
                        ResultsViewModel.Instance.FillDetailsPanel(svm, true);
                        dgdGlobalRowChanged(null);
                    });
                }

                try
                {
                    foreach (var split in splitFiles)
                    {
                        // oldPaths gets an entry for every split sound, but newPaths only for
                        // those that are found, so the two lists in the confirmation question can
                        // differ in length.
                        oldPaths.Add(split.GetFullPath());

                        // On macOS the name to look for comes from the stored path; elsewhere it
                        // comes from the filename field.
                        string fileName  = Utils.IsMacOS() ? Path.GetFileName(split.path) : split.filename;
                        var dir = new DirectoryInfo(folder);
                        var opts = new EnumerationOptions
                        {
                            RecurseSubdirectories = true,
                            IgnoreInaccessible    = true
                        };

                        // Every split file starts a fresh recursive walk of the chosen folder and
                        // all its subfolders, skipping directories that cannot be read.
                        var files = dir.EnumerateFiles("*.*", opts);

                        if (files != null && files.Any())
                        {
                            foreach (var file in files)
                            {
                                if (isCancelled)
                                {
                                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                                    {
                                        HideProgressDialog();
                                        Utils.ShowInfoMessage(LogEventType.Information, "Relinking Cancelled:", "Checking for ophaned split files aborted.");
                                    });

                                    return;
                                }


                                // Names are compared case-insensitively, and the first match found
                                // ends the search for this split file.
                                if (Path.GetFileName(file.FullName).ToLower() == fileName.ToLower())
                                {
                                    if (Utils.IsMacOS())
                                    {
                                        // Dictionary.Add throws if the same split sound appears
                                        // twice in SplitSounds. The empty catch below then ends
                                        // the search, keeping the matches gathered so far.
                                        svmPaths.Add(split, file.FullName);
                                        svmFolders.Add(split, ("<Mac Volume>" + file.DirectoryName).Replace("/","\\"));
                                    }
                                    else
                                    {
                                        string newPath = file.FullName;
                                        svmFolders.Add(split, Path.GetDirectoryName(newPath));
                                        // This uses the same root-to-"<PC …>" conversion as the
                                        // parent path in Execute2.
                                        svmPaths.Add(split, newPath.Replace(Path.GetPathRoot(newPath).Replace("\\", ""),"<PC " + Path.GetPathRoot(newPath).Replace("\\", "")+">").Replace("\\","/"));
                                    }

                                    existingFiles.Add(split);

                                    newPaths.Add(file.FullName);
                                    newFolder = Path.GetDirectoryName(file.FullName);
                                    break;
                                }
                            }
                        }
                    }
                }
                catch
                { 
                
                }

                // Any match at all leads to the confirmation question. A search with no matches,
                // including one cut short by an exception, shows the not-found warning instead.
                if (existingFiles.Count > 0)
                {
                    Scheduler.Schedule(RxApp.MainThreadScheduler, async () =>
                    {
                        HideProgressDialog();

                        // The progress dialog is hidden before the question. If the user declines,
                        // nothing further happens and no paths are changed.
                        ContentDialogResult result = await Utils.ShowQuestion("Relink the Missing file to this found Candidate?", "Old Path: " + Environment.NewLine +
                            string.Join(Environment.NewLine, oldPaths.Select(p => $"'{p}'")) + Environment.NewLine + Environment.NewLine + "New Path: " +
                            Environment.NewLine + string.Join(Environment.NewLine, newPaths.Select(p => $"'{p}'")), false);

                        if (result == ContentDialogResult.Primary)
                        {
                            ShowProgressDialog("Relinking the Missing Split Files", "Please Wait...", "");

                            // The database updates are moved to the task pool so the UI thread
                            // stays free while the new progress dialog is shown.
                            Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
                            {
                                Execute2();
                            });
                        }
                    });
                }
                else
                {
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        HideProgressDialog();
                        Utils.ShowInfoMessage(LogEventType.Warning, "Split Files NOT Found:", $"Can NOT find any split file matching candidants in the selected folder of subfolders." + Environment.NewLine + folder);
                    });
                }
            }

            Execute();
        }

        private void AddTagRows(GroupItem groupItem, List<SoundViewModel> selectedSounds)
        {
            async void Execute()
            {
                // A single collection is reused for every sound; it is cleared and refilled with
                // just the one group item each time.
                IDBProvider dataProvider = ((App)Application.Current).GetDBProvider();
                ObservableCollection<GroupItem> items = new ObservableCollection<GroupItem>();

                foreach (var sound in selectedSounds)
                {
                    items.Clear();
                    items.Add(groupItem);
                    string tags = dataProvider.GetManyTagsBySoundId(sound.Id);

                    // A sound with no tags gets the group item directly. Otherwise GetNewTags
                    // decides, and the tag is added only when it returns a non-blank result.
                    if (string.IsNullOrEmpty(tags))
                    {
                        dataProvider.AddTag(items, sound.Id);
                    }
                    else
                    {
                        string? newTags = dataProvider.GetNewTags(items, tags, sound.Id);

                        if (!string.IsNullOrWhiteSpace(newTags))
                            dataProvider.AddTag(items, sound.Id);
                    }
                }

                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                {
                    // The in-memory group lists are updated on the UI thread after all database
                    // writes, and the Contains check prevents adding the same group twice to a
                    // sound.
                    foreach (SoundViewModel sound in selectedSounds)
                    {
                        if (!sound.GroupItems.Contains(groupItem))
                            sound.GroupItems.Add(groupItem);
                    }

                    HideProgressDialog();
                });
            }

            Schedule(Execute);
        }
        #endregion
    }
}

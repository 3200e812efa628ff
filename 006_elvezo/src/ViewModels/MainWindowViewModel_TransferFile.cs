/*
 * Moves sounds into library categories and copies tagged sounds into a transfer.
 * OpenMoveDialogAsync asks for a category, waits for cloud sync, validates the folder and queues
 * each new WAV. CopyFile gathers tag models from the tag list, a multi-selection or one selected
 * sound, downloads cloud placeholders first and calls itself again with the survivors, then after
 * the delete prompt prepares each model, fills TransferModels and hands the prepared list to a
 * background task. That task runs CopyFileToTransferPath per model, which sets Location,
 * SubLocation and export path and passes the clone to TransferViewModel, then schedules
 * ProcessFileCopyQueue on the main thread.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using elvezo.Database;
using elvezo.FileHandler;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Theme.UI.Controls;
using elvezo.Themes;
using elvezo.Tools;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;
using FluentAvalonia.UI.Controls;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Threading;
using System.Threading.Tasks;
using static elvezo.Themes.StaticResourcesKey;

namespace elvezo.ViewModels;

public partial class MainWindowViewModel : ReactiveObject
{
    /// <summary>
    /// Shows the move dialog; unless OK is pressed nothing is moved. It then waits for a cloud
    /// placeholder to become a local file, validates the chosen category folder and queues every
    /// WAV not yet in the library, showing the count once queued writes finish.
    /// </summary>
    private async Task OpenMoveDialogAsync()
    {
        // The dialog opens prefilled with the selected sound's category and subcategory and an
        // empty description; tapping the overlay does not close it.
        var dialog = new MoveDialog
        {
            TitleText = TranslationSrc.Get("MoveDialog_Title"),
            CategoryText = TranslationSrc.Get("MoveDialog_Category"),
            SubCategoryText = TranslationSrc.Get("MoveDialog_SubCategory"),
            DescriptionText = TranslationSrc.Get("MoveDialog_Description"),
            OKText = TranslationSrc.Get("MoveDialog_OK"),
            CancelText = TranslationSrc.Get("MoveDialog_Cancel"),
            CancelOnOverlayTapped = false,
            IsDarkMode = AppSettings.CurrentTheme.Key == StaticResourcesKey.ThemeDark,
            Category = ResultsViewModel.Instance.SelectedSound.Category,
            SubCategory = ResultsViewModel.Instance.SelectedSound.SubCategory,
            Description = "",
        };
        // Each time one of the dialog's text boxes loses focus, the move dialog translations are
        // applied to it again.
        dialog.TextBoxLostFocus += (sender, e) => TranslationSrc.LoadMoveDialogTranslations(dialog);
        if (await dialog.ShowAsync() != FluentAvalonia.UI.Controls.ContentDialogResult.Primary) return;

        // The awaited _searchPathFileInCloudTask gives a (found, result) pair: not found or a
        // cancellation ends the move, while any other exception is only logged as a warning and
        // the move goes on.
        ResultsViewModel.Instance.HandleCloudFilePath(ResultsViewModel.Instance.SelectedSound.FilePath, false, false);

        // If cloud file placeholder, need to wait while file writes to local file path
        try
        {
            var (found, result) = await _searchPathFileInCloudTask;
            if (!found) return;
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            Utils.LogWrite(LogEventType.Warning, "Cloud file sync completed with error (continuing): " + ex.Message);
        }

        // The values are read after the dialog has closed, so they hold whatever the user typed,
        // not the prefilled values if those were changed.
        var category = dialog.Category;
        var subCategory = dialog.SubCategory;
        var description = dialog.Description;

        var filesToTransfer = new List<FileInfo>();
        // A directory contributes the files matching *.WAV directly inside it, without subfolders;
        // an existing file contributes itself; any other path leaves the list empty and the move
        // ends.
        if (Directory.Exists(ResultsViewModel.Instance.SelectedSound.FilePath))
        {
            var info = new DirectoryInfo(ResultsViewModel.Instance.SelectedSound.FilePath);
            filesToTransfer.AddRange(info.GetFiles("*.WAV"));
        }
        else if (File.Exists(ResultsViewModel.Instance.SelectedSound.FilePath))
        {
            filesToTransfer.Add(new FileInfo(ResultsViewModel.Instance.SelectedSound.FilePath));
        }

        if (filesToTransfer.Count == 0) return;

        // Validate category directory and fix if needed before proceeding
        var viewModel = this;
        // On a failed first check the category and subcategory are replaced by the names selected
        // in CurrentDatabase, or empty strings when nothing is selected, and checked once more. A
        // second failure posts an error notification on the UI thread, clears SelectedSounds and
        // stops before any file is queued.
        if (!await DoValidateCategoryDir(category!, subCategory!))
        {
            // Retry with fixed category directory path
            category = viewModel.CurrentDatabase.SelectedCategory?.Name ?? "";
            subCategory = viewModel.CurrentDatabase.SelectedSubCategory?.Name ?? "";

            // Re-validate after fix
            if (!await DoValidateCategoryDir(category!, subCategory!))
            {
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                    viewModel.AddErrorNotification("Validation Error", "Unable to validate folder names", ""));

                // Reset and bail out
                ResultsViewModel.Instance.SelectedSounds = null;
                return;
            }
        }

        var fileListCount = 0;
        foreach (var file in filesToTransfer)
        {
            // Files whose name is already in the library are skipped and not counted.
            if (TransferViewModel.Instance.LibraryDatabaseSource!.GetLibraryFileExists(file.Name, false)) continue;

            // A null file from CheckCreateValidFile aborts the whole move only when its message
            // contains DoExceptionMessage; any other null result just skips this file.
            var (checkFile, result) = await viewModel.CheckCreateValidFile(file.FullName, category!, subCategory!);

            if (checkFile == null)
            {
                // error - abort from the current move
                if (result.Contains(StaticResourcesKey.DoExceptionMessage)) return;
            }
            else
            {
                try
                {
                    // fileListCount grows only when queuing did not throw. Example: three WAVs,
                    // one already in the library and one rejected without the exception message,
                    // give a count of 1.
                    viewModel.StartWriteFileTask(file, category!, subCategory!, description, 0); // starts queuing process
                    await Task.Delay(AppSettings.DefaultDelay);
                    fileListCount++;
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Error, $"Error occurred while queuing the file: {file.Name}. " + ex.Message);
                }
            }
        }

        // Wait for the upload tasks then show info
        if (fileListCount > 0 && viewModel._completedProTask != null)
        {
            try
            {
                // Any exception from _completedProTask is swallowed here, so the done dialog still
                // shows the number of queued files. The dialog appears only when at least one file
                // was queued and a pending task exists.
                await viewModel._completedProTask;   // <- this is not blocking the UI
            }
            catch { }

            // Wait - show the count AFTER move is done
            await Utils.ShowTransferDoneInfoDialogAsync(StaticResourcesKey.BEAR_TRANSFERRED, fileListCount);
        }
    }

    /// <summary>
    /// A null selectedTagModels means the list is built from the UI; a non-null list, as passed on
    /// re-entry after a cloud download, is used as it stands. The cancellation source lives in the
    /// shared field so the Cancel button on the download info bar can reach it.
    /// </summary>
    public async Task CopyFile(List<TagModel>? selectedTagModels, Action? completedAction, bool bFromTagList)
    {
        _cloudTransferCancellationSource = new CancellationTokenSource();
        var ct = _cloudTransferCancellationSource.Token;

        if (selectedTagModels == null)
        {
            selectedTagModels = new List<TagModel>();
            // With bFromTagList set but no selected items, the code falls through to the results
            // selection instead, using SelectedSounds first and SelectedSound only when no
            // multi-selection exists.
            if (bFromTagList && TagListViewModel.Instance.SelectedItems != null)
            {
                foreach (var item in TagListViewModel.Instance.SelectedItems)
                {
                    if (item is TagModel tagModel)
                    {
                        int index = TagListViewModel.Instance.TagModels.IndexOf(tagModel);
                        if (index >= 0)
                        {
                            // Example: the third tag in TagModels (index 2) gets TvNumber "003".
                            tagModel.TvNumber = (index + 1).ToString().PadLeft(3, '0');
                        }

                        if (tagModel.ExecuteTag.SoundDB != null)
                        {
                            tagModel.SoundPath = tagModel.ExecuteTag.SoundDB.SoundName;
                        }

                        selectedTagModels.Add(tagModel);
                    }
                }
            }
            else
            {
                if (ResultsViewModel.Instance.SelectedSounds != null)
                {
                    // The tag models are built from the multi-selection and then
                    // TransferPropertiesFrom is applied with the same sounds.
                    selectedTagModels.AddRange(TagListViewModel.TagModelsFromSounds(ResultsViewModel.Instance.SelectedSounds));
                    selectedTagModels.TransferPropertiesFrom(ResultsViewModel.Instance.SelectedSounds);
                }
                else if (ResultsViewModel.Instance.SelectedSound != null)
                {
                    // The description from the first VCF_DescriptionResults entry with the sound's
                    // Id wins over the sound's own, and it is written back onto the sound before
                    // TagModelFromSound runs.
                    var descriptions = VCF_DescriptionResults.Instance.Results.ToArray();
                    var sound = ResultsViewModel.Instance.SelectedSound;
                    var description = descriptions.FirstOrDefault(x => x.SoundId == sound.Id)?.Description ?? sound.Description;
                    sound.Description = description;

                    var tagModel = TagListViewModel.TagModelFromSound(sound);

                    // The cue from VCF_OtherResults replaces the tag's cue only when it is
                    // non-empty and the sound's own cue is "positioned".
                    if (!string.IsNullOrEmpty(VCF_OtherResults.Instance.Cue) && sound.Cue == "positioned")
                        tagModel.Cue = VCF_OtherResults.Instance.Cue;

                    selectedTagModels.Add(tagModel);
                }
            }
        }

        var infoBar = new BHInfoBar()
        {
            IsOpen = true,
            IsClosable = false,
            Title = TranslationSrc.Get("InfoBar_CloudDownloading"),
            Severity = MessageType.Warning
        };

        // Check for cloud files and download them first
        var cloudFiles = CloudHandlerHelper.GetCloudFiles(selectedTagModels);
        if (cloudFiles.Count > 0)
        {
            // The Cancel button cancels the shared source whose token is passed to the download;
            // the ?. turns later clicks into no-ops once the field is cleared.
            infoBar.ActionButton = new Button
            {
                Content = "Cancel",
                Command = ReactiveCommand.Create(() => _cloudTransferCancellationSource?.Cancel())
            };

            Utils.MainInfoBar.Children.Add(infoBar);

            var reenter = false;

            try
            {
                // On the UI thread, failed items are removed from the list. If any item remains
                // the method re-enters with the shorter list; if none remain, a failure mark is
                // set and nothing is copied.
                var (success, failedTagModels) = await DownloadCloudFilesForTransfer(cloudFiles, infoBar, ct);

                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    infoBar.Hide();

                    if (failedTagModels.Count > 0)
                    {
                        if (selectedTagModels != null)
                        {
                            foreach (var tm in failedTagModels)
                            {
                                selectedTagModels.Remove(tm);
                            }
                        }
                    }

                    if (selectedTagModels != null && selectedTagModels.Count > 0)
                    {
                        if (failedTagModels.Count > 0)
                        {
                            Utils.DeepLogWrite($"Skipped {failedTagModels.Count} failed cloud file(s), proceeding with {selectedTagModels.Count} remaining file(s)");
                        }
                        // Re-entry passes a non-null list, so the selection is not rebuilt and
                        // only the surviving items are copied. It runs once this call's download
                        // state is released.
                        reenter = true;
                    }
                    else
                    {
                        Utils.SetMark("Cloud Download Failed");
                    }
                });
            }
            catch (OperationCanceledException)
            {
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    infoBar.Hide();
                    Utils.SetMark("Cloud Download Cancelled");
                });
                return;
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "Cloud download error: " + ex.Message);
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    infoBar.Hide();
                    Utils.SetMark("Cloud Download Failed");
                });
                return;
            }
            finally
            {
                // Disposal happens before the re-entry below, so the re-entered call starts with
                // its own new source.
                _cloudTransferCancellationSource?.Dispose();
                _cloudTransferCancellationSource = null;
            }
            if (reenter)
            {
                // The re-entry is started through the UI-thread dispatcher with the already built
                // list and the same flags.
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => CopyFile(selectedTagModels, completedAction, bFromTagList));
            }
            // The cloud branch always ends here, so copying happens only in a call that found no
            // cloud files.
            return;
        }

        // isDBRename is set from RenameSelectedFile; a null value there stops preparing further
        // items.
        bool? isDBRename = null;

        // some cleanup: remove other files from before
        var bHMessageBox = new BHMessageBox();
        // The prompt asks whether to delete old files from the transfer path, and only a Primary
        // answer leads on to the copy.
        bHMessageBox.ShowInfoMessage(TranslationSrc.Get("Copy_MessageDeleteOld"),
                                     TranslationSrc.Get("Copy_CaptionDeleteOld"),
                                     (int)MessageType.Warning,
                                     true,
                                     new Avalonia.Size(420, 180),
                                     new Avalonia.Point(470, ActualHeight + 30));

        // Declining the prompt skips the copy entirely: a tag-list selection is cleared and a
        // non-empty TagModels is replaced by an empty collection, files are renamed to match the
        // database, and each selected sound is checked.
        if (await bHMessageBox.WaitAnswer() != FluentAvalonia.UI.Controls.ContentDialogResult.Primary)
        {
            if (bFromTagList)
            {
                TagListViewModel.Instance.SelectedItems = null;
                if (TagListViewModel.Instance.TagModels.Count > 0)
                {
                    TagListViewModel.Instance.TagModels = new System.Collections.ObjectModel.ObservableCollection<TagModel>();
                }
            }

            await RenameFilesAccordingToDB(selectedTagModels);

            if (ResultsViewModel.Instance.SelectedSounds != null)
            {
                foreach (var soundModel in ResultsViewModel.Instance.SelectedSounds)
                {
                    CheckThrowFalseFile(soundModel);
                }
            }
            return;
        }

        var checkIfUseDB = CheckIfUseDB();

        // This first TransferInfo serves only DeleteFilesFromTransferPath; the copy itself uses
        // the one returned by InitTransferInfo.
        TransferInfo transferInfo = new TransferInfo(0, checkIfUseDB, false);

        DeleteFilesFromTransferPath(transferInfo);

        transferInfo = InitTransferInfo(false);

        if (transferInfo.infoBar != null)
        {
            // Cancelling the copy stops the writer, empties the queue, clears IsTransfering, hides
            // the bar and sets a mark, all through the transferInfo captured here.
            transferInfo.infoBar.ActionButton = new Button
            {
                Content = "Cancel",
                Command = ReactiveCommand.Create(() =>
                {
                    transferInfo.writer.CancelWrite();
                    transferInfo.filesToTransfer?.Clear();
                    IsTransfering = false;
                    transferInfo.infoBar?.Hide();
                    Utils.SetMark("Copy Cancelled");
                })
            };
        }

        var viewModel = this;
        // count starts at 1 and is passed to RenameSelectedFile. selectedRow is a view-model field
        // that is not reset here, so rows carry on from its current value.
        var count = 1;

        var preparedTagModels = new List<TagModel>();

        // The loop runs over a ToList snapshot of the selection, and every later step works on the
        // model returned by CloneExecuteTag with CurrentDatabase.
        foreach (var item in selectedTagModels.ToList())
        {
            TagModel tagModel = item.CloneExecuteTag(CurrentDatabase);

            // For AMR or EAX property set types the file is looked up in the unencrypted temp
            // folder under Location and, when set, SubLocation. Example: Location "A", SubLocation
            // "B", tag file name "x" and extension ".wav" give TempNoEncryptPath/A/B/x.wav. A
            // missing temp file drops the item, and a matching library record replaces SoundDB.
            if (tagModel.DataType.ToLower().Contains(StaticResourcesKey.AMR) || tagModel.DataType.ToLower().Contains(StaticResourcesKey.EAXPropertySet))
            {
                var wavFileName = TagListViewModel.GetTagFileName(tagModel);
                var ext = Path.GetExtension(tagModel.ExecuteTag.SoundDB.PathDisplay);
                var location = Utils.NormalizePathSlashesPlatform(tagModel.Location);
                if (!string.IsNullOrEmpty(tagModel.SubLocation))
                    location = Path.Combine(Utils.NormalizePathSlashesPlatform(location), Utils.NormalizePathSlashesPlatform(tagModel.SubLocation));
                var tempPath = Path.Combine(AppSettings.TempNoEncryptPath, location, wavFileName + ext);

                if (!File.Exists(tempPath)) continue;

                var tempSoundDB = TransferViewModel.Instance.LibraryDatabaseSource!.GetSoundDBByPath(tempPath);
                if (tempSoundDB != null) tagModel.ExecuteTag.SoundDB = tempSoundDB;
            }
            else if (tagModel.DataType.ToUpper().Contains(StaticResourcesKey.PROJECTX))
            {
                var projName = tagModel.Filename;
                var location = Utils.NormalizePathSlashesPlatform(tagModel.Location);
                var tempPath = Path.Combine(AppSettings.TempNoEncryptPath, location, projName);
                var tempSoundDB = TransferViewModel.Instance.LibraryDatabaseSource!.GetSoundDBByPath(tempPath);
                if (tempSoundDB != null) tagModel.ExecuteTag.SoundDB = tempSoundDB;

                var projContentLocation = Path.Combine(AppSettings.TempNoEncryptPath, location, "Contents");
                if (Directory.Exists(projContentLocation))
                {
                    tempPath = Path.Combine(projContentLocation, tagModel.Filename);
                    tempSoundDB = TransferViewModel.Instance.LibraryDatabaseSource!.GetSoundDBByPath(tempPath);
                    if (tempSoundDB != null) tagModel.ExecuteTag.SoundDB = tempSoundDB;
                }
            }

            if (tagModel.ExecuteTag.SoundDB != null)
            {
                tagModel.SoundPath = tagModel.ExecuteTag.SoundDB.SoundName;
            }

            // Items without a SoundDB are skipped. Hidden and temp paths are skipped
            // without advancing count or selectedRow.
            if (tagModel.ExecuteTag.SoundDB == null) continue;
            // Hidden-file and temp-directory paths are checked against SoundDB.PathDisplay, not
            // against the tag's own path.
            if (BroadcastWaveFile.IsWindowsHiddenFile(tagModel.ExecuteTag.SoundDB!.PathDisplay!)) continue;
            if (BroadcastWaveFile.IsUnderWindowsHiddenDirectory(tagModel.ExecuteTag.SoundDB!.PathDisplay!)) continue;
            if (BroadcastWaveFile.IsUnderMacOSTempDirectory(tagModel.ExecuteTag.SoundDB!.PathDisplay!)) continue;

            // With a multi-selection, the normal view may prompt a rename. A null result breaks
            // the loop and leaves later items unprepared, while false lets the loop go on. In the
            // dynamic links view the model is added to myTagList_ref instead.
            if (ResultsViewModel.Instance.SelectedSounds != null)
            {
                if (!AppSettings.IsDynamicLinksView)
                {
                    isDBRename = await RenameSelectedFile(count, tagModel);
                    if (isDBRename == null) break;
                }
                else if (tagModel.ExecuteTag.SoundDB != null)
                {
                    myTagList_ref.TagModels.Add(tagModel);
                }
            }
            else if (string.IsNullOrEmpty(VCF_OtherResults.Instance.Location))
            {
                if (ResultsViewModel.Instance.SelectedSound != null)
                {
                    // With a single selection and no location in VCF_OtherResults, the path is
                    // split into its parts so the file can be renamed to the selected category.
                    TransferViewModel.Instance.LibraryDatabaseSource!.GetFileParts(tagModel.ExecuteTag.SoundDB!.PathDisplay!,
                        out string parentFilePath,
                        out string category,
                        out string subCategory,
                        out string bextOriginationDate,
                        out string fileName,
                        out string recId,
                        out int soundId);

                    // change db filename from right click on results
                    // only if single selection - selectedSound is not null
                    CheckRenameFileToSelectedCategory(category, subCategory, recId, soundId, fileName);
                }
            }

            // Save Selected Row in the Taglist for use in the transfer dialog
            tagModel.SelectRowIndex = new IndexPath(viewModel.selectedRow);
            // Only models that passed every check reach the background copy below.
            preparedTagModels.Add(tagModel);
            count++;
            viewModel.selectedRow++;
        }

        // The transfer collection is built from selectedTagModels with the same checkIfUseDB flag,
        // and TransferModels becomes a new ObservableCollection over its result.
        TransferInfo.Instance.InitTransferInfoCollection(selectedTagModels, checkIfUseDB);

        viewModel.TransferModels = new ObservableCollection<TransferModel>(TransferInfo.Instance.TransferModels);

        // An empty collection ends the method without invoking completedAction or starting the
        // copy.
        if (viewModel.TransferModels.Count == 0)
        {
            return;
        }

        viewModel.selectedIndex = 0;

        // completedAction runs before any file is copied, since copying only starts in the
        // background task below.
        completedAction?.Invoke();

        // The task is not awaited. A failing item is logged and the loop moves to the next one.
        // After all items IsTransfering is set, nfilesToTransfer takes the queued count, and
        // ProcessFileCopyQueue is scheduled on the main-thread scheduler.
        _ = Task.Run(() =>
        {
            foreach (var tagModel in preparedTagModels)
            {
                try
                {
                    CopyFileToTransferPath(tagModel, transferInfo);
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Error, "Error occurred while copying to the transfer path. " + ex.Message);
                }
                count++;
            }

            IsTransfering = true;
            transferInfo.nfilesToTransfer = transferInfo.filesToTransfer.Count;

            Scheduler.Schedule(RxApp.MainThreadScheduler, () => ProcessFileCopyQueue(transferInfo));
        });
    }

    /// <summary>
    /// Returns true when the file is missing, its name already matches, the user declines, or the
    /// rename succeeds. Returns false when the database rename fails, which also clears
    /// SelectedSounds. Returns null for a hidden or temp path found after the user confirmed, and
    /// the caller stops its loop on null.
    /// </summary>
    private async Task<bool?> RenameSelectedFile(int count, TagModel tagModel)
    {
        if (File.Exists(tagModel.ExecuteTag.SoundDB!.PathDisplay))
        {
            // The stored file name without extension is compared to the tag's Filename. Example:
            // "a.wav" against Filename "b" prompts with "( a --> b )".
            var fileName1 = Path.GetFileNameWithoutExtension(tagModel.ExecuteTag.SoundDB.PathDisplay);

            if (fileName1 != tagModel.Filename)
            {
                var messageBox = new BHMessageBox();
                var res = await messageBox.ShowInfoMessage(TranslationSrc.Get("Copy_CaptionRenameDB"),
                                                     "( " + fileName1 + " --> " + tagModel.Filename + " )",
                                                      (int)MessageType.Warning,
                                                     true,
                                                     new Avalonia.Size(420, 180),
                                                     new Avalonia.Point(470, ActualHeight + 60));

                // The answer is taken from WaitAnswer, not from the value ShowInfoMessage
                // returned.
                if (await messageBox.WaitAnswer() != FluentAvalonia.UI.Controls.ContentDialogResult.Primary)
                {
                    return true;
                }

                if (BroadcastWaveFile.IsWindowsHiddenFile(tagModel.ExecuteTag.SoundDB.PathDisplay!)) return null;
                if (BroadcastWaveFile.IsUnderWindowsHiddenDirectory(tagModel.ExecuteTag.SoundDB!.PathDisplay!)) return null;
                if (BroadcastWaveFile.IsUnderMacOSTempDirectory(tagModel.ExecuteTag.SoundDB!.PathDisplay!)) return null;

                if (TransferViewModel.Instance.LibraryDatabaseSource!.RenameDBFile(tagModel.ExecuteTag.SoundDB.PathDisplay!, tagModel.Filename, tagModel.ExecuteTag.SoundDB.SoundID))
                {
                    // SoundName follows the new name, so the SoundPath later read from it shows
                    // the renamed file.
                    tagModel.ExecuteTag.SoundDB.SoundName = tagModel.Filename; // Update SoundName as well
                    return true;
                }
                else
                {
                    ResultsViewModel.Instance.SelectedSounds?.Clear();
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Builds the transfer model for one tag, works out its Location, SubLocation and export path,
    /// adds it to transferInfo.filesToTransfer if it is not already there, and passes it to
    /// TransferViewModel.TransferFile. It runs on the background task started by CopyFile and reads
    /// the selectedDB field for the sound and music roots.
    /// </summary>
    public void CopyFileToTransferPath(TagModel tagModel, TransferInfo transferInfo)
    {
        // Two models come from CloneExecuteDBTag, one with the sound location and one with the
        // music location; the first is the one carried through the rest of the method.
        TagModel modifiedTagModel = tagModel.ExecuteTag.SoundDB?.CloneExecuteDBTag(selectedDB, selectedDB.SoundLocation)!;

        if (tagModel.ExecuteTag.SoundDB != null)
        {
            modifiedTagModel.SoundPath = tagModel.ExecuteTag.SoundDB.SoundName;
        }

        TagModel modifiedTagModel1 = tagModel.ExecuteTag.SoundDB?.CloneExecuteDBTag(selectedDB, selectedDB.MusicLocation)!;

        try
        {
            // Path.Combine returns the second argument unchanged when it is rooted. Example: root
            // "/lib/snd" with "Doors/x.wav" gives "/lib/snd/Doors/x.wav", while "/other/x.wav"
            // stays as it is. Exceptions from Combine, such as a null argument, are ignored and
            // leave PathDisplay as it was.
            modifiedTagModel.ExecuteTag.SoundDB!.PathDisplay = Path.Combine(selectedDB.SoundLocation, modifiedTagModel.ExecuteTag.SoundDB.PathDisplay!);
        }
        catch (Exception e)
        {
            /* Do nothing */
        }

        try
        {
            modifiedTagModel1.ExecuteTag.SoundDB!.PathDisplay = Path.Combine(selectedDB.MusicLocation, modifiedTagModel1.ExecuteTag.SoundDB.PathDisplay!);
        }
        catch (Exception e)
        {
            /* Do nothing */
        }

        // A record without a SoundName is renamed to its own category and subcategory before paths
        // are computed.
        if (modifiedTagModel.ExecuteTag.SoundDB!.SoundName == null)
        {
            CheckRenameFileToSelectedCategory(
                modifiedTagModel.ExecuteTag.SoundDB.Category!,
                modifiedTagModel.ExecuteTag.SoundDB.SubCategory!,
                modifiedTagModel.ExecuteTag.SoundDB.RecID!,
                modifiedTagModel.ExecuteTag.SoundDB.EntityID,
                modifiedTagModel.ExecuteTag.SoundDB.FileName!);
        }

        // In the dynamic links view the model has no folder placement and its SoundPath is the
        // bare SoundName.
        if (AppSettings.IsDynamicLinksView)
        {
            modifiedTagModel.Location = "";
            modifiedTagModel.SubLocation = "";
            modifiedTagModel.SoundPath = modifiedTagModel.ExecuteTag.SoundDB.SoundName;
        }
        else
        {
            // An empty Location falls back to the sound and music roots from AppSettings;
            // otherwise the model's Location is used for both.
            var soundLocation = modifiedTagModel.Location.IsNullOrEmpty() ? AppSettings.SoundLocation : modifiedTagModel.Location;
            var musicLocation = modifiedTagModel.Location.IsNullOrEmpty() ? AppSettings.MusicLocation : modifiedTagModel.Location;

            if (!modifiedTagModel.DataType.Contains(PROJECTX))
            {
                // With the database in use, MUS and AMR types go under the music root and all
                // other types under the sound root; without it Location keeps its value.
                if (transferInfo.isUseDB)
                {
                    if (modifiedTagModel.DataType.Contains(MUS) || modifiedTagModel.DataType.Contains(AMR))
                    {
                        modifiedTagModel.Location = Utils.NormalizePathPlatform(musicLocation!);
                    }
                    else
                    {
                        modifiedTagModel.Location = Utils.NormalizePathPlatform(soundLocation!);
                    }
                }

                TransferViewModel.Instance.LibraryDatabaseSource!.GetFileParts(
                    modifiedTagModel.ExecuteTag.SoundDB.PathDisplay ?? "",
                    out string parentFilePath,
                    out string category,
                    out string subCategory,
                    out string bextOriginationDate,
                    out string fileName,
                    out string recId,
                    out int soundId);

                // Category folders from the record win over those parsed from the path. Example:
                // Location "/snd", Category "Doors", SubCategory "Wood" give Location "/snd/Doors"
                // and SubLocation "Wood". When neither source has a category, Location is left as
                // it is.
                if (!string.IsNullOrEmpty(modifiedTagModel.ExecuteTag.SoundDB.Category) || !string.IsNullOrEmpty(modifiedTagModel.ExecuteTag.SoundDB.SubCategory))
                {
                    modifiedTagModel.Location = Path.Combine(Utils.NormalizePathPlatform(modifiedTagModel.Location), Utils.NormalizePathPlatform(modifiedTagModel.ExecuteTag.SoundDB.Category!));
                    modifiedTagModel.SubLocation = Utils.NormalizePathPlatform(modifiedTagModel.ExecuteTag.SoundDB.SubCategory!);
                }
                else if (!string.IsNullOrEmpty(category) || !string.IsNullOrEmpty(subCategory))
                {
                    modifiedTagModel.Location = Path.Combine(Utils.NormalizePathPlatform(modifiedTagModel.Location), Utils.NormalizePathPlatform(category));
                    modifiedTagModel.SubLocation = Utils.NormalizePathPlatform(subCategory);
                }
            }
            else
            {
                // PROJECTX models get the PROJECTX key as SoundPath, and outputFileName is
                // normalized in place through the ref argument.
                modifiedTagModel.SoundPath = StaticResourcesKey.PROJECTX;

                Utils.NormalizePath(ref transferInfo.outputFileName);

                if (transferInfo.isUseDB)
                {
                    modifiedTagModel.Location = Utils.NormalizePathPlatform(soundLocation!);
                }
                else // OLD
                {
                    modifiedTagModel.SubLocation = "Contents"; // is hard-coded behaviour in the flatbuffer.rs for PROJECTX

                    string fileLocation = Path.GetDirectoryName(transferInfo.outputFileName)!;
                    // The location is the text between the marker directory and DotPX in the
                    // output folder: start skips the marker and one separator, and end drops one
                    // character before DotPX. Example: marker at index 10 with length 5 and DotPX
                    // at 30 give start 16 and end 29, a 13-character slice. A missing marker or
                    // end before start leaves Location unchanged.
                    int startIndex = fileLocation.IndexOf(CommonConstants.SoundOrMusicDirectory);
                    int endIndex = fileLocation.IndexOf(StaticResourcesKey.DotPX);
                    int start = startIndex + CommonConstants.SoundOrMusicDirectory.Length + 1;
                    int end = endIndex - 1;

                    if (startIndex != -1 && endIndex != -1 && end >= start)
                    {
                        string locationStr = fileLocation.Substring(start, end - start);

                        Utils.NormalizePath(ref locationStr);

                        modifiedTagModel.Location = Path.Combine(Utils.NormalizePathPlatform(soundLocation!), Utils.NormalizePathPlatform(locationStr));
                    }
                }
            }
        }

        // The tag list supplies the default export path, and the PSE branch below may replace it.
        var exportPath = myTagList_ref.GetExportPath(modifiedTagModel);

        // A PSE file whose path contains neither the sound nor the music root of selectedDB is
        // copied into a temp export folder. That folder is
        // TempNoEncryptSaveTo/ApplicationGuid/TempExportTo when a save-to path is set, otherwise
        // tempNoEncryptPath, and it is created if missing.
        if (tagModel.DataType.ToLower().Trim().Contains(PSE))
        {
            // downloading the PSE file
            if (!modifiedTagModel.ExecuteTag.SoundDB.PathDisplay!.Contains(selectedDB.SoundLocation!) && !modifiedTagModel.ExecuteTag.SoundDB.PathDisplay.Contains(selectedDB.MusicLocation!))
            {
                string dialogInitialPath = tempNoEncryptPath;

                if (!string.IsNullOrEmpty(AppSettings.TempNoEncryptSaveTo)) dialogInitialPath = Path.Combine(AppSettings.TempNoEncryptSaveTo, ApplicationGuid + "/" + TempExportTo);

                if (!Directory.Exists(dialogInitialPath))
                {
                    Directory.CreateDirectory(dialogInitialPath);
                }

                // The parent of that folder is deleted with all its contents unless its name is
                // "temp" in any letter case or the path is not inside the temp GUID folder. An
                // IOException during the delete is ignored.
                var parentDir = Directory.GetParent(dialogInitialPath); // add "PSE" two folders deeper
                if (parentDir != null)
                {
                    string grandparentDirPath = parentDir.FullName;
                    string grandparentDirName = Path.GetFileName(grandparentDirPath); // this will be the .../{Temp}/{Guid} folder (or whatever user has it set to) or the upload location

                    // check the path is inside the {Temp}/{Guid} only and the grandparent folder is deleted for each transfer
                    if (grandparentDirName.ToLower() != "temp" && IsPathInsideTempGuid(dialogInitialPath))
                    {
                        if (Directory.Exists(grandparentDirPath))
                        {
                            try
                            {
                                Directory.Delete(grandparentDirPath, true); // removing built-up cruft in the old default folder
                            }
                            catch (System.IO.IOException e)
                            {
                            }
                        }
                    }
                }

                exportPath = Path.Combine(Utils.SetFolderPath(dialogInitialPath), tagModel.ExecuteTag.SoundDB.SoundName!);

                // A hidden or temp export path ends the method before the model is queued or
                // transferred.
                if (BroadcastWaveFile.IsWindowsHiddenFile(exportPath)) return;
                if (BroadcastWaveFile.IsUnderWindowsHiddenDirectory(exportPath)) return;
                if (BroadcastWaveFile.IsUnderMacOSTempDirectory(exportPath)) return;

                // Paths containing the BIN key are not copied, and an existing export file is
                // never overwritten.
                if (!tagModel.ExecuteTag.SoundDB.PathDisplay.ToLower().Contains(StaticResourcesKey.BIN))
                {
                    if (!File.Exists(exportPath))
                    {
                        Utils.CopyFile(tagModel.ExecuteTag.SoundDB.PathDisplay, exportPath);
                    }
                }
            }

            // SoundPath gets a trailing separator followed by the PSE copy text translated into
            // the transfer language.
            modifiedTagModel.SoundPath = Utils.NormalizePathTrailing(modifiedTagModel.SoundPath + "\\") + TranslationSrc.Get("PSE_SoundCopyTo", transferInfo.language);
        }

        // The Contains check keeps a model that is already queued, by the equality TagModel uses,
        // from being added twice.
        if (!transferInfo.filesToTransfer.Contains(modifiedTagModel))
        {
            transferInfo.filesToTransfer.Add(modifiedTagModel);
        }

        Utils.NormalizePath(ref exportPath);

        // The transfer receives the normalized export path together with the source, destination
        // and language held in transferInfo.
        TransferViewModel.Instance.TransferFile(modifiedTagModel, exportPath, transferInfo.sourcePath, transferInfo.destinationPath, transferInfo.language, 1);
    }

    /// <summary>
    /// Runs on the main thread when scheduled from CopyFile. It puts the transfer info bar into a
    /// cleared main info bar and copies the counters from TransferInfo.Instance into the view
    /// model. TransferStatusCount is added to and so grows across runs, while every other value is
    /// replaced. It then reloads the tag files for the transfer process and refreshes the checkbox
    /// value.
    /// </summary>
    public async Task ProcessFileCopyQueue(TransferInfo transferInfo)
    {
        if (transferInfo.infoBar != null)
        {
            Utils.ClearMainInfoBar();
            Utils.MainInfoBar.Children.Add(transferInfo.infoBar);
        }

        TransferCount = TransferInfo.Instance.TransferCount;
        TransferStatusCount += TransferInfo.Instance.TransferStatusCount;
        TransferCurrentLocation = TransferInfo.Instance.TransferCurrentLocation;
        TransferCurrentSoundPath = TransferInfo.Instance.TransferCurrentSoundPath;
        TransferCurrentMusicPath = TransferInfo.Instance.TransferCurrentMusicPath;
        TransferLastCheckSum = TransferInfo.Instance.TransferLastCheckSum;
        TransferLastClipId = TransferInfo.Instance.TransferLastClipId;
        TransferLastDateId = TransferInfo.Instance.TransferLastDateId;
        TransferLastOriginatorReference = TransferInfo.Instance.TransferLastOriginatorReference;
        TransferLogDate = TransferInfo.Instance.TransferLogDate;
        TransferDoneErrCount = TransferInfo.Instance.TransferDoneErrCount;
        TransferTotalTime = TransferInfo.Instance.TransferTotalTime;
        TransferFileNames = TransferInfo.Instance.TransferFileNames;

        this.LoadDBTagFiles(TagListViewModel.ProcessType.Transfer);

        AppSettings.SetCheckboxValue();
    }
}

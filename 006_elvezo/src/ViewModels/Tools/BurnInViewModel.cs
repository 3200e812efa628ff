/*
 * Writes each catalogue record's metadata back into its audio file on disk, from a docked tool
 * panel. The burn command first checks the user's permission and marks the panel busy, then runs
 * BurnMetadataAsync on a thread-pool task. That method picks records from the database or the
 * results grid according to the source flags and drops cloud-pack, split and missing-file records.
 * It then calls ApplyMetadataAsync once per remaining file and clears the edited flag of each
 * record that was written. The cancellation token source is shared: OnBurnIn creates and disposes
 * it for each run, and OnCancel only signals it.
 */
using Avalonia.Threading;
using elvezo.Database;
using elvezo.Chunks.Writers;
using elvezo.Helper;
using elvezo.Models;
using elvezo.Model.Services;
using elvezo.Model.Enums;
using elvezo.Services;
using elvezo.ViewModels.Documents;
using System.Windows.Input;
using ReactiveUI;
using Dock.Model.Mvvm.Controls;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using elvezo.Database.Domain.Entities;
using elvezo.Models.Options;

namespace elvezo.ViewModels.Tools;

public class BurnInViewModel : Tool
{
    /// <summary>
    /// Assigned in the constructor, so it refers to the most recently constructed instance.
    /// </summary>
    public static BurnInViewModel? Instance;
    BurnInOption _BurnInOption;
    /// <summary>
    /// Non-null only while a run is active: OnBurnIn creates it and sets it back to null in its
    /// finally block. While idle the null-conditional Cancel does nothing.
    /// </summary>
    private CancellationTokenSource? _cancellationTokenSource;
    private bool _isBurning = false;
    private double _burnProgress = 0;
    private string _progressText = "Ready to burn metadata...";

    /// <summary>
    /// Each flag is a field of _BurnInOption taken from elvezoOptions.Instance. SetProperty
    /// writes the field through the ref and raises change notification.
    /// </summary>
    public bool IsShownRecords
    {
        get => _BurnInOption.IsShownRecords;
        set => SetProperty(ref _BurnInOption.IsShownRecords, value);
    }

    public bool IsSelectedRecords
    {
        get => _BurnInOption.IsSelectedRecords;
        set => SetProperty(ref _BurnInOption.IsSelectedRecords, value);
    }

    public bool IsEntireDatabase
    {
        get => _BurnInOption.IsEntireDatabase;
        set => SetProperty(ref _BurnInOption.IsEntireDatabase, value);
    }

    public bool IsBext
    {
        get => _BurnInOption.IsBext;
        set => SetProperty(ref _BurnInOption.IsBext, value);
    }

    public bool IsID3
    {
        get => _BurnInOption.IsID3;
        set => SetProperty(ref _BurnInOption.IsID3, value);
    }

    public bool IsLIST
    {
        get => _BurnInOption.IsLIST;
        set => SetProperty(ref _BurnInOption.IsLIST, value);
    }

    public bool IsChangedRecordsOnly
    {
        get => _BurnInOption.IsChangedRecordsOnly;
        set => SetProperty(ref _BurnInOption.IsChangedRecordsOnly, value);
    }

    public ICommand BurnInCommand { get; set; }
    public ICommand CancelCommand { get; set; }

    /// <summary>
    /// Gets or sets whether a burn operation is currently in progress
    /// </summary>
    public bool IsBurning
    {
        get => _isBurning;
        set => SetProperty(ref _isBurning, value);
    }

    /// <summary>
    /// Gets or sets the progress percentage (0-100)
    /// </summary>
    public double BurnProgress
    {
        get => _burnProgress;
        set => SetProperty(ref _burnProgress, value);
    }

    /// <summary>
    /// Gets or sets the progress text description
    /// </summary>
    public string ProgressText
    {
        get => _progressText;
        set => SetProperty(ref _progressText, value);
    }

    public BurnInViewModel()
    {
        _BurnInOption = elvezoOptions.Instance.BurnInOption;
        Instance = this;
        Title = "Burn In";

        // ReactiveCommand.Create wraps a synchronous delegate. Because OnBurnIn is async void, the
        // command completes as soon as OnBurnIn reaches its first await, while the burn continues
        // on its own.
        BurnInCommand = ReactiveCommand.Create(OnBurnIn);
        CancelCommand = ReactiveCommand.Create(OnCancel);
    }

    /// <summary>
    /// Cancels the current burn operation
    /// </summary>
    private void OnCancel()
    {
        // Cancel only signals the token. The running work stops at its next
        // ThrowIfCancellationRequested, so a chunk writer already in progress finishes first. The
        // log entry is written even when no run is active.
        try
        {
            _cancellationTokenSource?.Cancel();
            Utils.LogWrite(LogEventType.Information, "Burn operation cancelled by user");
        }
        catch (Exception ex)
        {
            Utils.LogWrite(LogEventType.Error, "Error cancelling burn operation: " + ex.Message);
        }
    }

    /// <summary>
    /// Errors from the run are caught inside this method's own try, because an async void method
    /// has no caller that could observe them. The permission check comes before any UI state
    /// changes, so a denied user leaves the panel untouched.
    /// </summary>
    private async void OnBurnIn()
    {
        // Check if user has permission to perform burn-in operation
        if (!UserSessionManager.Instance.CanPerformOperation(OperationType.BurnInMetadata))
        {
            string permissionMessage = UserSessionManager.Instance.GetPermissionDeniedMessage(OperationType.BurnInMetadata);
            Utils.ShowInfoMessage(
                LogEventType.Alert,
                "Permission Denied:",
                permissionMessage);
            return;
        }

        try
        {
            // Initialize UI for burn operation on UI thread
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                IsBurning = true;
                BurnProgress = 0;
                ProgressText = "Preparing to burn metadata...";
            });

            // Create cancellation token for this operation
            _cancellationTokenSource = new CancellationTokenSource();

            // Start the burn operation in background
            await Task.Run(async () =>
            {
                // Task.Run with an async lambda returns the inner task, so this await waits for
                // BurnMetadataAsync to finish and rethrows its OperationCanceledException here.
                await BurnMetadataAsync(_cancellationTokenSource.Token);
            });
        }
        catch (OperationCanceledException)
        {
            // Cancellation between files ends here without a statistics popup, because
            // ShowBurnStatistics is not reached. The status text keeps this message, and the
            // finally block then resets the busy flag and the bar to 0.
            Utils.LogWrite(LogEventType.Information, "Burn operation was cancelled");
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                ProgressText = "Operation cancelled";
            });
        }
        catch (Exception ex)
        {
            Utils.LogWrite(LogEventType.Error, "Error during burn operation: " + ex.Message);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Per-file failures are caught inside BurnMetadataAsync. This handler therefore
                // only sees errors outside the per-file loop, such as loading records or building
                // paths during filtering.
                ProgressText = "Error: " + ex.Message;
            });
        }
        finally
        {
            // Clean up UI state
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                IsBurning = false;
                BurnProgress = 0;
            });

            // Clean up cancellation token
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;
        }
    }

    /// <summary>
    /// Async method to handle the burn-in metadata process with statistics tracking
    /// </summary>
    private async Task BurnMetadataAsync(CancellationToken cancellationToken)
    {
        // Each run fetches the provider from the running App, which is used both to load records
        // and to save cleared edited flags.
        IDBProvider dbProvider = ((App)App.Current!).GetDBProvider();
        // If none of the three source flags is set, no branch below replaces this empty list. The
        // run then reports that no valid files were found.
        IList<Sound>? results = new List<Sound>();
        
        // Initialize statistics tracking
        DateTime startTime = DateTime.Now;
        int totalRecords = 0;
        int validFiles = 0;
        int processedFiles = 0;
        int successfulFiles = 0;
        int failedFiles = 0;
        int skippedCloudPack = 0;
        int skippedSplitFiles = 0;
        int skippedMissingFiles = 0;
        List<string> failedFileDetails = new List<string>();

        // Get records based on user selection
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            ProgressText = "Loading records from database...";
        });

        // The checks run in a fixed order, so the entire database wins over selected records,
        // which win over shown records, when more than one flag is true.
        // GetRecordSourceDescription uses the same order.
        if (IsEntireDatabase)
        {
            if (IsChangedRecordsOnly)
                results = await dbProvider.OnGetEditedRecordsAsync();
            else
                results = await dbProvider.OnGetAllRecords();
        }
        else if (IsSelectedRecords)
        {
            if (IsChangedRecordsOnly)
                results = ResultsViewModel.Instance!.SelectedSounds.Where(x => x.is_edited == 1).Select(x => x.Model).ToList();
            else
                results = ResultsViewModel.Instance!.SelectedSounds.Select(x => x.Model).ToList();
        }
        else if (IsShownRecords)
        {
            if (IsChangedRecordsOnly)
                results = ResultsViewModel.Instance!.SoundTable.Where(x => x.is_edited == 1).Select(x => x.Model).ToList();
            else
                results = ResultsViewModel.Instance!.SoundTable.Select(x => x.Model).ToList();
        }

        // The total is counted before filtering, so it equals the three skip counts plus
        // validFiles. For example, 10 records with 2 cloud-pack, 1 split and 1 missing leave 6
        // valid.
        totalRecords = results.Count;

        // Filter records to only include valid files
        List<Sound> validSounds = new List<Sound>();

        foreach (var sound in results)
        {
            // Cancellation is checked for each record, so a long filtering pass over a large
            // database can be stopped.
            cancellationToken.ThrowIfCancellationRequested();

            // Cloud-pack is tested first, then split, then file existence. Each record therefore
            // lands in at most one skip bucket, and only records passing the first two tests touch
            // the file system.
            if (sound.is_cloudpack > 0)
            {
                skippedCloudPack++;
                continue;
            }
            if (sound.is_split > 0)
            {
                skippedSplitFiles++;
                continue;
            }

            string filePath = MainWindowViewModel.Instance!.GetFullPath(sound);
            if (!File.Exists(filePath))
            {
                skippedMissingFiles++;
                continue;
            }

            validSounds.Add(sound);
        }

        validFiles = validSounds.Count;

        // Log filtering results
        Utils.LogWrite(LogEventType.Information, $"Burn Statistics - Total Records: {totalRecords}, Valid Files: {validFiles}, Skipped: {skippedCloudPack + skippedSplitFiles + skippedMissingFiles} (CloudPack: {skippedCloudPack}, Split: {skippedSplitFiles}, Missing: {skippedMissingFiles})");

        // Handle case where no valid files to process
        if (validSounds.Count == 0)
        {
            // This early return passes zero for processed, successful and failed files with
            // noFilesToProcess set. The success-rate and average-time lines are then left out of
            // the summary.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                ProgressText = "No valid files found to process";
            });
            ShowBurnStatistics(startTime, totalRecords, validFiles, processedFiles, successfulFiles, failedFiles, 
                             skippedCloudPack, skippedSplitFiles, skippedMissingFiles, failedFileDetails, true);
            return;
        }

        // Process the filtered records
        foreach (var sound in validSounds)
        {
            // Checked before each file, so cancelling aborts the rest of the run instead of
            // marking the remaining files as failed.
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                // Update progress with percentage and current file on UI thread
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // The bar shows files finished before this one. For the 3rd of 8 files it
                    // reads 2/8*100 = 25 while the text shows (3/8).
                    double currentProgress = ((double)processedFiles / validSounds.Count) * 100;
                    BurnProgress = currentProgress;
                    ProgressText = $"Processing: {Utils.TruncateMiddle(sound.filename, 40)} ({processedFiles + 1}/{validSounds.Count})";
                });

                // Any exception from a chunk writer escapes ApplyMetadataAsync, so the success
                // counter below is only reached when every step returned normally.
                await ApplyMetadataAsync(sound, cancellationToken);
                successfulFiles++;

                // Clear edited flag
                if (sound.is_edited == 1)
                {
                    // The edited flag is cleared and saved only after a successful write. An
                    // edited record that failed therefore stays marked as changed for the next
                    // changed-only run.
                    sound.is_edited = 0;
                    await dbProvider.OnUpdateSound(sound);
                }

                Utils.DeepLogWrite($"Successfully burned metadata for: {sound.filename}");
            }
            catch (OperationCanceledException)
            {
                // Rethrown so that cancellation is not counted as a failed file and instead
                // reaches OnBurnIn's cancellation handler.
                throw; // Re-throw to be handled by the calling method
            }
            catch (Exception ex)
            {
                failedFiles++;
                string failedFileInfo = $"{sound.filename}: {ex.Message}";
                failedFileDetails.Add(failedFileInfo);
                Utils.LogWrite(LogEventType.Error, $"Failed to burn metadata for {sound.filename}: {ex.Message}");
            }

            // Incremented for both successes and failures, so it drives the bar even when files
            // fail.
            processedFiles++;

            // Update progress percentage on UI thread
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // After the last file this reaches 100. For example, 8/8*100 = 100.
                double progressPercentage = ((double)processedFiles / validSounds.Count) * 100;
                BurnProgress = progressPercentage;
            });
        }

        // Final progress update on UI thread
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            BurnProgress = 100;
            ProgressText = $"Completed: {successfulFiles} successful, {failedFiles} errors out of {validFiles} files";
        });

        // Log completion
        Utils.LogWrite(LogEventType.Information, $"Burn operation completed: {successfulFiles} successful, {failedFiles} errors out of {validFiles} files");
        
        // Show burn-in operation statistics
        ShowBurnStatistics(startTime, totalRecords, validFiles, processedFiles, successfulFiles, failedFiles, 
                         skippedCloudPack, skippedSplitFiles, skippedMissingFiles, failedFileDetails);
    }

    /// <summary>
    /// Displays comprehensive burn-in operation statistics
    /// </summary>
    private void ShowBurnStatistics(DateTime startTime, int totalRecords, int validFiles, int processedFiles, 
                                   int successfulFiles, int failedFiles, int skippedCloudPack, int skippedSplitFiles, 
                                   int skippedMissingFiles, List<string> failedFileDetails, bool noFilesToProcess = false)
    {
        // Duration is measured up to this call from the start of BurnMetadataAsync, so it includes
        // record loading and filtering as well as the writes.
        var endTime = DateTime.Now;
        var totalDuration = endTime - startTime;
        
        // Build statistics message
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("🔥 BURN-IN METADATA OPERATION COMPLETED 🔥");
        sb.AppendLine();
        
        if (noFilesToProcess)
        {
            sb.AppendLine("❌ NO FILES TO PROCESS");
            sb.AppendLine();
        }
        
        // Summary statistics
        sb.AppendLine("📊 SUMMARY STATISTICS:");
        sb.AppendLine($"   • Total Records Found: {totalRecords:N0}");
        sb.AppendLine($"   • Valid Files for Processing: {validFiles:N0}");
        sb.AppendLine($"   • Files Processed: {processedFiles:N0}");
        sb.AppendLine($"   • Successful Burns: {successfulFiles:N0}");
        sb.AppendLine($"   • Failed Burns: {failedFiles:N0}");
        // The guard avoids dividing by zero. For example, 6 processed with 5 successes gives
        // 83.3%.
        if (processedFiles > 0)
        {
            double successRate = ((double)successfulFiles / processedFiles) * 100;
            sb.AppendLine($"   • Success Rate: {successRate:F1}%");
        }
        sb.AppendLine();
        
        // Skipped files breakdown
        if (skippedCloudPack + skippedSplitFiles + skippedMissingFiles > 0)
        {
            sb.AppendLine("⏭️ SKIPPED FILES:");
            if (skippedCloudPack > 0)
                sb.AppendLine($"   • CloudPack Files: {skippedCloudPack:N0}");
            if (skippedSplitFiles > 0)
                sb.AppendLine($"   • Split Files: {skippedSplitFiles:N0}");
            if (skippedMissingFiles > 0)
                sb.AppendLine($"   • Missing Files: {skippedMissingFiles:N0}");
            sb.AppendLine($"   • Total Skipped: {skippedCloudPack + skippedSplitFiles + skippedMissingFiles:N0}");
            sb.AppendLine();
        }
        
        // Format breakdown
        if (successfulFiles > 0)
        {
            sb.AppendLine("📝 METADATA FORMATS APPLIED:");
            // These format lines depend on the current flag settings, not on which chunks each
            // file actually received. For example, a run of FLAC files still lists iXML.
            sb.AppendLine($"   • iXML: Always applied (backbone chunk)");
            if (IsBext)
                sb.AppendLine($"   • Bext: Broadcast Wave Format metadata");
            if (IsID3)
                sb.AppendLine($"   • ID3: ID3 tags for compatibility");
            if (IsLIST)
                sb.AppendLine($"   • LIST: LIST chunk metadata");
            sb.AppendLine();
        }
        
        // Timing information
        sb.AppendLine("⏱️ PROCESSING DETAILS:");
        sb.AppendLine($"   • Start Time: {startTime:HH:mm:ss}");
        sb.AppendLine($"   • End Time: {endTime:HH:mm:ss}");
        // Built from the Hours, Minutes and Seconds components. For example, 75 seconds is printed
        // as 00:01:15.
        sb.AppendLine($"   • Total Duration: {totalDuration.Hours:D2}:{totalDuration.Minutes:D2}:{totalDuration.Seconds:D2}");
        if (processedFiles > 0)
        {
            // Averages the whole duration over processed files. For example, 120 seconds over 8
            // files gives 15.0 seconds.
            double avgTimePerFile = totalDuration.TotalSeconds / processedFiles;
            sb.AppendLine($"   • Average Time per File: {avgTimePerFile:F1} seconds");
        }
        sb.AppendLine($"   • Records Source: {GetRecordSourceDescription()}");
        if (IsChangedRecordsOnly)
            sb.AppendLine($"   • Filter: Changed records only");
        sb.AppendLine();
        
        // Failed files details (if any)
        if (failedFiles > 0)
        {
            sb.AppendLine("❌ FAILED FILES:");
            // At most ten failures are listed. For example, 14 failures show ten entries and then
            // "... and 4 more".
            int maxFailedToShow = Math.Min(failedFileDetails.Count, 10); // Show max 10 failed files
            for (int i = 0; i < maxFailedToShow; i++)
            {
                sb.AppendLine($"   • {failedFileDetails[i]}");
            }
            if (failedFileDetails.Count > maxFailedToShow)
            {
                sb.AppendLine($"   • ... and {failedFileDetails.Count - maxFailedToShow} more (see log for details)");
            }
            sb.AppendLine();
        }
        
        // Success message
        if (noFilesToProcess)
        {
            // The status is chosen in order: no files first, then zero failures, then partial
            // success, and otherwise all files failed.
            sb.AppendLine("ℹ️ STATUS: No valid files found to process");
        }
        else if (failedFiles == 0)
        {
            sb.AppendLine("✅ STATUS: All files processed successfully!");
        }
        else if (successfulFiles > 0)
        {
            sb.AppendLine("⚠️ STATUS: Completed with some errors - see details above");
        }
        else
        {
            sb.AppendLine("❌ STATUS: All files failed to process");
        }
        
        // Show the statistics message
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            // This dispatch is not awaited, so the method returns right after posting the message
            // to the UI thread.
            Utils.ShowInfoMessage(
                LogEventType.Information,
                "Burn-In Operation Statistics",
                sb.ToString(),
                30000); // Show for 30 seconds
        });
    }
    
    /// <summary>
    /// Gets a description of the record source selection
    /// </summary>
    private string GetRecordSourceDescription()
    {
        // Uses the same precedence as the record selection in BurnMetadataAsync, so the reported
        // source matches the one actually used. It returns "Unknown Source" when no flag is set.
        if (IsEntireDatabase) return "Entire Database";
        if (IsSelectedRecords) return "Selected Records";
        if (IsShownRecords) return "Currently Shown Records";
        return "Unknown Source";
    }

    /// <summary>
    /// Async version of ApplyMetadata with cancellation support and progress tracking
    /// </summary>
    public async Task ApplyMetadataAsync(Sound sound, CancellationToken cancellationToken)
    {
        // Passing the token means a run that is already cancelled before the task starts never
        // executes the body. Either way the await surfaces an OperationCanceledException.
        await Task.Run(async () =>
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Playback is paused and the player's BASS state torn down for each file before any
            // writer touches it.
            SoundPlayer.Instance.Pause();
            SoundPlayer.Instance.KillBASS();

            string completePath = MainWindowViewModel.Instance!.GetFullPath(sound);

            // Check if it's a Wave/RF64/AIFF/MP3 file
            bool isWave = Utils.isWaveFile(completePath);
            bool isAiff = Utils.isAiffFile(completePath);
            bool isMp3 = Utils.isMP3File(completePath);
            bool isFlac = Utils.isFlacFile(completePath);

            // Count total operations for progress tracking
            var steps = new List<string>();
            if (IsLIST && isWave)
                steps.Add("LIST");
            if (IsID3 && (isWave || isAiff || isMp3))
                steps.Add("ID3");
            if (isWave || isAiff)
                steps.Add("iXML");
            if (IsBext && (isWave || isAiff))
                steps.Add("Bext");
            if (isFlac)
                steps.Add("FLAC");

            int currentStep = 0;

            // Write LIST chunk to BWAV files only
            cancellationToken.ThrowIfCancellationRequested();
            // The LIST chunk is written only to files recognised as Wave, never to AIFF, MP3 or
            // FLAC.
            if (IsLIST && isWave)
            {
                currentStep++;
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    ProgressText = $"Processing: {Utils.TruncateMiddle(sound.filename, 40)} - Writing LIST chunk ({currentStep}/{steps.Count})";
                });

                LISTChunkWriter listwriter = new LISTChunkWriter();
                // When Open returns false the step is skipped without an exception, and the file
                // still counts as successful.
                if (listwriter.Open(completePath))
                {
                    listwriter.FillFromSound(sound);
                    listwriter.Write();
                }
            }

            // Write ID3v2 tag to Wave, AIFF, or MP3 files
            cancellationToken.ThrowIfCancellationRequested();
            // Wave, AIFF and MP3 files get an ID3 tag only when IsID3 is on. The same Sound fills
            // every writer, so each chunk carries the same catalogue data.
            if (IsID3 && (isWave || isAiff || isMp3))
            {
                currentStep++;
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    ProgressText = $"Processing: {Utils.TruncateMiddle(sound.filename, 40)} - Writing ID3 tags ({currentStep}/{steps.Count})";
                });

                // Unlike the other writers, there is no Open or Write call here. The ID3 writer
                // takes the path in its constructor and is disposed right after FillFromSound.
                using (ID3ChunkWriter id3writer = new ID3ChunkWriter(completePath))
                {
                    id3writer.FillFromSound(sound);
                }
            }

            // Write iXML metadata (ALWAYS written - backbone for other formats)
            cancellationToken.ThrowIfCancellationRequested();
            // This step has no option flag, so every Wave or AIFF file gets iXML whenever it is
            // processed.
            if (isWave || isAiff)
            {
                currentStep++;
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    ProgressText = $"Processing: {Utils.TruncateMiddle(sound.filename, 40)} - Writing iXML chunk ({currentStep}/{steps.Count})";
                });

                using (iXMLTailWriter ixmlTailWriter = new iXMLTailWriter(true))
                {
                    if (ixmlTailWriter.Open(completePath))
                    {
                        ixmlTailWriter.FillFromSound(sound);
                        ixmlTailWriter.Write();
                    }
                }
            }

            // Write Bext metadata
            cancellationToken.ThrowIfCancellationRequested();
            if (IsBext && (isWave || isAiff))
            {
                currentStep++;
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    ProgressText = $"Processing: {Utils.TruncateMiddle(sound.filename, 40)} - Writing Bext chunk ({currentStep}/{steps.Count})";
                });

                using (BextTransferWriter bextwriter = new BextTransferWriter(false))
                {
                    if (bextwriter.Open(completePath))
                    {
                        bextwriter.FillFromSound(sound);
                        bextwriter.Write(false);
                    }
                }
            }

            // FLAC Vorbis comments
            cancellationToken.ThrowIfCancellationRequested();
            // FLAC files get Vorbis comments regardless of the ID3, LIST and Bext flags. This
            // writer is opened with Create rather than Open, and a false result skips the step.
            if (isFlac)
            {
                currentStep++;
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    ProgressText = $"Processing: {Utils.TruncateMiddle(sound.filename, 40)} - Writing FLAC Vorbis comments ({currentStep}/{steps.Count})";
                });

                using (FLACVorbisCommentWriter flacVorbisWriter = new FLACVorbisCommentWriter())
                {
                    if (flacVorbisWriter.Create(completePath))
                    {
                        flacVorbisWriter.FillFromSound(sound);
                        flacVorbisWriter.Write(null, null, false);
                    }
                }
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Synchronous version for backward compatibility
    /// </summary>
    [Obsolete("Use ApplyMetadataAsync instead")]
    public void ApplyMetadata(Sound sound)
    {
        // Blocks the calling thread until the write finishes and cannot be cancelled. Exceptions
        // arrive wrapped in an AggregateException, as with any Task.Wait.
        ApplyMetadataAsync(sound, CancellationToken.None).Wait();
    }
}

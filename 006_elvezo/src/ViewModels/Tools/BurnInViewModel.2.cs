/*
 * Writes metadata from database records back into the audio files they describe, as a tool panel.
 * OnBurnIn sets the busy state, creates a cancellation source and runs BurnMetadataAsync on a
 * background task. BurnMetadataAsync collects records from the source chosen by the option flags,
 * drops those that cannot be written, and calls ApplyMetadataAsync for each remaining one while
 * counting outcomes. ApplyMetadataAsync writes the enabled chunk types in a fixed order that
 * depends on the file type. Every change to the bound progress properties is sent to the Avalonia
 * UI thread, and ShowBurnStatistics builds a summary dialog at the end, while OnCancel trips the
 * shared token.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using elvezo.Chunks.Controls;
using elvezo.Chunks;
using elvezo.Chunks.Writers;
using elvezo.Database;
using elvezo.Database.Code;
using elvezo.Database.Domain.Entities;
using elvezo.Helper;
using elvezo.Models;
using elvezo.Models.Options;
using elvezo.Services;
using elvezo.Theme.Styles;
using elvezo.ViewModels.Documents;
using Dock.Avalonia.Controls;
using Dock.Model.Core;
using Dock.Model.Mvvm.Controls;
using ReactiveUI;
using SharpHook;
using SharpHook.Data;
using SharpHook.Native;
using SharpHook.Reactive;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Input;
using Timer = System.Timers.Timer;

namespace elvezo.ViewModels.Tools;
public partial class BurnInViewModel : Tool
{
	/// <summary>
	/// Set by the constructor to the most recently constructed instance.
	/// </summary>
	public static BurnInViewModel Instance;
	/// <summary>
	/// Taken from the application options; the option properties below read and write its fields
	/// through ref, with no backing fields of their own.
	/// </summary>
	private BurnInOption _BurnInOption;
	/// <summary>
	/// Exists only while a burn runs: created in OnBurnIn and disposed and set to null in its
	/// finally block, so OnCancel does nothing when no run is active.
	/// </summary>
	private CancellationTokenSource? _cancellationTokenSource;

	/// <summary>
	/// The three source flags are checked in the order entire database, selected, shown, so if more
	/// than one is set the first wins; if none is set no records are collected and the run ends as
	/// an empty one.
	/// </summary>
	public bool IsShownRecords { get => _BurnInOption.IsShownRecords; set => SetProperty(ref _BurnInOption.IsShownRecords, value); }
	public bool IsSelectedRecords { get => _BurnInOption.IsSelectedRecords; set => SetProperty(ref _BurnInOption.IsSelectedRecords, value); }
	public bool IsEntireDatabase { get => _BurnInOption.IsEntireDatabase; set => SetProperty(ref _BurnInOption.IsEntireDatabase, value); }
	public bool IsBext { get => _BurnInOption.IsBext; set => SetProperty(ref _BurnInOption.IsBext, value); }
	public bool IsID3 { get => _BurnInOption.IsID3; set => SetProperty(ref _BurnInOption.IsID3, value); }
	public bool IsLIST { get => _BurnInOption.IsLIST; set => SetProperty(ref _BurnInOption.IsLIST, value); }
	public bool IsChangedRecordsOnly { get => _BurnInOption.IsChangedRecordsOnly; set => SetProperty(ref _BurnInOption.IsChangedRecordsOnly, value); }

	public ICommand BurnInCommand { get; set; }

	public ICommand CancelCommand { get; set; }

	private bool _isBurning;
	public bool IsBurning
	{
		get => _isBurning;
		set => SetProperty(ref _isBurning, value);
	}

	private double _burnProgress;
	public double BurnProgress
	{
		get => _burnProgress;
		set => SetProperty(ref _burnProgress, value);
	}

	private string _progressText;
	public string ProgressText
	{
		get => _progressText;
		set => SetProperty(ref _progressText, value);
	}

	public BurnInViewModel()
	{
		_BurnInOption = elvezoOptions.Instance.BurnInOption;
		_progressText = "Ready to burn metadata...";

		Instance = this;
		Title = $"Burn In";

		BurnInCommand = ReactiveCommand.Create(OnBurnIn);
		CancelCommand = ReactiveCommand.Create(OnCancel);
	}

	/// <summary>
	/// Only requests cancellation; the run notices it at its next ThrowIfCancellationRequested, so
	/// a chunk write already in progress finishes first.
	/// </summary>
	private void OnCancel()
	{
		try
		{
			_cancellationTokenSource?.Cancel();
			Utils.LogWrite(LogEventType.Info, "Burn operation cancelled by user");
		}
		catch (Exception ex)
		{
			Utils.LogWrite(LogEventType.Error, $"Error cancelling burn operation: {ex.Message}");
		}
	}

	/// <summary>
	/// Exceptions from the background work surface here through the awaited Task.Run; a
	/// TaskCanceledException from ApplyMetadataAsync's Task.Run also lands in the
	/// OperationCanceledException branch because it derives from that type.
	/// </summary>
	private async void OnBurnIn()
	{
		try
		{
			// Initialize UI state
			await Dispatcher.UIThread.InvokeAsync(() =>
			{
				IsBurning = true;
				BurnProgress = 0;
				ProgressText = "Preparing to burn metadata...";
			});

			// Create cancellation token
			_cancellationTokenSource = new CancellationTokenSource();

			// Start the burn operation on a background thread
			await Task.Run(async () =>
			{
				await BurnMetadataAsync(_cancellationTokenSource.Token);
			});
		}
		catch (OperationCanceledException)
		{
			Utils.LogWrite(LogEventType.Info, "Burn operation was cancelled");
			await Dispatcher.UIThread.InvokeAsync(() =>
			{
				ProgressText = "Operation cancelled";
			});
		}
		catch (Exception ex)
		{
			Utils.LogWrite(LogEventType.Error, $"Error during burn operation: {ex.Message}");
			await Dispatcher.UIThread.InvokeAsync(() =>
			{
				ProgressText = $"Error: {ex.Message}";
			});
		}
		finally
		{
			// Clean up
			await Dispatcher.UIThread.InvokeAsync(() =>
			{
				// This resets the bar to 0 even after a completed run set it to 100, while
				// ProgressText keeps the final, cancelled or error message.
				IsBurning = false;
				BurnProgress = 0;
			});
			_cancellationTokenSource?.Dispose();
			_cancellationTokenSource = null;
		}
	}

	/// <summary>
	/// Returns normally after a complete or empty run and throws OperationCanceledException when
	/// cancelled, in which case no statistics dialog is shown.
	/// </summary>
	private async Task BurnMetadataAsync(CancellationToken cancellationToken)
	{
		var dbProvider = ((App)Avalonia.Application.Current).GetDBProvider();
		IList<Sound> results = new List<Sound>();
		// Taken before records are loaded, so the reported duration includes loading and
		// pre-validation.
		var startTime = DateTime.Now;

		// Statistics tracking
		int totalRecords = 0;
		int validFiles = 0;
		int processedFiles = 0;
		int successfulFiles = 0;
		int failedFiles = 0;
		int skippedCloudPack = 0;
		int skippedSplitFiles = 0;
		int skippedMissingFiles = 0;
		List<string> failedFileDetails = new List<string>();

		// Update progress - loading records
		await Dispatcher.UIThread.InvokeAsync(() =>
		{
			ProgressText = "Loading records from database...";
		});

		// Collect records that will be processed
		if (IsEntireDatabase)
		{
			if (IsChangedRecordsOnly)
			{
				results = await dbProvider.OnGetEditedRecordsAsync();
			}
			else
			{
				results = await dbProvider.OnGetAllRecords();
			}
		}
		else if (IsSelectedRecords)
		{
			// For selected and shown records the filter keeps rows whose is_edited is exactly 1
			// and then takes each row's underlying Model.
			if (IsChangedRecordsOnly)
			{
				// Filter selected records to only include edited records
				results = ResultsViewModel.Instance.SelectedSounds
					.Where(x => x.is_edited == 1)
					.Select(x => x.Model)
					.ToList();
			}
			else
			{
				results = ResultsViewModel.Instance.SelectedSounds.Select(x => x.Model).ToList();
			}
		}
		else if (IsShownRecords)
		{
			if (IsChangedRecordsOnly)
			{
				// Filter shown records to only include edited records
				results = ResultsViewModel.Instance.SoundTable
					.Where(x => x.is_edited == 1)
					.Select(x => x.Model)
					.ToList();
			}
			else
			{
				results = ResultsViewModel.Instance.SoundTable.Select(x => x.Model).ToList();
			}
		}

		totalRecords = results.Count;

		// Pre-validate files and count skipped ones
		List<Sound> validSounds = new List<Sound>();
		// Each record is counted under the first rule that rejects it, checked in the order
		// CloudPack, split, missing file, so a record that is both CloudPack and split counts only
		// as CloudPack; null flags count as not set.
		foreach (Sound sound in results)
		{
			cancellationToken.ThrowIfCancellationRequested();

			// Skip CloudPack files
			if (sound.is_cloudpack != null && sound.is_cloudpack > 0)
			{
				skippedCloudPack++;
				continue;
			}

			if (sound.is_split != null && sound.is_split > 0)
			{
				skippedSplitFiles++;
				continue;
			}

			// Existence is checked against the full path resolved for the record, the same path
			// ApplyMetadataAsync resolves again before writing.
			string completePath = MainWindowViewModel.Instance.GetFullPath(sound);
			if (!File.Exists(completePath))
			{
				skippedMissingFiles++;
				continue;
			}

			validSounds.Add(sound);
		}

		validFiles = validSounds.Count;

		// Log initial statistics
		Utils.LogWrite(LogEventType.Info, $"Burn Statistics - Total Records: {totalRecords}, Valid Files: {validFiles}, Skipped: {skippedCloudPack + skippedSplitFiles + skippedMissingFiles} (CloudPack: {skippedCloudPack}, Split: {skippedSplitFiles}, Missing: {skippedMissingFiles})");

		// If no files to process, show statistics and return
		if (validSounds.Count == 0)
		{
			await Dispatcher.UIThread.InvokeAsync(() =>
			{
				ProgressText = "No valid files found to process";
			});
			// With nothing valid the dialog is still shown, with noFilesToProcess true and every
			// processing counter at zero.
			ShowBurnStatistics(startTime, totalRecords, validFiles, processedFiles, successfulFiles, failedFiles,
				skippedCloudPack, skippedSplitFiles, skippedMissingFiles, failedFileDetails, true);
			return;
		}

		// Process each valid sound
		foreach (Sound sound in validSounds)
		{
			cancellationToken.ThrowIfCancellationRequested();

			try
			{
				// Update progress - current file being processed
				await Dispatcher.UIThread.InvokeAsync(() =>
				{
					// The bar shows the share finished before this file: with 3 of 12 done it
					// reads 25 while the text says 4/12.
					var percentage = (double)processedFiles / validSounds.Count * 100.0;
					BurnProgress = percentage;
					ProgressText = $"Processing: {Utils.TruncateMiddle(sound.filename, 40)} ({processedFiles + 1}/{validSounds.Count})";
				});

				// Apply metadata for this sound
				await ApplyMetadataAsync(sound, cancellationToken);
				// Reached whenever ApplyMetadataAsync returns without throwing; a writer whose
				// Open fails just skips its chunk, so such a file still counts as successful.
				successfulFiles++;

				// Deep log the successful processing
				Utils.DeepLogWrite($"Successfully burned metadata for: {sound.filename}");
			}
			catch (OperationCanceledException)
			{
				// Don't log cancellation as an error
				throw; // Re-throw to be handled by outer try-catch
			}
			catch (Exception ex)
			{
				// A failure is recorded and the loop moves on to the next file; the detail string
				// is what the dialog lists under failed files.
				failedFiles++;
				var errorDetail = $"{sound.filename}: {ex.Message}";
				failedFileDetails.Add(errorDetail);

				// Enhanced error message with operation context
				Utils.LogWrite(LogEventType.Error, $"Failed to burn metadata for {sound.filename}: {ex.Message}");
			}

			// Incremented for successes and failures alike, so after a full loop processedFiles
			// equals successfulFiles plus failedFiles, which equals validFiles.
			processedFiles++;

			// Update overall progress bar on main thread
			await Dispatcher.UIThread.InvokeAsync(() =>
			{
				var percentage = (double)processedFiles / validSounds.Count * 100.0;
				BurnProgress = percentage;
			});
		}

		// Final completion message
		await Dispatcher.UIThread.InvokeAsync(() =>
		{
			BurnProgress = 100;
			ProgressText = $"Completed: {successfulFiles} successful, {failedFiles} errors out of {validFiles} files";
		});

		// Final log message
		Utils.LogWrite(LogEventType.Info, $"Burn operation completed: {successfulFiles} successful, {failedFiles} errors out of {validFiles} files");

		// Show comprehensive burn statistics
		ShowBurnStatistics(startTime, totalRecords, validFiles, processedFiles, successfulFiles, failedFiles,
			skippedCloudPack, skippedSplitFiles, skippedMissingFiles, failedFileDetails, false);
	}

	/// <summary>
	/// Builds the summary text from the counters and opens it as an info message on the UI thread
	/// without waiting for the dialog to appear.
	/// </summary>
	private void ShowBurnStatistics(DateTime startTime, int totalRecords, int validFiles, int processedFiles,
		int successfulFiles, int failedFiles, int skippedCloudPack, int skippedSplitFiles, int skippedMissingFiles,
		List<string> failedFileDetails, bool noFilesToProcess)
	{
		var endTime = DateTime.Now;
		var totalTime = endTime - startTime;

		// Build comprehensive statistics message
		var statsMessage = new System.Text.StringBuilder();

		// Header
		statsMessage.AppendLine("🔥 BURN-IN METADATA OPERATION COMPLETED 🔥");
		statsMessage.AppendLine();

		if (noFilesToProcess)
		{
			statsMessage.AppendLine("❌ NO FILES TO PROCESS");
			statsMessage.AppendLine();
		}

		// Summary Statistics
		statsMessage.AppendLine("📊 SUMMARY STATISTICS:");
		statsMessage.AppendLine($"   • Total Records Found: {totalRecords:N0}");
		statsMessage.AppendLine($"   • Valid Files for Processing: {validFiles:N0}");
		statsMessage.AppendLine($"   • Files Processed: {processedFiles:N0}");
		statsMessage.AppendLine($"   • Successful Burns: {successfulFiles:N0}");
		statsMessage.AppendLine($"   • Failed Burns: {failedFiles:N0}");

		if (processedFiles > 0)
		{
			// Example: 9 successful out of 12 processed gives 75.0%.
			var successRate = (double)successfulFiles / processedFiles * 100.0;
			statsMessage.AppendLine($"   • Success Rate: {successRate:F1}%");
		}

		statsMessage.AppendLine();

		// Skipped Files Breakdown
		if (skippedCloudPack + skippedSplitFiles + skippedMissingFiles > 0)
		{
			statsMessage.AppendLine("⏭️ SKIPPED FILES:");
			if (skippedCloudPack > 0)
				statsMessage.AppendLine($"   • CloudPack Files: {skippedCloudPack:N0}");
			if (skippedSplitFiles > 0)
				statsMessage.AppendLine($"   • Split Files: {skippedSplitFiles:N0}");
			if (skippedMissingFiles > 0)
				statsMessage.AppendLine($"   • Missing Files: {skippedMissingFiles:N0}");
			statsMessage.AppendLine($"   • Total Skipped: {(skippedCloudPack + skippedSplitFiles + skippedMissingFiles):N0}");
			statsMessage.AppendLine();
		}

		// Metadata Formats Applied
		if (successfulFiles > 0)
		{
			statsMessage.AppendLine("📝 METADATA FORMATS APPLIED:");
			statsMessage.AppendLine($"   • iXML: Always applied (backbone chunk)");
			if (IsBext)
				statsMessage.AppendLine($"   • Bext: Broadcast Wave Format metadata");
			if (IsID3)
				statsMessage.AppendLine($"   • ID3: ID3 tags for compatibility");
			if (IsLIST)
				statsMessage.AppendLine($"   • LIST: LIST chunk metadata");
			statsMessage.AppendLine();
		}

		// Timing Information
		statsMessage.AppendLine("⏱️ PROCESSING DETAILS:");
		statsMessage.AppendLine($"   • Start Time: {startTime:HH:mm:ss}");
		statsMessage.AppendLine($"   • End Time: {endTime:HH:mm:ss}");
		// Built from the TimeSpan's hour, minute and second parts; 95 seconds prints 00:01:35.
		statsMessage.AppendLine($"   • Total Duration: {totalTime.Hours:D2}:{totalTime.Minutes:D2}:{totalTime.Seconds:D2}");

		if (processedFiles > 0)
		{
			// Divides the wall-clock time of the whole run, loading included, by the number of
			// processed files.
			var avgTimePerFile = totalTime.TotalSeconds / processedFiles;
			statsMessage.AppendLine($"   • Average Time per File: {avgTimePerFile:F1} seconds");
		}

		statsMessage.AppendLine($"   • Records Source: {GetRecordSourceDescription()}");
		if (IsChangedRecordsOnly)
			statsMessage.AppendLine($"   • Filter: Changed records only");

		statsMessage.AppendLine();

		// Failed Files Details (if any)
		if (failedFiles > 0)
		{
			statsMessage.AppendLine("❌ FAILED FILES:");
			// With 13 failures, 10 details are listed, followed by "... and 3 more".
			var maxShow = Math.Min(failedFileDetails.Count, 10); // Show max 10 failed files
			for (int i = 0; i < maxShow; i++)
			{
				statsMessage.AppendLine($"   • {failedFileDetails[i]}");
			}
			if (failedFileDetails.Count > maxShow)
			{
				statsMessage.AppendLine($"   • ... and {failedFileDetails.Count - maxShow} more (see log for details)");
			}
			statsMessage.AppendLine();
		}

		// Status indicator
		if (noFilesToProcess)
		{
			// Statuses are chosen in priority order: empty run, no failures, some successes,
			// otherwise all failed.
			statsMessage.AppendLine("ℹ️ STATUS: No valid files found to process");
		}
		else if (failedFiles == 0)
		{
			statsMessage.AppendLine("✅ STATUS: All files processed successfully!");
		}
		else if (successfulFiles > 0)
		{
			statsMessage.AppendLine("⚠️ STATUS: Completed with some errors - see details above");
		}
		else
		{
			statsMessage.AppendLine("❌ STATUS: All files failed to process");
		}

		// Show the statistics window
		Dispatcher.UIThread.InvokeAsync(() =>
		{
			Utils.ShowInfoMessage(
				LogEventType.Info,
				"Burn-In Operation Statistics",
				statsMessage.ToString(),
				30000, // 30 seconds timeout
				false,
				true
			);
		});
	}

	/// <summary>
	/// Follows the same flag priority used when collecting records.
	/// </summary>
	private string GetRecordSourceDescription()
	{
		if (IsEntireDatabase)
			return "Entire Database";
		else if (IsSelectedRecords)
			return "Selected Records";
		else if (IsShownRecords)
			return "Currently Shown Records";
		else
			return "Unknown Source";
	}

	/// <summary>
	/// Writes chunks in the order LIST, ID3, iXML, Bext, FLAC, each gated by its option flag and
	/// the detected file type, and checks cancellation between steps but not inside a writer. If
	/// the token is already cancelled, Task.Run throws without running the body.
	/// </summary>
	public async Task ApplyMetadataAsync(Sound sound, CancellationToken cancellationToken)
	{
		await Task.Run(async () =>
		{
			cancellationToken.ThrowIfCancellationRequested();

			// Playback is paused and the audio engine released before any writer opens the file.
			SoundPlayer.Instance.Pause();
			SoundPlayer.Instance.KillBASS();

			string completePath = MainWindowViewModel.Instance.GetFullPath(sound);
			bool isWave = Utils.isWaveFile(completePath);
			bool isAiff = Utils.isAiffFile(completePath);
			bool isMp3 = Utils.isMP3File(completePath);
			bool isFlac = Utils.isFlacFile(completePath);

			// Define steps for this sound file
			List<string> steps = new List<string>();
			// These conditions must match the blocks below, because steps.Count is the denominator
			// in every progress message. Example: a WAV with LIST, ID3 and Bext enabled yields 4
			// steps, shown 1/4 to 4/4; an MP3 with ID3 enabled yields 1/1.
			if (IsLIST && isWave) steps.Add("LIST");
			if (IsID3 && (isWave || isAiff || isMp3)) steps.Add("ID3");
			if (isWave || isAiff) steps.Add("iXML"); // iXML always applied for wave/aiff files
			if (IsBext && (isWave || isAiff)) steps.Add("Bext");
			if (isFlac) steps.Add("FLAC");

			int currentStep = 0;

			cancellationToken.ThrowIfCancellationRequested();

			if (IsLIST && isWave)
			{
				currentStep++;
				await Dispatcher.UIThread.InvokeAsync(() =>
				{
					ProgressText = $"Processing: {Utils.TruncateMiddle(sound.filename, 40)} - Writing LIST chunk ({currentStep}/{steps.Count})";
				});

				LISTChunkWriter _ListChunkWriter = new LISTChunkWriter();
				// If Open returns false the chunk is skipped without raising an error.
				if (_ListChunkWriter.Open(completePath))
				{
					_ListChunkWriter.FillFromSound(sound);
					_ListChunkWriter.Write();
				}
			}

			cancellationToken.ThrowIfCancellationRequested();

			if (IsID3 && (isWave || isAiff || isMp3))
			{
				currentStep++;
				await Dispatcher.UIThread.InvokeAsync(() =>
				{
					ProgressText = $"Processing: {Utils.TruncateMiddle(sound.filename, 40)} - Writing ID3 tags ({currentStep}/{steps.Count})";
				});

				// This writer is built directly on the path and is disposed at the end of the
				// block.
				using (ID3ChunkWriter _ItemChunkWriter = new ID3ChunkWriter(completePath))
				{
					_ItemChunkWriter.FillFromSound(sound);
				}
			}

			cancellationToken.ThrowIfCancellationRequested();

			if (isWave || isAiff)
			{
				currentStep++;
				await Dispatcher.UIThread.InvokeAsync(() =>
				{
					ProgressText = $"Processing: {Utils.TruncateMiddle(sound.filename, 40)} - Writing iXML chunk ({currentStep}/{steps.Count})";
				});

				// iXML is the always present Backbone of all the other Chunks
				using (iXMLTailWriter _iXMLTailWriter = new iXMLTailWriter(true))
				{
					if (_iXMLTailWriter.Open(completePath))
					{
						_iXMLTailWriter.FillFromSound(sound);
						_iXMLTailWriter.Write();
					}
				}
			}

			cancellationToken.ThrowIfCancellationRequested();

			if (IsBext && (isWave || isAiff))
			{
				currentStep++;
				await Dispatcher.UIThread.InvokeAsync(() =>
				{
					ProgressText = $"Processing: {Utils.TruncateMiddle(sound.filename, 40)} - Writing Bext chunk ({currentStep}/{steps.Count})";
				});

				using (BextTransferWriter _BextTransferWriter = new BextTransferWriter(false))
				{
					if (_BextTransferWriter.Open(completePath))
					{
						_BextTransferWriter.FillFromSound(sound);
						_BextTransferWriter.Write(false);
					}
				}
			}

			cancellationToken.ThrowIfCancellationRequested();

			if (isFlac)
			{
				currentStep++;
				await Dispatcher.UIThread.InvokeAsync(() =>
				{
					ProgressText = $"Processing: {Utils.TruncateMiddle(sound.filename, 40)} - Writing FLAC Vorbis comments ({currentStep}/{steps.Count})";
				});

				using (FLACVorbisCommentWriter _VorbisCommentWriter = new FLACVorbisCommentWriter())
				{
					// Create takes the place of Open here; when it returns false no comments are
					// written.
					if (_VorbisCommentWriter.Create(completePath))
					{
						_VorbisCommentWriter.FillFromSound(sound);
						_VorbisCommentWriter.Write(null, null, false);
					}
				}
			}
		}, cancellationToken);
	}

	/// <summary>
	/// Blocks the caller until the async version finishes; failures arrive wrapped in the
	/// AggregateException that Wait throws.
	/// </summary>
	[Obsolete("Use ApplyMetadataAsync instead")]
	public void ApplyMetadata(Sound sound)
	{
		ApplyMetadataAsync(sound, CancellationToken.None).Wait();
	}
}

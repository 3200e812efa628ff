/*
 * Draws waveforms for cloud and local sounds and starts or prepares their playback, as part of the
 * main window view model. WaveformCloud resets the zoom and marker state, then picks the waveform
 * source: a local JSON or cache file, a cache download, or the sound itself. DownloadWF,
 * DownloadWFAsync and DownloadCacheFileCompleted save or check the cache file, then schedule
 * WaveformEngine.OpenFile on the main thread, falling back to the sound's own path. WaveformCreate
 * handles local files, and PlayRecord and PlayNextRecord drive the shared soundPlayer and the
 * results selection.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reactive;
using System.ComponentModel;
using System.Reactive.Linq;
using System.Reactive.Concurrency;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using FluentAvalonia.UI.Controls;
using ReactiveUI;
using elvezo.Helper;
using elvezo.Model.Enum;
using elvezo.Services;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;
using elvezo.Views;
using elvezo.WPFSoundVisualizationLib;
using Avalonia.Layout;
using Avalonia.Controls.Documents;
using Avalonia.Rendering;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Mix;
using Un4seen.BassWasapi;
using elvezo.Models;
using elvezo.Models.Options;
using System.IO;

namespace elvezo.ViewModels;

public partial class MainWindowViewModel: ReactiveObject
{
	    /// <summary>
	    /// Returns early when a cache download is already running, which happens after the cloud
	    /// controls are switched but before the waveform is cleared. It also returns after the zoom
	    /// reset when the tab is not Search, BGM or Effects. The shared sCachePath decides whether
	    /// a cached waveform exists.
	    /// </summary>
	    public async void WaveformCloud(SoundViewModel ritem, bool isPreview = false)
		{
			// Only http paths that are not served from the local cloud hide the waveform and show
			// the cloud controls; every other path hides those controls.
			if (!isLocalCloud && ritem.sFullPath.StartsWith("http"))
			{
				await Dispatcher.UIThread.InvokeAsync(() =>
				{
					WaveformViewModel.Instance.IsWaveformVisible = false; // OFF						
					ShowCloudControls(true);
				});
			}
			else
			{
				await Dispatcher.UIThread.InvokeAsync(() =>
				{
					ShowCloudControls(false);
				});
			}
			bool isCloudPackPSE = ritem.is_cloudpack == CloudPackType.PSE;
			bool isCloudPackSES = (ritem.is_cloudpack == CloudPackType.SES);
			// True when the local cloud is in use, or when a PSE, SES or preview item's path
			// already sits under appDataTemp or appDataCloud. It is read only by the download
			// failure handler, to decide whether to hide the cloud controls.
			bool isLocallyAvailable = (isLocalCloud || ((isCloudPackPSE && ritem.sFullPath.Contains(appDataTemp)) || (isCloudPackPSE && ritem.sFullPath.Contains(appDataCloud))
			|| (isCloudPackSES && ritem.sFullPath.Contains(appDataTemp))|| (isCloudPackSES && ritem.sFullPath.Contains(appDataCloud)) || (isPreview && ritem.sFullPath.Contains(appDataTemp)) || (isPreview && ritem.sFullPath.Contains(appDataCloud)))) ? true : false;
			
			// Once this returns, the earlier UI switch stays in place but the previous waveform
			// and zoom are kept.
			if (bDownloadingCacheFile)																						
				return;

			// Clear waveform immediately when loading new waveform
			WaveformTimeline.Instance.ClearWaveForm();
			
			// Clear markers when loading new waveform
			WaveformViewModel.Instance.ClearMarkerControls.Invoke();

			// Initialize zoom to beginning, to illustrate start file
			WaveformViewModel.Instance._zoomStart = -1;
			// The value -1 marks each zoom and range bound as unset, so the next drawing covers
			// the whole file.
			WaveformViewModel.Instance._zoomEnd = -1;
			WaveformViewModel.Instance._zoomStartBytes = -1;
			WaveformViewModel.Instance._zoomEndBytes = -1;

			WaveformViewModel.Instance._rangeStart = -1;
			WaveformViewModel.Instance._rangeEnd = -1;
			WaveformViewModel.Instance._zoomed = false;

			if (TabState != TabStateEnum.Search && TabState != TabStateEnum.BGM && TabState != TabStateEnum.Effects)
				return;

			var WFE = WaveformEngine.Instance;
			bool bDynamicDrawing = false;

			// Computed once here, so a cache file that a later download creates does not change
			// the branch taken below.
			bool bExistCache = (!string.IsNullOrEmpty(sCachePath) && System.IO.File.Exists(sCachePath)) ? true : false;
			Utils.DeepLogWrite($"DrawWaveformCloud - bExistCache: {bExistCache}, sCachePath: {sCachePath}, File.Exists: {System.IO.File.Exists(sCachePath)}");

			string ThumbDir = "";
			if (isPreview) ThumbDir = ritem.sFolder;
			else if (TabState == TabStateEnum.Search)
			{
				// Each selected sound overwrites ThumbDir, so the folder of the last selected
				// sound is the one that remains. Remix packs are decrypted with their own key; all
				// others are decrypted with the user ID.
				for (int i = 0; i < ResultsViewModel.Instance.SelectedSounds.Count; i++)
				{
					SoundViewModel r = ResultsViewModel.Instance.SelectedSounds[i];
					if (r.is_cloudpack == CloudPackType.REMIX) ThumbDir = Encryption.Decrypt(r.folder, "<remix-folder-key>");
					else ThumbDir = Encryption.Decrypt(r.folder, strUserID);
				}
			}
			else if (TabState == TabStateEnum.BGM || TabState == TabStateEnum.Effects) ThumbDir = ritem.sFolder;
			// Strip filename from URL in case sFolder contains the filename (e.g., https://prosoundeffects.com/.../file.flac)
			if (ThumbDir.ToLower().StartsWith("http"))
			{
				string urlFilename = Utils.GetFilenameFromUrl(ThumbDir);
				// The extension match ignores case, like the http test above.
				string urlExt = urlFilename.ToLowerInvariant();
				if (urlExt.EndsWith(".flac") || urlExt.EndsWith(".wav") || urlExt.EndsWith(".aiff") ||
				    urlExt.EndsWith(".mp3") || urlExt.EndsWith(".mp4") || urlExt.EndsWith(".m4a") ||
				    urlExt.EndsWith(".ogg") || urlExt.EndsWith(".wma"))
				{
					ThumbDir = ThumbDir.Replace(urlFilename, "").TrimEnd('/');
				}
			}
			string cloudWF = ThumbDir + @"/_wfCache/" + ritem.sFilenameOnly + @".wf";
			cloudWF = substPath(cloudWF);
			// On macOS, spaces are percent-encoded so that the string remains a valid URL.
			if (Utils.IsMacOS()) cloudWF = cloudWF.Replace(" ", "%20");

			var ExeDir = Path.GetDirectoryName(sCachePath);
			// Creates the local folder for the cache file only when sCachePath has a directory
			// part that is not a URL, so that a later download has somewhere to write.
			if (!Directory.Exists(ExeDir) && ExeDir != "" && ExeDir != null && !ExeDir.Contains("http")) {
				Directory.CreateDirectory(ExeDir);
			}

			// A sound already marked with this playback error label is not drawn again.
			if (WaveformViewModel.Instance.WaveformLabel.Equals("Cloud File Missing or Playback Issue.")) { return;}
				
			Utils.DeepLogWrite($"DrawWaveformCloud - Checking conditions: sFullPath={ritem.sFullPath}, is_cloudpack={ritem.is_cloudpack}");
			// Two specific https host prefixes and the PSE and SES pack types share this branch.
			// It never downloads a .wf cache file and draws from cache, JSON or the remote file
			// instead.
			if (ritem.sFullPath.ToLower().StartsWith("https://prosoundeffects") || ritem.sFullPath.ToLower().StartsWith("https://api.soundeffectssearch") || ritem.is_cloudpack == CloudPackType.PSE || ritem.is_cloudpack == CloudPackType.SES)
			{
				Utils.DeepLogWrite($"DrawWaveformCloud - Entering PSE/SES block");
				if (Instance.IsReversed) WFE.SetColor("Purple"); else WFE.SetColor("Cloud");
				if (ritem.is_cloudpack == CloudPackType.PSE && bExistCache && _WaveformOption.IsUseWaveformCaching)
				{
					// The PSE cache file is used only when the file exists and waveform caching is
					// enabled in the options.
					WFE.checkCacheDrawing(sCachePath, true);
					WFE.OpenFile(sCachePath, false, false, _WaveformOption.IsAutoGainWavefrom, bDynamicDrawing);
				}
				else
				{
					// For PSESoundViewModel and SESSoundViewModel, check for local JSON waveform file to draw from JSON data
					if (ritem.is_cloudpack == CloudPackType.PSE && ritem is PSESoundViewModel pseItem && !string.IsNullOrEmpty(pseItem.waveformDataUrl))
					{
						// Construct local JSON path matching the download logic
						string localJsonPath = Path.Combine(Path.GetDirectoryName(cloudTempFullPath), Path.GetFileNameWithoutExtension(cloudTempFullPath) + ".json");
						// The JSON file sits beside the temp download with the same base name. For
						// example, ".../tmp/abc.wav" maps to ".../tmp/abc.json". When that file is
						// absent, the remote sound is drawn directly.
						if (System.IO.File.Exists(localJsonPath))
						{
							WFE.OpenThirdPartyJsonFile(localJsonPath, false, false, _WaveformOption.IsAutoGainWavefrom, bDynamicDrawing, (int)ritem.channels);
						}
						else
						{
							WFE.OpenFile(ritem.sFullPath, false, false, _WaveformOption.IsAutoGainWavefrom, bDynamicDrawing);
						}
					}
					else if (ritem.is_cloudpack == CloudPackType.SES && ritem is SESSoundViewModel sesItem && !string.IsNullOrEmpty(sesItem.waveformDataUrl))
					{
						// Use the already computed sCachePath
						string localJsonPath = sCachePath;
						// For SES items, the JSON file is sCachePath itself rather than a file
						// derived from the temp path.
						if (System.IO.File.Exists(localJsonPath))
						{
							// Load the cloud JSON data first, then draw waveform
							MyWaveForm.Instance.WaveFormLocalCloudJSON(localJsonPath);
							WFE.OpenFile(localJsonPath, false, false, _WaveformOption.IsAutoGainWavefrom, bDynamicDrawing);
						}
						else
						{
							WFE.OpenFile(ritem.sFullPath, false, false, _WaveformOption.IsAutoGainWavefrom, bDynamicDrawing);
						}
					}
					else
					{
						WFE.OpenFile(ritem.sFullPath, false, false, _WaveformOption.IsAutoGainWavefrom, bDynamicDrawing);
					}
				}

			}
			else if (!bExistCache && !Instance.IsReversed)
			{
				Utils.DeepLogWrite($"DrawWaveformCloud - Entering download cache block (!bExistCache && !IsReversed)");
				try
				{
					// The first Replace turns each pair of backslashes into one, and the second
					// turns the remaining backslashes into forward slashes, so a Windows-style
					// path becomes a URL path.
					cloudWF = cloudWF.Replace("\\\\", "\\");
					cloudWF = cloudWF.Replace("\\", "/");
					// This clears the process-wide default proxy used by WebRequest-based
					// downloads, not just the proxy for this request.
					WebRequest.DefaultWebProxy = null;

					// Check if we have a valid cache path before attempting to download
					if (string.IsNullOrEmpty(sCachePath)) {
						WFE.OpenFile(ritem.sFullPath, false, false, _WaveformOption.IsAutoGainWavefrom, bDynamicDrawing);
						return;
					}

					// The download is awaited, so any exception it throws reaches the catch below.
					await DownloadCacheFile(cloudWF, sCachePath, ritem, bDynamicDrawing);
				}
				catch (Exception ex)
				{
					//  Retrieve HRESULT from exception
					string WaveformLabel = "";
					// Only this exact HResult value gives the "missing" label; every other failure
					// is reported as a download problem.
					if (ex.HResult == -2146233079)
					{
						WaveformLabel = "WF Cache file missing.";
					}
					else
					{
						WaveformLabel = "Problem Downloading Cache file";
					}
					WFE.SetColor("Cloud");
					// Previews skip the on-screen mark, but they still fall back to drawing the
					// sound itself.
					if(!isPreview) Utils.SetMark(WaveformLabel);
					WFE.OpenFile(ritem.sFullPath, false, false, _WaveformOption.IsAutoGainWavefrom, bDynamicDrawing);
					if (!isLocallyAvailable) await Dispatcher.UIThread.InvokeAsync(() => ShowCloudControls(false));
					return;
				}
			}
			else
			{
				// This branch runs when a cache file exists or the sound is reversed. Reversed
				// sounds draw in purple and never download a cache file.
				bool bCacheDrawing = WFE.checkCacheDrawing(sCachePath, true);
				Utils.DeepLogWrite($"bCacheDrawing result: {bCacheDrawing}, sCachePath: {sCachePath}");
				if (Instance.IsReversed) WFE.SetColor("Purple"); else WFE.SetColor("Cloud");
				if (bCacheDrawing)
				{
					Utils.DeepLogWrite($"Opening cache file: {sCachePath}");
					WFE.OpenFile(sCachePath, bCacheDrawing, false, _WaveformOption.IsAutoGainWavefrom, bDynamicDrawing);
				}
				else
				{
					// Fallback: if cache check fails, use original remote URL instead of local path
					string fallbackPath = "";
					if (ritem.sFolder.StartsWith("http")) {
						// Only add "/" if folder doesn't already end with one
						if (ritem.sFolder.EndsWith("/"))
							fallbackPath = ritem.sFolder + ritem.sFilenameOnly + ritem.sExtension;
						else
							fallbackPath = ritem.sFolder + "/" + ritem.sFilenameOnly + ritem.sExtension;
					} else
						fallbackPath = ritem.sFolder + "\\" + ritem.sFilenameOnly + ritem.sExtension;
					Utils.DeepLogWrite($"Cache check failed, opening file directly: {fallbackPath}");
					WFE.OpenFile(fallbackPath, bCacheDrawing, false, _WaveformOption.IsAutoGainWavefrom, bDynamicDrawing);
				}
			}
		}
		
		/// <summary>
		/// Downloads a cached waveform file from the cloud and opens it, with a 5-second timeout.
		/// If the download times out, it will skip the cache download and continue.
		/// </summary>
		public void DownloadWF(System.Net.Http.HttpClient httpClient, string cloudWF, string sCachePath, SoundViewModel ritem)
		{
			// Blocks the calling thread until the request and the copy finish. The single 5-second
			// token covers both the headers and the whole body copy, so a slow large file is also
			// cut off.
			try
			{
                using (var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, new System.Uri(cloudWF)))
				{
					request.Headers.Add("Connection", "Keep-Alive");
					// Create cancellation token with 5-second timeout
					using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
					{
						using var response = httpClient.SendAsync(request, cts.Token).GetAwaiter().GetResult();
						response.EnsureSuccessStatusCode();

						// FileMode.Create replaces any earlier cache file at this path.
						using (var fileStream = new FileStream(sCachePath, FileMode.Create, FileAccess.Write, FileShare.None))
						{
							// Use timeout-aware stream copy
							var copyTask = response.Content.CopyToAsync(fileStream, cts.Token);
							copyTask.GetAwaiter().GetResult();
						}
						var WFE = WaveformEngine.Instance;
						// The cache file is checked on the calling thread; only OpenFile is posted
						// to the UI scheduler.
						bool bCacheDrawing = WFE.checkCacheDrawing(sCachePath, true);
						WFE.SetColor("Cloud");
				
						RxApp.MainThreadScheduler.Schedule(() =>
						{
							if (bCacheDrawing)
							{
								WFE.OpenFile(sCachePath, bCacheDrawing, false, _WaveformOption.IsAutoGainWavefrom, false);
								return;
							}
							string WFPath;
							// When the cache file cannot be drawn, the sound's own path is rebuilt
							// with the same slash rule as in WaveformCloud.
							if (ritem.sFolder.StartsWith("http")) {
								WFPath = ritem.sFolder + (ritem.sFolder.EndsWith("/") ? "" : "/") + ritem.sFilenameOnly + ritem.sExtension;
							} else WFPath = ritem.sFolder + "\\" + ritem.sFilenameOnly + ritem.sExtension;
							WFE.OpenFile(WFPath, bCacheDrawing, false, _WaveformOption.IsAutoGainWavefrom, false);
						});
					}
				}
			}
			catch (OperationCanceledException)
			{
				// Timeout occurred (5 seconds) - log and skip cache download
				Utils.DeepLogWrite($"DownloadWF: Request timed out after 5 seconds for URL: {cloudWF}");
				// A timed-out request or copy ends here; the waveform is drawn from sFullPath when
				// the item has one, otherwise nothing is opened.
				var WFE = WaveformEngine.Instance;
				WFE.SetColor("Cloud");
				if (!String.IsNullOrEmpty(ritem?.sFullPath))
				{
					WFE.OpenFile(ritem.sFullPath, false, false, _WaveformOption.IsAutoGainWavefrom, false);
				}
			}
			catch (Exception ex)
			{
				// Download failed - skip cache and continue
				Utils.DeepLogWrite($"DownloadWF: Error downloading from {cloudWF} - {ex.Message}");
				// Non-success HTTP status codes end up here through EnsureSuccessStatusCode, along
				// with file and network errors.
				var WFE = WaveformEngine.Instance;
				WFE.SetColor("Cloud");
				if (!String.IsNullOrEmpty(ritem?.sFullPath))
				{
					WFE.OpenFile(ritem.sFullPath, false, false, _WaveformOption.IsAutoGainWavefrom, false);
				}
			}
		}

		/// <summary>
		/// Async version of DownloadWF for use in async contexts (avoids nested thread pool deadlocks).
		/// Handles timeout and failures gracefully by skipping cache and opening file directly.
		/// </summary>
		public async void DownloadWFAsync(System.Net.Http.HttpClient httpClient, string cloudWF, string sCachePath, SoundViewModel ritem)
		{
			// Works the same way as DownloadWF but awaits instead of blocking. Being async void,
			// it returns to the caller at the first await and handles all of its own exceptions.
			try
			{
                using (var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, new System.Uri(cloudWF)))
				{
					request.Headers.Add("Connection", "Keep-Alive");
					// Create cancellation token with 5-second timeout
					using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
					{
						// Cancellation from the 5-second token surfaces as an
						// OperationCanceledException, which is caught below.
						using var response = await httpClient.SendAsync(request, cts.Token);
						response.EnsureSuccessStatusCode();

						await using (var fileStream = new FileStream(sCachePath, FileMode.Create, FileAccess.Write, FileShare.None))
						{
							// Use timeout-aware async stream copy
							await response.Content.CopyToAsync(fileStream, cts.Token);
						}

						// Capture the requested sound
						var ritemCurrent = ritem;
						var WFE = WaveformEngine.Instance;
						bool bCacheDrawing = WFE.checkCacheDrawing(sCachePath, true);
						WFE.SetColor("Cloud");

						// The scheduled action reads ritemCurrent, the item passed in, so the
						// drawing matches the requested sound.
						RxApp.MainThreadScheduler.Schedule(() =>
						{
							if (bCacheDrawing)
							{
								WFE.OpenFile(sCachePath, bCacheDrawing, false, _WaveformOption.IsAutoGainWavefrom, false);
								return;
							}
							string WFPath;
							if (ritemCurrent.sFolder.StartsWith("http"))
							{
								WFPath = ritemCurrent.sFolder + (ritemCurrent.sFolder.EndsWith("/") ? "" : "/") + ritemCurrent.sFilenameOnly + ritemCurrent.sExtension;
							}
							else
							{
								WFPath = ritemCurrent.sFolder + "\\" + ritemCurrent.sFilenameOnly + ritemCurrent.sExtension;
							}
							WFE.OpenFile(WFPath, bCacheDrawing, false, _WaveformOption.IsAutoGainWavefrom, false);
						});
					}
				}
			}
			catch (OperationCanceledException)
			{
				// Timeout occurred (5 seconds) - log and skip cache download
				Utils.DeepLogWrite($"DownloadWFAsync: Request timed out after 5 seconds for URL: {cloudWF}");
				// The fallback behaves as in DownloadWF: the sound itself is drawn only when
				// sFullPath is not empty.
				var WFE = WaveformEngine.Instance;
				WFE.SetColor("Cloud");
				if (!String.IsNullOrEmpty(ritem?.sFullPath))
				{
					WFE.OpenFile(ritem.sFullPath, false, false, _WaveformOption.IsAutoGainWavefrom, false);
				}
			}
			catch (Exception ex)
			{
				// Download failed - skip cache and continue
				Utils.DeepLogWrite($"DownloadWFAsync: Error downloading from {cloudWF} - {ex.Message}");
				var WFE = WaveformEngine.Instance;
				WFE.SetColor("Cloud");
				if (!String.IsNullOrEmpty(ritem?.sFullPath))
				{
					WFE.OpenFile(ritem.sFullPath, false, false, _WaveformOption.IsAutoGainWavefrom, false);
				}
			}
		}

        /// <summary>
        /// Matches the signature of an AsyncCompletedEventArgs completion event. It uses the shared
        /// wc and sCachePath fields, disposing wc before the file is checked.
        /// </summary>
        public void DownloadCacheFileCompleted(object sender, AsyncCompletedEventArgs e)
		{
			// SelectedSound is read when the handler runs, so the fallback path belongs to
			// whichever sound is selected at that moment.
			SoundViewModel ritem = SelectedSound;
			wc.Dispose();
			var WFE = WaveformEngine.Instance;
			bool bCacheDrawing = WFE.checkCacheDrawing(sCachePath, true);
			WFE.SetColor("Cloud");
			ReactiveUI.RxApp.MainThreadScheduler.Schedule(() =>
			{
				if (bCacheDrawing)
				{
					WFE.OpenFile(sCachePath, bCacheDrawing, false, _WaveformOption.IsAutoGainWavefrom, false);
					return;
				}
				string WFPath;
				if (ritem.sFolder.StartsWith("http")) {
					WFPath = ritem.sFolder + (ritem.sFolder.EndsWith("/") ? "" : "/") + ritem.sFilenameOnly + ritem.sExtension;
				} else WFPath = ritem.sFolder + "\\" + ritem.sFilenameOnly + ritem.sExtension;
				WFE.OpenFile(WFPath, bCacheDrawing, false, _WaveformOption.IsAutoGainWavefrom, false);
			});
		}

		/// <summary>
		/// Draws waveform for local files using memory-mapped file access for efficient handling of large files.
		/// </summary>
		public void WaveformCreate(SoundViewModel ritem)
		{
			//Cloud selections, hide waveform view
			if (ritem != null && ritem.sFullPath != null && ritem.sFullPath.StartsWith("http", System.StringComparison.OrdinalIgnoreCase))
			{
				// The visibility change applies only to http paths; local files leave the current
				// visibility unchanged.
				WaveformViewModel.Instance.IsWaveformVisible = false;
			}
			// The timeline is cleared only when its instance and the ClearWaveForm delegate both
			// exist.
			if (WaveformTimelineViewModel.Instance != null && WaveformTimelineViewModel.Instance.ClearWaveForm != null)
			{
				WaveformTimelineViewModel.Instance.ClearWaveForm();
			}
            ClearAllMarkers();
			// Dynamic drawing follows the caching option, but PSE items, Wwise recall, reversed
			// and extracted sounds always draw without it.
			bool bDynamicDrawing = _WaveformOption.IsUseWaveformCaching;
			if (ritem.is_cloudpack == CloudPackType.PSE)
				bDynamicDrawing = false;
			if (IsWwiseRecall || IsReversed || WaveformViewModel.Instance.IsExtracted)
				bDynamicDrawing = false;

			// The zoom is saved into the ForWwise fields before being reset, so a Wwise recall can
			// restore it later.
			WaveformViewModel.Instance._zoomedForWwise = WaveformViewModel.Instance._zoomed;
			WaveformViewModel.Instance._zoomStartForWwise = WaveformViewModel.Instance._zoomStart;
			WaveformViewModel.Instance._zoomEndForWwise = WaveformViewModel.Instance._zoomEnd;

			WaveformViewModel.Instance._zoomStart = -1;
			WaveformViewModel.Instance._zoomEnd = -1;
			// Reversed sounds keep their byte-based zoom bounds; only the time-based bounds are
			// reset.
			if (!IsReversed)
			{
				WaveformViewModel.Instance._zoomStartBytes = -1;
    	        WaveformViewModel.Instance._zoomEndBytes = -1;
			}
            
            WaveformViewModel.Instance._rangeStart = -1;
            WaveformViewModel.Instance._rangeEnd = -1;
            WaveformViewModel.Instance._zoomed = false;
			
			var WFE = WaveformEngine.Instance;
			FileInfo fileInfo = new FileInfo(ritem.sFullPath);
			bool bAutoGain = _WaveformOption.IsAutoGainWavefrom;
			bool bQuickDraw = false;
			// _ritem is stored before the existence check, so it changes even when the file is
			// missing and nothing is drawn.
			_ritem = ritem;

            if (!fileInfo.Exists) return;

            // The item's own path is checked for cache drawing, with dynamic drawing deciding the
            // mode.
            bool bCacheDrawing = WFE.checkCacheDrawing(ritem.sFullPath, bDynamicDrawing);

            // Only the first matching state sets the colour, checked in this order: Wwise recall,
            // reversed, extracted, split files, then normal.
            if (IsWwiseRecall)
				WFE.SetColor("Wwise");
			else if(IsReversed)
				WFE.SetColor("Purple");
			else if (WaveformViewModel.Instance.IsExtracted)
				WFE.SetColor("Yellow");
			else if (soundPlayer._IsSplitFiles)
				WFE.SetColor("Orange");
			else WFE.SetColor("Normal");

            // Use memory-mapped file access for files larger than threshold
            // This is more efficient for large files as it doesn't load the entire file into memory
            long? nSizeThreshold = 11000000L * ritem.channels; // about 11MB per channel

			// Example: a stereo file has a threshold of 22,000,000 bytes, so a 15 MB WAV opens
			// normally while a 30 MB WAV or any compressed file takes the memory-mapped route. A
			// null threshold makes the comparison false, which also selects the memory-mapped
			// route.
			if (fileInfo.Length < nSizeThreshold && Utils.isUnCompressedFile(ritem.filename))
				WFE.OpenFile(ritem.sFullPath, bCacheDrawing, false, bAutoGain, bQuickDraw);
			else WFE.OpenFile(ritem.sFullPath, bCacheDrawing, true, bAutoGain, bQuickDraw);
		}
		
		private async Task PlayRecord(SoundViewModel ritem)
		{
			// Does nothing more than log unless exactly one row is selected. It either plays the
			// sound, or loads it and leaves it paused.
			Utils.DeepLogWrite($"PlayRecord: ENTERED - sFullPath='{ritem.sFullPath}', sFolder='{ritem.sFolder}', isSingleSelected={isSingleSelected()}, IsAutoPlay={InfoStripViewModel.Instance.IsAutoPlay}");

			// Run silence detection synchronously before playback for uncompressed local files
			// This is for both results list and preview tabs
			if (WaveformViewModel.Instance.IsSkipSilenceEnabled
				&& !WaveformViewModel.Instance._zoomed
				&& !IsWwiseRecall
				&& !SoundPlayer.Instance._IsSplitFiles
				&& !ritem.sFullPath.StartsWith("http")
				&& Utils.isUnCompressedFile(ritem.filename)
				&& File.Exists(ritem.sFullPath))
			{
				Utils.DeepLogWrite($"SS: PlayRecord - Running synchronous silence detection for {ritem.filename}");
				// Silence detection runs only for local uncompressed files that exist, outside
				// zoom, Wwise recall and split-file playback, and it finishes before playback
				// starts.
				WaveformViewModel.Instance.GetSilence(ritem.sFullPath, RESOLVE_INITIAL_DELAY_MS, true);
			}

			bool bNeedRestore = IsReversed || WaveformViewModel.Instance.IsExtracted || IsSummed2Mono || bIsEdited;
			// IsRestored is false whenever the sound is reversed, extracted, summed to mono or
			// edited.
			IsRestored = bNeedRestore ? false : true;

			// backup
			bool bPreventPlay = isPreventPlaying;
			// isPreventPlaying is cleared for the next call, while its value is kept in
			// bPreventPlay for this one.
			isPreventPlaying = false;
			WaveformViewModel.Instance.IsVisibleStrataIcon = false;


			if (isSingleSelected())
			{
				try
				{
					// Play followed by Stop loads the file without playing it. The saved pause
					// position is then written back, because loading and stopping would otherwise
					// change it.
					if (bIsEdited | bPreventPlay)
					{
						long pausePos = soundPlayer._PausePos;
						Utils.DeepLogWrite($"PlayRecord: bIsEdited path - saving _PausePos={pausePos}");
						soundPlayer.Play(ritem.sFullPath);
						soundPlayer.Stop();
						soundPlayer._IsPaused = true;
						soundPlayer._PausePos = pausePos;
						Utils.DeepLogWrite($"PlayRecord: bIsEdited path - restored _PausePos={soundPlayer._PausePos}");
						return;
					}
					if (InfoStripViewModel.Instance.IsAutoPlay)
					{
						// When BASS reports handle 0 as playing, the new sound is played at once
						// and none of the steps below run.
						if (Un4seen.Bass.Bass.BASS_ChannelIsActive(0) == BASSActive.BASS_ACTIVE_PLAYING) 
						{
							soundPlayer.Play(ritem.sFullPath);
							return;
						}
						if (ritem.sFolder.StartsWith("http")) {
							string cFPath = ritem.sFullPath.Replace("\\", "/");
							SoundPlayer.Instance.Play(cFPath);
						} else {
							ShowCloudControls(false);
							soundPlayer.Play(ritem.sFullPath);
							WaveformViewModel.Instance.IsVisibleStrataIcon = ritem.is_strata;
						}
						return;
					}
					// Without auto-play, both routes below leave the sound loaded and paused
					// rather than playing.
					WaveformViewModel.Instance.mrkPlayHeadVisible = false;
					if (ritem.sFullPath.StartsWith("http")) {
						// Remote streams are created only when no stream exists yet. The mixer
						// then seeks to _PausePos and starts, and WASAPI is restarted before the
						// final Pause.
						if (soundPlayer.Streams[0] == 0) await soundPlayer.SetupPlayStreamAsync(ritem.sFullPath);
						BassMix.BASS_Mixer_ChannelSetPosition(soundPlayer.Streams[0], soundPlayer._PausePos);
						BassMix.BASS_Mixer_ChannelPlay(soundPlayer.Streams[0]);
						StartCloudProgress();
						if (BassWasapi.BASS_WASAPI_IsStarted()) BassWasapi.BASS_WASAPI_Stop(true);
						BassWasapi.BASS_WASAPI_Start();
						soundPlayer.Pause();
                    } else {
						ShowCloudControls(false);
						// A local stream is set up if needed, then stopped and flagged as paused
						// so that the next play starts from the pause state.
						if (soundPlayer.Streams[0] == 0) await soundPlayer.SetupPlayStreamAsync(ritem.sFullPath);
						soundPlayer.Stop();
						soundPlayer._IsPaused = true;
					}
				}
				catch (Exception ex)
				{
					// Any failure while setting up playback is logged and swallowed, so the caller
					// continues.
					Utils.LogWrite(LogEventType.Error, "dgdGlobalRowChanged - Getting Tags Error: " + ex);
				}
			}
		}

		public void PlayNextRecord()
		{
			try
			{
				// Continue and shuffle each count only when both their toggle and their enabled
				// flag are set, and they advance only on the Search tab while not zoomed.
				if ((InfoStripViewModel.Instance.IsContinue && InfoStripViewModel.Instance.IsContinueEnabled) || (InfoStripViewModel.Instance.IsShuffle && InfoStripViewModel.Instance.IsShuffleEnabled))
				{
					if (!WaveformViewModel.Instance._zoomed && TabState == TabStateEnum.Search)
					{
						WaveformViewModel.Instance.mrkPlayHeadVisible = false;
						// Random play is picked only when IsShuffle and
						// IsShuffleEnabled are both set.
						if (InfoStripViewModel.Instance.IsShuffle && InfoStripViewModel.Instance.IsShuffleEnabled)
							OnRandomPlay();
						else
						{
							// Wraps to the first row at the end. For example, with 10 rows and
							// SelectedIdx 9, the next index is 10, which becomes 0.
							int idx_next = ResultsViewModel.Instance.SelectedIdx + 1;
							if (idx_next >= ResultsViewModel.Instance.SoundTable.Count)
								idx_next = 0;
							// The grid scrolls only when it exists and the index is inside its
							// slots; the selection changes either way.
							if (ResultsViewModel.Instance.DataGrid != null && !ResultsViewModel.Instance.DataGrid.IsSlotOutOfBounds(idx_next))
								ResultsViewModel.Instance.DataGrid.ScrollSlotIntoView(0, idx_next);
							IsWwiseRecall = false;
							IsPreviewCloud = false;
							ResultsViewModel.Instance.SelectedIdx = idx_next;
						}
					}
				}
				else if(isRegion() && InfoStripViewModel.Instance.IsLoopPlayback && !isPurpleRegionSelected)
				{
					// A loop on a selected region, other than a purple region, restarts from
					// position 0 and plays the selected sound again.
					WaveformViewModel.Instance.mrkPlayHeadVisible = false;
					soundPlayer.SetPosition(0);
					if(SelectedSound != null) soundPlayer.Play(SelectedSound.sFullPath);
				}
				else soundPlayer.Pause();
                
                // The play-head drawing flag is cleared on both the normal path and the error
                // path.
                WaveformViewModel.Instance.m_runningDrawPlayHead = false;
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "PlayNextRecord Error: " + ex);
                WaveformViewModel.Instance.m_runningDrawPlayHead = false;
            }
		}
}

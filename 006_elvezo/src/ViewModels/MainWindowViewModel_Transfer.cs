/*
 * Downloads cloud-hosted audio files into the local cloud folder before a transfer, and works out
 * where each file should be fetched from. DownloadCloudFilesForTransfer goes through the tag
 * models one at a time. A model is accepted as soon as a ".fin" marker shows its file is complete.
 * Otherwise it waits for a stream already being written, or streams the file over HTTP through
 * ResolveCloudDownloadUrl. That method decrypts the stored folder or full path and passes the host
 * part through RemapCloudUrl. Each accepted model's sFullPath and folder are pointed at the local
 * copy, and the failed ones are reported back to the caller and flagged in the tag list.
 */
using Avalonia.Controls.Selection;
using Avalonia.Threading;
using elvezo.Controls;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Model.Interface;
using elvezo.Models;
using elvezo.Models.NodeTree;
using elvezo.Services;
using elvezo.Theme.UI.Controls;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.NodeTree;
using elvezo.ViewModels.Options;
using elvezo.ViewModels.Tools;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reactive.Concurrency;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace elvezo.ViewModels
{
    public partial class MainWindowViewModel : ReactiveObject
    {
        /// <summary>
        /// Download cloud files for transfer into the local cloud folder, waiting briefly
        /// for streams that are already being written there
        /// </summary>
        /// <param name="cloudTagModels">List of cloud-tagged models to download</param>
        /// <param name="infoBar">Progress info bar to update</param>
        /// <param name="ct">Cancellation token</param>
        /// <returns>Tuple of (success if not all downloads failed, list of TagModels that failed)</returns>
        private async Task<(bool success, List<TagModel> failedTagModels)> DownloadCloudFilesForTransfer(
            List<TagModel> cloudTagModels, BHInfoBar infoBar, CancellationToken ct)
        {
            // The counters are captured by the progress lambdas posted to the UI thread, so the
            // texts show the position as it was when posted.
            int total = cloudTagModels.Count;
            int current = 0;
            int failedCount = 0;
            var failedFiles = new List<string>();
            var failedTagModels = new List<TagModel>();

            var client = new HttpClient();

            try
            {
                foreach (var tagModel in cloudTagModels)
                {
                    ct.ThrowIfCancellationRequested();
                    current++;

                    // Validate the TagModel has a proper filename with extension
                    // Corrupted TagModels may have a category name as sFilename, which is not an audio file
                    var fileName = tagModel.sFilename;
                    // A model whose name has no extension still counts as failed and is returned
                    // to the caller, but it is not added to failedFiles, so it never appears in
                    // the error message.
                    if (string.IsNullOrEmpty(fileName) || !System.IO.Path.HasExtension(fileName))
                    {
                        failedCount++;
                        failedTagModels.Add(tagModel);
                        Helper.Utils.DeepLogWrite($"DownloadCloudFilesForTransfer: Skipping corrupted TagModel - sFilename '{fileName}' has no file extension (likely subcategory name, not a real file)");
                        continue;
                    }

                    var filePath = Path.Combine(appDataCloud, fileName);

                    // A file already recognised as a local cloud copy is reused: the model is
                    // pointed at it with no wait and no download.
                    if (Helper.Utils.DetermineLocalCloud(filePath))
                    {
                        tagModel.sFullPath = filePath;
                        tagModel.folder = appDataCloud;
                        continue;
                    }

                    // If .fin exists, file is already downloaded
                    var finPath = Path.ChangeExtension(filePath, ".fin");

                    // The loop polls every 500 ms up to 60 times, about 30 seconds, for another
                    // writer to finish. If the raw file has not appeared by the seventh check
                    // (wait = 6, after 3 seconds of delays), waiting stops early.
                    bool finAppeared = false;
                    bool fileSeenOnce = File.Exists(filePath);
                    int maxWait = 60; // 30 seconds max
                    for (int wait = 0; wait < maxWait; wait++)
                    {
                        ct.ThrowIfCancellationRequested();
                        if (File.Exists(finPath))
                        {
                            finAppeared = true;
                            break;
                        }
                        // Track whether the raw file has EVER been seen
                        if (!fileSeenOnce && File.Exists(filePath))
                        {
                            fileSeenOnce = true;
                        }
                        // If the file never appeared, it's dead (external temp file removed) — stop waiting after 3s
                        if (!fileSeenOnce && wait >= 6)
                        {
                            break;
                        }
                        Dispatcher.UIThread.Post(() =>
                        {
                            infoBar.ProgressText = $"Waiting for stream {current} of {total}: {Helper.Utils.TruncateMiddle(fileName, 30)}";
                        });
                        await Task.Delay(500, ct);
                    }

                    // The marker is checked again so that one written just after the loop broke or
                    // timed out is still accepted.
                    if (finAppeared || File.Exists(finPath))
                    {
                        tagModel.sFullPath = filePath;
                        tagModel.folder = appDataCloud;
                        continue;
                    }

                    // Check if file exists (already downloaded by SoundPlayer or from a previous download attempt)
                    if (File.Exists(filePath))
                    {
                        // File is locked by SoundPlayer (read-only) — can't re-download to same path.
                        failedCount++;
                        failedFiles.Add(fileName);
                        failedTagModels.Add(tagModel);
                        Helper.Utils.DeepLogWrite($"DownloadCloudFilesForTransfer: File locked by SoundPlayer, skipping '{fileName}'");
                        continue;
                    }

                    // Resolve download URL
                    var url = ResolveCloudDownloadUrl(tagModel);
                    Helper.Utils.DeepLogWrite($"DownloadCloudFilesForTransfer: url={url}, sFullPath={tagModel.sFullPath}, folder={tagModel.folder}, sFilename={tagModel.sFilename}");
                    // A URL that does not resolve to HTTP(S) is skipped: the model keeps its
                    // existing paths and is not added to the failed lists.
                    if (!url.ToLower().StartsWith("http"))
                    {
                        Helper.Utils.DeepLogWrite($"DownloadCloudFilesForTransfer: Skipping non-HTTP url: {url}");
                        continue;
                    }

                    // Show progress
                    Dispatcher.UIThread.Post(() =>
                    {
                        infoBar.ProgressText = $"Downloading {current} of {total}: {Helper.Utils.TruncateMiddle(fileName, 30)}";
                        infoBar.ProgressValue = 0;
                    });

                    // Direct HTTP download
                    Directory.CreateDirectory(appDataCloud);

                    try
                    {
                        // ResponseHeadersRead returns as soon as the headers arrive, so the body
                        // is streamed to disk in 64 KB chunks instead of being buffered in memory
                        // first.
                        using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
                        response.EnsureSuccessStatusCode();

                        var totalBytes = response.Content.Headers.ContentLength;
                        using (var contentStream = await response.Content.ReadAsStreamAsync())
                        using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true))
                        {
                            var buffer = new byte[65536];
                            long totalRead = 0;
                            long lastProgressUpdate = Stopwatch.GetTimestamp();

                            int bytesRead;
                            while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
                            {
                                ct.ThrowIfCancellationRequested();
                                await fileStream.WriteAsync(buffer, 0, bytesRead, ct);
                                totalRead += bytesRead;

                                // Determine Download progress
                                if (totalBytes != null)
                                {
                                    // Throttle: only dispatch every ~100ms
                                    var ts = Stopwatch.GetTimestamp();
                                    // Stopwatch ticks are converted to milliseconds. For example,
                                    // a tick difference equal to Frequency / 10 gives 100 ms and
                                    // triggers an update. Progress is only reported when the
                                    // server sent a Content-Length.
                                    if ((ts - lastProgressUpdate) / (double)Stopwatch.Frequency * 1000.0 >= 100)
                                    {
                                        lastProgressUpdate = ts;
                                        // For example, 32768 bytes read of 131072 gives 25
                                        // percent.
                                        var percentage = (double)totalRead / totalBytes.Value * 100;
                                        Dispatcher.UIThread.Post(() => infoBar.ProgressValue = percentage);
                                    }
                                }
                            }
                            await fileStream.FlushAsync(ct);
                        }

                        // Create .fin marker
                        var finFile = Path.ChangeExtension(filePath, ".fin");
                        // The marker is created only after the data stream is closed, so its
                        // presence means the file is complete. The wait loop above relies on this
                        // for files written by other code.
                        if (!File.Exists(finFile))
                        {
                            using var fs = File.CreateText(finFile);
                            fs.Close();
                        }

                        tagModel.sFullPath = filePath;
                        tagModel.folder = appDataCloud;
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        throw;  // Re-throw — cancellation means stop everything
                    }
                    catch (Exception ex)
                    {
                        failedCount++;
                        failedFiles.Add(fileName);
                        failedTagModels.Add(tagModel);
                        Helper.Utils.DeepLogWrite($"DownloadCloudFilesForTransfer: Failed to download '{fileName}': {ex.GetType().Name}: {ex.Message}, url={url}");
                        // Clean up partial file
                        try { if (File.Exists(filePath)) File.Delete(filePath); } catch { }
                    }
                }

                // Log download failures if any
                if (failedCount > 0)
                {
                    Helper.Utils.DeepLogWrite($"DownloadCloudFilesForTransfer: {failedCount} of {total} files failed to download");

                    // Mark failed items in TagList for red visual indicator in "D" column (UI thread)
                    Dispatcher.UIThread.Post(() =>
                    {
                        // Runs later on the UI thread. If there is no selected tag or no children,
                        // nothing is flagged.
                        var tags = TaglistViewModel.Instance?.SelectedTag?.TagChildren;
                        if (tags != null)
                        {
                            foreach (var failedTm in failedTagModels)
                            {
                                // Models are matched by file name to the first child not yet
                                // flagged. Two failed models with the same name therefore flag two
                                // different children.
                                var matchingVm = tags.FirstOrDefault(t => t.TagModel.sFilename == failedTm.sFilename && !t.IsCloudDownloadFailed);
                                if (matchingVm != null)
                                {
                                    matchingVm.IsCloudDownloadFailed = true;
                                }
                            }
                        }
                    });

                    if (failedFiles.Count > 0)
                    {
                        // The message lists at most five names. For example, eight failures show
                        // five names followed by "... and 3 more".
                        var failedList = string.Join("\n", failedFiles.Take(5));
                        if (failedFiles.Count > 5) failedList += $"\n... and {failedFiles.Count - 5} more";
                        Dispatcher.UIThread.Post(() =>
                        {
                            Utils.ShowInfoMessage(LogEventType.Error, $"Cloud Download: {failedFiles.Count} file(s) could not be downloaded", failedList);
                        });
                    }
                }

                // Return success if at least some downloads completed
                // Only fail if ALL downloads failed
                return (failedCount < total, failedTagModels);
            }
            finally
            {
                client.Dispose();
            }
        }

        /// <summary>
        /// Rewrites a cloud URL onto the server base chosen for the current license's server name.
        /// Each of the four known prefixes maps to the regular server base or to the separate base
        /// used for the second kind of pack. A URL matching none of them is returned unchanged.
        /// </summary>
        private string RemapCloudUrl(string url)
        {
            var serverName = LicenseWindowViewModel.Instance.GetServerName();

            if (url.StartsWith("https://wasabisys.com/cloudpacks"))
            {
                var serverUrlBase = Helper.Utils.GetServerUrl(serverName);
                url = url.Replace("https://wasabisys.com/cloudpacks", serverUrlBase);
            }
            else if (url.StartsWith("https://wasabisys.com/bbc"))
            {
                var serverUrlBase = Helper.Utils.GetServerUrlForBBC(serverName);
                url = url.Replace("https://wasabisys.com/bbc", serverUrlBase);
            }
            else if (url.StartsWith("https://s3.") && url.Contains("cloudpacks-"))
            {
                // Only the text after the first marker is kept, and its first two characters are
                // dropped. For example, a tail "xy/path/file" becomes "/path/file", which is then
                // appended to the server base.
                var cleaned = url.Split("cloudpacks-")[1];
                url = Helper.Utils.GetServerUrl(serverName) + cleaned.Substring(2);
            }
            else if (url.StartsWith("https://s3.") && url.Contains("bbc-"))
            {
                var cleaned = url.Split("bbc-")[1];
                url = Helper.Utils.GetServerUrlForBBC(serverName) + cleaned.Substring(2);
            }

            return url;
        }

        /// <summary>
        /// Resolve the download URL for a cloud item (decrypt path, remap cloud host)
        /// </summary>
        private string ResolveCloudDownloadUrl(TagModel tagModel)
        {
            // Library packs are decrypted with a fixed key, and all other packs with the current
            // player's user ID.
            var playerUserID = Instance.strUserID;
            var folder = tagModel.folder ?? "";

            if (Encryption.IsEncrypt(folder))
            {
                if (tagModel.is_cloudpack == (long)CloudPackType.Library)
                    folder = Encryption.Decrypt(folder, "LIBRARY_KEY_PLACEHOLDER");
                else
                    folder = Encryption.Decrypt(folder, playerUserID);
            }

            // When the folder points at a file, its last path segment is removed. For example,
            // ".../pack/a.wav" becomes ".../pack". After remapping, the result is joined with
            // sFilename by exactly one slash.
            if (folder.ToLower().StartsWith("http"))
            {
                if (Path.HasExtension(Path.GetFileName(folder)))
                {
                    var s = folder.LastIndexOf('/');
                    if (s > 0) folder = folder.Substring(0, s);
                }
                folder = RemapCloudUrl(folder);
                return folder.TrimEnd('/', '\\') + "/" + tagModel.sFilename;
            }

            // Not under item.folder, check sFullPath before falling back to relative filename
            var fullPath = tagModel.sFullPath ?? "";
            if (Encryption.IsEncrypt(fullPath))
            {
                if (tagModel.is_cloudpack == (long)CloudPackType.Library)
                    fullPath = Encryption.Decrypt(fullPath, "LIBRARY_KEY_PLACEHOLDER");
                else
                    fullPath = Encryption.Decrypt(fullPath, playerUserID);
            }
            if (fullPath.ToLower().StartsWith("http"))
            {
                // The last path segment is replaced by sFilename after the base is remapped. If
                // there is no slash past position 0, the whole path is remapped as it is.
                var s = fullPath.LastIndexOf('/');
                if (s > 0)
                {
                    var basePath = fullPath.Substring(0, s);
                    basePath = RemapCloudUrl(basePath);
                    return basePath + "/" + tagModel.sFilename;
                }
                return RemapCloudUrl(fullPath);
            }

            // A path that is not HTTP is returned as it is, and the caller skips it.
            return fullPath;
        }
    }
}

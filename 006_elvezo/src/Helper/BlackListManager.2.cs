using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using elvezo.Models;

namespace elvezo.Helper;

/// <summary>
/// Keeps one failed-import list per root folder, cached in memory and saved as "_blacklist.xml"
/// inside that root.
/// </summary>
public static class BlackListManager
{
    /// <summary>
    /// Keyed by the root folder string as given, so the same folder in different spelling or case
    /// gets separate entries.
    /// </summary>
    private static readonly Dictionary<string, BlackList> _loadedBlackLists = new();
    private static readonly object _lockObject = new object();
    private const string BLACKLIST_FILENAME = "_blacklist.xml";

    /// <summary>
    /// Gets the full path to the blacklist file for a given root folder
    /// </summary>
    /// <param name="rootFolder">The root folder where the blacklist should be stored</param>
    /// <returns>Full path to the blacklist file</returns>
    private static string GetBlackListFilePath(string rootFolder)
    {
        // Path.Combine throws on invalid characters; the fallback then names a file in the temp
        // folder from the folder string's hash, which is not stable between runs in .NET.
        try
        {
            return Path.Combine(rootFolder, BLACKLIST_FILENAME);
        }
        catch
        {
            // Fallback to temp folder if the path cannot be built
            return Path.Combine(Path.GetTempPath(), $"blacklist_{rootFolder.GetHashCode()}.xml");
        }
    }

    /// <summary>
    /// Determines the root folder for a file path based on import folders
    /// </summary>
    /// <param name="filePath">The file path to find the root folder for</param>
    /// <param name="importFolders">Available import folders to match against</param>
    /// <returns>The matching import folder path, or the drive root if no match is found</returns>
    private static string GetRootFolderFromImportFolders(string filePath, IEnumerable<string>? importFolders)
    {
        // Without import folders every file maps to its drive root, so one list per drive.
        if (importFolders == null || !importFolders.Any())
        {
            // Fallback to drive root if no import folders available
            return GetRootFolder(filePath);
        }

        string? matchingImportFolder = null;
        int longestMatchLength = 0;

        // Find the import folder that contains this file (longest match)
        foreach (var importFolder in importFolders)
        {
            try
            {
                // Both paths are made absolute before comparing; a path that cannot be resolved
                // skips that folder.
                var normalizedImportFolder = Path.GetFullPath(importFolder);
                var normalizedFilePath = Path.GetFullPath(filePath);

                // A case-insensitive prefix test that ends at a separator, so "C:\Sounds" does not
                // match "C:\Sounds2\a.wav"; the longest matching folder wins, e.g. with "C:\Sounds" and
                // "C:\Sounds\Foley", "C:\Sounds\Foley\x.wav" maps to the latter.
                if (normalizedFilePath.StartsWith(normalizedImportFolder, StringComparison.OrdinalIgnoreCase) &&
                    (normalizedFilePath.Length == normalizedImportFolder.Length ||
                     Path.EndsInDirectorySeparator(normalizedImportFolder) ||
                     normalizedFilePath[normalizedImportFolder.Length] == Path.DirectorySeparatorChar ||
                     normalizedFilePath[normalizedImportFolder.Length] == Path.AltDirectorySeparatorChar))
                {
                    if (normalizedImportFolder.Length > longestMatchLength)
                    {
                        longestMatchLength = normalizedImportFolder.Length;
                        matchingImportFolder = normalizedImportFolder;
                    }
                }
            }
            catch
            {
                // Skip invalid paths
                continue;
            }
        }

        return matchingImportFolder ?? GetRootFolder(filePath);
    }

    /// <summary>
    /// Determines the root folder for a file path (e.g., USB drive root)
    /// </summary>
    /// <param name="filePath">The file path to find the root folder for</param>
    /// <returns>The root folder path</returns>
    private static string GetRootFolder(string filePath)
    {
        try
        {
            // For USB drives and other storage devices, the root is typically the drive root
            return Directory.GetDirectoryRoot(filePath);
        }
        catch
        {
            // On failure falls back to the path's root, or an empty string when it has none.
            return Path.GetPathRoot(filePath) ?? string.Empty;
        }
    }

    /// <summary>
    /// Gets or loads a blacklist for a specific root folder
    /// </summary>
    /// <param name="rootFolder">The root folder</param>
    /// <returns>The blacklist for the root folder</returns>
    private static BlackList LoadBlackList(string rootFolder)
    {
        // The lock covers cache lookup and load; callers that change and save the returned object
        // take the same lock around that work.
        lock (_lockObject)
        {
            // Return cached version if available
            if (_loadedBlackLists.ContainsKey(rootFolder))
            {
                return _loadedBlackLists[rootFolder];
            }

            var filePath = GetBlackListFilePath(rootFolder);
            BlackList blackList;

            try
            {
                if (File.Exists(filePath))
                {
                    var serializer = new XmlSerializer(typeof(BlackList));
                    using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                    blackList = (BlackList)serializer.Deserialize(stream)!;
                    // RootFolder is reset from the key because the stored value may not match
                    // where the file was found.
                    blackList.RootFolder = rootFolder; // Ensure root folder is set correctly
                }
                else
                {
                    blackList = new BlackList(rootFolder);
                }
            }
            catch (IOException ex)
            {
                // A locked or busy file is not cached, so a later call retries the load.
                Utils.LogWrite(LogEventType.Error, $"Failed to load blacklist from {filePath}: {ex.Message}");
                throw;
            }
            catch (Exception ex)
            {
                // A corrupt file yields an empty list that is cached too, so later
                // saves overwrite the bad file.
                Utils.LogWrite(LogEventType.Error, $"Failed to load blacklist from {filePath}: {ex.Message}");
                blackList = new BlackList(rootFolder);
            }

            // Cache the loaded blacklist
            _loadedBlackLists[rootFolder] = blackList;
            return blackList;
        }
    }

    /// <summary>
    /// Saves a blacklist to its appropriate file
    /// </summary>
    /// <param name="blackList">The blacklist to save</param>
    private static void SaveBlackList(BlackList blackList)
    {
        // An empty root folder is never saved, since it would give a path relative to the working
        // directory.
        if (string.IsNullOrEmpty(blackList.RootFolder))
            return;

        var filePath = GetBlackListFilePath(blackList.RootFolder);
        
        try
        {
            var directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var serializer = new XmlSerializer(typeof(BlackList));
            var xmlWriterSettings = new System.Xml.XmlWriterSettings 
            {
                Indent = true,
                IndentChars = "\t"
            };

            // Writes in place with no temp file, so a failure mid-write can leave a truncated
            // file.
            using (var writer = System.Xml.XmlWriter.Create(filePath, xmlWriterSettings))
            {
                serializer.Serialize(writer, blackList);
            }

            Utils.LogWrite(LogEventType.Information, $"Blacklist saved to {filePath}");
        }
        catch (Exception ex)
        {
            Utils.LogWrite(LogEventType.Warning, $"Failed to save blacklist to {filePath}: {ex.Message}");
        }
    }

    /// <summary>
    /// Adds a file to the blacklist
    /// </summary>
    /// <param name="filePath">The file path to blacklist</param>
    /// <param name="reason">The reason for blacklisting</param>
    public static void AddToBlackList(string filePath, string reason = "Import failed")
    {
        AddToBlackList(filePath, reason, null);
    }

    /// <summary>
    /// Adds a file to the blacklist with import folder context
    /// </summary>
    /// <param name="filePath">The file path to blacklist</param>
    /// <param name="reason">The reason for blacklisting</param>
    /// <param name="importFolders">Available import folders for proper root folder detection</param>
    public static void AddToBlackList(string filePath, string reason, IEnumerable<string>? importFolders)
    {
        // Files that no longer exist are not added; the write time is stored so that later checks
        // can compare it against the file's current time.
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            return;

        try
        {
            var rootFolder = GetRootFolderFromImportFolders(filePath, importFolders);
            var lastModified = File.GetLastWriteTime(filePath);

            lock (_lockObject)
            {
                var blackList = LoadBlackList(rootFolder);
                blackList.AddFile(filePath, lastModified, reason);
                SaveBlackList(blackList);
            }

            Utils.LogWrite(LogEventType.Information, $"Added to blacklist: {filePath} - {reason}");
        }
        catch (Exception ex)
        {
            Utils.LogWrite(LogEventType.Warning, $"Failed to add file to blacklist {filePath}: {ex.Message}");
        }
    }

    /// <summary>
    /// Removes a file from the blacklist
    /// </summary>
    /// <param name="filePath">The file path to remove from blacklist</param>
    /// <returns>True if the file was removed, false if it wasn't found</returns>
    public static bool RemoveFromBlackList(string filePath)
    {
        return RemoveFromBlackList(filePath, null);
    }

    /// <summary>
    /// Removes a file from the blacklist with import folder context
    /// </summary>
    /// <param name="filePath">The file path to remove from blacklist</param>
    /// <param name="importFolders">Available import folders for proper root folder detection</param>
    /// <returns>True if the file was removed, false if it wasn't found</returns>
    public static bool RemoveFromBlackList(string filePath, IEnumerable<string>? importFolders)
    {
        // No existence check here, so entries for deleted files can still be removed.
        if (string.IsNullOrEmpty(filePath))
            return false;

        try
        {
            var rootFolder = GetRootFolderFromImportFolders(filePath, importFolders);
            lock (_lockObject)
            {
                var blackList = LoadBlackList(rootFolder);

                if (blackList.RemoveFile(filePath))
                {
                    SaveBlackList(blackList);
                    Utils.LogWrite(LogEventType.Information, $"Removed from blacklist: {filePath}");
                    return true;
                }
            }
        }
        catch (Exception ex)
        {
            Utils.LogWrite(LogEventType.Warning, $"Failed to remove file from blacklist {filePath}: {ex.Message}");
        }

        return false;
    }

    /// <summary>
    /// Checks if a file is blacklisted and still valid
    /// </summary>
    /// <param name="filePath">The file path to check</param>
    /// <returns>True if the file is blacklisted and valid</returns>
    public static bool IsFileBlacklisted(string filePath)
    {
        return IsFileBlacklisted(filePath, null);
    }

    /// <summary>
    /// Checks if a file is blacklisted and still valid with import folder context
    /// </summary>
    /// <param name="filePath">The file path to check</param>
    /// <param name="importFolders">Available import folders for proper root folder detection</param>
    /// <returns>True if the file is blacklisted and valid</returns>
    public static bool IsFileBlacklisted(string filePath, IEnumerable<string>? importFolders)
    {
        // A missing file is never reported as blacklisted, and any error also gives false.
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            return false;

        try
        {
            var rootFolder = GetRootFolderFromImportFolders(filePath, importFolders);
            var lastModified = File.GetLastWriteTime(filePath);
            
            var blackList = LoadBlackList(rootFolder);
            // Passes the current write time; how a changed time affects the answer is decided by
            // BlackList.
            return blackList.IsFileBlacklisted(filePath, lastModified);
        }
        catch (Exception ex)
        {
            Utils.LogWrite(LogEventType.Error, $"Failed to check blacklist status for {filePath}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Cleans up obsolete entries across all cached blacklists
    /// </summary>
    public static void CleanupObsoleteEntries()
    {
        // Saves every cached list, even those that had nothing to remove; one failure does not
        // stop the rest.
        lock (_lockObject)
        {
            foreach (var kvp in _loadedBlackLists)
            {
                try
                {
                    kvp.Value.CleanupObsoleteEntries();
                    SaveBlackList(kvp.Value);
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Warning, $"Failed to cleanup blacklist for {kvp.Key}: {ex.Message}");
                }
            }
        }
    }

    /// <summary>
    /// Cleans up obsolete entries for a specific root folder
    /// </summary>
    /// <param name="rootFolder">The root folder to cleanup</param>
    public static void CleanupObsoleteEntries(string rootFolder)
    {
        try
        {
            lock (_lockObject)
            {
                var blackList = LoadBlackList(rootFolder);
                blackList.CleanupObsoleteEntries();
                SaveBlackList(blackList);
            }
        }
        catch (Exception ex)
        {
            Utils.LogWrite(LogEventType.Warning, $"Failed to cleanup blacklist for {rootFolder}: {ex.Message}");
        }
    }

    /// <summary>
    /// Gets the count of blacklisted items for a specific root folder
    /// </summary>
    /// <param name="rootFolder">The root folder</param>
    /// <returns>Number of blacklisted items</returns>
    public static int GetBlackListCount(string rootFolder)
    {
        try
        {
            var blackList = LoadBlackList(rootFolder);
            // Loads from disk if not cached, so counting can create a cache entry; errors count as
            // zero.
            return blackList.Items.Count;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Clears the in-memory cache (forces reload from files on next access)
    /// Useful when root folders change
    /// </summary>
    public static void ClearCache()
    {
        lock (_lockObject)
        {
            // Discards unsaved state too, though every change above is saved immediately.
            _loadedBlackLists.Clear();
        }
    }

    /// <summary>
    /// Gets all blacklisted files for a specific root folder
    /// </summary>
    /// <param name="rootFolder">The root folder</param>
    /// <returns>List of blacklisted items</returns>
    public static List<BlackListItem> GetBlackListedFiles(string rootFolder)
    {
        try
        {
            var blackList = LoadBlackList(rootFolder);
            // Returns a copy so callers cannot change the cached list.
            return new List<BlackListItem>(blackList.Items);
        }
        catch
        {
            return new List<BlackListItem>();
        }
    }

    /// <summary>
    /// Clears all blacklisted files for a specific root folder
    /// </summary>
    /// <param name="rootFolder">The root folder</param>
    /// <returns>Number of files that were removed from the blacklist</returns>
    public static int ClearBlackList(string rootFolder)
    {
        try
        {
            lock (_lockObject)
            {
                var blackList = LoadBlackList(rootFolder);
                var count = blackList.Items.Count;

                blackList.Items.Clear();
                // Kept as local time, like the file write times.
                blackList.LastUpdated = DateTime.Now;

                SaveBlackList(blackList);

                Utils.LogWrite(LogEventType.Information, 
                    $"Cleared blacklist for {rootFolder}: {count} files removed");

                return count;
            }
        }
        catch (Exception ex)
        {
            Utils.LogWrite(LogEventType.Warning, $"Failed to clear blacklist for {rootFolder}: {ex.Message}");
            return 0;
        }
    }

    /// <summary>
    /// Removes multiple files from their respective blacklists with grouped processing for performance
    /// </summary>
    /// <param name="filePaths">Collection of file paths to remove from blacklists</param>
    /// <returns>Number of files successfully removed across all blacklists</returns>
    public static int RemoveMultipleFromBlackList(IEnumerable<string> filePaths)
    {
        return RemoveMultipleFromBlackList(filePaths, null);
    }

    /// <summary>
    /// Removes multiple files from their respective blacklists with import folder context and grouped processing
    /// </summary>
    /// <param name="filePaths">Collection of file paths to remove from blacklists</param>
    /// <param name="importFolders">Available import folders for proper root folder detection</param>
    /// <returns>Number of files successfully removed across all blacklists</returns>
    public static int RemoveMultipleFromBlackList(IEnumerable<string> filePaths, IEnumerable<string>? importFolders)
    {
        var totalRemoved = 0;
        
        // Group files by their root folders for grouped processing
        var filesGroupedByRootFolder = filePaths.GroupBy(fp => GetRootFolderFromImportFolders(fp, importFolders));
        
        foreach (var group in filesGroupedByRootFolder)
        {
            try
            {
                lock (_lockObject)
                {
                    var blackList = LoadBlackList(group.Key);
                    var originalCount = blackList.Items.Count;

                    // Remove all files for this root folder in one batch
                    foreach (var filePath in group)
                    {
                        if (blackList.RemoveFile(filePath))
                        {
                            totalRemoved++;
                        }
                    }

                    // Save once per root folder (if any changes were made)
                    if (blackList.Items.Count != originalCount)
                    {
                        SaveBlackList(blackList);
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Warning, 
                    $"Failed to remove files from blacklist for {group.Key}: {ex.Message}");
            }
        }
        
        Utils.LogWrite(LogEventType.Information, $"Removed {totalRemoved} files from blacklists");
        return totalRemoved;
    }
}

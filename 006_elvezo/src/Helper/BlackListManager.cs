using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using elvezo.Models;

namespace elvezo.Helper
{
    /// <summary>
    /// Keeps one BlackList per root folder. Each list is cached in memory and written as
    /// "_blacklist.xml" in that folder. The root is the longest matching import folder, or
    /// otherwise the drive root.
    /// </summary>
    public static class BlackListManager
    {
        private const string BLACKLIST_FILENAME = "_blacklist.xml";
        private static readonly Dictionary<string, BlackList> _loadedBlackLists = new();
        /// <summary>
        /// Guards the cache dictionary. Callers that change and save a BlackList returned by
        /// LoadBlackList take this lock around that work.
        /// </summary>
        private static readonly object _lockObject = new();

        /// <summary>
        /// Get the blacklist file path for a given root folder
        /// </summary>
        /// <param name="rootFolder">Root folder where blacklist should be stored (e.g., mount point)</param>
        /// <returns>Full path to the blacklist file</returns>
        private static string GetBlackListFilePath(string rootFolder)
        {
            try
            {
                // The file sits directly in the root: "/Volumes/SFX" gives
                // "/Volumes/SFX/_blacklist.xml".
                return Path.Combine(rootFolder, BLACKLIST_FILENAME);
            }
            catch
            {
                // Fallback to temp directory if rootFolder is not accessible
                return Path.Combine(Path.GetTempPath(), $"blacklist_{rootFolder.GetHashCode()}.xml");
            }
        }

        /// <summary>
        /// Find which import folder contains a specific file and return that folder
        /// </summary>
        /// <param name="filePath">File path to find the import folder for</param>
        /// <param name="importFolders">List of import folders</param>
        /// <returns>The import folder containing the file, or root folder if not found</returns>
        private static string GetRootFolderFromImportFolders(string filePath, IEnumerable<string> importFolders)
        {
            // With no import folders, the drive or mount root is used.
            if (importFolders == null || !importFolders.Any())
            {
                return GetRootFolder(filePath);
            }

            // Find the import folder that contains this file
            string? bestMatch = null;
            int bestMatchLength = 0;

            foreach (var importFolder in importFolders)
            {
                try
                {
                    var normalizedImportFolder = Path.GetFullPath(importFolder);
                    // Both paths are made absolute and compared as a case-insensitive prefix. The
                    // longest match wins, so for "/a/b/c.wav" the folder "/a/b" beats "/a".
                    var fullFilePath = Path.GetFullPath(filePath);
                    if (fullFilePath.StartsWith(normalizedImportFolder, StringComparison.OrdinalIgnoreCase) &&
                        (fullFilePath.Length == normalizedImportFolder.Length ||
                         Path.EndsInDirectorySeparator(normalizedImportFolder) ||
                         fullFilePath[normalizedImportFolder.Length] == Path.DirectorySeparatorChar ||
                         fullFilePath[normalizedImportFolder.Length] == Path.AltDirectorySeparatorChar))
                    {
                        // Found a matching import folder - use the longest match (most specific)
                        if (normalizedImportFolder.Length > bestMatchLength)
                        {
                            bestMatchLength = normalizedImportFolder.Length;
                            bestMatch = normalizedImportFolder;
                        }
                    }
                }
                catch
                {
                    // Continue to next import folder if path normalization fails
                }
            }

            // When no folder matches, or every folder fails normalization, the drive root is used
            // instead.
            return bestMatch ?? GetRootFolder(filePath);
        }

        /// <summary>
        /// Find the root folder for a given file path (fallback method)
        /// </summary>
        /// <param name="filePath">File path to find root for</param>
        /// <returns>Root folder path (e.g., mount point or drive root)</returns>
        private static string GetRootFolder(string filePath)
        {
            try
            {
                // Get the root of the file system where this file is located
                var root = Directory.GetDirectoryRoot(filePath);
                // For example, "C:\SFX\a.wav" gives "C:\", and a Unix path gives "/".
                return root;
            }
            catch
            {
                // Fallback to file's root directory
                return Path.GetPathRoot(filePath) ?? string.Empty;
            }
        }

        /// <summary>
        /// Load existing blacklist or create new one for the root folder
        /// </summary>
        /// <param name="rootFolder">Root folder for the blacklist</param>
        /// <returns>Loaded or new blacklist</returns>
        private static BlackList LoadBlackList(string rootFolder)
        {
            // The whole load, including the file read, runs under the lock, so concurrent first
            // loads of one root read the file once.
            lock (_lockObject)
            {
                // Check if already loaded in memory
                if (_loadedBlackLists.ContainsKey(rootFolder))
                {
                    // Cache keys are the exact strings passed in. Callers share and modify the
                    // same cached instance.
                    return _loadedBlackLists[rootFolder];
                }

                var blackListPath = GetBlackListFilePath(rootFolder);
                BlackList blackList;

                try
                {
                    if (File.Exists(blackListPath))
                    {
                        var serializer = new XmlSerializer(typeof(BlackList));
                        using var fileStream = new FileStream(blackListPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                        // RootFolder is overwritten after loading so a value stored in the file
                        // cannot redirect later saves.
                        blackList = (BlackList)serializer.Deserialize(fileStream)!;

                        // Ensure root folder is set correctly
                        blackList.RootFolder = rootFolder;
                    }
                    else
                    {
                        blackList = new BlackList(rootFolder);
                    }
                }
                catch (IOException ex)
                {
                    // A read error is passed on uncached, so the file is not overwritten and
                    // the next access reads it again.
                    Utils.LogWrite(LogEventType.Error, $"Failed to load blacklist from {blackListPath}: {ex.Message}");
                    throw;
                }
                catch (Exception ex)
                {
                    // A file that cannot be parsed yields an empty list that is cached. The next
                    // save of this root writes that empty list over the file.
                    Utils.LogWrite(LogEventType.Error, $"Failed to load blacklist from {blackListPath}: {ex.Message}");
                    blackList = new BlackList(rootFolder);
                }

                // Cache the loaded blacklist
                _loadedBlackLists[rootFolder] = blackList;
                return blackList;
            }
        }

        /// <summary>
        /// Save blacklist to disk
        /// </summary>
        /// <param name="blackList">BlackList to save</param>
        private static void SaveBlackList(BlackList blackList)
        {
            // A list without a RootFolder is never written.
            if (string.IsNullOrEmpty(blackList.RootFolder))
                return;

            var blackListPath = GetBlackListFilePath(blackList.RootFolder);

            try
            {
                // Ensure directory exists
                var directory = Path.GetDirectoryName(blackListPath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                var serializer = new XmlSerializer(typeof(BlackList));
                var settings = new XmlWriterSettings { Indent = true, IndentChars = "\t" };
                // XmlWriter.Create with a path replaces any existing file.
                using (var writer = XmlWriter.Create(blackListPath, settings))
                {
                    serializer.Serialize(writer, blackList);
                }

                Utils.LogWrite(LogEventType.Information, $"Blacklist saved to {blackListPath}");
            }
            catch (Exception ex)
            {
                // Save errors are only logged; the change stays in the cached list.
                Utils.LogWrite(LogEventType.Exception, $"Failed to save blacklist to {blackListPath}: {ex.Message}");
            }
        }

        /// <summary>
        /// Add file to blacklist (auto-detects root folder)
        /// </summary>
        /// <param name="filePath">Full path to the file</param>
        /// <param name="reason">Reason for blacklisting</param>
        public static void AddToBlackList(string filePath, string reason = "Import failed")
        {
            AddToBlackList(filePath, reason, null);
        }

        /// <summary>
        /// Add file to blacklist using import folders to determine root folder
        /// </summary>
        /// <param name="filePath">Full path to the file</param>
        /// <param name="reason">Reason for blacklisting</param>
        /// <param name="importFolders">List of import folders to determine appropriate root folder</param>
        public static void AddToBlackList(string filePath, string reason, IEnumerable<string>? importFolders)
        {
            // Files that do not exist are not added, since their write time is needed.
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                return;

            try
            {
                // Use import folders if provided, otherwise fall back to partition root
                var rootFolder = GetRootFolderFromImportFolders(filePath, importFolders);
                // The current write time goes into the entry, and IsFileBlacklisted passes the
                // then-current write time again when checking.
                var lastModified = File.GetLastWriteTime(filePath);

                lock (_lockObject)
                {
                    var blackList = LoadBlackList(rootFolder);
                    blackList.AddFile(filePath, lastModified, reason);
                    SaveBlackList(blackList);
                }

                Utils.LogWrite(LogEventType.Information,
                    $"Added to blacklist: {filePath} - {reason}");
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Exception,
                    $"Failed to add file to blacklist {filePath}: {ex.Message}");
            }
        }

        /// <summary>
        /// Remove file from blacklist (manual removal by user, auto-detects root folder)
        /// </summary>
        /// <param name="filePath">Full path to the file</param>
        /// <returns>True if file was removed, false if it wasn't blacklisted</returns>
        public static bool RemoveFromBlackList(string filePath)
        {
            return RemoveFromBlackList(filePath, null);
        }

        /// <summary>
        /// Remove file from blacklist using import folders to determine root folder
        /// </summary>
        /// <param name="filePath">Full path to the file</param>
        /// <param name="importFolders">List of import folders to determine appropriate root folder</param>
        /// <returns>True if file was removed, false if it wasn't blacklisted</returns>
        public static bool RemoveFromBlackList(string filePath, IEnumerable<string>? importFolders)
        {
            // Removal does not require the file to exist, so entries for deleted files can still
            // be removed.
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
                        Utils.LogWrite(LogEventType.Information,
                            $"Removed from blacklist: {filePath}");
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Exception,
                    $"Failed to remove file from blacklist {filePath}: {ex.Message}");
            }

            return false;
        }

        /// <summary>
        /// Check if file is blacklisted (auto-detects root folder)
        /// </summary>
        /// <param name="filePath">Full path to the file</param>
        /// <returns>True if file is blacklisted and valid</returns>
        public static bool IsFileBlacklisted(string filePath)
        {
            return IsFileBlacklisted(filePath, null);
        }

        /// <summary>
        /// Check if file is blacklisted using import folders to determine root folder
        /// </summary>
        /// <param name="filePath">Full path to the file</param>
        /// <param name="importFolders">List of import folders to determine appropriate root folder</param>
        /// <returns>True if file is blacklisted and valid</returns>
        public static bool IsFileBlacklisted(string filePath, IEnumerable<string>? importFolders)
        {
            // A missing file is reported as not blacklisted without loading any list.
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                return false;

            try
            {
                var rootFolder = GetRootFolderFromImportFolders(filePath, importFolders);
                var lastModified = File.GetLastWriteTime(filePath);
                var blackList = LoadBlackList(rootFolder);

                return blackList.IsFileBlacklisted(filePath, lastModified);
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error,
                    $"Failed to check blacklist status for {filePath}: {ex.Message}");
                // Any error is reported as not blacklisted.
                return false;
            }
        }

        /// <summary>
        /// Clean up obsolete entries from all loaded blacklists
        /// </summary>
        public static void CleanupObsoleteEntries()
        {
            lock (_lockObject)
            {
                // Only lists already in the cache are cleaned. Each one is saved even when nothing
                // changed.
                foreach (var kvp in _loadedBlackLists.ToList())
                {
                    try
                    {
                        kvp.Value.CleanupObsoleteEntries();
                        SaveBlackList(kvp.Value);
                    }
                    catch (Exception ex)
                    {
                        Utils.LogWrite(LogEventType.Exception,
                            $"Failed to cleanup blacklist for {kvp.Key}: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Clean up obsolete entries for a specific root folder
        /// </summary>
        /// <param name="rootFolder">Root folder to cleanup</param>
        public static void CleanupObsoleteEntries(string rootFolder)
        {
            try
            {
                // Loads from disk if needed, so a root not yet cached can also be cleaned.
                lock (_lockObject)
                {
                    var blackList = LoadBlackList(rootFolder);
                    blackList.CleanupObsoleteEntries();
                    SaveBlackList(blackList);
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Exception,
                    $"Failed to cleanup blacklist for {rootFolder}: {ex.Message}");
            }
        }

        /// <summary>
        /// Get count of blacklisted files for a root folder
        /// </summary>
        /// <param name="rootFolder">Root folder to check</param>
        /// <returns>Number of blacklisted files</returns>
        public static int GetBlackListCount(string rootFolder)
        {
            try
            {
                var blackList = LoadBlackList(rootFolder);
                // Counting also loads and caches the list; a root without a file gives 0.
                return blackList.Items.Count;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Clear all cached blacklists from memory
        /// </summary>
        public static void ClearCache()
        {
            lock (_lockObject)
            {
                // Only the in-memory copies are dropped. The files stay, and the next access reads
                // them again.
                _loadedBlackLists.Clear();
            }
        }

        /// <summary>
        /// Get all blacklisted files for a root folder
        /// </summary>
        /// <param name="rootFolder">Root folder to check</param>
        /// <returns>List of blacklisted file items</returns>
        public static List<BlackListItem> GetBlackListedFiles(string rootFolder)
        {
            try
            {
                var blackList = LoadBlackList(rootFolder);
                // Returns a copy of the list so callers cannot change the cached collection. The
                // items themselves are shared.
                return new List<BlackListItem>(blackList.Items);
            }
            catch
            {
                return new List<BlackListItem>();
            }
        }

        /// <summary>
        /// Clear all entries from a root folder's blacklist
        /// </summary>
        /// <param name="rootFolder">Root folder whose blacklist to clear</param>
        /// <returns>Number of files removed</returns>
        public static int ClearBlackList(string rootFolder)
        {
            try
            {
                lock (_lockObject)
                {
                    var blackList = LoadBlackList(rootFolder);
                    var beforeCount = blackList.Items.Count;
                    // A cleared list is saved as an empty file, not deleted.
                    blackList.Items.Clear();
                    blackList.LastUpdated = DateTime.Now;
                    SaveBlackList(blackList);

                    Utils.LogWrite(LogEventType.Information,
                        $"Cleared blacklist for {rootFolder}: {beforeCount} files removed");
                    return beforeCount;
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Exception,
                    $"Failed to clear blacklist for {rootFolder}: {ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// Remove multiple specific files from blacklist
        /// </summary>
        /// <param name="filePaths">List of file paths to remove</param>
        /// <returns>Number of files successfully removed</returns>
        public static int RemoveMultipleFromBlackList(IEnumerable<string> filePaths)
        {
            return RemoveMultipleFromBlackList(filePaths, null);
        }

        /// <summary>
        /// Remove multiple specific files from blacklist using import folders to determine root folders
        /// </summary>
        /// <param name="filePaths">List of file paths to remove</param>
        /// <param name="importFolders">List of import folders to determine appropriate root folders</param>
        /// <returns>Number of files successfully removed</returns>
        public static int RemoveMultipleFromBlackList(IEnumerable<string> filePaths, IEnumerable<string>? importFolders)
        {
            int removedCount = 0;

            // Group by root folder to minimize blacklist loads
            var groupedByRoot = filePaths.GroupBy(fp => GetRootFolderFromImportFolders(fp, importFolders));

            // GroupBy is evaluated here, so each root folder is loaded once per call. filePaths
            // must not be null, because this enumeration is outside any try block.
            foreach (var group in groupedByRoot)
            {
                try
                {
                    lock (_lockObject)
                    {
                        var blackList = LoadBlackList(group.Key);
                        var beforeCount = blackList.Items.Count;

                        foreach (var filePath in group)
                        {
                            if (blackList.RemoveFile(filePath))
                            {
                                removedCount++;
                            }
                        }

                        // The file is rewritten only when at least one entry was removed.
                        if (blackList.Items.Count != beforeCount)
                        {
                            SaveBlackList(blackList);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Exception,
                        $"Failed to remove files from blacklist for {group.Key}: {ex.Message}");
                }
            }

            Utils.LogWrite(LogEventType.Information, $"Removed {removedCount} files from blacklists");
            return removedCount;
        }
    }
}

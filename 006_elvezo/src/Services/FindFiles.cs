/*
 * Walks a folder tree depth first, collecting the paths of files that match any of a
 * semicolon-separated set of wildcard patterns into Files and every visited folder into Folders.
 * Search checks that the root exists, clears earlier results and starts the recursion in
 * DirSearch, which descends into subfolders only when the instance was built with subfolder
 * searching on. An optional SearchProgress callback runs once per folder and gets the folder path
 * and the shared cancel flag by reference; setting the flag stops the whole walk. Certain named
 * subfolders, hidden subfolders and a set of system folders are never entered.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using elvezo.Helper;

namespace elvezo.Services
{
    public class FindFiles:IDisposable
    {
        /// <summary>
        /// Results accumulate across the recursion in these collections and are reset only by
        /// Clear. The exclusion entries are full paths compared whole, not as prefixes.
        /// </summary>
        private StringCollection _bradavanFiles;
        private StringCollection _bradavanDirs;
        private StringCollection _bradavanExcludeDirs;
        /// <summary>
        /// Search Progress Delegate
        /// </summary>
        /// <param name="sCurrentFolder"></param>
        /// <param name="bCancel"></param>
        public delegate void SearchDirHandler(
            ref string sCurrentFolder,ref bool bCancel);
        /// <summary>
        /// Invoked before the folder is read. It may rewrite the folder path, which then changes
        /// the folder that gets listed, and it may set the cancel flag.
        /// </summary>
        public SearchDirHandler SearchProgress;
        /// <summary>
        /// Shared by the whole recursion through the ref argument; once it is true, every pending
        /// DirSearch frame returns false. Clear resets it.
        /// </summary>
        private bool bCancel;
        private bool bSearchSubdir;
        private bool DirSearch(
            ref string sDir,
            ref string sPattern)
        {
            // The folder is recorded before the callback and before any listing, so folders that
            // fail to list, or that the callback cancels on, still appear in Folders.
            _bradavanDirs.Add(sDir);
            if (SearchProgress != null)
            {
                SearchProgress(ref sDir, ref bCancel);
                if (bCancel) return false;
            }

            int i,j;
            string[] dirfiles;
            string[] subdirs;
            List<string> bradavanDirFiles = new List<string>();
            #region search_this_dir
            // Each pattern goes to GetFiles separately and its results are sorted on their own, so
            // files appear grouped by pattern in list order, and a file matching two patterns is
            // added twice. Example: "*.wav;*.aif" yields all sorted .wav files, then all sorted
            // .aif files.
            string[] Exts = sPattern.Split(';');
            try
            {
                // Subfolders are listed before files, so a folder that cannot be read contributes
                // neither files nor subfolders.
                subdirs = System.IO.Directory.GetDirectories(sDir);
                foreach (string Ext in Exts)
                {
                    dirfiles
                        = System.IO.Directory.GetFiles(sDir, Ext);
                    if (dirfiles.Length != 0)
                    {
                        Array.Sort(dirfiles);
                        foreach (string s in dirfiles)
                        {
                            bradavanDirFiles.Add(s);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Utils.LogWrite(LogEventType.Warning,
                "Can't search in " + sDir + ": " + e.Message);
                // A read failure is logged and reported as success, so the walk goes on with
                // sibling folders. Files already gathered here from earlier patterns are dropped,
                // because they are copied into the results only after the loop.
                return true;
            }

            int c = bradavanDirFiles.Count;
            if (c > 0)
            {
                for (i = 0; i < c; i = i + 1)
                {
                    _bradavanFiles.Add(bradavanDirFiles[i]);
                }
            }

            int c2 = subdirs.GetLength(0);
            // Search subdirs if the global flag is turned on
            if (bSearchSubdir && c2 > 0)
            {
                Array.Sort(subdirs);
                for (i = 0; i < c2; i = i + 1)
                {
                    // Subfolders with these names are skipped along with everything below them;
                    // only the last path segment is compared, ignoring case.
                    if (!(System.IO.Path.GetFileName(subdirs[i])).ToLower().Equals("_bhcache")
                    && !(System.IO.Path.GetFileName(subdirs[i])).ToLower().Equals("_bh3cache")
                    && !(System.IO.Path.GetFileName(subdirs[i])).ToLower().Equals("_wfcache")
                    && !(System.IO.Path.GetFileName(subdirs[i])).ToLower().Equals("fade files")
                    && !(System.IO.Path.GetFileName(subdirs[i])).ToLower().Equals("__macosx")
                    && !(System.IO.Path.GetFileName(subdirs[i])).ToLower().Equals("_localwfcache")
                    && !(System.IO.Path.GetFileName(subdirs[i])).ToLower().Equals("_localbhcache"))
                    {
                        bool bExcludedFolder = false;
                        string sDirPath = subdirs[i];
                        foreach (string excludeDir in _bradavanExcludeDirs)
                        {
                            // A folder is skipped when it is an excluded path; its subfolders are
                            // then never reached.
                            if (string.Equals(sDirPath, excludeDir, StringComparison.OrdinalIgnoreCase))
                            {
                                bExcludedFolder = true;
                                break;
                            }
                        }
                        if (!bExcludedFolder)
                        {
                            // Hidden subfolders are skipped. The root passed to Search is not
                            // checked for this attribute or against the exclusion list.
                            if ((new System.IO.DirectoryInfo(subdirs[i]).Attributes & System.IO.FileAttributes.Hidden) != System.IO.FileAttributes.Hidden)
                            {//Hiddenは除外
                                // A false return means cancellation and is passed straight up, so
                                // no further sibling folders are searched.
                                if (!DirSearch(ref subdirs[i], ref sPattern))
                                {
                                    return false;
                                }
                            }
                        }
                    }
                }
            }
            #endregion
            return true;
        }


        ///     Return string collection
        public StringCollection Files
        {
            get
            {
                return _bradavanFiles;
            }
        }
        ///     Return string collection
        public StringCollection Folders
        {
            get
            {
                return _bradavanDirs;
            }
        }
        /// Constructors.
        public FindFiles()
        {
            SearchProgress = null;
            _bradavanFiles = new StringCollection();
            _bradavanDirs = new StringCollection();
            // The parameterless form searches only the given folder, not its subfolders.
            bSearchSubdir = false;
            bCancel = false;
            _bradavanExcludeDirs = new StringCollection();
            // The exclusions are the system folder, Program Files and the internet cache folder.
            // The Replace call adds the Program Files path with " (x86)" removed, which differs
            // from the earlier entry only when the reported path carries that suffix.
            _bradavanExcludeDirs.Add(System.Environment.GetFolderPath(Environment.SpecialFolder.System));
            _bradavanExcludeDirs.Add(System.Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
            _bradavanExcludeDirs.Add(System.Environment.GetFolderPath(Environment.SpecialFolder.InternetCache));
            _bradavanExcludeDirs.Add(System.Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).Replace(" (x86)", ""));            
        }
        public FindFiles(bool bSubdir)
        {
            SearchProgress = null;
            _bradavanFiles = new StringCollection();
            _bradavanDirs = new StringCollection();
            bSearchSubdir = bSubdir;
            bCancel = false;
            _bradavanExcludeDirs = new StringCollection();
            _bradavanExcludeDirs.Add(System.Environment.GetFolderPath(Environment.SpecialFolder.System));
            _bradavanExcludeDirs.Add(System.Environment.GetFolderPath(Environment.SpecialFolder.InternetCache));
            _bradavanExcludeDirs.Add(System.Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
            _bradavanExcludeDirs.Add(System.Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).Replace(" (x86)", ""));
        }

        /// Search
        ///     Public Function for external usage
        ///     Returns True if succeeded, False if not
        ///    Throws System.Exception if given string is not a directory path
        public bool Search(string sFolder, string sPattern)
        {
            // A missing folder throws a plain Exception rather than returning false; false is
            // returned only when the callback cancels.
            if (System.IO.Directory.Exists(sFolder) == false)
            {
                throw new Exception("Folder " + sFolder + " doesn't exist or unavailable");
            }
            // Clearing first means each Search starts with empty results and a reset cancel flag.
            this.Clear();
            return DirSearch(ref sFolder, ref sPattern);
        }

        /// Clear
        ///     Clears string collections
        public void Clear()
        {
            this._bradavanFiles.Clear();
            this._bradavanDirs.Clear();
            this.bCancel = false;
        }

        /// Explicit IDisposable Implementation
        void IDisposable.Dispose()
        {
            // Disposing only empties the collections, so the instance stays usable afterwards.
            this.Clear();
        }
    }
}
